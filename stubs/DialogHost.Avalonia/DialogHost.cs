// Stand-in for DialogHost.Avalonia (the package is not served): shows a dialog's content over the single view
// of a single-view application, in that view's overlay layer, until it is closed.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace DialogHostAvalonia;

public static class DialogHost
{
    public static object Show(object content)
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
        return dialog;
    }

    public static void Close(object? dialogIdentifier, object? dialog)
    {
        if (dialog is Control { Parent: Panel layer } control)
            layer.Children.Remove(control);
    }
}
