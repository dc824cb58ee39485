// Stand-in for RegexToolbox's RegexBuilder (the package is not served): a fluent builder that appends
// pattern pieces to a string and compiles them into a System.Text.RegularExpressions.Regex.
using System.Text;

namespace RegexToolbox;

[Flags]
public enum RegexOptions
{
    None = 0,
    Multiline = 1,
}

public sealed class RegexQuantifier
{
    private readonly string _pattern;

    private RegexQuantifier(string pattern) => _pattern = pattern;

    public static RegexQuantifier ZeroOrMore => new("*");
    public static RegexQuantifier ZeroOrOne => new("?");

    public RegexQuantifier ButAsFewAsPossible => new(_pattern + "?");

    public override string ToString() => _pattern;
}

public class RegexBuilder
{
    private readonly StringBuilder _pattern = new();

    public RegexBuilder StartOfString() => Append("^");

    public RegexBuilder Text(string text) => Append(System.Text.RegularExpressions.Regex.Escape(text));

    public RegexBuilder RegexText(string text, RegexQuantifier quantifier) => Append(text, quantifier);

    public RegexBuilder AnyCharacterFrom(string characters, RegexQuantifier quantifier)
    {
        var escaped = new StringBuilder();
        foreach (var c in characters)
            escaped.Append(c switch { '\t' => @"\t", '\\' or ']' or '[' or '^' or '-' => "\\" + c, _ => c.ToString() });
        return Append($"[{escaped}]", quantifier);
    }

    public RegexBuilder CarriageReturn(RegexQuantifier quantifier) => Append(@"\r", quantifier);

    public RegexBuilder LineFeed() => Append(@"\n");

    public RegexBuilder Group(Func<RegexBuilder, RegexBuilder> group) => Append($"({group(new RegexBuilder())._pattern})");

    public System.Text.RegularExpressions.Regex BuildRegex(RegexOptions options) =>
        new(_pattern.ToString(), options.HasFlag(RegexOptions.Multiline)
            ? System.Text.RegularExpressions.RegexOptions.Multiline
            : System.Text.RegularExpressions.RegexOptions.None);

    private RegexBuilder Append(string piece, RegexQuantifier? quantifier = null)
    {
        _pattern.Append(piece).Append(quantifier);
        return this;
    }
}
