using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Weave.Controls;
using Weave.Models;
using Weave.Services;

namespace Weave.Views
{
    public partial class ProfileEditorView : UserControl
    {
        private const string FrameBrushKey = "SystemControlForegroundChromeHighBrush";

        private static void PopulateLayout(IServiceProvider serviceProvider, ProfileEditorView view)
        {
            var nameScope = new NameScope();

            view.Bind(DialogManager.RegisterProperty, new CompiledBindingExtension());

            var resources = (ResourceDictionary)view.Resources;
            resources.AddDeferred("EmptyConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<object>(XamlClosure_8.Build_1, serviceProvider));
            resources.AddDeferred("GeneralPageNumberConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<object>(XamlClosure_8.Build_2, serviceProvider));
            resources.AddDeferred("ScriptPageNumberConverter", XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<object>(XamlClosure_8.Build_3, serviceProvider));
            resources.AddDeferred("IsExternalProfile", XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<object>(XamlClosure_8.Build_4, serviceProvider));

            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*"),
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Margin = new Thickness(5, 5, 5, 5)
            };
            view.Content = root;

            // Toolbar
            var toolbar = new DockPanel
            {
                LastChildFill = false,
                Margin = new Thickness(0, 0, 0, 3)
            };
            Grid.SetRow(toolbar, 0);
            root.Children.Add(toolbar);

            toolbar.Children.Add(ToolbarButton("New", XamlIlHelpers.fdm()));
            toolbar.Children.Add(ToolbarButton("Open", XamlIlHelpers.fdo()));

            var save = ToolbarButton("Save", XamlIlHelpers.fdq());
            save.Bind(InputElement.IsEnabledProperty, IsNotNullBinding(XamlIlHelpers.fdt()));
            toolbar.Children.Add(save);

            var saveAs = ToolbarButton("Save As", XamlIlHelpers.fdv());
            saveAs.Bind(InputElement.IsEnabledProperty, IsNotNullBinding(XamlIlHelpers.fdt()));
            toolbar.Children.Add(saveAs);

            var close = ToolbarButton("Close", XamlIlHelpers.fdx());
            close.Bind(InputElement.IsEnabledProperty, IsNotNullBinding(XamlIlHelpers.fdt()));
            toolbar.Children.Add(close);

            var general = ToolbarButton("General", XamlIlHelpers.fdz());
            var generalBackground = PathBinding(XamlIlHelpers.fec());
            generalBackground.Converter = (IValueConverter)view.FindResource("GeneralPageNumberConverter");
            general.Bind(TemplatedControl.BackgroundProperty, generalBackground);
            general.Bind(Visual.IsVisibleProperty, IsNotNullBinding(XamlIlHelpers.fdt()));
            general.Margin = new Thickness(10, 0, 2, 0);
            toolbar.Children.Add(general);

            var script = ToolbarButton("Script", XamlIlHelpers.fee());
            var scriptBackground = PathBinding(XamlIlHelpers.fec());
            scriptBackground.Converter = (IValueConverter)view.FindResource("ScriptPageNumberConverter");
            script.Bind(TemplatedControl.BackgroundProperty, scriptBackground);
            script.Bind(Visual.IsVisibleProperty, IsNotNullBinding(XamlIlHelpers.fdt()));
            toolbar.Children.Add(script);

            var compile = ToolbarButton("Compile", XamlIlHelpers.feg());
            compile.Bind(Visual.IsVisibleProperty, IsNotNullBinding(XamlIlHelpers.fdt()));
            compile.Margin = new Thickness(10, 0, 2, 0);
            toolbar.Children.Add(compile);

            var run = ToolbarButton("Run", XamlIlHelpers.fei());
            run.Bind(Visual.IsVisibleProperty, IsNotNullBinding(XamlIlHelpers.fdt()));
            run.Bind(InputElement.IsEnabledProperty, IsNotNullBinding(XamlIlHelpers.fel(), XamlIlHelpers.ekn()));
            toolbar.Children.Add(run);

            // Pages
            var pages = new Carousel();
            Grid.SetRow(pages, 1);
            pages.Bind(Visual.IsVisibleProperty, IsNotNullBinding(XamlIlHelpers.fdt()));
            pages.Bind(SelectingItemsControl.SelectedIndexProperty, PathBinding(XamlIlHelpers.fec()));
            root.Children.Add(pages);

            // General page
            var generalPage = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("150,*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto")
            };
            pages.Items.Add(generalPage);

            var profileContent = new ContentControl();
            Grid.SetRow(profileContent, 0);
            Grid.SetColumn(profileContent, 0);
            Grid.SetColumnSpan(profileContent, 3);
            profileContent.Bind(ContentControl.ContentProperty, PathBinding(XamlIlHelpers.fdt()));
            profileContent.DataTemplates.Add(ProfileTemplate(typeof(EpubProfile), XamlClosure_8.Build_5, serviceProvider));
            profileContent.DataTemplates.Add(ProfileTemplate(typeof(HtmlProfile), XamlClosure_8.Build_6, serviceProvider));
            profileContent.DataTemplates.Add(ProfileTemplate(typeof(MailchimpProfile), XamlClosure_8.Build_7, serviceProvider));
            profileContent.DataTemplates.Add(ProfileTemplate(typeof(PandocProfile), XamlClosure_8.Build_8, serviceProvider));
            profileContent.DataTemplates.Add(ProfileTemplate(typeof(PresentationProfile), XamlClosure_8.Build_9, serviceProvider));
            profileContent.DataTemplates.Add(ProfileTemplate(typeof(CssWordProfile), XamlClosure_8.Build_10, serviceProvider));
            profileContent.DataTemplates.Add(ProfileTemplate(typeof(TemplateWordProfile), XamlClosure_8.Build_13, serviceProvider));
            profileContent.DataTemplates.Add(ProfileTemplate(typeof(WordProfile), XamlClosure_8.Build_14, serviceProvider));
            generalPage.Children.Add(profileContent);

            generalPage.Children.Add(OptionLabel("Scripture Translation", 1));

            var translation = new ComboBox
            {
                Margin = new Thickness(5, 5, 0, 0),
                FontFamily = new FontFamily("MonoSpace")
            };
            Grid.SetRow(translation, 1);
            Grid.SetColumn(translation, 1);
            Grid.SetColumnSpan(translation, 2);
            translation.Bind(ItemsControl.ItemsSourceProperty, PathBinding(XamlIlHelpers.fkq()));
            var translationValue = PathBinding(XamlIlHelpers.fdt(), XamlIlHelpers.fks(), XamlIlHelpers.fkv());
            translationValue.Mode = BindingMode.TwoWay;
            translation.Bind(SelectingItemsControl.SelectedValueProperty, translationValue);
            translation.VerticalAlignment = VerticalAlignment.Center;
            translation.HorizontalAlignment = HorizontalAlignment.Stretch;
            translation.VerticalContentAlignment = VerticalAlignment.Center;
            translation.Bind(TemplatedControl.BorderBrushProperty, translation.GetResourceObservable(FrameBrushKey));
            generalPage.Children.Add(translation);

            generalPage.Children.Add(OptionLabel("Expand Links", 2));
            generalPage.Children.Add(OptionCheckBox(2, XamlIlHelpers.fky()));
            generalPage.Children.Add(OptionLabel("Include Markdown", 3));
            generalPage.Children.Add(OptionCheckBox(3, XamlIlHelpers.flb()));
            generalPage.Children.Add(OptionLabel("Implicit Breaks", 4));
            generalPage.Children.Add(OptionCheckBox(4, XamlIlHelpers.fle()));
            generalPage.Children.Add(OptionLabel("Include Notes", 5));
            generalPage.Children.Add(OptionCheckBox(5, XamlIlHelpers.flh()));
            generalPage.Children.Add(OptionLabel("Include Alerts", 6));
            generalPage.Children.Add(OptionCheckBox(6, XamlIlHelpers.flk()));
            generalPage.Children.Add(OptionLabel("Include Slides", 7));
            generalPage.Children.Add(OptionCheckBox(7, XamlIlHelpers.fln()));

            // Script page
            var scriptPage = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*"),
                RowDefinitions = new RowDefinitions("*,Auto,100")
            };
            pages.Items.Add(scriptPage);

            var editorFrame = FramedBorder(new CornerRadius(5, 5, 0, 0), new Thickness(5, 5, 5, 5));
            Grid.SetRow(editorFrame, 0);
            scriptPage.Children.Add(editorFrame);

            var editor = new BindableTextEditor { Name = "Editor" };
            nameScope.Register("Editor", editor);
            editor.Bind(BindableTextEditor.DocumentProperty, PathBinding(XamlIlHelpers.fdt(), XamlIlHelpers.flq()));
            editor.Grammar = ".cs";
            editorFrame.Child = editor;

            var splitter = new GridSplitter
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                ShowsPreview = true
            };
            Grid.SetRow(splitter, 1);
            scriptPage.Children.Add(splitter);

            var outputFrame = FramedBorder(new CornerRadius(0, 0, 5, 5), new Thickness(5, 5, 5, 5));
            Grid.SetRow(outputFrame, 2);
            scriptPage.Children.Add(outputFrame);

            var outputScroller = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            outputFrame.Child = outputScroller;

            var output = new TextBlock { TextWrapping = TextWrapping.WrapWithOverflow };
            output.Bind(TextBlock.TextProperty, PathBinding(XamlIlHelpers.fdt(), XamlIlHelpers.flt()));
            outputScroller.Content = output;

            // Status bar
            var statusFrame = FramedBorder(new CornerRadius(5, 5, 5, 5), new Thickness(2, 2, 2, 2));
            Grid.SetRow(statusFrame, 2);
            statusFrame.Margin = new Thickness(0, 3, 0, 0);
            root.Children.Add(statusFrame);

            var status = new Label();
            var statusText = PathBinding(XamlIlHelpers.fdt(), XamlIlHelpers.flv());
            statusText.FallbackValue = "(No Profile Selected)";
            status.Bind(ContentControl.ContentProperty, statusText);
            statusFrame.Child = status;

            NameScope.SetNameScope(view, nameScope);
            nameScope.Complete();
        }

        private static CompiledBindingExtension PathBinding(params IPropertyInfo[] path)
        {
            var builder = new CompiledBindingPathBuilder();
            foreach (var property in path)
            {
                builder = builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
            }
            return new CompiledBindingExtension(builder.Build());
        }

        private static CompiledBindingExtension IsNotNullBinding(params IPropertyInfo[] path)
        {
            var binding = PathBinding(path);
            binding.Converter = ObjectConverters.IsNotNull;
            return binding;
        }

        private static Button ToolbarButton(string content, IPropertyInfo command)
        {
            var button = new Button
            {
                Content = content,
                Margin = new Thickness(0, 0, 2, 0)
            };
            DockPanel.SetDock(button, Dock.Left);
            button.Bind(Button.CommandProperty, PathBinding(command));
            return button;
        }

        private static DataTemplate ProfileTemplate(Type dataType, Func<IServiceProvider, object> build, IServiceProvider serviceProvider)
        {
            return new DataTemplate
            {
                DataType = dataType,
                Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV2<Control>(build, serviceProvider)
            };
        }

        private static Label OptionLabel(string text, int row)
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

        private static CheckBox OptionCheckBox(int row, IPropertyInfo option)
        {
            var checkBox = new CheckBox
            {
                Margin = new Thickness(5, 5, 0, 0),
                Content = ""
            };
            Grid.SetRow(checkBox, row);
            Grid.SetColumn(checkBox, 1);
            var binding = PathBinding(XamlIlHelpers.fdt(), XamlIlHelpers.fks(), option);
            binding.Mode = BindingMode.TwoWay;
            checkBox.Bind(ToggleButton.IsCheckedProperty, binding);
            return checkBox;
        }

        private static Border FramedBorder(CornerRadius cornerRadius, Thickness padding)
        {
            var border = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = cornerRadius,
                Padding = padding,
                Focusable = false
            };
            border.Bind(Border.BorderBrushProperty, border.GetResourceObservable(FrameBrushKey));
            return border;
        }
    }
}
