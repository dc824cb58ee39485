/*
 * Parses "[scripture ...]" tags in two layouts. One has eight comma-separated fields; the friendly
 * form is "Book chapter:verse[-verse]" with optional flags. Init picks the layout by whether the
 * friendly book group matched, and fills in missing chapters and end points from the start values.
 * Display builds a short reference. AsMarkdown always writes the comma layout, so a friendly tag
 * comes back in comma form.
 */
using DocumentFormat.OpenXml.Bibliography;
using System;
using System.Text.RegularExpressions;

namespace Weave.Controls;

public class ScriptureLink : Link
{
    /// <summary>
    /// Case-insensitive, so "TRUE" and "Scripture" match too. Comma fields may be empty, as in
    /// "[scripture John,,,,,true,false,true]".
    /// </summary>
    public static readonly Regex Regex = new Regex(
    
       @"\[scripture\s+" +
    
       // ── comma-separated alternative ─────────────────────────────
       @"(?:" +
           @"(?<book>[^,\]]*)\s*,\s*" +
           @"(?<chapterfrom>[^,]*)\s*,\s*" +
           @"(?<versefrom>[^,]*)\s*,\s*" +
           @"(?<chapterto>[^,]*)\s*,\s*" +
           @"(?<verseto>[^,]*)\s*,\s*" +
           @"(?<individuallines>true|false)\s*,\s*" +
           @"(?<showverses>true|false)\s*,\s*" +
           @"(?<showreference>true|false)\s*" +
       @"|" +
       // ── “friendly” alternative with individual groups ────────────────
           @"(?<obook>[^\s,]+)\s+" +
           @"(?<ochapterfrom>\d+):(?<oversefrom>\d+)" +
           @"(?:\s*[-–]\s*(?<overseto>\d+))?" +
           @"(?:\s*,\s*(?<oindividuallines>true|false))?" +
           @"(?:\s*,\s*(?<oshowverses>true|false))?" +
           @"(?:\s*,\s*(?<oshowreference>true|false))?" +
       @")\]",
       RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public bool ShowVerses { get; set; }
    public bool IndividualLines { get; set; }
    public bool ShowReference { get; set; }

    public override string Display()
    {
        // A blank book shows a placeholder instead of a reference.
        if (string.IsNullOrWhiteSpace(Book))
            return "(Scripture Reference)";

        string displayText = $"{Book} {ChapterFrom}:{VerseFrom}";

        // Example: John 3:16 to 4:2 shows "John 3:16-4:2", to 3:18 shows "John 3:16-18", and to
        // 3:16 shows "John 3:16".
        if (!string.IsNullOrWhiteSpace(ChapterTo) && !Equals(ChapterTo, ChapterFrom))
        {
            displayText += $"-{ChapterTo}:{VerseTo}";
        }
        else if (!string.IsNullOrWhiteSpace(VerseTo) && !Equals(VerseTo, VerseFrom))
        {
            displayText += $"-{VerseTo}";
        }

        return displayText;
    }

    /// <summary>
    /// The flags print as "True"/"False", which the case-insensitive pattern reads back.
    /// </summary>
    public override string AsMarkdown() => $"[scripture {Book},{ChapterFrom},{VerseFrom},{ChapterTo},{VerseTo},{IndividualLines},{ShowVerses},{ShowReference}]";

    public override ScriptureLink Init(Match match)
    {
        if (match.Groups["obook"].Success)
        {
            // "Mark 1:1"
            Book = match.Groups["obook"].Value;
            ChapterFrom = string.IsNullOrWhiteSpace(match.Groups["ochapterfrom"].Value) ? "1" : match.Groups["ochapterfrom"].Value;
            VerseFrom = match.Groups["oversefrom"].Value;
            // The friendly form has no end chapter, so the range stays within one chapter.
            ChapterTo = ChapterFrom;                                   // ← single-chapter parity
    // Without "-verse" the end equals the start, which Display shows as a single verse.
    VerseTo = string.IsNullOrWhiteSpace(match.Groups["overseto"].Value) ? VerseFrom : match.Groups["overseto"].Value;
            // An absent flag leaves an empty group, which compares unequal to "true" and gives
            // false.
            IndividualLines = match.Groups["oindividuallines"].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
            ShowVerses = match.Groups["oshowverses"].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
            ShowReference = match.Groups["oshowreference"].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        else
        {
            // comma / true-false layout
            Book = match.Groups["book"].Value;
            // An empty start chapter becomes "1", and empty end fields copy the start.
            // "John,3,16,,,false,false,false" gives John 3:16 to 3:16.
            ChapterFrom = string.IsNullOrWhiteSpace(match.Groups["chapterfrom"].Value) ? "1" : match.Groups["chapterfrom"].Value;
            VerseFrom = match.Groups["versefrom"].Value;
            ChapterTo = string.IsNullOrWhiteSpace(match.Groups["chapterto"].Value) ? ChapterFrom : match.Groups["chapterto"].Value;
            VerseTo = string.IsNullOrWhiteSpace(match.Groups["verseto"].Value) ? VerseFrom : match.Groups["verseto"].Value;
            IndividualLines = match.Groups["individuallines"].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
            ShowVerses = match.Groups["showverses"].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
            ShowReference = match.Groups["showreference"].Value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        return this;
    }

    /// <summary>
    /// All reference parts stay as strings, with no numeric parsing.
    /// </summary>
    public string Book { get; set; } = "";
    public string ChapterFrom { get; set; } = "";
    public string VerseFrom { get; set; } = "";
    public string ChapterTo { get; set; } = "";
    public string VerseTo { get; set; } = "";

}

public class ScriptureTokenLinkHandler : LinkTokenHandler<ScriptureLink, ScriptureTokenLinkHandler,
    LinkTokenGenerator<ScriptureLink>, LinkClickArguments<ScriptureLink>, LinkPreviewArguments<ScriptureLink>>
{
    public override Regex Regex => ScriptureLink.Regex;
}
