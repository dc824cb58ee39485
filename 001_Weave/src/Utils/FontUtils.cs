/*
 * Loads installed font files once and uses them to pick a font family and to shrink a font size
 * until wrapped text fits a box. The static constructor scans common Windows, macOS and Linux font
 * folders into one shared FontCollection. GetFont looks names up there with fallbacks, and
 * FitTextToImage measures the text with SixLabors.Fonts at decreasing sizes.
 */
using PowerpointGen;
using Avalonia;
using SixLabors.Fonts;
using System.Linq;

namespace Weave.Utils;

public static class FontUtils
{

    /// <summary>
    /// The constructor resolves entries that start with ~/ against the user profile, because
    /// environment-variable expansion leaves ~ untouched; folders that don't exist are skipped.
    /// </summary>
    private static readonly string[] FontDirs =
    [
        @"C:\Windows\Fonts",                    // Windows
        "/System/Library/Fonts",                // macOS
        "/Library/Fonts",                       // macOS
        "~/Library/Fonts",                      // macOS (your home)
        "/usr/share/fonts",                     // Linux
        "/usr/local/share/fonts",               // Linux
        "~/.fonts",                             // Linux per-user
    ];

    private static FontCollection _cache = new();

    static FontUtils()
    {
        foreach (var dir in FontDirs)
        {
            string expanded = Environment.ExpandEnvironmentVariables(dir);
            if (expanded.StartsWith("~/"))
                expanded = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), expanded[2..]);
            if (!Directory.Exists(expanded))
                continue;

            // find every .ttf / .otf / .ttc under that folder (recursively)
            var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 };
            var files = Directory.EnumerateFiles(expanded, "*.ttf", options)
                      .Concat(Directory.EnumerateFiles(expanded, "*.otf", options))
                      .Concat(Directory.EnumerateFiles(expanded, "*.ttc", options));

            foreach (var file in files)
            {
                try
                {
                    // A .ttc file holds several faces and needs AddCollection, while single-face
                    // .ttf and .otf files go through Add. Files that fail to load are dropped, so
                    // one bad file does not stop the rest from loading.
                    if (file.EndsWith(".ttc", StringComparison.CurrentCultureIgnoreCase))
                        _cache.AddCollection(file);
                    else
                        _cache.Add(file);
                }
                catch
                {
                    // ignore invalid or locked font files
                }
            }
        }
    }

    /// <summary>
    /// Tries the requested family, then Arial, then the first loaded family. If no fonts were
    /// loaded at all, First() throws InvalidOperationException.
    /// </summary>
    public static FontFamily GetFont(string? familyName)
    {
        if (String.IsNullOrWhiteSpace(familyName) || !_cache.TryGet(familyName, out var family))
            if (!_cache.TryGet("Arial", out family))
                family = _cache.Families.First(); // just grab any installed font
        return family;
    }

    public static float FitTextToImage(
        double width,
        double height,
        FontSpec baseFont,
        string text,
        Thickness padding,            // left/top/right/bottom
        float minFontSize = 6f,
        float sizeEpsilon = 0.25f)
    {
        // Padding counts one and a half times. For example, a width of 800 with 20 left and 20
        // right padding leaves 800 - 60 = 740 for wrapping.
        double adjustedWidth = Math.Max(0, width -  (padding.Left + padding.Right)*1.5);
        double adjustedHeight = Math.Max(0, height - (padding.Top + padding.Bottom) * 1.5);

        if (adjustedWidth <= 0 || adjustedHeight <= 0)
            throw new ArgumentException("Drawing area too small for text measurement.");

        FontFamily family = GetFont(baseFont?.Name);

        /*------------------------------------------------------------------
         * Helper: measure height at a trial size
         *------------------------------------------------------------------*/
        double Measure(float size, SixLabors.Fonts.FontStyle style)
        {
            var font = family.CreateFont(size, style);
            var opts = new TextOptions(font)
            {
                WrappingLength = (float)adjustedWidth,
                LineSpacing = 1.15f           // 15 % leading; adjust to taste
            };
            return TextMeasurer.MeasureSize(text, opts).Height;
        }

        // Compute FontStyle flags
        SixLabors.Fonts.FontStyle styleFlags = SixLabors.Fonts.FontStyle.Regular;
        // Maps the Bold and Italic flags separately, so when both are set the result is Bold |
        // Italic.
        if (baseFont.Style?.HasFlag(PowerpointGen.FontStyle.Italic) == true)
            styleFlags |= SixLabors.Fonts.FontStyle.Italic;
        if (baseFont.Style?.HasFlag(PowerpointGen.FontStyle.Bold) == true)
            styleFlags |= SixLabors.Fonts.FontStyle.Bold;

        float size = (float?)baseFont.SizePt ?? 128f;

        // CHECK FIRST so fonts will get *smaller* as need, but won't get larger initially.

        double hMax = Measure(size, styleFlags);

        // Steps down 1 point per measurement from the given size, or from 128 when none is given,
        // and never goes upward. For example, 40 pt text that first fits at 34 stops after six
        // steps, and a size of 6.5 with a minimum of 6 clamps to 6.
        while (size > minFontSize & hMax > adjustedHeight)
        {
            size = Math.Max(minFontSize, size - 1);
            hMax = Measure(size, styleFlags);
        }

        return size;
    }
}
