using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Weave.ViewModels;

namespace Weave.Views;

/// <summary>
/// Code-behind for the progressive diff review dialog.
/// Moves focus to the suggested text box when the ViewModel requests it.
/// </summary>
public partial class ProgressiveDiffReviewView : UserControl
{
    private ProgressiveDiffReviewViewModel? _vm;

    public ProgressiveDiffReviewView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The old ViewModel would otherwise keep a reference to this view and still trigger focus
    /// after the DataContext changes.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Unsubscribe from old VM
        if (_vm is not null)
            _vm.RequestFocusSuggested -= FocusSuggested;

        // A DataContext of any other type leaves _vm null, so no focus requests arrive.
        _vm = DataContext as ProgressiveDiffReviewViewModel;

        // Subscribe to new VM
        if (_vm is not null)
            _vm.RequestFocusSuggested += FocusSuggested;
    }

    private void FocusSuggested()
    {
        var box = this.FindControl<TextBox>("SuggestedTextBox");
        if (box is not null)
        {
            box.Focus();
            // Selecting all lets typing replace the whole suggestion.
            box.SelectAll();
        }
    }
}
