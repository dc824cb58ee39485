using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Weave.Views
{
    public partial class ProfileEditorView : UserControl
    {
        private partial class XamlClosure_8
        {
            public static object Build_6(IServiceProvider serviceProvider)
            {
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(150D, GridUnitType.Pixel)),
                        new ColumnDefinition(new GridLength(1D, GridUnitType.Star)),
                        new ColumnDefinition(new GridLength(0D, GridUnitType.Auto))
                    },
                    RowDefinitions = new RowDefinitions
                    {
                        new RowDefinition(new GridLength(0D, GridUnitType.Auto)),
                        new RowDefinition(new GridLength(0D, GridUnitType.Auto))
                    }
                };
                grid.Children.Add(new Label
                {
                    [Grid.RowProperty] = 0,
                    [Grid.ColumnProperty] = 0,
                    Margin = new Thickness(0D, 5D, 0D, 0D),
                    Content = "Output File",
                    VerticalContentAlignment = VerticalAlignment.Center
                });
                grid.Children.Add(new TextBox
                {
                    [Grid.RowProperty] = 0,
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(5D, 5D, 0D, 0D),
                    FontFamily = new FontFamily("MonoSpace"),
                    [!TextBox.TextProperty] = new Binding("ViewModel.OutputFile"),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    [!TemplatedControl.BorderBrushProperty] = new DynamicResourceExtension("SystemControlForegroundChromeHighBrush")
                });
                grid.Children.Add(new Label
                {
                    [Grid.RowProperty] = 1,
                    [Grid.ColumnProperty] = 0,
                    Margin = new Thickness(0D, 5D, 0D, 0D),
                    Content = "CSS File",
                    VerticalContentAlignment = VerticalAlignment.Center
                });
                grid.Children.Add(new TextBox
                {
                    [Grid.RowProperty] = 1,
                    [Grid.ColumnProperty] = 1,
                    Margin = new Thickness(5D, 5D, 0D, 0D),
                    FontFamily = new FontFamily("MonoSpace"),
                    [!TextBox.TextProperty] = new Binding("ViewModel.CSSFile"),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    [!TemplatedControl.BorderBrushProperty] = new DynamicResourceExtension("SystemControlForegroundChromeHighBrush")
                });
                return grid;
            }
        }
    }
}
