/*
 * Builds, in code, the controls for three kinds of list row: a rule-set row with an active
 * checkbox, a trimmed name and a delete button; a label/value detail row; and a plain text item.
 * Bindings without an explicit source resolve against the DataContext the returned control
 * receives, such as a list item. The delete button reaches past its item to the enclosing
 * ListBox's DataContext for its command and passes the item as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Weave.ViewModels;

namespace Weave.Views;

public partial class ChatView : UserControl
{
    /// <summary>
    /// The comma-separated names form a fallback list, so the first installed family is used.
    /// </summary>
    private static readonly FontFamily MonospaceFont = new("Cascadia Code,Consolas,Menlo,Monospace");

    private Control BuildRuleSetRow()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // Listening for Direct and Bubble lets double-taps on the checkbox, name or button reach
        // the grid.
        grid.AddHandler(InputElement.DoubleTappedEvent, RuleSetRow_DoubleTapped,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // An empty binding path yields the DataContext, so Tag holds the row's own item.
        grid.Bind(TagProperty, new Binding());

        var activeBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        Grid.SetColumn(activeBox, 0);
        // TwoWay lets ticking the box write back to IsActive, not just reflect it.
        activeBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsActive") { Mode = BindingMode.TwoWay });
        ToolTip.SetTip(activeBox, "Tick to make this the active rule set");
        grid.Children.Add(activeBox);

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(nameText);

        var deleteButton = new Button
        {
            Content = "×",
            FontSize = 11,
            Padding = new Thickness(4, 0, 4, 0),
            Margin = new Thickness(3, 0, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        Grid.SetColumn(deleteButton, 2);
        ToolTip.SetTip(deleteButton, "Delete this rule set");
        // The command lives on the nearest ListBox ancestor's DataContext, not on the row item.
        deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DeleteRuleSetCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ListBox) }
        });
        // The row item is the parameter, so the command receives the rule set this row shows.
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(deleteButton);

        return grid;
    }

    private static Control BuildDetailRow()
    {
        // The label column is fixed at 80 so labels line up across rows, and the value wraps
        // within the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,*"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var label = new TextBlock
        {
            FontFamily = MonospaceFont,
            FontSize = 12,
            Opacity = 0.7
        };
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        // SelectableTextBlock lets the value be selected and copied.
        var value = new SelectableTextBlock
        {
            FontFamily = MonospaceFont,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(value);

        return grid;
    }

    private static Control BuildTextItem()
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("DisplayText"));
        return text;
    }
}
