using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Weave.Views
{
    public partial class ProfileEditorView : UserControl
    {
        private static Grid BuildProfileSettingsGrid()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("150,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto")
            };

            AddProfileField(grid, 0, "API Key", "ProfileViewModel.ProfileAPI");
            AddProfileField(grid, 1, "CSS File", "ProfileViewModel.ProfileSendOptions");
            AddProfileField(grid, 2, "Audience", "ProfileViewModel.ProfileRecipientOptions");
            AddProfileField(grid, 3, "Segment", "ProfileViewModel.ProfileSegment");
            AddProfileField(grid, 4, "Email Address", "ProfileViewModel.ProfileSendFromAddress");
            AddProfileField(grid, 5, "Sending Name", "ProfileViewModel.ProfileSendFromName");
            AddProfileField(grid, 6, "Subject Line", "ProfileViewModel.ProfileSubject");

            return grid;
        }

        private static void AddProfileField(Grid grid, int row, string caption, string bindingPath)
        {
            var label = new Label
            {
                Margin = new Thickness(0, 5, 0, 0),
                Content = caption,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(label, row);
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            var textBox = new TextBox
            {
                Margin = new Thickness(5, 5, 0, 0),
                FontFamily = new FontFamily("MonoSpace"),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(textBox, row);
            Grid.SetColumn(textBox, 1);
            textBox.Bind(TextBox.TextProperty, new Binding(bindingPath));
            textBox.Bind(TemplatedControl.BorderBrushProperty,
                textBox.GetResourceObservable("SystemControlForegroundChromeHighBrush"));
            grid.Children.Add(textBox);
        }
    }
}
