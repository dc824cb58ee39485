namespace Weave.Views
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    
    
    public partial class MainView : Avalonia.Controls.UserControl
    {
        private partial class XamlClosure_6
        {
            public static object Build_46(System.IServiceProvider P_0)
            {
                var __context = CreateContext(P_0);
                StackPanel stackPanel = new StackPanel();
                stackPanel.Orientation = Orientation.Horizontal;
                global::Avalonia.Svg.Svg svg = new global::Avalonia.Svg.Svg((System.IServiceProvider)__context);
                stackPanel.Children.Add(svg);
                svg.Path = "/Images/code-dots.svg";
                svg.Height = 20D;
                svg.Width = 20D;
                Label label = new Label();
                stackPanel.Children.Add(label);
                label.Content = "Chat Templates";
                label.Margin = new Thickness(5D, 0D, 0D, 0D);
                return stackPanel;
            }
            
            public static object Build_47(System.IServiceProvider P_0)
            {
                var __context = CreateContext(P_0);
                StackPanel stackPanel = new StackPanel();
                stackPanel.Orientation = Orientation.Horizontal;
                global::Avalonia.Svg.Svg svg = new global::Avalonia.Svg.Svg((System.IServiceProvider)__context);
                stackPanel.Children.Add(svg);
                svg.Path = "/Images/settings.svg";
                svg.Height = 20D;
                svg.Width = 20D;
                Label label = new Label();
                stackPanel.Children.Add(label);
                label.Content = "Preferences";
                label.Margin = new Thickness(5D, 0D, 0D, 0D);
                return stackPanel;
            }
            
            public static object Build_48(System.IServiceProvider P_0)
            {
                var __context = CreateContext(P_0);
                StackPanel stackPanel = new StackPanel();
                stackPanel.Orientation = Orientation.Horizontal;
                global::Avalonia.Svg.Svg svg = new global::Avalonia.Svg.Svg((System.IServiceProvider)__context);
                stackPanel.Children.Add(svg);
                svg.Path = "/Images/info-circle.svg";
                svg.Height = 20D;
                svg.Width = 20D;
                Label label = new Label();
                stackPanel.Children.Add(label);
                label.Content = "App Information";
                label.Margin = new Thickness(5D, 0D, 0D, 0D);
                return stackPanel;
            }
            
            public static object Build_49(System.IServiceProvider P_0)
            {
                StackPanel rootStackPanel = new StackPanel();
                rootStackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return rootStackPanel;
            }
            
            public static object Build_50(System.IServiceProvider P_0)
            {
                var __context = CreateContext(P_0);
                Button button = new Button();
                button.Bind(Button.CommandProperty, new Binding("DataContext.CurrentRequest")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(Window),
                        Tree = TreeType.Visual
                    },
                    FallbackValue = "null"
                });
                button.Bind(Button.CommandParameterProperty, new Binding());
                button.Bind(TemplatedControl.BackgroundProperty, new Binding("CurrentRequestKind")
                {
                    Converter = (IValueConverter)new StaticResourceExtension("SelectedDocumentConverter").ProvideValue(__context)
                });
                button.Bind(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("SystemControlForegroundChromeHighBrush"));
                button.BorderThickness = new Thickness(1D, 1D, 1D, 1D);
                button.CornerRadius = new CornerRadius(5D, 5D, 5D, 5D);
                button.Margin = new Thickness(0D, 0D, 3D, 0D);

                DockPanel dockPanel = new DockPanel();
                button.Content = dockPanel;
                dockPanel.MaxWidth = 250D;

                TextBlock dirtyMarker = new TextBlock();
                dockPanel.Children.Add(dirtyMarker);
                dirtyMarker.Text = "*";
                DockPanel.SetDock(dirtyMarker, Dock.Right);
                dirtyMarker.Bind(Visual.IsVisibleProperty, new Binding("IsDirty"));

                Image extensionIcon = new Image();
                dockPanel.Children.Add(extensionIcon);
                extensionIcon.Source = (IImage)new global::Avalonia.Svg.SvgImageExtension("/Images/file-text.svg").ProvideValue(__context);
                extensionIcon.Height = 16D;
                extensionIcon.Width = 16D;

                TextBlock titleText = new TextBlock();
                dockPanel.Children.Add(titleText);
                DockPanel.SetDock(titleText, Dock.Left);
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;
                titleText.Margin = new Thickness(4D, 0D, 0D, 0D);

                TextBlock extensionText = new TextBlock();
                dockPanel.Children.Add(extensionText);
                DockPanel.SetDock(extensionText, Dock.Left);
                extensionText.Text = ".md";
                return button;
            }
            
            public static object Build_51(System.IServiceProvider P_0)
            {
                StackPanel rootStackPanel = new StackPanel();
                rootStackPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return rootStackPanel;
            }
        }
    }
}
