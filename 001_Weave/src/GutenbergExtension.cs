/*
 * Maps Markdig's block nodes onto WpBlock entries collected by a GutenbergRenderer.
 * GutenbergExtension adds the renderers only when the target is a GutenbergRenderer. A paragraph
 * that holds just one image becomes a core/image block, and a local image path also queues an
 * AssetRequest. Other paragraphs, headings and code become paragraph, heading and code blocks,
 * with HTML taken from inline rendering or from encoded text.
 */
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Helpers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System.Net;
using WeCantSpell.Hunspell;

#nullable enable

public sealed class GutenbergExtension : IMarkdownExtension
{
    public void Setup(MarkdownPipelineBuilder pipeline) { }
    public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
    {
        if (renderer is GutenbergRenderer gb)
        {
            // Markdig uses the first renderer whose type accepts a node, so order matters. The
            // fenced-code renderer comes before the CodeBlock one, which would also accept a
            // FencedCodeBlock and drop its language class.
            gb.ObjectRenderers.AddIfNotAlready<GbParagraphOrImageRenderer>(new GbParagraphOrImageRenderer());
            gb.ObjectRenderers.AddIfNotAlready<GutenbergParagraphRenderer>(new GutenbergParagraphRenderer());
            gb.ObjectRenderers.AddIfNotAlready<GbHeadingRenderer>(new GbHeadingRenderer());
            gb.ObjectRenderers.AddIfNotAlready<GbQuoteRenderer>(new GbQuoteRenderer());
            gb.ObjectRenderers.AddIfNotAlready<GbFencedCodeBlockRenderer>(new GbFencedCodeBlockRenderer());
            gb.ObjectRenderers.AddIfNotAlready<GbCodeBlockRenderer>(new GbCodeBlockRenderer());
            gb.ObjectRenderers.AddIfNotAlready<GbThematicBreakRenderer>(new GbThematicBreakRenderer());
            gb.ObjectRenderers.AddIfNotAlready<GbListRenderer>(new GbListRenderer());
        }
    }
}

public sealed class GbParagraphOrImageRenderer : Markdig.Renderers.MarkdownObjectRenderer<GutenbergRenderer, ParagraphBlock>
{
    protected override void Write(GutenbergRenderer renderer, ParagraphBlock p)
    {
        if (TryGetSingleImage(p, out var image))
        {
            var url = image.Url ?? string.Empty;
            // Only the first inline child of the image label is used, so a label containing
            // emphasis yields just the text before it. With no label, alt is null and renders as
            // an empty attribute.
            var alt = image.FirstChild?.ToString();

            // local vs remote
            if (LooksLocal(url))
            {
                renderer.AddAsset(new AssetRequest(
                    LocalPathOrUri: url,
                    Kind: AssetKind.Image,
                    AltText: alt
                ));
            }

            // The null id is dropped by the serializer's ignore-null option, so the attrs JSON
            // holds only sizeSlug, linkDestination and src.
            var attrs = new { id = default(int?), sizeSlug = "large", linkDestination = "none", src = url };
            renderer.AddBlock(new WpBlock(
                Name: "core/image",
                Attrs: attrs,
                InnerHtml: $"<figure class=\"wp-block-image size-large\"><img src=\"{HtmlEscape(attrs.src)}\" alt=\"{HtmlEscape(alt ?? string.Empty)}\" /></figure>"
            ));

            return;
        }

        var innerHtml = renderer.RenderInlineToHtml(p.Inline!);
        renderer.AddBlock(new WpBlock(
            Name: "core/paragraph",
            Attrs: null,
            InnerHtml: $"<p>{innerHtml}</p>"
        ));
    }

    private static bool TryGetSingleImage(ParagraphBlock p, out LinkInline image)
    {
        image = default!;
        if (p.Inline == null) return false;
        // FirstChild equal to LastChild means there is exactly one inline, so "![a](x) caption"
        // stays an ordinary paragraph.
        if (p.Inline.FirstChild is LinkInline li
            && li.IsImage
            && p.Inline.FirstChild == p.Inline.LastChild)
        {
            image = li;
            return true;
        }
        return false;
    }

    private static bool LooksLocal(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (Uri.TryCreate(url, UriKind.Absolute, out var abs))
        {
            return abs.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase);
        }
        // no scheme? treat as local relative/absolute path
        return !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
    }

    private static string HtmlEscape(string s) => System.Net.WebUtility.HtmlEncode(s ?? string.Empty);
}

public sealed class GbFencedCodeBlockRenderer : Markdig.Renderers.MarkdownObjectRenderer<GutenbergRenderer, FencedCodeBlock>
{
    protected override void Write(GutenbergRenderer renderer, FencedCodeBlock obj)
    {
        // The fence info string, such as "csharp" after the opening fence, becomes the className
        // attribute. With no info string, Attrs is null and the delimiter carries no JSON.
        object? langClass = string.IsNullOrWhiteSpace(obj.Info)
            ? null
            : new { className = obj.Info };

        var code = WebUtility.HtmlEncode(obj.Lines.ToString() ?? string.Empty);
        renderer.AddBlock(new WpBlock(
            Name: "core/code",
            Attrs: langClass,
            InnerHtml: $"<pre class=\"wp-block-code\"><code>{code}</code></pre>"
        ));
    }
}

public sealed class GbHeadingRenderer : Markdig.Renderers.MarkdownObjectRenderer<GutenbergRenderer, HeadingBlock>
{
    protected override void Write(GutenbergRenderer renderer, HeadingBlock obj)
    {
        // Markdig supplies a level from 1 to 6; level 3 yields attrs {"level":3} and h3 tags.
        var level = obj.Level;
        var innerHtml = renderer.RenderInlineToHtml(obj.Inline);
        renderer.AddBlock(new WpBlock(
            Name: "core/heading",
            Attrs: new { level },
            InnerHtml: $"<h{level}>{innerHtml}</h{level}>"
        ));
    }
}
