/*
 * Builds the main view's code-built UI: value converters and menu header templates go into the
 * control's resource dictionary, and the markup loaded afterwards looks them up by key. Most
 * templates wrap a builder method, so each menu item gets its own new header controls made of a
 * 20×20 SVG icon and a label. Headers that reflect app state bind back to the view's own
 * DataContext through `Source = this`, because inside an item template the DataContext is the
 * item. An attached property scrolls an `HtmlPanel` to an element id once layout has run. Splitter
 * drag handlers pass the new pane sizes from the session to view-model commands.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using TheArtOfDev.HtmlRenderer.Avalonia;
using Weave.Converters;
using Weave.Models;
using Weave.ViewModels;
using SvgControl = Avalonia.Svg.Svg;

namespace Weave.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Base URI for the SVG icons made by `CreateMenuHeader`; the icon paths are resolved against
    /// it.
    /// </summary>
    private const string ViewBaseUri = "avares://Weave/Views/MainView.axaml";

    /// <summary>
    /// Not read or written by any member shown here.
    /// </summary>
    private bool _isScrollingSynchronously = false;

    public MainView()
    {
        // Resources and templates are registered before `InitializeComponent` so that the markup
        // it loads can resolve these keys.
        AddConverterResources();
        AddMenuTemplates();
        InitializeComponent();
    }

    /// <summary>
    /// Brushes are looked up once, at construction, so the converters keep the brushes found at
    /// that time.
    /// </summary>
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

        // Makes six separate converters, keyed `IntToBrushConverter1` to `IntToBrushConverter6`.
        // Each has its own `Value`, and all of them share the same selected and unselected
        // brushes.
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

    /// <summary>
    /// Registers the header templates under the keys the markup uses. Headers that never change are
    /// built from an icon and a fixed text. Headers that reflect app state go through a builder
    /// method that adds bindings.
    /// </summary>
    private void AddMenuTemplates()
    {
        Resources["FileMenuHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/file-text.svg", "File");
        Resources["NewMenuHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/file.svg", "New");
        Resources["OpenMenuHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/folder-open-dot.svg", "Open");
        // The recent-files template ignores its data and builds a fresh `MenuItem` each time.
        // Bindings inside the item read the `RecentFile` later, through its DataContext.
        Resources["RecentFileMenuItemTemplate"] = new FuncDataTemplate<RecentFile>((_, _) => CreateRecentFileMenuItem());
        Resources["SaveMenuHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/save.svg", "Save");
        Resources["SaveAsMenuHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/save-all.svg", "Save As");
        Resources["PrintButtonTemplate"] = new FuncDataTemplate<IPublishingProfile>((_, _) => BuildPrintButton());
        Resources["ViewMenuHeaderTemplate"] = HeaderTemplate(BuildViewMenuHeader);
        Resources["DocumentOutlineHeaderTemplate"] = HeaderTemplate(BuildDocumentOutlineHeader);
        Resources["LivePreviewHeaderTemplate"] = HeaderTemplate(BuildLivePreviewHeader);
        Resources["AiChatHeaderTemplate"] = HeaderTemplate(BuildAiChatHeader);
        Resources["LightThemeHeaderTemplate"] = HeaderTemplate(BuildLightThemeHeader);
        Resources["SystemThemeHeaderTemplate"] = HeaderTemplate(BuildSystemThemeHeader);
        Resources["DarkThemeHeaderTemplate"] = HeaderTemplate(BuildDarkThemeHeader);
        Resources["ToolsHeaderTemplate"] = HeaderTemplate(BuildToolsHeader);
        Resources["ScriptEditorHeaderTemplate"] = HeaderTemplate(BuildScriptEditorHeader);
        Resources["FormulaEditorHeaderTemplate"] = HeaderTemplate(BuildFormulaEditorHeader);
        Resources["ProfileEditorHeaderTemplate"] = HeaderTemplate(BuildProfileEditorHeader);
        Resources["PresentationEditorHeaderTemplate"] = HeaderTemplate(BuildPresentationEditorHeader);
        Resources["ThemeEditorHeaderTemplate"] = HeaderTemplate(BuildThemeEditorHeader);
        Resources["ChatTemplatesHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/code-dots.svg", "Chat Templates");
        Resources["PreferencesHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/settings.svg", "Preferences");
        Resources["AppInformationHeaderTemplate"] = CreateMenuHeaderTemplate("/Images/info-circle.svg", "App Information");
    }

    /// <summary>
    /// Wraps a builder so the template calls it again for each use. An Avalonia control can have
    /// only one parent, so one header instance can't be shared between menu items.
    /// </summary>
    private static IDataTemplate HeaderTemplate(Func<Control> build) => new FuncDataTemplate<object>((_, _) => build());

    /// <summary>
    /// Searches this control's resources for the current theme variant first, and accepts the
    /// result only if it is an `IBrush`. If that fails, including when the key exists but holds a
    /// non-brush, it searches the application's resources. It returns null when nothing is found or
    /// the application value isn't a brush.
    /// </summary>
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

    /// <summary>
    /// The icon always goes in first and the label second. The caller supplies the label, so it may
    /// be a fixed text or a bound one.
    /// </summary>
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

    /// <summary>
    /// The item's DataContext is the `RecentFile`, so the command is reached through the view
    /// itself. `FallbackValue = null` leaves the item with no command when the path can't be
    /// resolved.
    /// </summary>
    private MenuItem CreateRecentFileMenuItem()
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

        menuItem.Bind(MenuItem.CommandProperty, new Binding("DataContext.OpenRecentCommand")
        {
            Source = this,
            FallbackValue = null
        });
        // An empty `Binding` binds to the DataContext itself, so the parameter passed to the
        // command is the `RecentFile`.
        menuItem.Bind(MenuItem.CommandParameterProperty, new Binding());
        // The header is the `RecentFile` too, which the `HeaderTemplate` above turns into an icon
        // with a `FileName` label.
        menuItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, new Binding());

        return menuItem;
    }

    /// <summary>
    /// Attached property for `HtmlPanel`. Setting it asks the panel to scroll to the element with
    /// that id.
    /// </summary>
    public static readonly AttachedProperty<string?> ScrollToElementIdProperty =
        AvaloniaProperty.RegisterAttached<MainView, HtmlPanel, string?>(
            "ScrollToElementId"
        );

    /// <summary>
    /// Subscribes once for the whole type. A change on any control other than an `HtmlPanel`, or a
    /// null or blank id, is ignored. Setting the same id again raises no change, so the value has
    /// to change before the view scrolls to that id again.
    /// </summary>
    static MainView()
    {
        ScrollToElementIdProperty.Changed.Subscribe(args =>
        {
            if (args.Sender is not HtmlPanel panel || string.IsNullOrWhiteSpace(args.NewValue.Value))
                return;

            var elementId = args.NewValue.Value;

            // Posted at `Loaded` priority so the scroll runs after pending layout. Content set in
            // the same pass can then contain the target element.
            Dispatcher.UIThread.Post(() =>
            {
                panel.ScrollToElement(elementId);
            }, DispatcherPriority.Loaded);
        });
    }

    /// <summary>
    /// The element must not be null, because it is dereferenced directly.
    /// </summary>
    public static void SetScrollToElementId(HtmlPanel? element, string? value) =>
        element!.SetValue(ScrollToElementIdProperty, value);

    public static string? GetScrollToElementId(HtmlPanel? element) =>
        element!.GetValue(ScrollToElementIdProperty);
    
    /// <summary>
    /// Runs only when the DataContext is a `MainViewModel`. It hands the preview width held in the
    /// session to the command. By then the splitter's drag has presumably been written back to the
    /// session through a binding.
    /// </summary>
    private void PreviewSplitter_OnDragCompleted(object sender, VectorEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        if (sender is GridSplitter)
        {
            viewModel.PreviewSizeChangedCommand.Execute(viewModel.Session.PreviewWidth.Value);
        }
    }

    /// <summary>
    /// Works like the preview handler, but for the outline width.
    /// </summary>
    private void OutlineSplitter_OnDragCompleted(object sender, VectorEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        if (sender is GridSplitter)
        {
            viewModel.OutlineSizeChangedCommand.Execute(viewModel.Session.OutlineWidth.Value);
        }
    }

    /// <summary>
    /// Unlike the other handlers, it does not check the sender. A height of zero or less becomes
    /// 220, and any result below 120 is raised to 120. For example, 0 gives 220, 80 gives 120, and
    /// 300 stays 300.
    /// </summary>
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

        viewModel.ChatSizeChangedCommand.Execute(Math.Max(120, currentHeight));
    }

    /// <summary>
    /// Base URI used by every icon builder below.
    /// </summary>
    private static readonly Uri ImageBaseUri = new Uri("avares://Weave/");

    /// <summary>
    /// Used as the data template for each `IPublishingProfile`. The command comes from the view's
    /// DataContext, and the empty binding passes the profile itself as the parameter.
    /// </summary>
    private Control BuildPrintButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Bind(Button.CommandProperty, WindowViewModelBinding("PublishDocumentCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Margin = new Thickness(0, 0, 0, 0);
        button.Padding = new Thickness(0, 0, 0, 0);
        // Replacing the control template means the button draws only the icon and label panel,
        // without its usual chrome.
        button.Template = new FuncControlTemplate<Button>((_, _) => BuildPrintButtonContent());
        return button;
    }

    private static Control BuildPrintButtonContent()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        panel.Children.Add(new SvgControl(ImageBaseUri)
        {
            Path = "/Images/printer.svg",
            Height = 20,
            Width = 20,
            Margin = new Thickness(0, 0, 5, 0)
        });

        var label = new Label();
        // Inside the template, the label inherits the button's DataContext, so `FileName` is read
        // from the profile.
        label.Bind(ContentControl.ContentProperty, new Binding("FileName"));
        panel.Children.Add(label);

        return panel;
    }

    private static StackPanel BuildHeader(string imagePath, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        panel.Children.Add(new SvgControl(ImageBaseUri)
        {
            Path = imagePath,
            Height = 20,
            Width = 20
        });

        panel.Children.Add(new Label { Content = text });

        return panel;
    }

    /// <summary>
    /// Dims or shows the icon from a boolean in the session, for example `Session.OutlineVisible`.
    /// `BoolToDoubleConverter` was set up with `False = 0.2`, so a hidden pane shows its icon at
    /// 0.2 opacity.
    /// </summary>
    private Control BuildToggleHeader(string imagePath, string text, string visibilityPath)
    {
        var header = BuildHeader(imagePath, text);

        var binding = WindowViewModelBinding("Session." + visibilityPath);
        binding.Converter = this.FindResource("BoolToDoubleConverter") as IValueConverter;
        // `Children[0]` is the SVG icon, because `BuildHeader` adds it before the label.
        header.Children[0].Bind(Visual.OpacityProperty, binding);

        return header;
    }

    private static Control BuildViewMenuHeader() => BuildHeader("/Images/eye.svg", "View");

    private Control BuildDocumentOutlineHeader() =>
        BuildToggleHeader("/Images/shape.svg", "Document Outline", "OutlineVisible");

    private Control BuildLivePreviewHeader() =>
        BuildToggleHeader("/Images/carousel-vertical.svg", "Live Preview", "PreviewVisible");

    private Control BuildAiChatHeader() =>
        BuildToggleHeader("/Images/code-dots.svg", "AI Chat", "ChatVisible");

    private Binding WindowViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            Source = this
        };

    private Control BuildLightThemeHeader()
    {
        return CreateThemeOptionHeader("/Images/circle.svg", AppTheme.Light, "Light Mode");
    }

    private Control BuildSystemThemeHeader()
    {
        return CreateThemeOptionHeader("/Images/brightness.svg", AppTheme.System, "(Use System)");
    }

    private Control BuildDarkThemeHeader()
    {
        return CreateThemeOptionHeader("/Images/circle-2.svg", AppTheme.Dark, "Dark Mode");
    }

    private Control BuildToolsHeader()
    {
        return CreateIconHeader("/Images/settings.svg", "Tools", null);
    }

    private Control BuildScriptEditorHeader()
    {
        return CreateIconHeader("/Images/code-circle.svg", "Script Editor", new Thickness(5, 0, 0, 0));
    }

    private Control BuildFormulaEditorHeader()
    {
        return CreateIconHeader("/Images/math-function.svg", "Formula Editor", new Thickness(5, 0, 0, 0));
    }

    private Control BuildProfileEditorHeader()
    {
        return CreateIconHeader("/Images/printer.svg", "Profile Editor", new Thickness(5, 0, 0, 0));
    }

    private Control BuildPresentationEditorHeader()
    {
        return CreateIconHeader("/Images/slide-title.svg", "Presentation Editor", new Thickness(5, 0, 0, 0));
    }

    private Control BuildThemeEditorHeader()
    {
        return CreateIconHeader("/Images/brush.svg", "Theme Editor", new Thickness(5, 0, 0, 0));
    }

    /// <summary>
    /// Every theme option binds to the same `Session.AppTheme`, and each passes its own theme as
    /// the converter parameter. This lets the Light, System and Dark icons show different opacities
    /// for one setting.
    /// </summary>
    private Control CreateThemeOptionHeader(string iconPath, AppTheme theme, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        var icon = CreateIcon(iconPath);
        var opacityBinding = new Binding("DataContext.Session.AppTheme")
        {
            Source = this,
            Converter = this.FindResource("AppThemeToDoubleConverter") as IValueConverter,
            ConverterParameter = theme
        };
        icon.Bind(Visual.OpacityProperty, opacityBinding);
        panel.Children.Add(icon);

        panel.Children.Add(new Label { Content = text });
        return panel;
    }

    /// <summary>
    /// A null margin keeps the label's default margin. The Tools header passes null, and the editor
    /// headers pass a 5-pixel left margin.
    /// </summary>
    private Control CreateIconHeader(string iconPath, string text, Thickness? labelMargin)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(CreateIcon(iconPath));

        var label = new Label { Content = text };
        if (labelMargin.HasValue)
        {
            label.Margin = labelMargin.Value;
        }
        panel.Children.Add(label);
        return panel;
    }

    /// <summary>
    /// Same icon as the other builders: 20×20 and resolved against `ImageBaseUri`.
    /// </summary>
    private static SvgControl CreateIcon(string iconPath)
    {
        return new SvgControl(ImageBaseUri)
        {
            Path = iconPath,
            Height = 20,
            Width = 20
        };
    }
}
