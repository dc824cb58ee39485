using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Weave.ViewModels;

namespace Weave.Views
{
    /// <summary>
    /// Provides an editor UI for <see cref="PdfProfile"/>.
    /// </summary>
    public partial class ProfileEditorView : UserControl
    {
        private const string BorderBrushKey = "SystemControlForegroundChromeHighBrush";
        private const string MonoSpaceFont = "MonoSpace";

        /// <summary>
        /// Create a new ProfileEditorView.
        /// </summary>
        public ProfileEditorView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the grid that edits the PDF settings of a profile.
        /// </summary>
        private static Control CreatePdfSettingsGrid()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("150,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto")
            };

            grid.Children.Add(CreateLabel(0, "Output File"));
            grid.Children.Add(CreatePathBox(0, "PdfSettings.OutputFile"));

            grid.Children.Add(CreateLabel(1, "CSS File"));
            grid.Children.Add(CreatePathBox(1, "PdfSettings.CssFile"));

            grid.Children.Add(CreateLabel(2, "Page Size"));
            grid.Children.Add(CreateChoiceBox(2, "PageSizes", "PdfSettings.PageSize", PageSizeItemTemplate()));

            grid.Children.Add(CreateLabel(3, "Orientation"));
            grid.Children.Add(CreateChoiceBox(3, "Orientations", "PdfSettings.Orientation", OrientationItemTemplate()));

            grid.Children.Add(CreateLabel(4, "Top Margin"));
            grid.Children.Add(CreateLengthBox(4, "PdfSettings.MarginTop"));

            grid.Children.Add(CreateLabel(5, "Bottom Margin"));
            grid.Children.Add(CreateLengthBox(5, "PdfSettings.MarginBottom"));

            grid.Children.Add(CreateLabel(6, "Left Margin"));
            grid.Children.Add(CreateLengthBox(6, "PdfSettings.MarginLeft"));

            grid.Children.Add(CreateLabel(7, "Right Margin"));
            grid.Children.Add(CreateLengthBox(7, "PdfSettings.MarginRight"));

            grid.Children.Add(CreateLabel(8, "Header Height"));
            grid.Children.Add(CreateLengthBox(8, "PdfSettings.HeaderHeight"));

            grid.Children.Add(CreateLabel(9, "Footer Height"));
            grid.Children.Add(CreateLengthBox(9, "PdfSettings.FooterHeight"));

            grid.Children.Add(CreateLabel(10, "Show Page Number"));
            var showPageNumber = new CheckBox
            {
                Margin = new Thickness(5, 5, 0, 0)
            };
            Grid.SetRow(showPageNumber, 10);
            Grid.SetColumn(showPageNumber, 1);
            showPageNumber.Bind(ToggleButton.IsCheckedProperty, new Binding("PdfSettings.ShowPageNumber"));
            showPageNumber.VerticalContentAlignment = VerticalAlignment.Center;
            grid.Children.Add(showPageNumber);

            return grid;
        }

        private static Label CreateLabel(int row, string text)
        {
            var label = new Label
            {
                Margin = new Thickness(0, 5, 0, 0),
                Content = text,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            return label;
        }

        private static TextBox CreatePathBox(int row, string path)
        {
            var textBox = new TextBox
            {
                Margin = new Thickness(5, 5, 0, 0),
                FontFamily = new FontFamily(MonoSpaceFont)
            };
            Grid.SetRow(textBox, row);
            Grid.SetColumn(textBox, 1);
            textBox.Bind(TextBox.TextProperty, new Binding(path));
            textBox.VerticalContentAlignment = VerticalAlignment.Center;
            BindBorderBrush(textBox);
            return textBox;
        }

        private static ComboBox CreateChoiceBox(int row, string itemsPath, string selectedPath, IDataTemplate itemTemplate)
        {
            var comboBox = new ComboBox
            {
                Margin = new Thickness(5, 5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 150,
                FontFamily = new FontFamily(MonoSpaceFont)
            };
            Grid.SetRow(comboBox, row);
            Grid.SetColumn(comboBox, 1);
            Grid.SetColumnSpan(comboBox, 2);
            comboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("DataContext." + itemsPath)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath));
            comboBox.VerticalAlignment = VerticalAlignment.Center;
            comboBox.VerticalContentAlignment = VerticalAlignment.Center;
            BindBorderBrush(comboBox);
            comboBox.ItemTemplate = itemTemplate;
            return comboBox;
        }

        private static NumericUpDown CreateLengthBox(int row, string path)
        {
            var numericUpDown = new NumericUpDown
            {
                Margin = new Thickness(5, 5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 150,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(numericUpDown, row);
            Grid.SetColumn(numericUpDown, 1);
            BindBorderBrush(numericUpDown);
            numericUpDown.Bind(NumericUpDown.ValueProperty, new Binding(path));
            numericUpDown.Increment = 0.01m;
            numericUpDown.FormatString = "0.00";
            numericUpDown.InnerRightContent = new TextBlock
            {
                Text = "cm ",
                VerticalAlignment = VerticalAlignment.Center
            };
            return numericUpDown;
        }

        private static void BindBorderBrush(TemplatedControl control)
        {
            control.Bind(TemplatedControl.BorderBrushProperty, control.GetResourceObservable(BorderBrushKey));
        }
    }
}
