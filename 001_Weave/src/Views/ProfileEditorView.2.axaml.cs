namespace Weave.Views;

using Avalonia.Controls;

/// <summary>
/// Main code-behind for the <see cref="ProfileEditorView"/>.
/// </summary>
public partial class ProfileEditorView : UserControl
{
    public ProfileEditorView()
    {
        InitializeComponent();
    }
}
