/*
 * Wraps another formatter so that lines break only at spaces. Each line is first laid out at
 * unlimited width and returned as is if it fits within paragraphWidth - 50. Otherwise the last
 * space before that width is found by summing glyph advances, and the source is clipped there with
 * ClippedTextSource. The inner formatter then lays out the shorter line at the real width. When no
 * usable space is found, the inner formatter breaks the line itself.
 */
using System;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

public class SpaceOnlyTextFormatter : TextFormatter
{
    private readonly TextFormatter _inner;
    public SpaceOnlyTextFormatter(TextFormatter current)
    {
        _inner = current;
    }

    public override TextLine FormatLine(ITextSource textSource, int firstCharIndex, double paragraphWidth, TextParagraphProperties paragraphProperties, TextLineBreak? previousLineBreak = null)
    {
        var line = _inner.FormatLine(textSource, firstCharIndex, double.PositiveInfinity, paragraphProperties, previousLineBreak);

        if (line == null)
            return null;

        if (line.Width <= paragraphWidth - 50)
            return line;

        // Measures with the paragraph's default typeface and size only, so runs in other fonts are
        // measured as if in that font.
        int lastValidIndex = FindLastSpaceBeforeWidth(textSource, firstCharIndex, paragraphWidth - 50, paragraphProperties);

        if (lastValidIndex > 0)
        {
            // Ends the clip length before the space, so the space is not part of this line.
            int newLength = lastValidIndex - firstCharIndex;
            var clippedSource = new ClippedTextSource(textSource, firstCharIndex, newLength);
            return _inner.FormatLine(clippedSource, firstCharIndex, paragraphWidth, paragraphProperties, previousLineBreak);
        }

        return _inner.FormatLine(textSource, firstCharIndex, paragraphWidth, paragraphProperties, previousLineBreak);
    }

    private int FindLastSpaceBeforeWidth(ITextSource textSource, int firstCharIndex, double paragraphWidth, TextParagraphProperties paragraphProperties)
    {
        double currentWidth = 0;
        int lastValidIndex = -1;

        var defaultProperties = paragraphProperties.DefaultTextRunProperties;
        var glyphTypeface = defaultProperties.Typeface.GlyphTypeface;
        var emSize = defaultProperties.FontRenderingEmSize;
        var designEmHeight = glyphTypeface.Metrics.DesignEmHeight;

        int charIndex = firstCharIndex;
        while (true)
        {
            var run = textSource.GetTextRun(charIndex);
            if (run == null || run is TextEndOfLine || run is TextEndOfParagraph)
                break;

            // Counts an empty run as one character with a space's width and treats it as a break
            // point.
            if (run.Text.IsEmpty)
            {
                lastValidIndex = charIndex;
                currentWidth += GetAdvance(glyphTypeface, ' ', designEmHeight, emSize);
                charIndex++;
            }
            else
            {
                var span = run.Text.Span;
                for (int i = 0; i < span.Length; i++)
                {
                    var c = span[i];
                    if (c == ' ')
                        lastValidIndex = charIndex + i;
                    currentWidth += GetAdvance(glyphTypeface, c, designEmHeight, emSize);
                    if (currentWidth >= paragraphWidth)
                        return lastValidIndex;
                }

                charIndex += span.Length;
            }
        }

        return lastValidIndex;
    }

    /// <summary>
    /// Scales design units to the em size. For example, an advance of 1229 units in a 2048-unit em
    /// at size 16 gives about 9.6, and a character without a glyph counts as zero width.
    /// </summary>
    private static double GetAdvance(GlyphTypeface glyphTypeface, char c, double designEmHeight, double emSize)
    {
        if (glyphTypeface.CharacterToGlyphMap.TryGetGlyph(c, out var glyph) &&
            glyphTypeface.TryGetHorizontalGlyphAdvance(glyph, out var rawAdvance))
        {
            return rawAdvance / designEmHeight * emSize;
        }
        return 0;
    }
}
