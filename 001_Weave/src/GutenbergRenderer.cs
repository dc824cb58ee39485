/*
 * Turns Markdown into a flat list of WordPress block records, then into HTML with block comment
 * delimiters. GutenbergPipeline.Render parses the text, sets up a GutenbergRenderer and walks the
 * tree; each object renderer turns one node type into a WpBlock and appends it through AddBlock.
 * The list and quote renderers flatten their children into HTML through the renderer's shared
 * inner HtmlRenderer, so nested nodes end up inside their container's markup rather than as
 * separate blocks. GutenbergSerializer then writes each WpBlock between an opening and a closing
 * wp comment.
 */
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

public sealed class GbListRenderer : MarkdownObjectRenderer<GutenbergRenderer, ListBlock>
{
    /// <summary>
    /// Builds one core/list block for the whole list. Each item's paragraphs are emitted as bare
    /// inline HTML without p tags, sub-lists are inlined through RenderNested, and any other child
    /// block goes through the full HTML renderer; children that are not ListItemBlock are skipped.
    /// </summary>
    protected override void Write(GutenbergRenderer renderer, ListBlock obj)
    {
        var ordered = obj.IsOrdered;

        var sb = new StringBuilder();
        sb.Append(ordered ? "<ol>" : "<ul>");

        foreach (var item in obj)
        {
            if (item is ListItemBlock li)
            {
                sb.Append("<li>");
                // flatten paragraphs/sub-lists
                foreach (var child in li)
                {
                    switch (child)
                    {
                        case ParagraphBlock p:
                            sb.Append(renderer.RenderInlineToHtml(p.Inline!));
                            break;
                        case ListBlock nested: // nested list inside li
                            sb.Append(RenderNested(renderer, nested));
                            break;
                        default:
                            sb.Append(renderer.RenderBlockToHtml(child));
                            break;
                    }
                }
                sb.Append("</li>");
            }
        }

        sb.Append(ordered ? "</ol>" : "</ul>");

        // The anonymous object serializes to {"ordered":true} or {"ordered":false}, so an ordered
        // list opens as <!-- wp:list {"ordered":true} -->.
        renderer.AddBlock(new WpBlock(
          "core/list",
          new { ordered },
          InnerHtml: sb.ToString()
        ));
    }

    /// <summary>
    /// Recurses once per nesting level and returns plain ol/ul markup, so a list three levels deep
    /// yields one block with two inner lists nested inside li tags.
    /// </summary>
    private static string RenderNested(GutenbergRenderer renderer, ListBlock list)
    {
        // same as above but without another block container
        var ordered = list.IsOrdered;
        var sb = new StringBuilder();
        sb.Append(ordered ? "<ol>" : "<ul>");
        foreach (var item in list)
        {
            if (item is ListItemBlock li)
            {
                sb.Append("<li>");
                foreach (var child in li)
                {
                    if (child is ParagraphBlock p)
                        sb.Append(renderer.RenderInlineToHtml(p.Inline!));
                    else if (child is ListBlock nested2)
                        sb.Append(RenderNested(renderer, nested2));
                    else
                        sb.Append(renderer.RenderBlockToHtml(child));
                }
                sb.Append("</li>");
            }
        }
        sb.Append(ordered ? "</ol>" : "</ul>");
        return sb.ToString();
    }
}

public sealed class GutenbergParagraphRenderer
    : Markdig.Renderers.MarkdownObjectRenderer<GutenbergRenderer, ParagraphBlock>
{
    protected override void Write(GutenbergRenderer renderer, ParagraphBlock obj)
    {
        // The inlines are rendered by the shared HTML renderer and wrapped in p here, because
        // writing a ContainerInline emits no block-level tags.
        var inlineHtml = renderer.RenderInlineToHtml(obj.Inline!);
        renderer.AddBlock(new WpBlock(
            "core/paragraph",
            null,
            InnerHtml: $"<p>{inlineHtml}</p>"));
    }
}

public sealed class GbQuoteRenderer : MarkdownObjectRenderer<GutenbergRenderer, QuoteBlock>
{
    protected override void Write(GutenbergRenderer renderer, QuoteBlock obj)
    {
        // render children as HTML
        var content = new System.Text.StringBuilder();
        // Every child becomes HTML inside a single quote block. Paragraphs and headings are
        // written by hand (a level-3 heading becomes h3 tags), and anything else falls back to the
        // inner HtmlRenderer.
        foreach (var b in obj)
        {
            switch (b)
            {
                case ParagraphBlock p:
                    content.Append("<p>")
                           .Append(renderer.RenderInlineToHtml(p.Inline!))
                           .Append("</p>\n");
                    break;

                case HeadingBlock h:
                    var headingText = renderer.RenderInlineToHtml(h.Inline!);
                    var tag = $"h{h.Level}";
                    content.Append($"<{tag}>{headingText}</{tag}>\n");
                    break;

                default:
                    content.Append(renderer.RenderBlockToHtml(b));
                    break;
            }
        }

        // wrap in <blockquote class="wp-block-quote">…</blockquote>
        var html = $"<blockquote class=\"wp-block-quote\">\n{content}</blockquote>";
        renderer.AddBlock(new WpBlock(
            "core/quote",
            Attrs: null,
            InnerHtml: html));
    }
}

/// <summary>
/// Collects WpBlock and AssetRequest entries while Markdig dispatches nodes to the registered
/// object renderers. A second, private HtmlRenderer that writes into one reusable StringWriter
/// supplies the HTML fragments for inlines and nested blocks.
/// </summary>
public sealed class GutenbergRenderer : RendererBase
{
    // inline markdig html renderer to turn inlines into sanitized inline HTML, and blocks nested in lists and quotes into HTML
    private readonly Markdig.Renderers.HtmlRenderer _inlineHtml;
    private readonly StringWriter _inlineWriter;

    public List<WpBlock> Blocks { get; } = new();
    public List<AssetRequest> Assets { get; } = new();

    public GutenbergRenderer(Markdig.MarkdownPipeline pipeline)
    {
        _inlineWriter = new StringWriter(new StringBuilder(1024));
        _inlineHtml = new Markdig.Renderers.HtmlRenderer(_inlineWriter);
        // Lets the pipeline's extensions register their HTML renderers on the inner renderer, so
        // extension syntax such as tables or task lists renders when a fragment contains it.
        pipeline.Setup(_inlineHtml);
    }

    /// <summary>
    /// Write hands the node to the object renderer that matches its type. The block and asset lists
    /// fill as a side effect and are returned wrapped in a result.
    /// </summary>
    public override object Render(Markdig.Syntax.MarkdownObject markdownObject)
    {
        // Required By Markdig: Walk the syntax tree and render each node
        Write(markdownObject);

        return new GutenbergRenderResult(Blocks, Assets);
    }
    public string RenderInlineToHtml(Markdig.Syntax.Inlines.ContainerInline inline)
    {
        if (inline is null) return string.Empty;
        // The buffer is shared by every fragment call, so it is cleared first to keep earlier
        // output out of this result; the string is copied out on return, which leaves the buffer
        // free for the next call.
        _inlineWriter.GetStringBuilder().Clear();
        _inlineHtml.Write(inline);
        _inlineHtml.Writer.Flush();
        return _inlineWriter.ToString();
    }

    public string RenderBlockToHtml(Block block)
    {
        _inlineWriter.GetStringBuilder().Clear();
        _inlineHtml.Write(block);
        _inlineHtml.Writer.Flush();
        return _inlineWriter.ToString();
    }

    /// <summary>
    /// Blocks are appended in document order, which is the order the serializer writes them.
    /// </summary>
    public void AddBlock(WpBlock block) => Blocks.Add(block);
    public void AddAsset(AssetRequest asset) => Assets.Add(asset);
}


public static class GutenbergPipeline
{
    public static GutenbergRenderResult Render(string markdown)
    {
        // Build Markdig pipeline.
        // IMPORTANT: It's safer to *not* enable heavy HTML passthrough or unsafe links.
        var pipeline = new Markdig.MarkdownPipelineBuilder()
            .UseAdvancedExtensions()    // tables, task lists, footnotes, etc.
            .Use<GutenbergExtension>(new GutenbergExtension())
            .Build();

        // The same pipeline parses the text and then configures the renderer, so an extension that
        // parses custom syntax can also register how that syntax is rendered.
        var doc = Markdig.Markdown.Parse(markdown, pipeline);

        // Our renderer that emits WpBlock IR instead of HTML
        var renderer = new GutenbergRenderer(pipeline);
        // Setup must run before Render so that extension renderers are attached to the Gutenberg
        // renderer. Creating a new renderer on each call means Blocks and Assets start empty.
        pipeline.Setup(renderer);

        renderer.Render(doc);

        return new GutenbergRenderResult(renderer.Blocks, renderer.Assets);
    }
}

//Takes that IR from GutenbergRenderer and produces WordPress-compatible HTML with block-comment delimiters.

public static class GutenbergSerializer
{
    public static string Serialize(IEnumerable<WpBlock> blocks)
    {
        var sb = new StringBuilder();

        foreach (var b in blocks)
            SerializeBlock(sb, b);

        return sb.ToString();
    }

    /// <summary>
    /// Emits the opening comment, optional JSON attributes, trimmed inner HTML, child blocks and
    /// the closing comment; the name loses its core/ prefix. For the separator block, this gives
    /// &lt;!-- wp:separator --&gt;, the hr line and &lt;!-- /wp:separator --&gt;.
    /// </summary>
    private static void SerializeBlock(StringBuilder sb, WpBlock b)
    {
        // Opening comment with optional JSON attrs directly in the comment
        sb.Append("<!-- wp:").Append(b.Name.Replace("core/", ""));

        // A null Attrs writes no JSON at all, while a non-null attribute object drops its
        // null-valued properties.
        if (b.Attrs != null)
        {
            // WordPress accepts attrs inline: <!-- wp:paragraph {"dropCap":true} -->
            var json = JsonSerializer.Serialize(b.Attrs, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            sb.Append(' ').Append(json);
        }

        sb.Append(" -->\n");

        // If leaf block
        if (b.InnerHtml != null)
        {
            // Trimming strips surrounding whitespace, so exactly one newline separates the HTML
            // from what follows.
            sb.Append(b.InnerHtml.Trim()).Append('\n');
        }

        // Nested children
        if (b.InnerBlocks != null)
            foreach (var child in b.InnerBlocks)
                SerializeBlock(sb, child);

        // Closing comment
        sb.Append("<!-- /wp:")
          .Append(b.Name.Replace("core/", ""))
          .Append(" -->\n");
    }
}
