/*
 * Avalonia control code-behind whose visual content is defined in paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;

namespace Weave.Views;

public partial class ClaudeOAuthCodeView : UserControl
{
    public ClaudeOAuthCodeView()
    {
        // Builds the control's children from that markup; without it the control stays empty.
        InitializeComponent();
    }
}
