using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DiffPlex;
using DiffPlex.Model;

namespace Weave.Utils
{
    /// <summary>
    /// A single, contiguous run of changed words. Offsets are UTF-16 code-unit positions in the
    /// text that was diffed (i.e. .NET <see cref="string"/> indices), half-open <c>[CharStart, CharEnd)</c>.
    /// </summary>
    /// <param name="CharStart">Start offset of the changed span (inclusive).</param>
    /// <param name="CharEnd">End offset of the changed span (exclusive).</param>
    /// <param name="OriginalText">The original (unchanged) text spanning <c>[CharStart, CharEnd)</c>; empty if insertion-only.</param>
    /// <param name="SuggestedText">The suggested replacement for the span; empty if deletion-only.</param>
    /// <param name="ContextBefore">A bounded amount of text immediately preceding the span (for display).</param>
    /// <param name="ContextAfter">A bounded amount of text immediately following the span (for display).</param>
    public sealed record WordDiffChange(int CharStart, int CharEnd, string OriginalText, string SuggestedText, string ContextBefore, string ContextAfter)
    {
        public string Reason { get; init; }
    }

    /// <summary>
    /// Pure, UI-free word-level diff utilities. Operates on plain strings so it can be reused
    /// by both the visual review workspace and any non-interactive flow.
    /// </summary>
    public static class WordDiffUtils
    {
        /// <summary>Default number of extra pieces (around a change) to keep for context.</summary>
        private const int ContextPieces = 12;

        /// <summary>
        /// Computes the list of changed spans between <paramref name="original"/> and
        /// <paramref name="revised"/>, preserving document order.
        /// </summary>
        /// <param name="original">Original text.</param>
        /// <param name="revised">Revised (suggested) text.</param>
        /// <param name="groupWithinWords">
        /// Coalescing distance: neighbouring diff blocks separated by at most twice this many pieces
        /// are merged into one change. Negative values are treated as <c>0</c>.
        /// </param>
        public static IReadOnlyList<WordDiffChange> ComputeChanges(string original, string revised, int groupWithinWords = 2)
        {
            original ??= string.Empty;
            revised ??= string.Empty;
            if (groupWithinWords < 0)
            {
                groupWithinWords = 0;
            }

            // The character offsets below assume the left pieces concatenate back to the original
            // text exactly. Only these four separators split words, so punctuation stays inside a
            // piece.
            DiffResult diff = Differ.Instance.CreateWordDiffs(original, revised, false, DefaultSeparators);
            string[] leftPieces = diff.PiecesOld;
            string[] rightPieces = diff.PiecesNew;
            IList<DiffBlock> blocks = diff.DiffBlocks;

            if (blocks.Count == 0)
            {
                return Array.Empty<WordDiffChange>();
            }

            // prefix[i] = total UTF-16 chars in leftPieces[0..i).
            int[] leftPrefix = new int[leftPieces.Length + 1];
            for (int i = 0; i < leftPieces.Length; i++)
            {
                // A null piece counts as zero characters, so offsets stay monotonic.
                leftPrefix[i + 1] = leftPrefix[i] + (leftPieces[i]?.Length ?? 0);
            }

            var changes = new List<WordDiffChange>();
            int blockIndex = 0;
            while (blockIndex < blocks.Count)
            {
                // Coalesce this run with any following run that's within the grouping distance.
                int runEnd = blockIndex;
                while (runEnd + 1 < blocks.Count)
                {
                    DiffBlock cur = blocks[runEnd];
                    DiffBlock next = blocks[runEnd + 1];
                    int curEnd = cur.DeleteStartA + cur.DeleteCountA;
                    // The gap is measured only in left-side pieces. With the default of 2, a block
                    // ending at piece 5 merges with one starting at piece 9 (gap 4 <= 4). A gap of
                    // 5 starts a new change.
                    if (next.DeleteStartA - curEnd <= (groupWithinWords * 2))
                    {
                        runEnd++;
                        continue;
                    }
                    break;
                }

                DiffBlock first = blocks[blockIndex];
                DiffBlock last = blocks[runEnd];
                int spanLeftStart = first.DeleteStartA;
                // A merged span includes the unchanged pieces between its blocks. Both texts
                // therefore carry that shared filler, each taken from its own side.
                int spanLeftEnd = last.DeleteStartA + last.DeleteCountA;
                int spanRightStart = first.InsertStartB;
                int spanRightEnd = last.InsertStartB + last.InsertCountB;

                string origText = Concat(leftPieces, spanLeftStart, spanLeftEnd);
                string suggText = Concat(rightPieces, spanRightStart, spanRightEnd);

                // For an insertion-only span, DeleteCountA is 0, so charStart equals charEnd and
                // origText is empty.
                int charStart = leftPrefix[spanLeftStart];
                int charEnd = leftPrefix[spanLeftEnd];

                // Up to 12 pieces of context are taken on each side, clipped at the text edges.
                // Context is always taken from the original, never the revised text.
                string contextBefore = Concat(leftPieces, Math.Max(0, spanLeftStart - ContextPieces), spanLeftStart);
                string contextAfter = Concat(leftPieces, spanLeftEnd, Math.Min(leftPieces.Length, spanLeftEnd + ContextPieces));

                changes.Add(new WordDiffChange(charStart, charEnd, origText, suggText, contextBefore, contextAfter));
                // Skip every block already folded into this run.
                blockIndex = runEnd + 1;
            }

            return changes;
        }

        /// <summary>
        /// Assigns <see cref="WordDiffChange.Reason"/> by matching each change to a (linked-term
        /// term, reason) by the normalized substring-overlap rule: a change's OriginalText contains
        /// the term text or vice versa (case-insensitive, whitespace-normalized). Unmatched changes
        /// keep a null reason.
        /// </summary>
        /// <param name="changes">The diff changes to annotate.</param>
        /// <param name="reasons">
        /// Linked-term <c>(term text, reason)</c> pairs to match against. Only entries carrying a
        /// non-empty reason are considered for matching; each such pair is consumed at most once so
        /// a later change with a different reason for the same term isn't shadowed, while duplicate
        /// reasons for the same term are harmless.
        /// </param>
        /// <returns>New change records (input records are not mutated) in the original order.</returns>
        public static IReadOnlyList<WordDiffChange> AssignReasons(IReadOnlyList<WordDiffChange> changes, IReadOnlyList<(string TermText, string Reason)> reasons)
        {
            // This returns the caller's own list, not a copy.
            if (changes.Count == 0 || reasons.Count == 0)
            {
                return changes;
            }

            // Pre-normalize the reason entries once (and drop unusable ones).
            var entries = new List<(string Term, string Reason)>(reasons.Count);
            foreach ((string TermText, string Reason) r in reasons)
            {
                string term = Normalize(r.TermText);
                // An entry is dropped when its term normalizes to empty or its reason is blank.
                if (term.Length == 0 || string.IsNullOrWhiteSpace(r.Reason))
                {
                    continue;
                }
                entries.Add((term, r.Reason));
            }

            var consumed = new bool[entries.Count];
            var result = new List<WordDiffChange>(changes.Count);

            foreach (WordDiffChange change in changes)
            {
                string subjectNorm = Normalize(change.OriginalText);
                string matchedReason = null;

                for (int i = 0; i < entries.Count; i++)
                {
                    if (consumed[i])
                    {
                        continue;
                    }
                    string term = entries[i].Term;
                    // Insertion-only changes have an empty OriginalText and never receive a
                    // reason.
                    if (subjectNorm.Length == 0 || term.Length == 0)
                    {
                        continue;
                    }
                    // The first unconsumed entry in list order wins. The containment test runs
                    // both ways, so "the cat" matches term "cat", and "cat" matches term "black
                    // cat".
                    if (subjectNorm.Equals(term, StringComparison.Ordinal)
                        || subjectNorm.Contains(term, StringComparison.Ordinal)
                        || term.Contains(subjectNorm, StringComparison.Ordinal))
                    {
                        matchedReason = entries[i].Reason;
                        // Each entry annotates at most one change. Later changes fall through to
                        // the next matching entry.
                        consumed[i] = true;
                        break;
                    }
                }

                // `with` copies the record, so the input change is left unchanged.
                result.Add(matchedReason is null ? change : change with { Reason = matchedReason });
            }

            return result;
        }

        /// <summary>
        /// Lower-cases and collapses any run of whitespace to a single space, trimming the ends,
        /// so reason matching ignores case and spacing differences.
        /// </summary>
        private static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(s.Length);
            bool lastWasSpace = false;
            foreach (char c in s)
            {
                if (char.IsWhiteSpace(c))
                {
                    // Leading whitespace is dropped because nothing has been appended yet. Any run
                    // of whitespace collapses to one space. For example, "  Foo\tBar " becomes
                    // "foo bar".
                    if (!lastWasSpace && sb.Length > 0)
                    {
                        sb.Append(' ');
                        lastWasSpace = true;
                    }
                    continue;
                }
                sb.Append(char.ToLowerInvariant(c));
                lastWasSpace = false;
            }
            // Remove the one trailing space left by a final whitespace run.
            if (sb.Length > 0 && sb[^1] == ' ')
            {
                sb.Length--;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Assembles the resulting text by walking the original and applying (or skipping) each
        /// change. A change replaced with <c>null</c> leaves the original text untouched.
        /// </summary>
        /// <param name="original">Original text the changes were computed over.</param>
        /// <param name="changes">Changes ordered by document position (as returned by <see cref="ComputeChanges"/>).</param>
        /// <param name="acceptedReplacements">
        /// One entry per change: the replacement text to insert for an accepted change; <c>null</c>
        /// to reject (keep the original span).
        /// </param>
        /// <returns>The edited text.</returns>
        /// <exception cref="ArgumentException"><paramref name="changes"/> and <paramref name="acceptedReplacements"/> have different lengths.</exception>
        public static string ApplyAccepted(string original, IReadOnlyList<WordDiffChange> changes, IReadOnlyList<string> acceptedReplacements)
        {
            if (changes.Count != acceptedReplacements.Count)
            {
                throw new ArgumentException("changes and acceptedReplacements must have the same length.");
            }

            var sb = new StringBuilder(original.Length);
            int cursor = 0;

            for (int i = 0; i < changes.Count; i++)
            {
                WordDiffChange change = changes[i];
                // Spans must be ascending and non-overlapping. Touching spans are allowed, because
                // CharStart may equal cursor. Offsets index into the same text that was diffed.
                if (change.CharStart < cursor)
                {
                    throw new InvalidOperationException("Change spans must be in document order and non-overlapping.");
                }

                if (change.CharStart > cursor)
                {
                    sb.Append(original, cursor, change.CharStart - cursor);
                }

                string replacement = acceptedReplacements[i];
                if (replacement is not null)
                {
                    // An empty string deletes the span; only null keeps the original.
                    sb.Append(replacement);
                }
                else
                {
                    // On rejection, the original span is copied back verbatim.
                    sb.Append(original, change.CharStart, change.CharEnd - change.CharStart);
                }

                cursor = change.CharEnd;
            }

            if (cursor < original.Length)
            {
                // Copy the untouched text that follows the last change.
                sb.Append(original, cursor, original.Length - cursor);
            }

            return sb.ToString();
        }

        private static string Concat(string[] pieces, int startInclusive, int endExclusive)
        {
            // An empty or reversed range yields an empty string rather than throwing.
            if (endExclusive <= startInclusive)
            {
                return string.Empty;
            }
            var sb = new StringBuilder();
            for (int i = startInclusive; i < endExclusive; i++)
            {
                sb.Append(pieces[i]);
            }
            return sb.ToString();
        }

        private static readonly char[] DefaultSeparators = new char[] { ' ', '\t', '\n', '\r' };
    }
}
