/*
 * Recognises markdown links whose target starts with '#', optionally prefixed by '!', and turns
 * each match into an AnchorLink with label, anchor and inline flag. AsMarkdown rebuilds the same
 * form, and the handler hands the shared pattern to the generic token handler.
 */
using System.Text.RegularExpressions;

namespace Weave.Controls;

public class AnchorLink : Link
{
    /// <summary>
    /// The inner group uses balancing groups: "(" pushes an open capture and ")" pops one, so
    /// "[x](#a(b)c)" captures "a(b)c" as the anchor.
    /// </summary>
    public static readonly Regex Regex = new Regex(
        @"(?<bang>!)?\[(?<label>[^\]]*)\]\(#(?<inner>(?:[^()]+|\((?<open>)|\)(?<-open>))*)\)",
        RegexOptions.Compiled);

    public string? Label { get; set; }
    public string? Anchor { get; set; }
    public bool Inline { get; set; }

    public override string Display() => Label!;

    public override string AsMarkdown() => $"{(Inline ? "!" : "")}[{Label}](#{Anchor})";

    public override AnchorLink Init(Match match)
    {
        Label = match.Groups["label"].Value;
        Anchor = match.Groups["inner"].Value;
        // Inline records whether the leading '!' was present, so AsMarkdown can put it back.
        Inline = match.Groups["bang"].Success;
        return this;
    }
}

public class AnchorTokenLinkHandler : LinkTokenHandler<AnchorLink, AnchorTokenLinkHandler,
    LinkTokenGenerator<AnchorLink>, LinkClickArguments<AnchorLink>, LinkPreviewArguments<AnchorLink>>
{
    public override Regex Regex => AnchorLink.Regex;
}
