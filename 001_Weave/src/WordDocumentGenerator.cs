/*
 * Converts an HTML string into a Word .docx package and writes it to a caller's stream, using the
 * Open XML SDK for output, HtmlAgilityPack for parsing and ImageSharp for reading image sizes.
 * Both public entry points parse the HTML and walk the document node's children through
 * RenderBlockNode. That method turns block elements into body paragraphs and hands inline content
 * to RenderInlineNode and the run builders. ExportFromStrings styles each node from a small CSS
 * rule set it parses itself, then adds page size, margins and an optional page-number footer;
 * ExportFromTemplate takes no stylesheet and tags paragraphs with named styles, either built here
 * or taken from a template file. A RenderContext carries the parsed rules, the main part that
 * receives image parts and hyperlink relationships, and a drawing-id counter through the whole
 * walk, and the package is built in memory and copied out only after it has been closed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using SixLabors.ImageSharp;
using Drawing = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using Wp = DocumentFormat.OpenXml.Drawing.Wordprocessing;

/// <summary>
/// Each export call builds its own package, CSS rules and RenderContext; the static fields are
/// read-only lookup tables, so calls share no mutable state.
/// </summary>
public static class WordDocumentGenerator
{
    /// <summary>
    /// Per-export state handed to every render call: the parsed CSS, the main part that owns image
    /// parts and hyperlink relationships, the template-mode flag, and the drawing id counter.
    /// </summary>
    private sealed class RenderContext
    {
        /// <summary>
        /// Starts at 1 and only grows, so each picture in one export gets a distinct docPr id.
        /// </summary>
        private uint _nextDrawingId = 1;

        public RenderContext(CssRuleSet css, MainDocumentPart mainPart)
        {
            // A null rule set is replaced by an empty one, so style lookups never have to test for
            // null.
            Css = css ?? new CssRuleSet();
            MainPart = mainPart;
        }

        public CssRuleSet Css { get; }
        public MainDocumentPart MainPart { get; }
        /// <summary>
        /// When true, the block renderers tag paragraphs with named styles and pass an empty
        /// EffectiveStyle instead of reading CSS; only ExportFromTemplate sets it.
        /// </summary>
        public bool UseTemplateStyles { get; init; }

        public uint NextDrawingId()
        {
            // Returns the current value, then advances: the first call gives 1, the second 2.
            return _nextDrawingId++;
        }
    }

    // --------------------------------------------------------------------
    // Effective style: what CSS says should apply to a node after inheritance
    // --------------------------------------------------------------------
    private sealed class EffectiveStyle
    {
        public string FontFamily { get; set; }          // e.g. Calibri
        public string FontSizeHalfPoints { get; set; }  // OpenXML wants half-points, e.g. 24 = 12pt
        /// <summary>
        /// Null means no rule said anything; RenderHeading relies on this to default to bold only
        /// when no rule set font-weight.
        /// </summary>
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public string TextAlign { get; set; }           // left/center/right/justify
        public string ColorHexNoHash { get; set; }      // e.g. FF0000
        public string BackgroundHexNoHash { get; set; } // e.g. FFFF00
        /// <summary>
        /// Width through MaxWidth and the margins hold the raw CSS text, trimmed; only the image
        /// sizing and wrapping code reads them, and they are cleared at the target node so they
        /// never inherit.
        /// </summary>
        public string Width { get; set; }
        public string Height { get; set; }
        public string MarginLeft { get; set; }
        public string MarginRight { get; set; }
        public string MarginTop { get; set; }
        public string MarginBottom { get; set; }
        public string Float { get; set; }
        public string Display { get; set; }
        public string MaxWidth { get; set; }
    }

    // --------------------------------------------------------------------
    // CSS rule model + matcher
    // --------------------------------------------------------------------
    private sealed class CssRuleSet
    {
        /// <summary>
        /// Rules are kept in stylesheet order and applied in that order, so a later rule overrides
        /// an earlier one for the same property, whatever the selector specificity.
        /// </summary>
        private readonly List<CssRule> _rules = new();

        private sealed record CssRule(string Selector, Dictionary<string, string> Declarations);

        public void AddRule(string selector, Dictionary<string, string> declarations)
        {
            // Blank selectors and empty declaration sets are dropped silently.
            if (string.IsNullOrWhiteSpace(selector))
                return;

            if (declarations == null || declarations.Count == 0)
                return;

            // The declarations are copied into a case-insensitive dictionary, so the caller may
            // reuse its own dictionary and lookups such as FONT-SIZE still match.
            _rules.Add(new CssRule(
                selector.Trim(),
                new Dictionary<string, string>(declarations, StringComparer.OrdinalIgnoreCase)
            ));
        }

        /// <summary>
        /// Builds the root style from rules whose whole selector is html or body; compound
        /// selectors such as body &gt; p do not count. It is the starting point of every node's
        /// style and the source of EnsureDefaultStyles' font and size.
        /// </summary>
        public EffectiveStyle GetDocumentBaseStyle()
        {
            EffectiveStyle style = new EffectiveStyle();

            foreach (var rule in _rules)
            {
                if (rule.Selector.Equals("html", StringComparison.OrdinalIgnoreCase) ||
                    rule.Selector.Equals("body", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyDeclarations(style, rule.Declarations);
                }
            }

            return style;
        }

        /// <summary>
        /// Approximates CSS inheritance by replaying rules from the root down: starting from the
        /// html/body base, each element on the path to the node applies every matching rule and
        /// then its own style attribute, so nearer elements and inline styles win. Every property
        /// inherits this way except the box properties, which are wiped at the node itself. Each
        /// call returns a new object, so callers may change it freely.
        /// </summary>
        public EffectiveStyle GetEffectiveStyleForNode(HtmlNode node)
        {
            EffectiveStyle style = GetDocumentBaseStyle();

            // A null node gets only the base style.
            if (node == null)
                return style;

            // AncestorsAndSelf yields the node first and the root last; reversing gives
            // root-to-node order, so deeper elements override shallower ones.
            var chain = node.AncestorsAndSelf().Reverse();

            foreach (HtmlNode current in chain)
            {
                // Text, comment and document nodes contribute nothing and are skipped.
                if (current.NodeType != HtmlNodeType.Element)
                    continue;

                // Width, height, max-width, float, display and margins describe one box, not its
                // children. Clearing them just before the node's own rules means only the node's
                // rules and style attribute can set them; for example, a div with margin 10px
                // around an img leaves the img's margins null.
                if (current == node)
                    style.Width = style.Height = style.MaxWidth = style.Float = style.Display =
                        style.MarginLeft = style.MarginRight = style.MarginTop = style.MarginBottom = null;

                foreach (var rule in _rules)
                {
                    if (SelectorMatches(rule.Selector, current))
                    {
                        ApplyDeclarations(style, rule.Declarations);
                    }
                }

                // The style attribute is applied after the stylesheet rules for the same element,
                // so, as in CSS, it beats selector rules.
                string inline = current.GetAttributeValue("style", null);
                if (!string.IsNullOrWhiteSpace(inline))
                {
                    Dictionary<string, string> declarations = SimpleCssParser.ParseDeclarations(inline);
                    ApplyDeclarations(style, declarations);
                }
            }

            return style;
        }

        /// <summary>
        /// Supports a simple selector, 'parent &gt; child' and 'ancestor descendant', each with
        /// exactly two parts. NormalizeSelector has already surrounded '&gt;' with single spaces.
        /// </summary>
        private static bool SelectorMatches(string selector, HtmlNode node)
        {
            selector = selector.Trim();

            if (string.IsNullOrWhiteSpace(selector))
                return false;

            // Direct child combinator: parent > child
            if (selector.Contains(">"))
            {
                string[] parts = selector.Split('>', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                    return false;

                string parentSelector = parts[0];
                string childSelector = parts[1];

                // The node must match the right-hand part, and its immediate parent element must
                // match the left.
                if (!SimpleSelectorMatches(childSelector, node))
                    return false;

                HtmlNode parent = node.ParentNode;
                // A parent that is the document node, not an element, cannot match.
                if (parent == null || parent.NodeType != HtmlNodeType.Element)
                    return false;

                return SimpleSelectorMatches(parentSelector, parent);
            }

            // Descendant combinator: ancestor descendant
            if (selector.Contains(' '))
            {
                // With three or more parts, for example 'nav ul a', the whole string is passed to
                // SimpleSelectorMatches, which compares it as a tag name.
                string[] parts = selector.Split(' ', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length != 2)
                    return SimpleSelectorMatches(selector, node);

                string ancestorSelector = parts[0];
                string childSelector = parts[1];

                if (!SimpleSelectorMatches(childSelector, node))
                    return false;

                // Any element ancestor at any depth may satisfy the left part: 'div p' matches a p
                // inside a section inside a div.
                return node.Ancestors().Any(a =>
                    a.NodeType == HtmlNodeType.Element &&
                    SimpleSelectorMatches(ancestorSelector, a)
                );
            }

            return SimpleSelectorMatches(selector, node);
        }

        /// <summary>
        /// Handles '.cls', 'tag.cls' and a bare 'tag', all compared case-insensitively.
        /// </summary>
        private static bool SimpleSelectorMatches(string selector, HtmlNode node)
        {
            selector = selector.Trim();

            if (selector.StartsWith(".", StringComparison.Ordinal))
            {
                string cls = selector[1..];
                return HasClass(node, cls);
            }

            if (selector.Contains(".", StringComparison.Ordinal))
            {
                // tag.class
                string[] parts = selector.Split('.', 2, StringSplitOptions.None);
                string tag = parts[0];
                string cls = parts[1];

                return node.Name.Equals(tag, StringComparison.OrdinalIgnoreCase) && HasClass(node, cls);
            }

            return node.Name.Equals(selector, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the space-separated class attribute contains the name, ignoring case; a node
        /// without a class attribute never matches.
        /// </summary>
        private static bool HasClass(HtmlNode node, string className)
        {
            string classAttr = node.GetAttributeValue("class", null);
            if (string.IsNullOrWhiteSpace(classAttr))
                return false;

            return classAttr
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(c => c.Equals(className, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Maps the known CSS properties onto the style. Unknown properties are ignored, and each
        /// known one overwrites whatever an earlier rule or ancestor set; a null dictionary changes
        /// nothing.
        /// </summary>
        private static void ApplyDeclarations(EffectiveStyle style, Dictionary<string, string> decl)
        {
            if (decl == null)
                return;

            if (decl.TryGetValue("font-family", out string fontFamily))
            {
                // Only the first family in the list is kept, with quotes stripped: "'Body Font',
                // serif" gives Body Font. If that first entry is blank, the earlier font stays.
                string primary =
                    fontFamily
                        .Split(',')
                        .Select(s => s.Trim().Trim('"', '\''))
                        .FirstOrDefault();

                if (!string.IsNullOrWhiteSpace(primary))
                    style.FontFamily = primary;
            }

            // Converted to half-points at once; a value the converter cannot read, such as 1.2em,
            // stores null and so clears any size set earlier in the chain.
            if (decl.TryGetValue("font-size", out string fontSize))
                style.FontSizeHalfPoints = CssFontSizeToHalfPoints(fontSize);

            if (decl.TryGetValue("font-weight", out string weight))
            {
                string w = weight.Trim().ToLowerInvariant();
                // Only bold, 600 and 700 count as bold; every other value, normal included, sets
                // false, which stops a heading from defaulting to bold.
                style.Bold = w == "bold" || w == "600" || w == "700";
            }

            if (decl.TryGetValue("font-style", out string fontStyle))
                style.Italic = fontStyle.Trim().Equals("italic", StringComparison.OrdinalIgnoreCase);

            if (decl.TryGetValue("text-align", out string textAlign))
                style.TextAlign = textAlign.Trim().ToLowerInvariant();

            if (decl.TryGetValue("color", out string color))
            {
                // An unrecognized color returns null and leaves the previous color in place.
                string hex = CssColorToHexNoHash(color);
                if (hex != null) style.ColorHexNoHash = hex;
            }

            if (decl.TryGetValue("background-color", out string background))
            {
                string hex = CssColorToHexNoHash(background);
                if (hex != null) style.BackgroundHexNoHash = hex;
            }

            // Box values are stored as written, trimmed; they are parsed into pixels only when an
            // image is sized.
            if (decl.TryGetValue("width", out string width))
                style.Width = width.Trim();

            if (decl.TryGetValue("height", out string height))
                style.Height = height.Trim();

            if (decl.TryGetValue("max-width", out string maxWidth))
                style.MaxWidth = maxWidth.Trim();

            // Lower-cased because RenderImageParagraph compares float against lower-case literals.
            if (decl.TryGetValue("float", out string floatValue))
                style.Float = floatValue.Trim().ToLowerInvariant();

            if (decl.TryGetValue("display", out string display))
                style.Display = display.Trim().ToLowerInvariant();

            if (decl.TryGetValue("margin-left", out string marginLeft))
                style.MarginLeft = marginLeft.Trim();

            if (decl.TryGetValue("margin-right", out string marginRight))
                style.MarginRight = marginRight.Trim();

            if (decl.TryGetValue("margin-top", out string marginTop))
                style.MarginTop = marginTop.Trim();

            if (decl.TryGetValue("margin-bottom", out string marginBottom))
                style.MarginBottom = marginBottom.Trim();

            // The shorthand is read after the four longhands, so within one declaration block it
            // wins whatever the written order: 'margin: 0; margin-left: 5px' leaves margin-left at
            // 0.
            if (decl.TryGetValue("margin", out string margin))
                ApplyMarginShorthand(style, margin);
        }

        /// <summary>
        /// Follows CSS's one-to-four value rule. One value sets all sides; two give vertical then
        /// horizontal ('10px 20px' makes top and bottom 10px, left and right 20px); three give top,
        /// horizontal, bottom; four go clockwise from top. Values past the fourth are ignored, and
        /// an empty string changes nothing.
        /// </summary>
        private static void ApplyMarginShorthand(EffectiveStyle style, string margin)
        {
            var values = margin
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToArray();

            if (values.Length == 1)
            {
                style.MarginTop = values[0];
                style.MarginRight = values[0];
                style.MarginBottom = values[0];
                style.MarginLeft = values[0];
            }
            else if (values.Length == 2)
            {
                style.MarginTop = values[0];
                style.MarginBottom = values[0];
                style.MarginLeft = values[1];
                style.MarginRight = values[1];
            }
            else if (values.Length == 3)
            {
                style.MarginTop = values[0];
                style.MarginLeft = values[1];
                style.MarginRight = values[1];
                style.MarginBottom = values[2];
            }
            else if (values.Length >= 4)
            {
                style.MarginTop = values[0];
                style.MarginRight = values[1];
                style.MarginBottom = values[2];
                style.MarginLeft = values[3];
            }
        }

        /// <summary>
        /// Returns Open XML half-points as a string. Pixels assume 96 per inch, so 1px is 0.75pt:
        /// '16px' gives 16 × 0.75 × 2 = 24, i.e. 12pt. '12pt' also gives 24, and a bare number is
        /// read as points ('11' gives 22); units such as em, rem or % return null.
        /// </summary>
        private static string CssFontSizeToHalfPoints(string cssValue)
        {
            if (string.IsNullOrWhiteSpace(cssValue))
                return null;

            string v = cssValue.Trim().ToLowerInvariant();

            // v[..^2] drops the two-letter unit before parsing.
            if (v.EndsWith("px", StringComparison.Ordinal) &&
                double.TryParse(v[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double px))
            {
                // Math.Round rounds a .5 to the even neighbor: '15px' is 22.5 half-points and
                // becomes 22.
                int halfPt = (int)Math.Round(px * 0.75 * 2.0);
                return halfPt.ToString(CultureInfo.InvariantCulture);
            }

            if (v.EndsWith("pt", StringComparison.Ordinal) &&
                double.TryParse(v[..^2], NumberStyles.Float, CultureInfo.InvariantCulture, out double pt))
            {
                int halfPt = (int)Math.Round(pt * 2.0);
                return halfPt.ToString(CultureInfo.InvariantCulture);
            }

            if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double raw))
            {
                int halfPt = (int)Math.Round(raw * 2.0);
                return halfPt.ToString(CultureInfo.InvariantCulture);
            }

            return null;
        }

        /// <summary>
        /// Returns six upper-case hex digits without '#', or null when the value is not understood.
        /// Accepts #rgb, #rrggbb, rgb() and rgba() with 0–255 channels, and a short list of names.
        /// </summary>
        private static string CssColorToHexNoHash(string cssValue)
        {
            if (string.IsNullOrWhiteSpace(cssValue))
                return null;

            string v = cssValue.Trim();

            if (v.StartsWith("#", StringComparison.Ordinal))
            {
                string hex = v[1..];

                // The three-digit shorthand doubles each digit: '#f0a' becomes 'ff00aa' before the
                // length check.
                if (hex.Length == 3)
                    hex = string.Concat(hex.Select(ch => $"{ch}{ch}"));

                // Anything other than six hex digits after expansion, for example '#ff00aa80',
                // yields null.
                if (hex.Length == 6 && hex.All(IsHexChar))
                    return hex.ToUpperInvariant();

                return null;
            }

            var rgbMatch = Regex.Match(
                v,
                @"rgb\s*\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*\)",
                RegexOptions.IgnoreCase
            );

            if (rgbMatch.Success)
            {
                // Channels above 255 are clamped: rgb(300, 0, 0) gives FF0000. The regex captures
                // at most three digits, so parsing cannot overflow.
                int r = ClampByte(rgbMatch.Groups[1].Value);
                int g = ClampByte(rgbMatch.Groups[2].Value);
                int b = ClampByte(rgbMatch.Groups[3].Value);
                return $"{r:X2}{g:X2}{b:X2}";
            }

            // The alpha group must be present for a match but is not read: rgba(255, 0, 0, 0.5)
            // gives FF0000.
            var rgbaMatch = Regex.Match(
                v,
                @"rgba\s*\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*([0-9]*\.?[0-9]+)\s*\)",
                RegexOptions.IgnoreCase
            );

            if (rgbaMatch.Success)
            {
                int r = ClampByte(rgbaMatch.Groups[1].Value);
                int g = ClampByte(rgbaMatch.Groups[2].Value);
                int b = ClampByte(rgbaMatch.Groups[3].Value);
                return $"{r:X2}{g:X2}{b:X2}";
            }

            // Names are matched case-insensitively against this list only; any other name, and
            // forms such as hsl(), return null.
            return v.ToLowerInvariant() switch
            {
                "black" => "000000",
                "white" => "FFFFFF",
                "red" => "FF0000",
                "green" => "008000",
                "blue" => "0000FF",
                "gray" => "808080",
                "grey" => "808080",
                "orange" => "FFA500",
                "lightblue" => "ADD8E6",
                "cornflowerblue" => "6495ED",
                "lightsalmon" => "FFA07A",
                "orangered" => "FF4500",
                "lightgreen" => "90EE90",
                "silver" => "C0C0C0",
                _ => null,
            };

            static bool IsHexChar(char c) =>
                (c >= '0' && c <= '9') ||
                (c >= 'a' && c <= 'f') ||
                (c >= 'A' && c <= 'F');

            // Limits a captured channel to the 0–255 range; a failed parse gives 0.
            static int ClampByte(string s)
            {
                if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
                    return 0;

                if (n < 0) return 0;
                if (n > 255) return 255;
                return n;
            }
        }
    }

    // --------------------------------------------------------------------
    // Small CSS parser
    // --------------------------------------------------------------------
    private static class SimpleCssParser
    {
        /// <summary>
        /// Builds a CssRuleSet from a stylesheet string. Comments are removed first, then each
        /// 'selectors { declarations }' block is captured by a regex that stops at the first '}'.
        /// Every comma-separated selector becomes its own rule and shares the block's declarations.
        /// </summary>
        public static CssRuleSet Parse(string css)
        {
            CssRuleSet rules = new CssRuleSet();

            if (string.IsNullOrWhiteSpace(css))
                return rules;

            css = Regex.Replace(css, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);

            // sel takes everything up to '{' and decl everything up to the next '}'; blocks with
            // no declarations are skipped below.
            var matches = Regex.Matches(
                css,
                @"(?<sel>[^{]+)\{(?<decl>[^}]+)\}",
                RegexOptions.Singleline
            );

            foreach (Match m in matches)
            {
                string selectorRaw = m.Groups["sel"].Value;
                string declRaw = m.Groups["decl"].Value;

                Dictionary<string, string> declarations = ParseDeclarations(declRaw);
                if (declarations.Count == 0)
                    continue;

                string[] selectors = selectorRaw.Split(',');

                // Selectors with :hover, :active, :focus or :visited are dropped before
                // normalization. Doing it after would strip the pseudo-class and leave 'a', and a
                // hover color would then apply to every link.
                foreach (string sel in selectors
                             .Select(s => s.Trim())
                             .Where(s => !string.IsNullOrWhiteSpace(s) && !DynamicPseudoClass.IsMatch(s)))
                {
                    string normalized = NormalizeSelector(sel);
                    rules.AddRule(normalized, declarations);
                }
            }

            return rules;
        }

        // States a written document never has (a pointer over it, focus, a visited link): their rules never apply.
        private static readonly Regex DynamicPseudoClass = new(@":(hover|active|focus|visited)\b", RegexOptions.IgnoreCase);

        /// <summary>
        /// Parses 'name: value; name: value' into a case-insensitive dictionary. Each pair splits
        /// at its first colon only, so 'background: url(a:b)' keeps 'url(a:b)' as the value. Pairs
        /// without a colon or with an empty name are skipped, and a repeated name keeps its last
        /// value.
        /// </summary>
        public static Dictionary<string, string> ParseDeclarations(string declRaw)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrWhiteSpace(declRaw))
                return dict;

            string[] pairs = declRaw.Split(';');

            foreach (string pair in pairs)
            {
                string[] kv = pair.Split(new[] { ':' }, 2);
                if (kv.Length != 2)
                    continue;

                string key = kv[0].Trim();
                string value = kv[1].Trim();

                if (!string.IsNullOrWhiteSpace(key))
                    dict[key] = value;
            }

            return dict;
        }

        /// <summary>
        /// Strips pseudo-classes and pseudo-elements, including ones with arguments, then puts
        /// single spaces around '&gt;' and collapses whitespace: 'ul&gt;li:first-child' becomes 'ul
        /// &gt; li' and 'p::before' becomes 'p'. CssRuleSet.SelectorMatches depends on this
        /// spacing.
        /// </summary>
        private static string NormalizeSelector(string selector)
        {
            if (string.IsNullOrWhiteSpace(selector))
                return string.Empty;

            string normalized = selector.Trim();

            normalized = Regex.Replace(normalized, @"::?[a-zA-Z0-9_-]+(?:\([^\)]*\))?", "");
            normalized = Regex.Replace(normalized, @"\s*>\s*", " > ");
            normalized = Regex.Replace(normalized, @"\s+", " ");

            return normalized.Trim();
        }

        private static bool SelectorMatches(string selector, HtmlNode node)
        {
            selector = NormalizeSelector(selector);

            if (string.IsNullOrWhiteSpace(selector))
                return false;

            List<string> tokens = TokenizeSelector(selector);
            if (tokens.Count == 0)
                return false;

            return MatchesSelectorFromRightToLeft(tokens, tokens.Count - 1, node);
        }

        private static List<string> TokenizeSelector(string selector)
        {
            List<string> parts = new List<string>();

            if (string.IsNullOrWhiteSpace(selector))
                return parts;

            foreach (string token in selector.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (token == ">")
                {
                    parts.Add(token);
                    continue;
                }

                string[] sub = token.Split('>', StringSplitOptions.None);
                for (int i = 0; i < sub.Length; i++)
                {
                    string t = sub[i].Trim();
                    if (!string.IsNullOrWhiteSpace(t))
                        parts.Add(t);

                    if (i < sub.Length - 1)
                        parts.Add(">");
                }
            }

            return parts;
        }

        private static bool MatchesSelectorFromRightToLeft(IReadOnlyList<string> tokens, int tokenIndex, HtmlNode node)
        {
            if (tokenIndex < 0)
                return true;

            if (node == null || node.NodeType != HtmlNodeType.Element)
                return false;

            string current = tokens[tokenIndex];

            if (current == ">")
                return false;

            if (!SimpleSelectorMatches(current, node))
                return false;

            if (tokenIndex == 0)
                return true;

            // Direct child combinator
            if (tokenIndex - 1 >= 0 && tokens[tokenIndex - 1] == ">")
            {
                int parentTokenIndex = tokenIndex - 2;
                if (parentTokenIndex < 0)
                    return false;

                HtmlNode parent = node.ParentNode;
                while (parent != null && parent.NodeType != HtmlNodeType.Element)
                    parent = parent.ParentNode;

                return MatchesSelectorFromRightToLeft(tokens, parentTokenIndex, parent);
            }

            // Descendant combinator: walk all ancestors until one matches
            HtmlNode ancestor = node.ParentNode;
            while (ancestor != null)
            {
                if (ancestor.NodeType == HtmlNodeType.Element &&
                    MatchesSelectorFromRightToLeft(tokens, tokenIndex - 1, ancestor))
                {
                    return true;
                }

                ancestor = ancestor.ParentNode;
            }

            return false;
        }

        private static bool SimpleSelectorMatches(string selector, HtmlNode node)
        {
            selector = selector.Trim();

            if (string.IsNullOrWhiteSpace(selector))
                return false;

            if (selector == "*")
                return true;

            string tagName = null;
            List<string> classes = new List<string>();

            if (selector.StartsWith(".", StringComparison.Ordinal))
            {
                classes.AddRange(selector.Split('.', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
            }
            else if (selector.Contains(".", StringComparison.Ordinal))
            {
                // tag.class.class2
                string[] parts = selector.Split('.', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                    return false;

                tagName = parts[0].Trim();

                classes.AddRange(parts.Skip(1)
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
            }
            else
            {
                tagName = selector;
            }

            if (!string.IsNullOrWhiteSpace(tagName) &&
                !node.Name.Equals(tagName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            foreach (string cls in classes)
            {
                if (!HasClass(node, cls))
                    return false;
            }

            return true;
        }

        private static bool HasClass(HtmlNode node, string className)
        {
            string classAttr = node.GetAttributeValue("class", null);
            if (string.IsNullOrWhiteSpace(classAttr))
                return false;

            return classAttr
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(c => c.Equals(className, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Uses 2.54 cm per inch and 1440 twips per inch: 2.5 cm gives 2.5 / 2.54 × 1440 = 1417.32,
    /// which the cast truncates to 1417 twips.
    /// </summary>
    private static long CmToTwips(decimal cm)
        => (long)(cm / 2.54m * 1440m);

    /// <summary>
    /// Portrait width and height in twips, plus the paper code written to PageSize; landscape
    /// output swaps the first two. A page size missing from this table makes the dictionary indexer
    /// throw.
    /// </summary>
    private static readonly Dictionary<WordDocumentPageSize, (UInt32Value, UInt32Value, UInt16Value)> _pageSizes =
        new()
        {
            { WordDocumentPageSize.Letter, (12240U, 15840U, 1) },
            { WordDocumentPageSize.A3, (16838U, 23811U, 8) },
            { WordDocumentPageSize.A4, (11906U, 16838U, 9) },
            { WordDocumentPageSize.A5, (8391U, 11906U, 11) },
        };

    // --------------------------------------------------------------------
    // public API
    // --------------------------------------------------------------------
    public static void ExportFromStrings(string html, string css, WordDocumentProperties properties, Stream output)
    {
        // html and output are required. A null css is treated as empty, which leaves the Calibri
        // 11pt defaults and unstyled runs.
        if (html == null) throw new ArgumentNullException(nameof(html));
        if (output == null) throw new ArgumentNullException(nameof(output));
        if (css == null) css = string.Empty;

        // The CSS is parsed once, and every node's style lookup shares it through the
        // RenderContext.
        CssRuleSet parsedCss = SimpleCssParser.Parse(css);

        // The package is built in a MemoryStream and is complete only once the
        // WordprocessingDocument using block disposes it, which is why the copy to output happens
        // after that block.
        using var buffer = new MemoryStream();
        using (var wordDoc = WordprocessingDocument.Create(buffer, WordprocessingDocumentType.Document))
        {
            var mainPart = wordDoc.AddMainDocumentPart();
            mainPart.Document = new Document(new Body());

            // Styles must exist before rendering: runs carry only direct formatting, and the
            // document defaults and Normal style supply the body font and size taken from the
            // html/body rules.
            EnsureDefaultStyles(mainPart, parsedCss);

            var body = mainPart.Document.Body;

            // OptionFixNestedTags makes HtmlAgilityPack close improperly nested tags, so the walk
            // gets a well-formed tree.
            var doc = new HtmlDocument
            {
                OptionFixNestedTags = true
            };

            doc.LoadHtml(html);

            var ctx = new RenderContext(parsedCss, mainPart);

            // Each top-level node, for a full page usually the doctype and the html element, is
            // rendered in turn; paragraphs are appended to body in document order.
            foreach (var node in doc.DocumentNode.ChildNodes)
                RenderBlockNode(node, body, ctx);

            // Item1 and Item2 are the portrait width and height, Item3 the paper code.
            var pageSizeValues = _pageSizes[properties.PageSize];
            bool isLandscape = properties.Orientation == WordDocumentOrientation.Landscape;

            // Top and Bottom are Int32Value while the other margins are UInt32Value, as PageMargin
            // types them; each value goes through CmToTwips.
            var sectionProps = new SectionProperties(
                new PageSize
                {
                    Width = isLandscape ? pageSizeValues.Item2 : pageSizeValues.Item1,
                    Height = isLandscape ? pageSizeValues.Item1 : pageSizeValues.Item2,
                    Orient = isLandscape
                        ? PageOrientationValues.Landscape
                        : PageOrientationValues.Portrait,
                    Code = pageSizeValues.Item3
                },
                new PageMargin
                {
                    Top = (Int32Value)CmToTwips(properties.TopMargin),
                    Bottom = (Int32Value)CmToTwips(properties.BottomMargin),
                    Left = (UInt32Value)CmToTwips(properties.LeftMargin),
                    Right = (UInt32Value)CmToTwips(properties.RightMargin),
                    Header = (UInt32Value)CmToTwips(properties.Header),
                    Footer = (UInt32Value)CmToTwips(properties.Footer),
                    Gutter = 0U
                }
            );

            if (properties.ShowPageNumber)
            {
                // The footer lives in a separate part, and the section properties link to it by
                // relationship id.
                string footerId = AddPageNumberFooter(mainPart);

                // PrependChild puts the footer reference ahead of pgSz and pgMar, which is where
                // the sectPr schema requires header and footer references.
                sectionProps.PrependChild(new FooterReference
                {
                    Type = HeaderFooterValues.Default,
                    Id = footerId
                });
            }

            // Section properties are appended last in the body, so they apply to the whole
            // document.
            body.Append(sectionProps);

            mainPart.Document.Save();
        }

        // Rewinds the finished package so CopyTo sends it from the first byte.
        buffer.Position = 0;
        buffer.CopyTo(output);
        // The output stream is flushed but not closed; it stays with the caller.
        output.Flush();
    }

    public static void ExportFromTemplate(string html, string templatePath, Stream output)
    {
        if (html == null) throw new ArgumentNullException(nameof(html));
        if (output == null) throw new ArgumentNullException(nameof(output));

        // A blank path or '{default}', in any case, selects the built-in styles; any other value
        // is read as the path of a .docx or .dotx file.
        bool useDefault =
            string.IsNullOrWhiteSpace(templatePath) ||
            templatePath.Equals("{default}", StringComparison.OrdinalIgnoreCase);

        using var buffer = new MemoryStream();

        if (useDefault)
        {
            using (var wordDoc = WordprocessingDocument.Create(buffer, WordprocessingDocumentType.Document))
            {
                var mainPart = wordDoc.AddMainDocumentPart();
                mainPart.Document = new Document(new Body());

                // Adds Normal plus the heading, quote and list styles and the numbering that
                // template-mode paragraphs refer to by id.
                AddDefaultTemplateStyles(mainPart);

                var body = mainPart.Document.Body;

                var doc = new HtmlDocument
                {
                    OptionFixNestedTags = true
                };

                doc.LoadHtml(html);

                // With no stylesheet rules, only style attributes on inline elements and images
                // can still add direct formatting; the block renderers check UseTemplateStyles and
                // emit style ids instead.
                var ctx = new RenderContext(new CssRuleSet(), mainPart)
                {
                    UseTemplateStyles = true
                };

                foreach (var node in doc.DocumentNode.ChildNodes)
                    RenderBlockNode(node, body, ctx);

                mainPart.Document.Save();
            }
        }
        else
        {
            // The template is copied into the buffer and edited there; the file on disk is only
            // read.
            byte[] templateBytes = File.ReadAllBytes(templatePath);
            buffer.Write(templateBytes, 0, templateBytes.Length);
            buffer.Position = 0;

            using (var wordDoc = WordprocessingDocument.Open(buffer, true))
            {
                // Turns a template package into an ordinary document type, so the output is a
                // .docx rather than a template.
                wordDoc.ChangeDocumentType(WordprocessingDocumentType.Document);

                var mainPart = wordDoc.MainDocumentPart;

                // A template with an empty document may have no body, so one is created to give
                // rendering a place to write.
                if (mainPart.Document.Body == null)
                    mainPart.Document.Body = new Body();

                // The last sectPr carries the template's page size, margins and header/footer
                // links. It is captured before the body is emptied and re-appended after
                // rendering, so it stays the body's final child.
                var sectPr = mainPart.Document.Body.Elements<SectionProperties>().LastOrDefault();
                // Removes all template content, so only the rendered HTML remains; styles,
                // numbering and other parts in the package stay.
                mainPart.Document.Body.RemoveAllChildren();

                var body = mainPart.Document.Body;

                var doc = new HtmlDocument
                {
                    OptionFixNestedTags = true
                };

                doc.LoadHtml(html);

                var ctx = new RenderContext(new CssRuleSet(), mainPart)
                {
                    UseTemplateStyles = true
                };

                foreach (var node in doc.DocumentNode.ChildNodes)
                    RenderBlockNode(node, body, ctx);

                if (sectPr != null)
                    body.Append(sectPr);
                mainPart.Document.Save();
            }
        }

        buffer.Position = 0;
        buffer.CopyTo(output);
        output.Flush();
    }

    private static string AddPageNumberFooter(MainDocumentPart mainPart)
    {
        // Creates a footer part holding one centered 'Page N' paragraph and returns its
        // relationship id for the FooterReference.
        var footerPart = mainPart.AddNewPart<FooterPart>();

        // The number is a complex field made of a begin marker, the PAGE instruction and an end
        // marker, each in its own run; Word evaluates it for each page at layout time. Preserve
        // keeps the trailing space after 'Page'.
        Paragraph pageNumParagraph = new Paragraph(
            new ParagraphProperties(
                new Justification
                {
                    Val = JustificationValues.Center
                }
            ),
            new Run(
                new Text("Page ")
                {
                    Space = SpaceProcessingModeValues.Preserve
                }
            ),
            new Run(
                new FieldChar()
                {
                    FieldCharType = FieldCharValues.Begin
                }
            ),
            new Run(
                new FieldCode("PAGE")
                {
                    Space = SpaceProcessingModeValues.Preserve
                }
            ),
            new Run(
                new FieldChar()
                {
                    FieldCharType = FieldCharValues.End
                }
            )
        );

        footerPart.Footer = new Footer(pageNumParagraph);
        footerPart.Footer.Save();

        return mainPart.GetIdOfPart(footerPart);
    }

    /// <summary>
    /// Creates a minimal styles.xml when the document has none:
    ///
    ///   docDefaults → font + size from the body CSS (Calibri, 11pt when unset),
    ///                 cascaded to every run via rPrDefault.
    ///
    ///   Normal      → default paragraph style carrying the same font + size.
    /// </summary>
    private static void EnsureDefaultStyles(MainDocumentPart mainPart, CssRuleSet cssRules)
    {
        // Reuses an existing styles part and returns early when it already holds styles, so this
        // method never overwrites styles; AddDefaultTemplateStyles calls it first to get Normal
        // before appending more.
        var stylesPart = mainPart.StyleDefinitionsPart;
        if (stylesPart == null)
            stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();

        if (stylesPart.Styles != null)
            return;

        EffectiveStyle bodyStyle = cssRules.GetDocumentBaseStyle();

        // Fallbacks used when body CSS sets no font, or a size the converter could not read:
        // Calibri and 22 half-points.
        string bodyFont = string.IsNullOrWhiteSpace(bodyStyle.FontFamily)
            ? "Calibri"
            : bodyStyle.FontFamily;

        string bodyHalfPts = string.IsNullOrWhiteSpace(bodyStyle.FontSizeHalfPoints)
            ? "22"
            : bodyStyle.FontSizeHalfPoints;

        // The font and size are written twice, in rPrDefault and in the Normal style, so text gets
        // them both from the document defaults and from paragraphs based on Normal.
        stylesPart.Styles = new Styles(

            new DocDefaults(

                new RunPropertiesDefault(
                    new RunPropertiesBaseStyle(

                        new RunFonts
                        {
                            Ascii = bodyFont,
                            HighAnsi = bodyFont,
                            EastAsia = bodyFont,
                            ComplexScript = bodyFont
                        },

                        new FontSize { Val = bodyHalfPts },
                        new FontSizeComplexScript { Val = bodyHalfPts }
                    )
                )
            ),

            new Style(

                new StyleName { Val = "Normal" },

                new StyleRunProperties(

                    new RunFonts
                    {
                        Ascii = bodyFont,
                        HighAnsi = bodyFont,
                        EastAsia = bodyFont,
                        ComplexScript = bodyFont
                    },

                    new FontSize { Val = bodyHalfPts },
                    new FontSizeComplexScript { Val = bodyHalfPts }
                )
            )
            {
                // Default = true makes Normal the style of every paragraph that names none; the
                // template-mode styles are based on it.
                Type = StyleValues.Paragraph,
                StyleId = "Normal",
                Default = true
            }

        );

        stylesPart.Styles.Save();
    }

    /// <summary>
    /// Gives the blank document of the default template the styles its paragraphs name:
    /// Heading1..6, Quote, and ListBullet / ListNumber with their bullet and number definitions.
    /// </summary>
    private static void AddDefaultTemplateStyles(MainDocumentPart mainPart)
    {
        // Creates styles.xml with Normal first (an empty rule set gives Calibri at 22
        // half-points), then appends to it; the Styles root is certain to exist after this call.
        EnsureDefaultStyles(mainPart, new CssRuleSet());
        Styles styles = mainPart.StyleDefinitionsPart.Styles;

        // Every style built here is a paragraph style based on Normal, so the properties it leaves
        // unset fall back to Normal's font and size.
        Style ParagraphStyle(string id, string name, StyleParagraphProperties pPr, StyleRunProperties rPr) =>
            new Style(new StyleName { Val = name }, new BasedOn { Val = "Normal" }, pPr, rPr)
            {
                Type = StyleValues.Paragraph,
                StyleId = id
            };

        // Heading1–6 keep with the next paragraph, have 240 twips of space before and 60 after,
        // use outline levels 0–5 and are bold. Sizes are 48, 40 and 36 half-points for levels 1–3
        // and 32 for levels 4–6, matching RenderHeading's CSS-mode defaults.
        for (int level = 1; level <= 6; level++)
        {
            styles.Append(ParagraphStyle(
                $"Heading{level}",
                $"heading {level}",
                new StyleParagraphProperties(new KeepNext(), new SpacingBetweenLines { Before = "240", After = "60" }, new OutlineLevel { Val = level - 1 }),
                new StyleRunProperties(new Bold(), new FontSize { Val = level switch { 1 => "48", 2 => "40", 3 => "36", _ => "32" } })));
        }

        // Quote indents by 720 twips (half an inch) and italicizes. ListBullet and ListNumber
        // point at numbering instances 1 and 2, which are defined below.
        styles.Append(ParagraphStyle("Quote", "Quote",
            new StyleParagraphProperties(new Indentation { Left = "720" }), new StyleRunProperties(new Italic())));
        styles.Append(ParagraphStyle("ListBullet", "List Bullet",
            new StyleParagraphProperties(new NumberingProperties(new NumberingId { Val = 1 })), new StyleRunProperties()));
        styles.Append(ParagraphStyle("ListNumber", "List Number",
            new StyleParagraphProperties(new NumberingProperties(new NumberingId { Val = 2 })), new StyleRunProperties()));

        // Builds a one-level list definition that counts from 1 in the given format and level
        // text, with a 720-twip left indent and a 360-twip hanging indent, so the marker sits out
        // to the left of the wrapped text.
        AbstractNum ListLevel(int id, NumberFormatValues format, string text) =>
            new AbstractNum(
                new Level(
                    new StartNumberingValue { Val = 1 },
                    new NumberingFormat { Val = format },
                    new LevelText { Val = text },
                    new PreviousParagraphProperties(new Indentation { Left = "720", Hanging = "360" })
                )
                {
                    LevelIndex = 0
                }
            )
            {
                AbstractNumberId = id
            };

        // The numbering part must define instances 1 and 2 because the list styles refer to those
        // NumberID values, and each instance maps to the abstract definition with the same id.
        // '%1.' prints the level-0 counter followed by a period.
        mainPart.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
            ListLevel(1, NumberFormatValues.Bullet, "•"),
            ListLevel(2, NumberFormatValues.Decimal, "%1."),
            new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 },
            new NumberingInstance(new AbstractNumId { Val = 2 }) { NumberID = 2 }
        );
    }

    // --------------------------------------------------------------------
    // block-level rendering
    // --------------------------------------------------------------------
    private static void RenderBlockNode(HtmlNode node, Body body, RenderContext ctx)
    {
        if (node == null)
            return;

        // A bare text node at block level, such as text directly under the document node, becomes
        // its own paragraph styled with the html/body base only; whitespace-only text, such as
        // newlines between tags, produces nothing.
        if (node.NodeType == HtmlNodeType.Text)
        {
            if (string.IsNullOrWhiteSpace(node.InnerText))
                return;

            Paragraph p = new Paragraph();
            body.Append(p);

            EffectiveStyle css = ctx.Css.GetDocumentBaseStyle();
            RenderInlineTextIntoParagraph(HtmlEntity.DeEntitize(node.InnerText), p, css);
            return;
        }

        // For the document node this walks its children; comments and similar nodes have no
        // children and so add nothing.
        if (node.NodeType != HtmlNodeType.Element)
        {
            foreach (var child in node.ChildNodes)
                RenderBlockNode(child, body, ctx);

            return;
        }

        string tag = node.Name.ToLowerInvariant();

        switch (tag)
        {
            case "h1":
            case "h2":
            case "h3":
            case "h4":
            case "h5":
            case "h6":
                // The heading, paragraph, blockquote and pre builders each return one paragraph,
                // while lists append one paragraph per item themselves.
                body.Append(RenderHeading(node, ctx, tag));
                return;

            case "p":
                body.Append(RenderParagraph(node, ctx));
                return;

            case "ul":
                RenderList(node, body, ctx, ordered: false);
                return;

            case "ol":
                RenderList(node, body, ctx, ordered: true);
                return;

            case "blockquote":
                body.Append(RenderBlockQuote(node, ctx));
                return;

            case "pre":
                body.Append(RenderPre(node, ctx));
                return;

            case "hr":
                body.Append(RenderHorizontalRule());
                return;

            // head, title, style and script produce no output, so the page title and stylesheet
            // text never appear in the body.
            case "head":
            case "title":
            case "style":
            case "script":
                return;

            case "div":
            case "section":
            case "article":
            case "main":
            case "body":
            case "html":
            default:
                // fallback: recurse into children so unknown wrapper tags still render their contents;
                // text and inline elements next to each other share one paragraph.
                Paragraph inlineParagraph = null;
                // The container's own style is computed once and passed to every inline child, so
                // text directly inside a div with color: red renders red.
                EffectiveStyle containerCss = ctx.Css.GetEffectiveStyleForNode(node);

                foreach (var child in node.ChildNodes)
                {
                    // A child that is neither text nor a listed inline tag is a block: the open
                    // paragraph is closed by dropping the reference, the child renders on its own,
                    // and later inline content starts a new paragraph. 'Intro <p>x</p> tail' gives
                    // three paragraphs.
                    if (child.NodeType != HtmlNodeType.Text && !InlineTags.Contains(child.Name))
                    {
                        inlineParagraph = null;
                        RenderBlockNode(child, body, ctx);
                    }
                    else if (inlineParagraph != null || child.NodeType != HtmlNodeType.Text || !string.IsNullOrWhiteSpace(child.InnerText))
                    {
                        // Whitespace-only text never opens a paragraph, but inside an open one it
                        // is kept, so the space in '<b>a</b> <i>b</i>' survives.
                        if (inlineParagraph == null)
                            body.Append(inlineParagraph = new Paragraph());

                        // Inline children render into the shared paragraph with the container's
                        // style as their inherited style.
                        RenderInlineNode(child, inlineParagraph, ctx, containerCss);
                    }
                }

                return;

            // A block-level img becomes its own paragraph and is dropped when the image cannot be
            // loaded or decoded. img is not in InlineTags, so an image directly inside a container
            // takes this path too.
            case "img":
                Paragraph imgParagraph = RenderImageParagraph(node, ctx);
                if (imgParagraph != null)
                    body.Append(imgParagraph);

                return;
        }
    }

    /// <summary>
    /// Decides, inside containers, which element children join the surrounding text paragraph
    /// instead of being rendered as blocks.
    /// </summary>
    private static readonly HashSet<string> InlineTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "abbr", "b", "br", "code", "del", "em", "i", "ins", "kbd", "mark", "s", "small", "span", "strong", "sub", "sup", "u"
    };

    /// <summary>
    /// Builds one heading paragraph. Template mode names the HeadingN style and adds no direct
    /// formatting; otherwise CSS is used, with size and bold defaults that rules can override.
    /// </summary>
    private static Paragraph RenderHeading(HtmlNode node, RenderContext ctx, string tag)
    {
        Paragraph p = new Paragraph();

        // tag is always h1–h6 here, so the second character parses to 1–6.
        int level = int.Parse(tag.Substring(1), CultureInfo.InvariantCulture);

        if (ctx.UseTemplateStyles)
        {
            p.Append(new ParagraphProperties(
                new ParagraphStyleId { Val = $"Heading{level}" }
            ));

            // An empty EffectiveStyle means text runs get no properties from here and the style's
            // font and size show through; <b> and <i> inside still set bold or italic.
            RenderInlineChildren(node, p, ctx, new EffectiveStyle());

            return p;
        }
        else
        {
            // Default sizes in half-points are 24pt, 20pt and 18pt, then 16pt for h4–h6; they are
            // used only when CSS gives no size.
            string fs = level switch
            {
                1 => "48",
                2 => "40",
                3 => "36",
                4 => "32",
                5 => "32",
                _ => "32",
            };

            EffectiveStyle css = ctx.Css.GetEffectiveStyleForNode(node);

            // A size from an h1 rule, or one inherited from body CSS, beats the default: body {
            // font-size: 11pt } therefore makes every heading 22 half-points.
            if (string.IsNullOrWhiteSpace(css.FontSizeHalfPoints))
                css.FontSizeHalfPoints = fs;

            // Default headings bold unless the HTML explicitly overrides them.
            css.Bold ??= true;

            // The paragraph properties carry only alignment; font, size and bold go onto each run
            // through the inline renderers.
            ParagraphProperties pPr = new ParagraphProperties();
            ApplyParagraphCss(pPr, css);
            p.Append(pPr);

            RenderInlineChildren(node, p, ctx, css);

            return p;
        }
    }

    /// <summary>
    /// Builds one paragraph for &lt;p&gt;; in template mode an empty pPr leaves it in Normal.
    /// </summary>
    private static Paragraph RenderParagraph(HtmlNode node, RenderContext ctx)
    {
        Paragraph p = new Paragraph();

        if (ctx.UseTemplateStyles)
        {
            p.Append(new ParagraphProperties());
            RenderInlineChildren(node, p, ctx, new EffectiveStyle());
            return p;
        }

        // text-align from the p, its ancestors or body becomes the paragraph's justification, and
        // the same style is inherited by the runs.
        EffectiveStyle css = ctx.Css.GetEffectiveStyleForNode(node);

        ParagraphProperties pPr = new ParagraphProperties();
        ApplyParagraphCss(pPr, css);
        p.Append(pPr);

        RenderInlineChildren(node, p, ctx, css);

        return p;
    }

    /// <summary>
    /// Emits one paragraph per direct li child, in order; other children of the list, text
    /// included, are not rendered.
    /// </summary>
    private static void RenderList(HtmlNode listNode, Body body, RenderContext ctx, bool ordered)
    {
        // Counts only li elements, starting from 1.
        int itemNumber = 1;

        foreach (var li in listNode.ChildNodes.Where(n => n.Name.Equals("li", StringComparison.OrdinalIgnoreCase)))
        {
            Paragraph p = new Paragraph();

            if (ctx.UseTemplateStyles)
            {
                // Template mode takes numbering from the ListNumber or ListBullet style's
                // numbering instance, so no marker text is written.
                p.Append(new ParagraphProperties(
                    new ParagraphStyleId { Val = ordered ? "ListNumber" : "ListBullet" }
                ));

                RenderInlineChildren(li, p, ctx, new EffectiveStyle());
            }
            else
            {
                EffectiveStyle css = ctx.Css.GetEffectiveStyleForNode(li);

                ParagraphProperties pPr = new ParagraphProperties();
                ApplyParagraphCss(pPr, css);
                // A fixed 720-twip left indent with a 360-twip hanging indent, the same geometry
                // as the template list levels.
                pPr.Indentation = new Indentation { Left = "720", Hanging = "360" };
                p.Append(pPr);

                // The marker is a literal run, '3. ' for the third ordered item or '• ' for a
                // bullet, styled like the item's text so its size and color match.
                Run marker = new Run();

                RunProperties mrPr = new RunProperties();
                ApplyRunCss(mrPr, css);
                marker.Append(mrPr);

                // Preserve keeps the space after the marker.
                marker.Append(new Text((ordered ? $"{itemNumber}." : "•") + " ")
                {
                    Space = SpaceProcessingModeValues.Preserve
                });

                p.Append(marker);

                RenderInlineChildren(li, p, ctx, css);
            }

            body.Append(p);

            itemNumber++;
        }
    }

    /// <summary>
    /// Builds one indented paragraph for &lt;blockquote&gt;; all its content, nested paragraphs
    /// included, flattens into that single paragraph.
    /// </summary>
    private static Paragraph RenderBlockQuote(HtmlNode node, RenderContext ctx)
    {
        Paragraph p = new Paragraph();

        if (ctx.UseTemplateStyles)
        {
            // In template mode the Quote style supplies the indent and italics.
            p.Append(new ParagraphProperties(
                new ParagraphStyleId { Val = "Quote" }
            ));

            RenderInlineChildren(node, p, ctx, new EffectiveStyle());

            return p;
        }

        EffectiveStyle css = ctx.Css.GetEffectiveStyleForNode(node);

        ParagraphProperties pPr = new ParagraphProperties();
        ApplyParagraphCss(pPr, css);

        // ??= keeps any Indentation object already present and sets only Left, to 720 twips.
        pPr.Indentation ??= new Indentation();
        pPr.Indentation.Left = "720";

        // A left rule: Size is in eighths of a point (8 = 1pt) and Space is the gap in points
        // between rule and text.
        pPr.ParagraphBorders = new ParagraphBorders(
            new LeftBorder
            {
                Val = BorderValues.Single,
                Size = 8,
                Space = 4,
            }
        );

        p.Append(pPr);

        RenderInlineChildren(node, p, ctx, css);

        return p;
    }

    /// <summary>
    /// Renders &lt;pre&gt; as one Consolas run. InnerText flattens any inner markup, and entities
    /// are decoded before writing.
    /// </summary>
    private static Paragraph RenderPre(HtmlNode node, RenderContext ctx)
    {
        string codeText = HtmlEntity.DeEntitize(node.InnerText);

        Paragraph p = new Paragraph();

        if (ctx.UseTemplateStyles)
        {
            // Template mode sets Consolas at 20 half-points (10pt) directly on the run, as
            // AddDefaultTemplateStyles defines no code style.
            p.Append(new ParagraphProperties());

            Run run = new Run();

            run.Append(new RunProperties(
                new RunFonts
                {
                    Ascii = "Consolas",
                    HighAnsi = "Consolas",
                },
                new FontSize { Val = "20" },
                new FontSizeComplexScript { Val = "20" }
            ));

            run.Append(new Text(codeText)
            {
                Space = SpaceProcessingModeValues.Preserve
            });

            p.Append(run);

            return p;
        }

        EffectiveStyle css = ctx.Css.GetEffectiveStyleForNode(node);
        // The font is forced, but the size is only a default: a size from CSS, including an
        // inherited body size, takes precedence over 20.
        css.FontFamily = "Consolas";
        css.FontSizeHalfPoints ??= "20";

        ParagraphProperties pPr = new ParagraphProperties();
        ApplyParagraphCss(pPr, css);
        p.Append(pPr);

        Run codeRun = new Run();

        RunProperties codeRunPr = new RunProperties();
        ApplyRunCss(codeRunPr, css);
        codeRun.Append(codeRunPr);

        codeRun.Append(new Text(codeText)
        {
            Space = SpaceProcessingModeValues.Preserve
        });

        p.Append(codeRun);

        return p;
    }

    /// <summary>
    /// An &lt;hr&gt; becomes an empty paragraph with a single bottom border 6 eighths of a point
    /// thick and 1pt from the text; CSS is not read.
    /// </summary>
    private static Paragraph RenderHorizontalRule()
    {
        Paragraph p = new Paragraph();

        ParagraphProperties pPr = new ParagraphProperties(
            new ParagraphBorders(
                new BottomBorder
                {
                    Val = BorderValues.Single,
                    Size = 6,
                    Space = 1,
                }
            )
        );

        p.Append(pPr);

        return p;
    }

    // --------------------------------------------------------------------
    // inline rendering
    // --------------------------------------------------------------------
    private static void RenderInlineChildren(HtmlNode container, Paragraph p, RenderContext ctx, EffectiveStyle inheritedCss)
    {
        // Every child renders into the same paragraph with the same inherited style, which is how
        // nested inline markup flattens into one paragraph.
        foreach (var child in container.ChildNodes)
            RenderInlineNode(child, p, ctx, inheritedCss);
    }

    /// <summary>
    /// Renders one node as runs appended to p. Text uses the inherited style as is; an element gets
    /// a fresh CSS style merged with the inherited bold, italic and size, and is then dispatched by
    /// tag.
    /// </summary>
    private static void RenderInlineNode(HtmlNode node, Paragraph p, RenderContext ctx, EffectiveStyle inheritedCss)
    {
        if (node.NodeType == HtmlNodeType.Text)
        {
            // Entities are decoded, so '&amp;' is written as '&'.
            RenderInlineTextIntoParagraph(HtmlEntity.DeEntitize(node.InnerText), p, inheritedCss);
            return;
        }

        if (node.NodeType != HtmlNodeType.Element)
        {
            // Comments / processing instructions / doctype — recurse rather than dropping silently.
            foreach (var child in node.ChildNodes)
                RenderInlineNode(child, p, ctx, inheritedCss);

            return;
        }

        // GetEffectiveStyleForNode sees only stylesheet rules and style attributes, not tags like
        // <b>, so merging the inherited flags keeps bold from an enclosing <b> or heading on
        // nested elements. An inherited true cannot be turned off: font-weight: normal inside <b>
        // still renders bold.
        EffectiveStyle css = ctx.Css.GetEffectiveStyleForNode(node);
        if (inheritedCss.Bold == true) css.Bold = true;
        if (inheritedCss.Italic == true) css.Italic = true;
        // The size falls back to the inherited one only when CSS resolved none, which carries a
        // heading's default size into its <span> or <a>.
        css.FontSizeHalfPoints ??= inheritedCss.FontSizeHalfPoints;

        switch (node.Name.ToLowerInvariant())
        {
            case "strong":
            case "b":
                css.Bold = true;
                RenderInlineChildren(node, p, ctx, css);
                break;

            case "em":
            case "i":
                css.Italic = true;
                RenderInlineChildren(node, p, ctx, css);
                break;

            case "code":
                // code keeps every other computed property and swaps the font; its whole inner
                // text goes into a single run, so markup inside <code> is flattened.
                css.FontFamily = "Consolas";
                RenderStyledRun(node, p, css);
                break;

            case "br":
                // A line break inside the paragraph; the run carries no properties.
                p.Append(new Run(new Break()));
                break;

            case "a":
                RenderHyperlink(node, p, css, ctx);
                break;

            case "span":
                RenderInlineChildren(node, p, ctx, css);
                break;

            case "img":
                RenderInlineImage(node, p, ctx, css);
                break;

            default:
                // Other elements — descend into children so text is never dropped.
                foreach (var child in node.ChildNodes)
                    RenderInlineNode(child, p, ctx, css);

                break;
        }
    }

    /// <summary>
    /// Puts a block-level image in its own paragraph with no space before or after; returns null,
    /// and nothing is appended, when AppendImageRun fails.
    /// </summary>
    private static Paragraph RenderImageParagraph(HtmlNode imgNode, RenderContext ctx)
    {
        Paragraph p = new Paragraph();

        EffectiveStyle css = ctx.Css.GetEffectiveStyleForNode(imgNode);

        // Line '1' is in twentieths of a point. Exact, used for floated images, fixes the
        // paragraph's line at that height whatever its content; AtLeast lets an inline picture
        // grow the line to its own height.
        ParagraphProperties pPr = new ParagraphProperties(
            new SpacingBetweenLines
            {
                Before = "0",
                After = "0",
                Line = "1",
                LineRule = css.Float is "left" or "right" ? LineSpacingRuleValues.Exact : LineSpacingRuleValues.AtLeast
            }
        );

        // Alignment from text-align is added after the spacing, so a centered parent centers an
        // inline image.
        ApplyParagraphCss(pPr, css);
        p.Append(pPr);

        if (!AppendImageRun(imgNode, p, ctx, css))
            return null;

        return p;
    }

    /// <summary>
    /// Inline variant: the image joins the current paragraph, and a failure is ignored, leaving no
    /// run.
    /// </summary>
    private static void RenderInlineImage(HtmlNode imgNode, Paragraph p, RenderContext ctx, EffectiveStyle css)
        => AppendImageRun(imgNode, p, ctx, css);

    /// <summary>
    /// Loads, sizes and embeds the image, then appends one run holding the drawing. Returns false
    /// when src is blank, the bytes are unavailable or ImageSharp cannot decode them; the image
    /// part is created only after sizing succeeds, so a failure adds nothing to the package.
    /// </summary>
    private static bool AppendImageRun(HtmlNode imgNode, Paragraph p, RenderContext ctx, EffectiveStyle css)
    {
        string src = imgNode.GetAttributeValue("src", null);
        if (string.IsNullOrWhiteSpace(src))
            return false;

        byte[] imageBytes = TryGetImageBytes(src);
        if (imageBytes == null || imageBytes.Length == 0)
            return false;

        long cx, cy;
        try
        {
            // Sizing decodes the image, so it also serves as the format check.
            GetImageSizeInEmus(imageBytes, imgNode, css, out cx, out cy);
        }
        catch (ImageFormatException)
        {
            return false;
        }

        // The part's content type comes from the src extension or, failing that, from the leading
        // bytes.
        DocumentFormat.OpenXml.Packaging.PartTypeInfo partType = GetImagePartType(src, imageBytes);

        // Each img gets its own part, even when two tags share the same src.
        ImagePart imagePart = ctx.MainPart.AddImagePart(partType);

        using (var stream = new MemoryStream(imageBytes))
        {
            imagePart.FeedData(stream);
        }

        // The Blip embeds the picture through this relationship id.
        string relationshipId = ctx.MainPart.GetIdOfPart(imagePart);
        string name = System.IO.Path.GetFileName(src) ?? "Image";
        // docPr ids must be unique within the document; the context counter hands out 1, 2, 3…
        // across all images in one export.
        uint drawingId = ctx.NextDrawingId();

        DocumentFormat.OpenXml.Wordprocessing.Drawing drawing;

        // A left or right float becomes an anchored, square-wrapped drawing that uses the margins;
        // any other value, none included, gives an inline drawing.
        if (string.Equals(css.Float, "left", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(css.Float, "right", StringComparison.OrdinalIgnoreCase))
        {
            drawing = CreateWrappedImageDrawing(
                relationshipId,
                name,
                drawingId,
                cx,
                cy,
                css
            );
        }
        else
        {
            drawing = CreateInlineImageDrawing(
                relationshipId,
                name,
                drawingId,
                cx,
                cy
            );
        }

        // The run's font size is set to 2 half-points, i.e. 1pt.
        p.Append(
            new Run(
                new RunProperties(
                    new FontSize { Val = "2" }
                ),
                drawing
            )
        );

        return true;
    }

    /// <summary>
    /// Builds an inline picture. wp:extent and a:ext both carry the size in EMUs and are given the
    /// same values, and NoChangeAspect locks the aspect ratio when the picture is resized.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Drawing CreateInlineImageDrawing(
        string relationshipId,
        string name,
        uint docPrId,
        long cx,
        long cy)
    {
        return new DocumentFormat.OpenXml.Wordprocessing.Drawing(
            new Wp.Inline(
                new Wp.Extent
                {
                    Cx = cx,
                    Cy = cy
                },
                new Wp.EffectExtent
                {
                    LeftEdge = 0L,
                    TopEdge = 0L,
                    RightEdge = 0L,
                    BottomEdge = 0L
                },
                new Wp.DocProperties
                {
                    Id = docPrId,
                    Name = name
                },
                new Wp.NonVisualGraphicFrameDrawingProperties(
                    new Drawing.GraphicFrameLocks
                    {
                        NoChangeAspect = true
                    }
                ),
                new Drawing.Graphic(
                    new Drawing.GraphicData(
                        new Pic.Picture(
                            new Pic.NonVisualPictureProperties(
                                new Pic.NonVisualDrawingProperties
                                {
                                    Id = 0U,
                                    Name = name
                                },
                                new Pic.NonVisualPictureDrawingProperties()
                            ),
                            new Pic.BlipFill(
                                new Drawing.Blip
                                {
                                    Embed = relationshipId,
                                    CompressionState = Drawing.BlipCompressionValues.Print
                                },
                                new Drawing.Stretch(
                                    new Drawing.FillRectangle()
                                )
                            ),
                            new Pic.ShapeProperties(
                                new Drawing.Transform2D(
                                    new Drawing.Offset
                                    {
                                        X = 0L,
                                        Y = 0L
                                    },
                                    new Drawing.Extents
                                    {
                                        Cx = cx,
                                        Cy = cy
                                    }
                                ),
                                new Drawing.PresetGeometry(
                                    new Drawing.AdjustValueList()
                                )
                                {
                                    Preset = Drawing.ShapeTypeValues.Rectangle
                                }
                            )
                        )
                    )
                    {
                        // This URI declares the graphic data to be a DrawingML picture, matching
                        // the pic:pic child.
                        Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
                    }
                )
            )
        );
    }

    /// <summary>
    /// Builds a floating picture anchored to its paragraph and aligned to the left or right margin,
    /// with text wrapping on the other side. The CSS margins, converted to EMUs, set both the
    /// effect extent and the wrap distances.
    /// </summary>
    private static DocumentFormat.OpenXml.Wordprocessing.Drawing CreateWrappedImageDrawing(
        string relationshipId,
        string name,
        uint docPrId,
        long cx,
        long cy,
        EffectiveStyle css)
    {
        // Only 'left' and 'right' reach this method, so anything other than 'right' means left.
        bool alignRight = string.Equals(css.Float, "right", StringComparison.OrdinalIgnoreCase);

        // Margins that are missing, auto or in units other than px convert to 0.
        long left = CssLengthToEmus(css.MarginLeft);
        long right = CssLengthToEmus(css.MarginRight);
        long top = CssLengthToEmus(css.MarginTop);
        long bottom = CssLengthToEmus(css.MarginBottom);

        // Text wraps on the side away from the float: a right-floated picture gets text on its
        // left, a left-floated one on its right.
        return new DocumentFormat.OpenXml.Wordprocessing.Drawing(
            new Drawing.Wordprocessing.Anchor(
                new Drawing.Wordprocessing.SimplePosition
                {
                    X = 0L,
                    Y = 0L
                },
                new Drawing.Wordprocessing.HorizontalPosition(
                    new Drawing.Wordprocessing.HorizontalAlignment
                    {
                        Text = alignRight ? "right" : "left"
                    }
                )
                {
                    // Margin-relative alignment puts the picture against the left or right page
                    // margin rather than the page edge.
                    RelativeFrom = Drawing.Wordprocessing.HorizontalRelativePositionValues.Margin
                },
                new Drawing.Wordprocessing.VerticalPosition(
                    new Drawing.Wordprocessing.PositionOffset("3600")
                )
                {
                    RelativeFrom = Drawing.Wordprocessing.VerticalRelativePositionValues.Paragraph
                },
                new Drawing.Wordprocessing.Extent
                {
                    Cx = cx,
                    Cy = cy
                },
                new Drawing.Wordprocessing.EffectExtent
                {
                    LeftEdge = left,
                    RightEdge = right,
                    TopEdge = top,
                    BottomEdge = bottom
                },
                new Drawing.Wordprocessing.WrapSquare
                {
                    WrapText = alignRight
                        ? Drawing.Wordprocessing.WrapTextValues.Left
                        : Drawing.Wordprocessing.WrapTextValues.Right
                },
                new Drawing.Wordprocessing.DocProperties
                {
                    Id = docPrId,
                    Name = name
                },
                new Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                    new Drawing.GraphicFrameLocks
                    {
                        NoChangeAspect = true
                    }
                ),
                new Drawing.Graphic(
                    new Drawing.GraphicData(
                        new Pic.Picture(
                            new Pic.NonVisualPictureProperties(
                                new Pic.NonVisualDrawingProperties
                                {
                                    Id = 0U,
                                    Name = name
                                },
                                new Pic.NonVisualPictureDrawingProperties()
                            ),
                            new Pic.BlipFill(
                                new Drawing.Blip
                                {
                                    Embed = relationshipId,
                                    CompressionState = Drawing.BlipCompressionValues.Print
                                },
                                new Drawing.Stretch(
                                    new Drawing.FillRectangle()
                                )
                            ),
                            new Pic.ShapeProperties(
                                new Drawing.Transform2D(
                                    new Drawing.Offset
                                    {
                                        X = 0L,
                                        Y = 0L
                                    },
                                    new Drawing.Extents
                                    {
                                        Cx = cx,
                                        Cy = cy
                                    }
                                ),
                                new Drawing.PresetGeometry(
                                    new Drawing.AdjustValueList()
                                )
                                {
                                    Preset = Drawing.ShapeTypeValues.Rectangle
                                }
                            )
                        )
                    )
                    {
                        // Declares the graphic data to be a DrawingML picture, as in the inline
                        // form.
                        Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture"
                    }
                )
            )
            {
                // SimplePos false lets the HorizontalPosition and VerticalPosition elements govern
                // placement instead of SimplePosition. The distances repeat the margin EMUs:
                // margin-left: 10px gives DistanceFromLeft 95250.
                SimplePos = false,
                RelativeHeight = 0,
                BehindDoc = false,
                Locked = false,
                LayoutInCell = true,
                AllowOverlap = true,
                DistanceFromTop = (uint)top,
                DistanceFromBottom = (uint)bottom,
                DistanceFromLeft = (uint)left,
                DistanceFromRight = (uint)right
            }
        );
    }

    /// <summary>
    /// Converts a CSS length string to EMUs.
    /// Handles the simple "Npx" / "N" forms; returns 0 for "auto" or anything unparseable.
    /// </summary>
    private static long CssLengthToEmus(string value)
    {
        // 96 pixels and 914400 EMUs per inch make one pixel 9525 EMUs: '10px' gives 10 / 96 ×
        // 914400 = 95250.
        double? px = TryGetPixelLength(value);
        return px.HasValue ? (long)Math.Round(px.Value / 96.0 * 914400.0) : 0;
    }

    /// <summary>
    /// Resolves src to raw bytes from a base64 data URI, a file: URI or a plain file path. Other
    /// absolute schemes, http included, return null, and every exception, from bad base64 to an
    /// unreadable file, is caught and returns null.
    /// </summary>
    private static byte[] TryGetImageBytes(string src)
    {
        try
        {
            // data:image/png;base64,xxxx
            if (src.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                // Everything before the first comma is metadata such as 'data:image/png;base64';
                // without ';base64' in it the URI returns null.
                int commaIndex = src.IndexOf(',');
                if (commaIndex < 0)
                    return null;

                string meta = src.Substring(0, commaIndex);
                string base64 = src[(commaIndex + 1)..];

                if (!meta.Contains(";base64", StringComparison.OrdinalIgnoreCase))
                    return null;

                return Convert.FromBase64String(base64);
            }

            // file:///... or relative/absolute path
            if (Uri.TryCreate(src, UriKind.Absolute, out Uri uri))
            {
                // Only file: URIs are read; for any other scheme nothing is fetched.
                if (uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
                {
                    return File.ReadAllBytes(uri.LocalPath);
                }

                return null;
            }

            // A relative path resolves against the process's current directory.
            if (File.Exists(src))
                return File.ReadAllBytes(src);

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Chooses the image part type from the src extension, case-insensitively; an unknown or
    /// missing extension falls back to sniffing the bytes.
    /// </summary>
    private static DocumentFormat.OpenXml.Packaging.PartTypeInfo GetImagePartType(string src, byte[] bytes)
    {
        string ext = System.IO.Path.GetExtension(src)?.ToLowerInvariant();

        return ext switch
        {
            ".png" => ImagePartType.Png,
            ".jpg" => ImagePartType.Jpeg,
            ".jpeg" => ImagePartType.Jpeg,
            ".gif" => ImagePartType.Gif,
            ".bmp" => ImagePartType.Bmp,
            ".tif" => ImagePartType.Tiff,
            ".tiff" => ImagePartType.Tiff,
            _ => DetectImagePartType(bytes),
        };
    }

    /// <summary>
    /// Checks for PNG, JPEG and GIF signatures at the start of the data; anything else is labeled
    /// PNG.
    /// </summary>
    private static DocumentFormat.OpenXml.Packaging.PartTypeInfo DetectImagePartType(byte[] bytes)
    {
        // PNG signature: 89 50 4E 47 0D 0A 1A 0A
        if (bytes.Length >= 8 &&
            bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
        {
            return ImagePartType.Png;
        }

        // JPEG
        if (bytes.Length >= 3 &&
            bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return ImagePartType.Jpeg;
        }

        // GIF87a/89a
        if (bytes.Length >= 6 &&
            bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
        {
            return ImagePartType.Gif;
        }

        return ImagePartType.Png;
    }

    /// <summary>
    /// Decides the display size in pixels and converts it to EMUs. Each dimension comes from CSS
    /// first, then the width or height attribute, then the image's own pixel size; when only one is
    /// given, the other follows the natural aspect ratio, and max-width then scales both down
    /// together.
    /// </summary>
    private static void GetImageSizeInEmus(
        byte[] imageBytes,
        HtmlNode imgNode,
        EffectiveStyle css,
        out long cx,
        out long cy)
    {
        double? attrWidth = TryGetPixelLength(imgNode.GetAttributeValue("width", null));
        double? attrHeight = TryGetPixelLength(imgNode.GetAttributeValue("height", null));

        double? cssWidth = TryGetPixelLength(css.Width);
        double? cssHeight = TryGetPixelLength(css.Height);
        double? maxWidth = TryGetPixelLength(css.MaxWidth);

        // Image.Load decodes the whole image to learn its pixel size; undecodable data throws an
        // ImageFormatException, which AppendImageRun catches.
        using (var img = Image.Load(imageBytes))
        {
            double naturalWidth = img.Width;
            double naturalHeight = img.Height;

            double widthPx = cssWidth ?? attrWidth ?? naturalWidth;
            double heightPx = cssHeight ?? attrHeight ?? naturalHeight;

            // Preserve aspect ratio if only one dimension is supplied
            bool hasRealWidth = cssWidth.HasValue || attrWidth.HasValue;
            bool hasRealHeight = cssHeight.HasValue || attrHeight.HasValue;

            if (hasRealWidth && !hasRealHeight)
            {
                // A 400×200 image with width="100" gets a height of 200 × 100 / 400 = 50px.
                heightPx = naturalHeight * (widthPx / naturalWidth);
            }
            else if (!hasRealWidth && hasRealHeight)
            {
                widthPx = naturalWidth * (heightPx / naturalHeight);
            }
            else
            {
                // width:auto → scale width from the given height, preserving aspect ratio
                bool widthIsAuto =
                    !string.IsNullOrWhiteSpace(css.Width) &&
                    string.Equals(css.Width.Trim(), "auto", StringComparison.OrdinalIgnoreCase);

                // height:auto → scale height from the given width, preserving aspect ratio
                bool heightIsAuto =
                    !string.IsNullOrWhiteSpace(css.Height) &&
                    string.Equals(css.Height.Trim(), "auto", StringComparison.OrdinalIgnoreCase);

                // Reached when both or neither dimension is given. 'auto' parses to null, so it
                // matters only when an attribute supplies the other value: width="300" height="90"
                // with CSS height: auto on a 600×400 image becomes 300×200, overriding the height
                // attribute.
                if (heightIsAuto && (cssWidth.HasValue || attrWidth.HasValue))
                {
                    heightPx = naturalHeight * (widthPx / naturalWidth);
                }
                else if (widthIsAuto && (cssHeight.HasValue || attrHeight.HasValue))
                {
                    widthPx = naturalWidth * (heightPx / naturalHeight);
                }
            }

            // Apply max-width clamp.
            if (maxWidth.HasValue && widthPx > maxWidth.Value)
            {
                // Both sides shrink by the same factor: 800×400 with max-width: 600px scales by
                // 0.75 to 600×300. A narrower image is left alone.
                double scale = maxWidth.Value / widthPx;
                widthPx = maxWidth.Value;
                heightPx = heightPx * scale;
            }

            // At 96 px and 914400 EMUs per inch, 100px becomes 952500 EMUs.
            cx = (long)Math.Round(widthPx / 96.0 * 914400.0);
            cy = (long)Math.Round(heightPx / 96.0 * 914400.0);
        }
    }

    /// <summary>
    /// Reads a length as pixels: '12px' and '12' both give 12. Blank values, 'auto' and other units
    /// such as %, em or pt give null, which callers treat as not set.
    /// </summary>
    private static double? TryGetPixelLength(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        value = value.Trim().ToLowerInvariant();

        if (value == "auto")
            return null;

        if (value.EndsWith("px"))
            value = value[..^2].Trim();

        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double px))
            return px;

        return null;
    }

    /// <summary>
    /// Appends one run with the given text and style. Only null or empty text is skipped;
    /// whitespace is written, and Preserve stops leading and trailing spaces from being trimmed, so
    /// 'a &lt;b&gt;b&lt;/b&gt;' keeps its gap.
    /// </summary>
    private static void RenderInlineTextIntoParagraph(string text, Paragraph p, EffectiveStyle css)
    {
        if (string.IsNullOrEmpty(text))
            return;

        Run run = new Run();

        RunProperties rPr = new RunProperties();
        ApplyRunCss(rPr, css);
        run.Append(rPr);

        run.Append(new Text(text)
        {
            Space = SpaceProcessingModeValues.Preserve
        });

        p.Append(run);
    }

    /// <summary>
    /// Writes a node's entire decoded inner text as one run in the given style; used for
    /// &lt;code&gt; and for links that cannot become hyperlinks.
    /// </summary>
    private static void RenderStyledRun(HtmlNode node, Paragraph p, EffectiveStyle css)
    {
        Run run = new Run();

        RunProperties rPr = new RunProperties();
        ApplyRunCss(rPr, css);
        run.Append(rPr);

        run.Append(new Text(HtmlEntity.DeEntitize(node.InnerText))
        {
            Space = SpaceProcessingModeValues.Preserve
        });

        p.Append(run);
    }

    /// <summary>
    /// Turns &lt;a href&gt; into an external hyperlink. The URL becomes a relationship on the main
    /// part, the link's children render into a scratch paragraph, their runs get a single
    /// underline, and clones of them are wrapped in a Hyperlink that points at the relationship.
    /// </summary>
    private static void RenderHyperlink(HtmlNode node, Paragraph p, EffectiveStyle css, RenderContext ctx)
    {
        string href = node.GetAttributeValue("href", null);

        if (string.IsNullOrWhiteSpace(href))
        {
            // No href — nothing to link to, render styled text instead.
            RenderStyledRun(node, p, css);
            return;
        }

        MainDocumentPart mainPart = ctx.MainPart;
        // Relative hrefs such as 'page.html' are accepted as well; only strings that Uri rejects
        // fall back to plain styled text.
        if (mainPart == null || !Uri.TryCreate(href, UriKind.RelativeOrAbsolute, out Uri hrefUri))
        {
            // No main part available or invalid URI — fall back to plain styled text.
            RenderStyledRun(node, p, css);
            return;
        }

        // isExternal true writes the relationship with TargetMode External, so the target is not
        // looked for inside the package.
        HyperlinkRelationship hyperlinkRel =
            mainPart.AddHyperlinkRelationship(hrefUri, true);

        // A throwaway paragraph collects the rendered content. Its children are cloned afterwards
        // because an element that already has a parent cannot be appended to another one. Only its
        // direct Run children get the underline.
        Paragraph content = new Paragraph();
        RenderInlineChildren(node, content, ctx, css);

        // Underline the runs so hyperlinks look like links.
        foreach (Run run in content.Elements<Run>())
            (run.RunProperties ??= new RunProperties()).Underline = new Underline { Val = DocumentFormat.OpenXml.Wordprocessing.UnderlineValues.Single };

        // Deep clones copy the underlined runs, breaks and drawings into the Hyperlink.
        Hyperlink hyperlink = new Hyperlink(content.ChildElements.Select(e => e.CloneNode(true)))
        {
            History = OnOffValue.FromBoolean(true),
            Id = hyperlinkRel.Id,  // ← so Word can resolve the r:id
        };

        p.Append(hyperlink);
    }

    // --------------------------------------------------------------------
    // CSS → OpenXML property mapping
    // --------------------------------------------------------------------
    private static void ApplyParagraphCss(ParagraphProperties pPr, EffectiveStyle css)
    {
        if (css == null)
            return;

        // Maps only text-align; other paragraph CSS is ignored. 'justify' becomes Both, and any
        // value other than center, right or justify, such as 'start', becomes Left.
        if (!string.IsNullOrWhiteSpace(css.TextAlign))
        {
            pPr.Justification = css.TextAlign switch
            {
                "center" => new Justification { Val = JustificationValues.Center },
                "right" => new Justification { Val = JustificationValues.Right },
                "justify" => new Justification { Val = JustificationValues.Both },
                _ => new Justification { Val = JustificationValues.Left },
            };
        }
    }

    private static void ApplyRunCss(RunProperties rPr, EffectiveStyle css)
    {
        if (css == null)
            return;

        // All four font slots get the same family, so ASCII, high-ANSI, East Asian and
        // complex-script text match.
        if (!string.IsNullOrWhiteSpace(css.FontFamily))
        {
            rPr.RunFonts = new RunFonts
            {
                Ascii = css.FontFamily,
                HighAnsi = css.FontFamily,
                EastAsia = css.FontFamily,
                ComplexScript = css.FontFamily
            };
        }

        // The size goes to both sz and szCs, so complex-script text matches.
        if (!string.IsNullOrWhiteSpace(css.FontSizeHalfPoints))
        {
            rPr.FontSize = new FontSize { Val = css.FontSizeHalfPoints };

            rPr.FontSizeComplexScript = new FontSizeComplexScript
            {
                Val = css.FontSizeHalfPoints
            };
        }

        // Only true writes Bold or Italic; false and null leave the element absent, so run
        // formatting never switches off bold that comes from a paragraph style.
        if (css.Bold == true)
            rPr.Bold = new Bold();

        if (css.Italic == true)
            rPr.Italic = new Italic();

        if (!string.IsNullOrWhiteSpace(css.ColorHexNoHash))
        {
            rPr.Color = new Color
            {
                Val = css.ColorHexNoHash
            };
        }

        // The background becomes clear-pattern shading with the color as its fill, which
        // highlights the run's text.
        if (!string.IsNullOrWhiteSpace(css.BackgroundHexNoHash))
        {
            rPr.Shading = new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = css.BackgroundHexNoHash
            };
        }
    }
}
