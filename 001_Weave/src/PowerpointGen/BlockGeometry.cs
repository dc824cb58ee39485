/*
 * Holds a block's position and size as whole numbers, either given directly, scaled from
 * percentages of a slide, or produced by SlideDefinition.Measure. ToNative turns them into an
 * OpenXML Transform2D offset and extents pair.
 */
using DocumentFormat.OpenXml.Drawing;
using Avalonia;
using Avalonia.Media;

namespace PowerpointGen
{
    /// <summary>
    /// Native-coordinate geometry for a block, derived from SlideDefinition.Measure.
    /// </summary>
    public readonly struct BlockGeometry
    {
            public BlockGeometry(int left, int top, int width, int height)
            {
                this.Left = left;
                this.Top = top;
                this.Width = width;
                this.Height = height;
            }

        public int Left { get; }
        public int Top { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// Left and Top become the offset and Width and Height the extents, in whatever units the
        /// values were built in.
        /// </summary>
        public DocumentFormat.OpenXml.Drawing.Transform2D ToNative()
        {
            return new DocumentFormat.OpenXml.Drawing.Transform2D([
                new Offset { X = Left, Y = Top },
                new Extents { Cx = Width, Cy = Height }]);
        }

        public BlockGeometry()
        {
            Left = 0;
            Top = 0;
            Width = 0;
            Height = 0;
        }

        /// <summary>
        /// Percent inputs are scaled and then truncated: left 25 on a 12192000-wide slide gives
        /// 3048000.
        /// </summary>
        public BlockGeometry(SlideGeometry geometry, double left, double top, double width, double height)
        {
            Left = (int)((left / 100) * geometry.Width);
            Width = (int)((width / 100) * geometry.Width);
            Top = (int)((top / 100) * geometry.Height);
            Height = (int)((height / 100) * geometry.Height);
        }
    }
}
