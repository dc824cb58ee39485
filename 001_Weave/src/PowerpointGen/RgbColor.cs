/*
 * Parses '#RGB' or '#RRGGBB' hex colour text into three byte channels, and writes it back as
 * uppercase '#RRGGBB'.
 */
using System;

namespace PowerpointGen
{

    public sealed class RgbColor
    {
        public byte R;
        public byte G;
        public byte B;

        public static RgbColor FromHex(string hex)
        {
            hex = hex.Trim();
            if (hex.StartsWith("#")) hex = hex[1..];
            // The short form doubles each digit, so '#1a2' becomes '11aa22', giving R=17, G=170
            // and B=34. Non-hex digits make Convert.ToByte throw a FormatException.
            if (hex.Length == 3)
            {
                hex = hex[0] +""+ hex[0] +""+ hex[1] +""+  hex[1] +""+ hex[2] +""+   hex[2];
            }
            if (hex.Length != 6)
                throw new FormatException($"Invalid color: {hex}");
            return new RgbColor
            {
                R = Convert.ToByte(hex.Substring(0, 2), 16),
                G = Convert.ToByte(hex.Substring(2, 2), 16),
                B = Convert.ToByte(hex.Substring(4, 2), 16),
            };
        }

        public string ToHex() => $"#{R:X2}{G:X2}{B:X2}";
    }

}
