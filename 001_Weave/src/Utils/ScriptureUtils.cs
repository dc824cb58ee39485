/*
 * Looks up scripture references in text and swaps each one for its verse text, read from XML
 * translation files. Each translation file is loaded once with XDocument and kept in a static
 * cache keyed by its path, and GetTranslation and ReplaceScripture share that cache.
 * ReplaceScripture finds references with ScriptureLink.Regex and turns each match into a
 * ScriptureLink. It then calls GetText, which uses GetVerses and FindBook to collect VERS elements
 * under BIBLEBOOK and CHAPTER and formats them into lines. BookNameMap sends alternate book names
 * to one canonical name, ignoring case, and GetAbbreviations reverses it into one short form per
 * book.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Weave.Controls;

namespace Weave.Utils;

public static class ScriptureUtils {
    /// <summary>
    /// Returns one entry per canonical book, whose value is the shortest map key that resolves to
    /// that book. For example, "Psalm" gets "Ps" because "Psalms", "Psalm", "Ps" and "Psa" all map
    /// to it. When two keys tie on length, such as "Ge" and "Gn", the one the dictionary enumerates
    /// first is kept.
    /// </summary>
    public static Dictionary<string, string> GetAbbreviations() {
        Dictionary<string, string> abrev = new();

        // Distinct leaves each canonical name once, so books with many aliases are not visited
        // more than once.
        string[] books = BookNameMap.Values.Distinct().ToArray();
        for (int i = 0; i < books.Length; i++) {
            string book = books[i];
            // First() cannot throw here, because book was taken from the map's own values and so
            // at least one entry matches.
            var shortest = BookNameMap
                .Where(x => x.Value.Equals(book))
                .OrderBy(x => x.Key.Length)
                .First();

            abrev[book] = shortest.Key;
        }

        return abrev;
    }
    /// <summary>
    /// Cache of parsed translations keyed by the path string exactly as passed in, so two spellings
    /// of the same file are loaded and stored separately.
    /// </summary>
    private static Dictionary<string, XDocument> translations = new();
    /// <summary>
    /// The comparer makes lookups ignore case, so "gen", "GEN" and "Gen" all resolve to "Genesis".
    /// Each canonical name also maps to itself, which lets FindBook resolve full names through the
    /// same lookup.
    /// </summary>
    private static readonly Dictionary<string, string> BookNameMap = new(StringComparer.OrdinalIgnoreCase) {
        ["Genesis"] = "Genesis", ["Gen"] = "Genesis", ["Ge"] = "Genesis", ["Gn"] = "Genesis",
        ["Exodus"] = "Exodus", ["Ex"] = "Exodus", ["Exo"] = "Exodus",
        ["Leviticus"] = "Leviticus", ["Lev"] = "Leviticus", ["Le"] = "Leviticus", ["Lv"] = "Leviticus",
        ["Numbers"] = "Numbers", ["Num"] = "Numbers", ["Nu"] = "Numbers", ["Nm"] = "Numbers",
        ["Deuteronomy"] = "Deuteronomy", ["Deut"] = "Deuteronomy", ["Dt"] = "Deuteronomy",
        ["Joshua"] = "Joshua", ["Josh"] = "Joshua", ["Jos"] = "Joshua",
        ["Judges"] = "Judges", ["Judg"] = "Judges", ["Jdg"] = "Judges", ["Jgs"] = "Judges",
        ["Ruth"] = "Ruth", ["Ru"] = "Ruth",
        ["1 Samuel"] = "1 Samuel", ["1 Sam"] = "1 Samuel", ["1Sa"] = "1 Samuel", ["I Samuel"] = "1 Samuel",
        ["2 Samuel"] = "2 Samuel", ["2 Sam"] = "2 Samuel", ["2Sa"] = "2 Samuel", ["II Samuel"] = "2 Samuel",
        ["1 Kings"] = "1 Kings", ["1 Kgs"] = "1 Kings", ["1Ki"] = "1 Kings", ["I Kings"] = "1 Kings",
        ["2 Kings"] = "2 Kings", ["2 Kgs"] = "2 Kings", ["2Ki"] = "2 Kings", ["II Kings"] = "2 Kings",
        ["1 Chronicles"] = "1 Chronicles", ["1 Chr"] = "1 Chronicles", ["1Ch"] = "1 Chronicles",
        ["2 Chronicles"] = "2 Chronicles", ["2 Chr"] = "2 Chronicles", ["2Ch"] = "2 Chronicles",
        ["Ezra"] = "Ezra", ["Ezr"] = "Ezra",
        ["Nehemiah"] = "Nehemiah", ["Neh"] = "Nehemiah", ["Ne"] = "Nehemiah",
        ["Esther"] = "Esther", ["Est"] = "Esther", ["Es"] = "Esther",
        ["Job"] = "Job", ["Jb"] = "Job",
        ["Psalms"] = "Psalm", ["Psalm"] = "Psalm", ["Ps"] = "Psalm", ["Psa"] = "Psalm",
        ["Proverbs"] = "Proverbs", ["Prov"] = "Proverbs", ["Pr"] = "Proverbs", ["Prv"] = "Proverbs",
        ["Ecclesiastes"] = "Ecclesiastes", ["Eccl"] = "Ecclesiastes", ["Ecc"] = "Ecclesiastes", ["Qoheleth"] = "Ecclesiastes",
        ["Song of Solomon"] = "Song of Solomon", ["Song"] = "Song of Solomon", ["So"] = "Song of Solomon", ["Canticles"] = "Song of Solomon", ["Sg"] = "Song of Solomon",
        ["Isaiah"] = "Isaiah", ["Isa"] = "Isaiah", ["Is"] = "Isaiah",
        ["Jeremiah"] = "Jeremiah", ["Jer"] = "Jeremiah", ["Je"] = "Jeremiah",
        ["Lamentations"] = "Lamentations", ["Lam"] = "Lamentations", ["La"] = "Lamentations",
        ["Ezekiel"] = "Ezekiel", ["Ezek"] = "Ezekiel", ["Eze"] = "Ezekiel", ["Ez"] = "Ezekiel",
        ["Daniel"] = "Daniel", ["Dan"] = "Daniel", ["Da"] = "Daniel", ["Dn"] = "Daniel",
        ["Hosea"] = "Hosea", ["Hos"] = "Hosea", ["Ho"] = "Hosea",
        ["Joel"] = "Joel", ["Jl"] = "Joel",
        ["Amos"] = "Amos", ["Am"] = "Amos",
        ["Obadiah"] = "Obadiah", ["Obad"] = "Obadiah", ["Ob"] = "Obadiah",
        ["Jonah"] = "Jonah", ["Jon"] = "Jonah", ["Jnh"] = "Jonah",
        ["Micah"] = "Micah", ["Mic"] = "Micah", ["Mi"] = "Micah",
        ["Nahum"] = "Nahum", ["Nah"] = "Nahum", ["Na"] = "Nahum",
        ["Habakkuk"] = "Habakkuk", ["Hab"] = "Habakkuk", ["Hb"] = "Habakkuk",
        ["Zephaniah"] = "Zephaniah", ["Zeph"] = "Zephaniah", ["Zep"] = "Zephaniah",
        ["Haggai"] = "Haggai", ["Hag"] = "Haggai", ["Hg"] = "Haggai",
        ["Zechariah"] = "Zechariah", ["Zech"] = "Zechariah", ["Zec"] = "Zechariah",
        ["Malachi"] = "Malachi", ["Mal"] = "Malachi", ["Ml"] = "Malachi",
        ["Matthew"] = "Matthew", ["Matt"] = "Matthew", ["Mt"] = "Matthew",
        ["Mark"] = "Mark", ["Mrk"] = "Mark", ["Mk"] = "Mark", ["Mr"] = "Mark",
        ["Luke"] = "Luke", ["Lk"] = "Luke",
        ["John"] = "John", ["Jn"] = "John", ["Jhn"] = "John",
        ["Acts"] = "Acts", ["Ac"] = "Acts",
        ["Romans"] = "Romans", ["Rom"] = "Romans", ["Ro"] = "Romans",
        ["1 Corinthians"] = "1 Corinthians", ["1 Cor"] = "1 Corinthians", ["1Co"] = "1 Corinthians",
        ["2 Corinthians"] = "2 Corinthians", ["2 Cor"] = "2 Corinthians", ["2Co"] = "2 Corinthians",
        ["Galatians"] = "Galatians", ["Gal"] = "Galatians", ["Ga"] = "Galatians",
        ["Ephesians"] = "Ephesians", ["Eph"] = "Ephesians", ["Ep"] = "Ephesians",
        ["Philippians"] = "Philippians", ["Phil"] = "Philippians", ["Php"] = "Philippians",
        ["Colossians"] = "Colossians", ["Col"] = "Colossians", ["Co"] = "Colossians",
        ["1 Thessalonians"] = "1 Thessalonians", ["1 Thess"] = "1 Thessalonians", ["1Th"] = "1 Thessalonians",
        ["2 Thessalonians"] = "2 Thessalonians", ["2 Thess"] = "2 Thessalonians", ["2Th"] = "2 Thessalonians",
        ["1 Timothy"] = "1 Timothy", ["1 Tim"] = "1 Timothy", ["1Ti"] = "1 Timothy",
        ["2 Timothy"] = "2 Timothy", ["2 Tim"] = "2 Timothy", ["2Ti"] = "2 Timothy",
        ["Titus"] = "Titus", ["Tit"] = "Titus", ["Ti"] = "Titus",
        ["Philemon"] = "Philemon", ["Philem"] = "Philemon", ["Phm"] = "Philemon",
        ["Hebrews"] = "Hebrews", ["Heb"] = "Hebrews",
        ["James"] = "James", ["Jas"] = "James", ["Jam"] = "James",
        ["1 Peter"] = "1 Peter", ["1 Pet"] = "1 Peter", ["1Pe"] = "1 Peter",
        ["2 Peter"] = "2 Peter", ["2 Pet"] = "2 Peter", ["2Pe"] = "2 Peter",
        ["1 John"] = "1 John", ["1 Jn"] = "1 John", ["1Jo"] = "1 John",
        ["2 John"] = "2 John", ["2 Jn"] = "2 John", ["2Jo"] = "2 John",
        ["3 John"] = "3 John", ["3 Jn"] = "3 John", ["3Jo"] = "3 John",
        ["Jude"] = "Jude", ["Jud"] = "Jude",
        ["Revelation"] = "Revelation", ["Rev"] = "Revelation", ["Re"] = "Revelation", ["Apocalypse"] = "Revelation",
    };

    /// <summary>
    /// Returns null for a blank path or a file that does not exist. Otherwise it parses the file on
    /// the first call and hands back the same cached XDocument on later calls.
    /// </summary>
    public static XDocument GetTranslation(string translation) {
        if (string.IsNullOrWhiteSpace(translation) || !File.Exists(translation)) return null;
        if (!translations.ContainsKey(translation)) {
            translations[translation] = XDocument.Load(translation);
        }
        return translations[translation];
    }
    
    /// <summary>
    /// Returns input unchanged when it is blank or the translation file is missing. Any exception
    /// during loading or replacement is logged and the original input is returned, so no part of
    /// the replacement is applied in that case.
    /// </summary>
    public static string ReplaceScripture(string input, string translation, bool styled) {
        if (string.IsNullOrWhiteSpace(input) || !File.Exists(translation)) return input;
        
        try {
            if (!translations.ContainsKey(translation)) {
                translations[translation] = XDocument.Load(translation);
            }

            var doc = translations[translation];
            return ScriptureLink.Regex.Replace(input, m => {
                // The version label is the file name without its extension, upper-cased; "kjv.xml"
                // becomes "KJV". It appears in the reference line that GetText appends.
                string key = Path.GetFileNameWithoutExtension(translation).ToUpper();
                string text = GetText(doc, key, new ScriptureLink().Init(m));
                // Unstyled output is the bare text. Styled output puts the text on its own line
                // between a "::: scripture" line and a closing ":::" line.
                if(!styled) return text;
                return ":::" + " scripture\n" +
                       $"{text}\n" + 
                       ":::\n";
            });
        } catch (Exception e) {
            Logger.Send(e);
            return input;
        }
    }

    /// <summary>
    /// Validation failures from GetVerses come back as the message string itself, and exceptions
    /// become an "Error: ..." string. Either way the problem text ends up inline where the
    /// reference stood, and nothing is thrown.
    /// </summary>
    public static string GetText(XDocument translation, string version, ScriptureLink link) {
        try {
            var results = GetVerses(translation, link, out var verses);
            if (!results.success) return results.message;
            
            var list = verses
                .Select<XElement, string?>(v => {
                    // A missing vnumber attribute casts to null, which concatenates as an empty
                    // string before the verse text.
                    var vnum = (string)v.Attribute("vnumber");
                    var text = (v.Value ?? "").Trim();
                    return link.ShowVerses ? vnum + " " + text : text;
                })
                .ToList();
            // Unless each verse should sit on its own line, all verses are merged into one
            // space-separated entry. With ShowVerses on, verses 1 and 2 give "1 text1 2 text2".
            if(!link.IndividualLines)
                list = [string.Join(" ", list)];

            // The reference goes after a line holding a single space. It is link.Display()
            // followed by the version label in parentheses.
            if (link.ShowReference) {
                list.Add(" ");
                list.Add(link.Display() + $" ({version})");
            }

            // If no verses matched, the merged entry is an empty string, so the result is empty or
            // shows only the reference lines.
            return string.Join(Environment.NewLine, list);
        } catch(Exception e) {
            return $"Error: {link.Display()} returns {e.Message}";
        }
    }
    
    /// <summary>
    /// First matches bname against the given name exactly, ignoring case. If that fails, it tries
    /// the canonical name from BookNameMap. A name not in the map gives a null canonical name,
    /// which never matches, so the method returns null.
    /// </summary>
    public static XElement FindBook(XDocument document, string name) {
        return document.Descendants("BIBLEBOOK")
            .FirstOrDefault(b => b.Attribute("bname")?.Value.Equals(name, StringComparison.OrdinalIgnoreCase) == true)
            ?? document.Descendants("BIBLEBOOK")
            .FirstOrDefault(b => b.Attribute("bname")?.Value.Equals(BookNameMap.GetValueOrDefault(name), StringComparison.OrdinalIgnoreCase) == true);
    }

    public static (bool success, string message) GetVerses(XDocument document, ScriptureLink link, out List<XElement> verses) {
        // verses stays null on every failure return and is only a list once validation and the
        // book lookup succeed.
        verses = null;
        if (string.IsNullOrWhiteSpace(link.Book)) return (false, "Book must not be null or empty.");

        if (!int.TryParse(link.ChapterFrom, out var chapterStart)) return (false, "ChapterFrom must be an integer.");
        if (!int.TryParse(link.VerseFrom, out var verseStart)) return (false, "VerseFrom must be an integer.");

        int chapterEnd;
        // A blank ChapterTo means the range stays inside ChapterFrom.
        if (string.IsNullOrWhiteSpace(link.ChapterTo)) chapterEnd = chapterStart;
        else if (!int.TryParse(link.ChapterTo, out chapterEnd)) return (false, "ChapterTo must be an integer if provided.");

        int verseEnd;
        // Within one chapter a blank VerseTo means a single verse. Across chapters VerseTo is
        // required, because the final chapter needs an upper bound.
        if (chapterStart == chapterEnd) {
            if (string.IsNullOrWhiteSpace(link.VerseTo)) verseEnd = verseStart;
            else if (!int.TryParse(link.VerseTo, out verseEnd)) return (false, "verseTo must be integer when provided.");
        }
        else {
            if (string.IsNullOrWhiteSpace(link.VerseTo) || !int.TryParse(link.VerseTo, out verseEnd))
                return (false, "verseTo must be provided and be an integer when spanning chapters.");
        }

        var book = FindBook(document, link.Book);
        // Book lookup runs only after all numbers have parsed, so bad numbers are reported before
        // a missing book.
        if (book == null) return (false, $"Book '{link.Book}' not found in document.");

        verses = new List<XElement>();
        // For John 3:16 to 4:2, chapter 3 takes verses 16 and up (end set to int.MaxValue) and
        // chapter 4 takes verses 1 to 2. If the end comes before the start, the loops select
        // nothing and the method still succeeds with an empty list.
        for (var chapterNo = chapterStart; chapterNo <= chapterEnd; chapterNo++) {
            var chapter = book.Elements("CHAPTER")
                .FirstOrDefault(c => c.Attribute("cnumber")?.Value.Equals(chapterNo.ToString(), StringComparison.OrdinalIgnoreCase) == true);
            if (chapter == null) continue;

            var startIndex = chapterNo == chapterStart ? verseStart : 1;
            var endIndex = chapterNo == chapterEnd ? verseEnd : int.MaxValue;

            foreach (var ver in chapter.Elements("VERS")) {
                // Verses whose vnumber does not parse as an integer are skipped. Matches are added
                // in document order, not sorted by number.
                if (int.TryParse(ver.Attribute("vnumber")?.Value, out var vnum) && vnum >= startIndex && vnum <= endIndex) {
                    verses.Add(ver);
                }
            }
        }

        // Success is reported even when no verse fell inside the range.
        return (true, "OK");
    }
}
