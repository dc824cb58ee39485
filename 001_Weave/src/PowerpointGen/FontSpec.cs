using System;
using System.Globalization;
using System.Linq;

namespace PowerpointGen
{
    /// <summary>
    /// A partial font specification.  Every field defaults to "inherit from parent".
    /// </summary>
    public sealed class FontSpec
    {
        public string? Name { get; set; }         // font family name, e.g. "Open Sans"
        public double? SizePt { get; set; }         // point size, e.g. 18.0
        public RgbColor? Color { get; set; }         // e.g. "#FFFFFF"
        public FontStyle? Style { get; set; }         // Bold | Italic | Underline, combinable

        // ── Convenience factory ───────────────────────────────────────────────────
        public static FontSpec Inherit() => new FontSpec();

        // ── Parsing ───────────────────────────────────────────────────────────────
        // CSV format: Name,Size,Color,Style
        // e.g.  "Open Sans,14.5,#FFFFFF,bold"
        // Empty name, size and color fields mean "inherit"; an empty style field means regular.

        public bool IsInherited => Name is null && SizePt is null && Color is null && Style is null;

        /// <summary>
        /// Writes the CSV form that Parse reads, with flags joined by '|' and Regular omitted. A
        /// null Style and Regular both write an empty field, which reads back as Regular, not
        /// inherit.
        /// </summary>
        public override string ToString() => $"{Name},{SizePt?.ToString(CultureInfo.InvariantCulture)},{Color?.ToHex()},{string.Join("|",Enum.GetValues<FontStyle>().Where(x=>x!=FontStyle.Regular && Style?.HasFlag(x) == true).Select(x=>x.ToString().ToLower()))}";

        public static FontSpec Parse(string csv)
        {
            // Fields are trimmed, and missing trailing fields stay null (inherit). For example,
            // "Arial" sets only Name.
            var parts = csv.Split(',', StringSplitOptions.TrimEntries);
            var spec = new FontSpec();
            if (parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]))
                spec.Name = parts[0];
            if (parts.Length > 1)
                spec.SizePt = ParseSize(parts[1]);
            if (parts.Length > 2)
                spec.Color = ParseColor(parts[2]);
            if (parts.Length > 3)
                spec.Style = ParseStyle(parts[3]);
            return spec;
        }

        public static double? ParseSize(string size)
        {
            // Invariant culture, so "14.5" parses the same in every locale. Text that fails to
            // parse becomes null (inherit) instead of an error.
            if (!double.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return null;
            return v; 
        }

        public static RgbColor? ParseColor(string color)
        {
            // Only '#' colors are read; anything else, including rgb(...), means inherit. FromHex
            // throws on a bad length or digit.
            if (!string.IsNullOrWhiteSpace(color) && color[0] =='#')
                return RgbColor.FromHex(color);
            return null;
        }
        public static FontStyle ParseStyle(string styles)
        {
            FontStyle result = FontStyle.Regular;
            if (!string.IsNullOrWhiteSpace(styles))
            {
                foreach (var part in styles.Split('|', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                {   
                    // Unknown style names are ignored.
                    if (part.Equals("bold", StringComparison.OrdinalIgnoreCase))      
                        result |= FontStyle.Bold;
                    else if (part.Equals("italic", StringComparison.OrdinalIgnoreCase))      
                        result |= FontStyle.Italic;
                    else if (part.Equals("underline", StringComparison.OrdinalIgnoreCase))   
                        result |= FontStyle.Underline;
                }
            }
            return result;
        }

        // ── Cascade merge ─────────────────────────────────────────────────────────
        /// <summary>
        /// Returns a new FontSpec with `this` taking priority over `parent`.
        /// Any field that is null in `this` is taken from `parent`.
        /// </summary>
        public FontSpec MergeOver(FontSpec parent) => new FontSpec
        {
            Name = this.Name ?? parent.Name,
            SizePt = this.SizePt ?? parent.SizePt,
            Color = this.Color ?? parent.Color,
            Style = this.Style ?? parent.Style,
        };
    }

}
