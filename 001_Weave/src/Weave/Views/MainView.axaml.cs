using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using TheArtOfDev.HtmlRenderer.Avalonia;
using Weave.ViewModels;

namespace Weave.Views;

public partial class MainView : UserControl
{
    public static readonly AttachedProperty<string?> ScrollToElementIdProperty =
        AvaloniaProperty.RegisterAttached<MainView, HtmlPanel, string?>(
            "ScrollToElementId"
        );

    static MainView()
    {
        ScrollToElementIdProperty.Changed.Subscribe(args =>
        {
            if (args.Sender is not HtmlPanel panel || string.IsNullOrWhiteSpace(args.NewValue.Value))
                return;

            var elementId = args.NewValue.Value;

            Dispatcher.UIThread.Post(() =>
            {
                panel.ScrollToElement(elementId);
            }, DispatcherPriority.Loaded);
        });
    }

    public static void SetScrollToElementId(HtmlPanel? element, string? value) =>
        element!.SetValue(ScrollToElementIdProperty, value);

    public static string? GetScrollToElementId(HtmlPanel? element) =>
        element!.GetValue(ScrollToElementIdProperty);
    public MainView()
    {
        InitializeComponent();
    }
    
    private void PreviewSplitter_OnDragCompleted(object sender, VectorEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        if (sender is GridSplitter splitter)
        {
            double previewWidth = Bounds.Width - (splitter.Bounds.Left + e.Vector.X);
            viewModel.PreviewSizeChangedCommand.Execute(previewWidth);
        }
    }

    private void OutlineSplitter_OnDragCompleted(object sender, VectorEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        if (sender is GridSplitter splitter)
        {
            double outlineWidth = splitter.Bounds.Left + e.Vector.X;
            viewModel.OutlineSizeChangedCommand.Execute(outlineWidth);
        }
    }

    private void ChatSplitter_OnDragCompleted(object sender, VectorEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        double currentHeight = viewModel.Session.ChatHeight.Value;
        if (currentHeight <= 0)
        {
            currentHeight = 220;
        }

        double newHeight = currentHeight - e.Vector.Y;
        newHeight = Math.Max(120, newHeight);
        viewModel.ChatSizeChangedCommand.Execute(newHeight);
    }
}
