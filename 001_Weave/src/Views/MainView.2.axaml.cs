using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.TextMate;
using Avalonia;
using AvaloniaEdit;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Avalonia.Svg;
using Avalonia.Threading;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CodeRefactorings;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using MsBox.Avalonia;
using RegexToolbox;
using TextMateSharp.Registry;
using Weave.Assets;
using Weave.Models;
using Weave.ViewModels;
using Weave.Utilities;

namespace Weave.Views
{
    public partial class MainView : UserControl
    {
        public MainView()
        {
            InitializeComponent();
            CheckForUpdates();

        }

        private void RadioLightTheme_Checked(object? sender, RoutedEventArgs e)
        {
            
            if (DataContext is MainViewModel viewModel && viewModel.SelectedTheme != AppTheme.Light)
            {
                viewModel.SwitchTheme(AppTheme.Light);
                ThemeManager.UpdateIconsOnThemeChange(this);
            }
        }

        private void RadioDarkTheme_Checked(object? sender, RoutedEventArgs e)
        {
            // Only trigger if the theme actually changes
            if (DataContext is MainViewModel viewModel && viewModel.SelectedTheme != AppTheme.Dark)
            {
                viewModel.SwitchTheme(AppTheme.Dark);
                ThemeManager.UpdateIconsOnThemeChange(this);
            }
        }
        
        private void RadioSystemTheme_Checked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel viewModel && viewModel.SelectedTheme != AppTheme.System)
            {
                viewModel.SwitchTheme(AppTheme.System);
                ThemeManager.UpdateIconsOnThemeChange(this);
            }
        }


        private void AddEquationButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as MainViewModel;
            (viewModel.ActiveViewModel as EditorViewModel)?.AddEquationToMessage();
        }

        public string SelectedTheme { get; set; }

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

        private Control CreateThemeOptionHeader(string iconPath, AppTheme theme, string text)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var icon = CreateIcon(iconPath);
            var opacityBinding = new Binding("DataContext.Settings.SelectedTheme")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
                FallbackValue = "null",
                Converter = this.FindResource("AppThemeToDoubleConverter") as IValueConverter,
                ConverterParameter = theme
            };
            icon.Bind(Visual.OpacityProperty, opacityBinding);
            panel.Children.Add(icon);

            panel.Children.Add(new Label { Content = text });
            return panel;
        }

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

        private static Avalonia.Svg.Svg CreateIcon(string iconPath)
        {
            return new Avalonia.Svg.Svg(new Uri("avares://Weave/"))
            {
                Path = iconPath,
                Height = 20,
                Width = 20
            };
        }
    }
}
