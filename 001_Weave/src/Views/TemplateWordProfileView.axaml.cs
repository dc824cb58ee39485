/*
 * Avalonia user control whose constructor only loads the layout defined in its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Weave.ViewModels;

namespace Weave.Views;

public partial class TemplateWordProfileView : UserControl
{
    public TemplateWordProfileView()
    {
        // Builds the child controls from the markup before anything can use them.
        InitializeComponent();
    }
}
