/*
 * Handles word-count tokens such as [120/500]. They display only the second number and write both
 * numbers back unchanged. The handler plugs the regex into the generic link token machinery.
 */
using System.Text.RegularExpressions;

namespace Weave.Controls;

public class WordCountLink : Link
{
    public static readonly Regex Regex = new Regex(@"\[(?<words>\d+)/(?<value>\d+)\]", RegexOptions.Compiled);

    /// <summary>
    /// The first number is kept as the matched text, not parsed, so AsMarkdown reproduces it
    /// exactly, leading zeros included.
    /// </summary>
    private string _words = "0";

    public int Value { get; set; }

    public override string Display() => Value.ToString();

    public override string AsMarkdown() => $"[{_words}/{Value}]";

    public override WordCountLink Init(Match match)
    {
        _words = match.Groups["words"].Value;
        // A digit run too large for an int fails to parse and becomes 0.
        Value = int.TryParse(match.Groups["value"].Value, out var value) ? value : 0;
        return this;
    }
}

public class WordCountTokenLinkHandler : LinkTokenHandler<WordCountLink, WordCountTokenLinkHandler,
    LinkTokenGenerator<WordCountLink>, LinkClickArguments<WordCountLink>, LinkPreviewArguments<WordCountLink>>
{
    public override Regex Regex => WordCountLink.Regex;
}
