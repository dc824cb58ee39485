// Stand-in for DialogHost.Avalonia (the package is not served): shows a dialog's content over the single view
// of a single-view application, in that view's overlay layer, until it is closed (Close closes the one shown
// last); Show's task completes then.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace DialogHostAvalonia;

public static class DialogHost
{
    private static readonly Stack<(Control Dialog, TaskCompletionSource<object?> Closed)> Open = new();

    public static Task<object?> Show(object content)
    {
        var view = (Application.Current?.ApplicationLifetime as ISingleViewApplicationLifetime)?.MainView
            ?? throw new InvalidOperationException("There is no single view to show the dialog in.");
        var layer = OverlayLayer.GetOverlayLayer(view)
            ?? throw new InvalidOperationException("The single view has no overlay layer.");
        var dialog = new Border
        {
            Background = new SolidColorBrush(Colors.Black, 0.4),
            Width = layer.Bounds.Width,
            Height = layer.Bounds.Height,
            Child = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(10),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = content as Control ?? new ContentControl { Content = content }
            }
        };
        layer.Children.Add(dialog);
        var closed = new TaskCompletionSource<object?>();
        Open.Push((dialog, closed));
        return closed.Task;
    }

    public static void Close(string? dialogIdentifier)
    {
        if (!Open.TryPop(out var open))
            return;
        if (open.Dialog.Parent is Panel layer)
            layer.Children.Remove(open.Dialog);
        open.Closed.TrySetResult(null);
    }
}
