/*
 * Code-behind for a user control whose layout comes from its markup.
 */
using Avalonia.Controls;

namespace Weave.Views;

public partial class ChatEditorView : UserControl
{
    public ChatEditorView()
    {
        // Loads the paired markup; without this call the control stays empty.
        InitializeComponent();
    }
}
