using Avalonia.Controls;

namespace Weave.Views;

/// <summary>
/// Dialog body for a running task: its title, the streamed output in a
/// scrollable monospace block and an indeterminate progress bar.
/// </summary>
public partial class ChatRunTaskView : UserControl
{
    public ChatRunTaskView()
    {
        // Builds the controls from the matching .axaml markup; without it the view stays empty.
        InitializeComponent();
    }
}
