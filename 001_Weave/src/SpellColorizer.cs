/*
 * Underlines misspelled words in red in an AvaloniaEdit view. Every document change,
 * user-dictionary change or Active toggle starts RecomputeAsync. That method cancels the previous
 * pass, waits 200 ms, then scans a snapshot of the text on the thread pool for runs of letters and
 * apostrophes and checks each run with SpellEngine. A pass that was not superseded publishes its
 * range list under _lock and posts the invalidate callback to the UI thread. ColorizeLine then
 * reads the published list and decorates the parts that fall on each line.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

public sealed class SpellColorizer : DocumentColorizingTransformer, IDisposable
{
    private readonly TextDocument       _doc;
    private readonly SpellEngine        _engine;
    private readonly TimeSpan           _debounce = TimeSpan.FromMilliseconds(200);

    private CancellationTokenSource?    _cts;
    /// <summary>
    /// Replaced as a whole and never changed after it is published, so a reader holding the old
    /// reference still sees a complete list.
    /// </summary>
    private List<(int start, int len)>  _errors = new();             // squiggle ranges
    private readonly object             _lock   = new();
    private Action                      _invalidate;                 // passed from callers

    private bool _active = true;

    /// <summary>
    /// Setting this reruns the scan. While inactive, a pass publishes an empty list, which removes
    /// all squiggles.
    /// </summary>
    public bool Active { get => _active;
                         set { _active = value; 
                            _doc.BeginUpdate();
                            _doc.EndUpdate();
                            _ = RecomputeAsync();
                         } }

    public SpellColorizer(TextDocument doc, SpellEngine engine, Action invalidate)
    {
        _doc        = doc;
        _engine     = engine;
        _invalidate = invalidate;

        _doc.Changed += OnDocChanged;
        _engine.UserDictionaryChanged += OnUserDictionaryChanged;
        _ = RecomputeAsync();
    }

    public void Dispose()
    {
        _doc.Changed -= OnDocChanged;
        _engine.UserDictionaryChanged -= OnUserDictionaryChanged;
        _cts?.Cancel  ();
        _cts?.Dispose ();
    }

    // ──────────── document changed → debounce + background scan ────────────
    private void OnDocChanged(object? s, DocumentChangeEventArgs e)  => _ = RecomputeAsync();
    private void OnUserDictionaryChanged(object? s, EventArgs e)     => _ = RecomputeAsync();
    
    public Task ForceRecomputeAsync() => RecomputeAsync();

    private async Task RecomputeAsync()
    {
        // cancel any prior pass
        _cts?.Cancel();
        // Gives each pass its own token, so a newer call cancels this pass either during the delay
        // or before it publishes.
        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // debounce keystrokes
        try { await Task.Delay(_debounce, token); }
        catch (TaskCanceledException) { return; }

        List<(int, int)> newErrors = new();

        if (_active)
        {
            // ----- actual work: the text is read here, the scan runs in the background -----
            string text = _doc.Text;
            await Task.Run(() =>
            {
                for (int i = 0; i < text.Length; ++i)
                {
                    // skip non-letters
                    while (i < text.Length && !IsWordChar(text[i])) ++i;
                    if (i >= text.Length) break;

                    int start = i;
                    while (i < text.Length && IsWordChar(text[i])) ++i;
                    int len = i - start;

                    // Apostrophes count as word characters, so they are trimmed before lookup and
                    // excluded from the flagged range. For 'teh' at start 5 with length 5, head 1
                    // and tail 1 give range (6, 3).
                    string word = text.AsSpan(start, len).ToString();
                    word = TrimWord(word);            // strip ’ or ’s etc.
                    if (word.Length > 0 && !_engine.IsCorrect(word))
                    {
                        var (head, tail) = TrimCounts(text.AsSpan(start, len));
                        newErrors.Add((start + head, len - head - tail));
                    }
                }
            });
        }

        // ----- swap error list atomically, unless a later pass has started -----
        if (token.IsCancellationRequested) return;
        lock (_lock) _errors = newErrors;

        // ask UI to recolourise
        Dispatcher.UIThread.Post(()=>
        {
            _invalidate();
        });
    }

    private static bool IsWordChar(char c) => char.IsLetter(c) || c == '\'' || c == '’';

    private static string TrimWord(string w)
        => w.Trim('\'', '’');

    private static (int head, int tail) TrimCounts(ReadOnlySpan<char> s)
    {
        // leading count
        int h = 0;
        while (h < s.Length && (s[h] == '\'' || s[h] == '’')) ++h;

        // trailing count
        int t = 0;
        // Bounding t by s.Length - h stops an all-apostrophe span from being counted twice. For
        // two apostrophes, h is 2 and t is 0.
        while (t < s.Length - h &&
              (s[s.Length - 1 - t] == '\'' || s[s.Length - 1 - t] == '’')) ++t;

        return (h, t);
    }

    // ──────────── paint squiggles ────────────
    protected override void ColorizeLine(DocumentLine line)
    {
        // snapshot for thread-safety
        List<(int, int)> errs;
        lock (_lock) errs = _errors;

        int lineStart = line.Offset;
        int lineEnd   = line.EndOffset;

        foreach (var (pos, len) in errs)
        {
            // Error ranges are document offsets, and each is clipped to the line before
            // ChangeLinePart. For example, an error from 8 to 14 on a line from 10 to 20 decorates
            // 10 to 14.
            if (pos >= lineEnd || pos + len <= lineStart) continue;

            int start = Math.Max(pos, lineStart);
            int end   = Math.Min(pos + len, lineEnd);
            if (end > start) ChangeLinePart(start, end, ApplyDecoration);
        }
    }

    /// <summary>
    /// Builds a new decoration collection from any existing decorations plus an underline, then
    /// sets it together with a red foreground on the element's run properties.
    /// </summary>
    private static void ApplyDecoration(VisualLineElement el)
    {
        var rp = el.TextRunProperties;

        var list = rp.TextDecorations;
        list ??= new TextDecorationCollection();
        list = new TextDecorationCollection(list)
        {
            TextDecorations.Underline[0]
        };

        rp.SetTextDecorations(list);

        rp.SetForegroundBrush(Brushes.Red);
    }
}
