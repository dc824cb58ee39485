/*
 * Rewrites in-page anchor links in Markdig's HTML output so the text after '#' goes through a
 * normalization function. ConvertAnchorsToLinks adds an extension that, when an HtmlRenderer is
 * set up, swaps the stock LinkInlineRenderer for a subclass at the same list position, which keeps
 * renderer order intact. The subclass changes the link's Url only while the base renderer writes
 * it, then restores it. Images and links that don't start with '#' render unchanged.
 */
using Markdig;
using Markdig.Helpers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Renderers.Html.Inlines;
using Markdig.Syntax.Inlines;

#nullable enable

public sealed class AnchorNormalizationOptions
{
    public System.Func<string, string> Normalize { get; }

    public AnchorNormalizationOptions(System.Func<string, string> normalize)
    {
        Normalize = normalize ?? throw new System.ArgumentNullException(nameof(normalize));
    }

    /// <summary>
    /// Example: "  My  Section " trims to "My  Section", and the whitespace run becomes one hyphen,
    /// giving "my-section". Punctuation is kept, and a literal hyphen does not count as a
    /// separator, so "a - b" gives "a---b".
    /// </summary>
    private static string NormalizeDefault(string anchor)
    {
        // Blank input yields an empty string, so a bare "#" link stays "#".
        if (string.IsNullOrWhiteSpace(anchor))
            return string.Empty;

        anchor = anchor.Trim();

        var sb = new System.Text.StringBuilder(anchor.Length);

        var lastWasSymbol = false;

        foreach (var c in anchor)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSymbol)
                {
                    sb.Append('-');
                    lastWasSymbol = true;
                }
                continue;
            } else {
                sb.Append(char.ToLowerInvariant(c));
                lastWasSymbol = false;
            }
            
        }

        // The Trim at the start means generated hyphens never sit at the ends, so this only strips
        // hyphens present in the input: "-top-" becomes "top".
        return sb.ToString().Trim('-');
    }

    public static AnchorNormalizationOptions Default { get; }
        = new AnchorNormalizationOptions(NormalizeDefault);
}

internal sealed class ConvertAnchorsToLinksExtension : IMarkdownExtension
{
    private readonly AnchorNormalizationOptions _options;

    public ConvertAnchorsToLinksExtension(AnchorNormalizationOptions options)
    {
        _options = options ?? throw new System.ArgumentNullException(nameof(options));
    }

    public void Setup(MarkdownPipelineBuilder pipeline) { }

    public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
    {
        if (renderer is not HtmlRenderer html) return;

        var renderers = html.ObjectRenderers;

        var linkRenderer = renderers
            .FirstOrDefault(r => r is LinkInlineRenderer) as LinkInlineRenderer;

        // Without a stock link renderer in the list, the pipeline is left as it is.
        if (linkRenderer is null) return;

        // Remove the default LinkInlineRenderer and place our custom one at the same position.
        var index = renderers.IndexOf(linkRenderer);

        // IndexOf succeeds here because the renderer came from the same list; the check only
        // guards the swap.
        if (index >= 0)
        {
            renderers.RemoveAt(index);
            renderers.Insert(index, new NormalizedAnchorLinkInlineRenderer(_options));
        }
    }
}


public static class ConvertAnchorsToLinksExtensions
{
    public static MarkdownPipelineBuilder ConvertAnchorsToLinks(this MarkdownPipelineBuilder pipeline, AnchorNormalizationOptions? options = null)
    {
        if (pipeline == null) throw new System.ArgumentNullException(nameof(pipeline));
        // Null options fall back to Default. Calling this twice adds two extensions, and the later
        // one replaces the earlier one's renderer, because that renderer also matches
        // LinkInlineRenderer.
        pipeline.Extensions.Add(new ConvertAnchorsToLinksExtension(options ?? AnchorNormalizationOptions.Default));
        return pipeline;
    }
}

internal sealed class NormalizedAnchorLinkInlineRenderer : LinkInlineRenderer
{
    private readonly AnchorNormalizationOptions _options;

    public NormalizedAnchorLinkInlineRenderer(AnchorNormalizationOptions options)
    {
        _options = options ?? throw new System.ArgumentNullException(nameof(options));
    }

    protected override void Write(HtmlRenderer renderer, LinkInline link)
    {
        // We only customize normal inline links (not images), that start with '#'
        if (link is not null && !link.IsImage && !string.IsNullOrEmpty(link.Url) && link.Url[0] == '#')
        {
            var original = link.Url;

            // Strip the leading '#' before normalizing
            var raw = original.Length > 1 ? original.Substring(1) : string.Empty;
            var normalized = _options.Normalize(raw);

            // Temporarily swap URL for rendering, then restore (renderers may be reused)
            link.Url = "#" + normalized;
            base.Write(renderer, link);
            link.Url = original;
            return;
        }

        base.Write(renderer, link);
    }
}
