using System;
using System.IO;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Weave.ViewModels;
using Weave.Services;
using AvaloniaEdit.Editing;
using Avalonia.Media;
using Weave.Helpers;
using SvgImage = Avalonia.Svg.Svg;

namespace Weave.Views;

public partial class MainView : UserControl
{
    private static readonly Uri ImageBaseUri = new Uri("avares://Weave/");

    public MainView()
    {
        InitializeComponent();
    }

    private Control BuildPrintButton()
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        button.Bind(Button.CommandProperty, WindowViewModelBinding("PrintCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Margin = new Thickness(0, 0, 0, 0);
        button.Padding = new Thickness(0, 0, 0, 0);
        button.Template = new FuncControlTemplate<Button>((_, _) => BuildPrintButtonContent());
        return button;
    }

    private static Control BuildPrintButtonContent()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        panel.Children.Add(new SvgImage(ImageBaseUri)
        {
            Path = "/Images/printer.svg",
            Height = 20,
            Width = 20,
            Margin = new Thickness(0, 0, 5, 0)
        });

        var label = new Label();
        label.Bind(ContentControl.ContentProperty, new Binding("Name"));
        panel.Children.Add(label);

        return panel;
    }

    private static StackPanel BuildHeader(string imagePath, string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };

        panel.Children.Add(new SvgImage(ImageBaseUri)
        {
            Path = imagePath,
            Height = 20,
            Width = 20
        });

        panel.Children.Add(new Label { Content = text });

        return panel;
    }

    private Control BuildToggleHeader(string imagePath, string text, string visibilityPath)
    {
        var header = BuildHeader(imagePath, text);

        var binding = WindowViewModelBinding("Settings." + visibilityPath);
        binding.Converter = this.FindResource("BoolToDoubleConverter") as IValueConverter;
        header.Children[0].Bind(Visual.OpacityProperty, binding);

        return header;
    }

    private static Control BuildViewMenuHeader() => BuildHeader("/Images/eye.svg", "View");

    private Control BuildDocumentOutlineHeader() =>
        BuildToggleHeader("/Images/shape.svg", "Document Outline", "ShowDocumentOutline");

    private Control BuildLivePreviewHeader() =>
        BuildToggleHeader("/Images/carousel-vertical.svg", "Live Preview", "ShowLivePreview");

    private Control BuildAiChatHeader() =>
        BuildToggleHeader("/Images/code-dots.svg", "AI Chat", "ShowAIChat");

    private static Binding WindowViewModelBinding(string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            FallbackValue = "null"
        };
}
