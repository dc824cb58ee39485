using System.Text.RegularExpressions;

namespace Weave.Controls;

public class FileLink : Link
{
    /// <summary>
    /// UrlSchemes is a const, so it can be used here before its declaration; a static readonly
    /// field declared below would still be null while this initializer runs.
    /// </summary>
    public static readonly Regex Regex = new Regex(
    // '!' optional, label, '(', then path...
    // path must NOT be #, NOT a URL scheme, and allow balanced parens
    @"(?<bang>!)?\[(?<label>[^\]]*)\]\(" + // up to label
    @"(?!#)" + // not an anchor
    @"(?!(?:" + UrlSchemes + @"))" + // not a URL scheme
    @"(?<inner>(?:[^()]+|\((?<open>)|\)(?<-open>))*)" +
    @"\)",
    RegexOptions.Compiled);

    private const string UrlSchemes = @"(?:(?:https?|ftp)://|mailto:)";

    public string Text { get; set; } = default!;
    public string Path { get; set; } = default!;
    public bool Inline { get; set; } = default!;

    public override string Display() => Text;
    public override string AsMarkdown() => $"{(Inline ? "!" : "")}[{Text}]({Path})";

    public override FileLink Init(Match match)
    {
        Text = match.Groups["label"].Value;
        Path = match.Groups["inner"].Value;
        Inline = match.Groups["bang"].Success && match.Groups["bang"].Value == "!";
        return this;
    }
}
public class FileTokenLinkHandler : LinkTokenHandler<FileLink, FileTokenLinkHandler,
    LinkTokenGenerator<FileLink>, LinkClickArguments<FileLink>, LinkPreviewArguments<FileLink>>
{
    public override Regex Regex => FileLink.Regex;
}
