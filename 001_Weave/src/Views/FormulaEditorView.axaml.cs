/*
 * Avalonia user control that builds its XAML-declared content once, in its constructor.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Weave.Models;

namespace Weave.Views;

public partial class FormulaEditorView : UserControl
{
    public FormulaEditorView()
    {
        this.InitializeComponent();
    }

}
