/*
 * Replaces markdown link syntax in an editor document with single token characters recorded in a
 * LinkTokenStore, and turns them back into text. TokeniseDocument loads the text and scans it as
 * one insertion at offset 0. TokeniseAroundChange scans a padded, line-aligned window around an
 * edit, drops matches that touch existing tokens, keeps the longest non-overlapping ones and
 * replaces them from the end backwards. DeTokeniseDocument asks a caller-supplied function for
 * each token's text. Document and store are shared and must stay in step.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using AvaloniaEdit.Document;

namespace Weave.Controls;

public sealed record TokeniseRule(Regex Regex, Func<Match, Link> Create);

public class LinkTokenizer
{
    /// <summary>
    /// Every rule runs on every scan. The overlap sort is stable, so this order only decides
    /// between candidates with the same length and offset.
    /// </summary>
    public static TokeniseRule[] Rules = [
        new TokeniseRule(FileLink.Regex, m => new FileLink().Init(m)),
        new TokeniseRule(AnchorLink.Regex, m => new AnchorLink().Init(m)),
        new TokeniseRule(UrlLink.Regex, m => new UrlLink().Init(m)),
        new TokeniseRule(VariableLink.Regex, m => new VariableLink().Init(m)),
        new TokeniseRule(WordCountLink.Regex, m => new WordCountLink().Init(m)),
        new TokeniseRule(FormulaLink.Regex, m => new FormulaLink().Init(m)),
        new TokeniseRule(ScriptureLink.Regex, m => new ScriptureLink().Init(m)),
        new TokeniseRule(FootnoteReferenceLink.Regex, m => new FootnoteReferenceLink().Init(m)),
        new TokeniseRule(FootnoteContentLink.Regex, m => new FootnoteContentLink().Init(m)),
    ];

    private readonly TextDocument _document;
    private readonly LinkTokenStore _store;

    public LinkTokenizer(TextDocument document, LinkTokenStore store)
    {
        _document = document;
        _store = store;
    }

    /// <summary>
    /// Characters added on each side of an edit before widening to whole lines. An edit at offset
    /// 1000 starts the scan on the line containing offset 744.
    /// </summary>
    public int ScanPadding { get; set; } = 256;

    public string TokeniseDocument(string markdown)
    {
        // Null input is treated as an empty document.
        markdown ??= string.Empty;

        using (_document.RunUpdate())
        {
            // The store is emptied and suspended while the text is replaced, so no token from the
            // previous content survives.
            _store.Suspend();
            _store.Clear();
            _document.Text = markdown;
            _store.Resume();
        }

        // Presenting the whole text as one insertion at offset 0 makes the padded window cover the
        // entire document.
        var initialEvent = new DocumentChangeEventArgs(0, "", markdown);
        TokeniseAroundChange(initialEvent);

        return _document.Text;
    }

    public string DeTokeniseDocument(string tokenised, Func<Link, string> action)
    {
        tokenised ??= string.Empty;

        // The text is only reset when it differs by ordinal comparison, so the normal case leaves
        // the store untouched.
        if (!string.Equals(_document.Text, tokenised, StringComparison.Ordinal))
        {
            using (_document.RunUpdate())
            {
                _store.Suspend();
                _document.Text = tokenised;
                _store.Resume();
            }
        }

        var sb = new StringBuilder(tokenised.Length);

        for (int i = 0; i < tokenised.Length; i++)
        {
            char ch = tokenised[i];

            // Characters the store does not treat as tokens are copied unchanged.
            if (!_store.IsTokenChar(ch))
            {
                sb.Append(ch);
                continue;
            }

            // Offsets into tokenised match the document after the sync above, so the store lookup
            // lines up. A token character with no link at that offset is kept as is.
            if (_store.TryGetLinkAtOffset(i, out Link? link) && link != null)
                sb.Append(action(link));
            else
                sb.Append(ch);
        }

        return sb.ToString();
    }

    protected virtual void TokeniseAroundChange(DocumentChangeEventArgs e)
    {
        // Work over a padded window around the edit.
        int editLength = Math.Max(e.InsertionLength, e.RemovalLength);
        int clippedStart = Math.Max(0, e.Offset - ScanPadding);
        // Example: an edit at offset 10 inserting 5 characters in a 100-character document clips
        // to 0..100.
        int clippedEnd = Math.Min(_document.TextLength, e.Offset + editLength + ScanPadding);

        // Expand to full line boundaries so user-typed syntax can be recognised
        // before/after neighbouring tokens without clipping.
        var startLine = _document.GetLineByOffset(clippedStart);
        var endLine = _document.GetLineByOffset(clippedEnd);

        int start = startLine.Offset;
        int end = endLine.EndOffset;

        // An empty window, such as an empty document, needs no scan.
        if (end <= start)
            return;

        string slice = _document.GetText(start, end - start);

        // Discover candidate matches (pure scanning, no mutation)

        bool SpanContainsAnyTokenChar(int absOffset, int length)
        {
            return SpanContainsTokenChar(_document, _store, absOffset, length);
        }

        var candidates = new List<Candidate>();

        foreach (var rule in Rules)
        {
            foreach (Match m in rule.Regex.Matches(slice))
            {
                if (!m.Success || m.Length <= 0)
                    continue;

                // Match indexes are relative to the slice and are shifted to document offsets.
                int absOffset = start + m.Index;

                // Skip candidates that intersect existing token characters.
                if (SpanContainsAnyTokenChar(absOffset, m.Length))
                    continue;

                candidates.Add(new Candidate(absOffset, m.Length, rule));
            }
        }

        if (candidates.Count == 0)
            return;

        // Applying candidates from the highest offset down keeps the offsets of earlier candidates
        // valid while later spans shrink to a token.
        var accepted = ResolveOverlaps(candidates)
        .OrderByDescending(c => c.Offset)
        .ToList();

        using (_document.RunUpdate())
        {
            foreach (var c in accepted)
            {
                if (c.Offset < 0) continue;
                if (c.Offset + c.Length > _document.TextLength) continue;

                // Bounds and token checks are repeated against the document as it stands during
                // this update.
                if (SpanContainsAnyTokenChar(c.Offset, c.Length))
                    continue;

                string segment = _document.GetText(c.Offset, c.Length);
                // Re-matching on the isolated segment must start at index 0 and span the full
                // length. Create then receives groups relative to the segment.
                var exact = c.Rule.Regex.Match(segment);

                if (!exact.Success || exact.Index != 0 || exact.Length != c.Length)
                    continue;

                var link = c.Rule.Create(exact).From(exact);

                // The matched text is removed and the token is inserted at the same offset.
                _document.Remove(c.Offset, c.Length);
                _store.InsertToken(c.Offset, link);
            }
        }
    }

    private static bool SpanContainsTokenChar(
    TextDocument doc,
    LinkTokenStore store,
    int offset,
    int length)
    {
        // The end is clipped to the document length, so a span running past the end is only
        // checked up to the end.
        int end = Math.Min(doc.TextLength, offset + length);

        for (int i = offset; i < end; i++)
        {
            if (store.IsTokenChar(doc.GetCharAt(i)))
                return true;
        }

        return false;
    }

    private sealed record Candidate(
    int Offset,
    int Length,
    TokeniseRule Rule);

    /// <summary>
    /// Greedy longest-first with the earlier offset on ties, using half-open intervals. For (0,10),
    /// (5,3) and (10,4), the first is accepted, the second overlaps and is dropped, and the third
    /// touches without overlapping and is accepted.
    /// </summary>
    private static List<Candidate> ResolveOverlaps(List<Candidate> candidates)
    {
        var ordered = candidates
            .OrderByDescending(c => c.Length)
            .ThenBy(c => c.Offset)
            .ToList();

        var accepted = new List<Candidate>();

        foreach (var c in ordered)
        {
            bool overlaps = accepted.Any(a =>
                c.Offset < a.Offset + a.Length &&
                a.Offset < c.Offset + c.Length);

            if (!overlaps)
                accepted.Add(c);
        }

        return accepted;
    }
}
