/*
 * Turns markdown holding one of each link kind into chips with LinkTokenizer and checks the link
 * type found for each chip, plus two parsed values. It also checks that detokenising writes the
 * markdown back unchanged and that offsets map back past a chip's markup.
 */
using AvaloniaEdit.Document;
using Weave.Controls;

namespace Weave.Tests.Editor;

public class LinkTokenizerTests
{
    private const string Markdown =
        "# Intro [0/2000]\n" +
        "See [notes](notes.md), ![cover](img/cover.png), [top](#intro), [site](https://example.com/a_(b)) and ![logo](https://example.com/logo.png).\n" +
        "Due [variable name=\"Due\" type=\"Date\" format=\"yyyy-MM-dd\" value=\"2025-03-01T00:00:00.0000000\"], " +
        "[formula name=\"Sum\" values=\"1,2\"] [scripture Mark,1,1,1,3,False,True,False][^1]\n" +
        "[^1]: A note.\n";

    [Fact]
    public void Every_link_kind_becomes_one_chip_and_writes_back_the_markdown_it_read()
    {
        var document = new TextDocument();
        var store = new LinkTokenStore(document);
        var tokenizer = new LinkTokenizer(document, store);

        var tokenised = tokenizer.TokeniseDocument(Markdown);

        // Asks the store at every offset of the tokenised text. The expected list has one entry
        // per link, so each link must answer at exactly one offset.
        var links = Enumerable.Range(0, tokenised.Length)
            .Select(i => store.TryGetLinkAtOffset(i, out var link) ? link : null)
            .OfType<Link>().ToList();
        Assert.Equal(
            [typeof(WordCountLink), typeof(FileLink), typeof(FileLink), typeof(AnchorLink), typeof(UrlLink), typeof(UrlLink),
             typeof(VariableLink), typeof(FormulaLink), typeof(ScriptureLink), typeof(FootnoteReferenceLink), typeof(FootnoteContentLink)],
            links.Select(l => l.GetType()));
        Assert.Equal(2000, ((WordCountLink)links[0]).Value);
        Assert.Equal("2025-03-01", links[6].Display());
        Assert.Equal(Markdown, tokenizer.DeTokeniseDocument(tokenised, l => l.AsMarkdown()));

        // The comma right after the variable chip in the tokenised text must map to the comma
        // after the closing bracket of the variable's markup.
        var afterVariable = tokenised.IndexOf(',', tokenised.IndexOf("Due", StringComparison.Ordinal));
        Assert.Equal(Markdown.IndexOf("], [formula", StringComparison.Ordinal) + 1, store.TokenOffsetToMarkdownOffset(afterVariable));
    }
}
