// Stand-in for MsBox.Avalonia's standard message box (the package is not served): a plain window with the
// message and the buttons asked for, answering the button pressed (closing the window answers the last one).
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using MsBox.Avalonia.Enums;

namespace MsBox.Avalonia.Enums
{
    /// <summary>
    /// Only the members used here are defined, unlike MsBox.Avalonia, whose ButtonEnum also has
    /// sets such as YesNo and OkCancel and whose Icon has values such as Error and Warning.
    /// </summary>
    public enum ButtonEnum { Ok, YesNoCancel }

    public enum ButtonResult { None, Ok, Yes, No, Cancel }

    public enum Icon { None }
}

namespace MsBox.Avalonia
{
    public static class MessageBoxManager
    {
        /// <summary>
        /// The icon argument is dropped, so no icon is shown, unlike MsBox.Avalonia, which shows
        /// the chosen icon.
        /// </summary>
        public static MessageBoxStandard GetMessageBoxStandard(string title, string text, ButtonEnum buttons,
            Icon icon, Window? owner, WindowStartupLocation startupLocation) =>
            new(title, text, buttons, owner, startupLocation);
    }

    public class MessageBoxStandard(string title, string text, ButtonEnum buttons, Window? owner,
        WindowStartupLocation startupLocation)
    {
        public Task<ButtonResult> ShowAsync()
        {
            ButtonResult[] answers = buttons == ButtonEnum.YesNoCancel
                ? [ButtonResult.Yes, ButtonResult.No, ButtonResult.Cancel]
                : [ButtonResult.Ok];
            var result = answers[^1];
            var window = new Window
            {
                Title = title,
                SizeToContent = SizeToContent.WidthAndHeight,
                CanResize = false,
                WindowStartupLocation = startupLocation
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Right };
            foreach (var answer in answers)
            {
                var button = new Button { Content = answer.ToString(), MinWidth = 70 };
                button.Click += (_, _) =>
                {
                    result = answer;
                    window.Close();
                };
                row.Children.Add(button);
            }
            window.Content = new StackPanel
            {
                Margin = new Thickness(15),
                Spacing = 15,
                Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 500 }, row }
            };

            var closed = new TaskCompletionSource<ButtonResult>();
            window.Closed += (_, _) => closed.TrySetResult(result);
            var parent = owner ?? (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (parent is { IsVisible: true })
                window.ShowDialog(parent);
            else
                window.Show();
            return closed.Task;
        }
    }
}
