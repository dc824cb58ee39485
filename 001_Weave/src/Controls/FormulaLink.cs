/*
 * Parses "[formula name=... values=...]" tags case-insensitively into a name and a list of values.
 * It shows the name in parentheses and writes the tag back with the values joined by commas.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Weave.Controls;

public class FormulaLink : Link
{ 
    public static readonly Regex Regex = new Regex(
        @"\[formula\s+name=""(?<name>[^""]*)""(?:\s+values=""(?<values>[^""]*)"")?\s*\]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public string Name { get; set; } = "";
    public string[] Values { get; set; } = [];

    public override string Display()
    {
        return FormatValue(Name);
    }

    /// <summary>
    /// Static, so callers can produce the same "(name)" text without an instance; "Total" becomes
    /// "(Total)".
    /// </summary>
    public static string FormatValue(string name)
    {
        return $"({name})";
    }

    /// <summary>
    /// A values attribute is always written, even when the source tag had none.
    /// </summary>
    public override string AsMarkdown() => $"[formula name=\"{Name}\" values=\"{string.Join(",",Values)}\"]";

    public override FormulaLink Init(Match match)
    {
        Name = match.Groups["name"].Value;
        // With values="1,2" this gives ["1","2"]. When the attribute is absent the group is empty
        // and Split yields [""], not an empty array.
        Values = match.Groups["values"].Value.Split(",");
        return this;
    }
}

public class FormulaTokenLinkHandler : LinkTokenHandler<FormulaLink, FormulaTokenLinkHandler,
    LinkTokenGenerator<FormulaLink>, LinkClickArguments<FormulaLink>, LinkPreviewArguments<FormulaLink>>
{
    public override Regex Regex => FormulaLink.Regex;
}
