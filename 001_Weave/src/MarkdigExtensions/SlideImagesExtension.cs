/*
 * After Markdig finishes parsing, walks the block tree for custom containers whose info string is
 * "slide". In each one, it replaces every direct paragraph child made only of images, separated by
 * whitespace, pipes or line breaks, with a SlideImagesBlock of url and alt pairs. The builder-side
 * Setup hooks DocumentProcessed so that rewrite runs, and the renderer-side Setup registers
 * SlideImagesHtmlRenderer to write the new block as HTML. A paragraph is left as it is if it holds
 * any other inline, or an image whose URL is neither a data:image URL nor ends in a known image
 * extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Markdig;
using Markdig.Extensions.CustomContainers;
using Markdig.Helpers;
using Markdig.Parsers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Weave.MarkdigExtensions;

/// <summary>
/// Built after parsing rather than by a block parser, so no parser is passed to the base; Images
/// keeps the images in source order.
/// </summary>
public sealed class SlideImagesBlock : LeafBlock
{
	public List<SlideImageItem> Images { get; }

	public SlideImagesBlock(List<SlideImageItem> images) : base(null!)
	{
		Images = images;
	}
}

public sealed class SlideImageItem
{
	public string Url { get; }
	public string Alt { get; }

	public SlideImageItem(string url, string alt)
	{
		Url = url ?? throw new ArgumentNullException(nameof(url));
		Alt = alt ?? string.Empty;
	}
}

public sealed class SlideImagesExtension : IMarkdownExtension
{
	private readonly string _imagesBasePath;

	public SlideImagesExtension(string imagesBasePath)
	{
		_imagesBasePath = imagesBasePath ?? string.Empty;
	}

	public void Setup(MarkdownPipelineBuilder pipeline)
	{
		if (pipeline == null)
		{
			throw new ArgumentNullException(nameof(pipeline));
		}

		// Fires once per parse on the finished tree, when slide containers and their paragraphs
		// already exist.
		pipeline.DocumentProcessed += TransformDocument;
	}

	public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
	{
		if (renderer is HtmlRenderer html)
		{
			// AddIfNotAlready stops repeated setup from adding a second renderer of this type.
			html.ObjectRenderers.AddIfNotAlready(new SlideImagesHtmlRenderer());
		}
	}
	
	private static void TransformDocument(MarkdownDocument document)
	{
		if (document == null || document.Count == 0)
		{
			return;
		}

		foreach (var container in EnumerateSlideContainers(document))
		{
			// Indexing allows in-place replacement, and swapping one block for one keeps Count and
			// later indices valid. Only direct children are checked, so a paragraph inside a list
			// within a slide stays a paragraph.
			for (int i = 0; i < container.Count; i++)
			{
				if (container[i] is not ParagraphBlock paragraph)
				{
					continue;
				}

				if (TryConvertParagraph(paragraph, out var slideBlock))
				{
					// Copying the position keeps source mapping pointing at the original
					// paragraph.
					slideBlock.Span = paragraph.Span;
					slideBlock.Line = paragraph.Line;
					container[i] = slideBlock;
				}
			}
		}
	}

	/// <summary>
	/// Walks depth-first with an explicit stack. The root itself is never yielded, and slide
	/// containers are still descended into, so a slide nested in a slide is yielded too.
	/// </summary>
	private static System.Collections.Generic.IEnumerable<ContainerBlock> EnumerateSlideContainers(ContainerBlock root)
	{
		var stack = new Stack<ContainerBlock>();
		stack.Push(root);

		while (stack.Count > 0)
		{
			var current = stack.Pop();

			foreach (var child in current)
			{
				if (child is ContainerBlock childContainer)
				{
					if (IsSlideContainer(childContainer))
					{
						yield return childContainer;
					}

					stack.Push(childContainer);
				}
			}
		}
	}

	/// <summary>
	/// Info is trimmed and compared ignoring case, so " Slide " matches; a null Info is not a
	/// slide.
	/// </summary>
	private static bool IsSlideContainer(ContainerBlock container)
	{
		return container is CustomContainer cc &&
		       string.Equals(cc.Info?.Trim(), "slide", StringComparison.OrdinalIgnoreCase);
	}

	private static bool TryConvertParagraph(ParagraphBlock paragraph, out SlideImagesBlock slideBlock)
	{
		slideBlock = null!;
		if (paragraph.Inline == null)
		{
			return false;
		}

		if (TryConvertUsingInlines(paragraph, out slideBlock))
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// The label is one or more non-] characters, and inner accepts nested parentheses through
	/// balancing groups, so "![x](a(b).png)" yields inner "a(b).png".
	/// </summary>
	private static readonly Regex MarkdownLinkRegex = new Regex(
		@"(?<bang>!)?\[(?<label>[^\]]+)\]\((?<inner>(?:[^()]+|\((?<open>)|\)(?<-open>))*)\)",
		RegexOptions.Compiled | RegexOptions.Singleline);

	/// <summary>
	/// The whole text must be whitespace or pipes, so " | " passes and "and" fails.
	/// </summary>
	private static readonly Regex AllowedSeparatorsRegex = new Regex(@"^[\s\|]+$", RegexOptions.Compiled);

	private static bool TryConvertUsingInlines(ParagraphBlock paragraph, out SlideImagesBlock slideBlock)
	{
		slideBlock = null!;
		if (paragraph.Inline == null)
		{
			return false;
		}

		var items = new List<SlideImageItem>();
		bool anyInvalid = false;

		for (Inline inline = paragraph.Inline.FirstChild; inline != null; inline = inline.NextSibling)
		{
			switch (inline)
			{
				case LinkInline link when link.IsImage:
				{
					var urlFromLink = link.Url ?? string.Empty;
					// Reconstruct markdown so we can reuse MarkdownLinkRegex for robust parsing
					var pseudo = "![x](" + urlFromLink + ")";
					// An empty URL gives "![x]()", which matches with an empty inner and then
					// fails IsImageUrl.
					var match = MarkdownLinkRegex.Match(pseudo);
					if (!match.Success)
					{
						// A single bad image ends the scan and leaves the whole paragraph
						// unconverted.
						anyInvalid = true;
						break;
					}

					var normalizedUrl = match.Groups["inner"].Value.Trim();
					if (!IsImageUrl(normalizedUrl))
					{
						anyInvalid = true;
						break;
					}

					var alt = ExtractLabelText(link);
					items.Add(new SlideImageItem(normalizedUrl, alt));
					break;
				}

				case LiteralInline lit:
				{
					if (!IsAllowedSeparatorText(lit.Content.ToString()))
					{
						anyInvalid = true;
					}

					break;
				}

				case LineBreakInline:
					// Ignore line breaks between images
					break;

				// Emphasis, code and non-image links, which the when clause above rejects, all
				// disqualify the paragraph.
				default:
					anyInvalid = true;
					break;
			}

			if (anyInvalid)
			{
				break;
			}
		}

		// At least one image is required, so a paragraph holding only "|" stays a paragraph.
		if (!anyInvalid && items.Count > 0)
		{
			slideBlock = new SlideImagesBlock(items);
			return true;
		}

		return false;
	}

	/// <summary>
	/// Yields the root and then every nested container, depth-first.
	/// </summary>
	private static System.Collections.Generic.IEnumerable<ContainerBlock> EnumerateContainers(ContainerBlock root)
	{
		var stack = new Stack<ContainerBlock>();
		stack.Push(root);

		while (stack.Count > 0)
		{
			var current = stack.Pop();
			yield return current;

			foreach (var child in current)
			{
				if (child is ContainerBlock childContainer)
				{
					stack.Push(childContainer);
				}
			}
		}
	}

	private static bool IsAllowedSeparatorText(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return true;
		}

		return AllowedSeparatorsRegex.IsMatch(text);
	}

	/// <summary>
	/// A data URL passes on its prefix alone; otherwise the lowercased extension decides, so
	/// "a.JPG" passes while "a.png?v=2" (extension ".png?v=2") fails.
	/// </summary>
	private static bool IsImageUrl(string url)
	{
		if (string.IsNullOrWhiteSpace(url))
		{
			return false;
		}

		// inline base64 images
		if (url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}

		var ext = Path.GetExtension(url)?.ToLowerInvariant();
		return ext switch
		{
			".png" or ".jpg" or ".gif" or ".bmp" or ".tif" or ".svg" or ".jpeg" or ".tiff" or ".webp" => true,
			_ => false
		};
	}

	/// <summary>
	/// Literal children contribute their text; any other inline contributes its ToString result.
	/// </summary>
	private static string ExtractLabelText(LinkInline link)
	{
		if (link.FirstChild == null)
		{
			return string.Empty;
		}

		var sb = new StringBuilder();
		for (Inline inline = link.FirstChild; inline != null; inline = inline.NextSibling)
		{
			if (inline is LiteralInline lit)
			{
				sb.Append(lit.Content.ToString());
			}
			else
			{
				sb.Append(inline.ToString());
			}
		}

		return sb.ToString();
	}
}

public static class SlideImagesExtensionMethods
{
	public static MarkdownPipelineBuilder UseSlideImages(this MarkdownPipelineBuilder builder)
	{
		if (builder == null)
		{
			throw new ArgumentNullException(nameof(builder));
		}

		builder.Extensions.Add(new SlideImagesExtension(string.Empty));
		return builder;
	}
}
