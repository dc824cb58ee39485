/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace Weave.Views;

public partial class ThemeEditorView : UserControl
{
    public ThemeEditorView()
    {
        // Child controls from the markup exist only after this call.
        this.InitializeComponent();
    }
}
