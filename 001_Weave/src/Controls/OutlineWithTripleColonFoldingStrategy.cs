/*
 * Computes editor folds for Markdown-like text in one pass over its lines. A stack of open
 * headings closes each heading of the same or deeper level when a new heading arrives. A second
 * stack pairs each bare `:::` line with the most recent unclosed opener. UpdateFoldings hands the
 * sorted result to the folding manager.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;

namespace Weave.Controls;

/// <summary>
/// Folds each heading's section (up to the next heading of the same or a higher level)
/// and each <c>::: tag</c> ... <c>:::</c> block.
/// </summary>
public class OutlineWithTripleColonFoldingStrategy
{
    /// <summary>
    /// One to six '#' followed by whitespace; the length of group 1 is the heading level, so '##
    /// Intro' gives 2 and '#Intro' is no heading.
    /// </summary>
    private static readonly Regex HeadingRegex = new(@"^(#{1,6})\s", RegexOptions.Compiled);
    private static readonly Regex BlockOpenRegex = new(@"^\s*:::\s+\S", RegexOptions.Compiled);
    private static readonly Regex BlockCloseRegex = new(@"^\s*:::\s*$", RegexOptions.Compiled);

    public void UpdateFoldings(FoldingManager manager, TextDocument document)
    {
        // -1 as the first error offset means the text had no parse error, so the new folds replace
        // the old ones.
        manager.UpdateFoldings(CreateNewFoldings(document), -1);
    }

    public IEnumerable<NewFolding> CreateNewFoldings(TextDocument document)
    {
        var foldings = new List<NewFolding>();
        var headings = new Stack<(int Level, int Start)>();
        var blocks = new Stack<int>();

        foreach (var line in document.Lines)
        {
            var text = document.GetText(line);
            var heading = HeadingRegex.Match(text);
            if (heading.Success)
            {
                var level = heading.Groups[1].Length;
                // A new heading ends every open section with as many or more '#': after '#', '##',
                // '###', a new '##' pops '###' and the old '##' and leaves '#' open. Each section
                // ends at the end of the line above.
                while (headings.Count > 0 && headings.Peek().Level >= level)
                    Add(headings.Pop().Start, line.PreviousLine.EndOffset);
                // The fold starts at the end of the heading line, so the heading stays visible
                // when folded.
                headings.Push((level, line.EndOffset));
            }
            else if (BlockCloseRegex.IsMatch(text) && blocks.Count > 0)
                Add(blocks.Pop(), line.EndOffset);
            else if (BlockOpenRegex.IsMatch(text))
                blocks.Push(line.EndOffset);
        }

        // Headings still open at the end run to the end of the text; unclosed ':::' blocks get no
        // fold.
        while (headings.Count > 0)
            Add(headings.Pop().Start, document.TextLength);

        // Sorted by start offset, the order the manager's update expects.
        return foldings.OrderBy(f => f.StartOffset).ToList();

        void Add(int start, int end)
        {
            // Empty ranges are dropped, e.g. a heading directly followed by another of its level,
            // where start and end are both the first line's end.
            if (end > start)
                foldings.Add(new NewFolding(start, end));
        }
    }
}
