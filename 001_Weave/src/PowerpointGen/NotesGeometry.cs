using DocumentFormat.OpenXml.Presentation;

namespace PowerpointGen
{
    /// <summary>
    /// Notes page geometry. Specifies the dimensions of notes pages in a notes master.
    /// </summary>
    public readonly struct NotesGeometry
    {
        /// <summary>
        /// Creates notes geometry with specified dimensions (In EMU).
        /// 914400 EMU = 1 inch.
        /// </summary>
        public NotesGeometry(int width, int height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>Width in EMU (English Metric Units, 914400 = 1 inch)</summary>
        public int Width { get; }

        /// <summary>Height in EMU (English Metric Units, 914400 = 1 inch)</summary>
        public int Height { get; }

        /// <summary>
        /// Widescreen notes geometry (7.5 in × 13.33 in).
        /// Typically used with 16:9 slides.
        /// </summary>
        public static NotesGeometry Widescreen => new(
            width: 6858000,   // 7.5 inches
            height: 12192000  // 13.33 inches
        );

        /// <summary>
        /// Standard notes geometry (7.5 in × 10 in).
        /// Typically used with 4:3 slides.
        /// </summary>
        public static NotesGeometry Standard => new(
            width: 6858000,   // 7.5 inches
            height: 9144000   // 10 inches
        );

        /// <summary>
        /// Width and height pass through unchanged in EMU. The Widescreen preset is the 16:9 slide
        /// size (12192000 × 6858000) turned to portrait.
        /// </summary>
        public NotesSize ToNative() => new()
        {
            Cx = Width,
            Cy = Height
        };
    }
}
