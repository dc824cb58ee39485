/*
 * Builds a regex for a fenced block that opens with a line "::: tag" and closes with a line ":::",
 * capturing the opener's trailing blanks and the body.
 */
using System.Text.RegularExpressions;
using RegexToolbox;
using static RegexToolbox.RegexBuilder;

namespace Weave;

public static class RegexDefinitions
{
    public static Regex BlockRegex(string tag)
    {
        return new RegexBuilder()
            .StartOfString()
            .Text("::: " + tag)
            .Group(rb => rb.AnyCharacterFrom(" \t", RegexQuantifier.ZeroOrMore))
            .CarriageReturn(RegexQuantifier.ZeroOrOne)
            .LineFeed()
            .Group(rb => rb.RegexText(@"[\s\S]", RegexQuantifier.ZeroOrMore.ButAsFewAsPossible))
            .StartOfString()
            .Text(":::")
            .AnyCharacterFrom(" \t", RegexQuantifier.ZeroOrMore)
            .CarriageReturn(RegexQuantifier.ZeroOrOne)
            .BuildRegex(RegexToolbox.RegexOptions.Multiline);
    }

}
