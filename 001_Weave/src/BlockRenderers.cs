/*
 * Maps a Markdown thematic break to a WordPress separator block that has no attributes and a fixed
 * hr element as its HTML.
 */
using Markdig.Renderers;
using Markdig.Syntax;

public sealed class GbThematicBreakRenderer : Markdig.Renderers.MarkdownObjectRenderer<GutenbergRenderer, ThematicBreakBlock>
{
    protected override void Write(GutenbergRenderer renderer, ThematicBreakBlock obj)
    {
        renderer.AddBlock(new WpBlock(
            "core/separator",
            null, // no attributes
            "<hr class=\"wp-block-separator\" />"
        ));
    }
}
