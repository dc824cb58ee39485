/*
 * Image and video helpers built on SkiaSharp, ImageSharp, Svg.Skia and FFMpegCore. The padding
 * methods decode a source image, build a canvas at a target aspect ratio or exact size, and centre
 * the whole image on it. The margins are either a blurred, enlarged copy of the same image or
 * transparency. The GIF and MP4 builders pad every input through those methods so all frames share
 * one size, and the video poster helpers reuse the blur padding on a frame taken by ffmpeg. The
 * SVG renderers rasterise an SKSvg picture scaled to fit, returning either an ImageSharp image or
 * an Avalonia Bitmap.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using DialogHostAvalonia;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using Svg.Skia;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using Weave.ViewModels;
using Color = Avalonia.Media.Color;
using Convert = System.Convert;
using Image = SixLabors.ImageSharp.Image;
using Size = SixLabors.ImageSharp.Size;

namespace Weave.Utils;

using Avalonia.Media.Imaging;
using FFMpegCore;
using FFMpegCore.Pipes;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Drawing.Size;
using SkiaSharp;
using FFMpegCore.Enums;
using System.Drawing;

public static class ImageUtils
{
    /// <summary>
    /// Centres the whole image on a canvas of the target aspect, over a blurred copy scaled to
    /// cover the canvas, and encodes the result into output. The canvas keeps one source dimension
    /// and grows the other. For example, a 600x800 image with target 16/9 keeps height 800 and gets
    /// width round(800*1.778)=1422. The output must be seekable, because writing starts at position
    /// 0.
    /// </summary>
    public static void PadWithBlurToAspect(
        Stream input, Stream output, double targetAspect,
        float blurSigma = 28f, SKEncodedImageFormat format = SKEncodedImageFormat.Jpeg, int quality = 92)
    {
        if (targetAspect <= 0) throw new ArgumentOutOfRangeException(nameof(targetAspect));

        // disposeManagedStream is false so the caller's input stream stays open after decoding.
        using var managed = new SKManagedStream(input, disposeManagedStream: false);
        using var codec = SKCodec.Create(managed) ?? throw new InvalidOperationException("Unsupported image.");
        // Decoding into an explicit Rgba8888 premultiplied bitmap gives every source the same
        // pixel layout for the drawing steps below.
        using var src = new SKBitmap(new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        codec.GetPixels(src.Info, src.GetPixels());

        var w = src.Width;
        var h = src.Height;
        var srcAspect = w / (double)h;

        int canvasW, canvasH;

        // A target wider than the source keeps the source height and widens the canvas. Otherwise
        // it keeps the width and makes the canvas taller. Either way the source fits without
        // downscaling.
        if (targetAspect > srcAspect)
        {
            canvasH = h;
            canvasW = (int)Math.Round(canvasH * targetAspect);
        }
        else
        {
            canvasW = w;
            canvasH = (int)Math.Round(canvasW / targetAspect);
        }

        using var surface = SKSurface.Create(new SKImageInfo(canvasW, canvasH, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // The cover scale is the larger ratio, so the background fills the canvas and is cropped
        // on one axis. For 1000x500 onto a 1000x1000 canvas, the scale is max(1,2)=2, giving a
        // 2000x1000 rect with its left edge at -500.
        var scaleCover = Math.Max(canvasW / (double)w, canvasH / (double)h);
        var coverW = (float)(w * scaleCover);
        var coverH = (float)(h * scaleCover);
        var coverLeft = (float)((canvasW - coverW) * 0.5);
        var coverTop = (float)((canvasH - coverH) * 0.5);
        var coverRect = new SKRect(coverLeft, coverTop, coverLeft + coverW, coverTop + coverH);

        using (var blurPaint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(blurSigma, blurSigma) })
        {
            // The blur filter sits on a layer, so it applies to the background only when Restore
            // composites the layer. The sharp foreground drawn afterwards stays unblurred.
            canvas.SaveLayer(blurPaint);
            canvas.DrawBitmap(src, coverRect);
            canvas.Restore();
        }

        // The fit scale is the smaller ratio, so the whole image is visible. In the 1000x500
        // example the scale is 1, and the image is drawn at top 250 with blurred bands above and
        // below.
        var scaleFit = Math.Min(canvasW / (double)w, canvasH / (double)h);
        var fitW = (float)(w * scaleFit);
        var fitH = (float)(h * scaleFit);
        var fitLeft = (float)((canvasW - fitW) * 0.5);
        var fitTop = (float)((canvasH - fitH) * 0.5);
        var fitRect = new SKRect(fitLeft, fitTop, fitLeft + fitW, fitTop + fitH);

        canvas.DrawBitmap(src, fitRect);

        using var snapshot = surface.Snapshot();
        using var outData = snapshot.Encode(format, quality);
        output.Position = 0;
        outData.SaveTo(output);
        output.Flush();
    }

    /// <summary>
    /// Same canvas sizing and centred fit as the blur variant, but the margins stay transparent.
    /// The default PNG format keeps that alpha, whereas JPEG has no alpha channel.
    /// </summary>
    public static void PadWithTransparencyToAspect(
    Stream input, Stream output, double targetAspect,
    SKEncodedImageFormat format = SKEncodedImageFormat.Png, int quality = 100)
    {
        if (input == null || !input.CanRead) throw new ArgumentException("Input stream must be readable.", nameof(input));
        if (output == null || !output.CanWrite) throw new ArgumentException("Output stream must be writable.", nameof(output));
        if (targetAspect <= 0) throw new ArgumentOutOfRangeException(nameof(targetAspect));

        using var managed = new SKManagedStream(input, false);
        using var codec = SKCodec.Create(managed) ?? throw new InvalidOperationException("Unsupported image.");
        using var src = new SKBitmap(
            new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        codec.GetPixels(src.Info, src.GetPixels());

        var w = src.Width;
        var h = src.Height;
        var srcAspect = w / (double)h;

        int canvasW, canvasH;
        if (targetAspect > srcAspect) { canvasH = h; canvasW = (int)Math.Round(canvasH * targetAspect); }
        else { canvasW = w; canvasH = (int)Math.Round(canvasW / targetAspect); }

        using var surface = SKSurface.Create(
            new SKImageInfo(canvasW, canvasH, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        var scale = Math.Min(canvasW / (double)w, canvasH / (double)h);
        var fitW = (float)(w * scale);
        var fitH = (float)(h * scale);
        var left = (float)((canvasW - fitW) * 0.5);
        var top = (float)((canvasH - fitH) * 0.5);
        var rect = new SKRect(left, top, left + fitW, top + fitH);

        canvas.DrawBitmap(src, rect);

        using var snap = surface.Snapshot();
        using var outData = snap.Encode(format, quality);
        output.Position = 0;
        outData.SaveTo(output);
        output.Flush();
    }

    /// <summary>
    /// Like PadWithBlurToAspect, but the canvas is exactly targetWidth x targetHeight instead of
    /// being derived from the source. A source of any shape is letterboxed or pillarboxed into a
    /// fixed frame, as the MP4 and poster code need.
    /// </summary>
    public static void PadWithBlurToSize(
        Stream input, Stream output, int targetWidth, int targetHeight,
        float blurSigma = 28f, SKEncodedImageFormat format = SKEncodedImageFormat.Jpeg, int quality = 92)
    {
        if (targetWidth <= 0 || targetHeight <= 0)
            throw new ArgumentOutOfRangeException("Target width/height must be positive.");

        using var managed = new SKManagedStream(input, disposeManagedStream: false);
        using var codec = SKCodec.Create(managed) ?? throw new InvalidOperationException("Unsupported image.");
        using var src = new SKBitmap(new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul));
        codec.GetPixels(src.Info, src.GetPixels());

        var w = src.Width;
        var h = src.Height;

        // Always use target dimensions
        var canvasW = targetWidth;
        var canvasH = targetHeight;

        using var surface = SKSurface.Create(new SKImageInfo(canvasW, canvasH, SKColorType.Rgba8888, SKAlphaType.Premul));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // Background blurred, cropped to fill
        var scaleCover = Math.Max(canvasW / (double)w, canvasH / (double)h);
        var coverW = (float)(w * scaleCover);
        var coverH = (float)(h * scaleCover);
        var coverLeft = (float)((canvasW - coverW) * 0.5);
        var coverTop = (float)((canvasH - coverH) * 0.5);
        var coverRect = new SKRect(coverLeft, coverTop, coverLeft + coverW, coverTop + coverH);

        using (var blurPaint = new SKPaint { ImageFilter = SKImageFilter.CreateBlur(blurSigma, blurSigma) })
        {
            canvas.SaveLayer(blurPaint);
            canvas.DrawBitmap(src, coverRect);
            canvas.Restore();
        }

        // Foreground fit (contain)
        var scaleFit = Math.Min(canvasW / (double)w, canvasH / (double)h);
        var fitW = (float)(w * scaleFit);
        var fitH = (float)(h * scaleFit);
        var fitLeft = (float)((canvasW - fitW) * 0.5);
        var fitTop = (float)((canvasH - fitH) * 0.5);
        var fitRect = new SKRect(fitLeft, fitTop, fitLeft + fitW, fitTop + fitH);

        canvas.DrawBitmap(src, fitRect);

        using var snapshot = surface.Snapshot();
        using var outData = snapshot.Encode(format, quality);
        output.Position = 0;
        outData.SaveTo(output);
        output.Flush();
    }

    /// <summary>
    /// Builds a looping or one-shot GIF whose frames are the dictionary's keys, in key enumeration
    /// order, each shown for its value in milliseconds. Every frame is blur-padded to targetAspect
    /// and then forced to one canvas size. That canvas is 1024 pixels high and
    /// (int)(1024*targetAspect) wide, so an aspect of 1.5 gives 1536x1024.
    /// </summary>
    public static void CreateAnimatedGifFromFiles(Dictionary<string, int> imageFiles, Stream outputGifStream, double targetAspect, bool loopForever = true)
    {
        if (imageFiles == null) throw new ArgumentNullException(nameof(imageFiles));
        var paths = imageFiles.Keys.ToArray();
        if (paths.Length == 0) throw new ArgumentException("No input images provided.", nameof(imageFiles));
        if (outputGifStream == null || !outputGifStream.CanWrite) throw new ArgumentException("Output stream must be writable.", nameof(outputGifStream));

        const int maxSize = 1024;

        var canvasW = (int)(maxSize * targetAspect);
        var canvasH = maxSize;

        // GIF delays are in hundredths of a second. So 150 ms becomes 15, while anything under 20
        // ms (e.g. 5 ms, which integer-divides to 0) is raised to the minimum of 1.
        static int ToGifDelay(int delayMs) => Math.Max(1, delayMs / 10);

        static SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> LoadPaddedImage(string path, double targetAspect)
        {
            using var fs = File.OpenRead(path);
            // The capacity is only a preallocation hint: file length plus 64 KiB, capped so the
            // int cast cannot overflow.
            using var ms = new MemoryStream((int)Math.Min(fs.Length + 65536, int.MaxValue));
            PadWithBlurToAspect(fs, ms, targetAspect, blurSigma: 28, format: SKEncodedImageFormat.Jpeg, quality: 92);
            ms.Position = 0;
            return SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(ms);
        }

        // Padding yields a canvas sized from the source's own pixels, not 1024 high, so each frame
        // is resized in place to the shared canvas before being added. Frames of different sizes
        // could not share one GIF.
        static SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> EnsureSize(SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> src, int width, int height)
        {
            if (src.Width != width || src.Height != height)
                src.Mutate(x => x.Resize(width, height));
            return src;
        }

        using (var first = EnsureSize(LoadPaddedImage(paths[0], targetAspect), canvasW, canvasH))
        using (var gif = first.Clone())
        {
            // In the GIF metadata a repeat count of 0 means loop forever. Otherwise 1 is written.
            gif.Metadata.GetGifMetadata().RepeatCount = (ushort)(loopForever ? 0 : 1);
            gif.Frames.RootFrame.Metadata.GetGifMetadata().FrameDelay = ToGifDelay(imageFiles[paths[0]]);

            for (int i = 1; i < paths.Length; i++)
            {
                using var src = LoadPaddedImage(paths[i], targetAspect);
                using var frame = EnsureSize(src, canvasW, canvasH);

                gif.Frames.AddFrame(frame.Frames.RootFrame);
                // AddFrame appends at the end of the collection, so the delay is set on the last
                // frame.
                gif.Frames[gif.Frames.Count - 1].Metadata.GetGifMetadata().FrameDelay = ToGifDelay(imageFiles[paths[i]]);
            }

            gif.Save(outputGifStream, new SixLabors.ImageSharp.Formats.Gif.GifEncoder());
        }
    }

    /// <summary>
    /// Encodes the images as an H.264 MP4 slideshow at a fixed size. Each image is shown for its
    /// own duration in milliseconds, fading in from and out to black over half of xfadeMs each. It
    /// then writes a poster frame. Errors are logged and reported by returning false, not thrown,
    /// once the input checks pass.
    /// </summary>
    public static bool CreateMp4FromFiles(Dictionary<string, int> imagePaths, string outputFile, string posterFile, int width = 1920, int height = 1080, 
                                               double holdMs = 5000, double xfadeMs = 1000, string? errorFile = null)
    {
        bool success = false;
        if (imagePaths == null) throw new ArgumentNullException(nameof(imagePaths));
        var paths = imagePaths.Keys.ToArray();
        if (paths.Length == 0) throw new ArgumentException("No images provided.", nameof(imagePaths));

        // H.264 with yuv420p needs even dimensions, so each is rounded down to even, e.g. 1921
        // becomes 1920.
        width = (int)(width / 2.0) * 2;   // Ensure even
        height = (int)(height / 2.0) * 2;

        var streams = new List<Stream>();
        var filters = new List<string>();
        var concatLabels = new List<string>();
        FFMpegArguments? args = null;

        for (var i = 0; i < paths.Length; i++)
        {
            var path = paths[i];
            // A per-image value of 0 (or any value not above 0.01) falls back to holdMs.
            var imageHoldMs = imagePaths[path] > 0.01 ? imagePaths[path] : holdMs;

            var frameStream = new MemoryStream();
            using (var fs = File.OpenRead(path))
                PadWithBlurToSize(fs, frameStream, width, height, 28, SKEncodedImageFormat.Jpeg, 92);
            // Each padded frame goes to a temporary JPEG beside the output, e.g. out.mp4 gives
            // out.0.jpg. Those paths are recomputed for deletion after encoding.
            var tmpFile = Path.ChangeExtension(outputFile, i + ".jpg");
            File.WriteAllBytes(tmpFile, frameStream.ToArray());
            frameStream.Position = 0;
            streams.Add(frameStream);
            // Invariant formatting keeps a dot as the decimal separator in every culture. With
            // hold 5000 and xfade 1000, this reads
            // [0:v]fade=t=in:st=0:d=0.500,fade=t=out:st=4.500:d=0.500[v0]; so the fade-out ends
            // exactly at the clip's end.
            filters.Add($"[{i}:v]" +
                        FormattableString.Invariant($"fade=t=in:st=0:d={(xfadeMs * 0.5 / 1000.0):F3},") +
                        FormattableString.Invariant($"fade=t=out:st={((imageHoldMs - (xfadeMs * 0.5)) / 1000.0):F3}:d={(xfadeMs * 0.5 / 1000.0):F3}") +
                        $"[v{i}];");
            concatLabels.Add($"[v{i}]");

            // -loop 1 repeats the still JPEG as a 25 fps stream, and -t cuts it to that image's
            // hold time, matching the fade timing above.
            Action<FFMpegArgumentOptions> inputOptions = opt => opt
                .WithCustomArgument("-loop 1")
                .WithFramerate(25)
                .WithCustomArgument(FormattableString.Invariant($"-t {(imageHoldMs / 1000.0):F3}"));
            // Inputs are added in loop order, so ffmpeg input index i lines up with the [i:v]
            // label in that image's filter.
            args = args == null
                ? FFMpegArguments.FromFileInput(tmpFile, true, inputOptions)
                : args.AddFileInput(tmpFile, true, inputOptions);
        }

        if (args != null)
        {
            // Produces e.g. "[0:v]…[v0]; [1:v]…[v1];
            // [v0][v1]concat=n=2:v=1:a=0,format=yuv420p[v]". The clips are joined end to end into
            // a single video stream labelled [v], which is then mapped to the output.
            var filterChains = string.Join(" ", filters) + " " +
                               string.Join("", concatLabels) +
                               $"concat=n={paths.Length}:v=1:a=0,format=yuv420p[v]";

            var contOptions = $"-filter_complex \"{filterChains}\" " +
                              $"-map \"[v]\" -pix_fmt yuv420p";

            var proc = args.OutputToFile(outputFile, overwrite: true, opt => opt
                .WithVideoCodec("libx264")
                .WithFramerate(25)
                .WithCustomArgument(contOptions))
                .NotifyOnError(
                        s =>
                        {
                            // ffmpeg error output is appended line by line to errorFile only when
                            // a path was given.
                            if (!string.IsNullOrWhiteSpace(errorFile))
                                File.AppendAllLines(errorFile, new[] { s });
                        });

            try
            {
                proc.ProcessSynchronously(ffMpegOptions: new FFOptions { LogLevel = FFMpegCore.Enums.FFMpegLogLevel.Verbose });
                // The poster is taken at half of xfadeMs, when the first image's fade-in has just
                // completed, so it is not a black frame.
                FFMpeg.Snapshot(outputFile, posterFile, new Size(width, height), TimeSpan.FromMilliseconds(xfadeMs * 0.5));
                success = true;
            }
            catch (Exception ex) { Logger.Send(ex); }

            // Temporary JPEGs and frame streams are removed after the try/catch, so cleanup runs
            // whether encoding succeeded or failed.
            for (var i = 0; i < paths.Length; i++)
                if (File.Exists(Path.ChangeExtension(outputFile, i + ".jpg")))
                    File.Delete(Path.ChangeExtension(outputFile, i + ".jpg"));
            foreach (var stream in streams)
                stream.Dispose();
        }
        return success;
    }

    /// <summary>
    /// Writes a single frame from the start of the video file to posterFile at the given size,
    /// returning ffmpeg's success flag.
    /// </summary>
    public static bool CreatePosterFromVideoFile(ViewModelBase viewModel, string videoFile, string posterFile, int width = 1920, int height = 1080)
    {
        return FFMpeg.Snapshot(videoFile, posterFile, new Size(width, height), TimeSpan.Zero);
    }

    /// <summary>
    /// Streams the video through ffmpeg to extract the first frame as one PNG image into memory. It
    /// then blur-pads that frame to exactly width x height into outputStream, JPEG by default. Any
    /// failure, including exceptions, returns false.
    /// </summary>
    public static bool CreatePosterFromVideoFile(Stream inputStream, Stream outputStream, int width = 1920, int height = 1080)
    {
        try 
        { 
            using var tmp = new MemoryStream();

            var proc = FFMpegArguments
                .FromPipeInput(new StreamPipeSource(inputStream))
                .OutputToPipe(new StreamPipeSink(tmp), (o) => 
                {
                    o.Seek(TimeSpan.FromSeconds(0));
                    o.WithFrameOutputCount(1);
                    o.WithVideoCodec("png");
                    o.ForceFormat("image2");
                });

            if (proc.ProcessSynchronously())
            {
                // The pipe sink leaves tmp positioned at its end, so it is rewound before
                // decoding.
                tmp.Position = 0;
                ImageUtils.PadWithBlurToSize(tmp, outputStream, width, height);
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Logger.Send(ex);
            return false;
        }
    }


    /// <summary>
    /// Returns the image re-encoded as JPEG in Base64. The bounding box is capped at the image's
    /// own size, so ResizeMode.Max only ever shrinks while keeping the aspect. For example,
    /// 4000x3000 within 1920x1080 becomes 1440x1080, and an 800x600 image is left unchanged. JPEG
    /// discards any alpha channel.
    /// </summary>
    public static string ImageFileToBase64Jpeg(Stream stream, int maxWidth = 1920, int maxHeight = 1080, int jpegQuality = 75)
    {
        using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(stream);

        var resizeOptions = new SixLabors.ImageSharp.Processing.ResizeOptions
        {
            Mode = SixLabors.ImageSharp.Processing.ResizeMode.Max,
            Size = new SixLabors.ImageSharp.Size(
                Math.Min(image.Width, maxWidth),
                Math.Min(image.Height, maxHeight))
        };

        image.Mutate(ctx => ctx.Resize(resizeOptions));

        var encoder = new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder
        {
            Quality = jpegQuality
        };

        using var ms = new MemoryStream();
        image.Save(ms, encoder);
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Renders an SVG to an Image at exact dimensions.
    /// </summary>
    public static SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>
        RenderSvg(Svg.Skia.SKSvg svg, int width, int height, Avalonia.Media.Color? tint = null, int quality = 100)
    {
        if (svg == null)
            throw new ArgumentNullException(nameof(svg));
        if (svg.Picture == null)
            throw new InvalidOperationException("SVG has no Picture (failed to load?).");

        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));

        // Calculate bounds and scale
        var bounds = svg.Picture.CullRect;
        if (bounds.Width <= 0 || bounds.Height <= 0)
            throw new InvalidOperationException("SVG has invalid bounds.");

        using var surface = SKSurface.Create(new SKImageInfo(width, height, SKColorType.Rgba8888));
        if (surface == null)
            throw new InvalidOperationException("Failed to create SKSurface.");

        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // A uniform fit scale keeps the SVG's proportions. For bounds 100x50 into 200x200 the
        // scale is 2, giving 200x100 content.
        var scaleX = width / bounds.Width;
        var scaleY = height / bounds.Height;
        var scale = Math.Min(scaleX, scaleY);

        var scaledWidth = bounds.Width * scale;
        var scaledHeight = bounds.Height * scale;
        // The offset centres the scaled content and also cancels the bounds' origin. Because
        // Translate is applied before Scale, a point p lands at offset + p*scale. In the example,
        // offsetY = (200-100)/2 = 50.
        var offsetX = (width - scaledWidth) / 2 - (bounds.Left * scale);
        var offsetY = (height - scaledHeight) / 2 - (bounds.Top * scale);

        canvas.Translate(offsetX, offsetY);
        canvas.Scale(scale);

        // SrcIn with a solid colour replaces every drawn colour with the tint while keeping the
        // drawing's own alpha, which recolours a shape as a silhouette.
        using var paint = tint.HasValue
            ? new SKPaint
            {
                ColorFilter = SKColorFilter.CreateBlendMode(
                    new SKColor(tint.Value.R, tint.Value.G, tint.Value.B, tint.Value.A),
                    SKBlendMode.SrcIn
                )
            }
            : null;

        canvas.DrawPicture(svg.Picture, paint);
        canvas.Flush();

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, quality);
        if (data == null)
            throw new InvalidOperationException("Failed to encode SVG render as PNG.");

        // The render is round-tripped through PNG bytes to hand ImageSharp an Rgba32 image at
        // exactly width x height, including the transparent margins.
        using var ms = new MemoryStream(data.ToArray());
        ms.Position = 0;
        return SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(ms);
    }

    /// <summary>
    /// Unlike RenderSvg, the bitmap is sized to the fitted content rather than the target box,
    /// rounded up and at least 1 pixel on each side. So bounds 100x50 with target 200x200 give a
    /// 200x100 Bitmap with no margins.
    /// </summary>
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
            // Scale is applied first and Translate second, so a point p maps to (p - bounds
            // origin) * scale. This puts the bounds' top-left corner at the bitmap's origin.
            canvas.Scale(scale);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.DrawPicture(picture);
            canvas.Flush();

            using var image = SKImage.FromBitmap(skBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, pngQuality);

            // The PNG bytes are wrapped in a stream for Avalonia's Bitmap, which decodes the image
            // from that stream.
            using var ms = new MemoryStream(data.ToArray());
            ms.Position = 0;
            return new Bitmap(ms);
        }
    }
}
