/*
 * Renders slide source text into preview JPEGs and returns them as base64 data URIs.
 * RenderToDataUri parses the text and splits the first slide on "\n---\n" separators. Slides made
 * only of links are split again into one slide per line, and each part goes to RenderJpeg.
 * RenderJpeg paints the background, then each block as an image, a video placeholder or fitted
 * text, draws a one-pixel border, scales to the final width and encodes the result. Slide geometry
 * and padding are fixed once in the constructor from the template's aspect ratio in preview mode.
 * Background color, background image and font cascade from slide instance to slide definition to
 * template.
 */
using System.Text.RegularExpressions;
using PowerpointGen;
using Avalonia;
using Avalonia.Media;
using HtmlAgilityPack;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SkiaSharp;
using Svg.Skia;
using Weave.Services;
using Weave.ViewModels;
using Color = SixLabors.ImageSharp.Color;
using FontFamily = SixLabors.Fonts.FontFamily;
using FontStyle = PowerpointGen.FontStyle;
using HorizontalAlignment = SixLabors.Fonts.HorizontalAlignment;
using Path = System.IO.Path;
using Point = SixLabors.ImageSharp.Point;
using Size = System.Drawing.Size;
using VerticalAlignment = SixLabors.Fonts.VerticalAlignment;
using TextAlignment = SixLabors.Fonts.TextAlignment;
using TextOptions = SixLabors.Fonts.TextOptions;
using PointF = SixLabors.ImageSharp.PointF;

namespace Weave.Utils;

public sealed partial class SlideRenderer
{
    /// <summary>
    /// Supplies the translations folder and session translation for scripture replacement, and is
    /// passed to DialogHelper when a linked file is not found on disk.
    /// </summary>
    private readonly ViewModelBase _viewModel;
    private readonly PresentationTemplate _template;
    private readonly SlideGeometry _geometry;
    private readonly Thickness _padding;
    private readonly int _height;
    private readonly string? _basePath;

    /// <summary>
    /// Matches a markdown link or image "[label](target)" with an optional leading "!". The "inner"
    /// group uses balancing groups so parentheses nested in the target are kept: "![x](a(1).png)"
    /// gives inner "a(1).png". The pattern is not anchored, so Match finds the first link anywhere
    /// in the string.
    /// </summary>
    private static readonly Regex LinkRegex = new(
        @"(?<bang>!)?\[(?<label>[^\]]*)\]\((?<inner>(?:[^()]+|\((?<open>)|\)(?<-open>))*)\)",
        RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);

    private readonly FontCollection _fonts = new();
    /// <summary>
    /// Icon drawn above the label when a block links to a video; it is loaded once per renderer.
    /// </summary>
    private SKSvg _movie = SvgUtils.LoadSvgFromResource("Images/video.svg")!;
    /// <summary>
    /// Output pixel width; ResizeImage scales every rendered slide to it and keeps the aspect
    /// ratio.
    /// </summary>
    private readonly double _finalWidth;

    public SlideRenderer(ViewModelBase viewModel, PresentationTemplate template, double finalWidth, string? basePath = null)
    {
        _viewModel = viewModel;
        _template = template ?? throw new ArgumentNullException(nameof(template));
        _basePath = basePath;
        _finalWidth = finalWidth;

        // Only Ratio4x3 selects the standard geometry; every other aspect value falls through to
        // widescreen.
        _geometry = template.Aspect switch
        {
            AspectRatio.Ratio4x3 => SlideGeometry.Standard(preview: true),
            _ => SlideGeometry.Widescreen(preview: true),
        };

        // Passed to FontUtils.FitTextToImage when choosing a font size for text blocks.
        _padding = SlideGeometry.Padding(preview: true);
    }

    /// <summary>
    /// Returns one data URI per rendered image, in slide order. Only the first slide parsed from
    /// the text is used.
    /// </summary>
    public async Task<string[]> RenderToDataUri(string text)
    {
        var images = new List<byte[]>();

        // Parse the single slide instance from the text
        var slideInst = ContentParser.Parse(text).FirstOrDefault();
        // Text that parses to no slide yields an empty array, and nothing is rendered.
        if (slideInst == null) return [];

        var slideDef = _template.GetTypeOrThrow(slideInst.TypeId);

        // Split the SlideInstance into multiple parts if "\n---\n" is in its text
        foreach (var slide in SplitSlides(slideInst, "\n---\n"))
        {
            // If the slide is an image/link, split into multiple slides
            if (TryGetImageOnlyPaths(slide, out var imagePaths))
            {
                // Each line of an image-only slide holds one link, so splitting on "\n" gives one
                // slide per image: two lines "![a](a.png)" and "![b](b.png)" produce two JPEGs.
                foreach (var imgSlide in SplitSlides(slide, "\n"))
                {
                    images.Add(await RenderJpeg(imgSlide, slideDef));
                }
            }
            else
            {
                // Normal rendering
                images.Add(await RenderJpeg(slide, slideDef));
            }
        }

        // Each JPEG's bytes are base64-encoded behind the "data:image/jpeg;base64," prefix.
        return [.. images.Select(x => "data:image/jpeg;base64," + Convert.ToBase64String(x))];
    }

    /// <summary>
    /// Splits the text of the default block (the one with a blank BlockId) on any of the
    /// delimiters. Each non-blank, trimmed part becomes a new slide that copies type, notes,
    /// background and the texts of the named blocks. Margin is not copied, so split slides fall
    /// back to the definition's margin in RenderJpeg. Without a default block or a delimiter, the
    /// original instance is returned alone.
    /// </summary>
    private List<SlideInstance> SplitSlides(SlideInstance content, params string[] delimiters)
    {
        var slides = new List<SlideInstance>();
        var defaultBlock = content.Blocks.FirstOrDefault(b => string.IsNullOrWhiteSpace(b.BlockId));
        // Turns CRLF into LF and turns a markdown hard break ("two spaces + newline") into a plain
        // newline so delimiters still match. For example, "a  \n---\nb" becomes "a\n---\nb".
        var defaultTextNormalized = defaultBlock?.Text?.Replace("\r\n", "\n").Replace("  \n", "\n");

        if (defaultBlock != null && defaultTextNormalized is not null && delimiters.Any(x => defaultTextNormalized.Contains(x, StringComparison.Ordinal)))
        {
            // For "A\n---\n\n---\nB" the split gives "A", "" and "B"; the blank part is dropped,
            // which leaves two slides.
            foreach (var part in defaultTextNormalized.Split(delimiters, StringSplitOptions.None)
                .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray())
            {
                var newSlide = new SlideInstance
                {
                    TypeId = content.TypeId,
                    Notes = content.Notes,
                    BackgroundColor = content.BackgroundColor,
                    BackgroundImagePath = content.BackgroundImagePath,
                    Blocks = new List<BlockInstance>(content.Blocks.Count)
                };

                foreach (var block in content.Blocks)
                {
                    // Every blank-id block receives the current part; named blocks keep their own
                    // text on every split slide.
                    if (string.IsNullOrWhiteSpace(block.BlockId))
                        newSlide.Blocks.Add(new BlockInstance { BlockId = "", Text = part });
                    else
                        newSlide.Blocks.Add(new BlockInstance { BlockId = block.BlockId, Text = block.Text });
                }

                slides.Add(newSlide);
            }
        }
        else
        {
            slides.Add(content);
        }

        return slides;
    }

    /// <summary>
    /// Returns true only when the slide has exactly one block and every line matches LinkRegex.
    /// Because the regex is unanchored, a line with text around a link still counts. A blank line
    /// fails the match and makes the whole slide non-image.
    /// </summary>
    private bool TryGetImageOnlyPaths(SlideInstance slide, out List<string> paths)
    {
        paths = [];
        if (slide.Blocks.Count != 1) return false;

        var lines = slide.Blocks[0].Text.Split("\n", StringSplitOptions.None);
        if (!lines.Any()) return false;

        foreach (var line in lines)
        {
            var match = LinkRegex.Match(line);
            if (match.Success)
            {
                paths.Add(match.Groups["inner"].Value);
            }
            else
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Order matters. The background is painted first so blocks draw over it. The border is drawn
    /// on the full-size canvas before resizing. The result is encoded as JPEG at quality 50.
    /// </summary>
    private async Task<byte[]> RenderJpeg(SlideInstance slide, SlideDefinition slideDef)
    {
        using var canvas = new Image<Rgba32>(_geometry.Width, _geometry.Height);
        RenderBackground(canvas, slide, slideDef);

        foreach (var inst in slide.Blocks)
        {
            var def = ResolveBlockDefinition(slideDef, inst);
            // Blocks whose id has no definition on the slide type are skipped silently.
            if (def == null)
                continue;

            // Combines the block font, slide-definition font and template font in that order
            // through MergeOver.
            var fontSpec = def.Font.MergeOver(slideDef.Font).MergeOver(_template.Font);
            // A margin set on the slide instance takes precedence over the definition's margin.
            var geometry = slideDef.Measure(def, _geometry, slide.Margin ?? slideDef.Margin);
            await RenderBlock(canvas, inst, def, fontSpec, geometry);
        }

        // The corners are inset by one pixel so the outline lies on the canvas's outermost pixels.
        canvas.Mutate(ctx => ctx.DrawPolygon(Color.Black, 1f,
            new PointF(0, 0),
            new PointF(canvas.Width - 1, 0),
            new PointF(canvas.Width - 1, canvas.Height - 1),
            new PointF(0, canvas.Height - 1)
        ));
        ResizeImage(canvas);

        using var tempStream = new MemoryStream();
        canvas.Save(tempStream, new JpegEncoder { Quality = 50 });
        return tempStream.ToArray();
    }

    /// <summary>
    /// A background image at any level wins over color. The `??` chain picks the first non-null
    /// path, so a blank but non-null slide value stops the cascade and leads to the color fill.
    /// </summary>
    private void RenderBackground(Image<Rgba32> canvas, SlideInstance slide, SlideDefinition slideDef)
    {
        var color = slide.BackgroundColor ?? slideDef.BackgroundColor ?? _template.BackgroundColor;
        var image = slide.BackgroundImagePath ?? slideDef.BackgroundImagePath ?? _template.BackgroundImagePath;

        if (!string.IsNullOrWhiteSpace(image))
        {
            // The path may be written as a markdown link; its target is extracted and then
            // resolved against the base path.
            var extractedPath = ExtractMarkdownTarget(image);
            extractedPath = ResolvePath(extractedPath);

            var parts = extractedPath?.Split(",", StringSplitOptions.None);
            Image<Rgba32>? bg;
            // Tries an existing file first, then embedded image data (decoded from the text after
            // the first comma), and otherwise uses an empty new image of slide size.
            if (File.Exists(extractedPath))
                bg = Image.Load<Rgba32>(extractedPath);
            else if (FileUtils.LooksLikeEmbeddedImageFile(extractedPath))
                bg = Image.Load<Rgba32>(Convert.FromBase64String(string.Join(",", parts?.Skip(1) ?? [])));
            else
                bg = new Image<Rgba32>(_geometry.Width, _geometry.Height);

            // The background is stretched to exactly the slide size, so its aspect ratio is not
            // preserved.
            using (bg)
            using (var resized = bg.Clone(c => c.Resize(_geometry.Width, _geometry.Height)))
                canvas.Mutate(ctx => ctx.DrawImage(resized, new Point(0, 0), 1f));
        }
        else
        {
            // Only RGB is used. When no level sets a color, the slide is filled white.
            var fillColor = color is not null ? (Color)new Rgba32(color.R, color.G, color.B) : Color.White;
            canvas.Mutate(ctx => ctx.Fill(fillColor));
        }
    }

    /// <summary>
    /// A blank id maps to the definition's DefaultBlock. An unknown id returns null, which makes
    /// RenderJpeg skip the block.
    /// </summary>
    private BlockDefinition? ResolveBlockDefinition(SlideDefinition slideDef, BlockInstance instance)
    {
        if (string.IsNullOrWhiteSpace(instance.BlockId))
            return slideDef.DefaultBlock;

        return slideDef.Blocks.TryGetValue(instance.BlockId, out var block) ? block : null;
    }

    /// <summary>
    /// Blank text draws nothing. Text with a link is drawn as an image or as a labelled black
    /// placeholder. If no stream can be opened for the link target, control falls through and the
    /// whole text, markdown included, is drawn as text.
    /// </summary>
    private async Task RenderBlock(Image<Rgba32> canvas, BlockInstance instance, BlockDefinition blockDef, FontSpec fontSpec, BlockGeometry geometry)
    {
        var rect = new Rectangle(geometry.Left, geometry.Top, geometry.Width, geometry.Height);
        var text = instance.Text ?? string.Empty;

        if (string.IsNullOrWhiteSpace(text))
            return;

        // Replaces scripture references using the translation XML in the configured folder. A
        // session translation "ABC" reads "<translations path>/ABC.xml".
        text = ScriptureUtils.ReplaceScripture(text, Path.Combine(_viewModel.Settings.Translations?.Path ?? "", Path.ChangeExtension(_viewModel.Session.Translation, "xml")), false);

        // Only the first link in the block text is considered.
        var match = LinkRegex.Match(text);
        if (match.Success)
        {
            var filename = ExtractMarkdownTarget(match.Groups["inner"].Value);
            filename = ResolvePath(filename);

            Stream? stream = null;

            // The video check comes before any file lookup, so a video link draws the placeholder
            // even when its file does not exist.
            if (FileUtils.LooksLikeVideoFile(filename))
            {
                DrawTextOnBlackBackground(canvas, blockDef, fontSpec, rect, match.Groups["label"].Value);
                return;
            }
            if (filename.StartsWith("data:"))
            {
                // The base64 payload is everything after the first comma of the data URI.
                var parts = filename?.Split(",", StringSplitOptions.None);
                var base64 = string.Join(",", parts?.Skip(1) ?? []);
                var bytes = Convert.FromBase64String(base64);
                stream = new MemoryStream(bytes);
            }
            else if (File.Exists(filename))
                stream = new FileStream(filename, FileMode.Open);
            else
            {
                // When the file is not on disk, the user is asked through DialogHelper to locate
                // it; a null result leaves stream null.
                var file = await DialogHelper.GetRelativeFileAsync(_viewModel, filename);
                if (file is not null)
                    stream = await file.OpenReadAsync();
            }

            if (stream is not null)
            {
                // The stream is owned here and disposed when the block ends through the source
                // alias.
                await using var source = stream;
                using var withBorder = new MemoryStream();
                // Only image-like filenames are processed. For any other file withBorder stays
                // empty, and the label placeholder is drawn.
                if (FileUtils.LooksLikeImageFile(filename))
                {
                    // Writes into withBorder at the block's width and height; the result is then
                    // drawn unscaled at the block's top-left corner.
                    ImageUtils.PadWithBlurToSize(stream, withBorder, geometry.Width, geometry.Height);
                }

                // An empty buffer means no image was produced.
                if (withBorder.Length > 0)
                {
                    withBorder.Position = 0;
                    using var bg = Image.Load<Rgba32>(withBorder);
                    canvas.Mutate(ctx => ctx.DrawImage(bg, new Point(geometry.Left, geometry.Top), 1f));
                }
                else
                {
                    // Failed to load image, draw label text instead
                    DrawTextOnBlackBackground(canvas, blockDef, fontSpec, rect, match.Groups["label"].Value);
                }

                return;
            }
        }

        DrawBlockText(canvas, blockDef, fontSpec, rect, text);
    }

    /// <summary>
    /// Fills the block black and draws the video icon with the label below it in white. The color
    /// is set on the FontSpec object that was passed in.
    /// </summary>
    private void DrawTextOnBlackBackground(Image<Rgba32> canvas, BlockDefinition blockDef, FontSpec fontSpec, Rectangle r, string text)
    {
        // Black background for movie files
        canvas.Mutate(ctx => ctx.Fill(Color.Black, r));
        fontSpec.Color = new RgbColor { R = 255, G = 255, B = 255 };
        DrawBlockText(canvas, blockDef, fontSpec, r, text, _movie, Colors.White);
    }

    /// <summary>
    /// The icon side is a quarter of the block's smaller dimension. The icon is centred
    /// horizontally and placed half an icon below the top, and the text area starts 1.5 icons down.
    /// For a 400x200 block: size 50, icon from y+25 to y+75, text rectangle from y+75 with height
    /// 125.
    /// </summary>
    private void DrawBlockText(Image<Rgba32> canvas, BlockDefinition blockDef, FontSpec fontSpec, Rectangle rect, string text, SKSvg icon, Avalonia.Media.Color tint)
    {
        var size = Math.Min(rect.Width, rect.Height) / 4;
        using (var image = ImageUtils.RenderSvg(icon, size, size, tint))
            canvas.Mutate(ctx => ctx.DrawImage(image, new Point(rect.X + (rect.Width - size) / 2, rect.Y + size / 2), 1f));
        DrawBlockText(canvas, blockDef, fontSpec, new Rectangle(rect.X, rect.Y + size * 3 / 2, rect.Width, rect.Height - size * 3 / 2), text);
    }

    /// <summary>
    /// Returns the height of the bounds measured for the text when wrapped at wrappingLength with
    /// the given line spacing.
    /// </summary>
    private static float MeasureWrappedTextHeight(string text, SixLabors.Fonts.Font font, float wrappingLength, float lineSpacing)
    {
        var options = new TextOptions(font)
        {
            WrappingLength = wrappingLength,
            LineSpacing = lineSpacing
        };

        // Returns an exact bounding box for the layout using current settings
        var bounds = TextMeasurer.MeasureBounds(text, options);
        return bounds.Height;
    }

    /// <summary>
    /// Strips a leading "&gt; " quote marker from each line, fits the font size to the rectangle,
    /// maps bold and italic flags, defaults the color to dark grey and draws with 1.15 line
    /// spacing.
    /// </summary>
    private void DrawBlockText(Image<Rgba32> canvas, BlockDefinition blockDef, FontSpec fontSpec, Rectangle rect, string rawText)
    {
        // > text formatting
        var text = string.Join("\n", rawText.Split("\n", StringSplitOptions.None)
            .Select(x => x.Substring(x.StartsWith("> ") ? 2 : 0)));

        // Dynamically reduce to font to fit viewport
        float fontSize = FontUtils.FitTextToImage(rect.Width, rect.Height, fontSpec, text, _padding);

        var fontFamily = FontUtils.GetFont(fontSpec.Name);
        var style = SixLabors.Fonts.FontStyle.Regular;
        if (fontSpec.Style?.HasFlag(FontStyle.Italic) == true)
            style |= SixLabors.Fonts.FontStyle.Italic;
        if (fontSpec.Style?.HasFlag(FontStyle.Bold) == true)
            style |= SixLabors.Fonts.FontStyle.Bold;

        var font = fontFamily.CreateFont(fontSize, style);

        var color = fontSpec.Color is not null
            ? new Rgba32(fontSpec.Color.R, fontSpec.Color.G, fontSpec.Color.B)
            : new Rgba32(34, 34, 34); // default dark

        // The origin is the rectangle edge or centre that matches the alignment, so the text box
        // is anchored to that point: BottomRight uses (rect.Right, rect.Bottom).
        float x = MapHorizontalAlignment(blockDef.Alignment) switch { HorizontalAlignment.Left => rect.X, HorizontalAlignment.Right => rect.Right, _ => rect.X + rect.Width / 2.0f };
        float y = MapVerticalAlignment(blockDef.Alignment) switch { VerticalAlignment.Top => rect.Y, VerticalAlignment.Bottom => rect.Bottom, _ => rect.Y + rect.Height / 2.0f };

        var options = new RichTextOptions(font)
        {
            Origin = new PointF(x, y),
            WrappingLength = rect.Width,
            HorizontalAlignment = MapHorizontalAlignment(blockDef.Alignment),
            VerticalAlignment = MapVerticalAlignment(blockDef.Alignment),
            TextAlignment = MapTextAlignment(blockDef.Alignment),
            Font = font,
            LineSpacing = 1.15f,
        };
        canvas.Mutate(ctx => ctx.DrawText(options, text.Replace("\r\n", "\n"), color));
    }

    /// <summary>
    /// Scales to _finalWidth while keeping the aspect ratio: a 1280x720 canvas with a final width
    /// of 640 gives a scale of 0.5, so 640x360. The width is truncated and the height rounded.
    /// </summary>
    private void ResizeImage(Image<Rgba32> image)
    {
        if (image is null) throw new ArgumentNullException(nameof(image));

        double scale = _finalWidth / image.Width;
        int newHeight = (int)Math.Round(image.Height * scale);
        image.Mutate(ctx => ctx.Resize((int)_finalWidth, newHeight));

    }

    /// <summary>
    /// Checks in order: a file URI becomes a local path; a data URI or rooted path is returned as
    /// is; a relative path is joined to the directory of _basePath, which is treated as a file
    /// path. With basePath "/talks/deck.md", "img/a.png" becomes "/talks/img/a.png". Without a base
    /// path the target is returned unchanged.
    /// </summary>
    private string? ResolvePath(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return target;

        if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && uri.IsFile)
            return uri.LocalPath;

        // ie. "data:image/png;base64,ADSF...AA="
        if (target.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return target;

        if (Path.IsPathRooted(target))
            return target;

        if (!string.IsNullOrWhiteSpace(_basePath))
        {
            return Path.Combine(Path.GetDirectoryName(_basePath) ?? _basePath!, target);
        }

        return target;
    }

    /// <summary>
    /// The extension comparison is case-insensitive because the extension is lower-cased first.
    /// </summary>
    private static bool IsImagePath(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".gif" or ".bmp" or ".tif" or ".jpeg" or ".tiff";
    }

    /// <summary>
    /// Returns the target of the first markdown link in the value, or the value unchanged, so plain
    /// paths pass straight through.
    /// </summary>
    private static string? ExtractMarkdownTarget(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return value;

        var match = LinkRegex.Match(value);
        if (match.Success)
            return match.Groups["inner"].Value;

        return value;
    }

    /// <summary>
    /// Falls back to a fixed family name and 24 pt when the spec leaves them unset, then adds bold
    /// and italic from the style flags.
    /// </summary>
    private SixLabors.Fonts.Font ResolveFont(FontSpec spec)
    {
        var name = string.IsNullOrWhiteSpace(spec.Name) ? "Calibri" : spec.Name!;
        var size = (float)(spec.SizePt ?? 24.0);

        var fontStyle = SixLabors.Fonts.FontStyle.Regular;
        if (spec.Style is not null)
        {
            if ((spec.Style.Value & FontStyle.Bold) == FontStyle.Bold)
                fontStyle |= SixLabors.Fonts.FontStyle.Bold;
            if ((spec.Style.Value & FontStyle.Italic) == FontStyle.Italic)
                fontStyle |= SixLabors.Fonts.FontStyle.Italic;
        }

        var family = FontUtils.GetFont(name);
        return family.CreateFont(size, fontStyle);
    }

    /// <summary>
    /// The nine named alignments map to their column; any other value centres.
    /// </summary>
    private static HorizontalAlignment MapHorizontalAlignment(TextAlign align) => align switch
    {
        TextAlign.TopLeft => HorizontalAlignment.Left,
        TextAlign.MiddleLeft => HorizontalAlignment.Left,
        TextAlign.BottomLeft => HorizontalAlignment.Left,
        TextAlign.TopCenter => HorizontalAlignment.Center,
        TextAlign.MiddleCenter => HorizontalAlignment.Center,
        TextAlign.BottomCenter => HorizontalAlignment.Center,
        TextAlign.TopRight => HorizontalAlignment.Right,
        TextAlign.MiddleRight => HorizontalAlignment.Right,
        TextAlign.BottomRight => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Center,
    };

    /// <summary>
    /// Left-column alignments start lines at Start, right-column ones at End, and anything else is
    /// centred.
    /// </summary>
    private static TextAlignment MapTextAlignment(TextAlign align) => align switch
    {
        TextAlign.TopLeft => TextAlignment.Start,
        TextAlign.MiddleLeft => TextAlignment.Start,
        TextAlign.BottomLeft => TextAlignment.Start,
        TextAlign.TopCenter => TextAlignment.Center,
        TextAlign.MiddleCenter => TextAlignment.Center,
        TextAlign.BottomCenter => TextAlignment.Center,
        TextAlign.TopRight => TextAlignment.End,
        TextAlign.MiddleRight => TextAlignment.End,
        TextAlign.BottomRight => TextAlignment.End,
        _ => TextAlignment.Center,
    };

    /// <summary>
    /// Rows map to Top, Center and Bottom; any other value centres vertically.
    /// </summary>
    private static VerticalAlignment MapVerticalAlignment(TextAlign align) => align switch
    {
        TextAlign.TopLeft => VerticalAlignment.Top,
        TextAlign.TopCenter => VerticalAlignment.Top,
        TextAlign.TopRight => VerticalAlignment.Top,
        TextAlign.MiddleLeft => VerticalAlignment.Center,
        TextAlign.MiddleCenter => VerticalAlignment.Center,
        TextAlign.MiddleRight => VerticalAlignment.Center,
        TextAlign.BottomLeft => VerticalAlignment.Bottom,
        TextAlign.BottomCenter => VerticalAlignment.Bottom,
        TextAlign.BottomRight => VerticalAlignment.Bottom,
        _ => VerticalAlignment.Center,
    };
}
