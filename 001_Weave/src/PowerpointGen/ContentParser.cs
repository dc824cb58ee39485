/*
 * Turns marked-up text into SlideInstance objects by scanning it line by line with a small
 * in-slide/out-of-slide state. Text outside a '::: slide' … ':::' pair is skipped. Inside a slide,
 * each {key=value} line sets slide metadata or adds a named block. Every other line is gathered
 * into one unnamed default block, which is added when the slide ends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace PowerpointGen
{
    public static class ContentParser
    {
        /// <summary>
        /// The open marker must stand alone on its line, as in ':::slide' or ' ::: slide ', and is
        /// case-sensitive; the close marker is a bare ':::'.
        /// </summary>
        private static readonly Regex RxSlideOpen = new Regex(@"(?m)^\s*:::\s*slide\s*$", RegexOptions.Compiled);
        private static readonly Regex RxSlideClose = new Regex(@"(?m)^\s*:::\s*$", RegexOptions.Compiled);
        /// <summary>
        /// The key is everything before the first '=' and the value is everything after it up to
        /// the final '}', so '{title=a=b}' gives key 'title' and value 'a=b'.
        /// </summary>
        private static readonly Regex RxLineBrace = new Regex(@"^\{(?<key>[^=]+)=(?<val>.*)\}\s*$", RegexOptions.Compiled);

        public static void Replace(string text, Func<SlideInstance, string> action)
        {

        }

        public static List<SlideInstance> Parse(string text)
        {
            var slides = new List<SlideInstance>();
            // Normalising CRLF keeps a trailing '\r' out of the body text gathered below.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            SlideInstance? current = null;
            var bodyBuilder = new StringBuilder();

            // Adds the trimmed body as the block with an empty BlockId only if it has
            // non-whitespace text, then clears the buffer for the next slide.
            void FlushBodyToDefaultBlock()
            {
                var content = bodyBuilder.ToString().Trim();
                if (current != null && content.Length > 0)
                {
                    current.Blocks.Add(new BlockInstance
                    {
                        BlockId = "",
                        Text = content
                    });
                }
                bodyBuilder.Clear();
            }

            bool insideSlide = false;

            foreach (var line in lines)
            {
                if (!insideSlide)
                {
                    if (RxSlideOpen.IsMatch(line))
                    {
                        current = new SlideInstance();
                        insideSlide = true;
                    }
                    continue;
                }

                // Body lines from anywhere in the slide, before or after brace lines, all end up
                // in this single default block.
                if (RxSlideClose.IsMatch(line))
                {
                    FlushBodyToDefaultBlock();
                    if (current != null) slides.Add(current);
                    current = null;
                    insideSlide = false;
                    continue;
                }

                var m = RxLineBrace.Match(line.Trim());
                if (m.Success && current != null)
                {
                    var key = m.Groups["key"].Value.Trim();
                    var val = m.Groups["val"].Value.Trim();

                    if (string.Equals(key, "type", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(key, "typeid", StringComparison.OrdinalIgnoreCase))
                    {
                        current.TypeId = val;
                    }
                    else if (string.Equals(key, "background", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsColorString(val))
                        {
                            // An 'rgb(r,g,b)' value is turned into hex by dropping 'rgb(' and ')'
                            // and writing each part as two hex digits, so 'rgb(255,0,16)' becomes
                            // 'FF0010'. Any parse failure, such as a part above 255 or '#ggg',
                            // keeps the value as an image path instead.
                            try { current.BackgroundColor = RgbColor.FromHex(val.StartsWith("#") ? val : string.Concat(val[4..^1].Split(',').Select(x => byte.Parse(x).ToString("X2")))); }
                            catch { current.BackgroundImagePath = val; }
                        }
                        else
                        {
                            current.BackgroundImagePath = val;
                        }
                    }
                    else if (string.Equals(key, "margin", StringComparison.OrdinalIgnoreCase))
                    {
                        current.Margin = PresentationTemplate.ParseMargin(val);
                    }
                    else
                    {
                        // Any unknown key is treated as a partial block tag for this slide
                        current.Blocks.Add(new BlockInstance { BlockId = key, Text = val });
                    }
                }
                else
                {
                    // Not a closing tag, nor a metadata line - it's main body text
                    bodyBuilder.AppendLine(line);
                }
            }

            // A slide still open at the end of the text is kept, and its body is added the same
            // way as on a close marker.
            if (insideSlide && current != null)
            {
                var content = bodyBuilder.ToString().Trim();
                if (content.Length > 0)
                {
                    current.Blocks.Add(new BlockInstance { BlockId = "", Text = content });
                }
                slides.Add(current);
            }

            return slides;
        }

        /// <summary>
        /// Only the shape is checked here: '#' plus 3 or 6 characters, or text wrapped in 'rgb('
        /// (any case) and ')'. The digits themselves are checked by the parse in the caller.
        /// </summary>
        private static bool IsColorString(string s)
        {
            s = s.Trim();
            if (s.StartsWith("#"))
            {
                if (s.Length == 4 || s.Length == 7)
                    return true;
            }
            if (s.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) &&
                s.EndsWith(")"))
            {
                return true;
            }
            return false;
        }
    }
}
