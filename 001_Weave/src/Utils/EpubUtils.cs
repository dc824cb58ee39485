/*
 * Turns Markdown text into an EPUB file and draws a title and author banner onto a cover image.
 * BuildEpubFromMarkdown first swaps data-URI images in the Markdown for generated resource names.
 * It then renders the result with Markdig into one XHTML page through WrapXhtmlDocument. Finally
 * it passes that page, the decoded images and an optional overlaid cover to the EpubCore fluent
 * builder, which writes into the chosen storage file. The other static helpers split a Markdig
 * document at level-two headings, render block lists to XHTML fragments and rewrite heading tags;
 * no state is shared between them.
 */
using EpubCore;
using EpubCore.Fluent;
using HtmlAgilityPack;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Renderers;
using Markdig.Renderers.Html.Inlines;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Formats;
using Avalonia.Platform.Storage;
using System.Net;
using Weave.MarkdigExtensions;
using Weave.Controls;

namespace Weave.Utils
{
    public static class EpubUtils
    {
        /// <summary>
        /// Build an EPUB with a single chapter from a Markdown input.
        /// Embedded images are extracted and added as JPG resources; an existing cover
        /// file gets the title and author rendered on top of it.
        /// </summary>
        public static async Task BuildEpubFromMarkdown(string markdown, string css, IStorageFile outputFile, string title, string author, string cover)
        {
            // Maps each generated resource name to its decoded bytes. The regex callback below
            // fills it, and it is read only after rendering, when the images are added to the
            // book.
            Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();
            // The rewrite must happen before Markdig runs, so the rendered HTML points at the
            // resource names the book will contain rather than at the data URI.
            markdown = FileLink.Regex.Replace(markdown, match =>
            {
                var inner = match.Groups["inner"].Value;
                if (inner.LooksLikeEmbeddedImageFile())
                {
                    // Each embedded image gets a fresh GUID name ending in .jpg and is later added
                    // with AddJpg, whatever format its data URI declares.
                    string embeddedFilename = Guid.NewGuid().ToString()+".jpg";
                    // Takes the text after the last comma, e.g. "data:image/png;base64,AAAA"
                    // yields "AAAA". FromBase64String throws FormatException if that part is not
                    // valid base64, which stops the whole build.
                    string base64TrimPart = inner.Split(",").Last();
                    byte[] imageBytes = Convert.FromBase64String(base64TrimPart);
                    images[embeddedFilename] = imageBytes;

                    // Rebuilds the link with its bang group kept, so an image reference stays an
                    // image and only its target changes.
                    return $"{match.Groups["bang"].Value}[{match.Groups["label"].Value}]({embeddedFilename})";
                }
                // Links whose target is not a data:image URI are returned exactly as matched.
                return match.Value;
            });

            var pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions()
                                                        .UsePipeTables()
                                                        .UseSlideImages()
                                                        .ConvertAnchorsToLinks()
                                                        .Build();

            var html = Markdig.Markdown.ToHtml(markdown, pipeline);
            // Only the document text is used here; the encoded title that is also returned is
            // discarded.
            var (_, xhtml) =  WrapXhtmlDocument(title, html, css);

            var builder = EpubCore.Fluent.EpubBookBuilder.Create();

            // A new GUID identifier is made on every call, so two builds of the same Markdown get
            // different identifiers.
            builder
               .WithUniqueIdentifier(Guid.NewGuid().ToString())
               .WithTitle(title)
               .AddAuthor(author);
            // File.Exists is false for a null, empty or missing path, and then no cover is added.
            // A present cover is decoded and re-encoded as JPEG with the banner, but it keeps its
            // source file name.
            if (File.Exists(cover))
            {
                byte[] bytes = OverlayTitleAndAuthorOnJpgCover(File.ReadAllBytes(cover), title, author);
                builder.AddBookCover(Path.GetFileName(cover), bytes);
            }

            foreach (var image in images)
                builder.AddJpg(image.Key, image.Value);

            // The whole document becomes one chapter named after the title.
            builder.AddChapter(title, xhtml);

            // The output stream is disposed when the method returns, after Build has written the
            // package into it.
            using var stream = await outputFile.OpenWriteAsync();
            builder.Build(stream);
        }


        /// <summary>
        /// Groups top-level blocks into chapters, each starting at a level-two heading and
        /// including it. Example: intro paragraph, ## A, paragraph, ## B gives ("Front matter",
        /// [intro]), ("A", [## A, paragraph]), ("B", [## B]).
        /// </summary>
        static List<(string Title, List<Block> Blocks)> SplitIntoChaptersByH2(MarkdownDocument doc)
        {
            var result = new List<(string Title, List<Block> Blocks)>();

            List<Block> frontMatterBlocks = new();
            string? currentH2 = null;
            List<Block> currentBlocks = new();

            bool seenFirstH2 = false;

            foreach (var block in doc)
            {
                if (block is HeadingBlock hb && hb.Level == 2)
                {
                    seenFirstH2 = true;

                    // currentH2 is null only before the first H2, so this flushes the previous
                    // chapter and never the front matter.
                    if (currentBlocks.Count > 0 && currentH2 != null)
                    {
                        result.Add((currentH2, currentBlocks));
                    }

                    // Start new chapter
                    currentH2 = ExtractHeadingText(hb) ?? "Untitled chapter";
                    // The heading block itself opens the new chapter's list, so every chapter
                    // holds at least its heading.
                    currentBlocks = new List<Block> { hb };
                }
                else
                {
                    if (!seenFirstH2)
                    {
                        frontMatterBlocks.Add(block);
                    }
                    else
                    {
                        currentBlocks.Add(block);
                    }
                }
            }

            // Flush final chapter
            if (frontMatterBlocks.Count > 0)
            {
                // Front matter is inserted at index 0 after the loop, which keeps it ahead of
                // every chapter. A document with no H2 ends up here as one "Front matter" entry
                // holding all its blocks.
                result.Insert(0, ("Front matter", frontMatterBlocks));
            }
            if (currentBlocks.Count > 0 && currentH2 != null)
            {
                result.Add((currentH2, currentBlocks));
            }

            // If there were no H2s, treat whole doc as 1 chapter
            if (result.Count == 0)
            {
                // Reached only when the document has no blocks at all, which gives one "Content"
                // entry with an empty list.
                result.Add(("Content", doc.ToList()));
            }

            return result;
        }

        /// <summary>
        /// Render a sequence of blocks to an XHTML *fragment* (not a whole document).
        /// </summary>
        static string RenderBlocksAsXHtmlBody(IEnumerable<Block> blocks, MarkdownPipeline pipeline)
        {
            using var sw = new StringWriter();
            var renderer = new HtmlRenderer(sw);
            // Every block goes through one HtmlRenderer writing into one StringWriter. Setup
            // registers the pipeline's extension renderers on it, so extension blocks render as
            // they would in Markdown.ToHtml.
            pipeline.Setup(renderer);

            foreach (var b in blocks)
            {
                renderer.Render(b);
                // The newline keeps the output of each block on its own line.
                sw.WriteLine();
            }

            sw.Flush();
            // The joined HTML passes through HtmlToXhtmlFragment so void tags and &nbsp; suit an
            // XML parser.
            return HtmlToXhtmlFragment(sw.ToString());
        }

        /// <summary>
        /// Make Markdig's HTML XHTML-safe-ish for EPUB viewers:
        /// - remove <!DOCTYPE ...>
        /// - self-close common void elements
        /// - convert &nbsp; to a numeric entity so XHTML doesn't fail
        /// </summary>
        static string HtmlToXhtmlFragment(string html)
        {
            // Null or empty input gives an empty string rather than null.
            if (string.IsNullOrEmpty(html)) return string.Empty;

            html = Regex.Replace(html, @"<!DOCTYPE[^>]*>", "", RegexOptions.IgnoreCase);
            // &nbsp; is a named HTML entity that XML does not define; &#160; is the same character
            // written as a numeric reference.
            html = html.Replace("&nbsp;", "&#160;");

            string[] voids = { "br", "hr", "img", "meta", "link", "input", "source", "track", "area", "base", "col", "embed", "param", "wbr" };
            foreach (var tag in voids)
            {
                // Matches only unclosed tags. The \b keeps <brand> from matching br and <colgroup>
                // from matching col. The [^>/] class stops at any slash, so <br/> and <br /> stay
                // as they are, while <br class="x"> becomes <br class="x" />.
                var pattern = $@"<({tag})(\b[^>/]*?)>";
                html = Regex.Replace(html, pattern, m => $"<{m.Groups[1].Value}{m.Groups[2].Value} />", RegexOptions.IgnoreCase);
            }

            return html;
        }

        static (string Title, string Xhtml) WrapXhtmlDocument(string title, string body, string css)
        {
            // Only the title is HTML-encoded; css and body are inserted verbatim, so they must
            // already be valid inside XHTML. A null title gives an empty <title>.
            var encodedTitle = WebUtility.HtmlEncode(title ?? string.Empty);
            return (encodedTitle, $@"<?xml version=""1.0"" encoding=""utf-8""?>
<!DOCTYPE html>
<html xmlns=""http://www.w3.org/1999/xhtml"" lang=""en"" xml:lang=""en"">
<head>
<meta charset=""utf-8"" />
<title>{encodedTitle}</title>
<style type=""text/css"">
{css}
</style>
</head>
<body>
{body}
</body>
</html>");
        }

        /// <summary>
        /// Promote every <h2> in this chapter fragment to <h1>.
        /// </summary>
        static string PromoteFirstH2ToH1(string xhtml)
        {
            // Opening tags keep their attributes through $1, e.g. <h2 id="intro"> becomes <h1
            // id="intro">. Each pass has a one-second timeout, past which Regex throws
            // RegexMatchTimeoutException.
            xhtml = Regex.Replace(
                xhtml,
                @"<h2(\b[^>]*)>",
                "<h1$1>",
                RegexOptions.IgnoreCase,
                TimeSpan.FromSeconds(1));

            // Closing tags are rewritten in a second pass so each promoted element stays balanced.
            xhtml = Regex.Replace(
                xhtml,
                @"</h2>",
                "</h1>",
                RegexOptions.IgnoreCase,
                TimeSpan.FromSeconds(1));

            return xhtml;
        }

        /// <summary>
        /// Scans top-level blocks only. The first heading at the given level decides the result: if
        /// its text is empty, null is returned without looking further.
        /// </summary>
        static string? ExtractFirstHeadingText(MarkdownDocument doc, int level)
        {
            foreach (var block in doc)
            {
                if (block is HeadingBlock hb && hb.Level == level)
                {
                    return ExtractHeadingText(hb);
                }
            }

            return null;
        }

        /// <summary>
        /// Joins only the literal inlines directly under the heading; emphasis, links and code
        /// spans are other inline types and are skipped, so "## Hello *World*" yields "Hello".
        /// Returns null for a heading without inlines or with only whitespace.
        /// </summary>
        static string? ExtractHeadingText(HeadingBlock hb)
        {
            if (hb.Inline == null) return null;

            var parts = new List<string>();
            foreach (var inline in hb.Inline)
            {
                if (inline is LiteralInline lit)
                {
                    parts.Add(lit.Content.ToString());
                }
            }

            var text = string.Join("", parts).Trim();
            return string.IsNullOrWhiteSpace(text) ? null : text;
        }


        /// <summary>
        /// Keep the original cover unchanged; just render the title/author ON TOP of it.
        /// Layout: dark banner anchored near the bottom.
        /// </summary>
        public static byte[] OverlayTitleAndAuthorOnJpgCover(
            byte[] originalJpg,
            string title,
            string author,
            string fontFamily = "Arial",
            int jpegQuality = 90)
        {
            // Null or empty bytes are rejected here; bytes that cannot be decoded make Image.Load
            // throw instead.
            if (originalJpg == null || originalJpg.Length == 0)
                throw new ArgumentException("Cover bytes are empty.", nameof(originalJpg));

            title ??= "";
            author ??= "";

            // Accepts any format ImageSharp can decode; the result is always re-encoded as JPEG at
            // the end.
            using var img = Image.Load<Rgba32>(originalJpg);
            int w = img.Width;
            int h = img.Height;

            // Sizes scale with the image but have floors. For a 1600x2400 cover: padX 96, padY
            // 144, titleSize 144, authorSize 91.2.
            float padX = MathF.Max(40f, w * 0.06f);       // left/right padding
            float padY = MathF.Max(40f, h * 0.06f);       // bottom padding
            float titleSize = MathF.Max(42f, h * 0.060f);  // bigger
            float authorSize = MathF.Max(28f, h * 0.038f);

            var titleFont = CreateFontOrFallback(fontFamily, titleSize, FontStyle.Bold);
            var authorFont = CreateFontOrFallback(fontFamily, authorSize, FontStyle.Regular);

            // The band is 26% of the height or tall enough for about two title and two author
            // lines, whichever is larger. For 1600x2400 that is max(624, 603.84) = 624, so y0 =
            // 2400 - 144 - 624 = 1632.
            float bandH = MathF.Max(h * 0.26f, titleSize * 2.8f + authorSize * 2.2f); // height of the bottom band
            float y0 = h - padY - bandH;
            // The band spans bandH + padY and so reaches the bottom edge. The text box starts 20%
            // into the band and is inset by padX on each side, giving 1408 pixels of width in the
            // example.
            var bandRect = new RectangleF(0, y0, w, bandH + padY);
            var textBox = new RectangleF(padX, y0 + bandH * 0.2f, w - padX * 2, bandH * 0.7f);

            // Alpha 160 makes the band translucent so the cover shows through it.
            var bandColor = Color.FromRgba(0, 0, 0, 160);
            var titleColor = Color.FromRgba(255, 255, 255, 245);
            var authorColor = Color.FromRgba(255, 255, 255, 220);
            var shadowColor = Color.FromRgba(0, 0, 0, 170);
            var shadowOffset = new PointF(2, 2);

            var bandBrush = Brushes.Solid(bandColor);
            var titleBrush = Brushes.Solid(titleColor);
            var authorBrush = Brushes.Solid(authorColor);
            var shadowBrush = Brushes.Solid(shadowColor);

            // Paints in order: the band first, then each shadow before its text, so the text lands
            // on top of its shadow.
            img.Mutate(ctx =>
            {
                ctx.Fill(bandBrush, bandRect);

                if (!string.IsNullOrWhiteSpace(title))
                {
                    var titleOpts = new RichTextOptions(titleFont)
                    {
                        Origin = new PointF(textBox.Left, textBox.Top),
                        WrappingLength = textBox.Width,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        LineSpacing = 1.1f
                    };

                    // The shadow copies every title option and only moves the origin 2 pixels
                    // right and down.
                    var titleShadow = new RichTextOptions(titleOpts)
                    {
                        Origin = new PointF(titleOpts.Origin.X + shadowOffset.X, titleOpts.Origin.Y + shadowOffset.Y)
                    };

                    ctx.DrawText(titleShadow, title, shadowBrush);
                    ctx.DrawText(titleOpts, title, titleBrush);

                    // Measure title height to flow author under it
                    var sz = TextMeasurer.MeasureSize(title, new TextOptions(titleFont)
                    {
                        WrappingLength = textBox.Width,
                        LineSpacing = 1.1f
                    });

                    // The author starts below the wrapped title height, measured with the same
                    // font, width and line spacing used to draw it, plus a gap. The gap is at
                    // least 40 pixels; h * 0.012 only exceeds that for images taller than about
                    // 3333 pixels.
                    float authorTop = textBox.Top + sz.Height + MathF.Max(40f, h * 0.012f);

                    if (!string.IsNullOrWhiteSpace(author))
                    {
                        var authorOpts = new RichTextOptions(authorFont)
                        {
                            Origin = new PointF(textBox.Left, authorTop),
                            WrappingLength = textBox.Width,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Top,
                            LineSpacing = 1.05f
                        };

                        var authorShadow = new RichTextOptions(authorOpts)
                        {
                            Origin = new PointF(authorOpts.Origin.X + shadowOffset.X, authorOpts.Origin.Y + shadowOffset.Y)
                        };

                        ctx.DrawText(authorShadow, author, shadowBrush);
                        ctx.DrawText(authorOpts, author, authorBrush);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(author))
                {
                    // Author only
                    var authorOpts = new RichTextOptions(authorFont)
                    {
                        Origin = new PointF(textBox.Left, textBox.Top),
                        WrappingLength = textBox.Width,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        LineSpacing = 1.05f
                    };

                    var authorShadow = new RichTextOptions(authorOpts)
                    {
                        Origin = new PointF(authorOpts.Origin.X + shadowOffset.X, authorOpts.Origin.Y + shadowOffset.Y)
                    };

                    ctx.DrawText(authorShadow, author, shadowBrush);
                    ctx.DrawText(authorOpts, author, authorBrush);
                }
            });

            using var ms = new MemoryStream();
            // jpegQuality goes straight to the encoder; the default of 90 applies when the caller
            // passes none.
            img.Save(ms, new JpegEncoder { Quality = jpegQuality });
            return ms.ToArray();
        }

        /// <summary>
        /// Tries the named system family first, then falls back to whichever family the collection
        /// enumerates first, since the loop returns on its first pass. Throws only when the system
        /// has no fonts at all.
        /// </summary>
        static Font CreateFontOrFallback(string familyName, float size, FontStyle style)
        {
            var sys = SystemFonts.Collection;

            if (!string.IsNullOrWhiteSpace(familyName) &&
                sys.TryGet(familyName, out var fam))
            {
                return fam.CreateFont(size, style);
            }

            foreach (var fam2 in sys.Families)
                return fam2.CreateFont(size, style);

            throw new InvalidOperationException(
                "No system fonts available. Bundle a TTF/OTF and load it via FontCollection.");
        }
    }
}
