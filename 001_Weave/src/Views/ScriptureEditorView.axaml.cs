/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Weave.Converters;

namespace Weave.Views;

public partial class ScriptureEditorView : UserControl
{
    public ScriptureEditorView()
    {
        InitializeComponent();
    }
}
