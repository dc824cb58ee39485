/*
 * Steps a user through word-level diff changes one at a time, recording for each whether it was
 * accepted or skipped, along with the replacement text. The constructor gives every change a
 * decision seeded with its suggested text. LoadCurrent then copies the change at CurrentIndex into
 * the bound properties. Accept and Skip write the decision and call Advance. Advance stops on the
 * last change, setting Outcome to Applied and raising Finished(true). Cancel raises
 * Finished(false). SuggestedPreview is rebuilt through the generated change hooks whenever one of
 * its parts changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Weave.Utils;

namespace Weave.ViewModels
{
    public partial class ProgressiveDiffReviewViewModel : ViewModelBase
    {
        public IReadOnlyList<WordDiffChange> Changes { get; }
        /// <summary>
        /// Holds one entry per change, at the same index as Changes.
        /// </summary>
        public ChangeDecision[] Decisions { get; }

        public int TotalChanges => Changes.Count;
        /// <summary>
        /// Starts as Cancelled, so a review closed before the last decision is treated as
        /// cancelled.
        /// </summary>
        public ReviewOutcome Outcome { get; private set; } = ReviewOutcome.Cancelled;

        public event Action<bool>? Finished;
        /// <summary>
        /// Raised by Edit so the view can move focus to the suggestion box; the view model itself
        /// does nothing about focus.
        /// </summary>
        public event Action? RequestFocusSuggested;

        [ObservableProperty] private int       _currentIndex;
        [ObservableProperty] private string    _contextBefore    = string.Empty;
        [ObservableProperty] private string    _originalText     = string.Empty;
        [ObservableProperty] private string    _contextAfter     = string.Empty;

        /// <summary>The word(s) the AI wants to *replace* the original with.
        /// Surfaced as the editable text box; defaults to the change's
        /// suggested text if the user has not edited it.</summary>
        [ObservableProperty] private string _editableSuggested   = string.Empty;

        [ObservableProperty] private string _progressLabel        = string.Empty;
        [ObservableProperty] private string _reason               = string.Empty;
        [ObservableProperty] private bool   _hasReason;

        public ProgressiveDiffReviewViewModel(IReadOnlyList<WordDiffChange> changes)
        {
            Changes = changes ?? throw new ArgumentNullException(nameof(changes));
            Decisions = new ChangeDecision[changes.Count];
            for (int i = 0; i < Decisions.Length; i++)
                Decisions[i] = new ChangeDecision { EditedSuggestion = changes[i].SuggestedText };
            // With an empty change list, LoadCurrent returns at once and every text property stays
            // empty.
            LoadCurrent();
        }

        /// <summary>Visual answer: ContextBefore + EditableSuggested + ContextAfter.</summary>
        public string SuggestedPreview => ContextBefore + EditableSuggested + ContextAfter;

        private void LoadCurrent()
        {
            if (CurrentIndex >= Changes.Count) return;

            var ch = Changes[CurrentIndex];
            ContextBefore    = ch.ContextBefore;
            OriginalText     = ch.OriginalText;
            ContextAfter     = ch.ContextAfter;
            // Read from the decision rather than the change, so the text shown is whatever was
            // last stored for this index.
            EditableSuggested = Decisions[CurrentIndex].EditedSuggestion;
            Reason            = ch.Reason ?? string.Empty;
            HasReason         = !string.IsNullOrWhiteSpace(Reason);
            ProgressLabel     = $"Change {CurrentIndex + 1} of {Changes.Count}";
        }

        [RelayCommand]
        private void Accept()
        {
            if (CurrentIndex >= Changes.Count) return;
            var d = Decisions[CurrentIndex];
            d.Accepted = true;
            d.Skipped  = false;
            // Stores the text box content, so the user's edits take effect. Skip leaves
            // EditedSuggestion as it was.
            d.EditedSuggestion = EditableSuggested;
            Advance();
        }

        [RelayCommand]
        private void Skip()
        {
            if (CurrentIndex >= Changes.Count) return;
            var d = Decisions[CurrentIndex];
            d.Accepted = false;
            d.Skipped  = true;
            Advance();
        }

        [RelayCommand]
        private void Edit() => RequestFocusSuggested?.Invoke();

        [RelayCommand]
        private void Cancel()
        {
            Outcome = ReviewOutcome.Cancelled;
            Finished?.Invoke(false);
        }

        private void Advance()
        {
            // Example: with 3 changes, deciding index 2 finishes the review and leaves
            // CurrentIndex at 2 instead of moving past the end.
            if (CurrentIndex + 1 >= Changes.Count)
            {
                Outcome = ReviewOutcome.Applied;
                Finished?.Invoke(true);
                return;
            }
            CurrentIndex++;
            LoadCurrent();
        }

        /// <summary>
        /// These hooks are generated for the observable fields; SuggestedPreview has no field, so
        /// it must be notified by hand.
        /// </summary>
        partial void OnContextBeforeChanged(string value)    => OnPropertyChanged(nameof(SuggestedPreview));
        partial void OnContextAfterChanged(string value)     => OnPropertyChanged(nameof(SuggestedPreview));
        partial void OnEditableSuggestedChanged(string value) => OnPropertyChanged(nameof(SuggestedPreview));
    }
}
