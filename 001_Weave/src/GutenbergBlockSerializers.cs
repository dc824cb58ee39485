/*
 * Builds WordPress block markup from WpBlock trees and renders indented Markdown code blocks as
 * core/code blocks. Each block becomes an opening comment delimiter with optional JSON attributes,
 * then its trimmed inner HTML, then its children in order, then a closing delimiter.
 */
using System.Net;
using System.Text;
using System.Text.Json;

public sealed class GbCodeBlockRenderer : Markdig.Renderers.MarkdownObjectRenderer<GutenbergRenderer, Markdig.Syntax.CodeBlock>
{
    protected override void Write(GutenbergRenderer renderer, Markdig.Syntax.CodeBlock obj)
    {
        // Encoding makes code such as "<b>" appear literally instead of becoming markup.
        var content = WebUtility.HtmlEncode(obj.Lines.ToString() ?? string.Empty);
        renderer.AddBlock(new WpBlock(
            Name: "core/code",
            Attrs: null,
            InnerHtml: $"<pre class=\"wp-block-code\"><code>{content}</code></pre>"));
    }
}
public static class GutenbergBlockSerializer
{
    /// <summary>
    /// Null attribute properties are left out, so an image id of null never reaches the JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public static string Serialize(IEnumerable<WpBlock> blocks)
    {
        var sb = new StringBuilder(16_384);
        foreach (var b in blocks)
        {
            SerializeBlock(sb, b);
        }
        return sb.ToString();
    }

    private static void SerializeBlock(StringBuilder sb, WpBlock b)
    {
        var delimiterName = ToDelimiterName(b.Name);

        // Example: name "core/heading" with attrs { level = 2 } opens as <!-- wp:heading
        // {"level":2} -->.
        sb.Append("<!-- wp:").Append(delimiterName);
        if (b.Attrs is not null)
        {
            sb.Append(' ').Append(System.Text.Json.JsonSerializer.Serialize(b.Attrs, JsonOpts));
        }
        sb.Append(" -->\n");

        if (!string.IsNullOrWhiteSpace(b.InnerHtml))
        {
            sb.Append(b.InnerHtml.Trim()).Append('\n');
        }

        // Children are written after the block's own HTML and inside its closing delimiter.
        if (b.InnerBlocks is not null)
        {
            foreach (var child in b.InnerBlocks)
                SerializeBlock(sb, child);
        }

        sb.Append("<!-- /wp:").Append(delimiterName).Append(" -->\n");
    }

    // Convert "core/paragraph" -> "paragraph"
    private static string ToDelimiterName(string name)
        => name.StartsWith("core/", StringComparison.OrdinalIgnoreCase)
            ? name.Substring("core/".Length)
            : name;
}
