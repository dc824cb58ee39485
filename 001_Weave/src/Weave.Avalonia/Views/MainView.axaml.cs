using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;
using System;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Document;
using Weave.ViewModels;
using Weave.Controls;
using AvaloniaEdit.Folding;
using Avalonia.Platform;
using System.IO;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Styling;
using Avalonia.Media;
using Avalonia.Threading;
using Weave.Models.Events;
using Weave.Models;
using Weave.Core;
using Avalonia.Interactivity;
using System.IO.Compression;
using AvaloniaEdit;
using Weave.Data.TemplateProcessor.Methods;
using Weave.Highlighting;
using Avalonia.Collections;
using Avalonia.VisualTree;
using Avalonia.Layout;
using AvaloniaEdit.Rendering;
using TextMateSharp.Grammars;
using Weave.Data.TemplateProcessor;
using Weave.AI.OpenAI;
using Weave.Data.DocxConverter;
using Weave.Data.TemplateProcessor.Methods;
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia;
using Svg;
using System.IO;
using Weave.Inference;
using Avalonia.Threading;
using DialogHostAvalonia;
using Weave.Controls;
using Weave.Helpers;
using Weave.ViewModels;
using Weave;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media.Immutable;
using Weave.Converters;
using SvgControl = Avalonia.Svg.Svg;

namespace Weave.Views;

public partial class MainView : UserControl
{
    private const string ViewBaseUri = "avares://Weave/Views/MainView.axaml";

    private bool _isScrollingSynchronously = false;

    public MainView()
    {
        AddConverterResources();
        AddMenuTemplates();
        InitializeComponent();
    }

    private void AddConverterResources()
    {
        Resources["SelectedDocumentConverter"] = new SelectedDocumentConverter
        {
            True = FindBrush("ToggleButtonBackgroundChecked"),
            False = FindBrush("ButtonBackground")
        };
        Resources["EnumerableToBooleanConverter"] = new EnumerableToBooleanConverter { Empty = false };
        Resources["SplitterWidthConverter"] = new BoolToGridLengthConverter
        {
            True = new GridLength(4, GridUnitType.Pixel),
            False = new GridLength(0, GridUnitType.Pixel)
        };
        Resources["PanelWidthConverter"] = new BoolToGridLengthConverter
        {
            True = new GridLength(60, GridUnitType.Pixel),
            False = new GridLength(0, GridUnitType.Pixel)
        };

        for (var value = 1; value <= 6; value++)
        {
            Resources[$"IntToBrushConverter{value}"] = new IntToBrushConverter
            {
                Value = value,
                SelectedBrush = FindBrush("AccentButtonBackground"),
                UnselectedBrush = new ImmutableSolidColorBrush(0x00FFFFFF)
            };
        }

        Resources["BoolToBrushConverter"] = new BoolToBrushConverter
        {
            TrueValue = FindBrush("AccentButtonBackground"),
            FalseValue = new ImmutableSolidColorBrush(0x00FFFFFF)
        };
        Resources["AppThemeToDoubleConverter"] = new AppThemeToDoubleConverter();
        Resources["BoolToDoubleConverter"] = new BoolToDoubleConverter { False = 0.2 };
        Resources["MarkdownToHtmlConverter"] = new MarkdownToHtmlConverter();
    }

    private void AddMenuTemplates()
    {
        Resources["FileMenuHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/file-text.svg", "File");
        Resources["NewMenuHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/file.svg", "New");
        Resources["OpenMenuHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/folder-open-dot.svg", "Open");
        Resources["RecentFileMenuItemTemplate"] = new FuncDataTemplate<RecentFile>((_, _) => CreateRecentFileMenuItem());
        Resources["SaveMenuHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/save.svg", "Save");
        Resources["SaveAsMenuHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/save-all.svg", "Save As");
    }

    private IBrush? FindBrush(string key)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush)
            return brush;

        if (Application.Current != null &&
            Application.Current.TryFindResource(key, Application.Current.ActualThemeVariant, out value))
            return value as IBrush;

        return null;
    }

    private static IDataTemplate CreateMenuHeaderTemplate(string iconPath, string text) =>
        new FuncDataTemplate<object>((_, _) => CreateMenuHeader(iconPath, new Label { Content = text }));

    private static StackPanel CreateMenuHeader(string iconPath, Label label)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new SvgControl(new Uri(ViewBaseUri))
        {
            Path = iconPath,
            Height = 20,
            Width = 20
        });
        panel.Children.Add(label);
        return panel;
    }

    private static MenuItem CreateRecentFileMenuItem()
    {
        var menuItem = new MenuItem
        {
            IsEnabled = true,
            Focusable = true,
            HeaderTemplate = new FuncDataTemplate<RecentFile>((_, _) =>
            {
                var label = new Label();
                label.Bind(ContentControl.ContentProperty, new Binding("FileName"));
                return CreateMenuHeader("/Images/folder-open-dot.svg", label);
            })
        };

        menuItem.Bind(MenuItem.CommandProperty, new Binding("DataContext.OpenRecentFileCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            FallbackValue = null
        });
        menuItem.Bind(MenuItem.CommandParameterProperty, new Binding());

        return menuItem;
    }
}
