using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Weave.Controls;

namespace Weave.ViewModels
{
    /// <summary>
    /// The view model for a WordCountEditor control.
    /// </summary>
    public partial class WordCountEditorViewModel : ViewModelBase, IDialogViewModel
    {
        /// <summary>
        /// Create the view model for a WordCountEditor control.
        /// </summary>
        public WordCountEditorViewModel(WordCountLink link)
        {
            // Setup the view
            Link = link;
            // The value is copied, so edits reach the link only through Ok.
            Value = link.Value;
        }

        /// <summary>The new value as an integer.</summary>
        private int ValueAsInt()
        {
            // Get the value as an integer
            if (!Value.HasValue)
                return 0;
            // This truncates toward zero, so 12.9 gives 12 and -3.7 gives -3. An empty value gives
            // 0, and a value outside the int range throws OverflowException.
            return (int)decimal.Truncate(Value.Value);
        }

        /// <summary>The word count link.</summary>
        [ObservableProperty]
        [NotNull]
        private WordCountLink? _link;

        /// <summary>The action to perform when the user clicks OK.</summary>
        public Task<bool> Ok()
        {
            // Update the value
            Link!.Value = ValueAsInt();

            // Return success
            return Task.FromResult(true);
        }

        /// <summary>The action to perform when the user clicks Cancel.</summary>
        public Task<bool> Cancel() => Task.FromResult(true);

        /// <summary>The value.</summary>
        [ObservableProperty]
        private decimal? _value;
    }
}
