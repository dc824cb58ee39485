/*
 * Represents each link in an AvaloniaEdit document as one private-use character (U+E000 to U+F8FF)
 * and maps that character to a Link and a TextAnchor marking where it sits. InsertToken allocates
 * a character, writes it into the document and records it in both dictionaries. TryGetLinkAtOffset
 * reads the character at an offset and returns its link after checking that the anchor still
 * points at that same character. Entries whose anchor is deleted, out of range or no longer over
 * their character are dropped, either on lookup or through OnChanged on each document change, and
 * their characters go on a free stack for reuse. The two offset conversions translate between
 * document positions, where a link takes one character, and Markdown positions, where it takes the
 * length of Link.ToMarkdown().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AvaloniaEdit.Document;
using Weave.Controls;

public sealed class LinkTokenStore : IDisposable
{
    /// <summary>
    /// Maps a token character to its anchor and link, and _byAnchor is the reverse index. Pairs are
    /// added to and removed from both dictionaries together.
    /// </summary>
    private readonly Dictionary<char, Entry>        _byToken  = new();
    private readonly Dictionary<TextAnchor, char>   _byAnchor = new();
    /// <summary>
    /// Holds characters released by RemoveEntry or Clear, which AllocateTokenId tries before fresh
    /// ones.
    /// </summary>
    private readonly Stack<char>                    _free     = new();
    /// <summary>
    /// Stores the next never-used candidate as an int, so stepping past MaxTokenChar ends the scan
    /// in AllocateTokenId.
    /// </summary>
    private int     _next      = MinTokenChar;   // first char in PUA-A
    public const char MinTokenChar = '\uE000';
    public const char MaxTokenChar = '\uF8FF';

    private readonly TextDocument _document;
    private bool _disposed;

    public LinkTokenStore(TextDocument document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _document.Changed += OnChanged;
    }

    /// <summary>
    /// Detaches pruning on document changes until Resume reattaches it. Each Resume adds a
    /// subscription, so calls should be paired.
    /// </summary>
    public void Suspend()
    {
        _document.Changed -= OnChanged;
    }

    public void Resume()
    {
        _document.Changed += OnChanged;
    }

    // ─────────────────────────────────────────────────────────────
    //  Public API expected by BindableTextEditor
    public bool IsTokenChar(char c) => c >= MinTokenChar && c <= MaxTokenChar;

    public void Clear()
    {
        // Return all token characters to the free pool
        foreach (var tok in _byToken.Keys)
            FreeTokenId(tok);

        _byToken.Clear();
        _byAnchor.Clear();
        // Restarting the counter is possible because no entry is live after the clears above.
        _next = MinTokenChar;          // restart from PUA-A
    }

    /// <summary>
    /// Succeeds only when the character at offset is a token with an entry whose anchor is alive,
    /// inside the document and still over that same character. Any failed check after the lookup
    /// removes the entry, so the character becomes reusable.
    /// </summary>
    public bool TryGetLinkAtOffset(int offset, out Link link)
    {
        link = null!;

        // Simple range check
        if (offset < 0 || offset >= _document.TextLength)
            return false;

        // Is the character at offset even a token?
        char tok = _document.GetCharAt(offset);
        if (!IsTokenChar(tok))
            return false;

        // Lookup entry & sanity-check
        if (_byToken.TryGetValue(tok, out var entry))
        {
            // If anchor says deleted → stale → clean up & fail
            if (entry.Anchor.IsDeleted)
            {
                Console.WriteLine($"TokenStore.TryGetLinkAtOffset: [{((int)tok).ToString("X4")}] Anchor.IsDeleted = true, Removing.");
                RemoveEntry(tok, entry.Anchor);
                return false;
            }

            int pos = entry.Anchor.Offset;

            // Offset must be inside the doc
            if (pos < 0 || pos >= _document.TextLength)
            {
                Console.WriteLine($"TokenStore.TryGetLinkAtOffset: [{((int)tok).ToString("X4")}] Offset({pos}) is not valid (0..{_document.TextLength}). Removing.");
                RemoveEntry(tok, entry.Anchor);
                return false;
            }

            // The code unit at that anchor must be exactly the same token
            char actual = _document.GetCharAt(pos);
            if (actual != tok)
            {
                Console.WriteLine($"TokenStore.TryGetLinkAtOffset: [{((int)tok).ToString("X4")}] does not match document at ({pos}) [{((int)actual).ToString("X4")}]. Removing.");
                RemoveEntry(tok, entry.Anchor);
                return false;
            }

            // All good → hand back
            link = entry.Link;
            return true;
        }

        return false;
    }

    public TextAnchor InsertToken(int offset, Link link)
    {
        if (link == null)
        {
            Console.WriteLine("TokenStore.InsertToken: link is null");
            throw new ArgumentNullException(nameof(link));
        }

        char tokenChar = AllocateTokenId();   // may reuse or create

        _document.BeginUpdate();
        try
        {
            _document.Insert(offset, tokenChar.ToString());

            TextAnchor anchor = _document.CreateAnchor(offset);
            // With AfterInsertion, text inserted exactly at the anchor's offset moves the anchor
            // past it, so the anchor stays directly before the token character.
            anchor.MovementType = AnchorMovementType.AfterInsertion;

            _byToken[tokenChar]   = new Entry(anchor, link);
            _byAnchor[anchor]     = tokenChar;
            
            return anchor;
        }
        finally
        {
            _document.EndUpdate();
        }
    }

    /// <summary>
    /// Returns the popped free character if it is not live; otherwise it scans upward from _next,
    /// skipping live characters. It throws once all 6400 characters of the range have been passed.
    /// </summary>
    private char AllocateTokenId()
    {
        // first try to reuse a freed token
        if (_free.Count > 0)
        {
            char reused = _free.Pop();
            if (!_byToken.ContainsKey(reused))   // still unused
                return reused;
        }

        // grab the next never-before-used id inside PUA-A
        while (_next <= MaxTokenChar)
        {
            char candidate = (char)_next;
            if (!_byToken.ContainsKey(candidate))
            {
                _next++;
                return candidate;
            }
            _next++;                             // skip anything still live
        }

        Console.WriteLine("No available token ids remain in the configured range.");
        throw new InvalidOperationException("No available token ids remain in the configured range.");
    }

    private void FreeTokenId(char token)
    {
        if (!IsTokenChar(token))
            return;

        _free.Push(token);
    }

    private void RemoveEntry(char token, TextAnchor anchor)
    {
        _byToken .Remove(token  );
        _byAnchor.Remove(anchor );
        FreeTokenId(token);         // make it reusable
    }
    
    private sealed record Entry(TextAnchor Anchor, Link Link);

    /// <summary>
    /// Applies the same three checks as TryGetLinkAtOffset to every anchor, so an edit that deletes
    /// or overwrites a token drops its entry.
    /// </summary>
    public void OnChanged(object? sender, DocumentChangeEventArgs e)
    {
        if (_byAnchor.Count == 0)
            return;

        var dead = new List<(TextAnchor anchor, char token)>();

        // Copies the keys and collects dead pairs first, because RemoveEntry changes the
        // dictionaries and they cannot change while being enumerated.
        foreach (var anchor in _byAnchor.Keys.ToArray())
        {
            if (!_byAnchor.TryGetValue(anchor, out var token))
                continue;

            if (anchor.IsDeleted)
            {
                Console.WriteLine($"TokenStore.TryGetLinkAtOffset: [{((int)token).ToString("X4")}] IsDeleted = true, Removing.");
                dead.Add((anchor, token));
                continue;
            }

            int pos = anchor.Offset;
            if (pos < 0 || pos >= _document.TextLength)
            {
                Console.WriteLine($"TokenStore.TryGetLinkAtOffset: [{((int)token).ToString("X4")}] Offset({pos}) is not valid (0..{_document.TextLength}). Removing.");
                dead.Add((anchor, token));
                continue;
            }

            char actual = _document.GetCharAt(pos);
            if (actual != token)
            {
                Console.WriteLine($"TokenStore.TryGetLinkAtOffset: [{((int)token).ToString("X4")}] does not match document at ({pos}) [{((int)actual).ToString("X4")}]. Removing.");
                dead.Add((anchor, token));
            }
        }

        foreach (var (anchor, token) in dead)
            RemoveEntry(token, anchor);
    }

    /// <summary>
    /// Only the first call unsubscribes and clears state; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _document.Changed -= OnChanged;

        _byToken.Clear();
        _byAnchor.Clear();
        _free.Clear();
    }
    
    /// <summary>
    /// Yields tokens in document order, which both conversions need to add up length differences
    /// from left to right.
    /// </summary>
    private IEnumerable<(int offset, char token, Link link)> EnumerateLiveTokensOrdered()
    {
        // Snapshot current tokens, skip dead anchors, then sort by offset
        var ordered = _byToken
                .Select(kvp => (token: kvp.Key, anchor: kvp.Value.Anchor, link: kvp.Value.Link))
                .Where(x => !x.anchor.IsDeleted)
                .Select(x => (offset: x.anchor.Offset, token: x.token, link: x.link))
                .OrderBy(x => x.offset)
                .ToArray(); // materialise to avoid enumeration issues

        foreach (var item in ordered)
            yield return item;
    }
    
    /// <summary>
    /// A null Markdown string counts as length zero. Any length of one or less leaves offsets
    /// unchanged in the conversions.
    /// </summary>
    private static int GetMarkdownLength(Link link)
    {
        return link.ToMarkdown()?.Length ?? 0;
    }
    
    /// <summary>
    /// Adds markdownLength - 1 for each token strictly before tokenOffset, because the token
    /// already takes one position. Example: a token at 3 with 6-character Markdown maps offset 5 to
    /// 10 and offset 3 to 3.
    /// </summary>
    public int TokenOffsetToMarkdownOffset(int tokenOffset)
    {
        if (tokenOffset <= 0)
            return 0;

        if (tokenOffset > _document.TextLength)
            tokenOffset = _document.TextLength;

        int accumulated = tokenOffset;

        foreach (var (offset, token, link) in EnumerateLiveTokensOrdered())
        {
            if (offset >= tokenOffset)
                break;

            int markdownLength = GetMarkdownLength(link);
            if (markdownLength > 1)
                accumulated += (markdownLength - 1);
        }

        return accumulated;
    }
    
    /// <summary>
    /// remaining is the Markdown offset minus the extras of tokens already passed, and a position
    /// inside a token's Markdown returns that token's offset. Example: one token at 3 with extra 5
    /// maps 2 to 2, 6 to 3 and 10 to 5.
    /// </summary>
    public int MarkdownOffsetToTokenOffset(int markdownOffset)
    {
        if (markdownOffset <= 0)
            return 0;

        int remaining = markdownOffset;

        foreach (var (offset, token, link) in EnumerateLiveTokensOrdered())
        {
            int markdownLength = GetMarkdownLength(link);

            if (markdownLength > 1)
            {
                int extra = markdownLength - 1;
                
                if (remaining <= offset)
                    break;

                if (remaining <= offset + extra)
                    return offset;
                
                remaining -= extra;                
            }
        }

        int docOffset = remaining;

        if (docOffset > _document.TextLength)
            docOffset = _document.TextLength;

        return docOffset;
    }
}
