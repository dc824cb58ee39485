// Stand-in for SixLabors.ImageSharp.Drawing (not to be used here): the Fill, DrawPolygon and DrawText members and
// the RichTextOptions that Weave calls on ImageSharp images. SixLabors.Fonts lays the text out into glyph outlines;
// SkiaSharp draws the shapes and outlines (anti-aliased, blended over the image) and the pixels are copied back.
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors;
using SkiaSharp;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>Text layout options for DrawText: origin, wrapping, alignment and line spacing as SixLabors.Fonts has them.</summary>
public class RichTextOptions : TextOptions
{
    /// <summary>
    /// These add nothing to TextOptions in this stub, unlike ImageSharp.Drawing, whose
    /// RichTextOptions also has TextRuns and a Path to lay text along.
    /// </summary>
    public RichTextOptions(Font font) : base(font) { }

    public RichTextOptions(RichTextOptions options) : base(options) { }
}

public sealed class SolidBrush(Color color)
{
    public Color Color { get; } = color;
}

public static class Brushes
{
    public static SolidBrush Solid(Color color) => new(color);
}

public static class DrawingExtensions
{
    public static IImageProcessingContext Fill(this IImageProcessingContext context, Color color) =>
        context.Draw(canvas => canvas.DrawPaint(Paint(color)));

    public static IImageProcessingContext Fill(this IImageProcessingContext context, Color color, RectangleF rectangle) =>
        context.Draw(canvas => canvas.DrawRect(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height, Paint(color)));

    public static IImageProcessingContext Fill(this IImageProcessingContext context, SolidBrush brush, RectangleF rectangle) =>
        context.Fill(brush.Color, rectangle);

    public static IImageProcessingContext DrawPolygon(this IImageProcessingContext context, Color color, float thickness, params PointF[] points) =>
        context.Draw(canvas =>
        {
            using var builder = new SKPathBuilder();
            builder.AddPoly(points.Select(p => new SKPoint(p.X, p.Y)).ToArray(), close: true);
            using var path = builder.Detach();
            var paint = Paint(color);
            paint.Style = SKPaintStyle.Stroke;
            paint.StrokeWidth = thickness;
            canvas.DrawPath(path, paint);
        });

    public static IImageProcessingContext DrawText(this IImageProcessingContext context, RichTextOptions options, string text, SolidBrush brush) =>
        context.DrawText(options, text, brush.Color);

    public static IImageProcessingContext DrawText(this IImageProcessingContext context, RichTextOptions options, string text, Color color) =>
        context.Draw(canvas =>
        {
            using var outline = new GlyphOutline();
            TextRenderer.RenderTextTo(outline, text, options);
            using var path = outline.Path.Detach();
            canvas.DrawPath(path, Paint(color));
        });

    /// <summary>
    /// Anti-aliasing is always on and colours always blend over the image here, unlike
    /// ImageSharp.Drawing, which takes both from the context's graphics options.
    /// </summary>
    private static SKPaint Paint(Color color)
    {
        var pixel = color.ToPixel<Rgba32>();
        return new SKPaint { Color = new SKColor(pixel.R, pixel.G, pixel.B, pixel.A), IsAntialias = true };
    }

    private static IImageProcessingContext Draw(this IImageProcessingContext context, Action<SKCanvas> draw) =>
        context.ApplyProcessor(new SkiaProcessor(draw));

    private sealed class SkiaProcessor(Action<SKCanvas> draw) : IImageProcessor
    {
        /// <summary>
        /// The sourceRectangle is ignored, so drawing may reach the whole image, unlike ImageSharp,
        /// whose processors stay within the rectangle they are given.
        /// </summary>
        public IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(Configuration configuration, Image<TPixel> source, Rectangle sourceRectangle)
            where TPixel : unmanaged, IPixel<TPixel> => new Run<TPixel>(configuration, source, draw);
    }

    /// <summary>Copies the image into a Skia bitmap, draws on it and copies the result back.</summary>
    private sealed class Run<TPixel>(Configuration configuration, Image<TPixel> source, Action<SKCanvas> draw) : IImageProcessor<TPixel>
        where TPixel : unmanaged, IPixel<TPixel>
    {
        public void Execute()
        {
            int width = source.Width, height = source.Height;
            var pixels = new Rgba32[width * height];
            source.ProcessPixelRows(rows =>
            {
                for (int y = 0; y < height; y++)
                    PixelOperations<TPixel>.Instance.ToRgba32(configuration, rows.GetRowSpan(y), pixels.AsSpan(y * width, width));
            });
            using var bitmap = new SKBitmap(width, height);
            bitmap.Pixels = pixels.Select(p => new SKColor(p.R, p.G, p.B, p.A)).ToArray();
            using (var canvas = new SKCanvas(bitmap))
                draw(canvas);
            var drawn = bitmap.Pixels;
            for (int i = 0; i < drawn.Length; i++)
                pixels[i] = new Rgba32(drawn[i].Red, drawn[i].Green, drawn[i].Blue, drawn[i].Alpha);
            source.ProcessPixelRows(rows =>
            {
                for (int y = 0; y < height; y++)
                    PixelOperations<TPixel>.Instance.FromRgba32(configuration, pixels.AsSpan(y * width, width), rows.GetRowSpan(y));
            });
        }

        public void Dispose() { }
    }

    /// <summary>Collects the glyph outlines SixLabors.Fonts lays out into one Skia path.</summary>
    private sealed class GlyphOutline : IGlyphRenderer, IDisposable
    {
        public SKPathBuilder Path { get; } = new();

        public void BeginText(in FontRectangle bounds) { }
        public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
        public void BeginFigure() { }
        public void MoveTo(Vector2 point) => Path.MoveTo(point.X, point.Y);
        public void LineTo(Vector2 point) => Path.LineTo(point.X, point.Y);
        public void QuadraticBezierTo(Vector2 control, Vector2 point) => Path.QuadTo(control.X, control.Y, point.X, point.Y);
        public void CubicBezierTo(Vector2 control1, Vector2 control2, Vector2 point) =>
            Path.CubicTo(control1.X, control1.Y, control2.X, control2.Y, point.X, point.Y);
        public void EndFigure() => Path.Close();
        public void EndGlyph() { }
        public void EndText() { }
        /// <summary>
        /// No decorations are asked for, so underline and strikeout are never drawn, unlike
        /// ImageSharp.Drawing's text renderer, which draws them.
        /// </summary>
        public TextDecorations EnabledDecorations() => TextDecorations.None;
        public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }
        public void Dispose() => Path.Dispose();
    }
}
