using System.Text.RegularExpressions;
using Weave.ViewModels.Buildables;

namespace Weave.Controls;


public class UrlLink : Link
{
    public static readonly Regex Regex = new Regex(
    // require URL scheme right after '('
    @"(?<bang>!)?\[(?<label>[^\]]*)\]\(" +
    @"(?<inner>(?:" + UrlSchemes + @")(?:[^()]+|\((?<open>)|\)(?<-open>))*)" +
    @"\)",
    RegexOptions.Compiled);
    private const string UrlSchemes = @"(?:(?:https?|ftp)://|mailto:)";

    public string? Label { get; set; }
    public string? Url { get; set; }

    public override string Display() => Label!;

    public override string AsMarkdown() => $"[{Label}]({Url})";

    public override UrlLink Init(Match match)
    {
        Label = match.Groups["label"].Value;
        Url = match.Groups["inner"].Value;
        return this;
    }
}
