/*
 * Fills the background of each visible line of a diff view with a translucent colour that depends
 * on that line's kind. The text view calls Draw on each render. Draw maps the first document line
 * of each visual line to an index into the kinds list given to the constructor, and paints one
 * full-width rectangle per coloured line.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaEdit.Rendering;

namespace Weave.Controls.BindableEditor.Diff;

/// <summary>
/// Paints the background of each line of a diff side by its <see cref="DiffLineKind"/> (one kind per document line).
/// </summary>
public sealed class DiffLineColorizer(IReadOnlyList<DiffLineKind> lineKinds) : IBackgroundRenderer
{
    /// <summary>
    /// The first FromArgb argument is alpha, so these fills let the text and selection show
    /// through; the Imaginary fill is fainter than the other three.
    /// </summary>
    private static readonly IBrush InsertedBrush = new ImmutableSolidColorBrush(Color.FromArgb(0x50, 0x2E, 0xB8, 0x4B));
    private static readonly IBrush DeletedBrush = new ImmutableSolidColorBrush(Color.FromArgb(0x50, 0xE0, 0x3C, 0x3C));
    private static readonly IBrush ModifiedBrush = new ImmutableSolidColorBrush(Color.FromArgb(0x50, 0xE8, 0xB8, 0x20));
    private static readonly IBrush ImaginaryBrush = new ImmutableSolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x80));

    /// <summary>
    /// Drawing on the background layer puts the fills beneath the text rather than over it.
    /// </summary>
    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        foreach (var line in textView.VisualLines)
        {
            var index = line.FirstDocumentLine.LineNumber - 1;
            // Lines past the end of the list, such as an extra trailing line, get no fill instead
            // of an index error.
            if (index >= lineKinds.Count)
                continue;

            // Any kind not listed here maps to null and the line keeps the editor's normal
            // background.
            IBrush? brush = lineKinds[index] switch
            {
                DiffLineKind.Inserted => InsertedBrush,
                DiffLineKind.Deleted => DeletedBrush,
                DiffLineKind.Modified => ModifiedBrush,
                DiffLineKind.Imaginary => ImaginaryBrush,
                _ => null,
            };
            // VisualTop is measured from the top of the document, so the scroll offset is
            // subtracted to get a viewport position: VisualTop 400 with offset 380 draws at y 20.
            if (brush != null)
                drawingContext.FillRectangle(brush, new Rect(0, line.VisualTop - textView.ScrollOffset.Y, textView.Bounds.Width, line.Height));
        }
    }
}
