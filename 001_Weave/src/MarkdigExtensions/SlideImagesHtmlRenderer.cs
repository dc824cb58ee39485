/*
 * Writes each SlideImagesBlock as a run of img tags, one per line, embedding each readable local
 * file as a base64 data URL so the HTML carries the image bytes. Data URLs pass through unchanged.
 * A missing file or a read error falls back to writing the original URL.
 */
using System;
using System.IO;
using Markdig.Renderers;
using Markdig.Renderers.Html;

namespace Weave.MarkdigExtensions;

public sealed class SlideImagesHtmlRenderer : HtmlObjectRenderer<SlideImagesBlock>
{
	protected override void Write(HtmlRenderer renderer, SlideImagesBlock block)
	{
		if (block.Images == null || block.Images.Count == 0)
		{
			return;
		}

		foreach (var item in block.Images)
		{
			var (finalUrl, finalAlt) = BuildDataUrl(item);

			renderer
				.Write("<img src=\"")
				.WriteEscapeUrl(finalUrl)
				.Write("\" alt=\"");
			renderer.WriteEscape(finalAlt);
			renderer.Write("\" />");

			renderer.EnsureLine();
		}
	}

	/// <summary>
	/// The URL is used as a file path as given, so a relative one like "pics/a.png" resolves
	/// against the current directory and becomes "data:image/png;base64,...".
	/// </summary>
	private (string, string) BuildDataUrl(SlideImageItem item)
	{
		var url = item.Url ?? string.Empty;
		var alt = item.Alt ?? string.Empty;

		if (url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
		{
			return (url, alt);
		}

		try
		{
			var physical = ResolvePhysicalPath(url);
			if (!File.Exists(physical))
			{
				return (url, alt);
			}

			var bytes = File.ReadAllBytes(physical);
			// The extension is lowercased first, so ".JPG" gives image/jpeg; unknown extensions
			// fall back to application/octet-stream.
			var mime = GetMimeTypeFromExtension(Path.GetExtension(physical));
			var b64 = Convert.ToBase64String(bytes);
			return ($"data:{mime};base64,{b64}", alt);
		}
		catch
		{
			return (url, alt);
		}
	}

	private string ResolvePhysicalPath(string url)
	{
		// For simplicity we assume the URL already points to a physical path or a path known to the caller
		return url;
	}

	private static string GetMimeTypeFromExtension(string? ext)
	{
		ext = ext?.ToLowerInvariant();
		return ext switch
		{
			".jpg" => "image/jpeg",
			".jpeg" => "image/jpeg",
			".png" => "image/png",
			".gif" => "image/gif",
			".bmp" => "image/bmp",
			".tif" => "image/tiff",
			".tiff" => "image/tiff",
			".svg" => "image/svg+xml",
			".webp" => "image/webp",
			_ => "application/octet-stream"
		};
	}
}
