/*
 * Hooks the tokenizer to a live editor. Once attached to an owner it listens for document changes
 * and, by default, debounces them with a dispatcher timer, merging successive edits into one
 * widened change. A busy flag keeps the tokenizer's own edits from re-entering through the Changed
 * event. The override skips work in the owner's C# mode, wraps tokenising in the owner's update
 * scope and redraws the view. Attach must come before any live tokenising, and Detach unhooks and
 * drops pending work.
 */
using Avalonia.Threading;
using Avalonia.Controls;
using AvaloniaEdit.Document;
using System;

namespace Weave.Controls;

public class LiveTokenizer : LinkTokenizer, IBaseLinkHandler
{
    TextDocument _document;

    private BindableTextEditor? _owner;
    private bool _busy;

    // === Debounce controls ===
    public bool UseDebounce { get; set; } = true;
    public int DebounceMs { get; set; } = 200;

    private DispatcherTimer? _timer;
    private DocumentChangeEventArgs? _pendingChange;

    public LiveTokenizer(TextDocument document, LinkTokenStore store) : base(document, store)
    {
        _document = document;
    }
    // Attach to editor
    public void Attach(BindableTextEditor owner)
    {
        if (owner == null) throw new ArgumentNullException(nameof(owner));

        // Attaching a different owner detaches first. Re-attaching the same owner keeps the
        // existing subscription.
        if (_attached && !ReferenceEquals(_owner, owner))
        {
            Detach();
        }

        _owner = owner;
        Check();
    }
    bool _attached = false;
    /// <summary>
    /// The _attached flag means the Changed handler is added at most once, however often Check
    /// runs.
    /// </summary>
    public void Check()
    {
        if (_owner == null) return;
        if (_document == null) return;

        if (_attached == false)
        {
            _document.Changed += OnChanged;
            _attached = true;
        }

        EnsureTimer();
    }

    // Detach cleanly
    public void Detach()
    {
        if (_document != null && _attached)
        {
            _document.Changed -= OnChanged;
            _attached = false;
        }

        _timer?.Stop();
        _timer = null;
        _pendingChange = null;

        _owner = null;
    }

    private void EnsureTimer()
    {
        // With debounce off, any existing timer is stopped and discarded.
        if (!UseDebounce)
        {
            _timer?.Stop();
            _timer = null;
            return;
        }

        if (_timer != null)
            return;

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(Math.Max(25, DebounceMs))
        };

        _timer.Tick += (_, _) =>
        {
            // Stopping first makes each burst fire once. The pending change is taken and cleared
            // before tokenising.
            _timer.Stop();

            var change = _pendingChange;
            _pendingChange = null;
            if (change == null)
                return;

            if (_document == null)
                return;

            // A change that arrives while busy is dropped, since it has already been cleared.
            if (_busy)
            {
                return;
            }

            _busy = true;

            try
            {
                TokeniseAroundChange(change);
            }
            finally
            {
                _busy = false;
            }
         };
    }

    private void OnChanged(object? sender, DocumentChangeEventArgs e)
    {
        // Changes made by the tokenizer itself arrive here while busy and are ignored, so they do
        // not trigger another scan.
        if (_busy)
        {
            return;
        }

        if (_document == null)
        {
            return;
        }

        if (LinkTokenizer.Rules.Length == 0)
        {
            return;
        }

        if (UseDebounce)
        {
            if (_pendingChange != null)
            {
                // Widen the pending change to cover both edits, so the earlier one is tokenised too.
                var start = Math.Min(e.Offset, e.GetNewOffset(_pendingChange.Offset, AnchorMovementType.BeforeInsertion));
                var end = Math.Max(e.Offset + e.InsertionLength, e.GetNewOffset(_pendingChange.Offset + _pendingChange.InsertionLength, AnchorMovementType.AfterInsertion));
                e = new DocumentChangeEventArgs(start, "", _document.GetText(start, end - start));
            }
            _pendingChange = e;

            EnsureTimer();
            // Stopping and restarting resets the countdown, so tokenising runs DebounceMs after
            // the last edit.
            _timer!.Interval = TimeSpan.FromMilliseconds(Math.Max(25, DebounceMs));
            _timer.Stop();
            _timer.Start();
            return;
        }

        // No debounce: tokenise immediately (still guarded).
        _busy = true;
        try
        {
            TokeniseAroundChange(e);
        }
        finally
        {
            _busy = false;
        }
    }

    protected override void TokeniseAroundChange(DocumentChangeEventArgs e)
    {
        // In the owner's C# mode no tokenising happens at all.
        if (_owner?.IsCSharpMode == true)
            return;
        // A using on a null scope is allowed, so without an owner the base scan simply runs
        // unwrapped.
        using (_owner?.BeginTokenizerUpdate())
        {
            base.TokeniseAroundChange(e);
        }
        _owner?.TextView?.Redraw();
    }
}
