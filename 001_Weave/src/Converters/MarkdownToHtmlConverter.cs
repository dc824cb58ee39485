/*
 * Renders a markdown string into a full HTML document. It builds a Markdig pipeline with tables,
 * emphasis extras, slide images and anchor conversion, converts the text, then has
 * MarkdownPreviewAnchors swap preview markers for anchors.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Weave.MarkdigExtensions;  // UseSlideImages()
using Weave.Models;
using Weave.Utils;

namespace Weave.Converters;

public class MarkdownToHtmlConverter : IValueConverter
{
    public static Theme ThemeDefinition { get; set; }
    /// <summary>
    /// Built lazily on the first Convert call and reused by later calls on the same converter
    /// instance.
    /// </summary>
    private MarkdownPipeline? _pipeline;
    
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        object? html = value;
        
        // Pipe tables need a header separator row; they take their column count from the header
        // and their column widths from the separator.
        _pipeline ??= new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .UsePipeTables(new Markdig.Extensions.Tables.PipeTableOptions
                {
                    UseHeaderForColumnCount = true,
                    InferColumnWidthsFromSeparator = true,
                    RequireHeaderSeparator = true
                })
                .UseGridTables()
                .UseEmphasisExtras(EmphasisExtraOptions.Default)
                .UseSlideImages()
                .ConvertAnchorsToLinks()
                .Build();
        
        if (value is string markdown)
        {
            html = MarkdownPreviewAnchors.ReplaceMarkersWithAnchors(Markdig.Markdown.ToHtml(markdown, _pipeline));
        }
        
        // Non-string values are not converted but are still wrapped in the html and body shell, so
        // null yields an empty body.
        return $"<html><body>{html}</body></html>";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
