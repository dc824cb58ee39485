using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Weave.ViewModels;

namespace Weave.Views
{
    public partial class ProfileEditorView : UserControl
    {
        private const string ChromeBorderBrushKey = "SystemControlForegroundChromeHighBrush";

        private static Control BuildProfileFilesTemplate()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("150,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };

            var outputLabel = new Label
            {
                Margin = new Thickness(0, 5, 0, 0),
                Content = "Output File",
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(outputLabel, 0);
            Grid.SetColumn(outputLabel, 0);
            grid.Children.Add(outputLabel);

            var outputTextBox = new TextBox
            {
                Margin = new Thickness(5, 5, 0, 0),
                FontFamily = new FontFamily("MonoSpace"),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(outputTextBox, 0);
            Grid.SetColumn(outputTextBox, 1);
            grid.Children.Add(outputTextBox);
            outputTextBox.Bind(TextBox.TextProperty, new Binding("Settings.OutputFile"));
            outputTextBox.Bind(TemplatedControl.BorderBrushProperty, outputTextBox.GetResourceObservable(ChromeBorderBrushKey));

            var templateLabel = new Label
            {
                Margin = new Thickness(0, 5, 0, 0),
                Content = "Template File",
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(templateLabel, 1);
            Grid.SetColumn(templateLabel, 0);
            grid.Children.Add(templateLabel);

            var templateComboBox = new ComboBox
            {
                Margin = new Thickness(5, 5, 0, 0),
                FontFamily = new FontFamily("MonoSpace"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(templateComboBox, 1);
            Grid.SetColumn(templateComboBox, 1);
            Grid.SetColumnSpan(templateComboBox, 2);
            grid.Children.Add(templateComboBox);

            // The template list lives on the editor view model of the hosting window.
            templateComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext.Templates")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window)
                },
                FallbackValue = "null"
            });
            templateComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Settings.TemplateFile"));
            templateComboBox.Bind(TemplatedControl.BorderBrushProperty, templateComboBox.GetResourceObservable(ChromeBorderBrushKey));

            return grid;
        }
    }
}
