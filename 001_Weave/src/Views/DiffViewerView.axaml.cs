/*
 * Sets up a diff viewer with two editors, one for each side of the diff. Once the view is attached
 * to the visual tree and its DataContext is a DiffViewerViewModel, each editor gets a background
 * renderer built from that side's line kinds, so lines are colored by their diff kind. Each editor
 * also gets the same set of token link handlers, each with its own brushes and, for most, an icon
 * path. The setup then detaches itself from the event so it runs once.
 */
using System;
using Avalonia.Controls;
using Weave.Controls;
using Weave.Controls.BindableEditor.Diff;
using Weave.ViewModels;

namespace Weave.Views;

public partial class DiffViewerView : UserControl
{
    public DiffViewerView()
    {
        InitializeComponent();
        // The named editors and the DataContext are only used once attachment fires, so the setup
        // waits for that event instead of running in the constructor.
        AttachedToVisualTree += this.OnAttachedToVisualTree;
    }

    /// <summary>
    /// After the View has been added to the visual tree, this is triggered, allowing us to register the DiffLineColorizer with the TextEditors, 
    /// so the lines can be colorized.
    /// </summary>
    private void OnAttachedToVisualTree(object? sender, EventArgs e)
    {
        // If the DataContext is not the view model yet, this returns while still subscribed, so
        // the next attachment tries again.
        if (this.DataContext is not DiffViewerViewModel viewModel)
            return;
        // Unsubscribing only after the view model is found means a later reattach will not stack a
        // second colorizer and duplicate handlers on the editors.
        AttachedToVisualTree -= this.OnAttachedToVisualTree;

        if (this.LeftEditor is { } leftEditor)
        {
            // The left and right colorizers read separate line-kind collections, so each side
            // colors only its own lines.
            leftEditor.AddBackgroundRenderer(new DiffLineColorizer(viewModel.LeftLineKinds));
            PopulateLinkHandlers(leftEditor);
        }

        if (this.RightEditor is { } rightEditor)
        {
            rightEditor.AddBackgroundRenderer(new DiffLineColorizer(viewModel.RightLineKinds));
            PopulateLinkHandlers(rightEditor);
        }
    }

    /// <summary>
    /// Populates the link handlers on the editor.
    /// </summary>
    private static void PopulateLinkHandlers(BindableTextEditor editor)
    {
        // An editor with no handler collection gets no link styling, and the method returns
        // without adding anything.
        if (editor.LinkHandlers is null)
        return;

        // Defaults
        var lightGreenbackground = Avalonia.Media.Brushes.LightGreen;
        var darkGreenForeground = Avalonia.Media.Brushes.DarkGreen;
        var lightPinkBackground = Avalonia.Media.Brushes.LightPink;
        var darkOrchidForeground = Avalonia.Media.Brushes.DarkOrchid;
        var silverGrayBackground = Avalonia.Media.Brushes.Silver;
        var dimGrayForeground = Avalonia.Media.Brushes.DimGray;
        var whiteSmokeBackground = Avalonia.Media.Brushes.WhiteSmoke;
        var blackForeground = Avalonia.Media.Brushes.Black;
        var skyBlueBackground = Avalonia.Media.Brushes.LightSkyBlue;
        var darkBlueForeground = Avalonia.Media.Brushes.DarkBlue;

        // File, anchor and URL links share green brushes and differ only by icon.
        editor.LinkHandlers.Add(new FileTokenLinkHandler()
        {
            Background = lightGreenbackground,
            Foreground = darkGreenForeground,
            Svg = "/Images/link.svg"
        });

        editor.LinkHandlers.Add(new AnchorTokenLinkHandler()
        {
            Background = lightGreenbackground,
            Foreground = darkGreenForeground,
            Svg = "/Images/anchor.svg"
        });

        editor.LinkHandlers.Add(new UrlTokenLinkHandler()
        {
            Background = lightGreenbackground,
            Foreground = darkGreenForeground,
            Svg = "/Images/world.svg"
        });

        editor.LinkHandlers.Add(new ScriptureTokenLinkHandler()
        {
            Background = lightPinkBackground,
            Foreground = darkOrchidForeground,
            Svg = "/Images/book.svg"
        }
        );

        // Variable and word-count tokens share the silver and gray pair.
        editor.LinkHandlers.Add(new VariableTokenLinkHandler()
        {
            Background = silverGrayBackground,
            Foreground = dimGrayForeground,
            Svg = "/Images/variable.svg"
        }
        );

        editor.LinkHandlers.Add(new WordCountTokenLinkHandler()
        {
            Background = silverGrayBackground,
            Foreground = dimGrayForeground,
            Svg = "/Images/sum.svg"
        }
        );

        editor.LinkHandlers.Add(new FormulaTokenLinkHandler()
        {
            Background = whiteSmokeBackground,
            Foreground = blackForeground,
            Svg = "/Images/math-function.svg"
        }
        );

        // The two footnote handlers set only brushes and no Svg path, unlike every handler above.
        editor.LinkHandlers.Add(new FootnoteContentTokenLinkHandler()
        {
            Background = skyBlueBackground,
            Foreground = darkBlueForeground
        }
        );

        editor.LinkHandlers.Add(new FootnoteReferenceTokenLinkHandler()
        {
            Background = skyBlueBackground,
            Foreground = darkBlueForeground
        }
        );
    }
}
