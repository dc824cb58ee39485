using System.Text.RegularExpressions;

namespace Weave.Controls;


public class UrlLink : Link
{
    public static readonly Regex Regex = new Regex(
    // require URL scheme right after '('
    @"(?<bang>!)?\[(?<label>[^\]]*)\]\(" +
    @"(?<inner>(?:" + UrlSchemes + @")(?:[^()]+|\((?<open>)|\)(?<-open>))*)" +
    @"\)",
    RegexOptions.Compiled);
    /// <summary>
    /// A const, so the Regex initializer above can use it.
    /// </summary>
    private const string UrlSchemes = @"(?:(?:https?|ftp)://|mailto:)";

    public string? Label { get; set; }
    public string? Url { get; set; }
    public bool Inline { get; set; }

    public override string Display() => Label!;

    public override string AsMarkdown() => $"{(Inline ? "!" : "")}[{Label}]({Url})";

    public override UrlLink Init(Match match)
    {
        Label = match.Groups["label"].Value;
        Url = match.Groups["inner"].Value;
        Inline = match.Groups["bang"].Success;
        return this;
    }
}

public class UrlTokenLinkHandler : LinkTokenHandler<UrlLink, UrlTokenLinkHandler,
    LinkTokenGenerator<UrlLink>, LinkClickArguments<UrlLink>, LinkPreviewArguments<UrlLink>>
{
    public override Regex Regex => UrlLink.Regex;
}
