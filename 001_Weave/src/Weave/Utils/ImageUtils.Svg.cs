using System;
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Svg.Skia;

namespace Weave.Utils;

public static partial class ImageUtils
{
    public static Bitmap RenderToBitmap(SKSvg? svg, int targetWidth, int targetHeight, int pngQuality = 100)
    {
        if (svg?.Picture == null)
            throw new ArgumentException("SVG has no Picture. Was it loaded correctly?", nameof(svg));

        var picture = svg.Picture;
        var bounds = picture.CullRect;

        if (bounds.Width <= 0 || bounds.Height <= 0)
            throw new InvalidOperationException("SVG picture has invalid bounds.");

        // Compute uniform scale to fit target size
        float scaleX = targetWidth / bounds.Width;
        float scaleY = targetHeight / bounds.Height;
        float scale = Math.Min(scaleX, scaleY);

        int width = Math.Max(1, (int)Math.Ceiling(bounds.Width * scale));
        int height = Math.Max(1, (int)Math.Ceiling(bounds.Height * scale));

        using var skBitmap = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(skBitmap))
        {
            canvas.Clear(SKColors.Transparent);
            canvas.Scale(scale);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.DrawPicture(picture);
            canvas.Flush();

            using var image = SKImage.FromBitmap(skBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, pngQuality);

            using var ms = new MemoryStream(data.ToArray());
            ms.Position = 0;
            return new Bitmap(ms);
        }
    }
}
