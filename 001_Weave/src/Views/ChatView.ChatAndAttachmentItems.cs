/*
 * Builds the row templates for two lists in code: a chat row that switches between a title and an
 * inline rename box, and an attachment row that shows a name and a path. Each row's data context
 * is its list item. The delete and remove buttons reach up to the enclosing ListBox's data context
 * for their commands and pass the item as the parameter. The rename and double-tap handlers get
 * the item from the control's Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Weave.Models;
using Weave.ViewModels;

namespace Weave.Views;

public partial class ChatView : UserControl
{
    private Control BuildChatItem()
    {
        // The star column takes the remaining width and the auto column fits the button, so a long
        // title is trimmed instead of pushing the button out of view.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var titleText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titleText, 0);
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The title and the rename box share column 0, and these opposite bindings on IsRenaming
        // keep only one of them visible at a time.
        titleText.Bind(IsVisibleProperty, new Binding("!IsRenaming"));
        grid.Children.Add(titleText);

        var renameBox = new TextBox
        {
            Padding = new Thickness(2),
            FontSize = 12
        };
        Grid.SetColumn(renameBox, 0);
        // With the Explicit trigger, typed text is not written to Title until UpdateSource is
        // called on this binding, so an edit can be committed or thrown away.
        renameBox.Bind(TextBox.TextProperty, new Binding("Title") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.Explicit });
        renameBox.Bind(IsVisibleProperty, new Binding("IsRenaming"));
        // An empty binding path sets Tag to the row's data context, which lets handlers get the
        // chat item from the sender.
        renameBox.Bind(TagProperty, new Binding());
        renameBox.PropertyChanged += RenameTextBox_PropertyChanged;
        renameBox.AddHandler(InputElement.KeyDownEvent, RenameTextBox_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        renameBox.AddHandler(InputElement.LostFocusEvent, RenameTextBox_LostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        grid.Children.Add(renameBox);

        var deleteButton = new Button
        {
            Content = "×",
            FontSize = 11,
            Padding = new Thickness(4, 0, 4, 0),
            Margin = new Thickness(3, 0, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        Grid.SetColumn(deleteButton, 1);
        ToolTip.SetTip(deleteButton, "Delete this chat");
        // The row's DataContext is the chat item, so the command is found on the DataContext of
        // the nearest ListBox ancestor.
        deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteChatCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
        });
        // Passes the chat item itself as the command argument.
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(deleteButton);

        return grid;
    }

    private Control BuildAttachmentItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            Background = Brushes.Transparent
        };
        // Direct plus Bubble lets the handler see double-taps on the grid itself and on the text
        // inside it.
        grid.AddHandler(InputElement.DoubleTappedEvent, Attachment_DoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Tag carries the attachment item for the double-tap handler.
        grid.Bind(TagProperty, new Binding());

        var textPanel = new StackPanel
        {
            Orientation = Orientation.Vertical
        };
        Grid.SetColumn(textPanel, 0);

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeight.SemiBold
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        // The tooltip shows the full path, because both text lines may be trimmed.
        nameText.Bind(ToolTip.TipProperty, new Binding("Path"));
        textPanel.Children.Add(nameText);

        var pathText = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.6,
            TextTrimming = TextTrimming.PathSegmentEllipsis
        };
        pathText.Bind(TextBlock.TextProperty, new Binding("Path"));
        textPanel.Children.Add(pathText);

        grid.Children.Add(textPanel);

        var removeButton = new Button
        {
            Content = "×",
            FontSize = 11,
            Padding = new Thickness(4, 0, 4, 0),
            Margin = new Thickness(3, 0, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        Grid.SetColumn(removeButton, 1);
        ToolTip.SetTip(removeButton, "Remove this attachment");
        // Uses the same ancestor lookup as the chat row, with the attachment passed as the
        // parameter.
        removeButton.Bind(Button.CommandProperty, new Binding("DataContext.RemoveAttachmentCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
        });
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(removeButton);

        return grid;
    }
}
