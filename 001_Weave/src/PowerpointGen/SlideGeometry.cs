/*
 * Supplies slide sizes in two unit systems, EMU for the native document and pixels for the
 * on-screen preview, each in a widescreen and a standard shape, plus a padding for each mode.
 */
using Avalonia;
using DocumentFormat.OpenXml.Presentation;

namespace PowerpointGen
{
    /// <summary>
    /// Slide dimensions, either in EMU for the native document or in pixels for the preview.
    /// </summary>
    public readonly struct SlideGeometry
    {
        public SlideGeometry(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }

        /// <summary>
        /// The native size of 12192000 x 6858000 EMU is 13.33 x 7.5 inches at 914400 EMU per inch.
        /// The 900 x 506 preview keeps roughly the same 16:9 ratio.
        /// </summary>
        public static SlideGeometry Widescreen(bool preview)
        {
            if (preview)
                return new SlideGeometry(900, 506);
            return new SlideGeometry(12192000, 6858000);
        }

        public static SlideGeometry Standard(bool preview)
        {
            if (preview)
                return new SlideGeometry(700, 525);
            return new SlideGeometry(9144000, 6858000);
        }

        /// <summary>
        /// The preview padding is 1% of the 700 x 525 standard preview size.
        /// </summary>
        public static Thickness Padding(bool preview)
        {
            if (preview)
                return new Thickness(7, 5.25, 7, 5.25);
            return new Thickness(9000, 9000, 4680, 4680);
        }

        public SlideSize ToNative() => new()
        {
            Cx = Width,
            Cy = Height
        };
    }
}
