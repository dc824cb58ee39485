/*
 * Two link kinds share the "[^digits]" syntax. A trailing colon marks footnote content, and the
 * reference pattern's negative lookahead excludes that colon, so "[^3]:" and "[^3]" never match
 * the same rule. Each Init keeps the digits as text, and AsMarkdown rebuilds the exact form it
 * came from.
 */
using System.Text.RegularExpressions;

namespace Weave.Controls;

public class FootnoteContentLink : Link
{
    /// <summary>
    /// Only decimal digits match, so "[^a]:" stays plain text.
    /// </summary>
    public static Regex Regex = new Regex(@"\[\^(?<digits>\d+)\]:", RegexOptions.Compiled | RegexOptions.Singleline);

    public string? Number { get; set; }

    public override string Display() => Number!;
    public override string AsMarkdown() => $"[^{Number}]:";

    public override FootnoteContentLink Init(Match match)
    {
        // Number stays a string, so leading zeros as in "[^07]:" survive a round trip.
        Number = match.Groups["digits"].Value;
        return this;
    }
}

public class FootnoteContentTokenLinkHandler : LinkTokenHandler<FootnoteContentLink, FootnoteContentTokenLinkHandler,
    LinkTokenGenerator<FootnoteContentLink>, LinkClickArguments<FootnoteContentLink>, LinkPreviewArguments<FootnoteContentLink>>
{
    public override Regex Regex => FootnoteContentLink.Regex;
}
public class FootnoteReferenceLink : Link
{
    /// <summary>
    /// The (?!:) lookahead leaves "[^3]:" to the content rule.
    /// </summary>
    public static Regex Regex = new Regex(@"\[\^(?<digits>\d+)\](?!:)", RegexOptions.Compiled | RegexOptions.Singleline);

    public string? Number { get; set; }

    public override string Display() => Number!;
    public override string AsMarkdown() => $"[^{Number}]";

    public override FootnoteReferenceLink Init(Match match)
    {
        // The digits are kept as text, exactly as typed.
        Number = match.Groups["digits"].Value;
        return this;
    }
}

public class FootnoteReferenceTokenLinkHandler : LinkTokenHandler<FootnoteReferenceLink, FootnoteReferenceTokenLinkHandler,
    LinkTokenGenerator<FootnoteReferenceLink>, LinkClickArguments<FootnoteReferenceLink>, LinkPreviewArguments<FootnoteReferenceLink>>
{
    public override Regex Regex => FootnoteReferenceLink.Regex;
}
