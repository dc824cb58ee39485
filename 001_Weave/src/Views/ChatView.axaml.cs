using System;
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Weave.AI.Storage;
using Weave.ViewModels;

namespace Weave.Views;

public partial class ChatView : UserControl
{
    /// <summary>
    /// Remembers the view model whose events are hooked so they can be unhooked when DataContext
    /// changes. Otherwise an old model would keep driving this view.
    /// </summary>
    private ChatViewModel? _wiredVm;
    /// <summary>
    /// Coalesces many Content changes during one layout pass into a single posted scroll.
    /// </summary>
    private bool _scrollPending;
    /// <summary>
    /// Set while the user has scrolled away from the bottom. Auto-scroll pauses until they return.
    /// </summary>
    private bool _userScrolledUp;

    public ChatView()
    {
        InitializeComponent();
        ChatList.ItemTemplate = new FuncDataTemplate<ChatHistoryEntry>((_, _) => BuildChatItem());
        AttachmentList.ItemTemplate = new FuncDataTemplate<ChatAttachment>((_, _) => BuildAttachmentItem());
        RuleSetList.ItemTemplate = new FuncDataTemplate<RuleSet>((_, _) => BuildRuleSetRow());
        // Tunnelled handler on the TextBox so we catch Enter and the
        // history-recall arrows before the multi-line TextBox eats the key.
        InputBox.AddHandler(
            InputElement.KeyDownEvent,
            OnInputKeyDown,
            RoutingStrategies.Tunnel);
        DataContextChanged += OnDataContextChanged;

        // Restore the prior chat after attach so the DataContext is live.
        AttachedToVisualTree += (_, _) =>
        {
            if (DataContext is ChatViewModel vm)
                vm.RestoreFromSession();
        };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Everything hooked on the previous view model is unhooked before the new one is wired.
        if (_wiredVm is not null)
        {
            _wiredVm.Turns.CollectionChanged -= OnTurnsChanged;
            foreach (var turn in _wiredVm.Turns)
                turn.PropertyChanged -= OnTurnPropertyChanged;
            _wiredVm.PropertyChanged -= OnVmPropertyChanged;
            _wiredVm = null;
        }

        if (DataContext is ChatViewModel vm)
        {
            vm.Turns.CollectionChanged += OnTurnsChanged;
            foreach (var turn in vm.Turns)
                turn.PropertyChanged += OnTurnPropertyChanged;
            vm.PropertyChanged += OnVmPropertyChanged;
            _wiredVm = vm;
            // Applied at once so the panel matches the new model without waiting for a change
            // event.
            ApplyHistoryPanelLayout(vm);
        }
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ChatViewModel.IsHistoryPanelVisible))
        {
            if (sender is ChatViewModel vm) ApplyHistoryPanelLayout(vm);
        }
    }

    private void ApplyHistoryPanelLayout(ChatViewModel vm)
    {
        // Nothing to do before the grid exists or when it lacks the two columns.
        if (RootGrid is null || RootGrid.ColumnDefinitions.Count < 2) return;

        var leftCol = RootGrid.ColumnDefinitions[0];
        var rightCol = RootGrid.ColumnDefinitions[1];

        if (vm.IsHistoryPanelVisible)
        {
            // Restore the persisted width as the starting point. If the
            // stored width's effectively collapsed (user dragged it fully
            // closed), snap back to Auto so the panel re-renders at a
            // usable size on the next open.
            var stored = vm.Session.ChatOutlineWidth;
            leftCol.Width = (stored.IsAbsolute && stored.Value > 0)
                ? stored
                : GridLength.Auto;
            rightCol.Width = GridLength.Auto;
        }
        else
        {
            // Hiding leaves the persisted width in the session untouched.
            leftCol.Width = GridLength.Auto;
            rightCol.Width = GridLength.Auto;
        }
    }

    private void OnTurnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (ChatTurn turn in e.OldItems)
                turn.PropertyChanged -= OnTurnPropertyChanged;
        if (e.NewItems is not null)
            foreach (ChatTurn turn in e.NewItems)
                turn.PropertyChanged += OnTurnPropertyChanged;

        // A change to the turn list itself always resumes following the end, even if the user had
        // scrolled up.
        _userScrolledUp = false;
        RequestScrollToEnd();
    }

    private void OnTurnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A reset of the turns carries no old items, so a cleared turn is let go the next time it changes.
        if (sender is ChatTurn turn && _wiredVm?.Turns.Contains(turn) != true)
        {
            turn.PropertyChanged -= OnTurnPropertyChanged;
            return;
        }
        if (e.PropertyName == nameof(ChatTurn.Content))
            RequestScrollToEnd();
    }

    private void RequestScrollToEnd()
    {
        // At most one scroll is queued. Background priority lets layout finish first so the extent
        // includes the new content.
        if (_scrollPending || _userScrolledUp) return;
        _scrollPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            _scrollPending = false;
            if (!_userScrolledUp) TranscriptScroll.ScrollToEnd();
        }, DispatcherPriority.Background);
    }

    private void TranscriptScroll_OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Events without a vertical offset change are ignored, so content growing alone never sets
        // the flag. A 4-pixel tolerance counts near-bottom as bottom.
        if (sender is not ScrollViewer sv || e.OffsetDelta.Y == 0) return;
        // If we're near the bottom, stick to following new content; if the
        // user scrolled away, honor that until they return to the end.
        var atBottom = sv.Offset.Y >= (sv.Extent.Height - sv.Viewport.Height - 4);
        _userScrolledUp = !atBottom;
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ChatViewModel vm) return;

        // Plain Enter sends; Shift+Enter inserts a newline,
        // preserving the familiar chat-app convention.
        if (e.Key == Key.Enter && (e.KeyModifiers & KeyModifiers.Shift) == 0)
        {
            // Enter is consumed even when sending is not possible, so it never inserts a newline.
            e.Handled = true;
            if (vm.SendCommand.CanExecute(null)) vm.SendCommand.Execute(null);
            return;
        }

        // History recall on Up / Down, only while the input is a single
        // line so multi-line caret movement stays with the TextBox.
        var singleLine = !(InputBox.Text ?? string.Empty).Contains('\n');

        if (e.Key == Key.Up && singleLine)
        {
            if (vm.RecallPrevious())
            {
                e.Handled = true;
                CaretToEnd();
            }
            // A failed recall still returns, letting the TextBox move the caret normally.
            return;
        }
        if (e.Key == Key.Down && singleLine && vm.RecallNext())
        {
            e.Handled = true;
            CaretToEnd();
        }
    }

    // After a history recall the caret still sits wherever the user last
    // left it. Dispatch to the UI thread so the TextBox reflects the new
    // text before we reposition the caret.
    private void CaretToEnd()
    {
        Dispatcher.UIThread.Post(() =>
        {
            InputBox.CaretIndex = InputBox.Text?.Length ?? 0;
        });
    }

    private void RuleSetRow_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control c && c.Tag is RuleSet rs && DataContext is ChatViewModel vm
            && vm.EditRuleSetCommand.CanExecute(rs))
        {
            vm.EditRuleSetCommand.Execute(rs);
        }
    }

    // Double-click on a markdown attachment opens it in a tab via
    // MainViewModel.OpenFromPathAsync; other attachments are ignored.
    private async void Attachment_DoubleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not ChatAttachment att) return;
        // Only Markdown attachments open. Other types ignore the double-tap.
        if (!att.Path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)) return;
        var window = this.FindAncestorOfType<Window>();
        if (window?.DataContext is not MainViewModel main) return;
        await main.OpenFromPathAsync(att.Path);
    }

    // Focus the inline rename editor the instant it's shown, so the user
    // can start typing without an extra click.
    // CommitRename-on-focus-loss is intentional (clicking elsewhere
    // commits the draft rather than discarding it).
    private void RenameTextBox_PropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Reacts only to the box becoming visible, not to its hiding.
        if (e.Property != IsVisibleProperty || sender is not TextBox { IsVisible: true } tb) return;
        tb.Focus();
        tb.SelectAll();
    }

    private void RenameTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb) return;
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Pushes the draft into Title before the commit command reads it.
            BindingOperations.GetBindingExpressionBase(tb, TextBox.TextProperty)?.UpdateSource();
            CommitRenameFor(tb.Tag);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Reverts the box to the bound title. Clearing IsRenaming then hides the box, and the
            // focus loss that follows sees renaming off and commits nothing.
            BindingOperations.GetBindingExpressionBase(tb, TextBox.TextProperty)?.UpdateTarget();
            switch (tb.Tag)
            {
                case ChatHistoryEntry entry:
                    entry.IsRenaming = false;
                    break;
                case RuleSet rs:
                    rs.IsRenaming = false;
                    break;
            }
        }
    }

    private void RenameTextBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb) return;
        var isRenaming = tb.Tag switch
        {
            ChatHistoryEntry entry => entry.IsRenaming,
            RuleSet rs => rs.IsRenaming,
            _ => false
        };
        // Ignored when renaming has already ended, e.g. after Escape, so a reverted draft is not
        // committed.
        if (!isRenaming) return;
        BindingOperations.GetBindingExpressionBase(tb, TextBox.TextProperty)?.UpdateSource();
        CommitRenameFor(tb.Tag);
    }

    // Shared dispatch for rename commit — keyed off whichever tag is
    // attached to the TextBox so the same handlers cover both
    // ChatHistoryEntry and RuleSet rows without extra event wiring.
    private void CommitRenameFor(object? tag)
    {
        if (DataContext is not ChatViewModel vm) return;
        if (tag is ChatHistoryEntry entry && vm.CommitRenameCommand.CanExecute(entry))
            vm.CommitRenameCommand.Execute(entry);
        else if (tag is RuleSet rs && vm.CommitRenameRuleSetCommand.CanExecute(rs))
            vm.CommitRenameRuleSetCommand.Execute(rs);
    }

    // --- Workspace splitter ------------------------------------------------
    // By the time the drag-completed event reaches this handler the
    // GridSplitter has already written the new pixel width into the history
    // panel's column (its bounds move only at the next layout pass). Hand
    // that width to the model so it persists with the session.
    private void Splitter_OnDragCompleted(object? sender, VectorEventArgs e)
    {
        if (DataContext is not ChatViewModel vm) return;
        if (sender is not GridSplitter) return;
        // Passes the splitter column's pixel width from its definition, since its bounds are not
        // updated until the next layout pass.
        vm.OutlineSizeChangedCommand.Execute(RootGrid.ColumnDefinitions[0].Width.Value);
    }
}
