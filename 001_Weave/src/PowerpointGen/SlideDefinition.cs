/*
 * Describes one slide type as a grid of row and column percentages inside a margin, with default
 * and named blocks, a font and a background. Measure turns a block's cell and span into a
 * BlockGeometry in the units of whichever SlideGeometry is passed in, whether EMU or preview
 * pixels.
 */
using Avalonia;
using DocumentFormat.OpenXml.Presentation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PowerpointGen
{
    /// <summary>
    /// Declared once per type (title, content, conclusion, …).
    /// Drives both real PowerPoint generation and the preview editor.
    /// </summary>
    public sealed class SlideDefinition
    {
        public SlideDefinition()
        {
        }

        /// <summary>
        /// The margin and the row and column percents are all percentages of the slide, and the
        /// columns share the width left after the margins. Example: margins of 5, ColPercents
        /// {50,50} and Col 1 give w = 0.9 and x = 5 + 50*0.9 = 50, while x2 stays 95. On a
        /// 12192000-wide slide that gives Left 6096000 and Width 5486400.
        /// </summary>
        public BlockGeometry Measure(BlockDefinition block, SlideGeometry slide, Thickness  margin)
        {
            var left = margin.Left;
            var right = margin.Right;
            var top = margin.Top;
            var bottom = margin.Bottom;
            var w = (100d - (left + right)) / 100d;
            var h = (100d - (top + bottom)) / 100d;
            double x = margin.Left;
            for (int i = 0; i < Math.Min(ColPercents.Count, block.Col); i++)
            {
                x += ColPercents[i] *w;
            }
            double x2 = 100 - margin.Right;
            // Walks back from the last column and removes each column after the span's final one,
            // which finds the right edge without summing the spanned columns.
            for(int i = ColPercents.Count - 1; i > Math.Max(0, block.Col + block.ColSpan -1); i-- )
            {
                x2 -= ColPercents[i] * w;
            }
            double y = margin.Top;
            for (int i = 0; i < Math.Min(RowPercents.Count, block.Row); i++)
            {
                y += RowPercents[i] * h;
            }
            double y2 = 100 - margin.Bottom;
            for(int i = RowPercents.Count - 1; i > Math.Max(0, block.Row + block.RowSpan -1); i-- )
            {
                y2 -= RowPercents[i] * h;
            }
            return new BlockGeometry((int)(x / 100d * slide.Width), (int)(y / 100d * slide.Height),
                                        (int)((x2-x) / 100d * slide.Width), (int)((y2-y) / 100d * slide.Height));

        }

        public string TypeId = "";
        public Thickness Margin = new( 0);
        //% of each row and col. (100,100) is 1 widget filling the whole slide. these end boundaries must add up to 100%.
        public List<double> RowPercents = new List<double> { 100 };
        public List<double> ColPercents = new List<double> { 100 };

        public FontSpec Font = FontSpec.Inherit();
        public BlockDefinition DefaultBlock = new BlockDefinition();
        public Dictionary<string, BlockDefinition> Blocks = new Dictionary<string, BlockDefinition>(StringComparer.OrdinalIgnoreCase);
        public RgbColor BackgroundColor;
        public string BackgroundImagePath;
    }
}
