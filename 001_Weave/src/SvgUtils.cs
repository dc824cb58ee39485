using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

using Avalonia.Media;
using Avalonia.Platform;

using Svg.Skia;

public static class SvgUtils
{
    /// <summary>
    /// Loads an SVG from an embedded resource (AvaloniaResource) and optionally recolors it.
    ///
    /// This is a text-based approach: it will replace color values found in attributes like fill/stroke
    /// and inside style="fill:..., stroke:..." declarations when they match entries in colorMap.
    /// </summary>
    public static SKSvg LoadSvgFromResource(
        string resourcePath,
        Assembly? assembly = null,
        IReadOnlyDictionary<Color, Color>? colorMap = null,
        bool includeAlphaInReplacement = false)
    {
        // Resource paths with or without a leading slash map to the same avares URI under this
        // assembly's name.
        var asm = assembly ?? Assembly.GetExecutingAssembly();
        var asmName = asm.GetName().Name ?? throw new InvalidOperationException("Assembly name is null.");

        // Supports:
        // - "/Assets/Icons/icon.svg"
        // - "Assets/Icons/icon.svg"
        // - full "/...." resource path with extension
        var uri = resourcePath.StartsWith("/")
            ? new Uri($"avares://{asmName}{resourcePath}")
            : new Uri($"avares://{asmName}/{resourcePath}");

        using var stream = AssetLoader.Open(uri);
        // A byte order mark, if present, overrides UTF-8. The text is re-encoded as UTF-8 below
        // for SKSvg.
        using var sr = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string svgXml = sr.ReadToEnd();

        // With a null or empty map, the file text is loaded unchanged.
        if (colorMap is { Count: > 0 })
        {
            svgXml = RecolorSvgXml(svgXml, colorMap, includeAlphaInReplacement);
        }

        // Skia's SKSvg can load from a Stream (simple + robust).
        var svg = new SKSvg();
        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(svgXml));
        svg.Load(ms);
        return svg;
    }

    private static string RecolorSvgXml(string svgXml, IReadOnlyDictionary<Color, Color> colorMap, bool includeAlphaInReplacement)
    {
        // We do replacements on:
        // - attributes: fill="#000000", stroke="#000", etc.
        // - inline styles: style="fill:#000000; stroke:rgba(0,0,0,1)"
        //
        // For each pair, we generate a robust regex that matches common representations of the source color:
        // #RGB, #RRGGBB, #RRGGBBAA, rgb(), rgba().
        //
        // NOTE: This approach is intentionally "best effort" and text-based.

        var rules = BuildColorRules(colorMap, includeAlphaInReplacement);

        // Replace in attributes
        var svg = svgXml;

        // Each value is matched once against all rules, so a swap (A->B, B->A) does not replace twice.
        // fill="..."
        svg = ReplaceAttributeColor(svg, "fill", rules);

        // stroke="..."
        svg = ReplaceAttributeColor(svg, "stroke", rules);

        // style="... fill:...; stroke:..."
        svg = ReplaceStyleColor(svg, "fill", rules);
        // Style rules run after attribute rules, so an element can have both its attribute and its
        // inline style rewritten.
        svg = ReplaceStyleColor(svg, "stroke", rules);

        return svg;
    }

    private sealed record ColorRule(Regex FromRegex, string ToReplacement);

    private static List<ColorRule> BuildColorRules(IReadOnlyDictionary<Color, Color> colorMap, bool includeAlphaInReplacement)
    {
        var rules = new List<ColorRule>();

        foreach (var (from, to) in colorMap)
        {
            // Build regex alternatives for the "from" color in various SVG syntaxes.
            var patterns = BuildSvgColorVariants(from);

            // Replacement string format for SVG attribute/style values:
            // Common choices:
            // - "#RRGGBB" (most compatible)
            // - "#RRGGBBAA" (if your renderer supports it; Skia usually handles hex forms depending on version)
            // You can also output "rgba(r,g,b,a)" which tends to be very compatible.
            var repl = includeAlphaInReplacement
                ? ToHex8(to)        // #RRGGBBAA
                : ToHex6(to);       // #RRGGBB

            // Anchored, so the whole trimmed value must be the colour; "#000000" does not match
            // inside "#0000001". Rules are tried in dictionary enumeration order, and the first
            // match wins.
            var re = new Regex(
                "^(?:" + string.Join("|", patterns) + ")$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            rules.Add(new ColorRule(re, repl));
        }

        return rules;
    }

    private static List<string> BuildSvgColorVariants(Color c)
    {
        // Variants:
        // 1) #RRGGBB
        // 2) #RGB (only when each channel is representable in 4-bit steps)
        // 3) #RRGGBBAA
        // 4) rgb(r,g,b)
        // 5) rgba(r,g,b,a) (with a as 0..1 or 0..255 to be safe-ish)
        //
        // This regex is for matching a color value (not including attribute name/style name).

        var patterns = new List<string>();

        // 1) #RRGGBB
        patterns.Add(Regex.Escape(ToHex6(c)));

        // 2) #RGB
        var hex3 = ToHex3IfPossible(c);
        // Example: 0xCCCCCC passes and adds "#CCC"; 0xCDCDCD gives null and adds no short form.
        if (hex3 != null)
            patterns.Add(Regex.Escape(hex3));

        // 3) #RRGGBBAA
        patterns.Add(Regex.Escape(ToHex8(c)));

        // 4) rgb(r,g,b) with optional spaces
        patterns.Add($@"rgb\(\s*{c.R}\s*,\s*{c.G}\s*,\s*{c.B}\s*\)");

        // 5) rgba(r,g,b,a) – handle both forms:
        //    - a as 0..1 (e.g. 1, 0.5, 0.25)
        //    - a as 0..255 (e.g. 255, 128, 0)
        //
        // We'll match loosely: rgba\(\s*R,G,B,\s*A\s*\)
        var aFloat = (c.A / 255.0).ToString("0.###", CultureInfo.InvariantCulture);
        // Alpha is matched both as a 0..1 fraction and as 0..255. A = 128 gives "0.502" or "128",
        // and A = 255 gives "1" or "255".
        patterns.Add($@"rgba\(\s*{c.R}\s*,\s*{c.G}\s*,\s*{c.B}\s*,\s*{Regex.Escape(aFloat)}\s*\)");
        patterns.Add($@"rgba\(\s*{c.R}\s*,\s*{c.G}\s*,\s*{c.B}\s*,\s*{c.A}\s*\)");

        return patterns;
    }

    /// <summary>
    /// The \b before the name plus the required "=" keeps fill-opacity and stroke-width from
    /// matching.
    /// </summary>
    private static string ReplaceAttributeColor(string xml, string attrName, List<ColorRule> rules)
    {
        // Match:  fill="....." or fill='.....' or stroke="..."
        // Then replace only if the attribute value matches the color.
        //
        // attrName: fill/stroke
        var attrRegex = new Regex(
            @"\b" + attrName + @"\s*=\s*(?<q>[""'])(?<v>[^""']*)(\k<q>)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Every matched attribute is rebuilt, including unchanged values. Its value is trimmed,
        // the spaces around "=" are dropped, and the name is written in the case of attrName.
        return attrRegex.Replace(xml, m =>
        {
            var q = m.Groups["q"].Value;
            var v = m.Groups["v"].Value.Trim();

            // Skip things like fill="none"
            if (string.Equals(v, "none", StringComparison.OrdinalIgnoreCase))
                return m.Value;

            // If attribute value is a URL reference (e.g. fill="url(#grad)"), skip it.
            if (v.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
                return m.Value;

            // We replace with the first rule whose colour matches the attribute value.
            var rule = rules.FirstOrDefault(r => r.FromRegex.IsMatch(v));
            // Without includeAlphaInReplacement the target's alpha is dropped, even when the
            // source matched with an alpha.
            if (rule != null)
                return $"{attrName}={q}{rule.ToReplacement}{q}";

            return $"{attrName}={q}{v}{q}";
        });
    }

    private static string ReplaceStyleColor(string xml, string propName, List<ColorRule> rules)
    {
        // Match style="...."
        // Then replace propName: value inside style.
        var styleRegex = new Regex(
            @"\bstyle\s*=\s*(?<q>[""'])(?<s>[^""']*)(\k<q>)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return styleRegex.Replace(xml, m =>
        {
            var q = m.Groups["q"].Value;
            var s = m.Groups["s"].Value;

            // within s, replace "fill:<color>" or "stroke:<color>"
            // We'll replace each occurrence of propName :
            // so fill:#fff; stroke:#000; is handled
            var propRegex = new Regex(
                @"(?<pre>(?:^|;)\s*" + propName + @"\s*:\s*)(?<v>[^;]+)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // The property must follow the start of the style or a ";", and its value runs to the
            // next ";". This way "fill" does not match inside "fill-opacity".
            var s2 = propRegex.Replace(s, mm =>
            {
                var pre = mm.Groups["pre"].Value;
                var v = mm.Groups["v"].Value.Trim();

                if (string.Equals(v, "none", StringComparison.OrdinalIgnoreCase))
                    return mm.Value;
                if (v.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
                    return mm.Value;

                var rule = rules.FirstOrDefault(r => r.FromRegex.IsMatch(v));
                if (rule != null)
                    return pre + rule.ToReplacement;

                // Unmatched values come back trimmed, so the space before a following ";" is
                // removed.
                return pre + v;
            });

            return "style=" + q + s2 + q;
        });
    }

    private static string ToHex6(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    private static string ToHex8(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}";

    /// <summary>
    /// Example: 0xAA / 0x11 = 10, written "A".
    /// </summary>
    private static string? ToHex3IfPossible(Color c)
    {
        // Can represent as #RGB only if each channel is one of: 00,11,22,33,44,55,66,77,88,99,AA,BB,CC,DD,EE,FF
        // => multiples of 0x11
        if (c.R % 0x11 != 0 || c.G % 0x11 != 0 || c.B % 0x11 != 0)
            return null;

        var r = (c.R / 0x11).ToString("X1");
        var g = (c.G / 0x11).ToString("X1");
        var b = (c.B / 0x11).ToString("X1");
        return $"#{r}{g}{b}";
    }
}
