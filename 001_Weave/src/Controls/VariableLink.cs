/*
 * Parses, displays and writes back inline variable tokens such as [variable name="x" type="Number"
 * format="N2" value="3.5"]. The handler hands the regex to the generic link token machinery. For
 * each match, Init fills the four properties. Display turns them into text through FormatValue,
 * and AsMarkdown writes them back as a token that the same regex reads again.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Weave.Controls;

public class VariableLink : Link
{
    /// <summary>
    /// The attributes must come in the fixed order name, type, format, value, and only name is
    /// required. Values cannot contain a double quote because each value stops at the next one.
    /// </summary>
    public static readonly Regex Regex = new Regex(
        @"\[variable\s+name=""(?<name>[^""]*)""(?:\s+type=""(?<type>[^""]*)"")?(?:\s+format=""(?<format>[^""]*)"")?(?:\s+value=""(?<value>[^""]*)"")?\s*\]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public string Name { get; set; } = "";
    public VariableType Type { get; set; }
    public string Format { get; set; } = "";
    public string Value { get; set; } = "";

    public override string Display() => FormatValue(Name, Type, Format, Value);

    /// <summary>
    /// An empty value shows the name in parentheses, e.g. "(total)". Numbers and dates are
    /// reformatted with the format string when they parse, and the raw value is shown otherwise.
    /// For example, Number "1234.5" with format "N2" gives "1,234.50" under an en-US culture.
    /// </summary>
    public static string FormatValue(string name, VariableType type, string format, string value)
    {
        if (string.IsNullOrEmpty(value))
            return $"({name})";

        return type switch
        {
            VariableType.Number when decimal.TryParse(value, out var number) => number.ToString(format),
            VariableType.Date when DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out var date) => date.ToString(format),
            _ => value
        };
    }

    /// <summary>
    /// Every attribute is written in the order the regex expects, empty ones included, and the type
    /// is written as its enum name. The output therefore parses back to the same values.
    /// </summary>
    public override string AsMarkdown() => $"[variable name=\"{Name}\" type=\"{Type}\" format=\"{Format}\" value=\"{Value}\"]";

    public override VariableLink Init(Match match)
    {
        Name = match.Groups["name"].Value;
        // A missing or unrecognised type, matched ignoring case, falls back to String.
        Type = Enum.TryParse<VariableType>(match.Groups["type"].Value, true, out var type) ? type : VariableType.String;
        Format = match.Groups["format"].Value;
        Value = match.Groups["value"].Value;
        return this;
    }
}

public class VariableTokenLinkHandler : LinkTokenHandler<VariableLink, VariableTokenLinkHandler,
    LinkTokenGenerator<VariableLink>, LinkClickArguments<VariableLink>, LinkPreviewArguments<VariableLink>>
{
    public override Regex Regex => VariableLink.Regex;
}
