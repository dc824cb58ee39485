/*
 * Dialog view model that edits a RuleSet's name and content as separate copies, written back to
 * the entry only on Ok.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Threading.Tasks;
using Weave.AI.Storage;

namespace Weave.ViewModels
{
    public partial class RuleSetEditorViewModel : ViewModelBase, IDialogViewModel
    {
        public RuleSet Entry { get; }

        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private string _content = string.Empty;

        public RuleSetEditorViewModel(RuleSet entry)
        {
            Entry = entry;
            Name = entry.Name;
            Content = entry.Content ?? string.Empty;
        }

        public Task<bool> Ok()
        {
            // A blank name becomes "Untitled" before trimming, so the entry never gets an empty
            // name. Cancel leaves Entry unchanged.
            if (string.IsNullOrWhiteSpace(Name))
                Name = "Untitled";

            Entry.Name = Name.Trim();
            Entry.Content = Content ?? string.Empty;
            return Task.FromResult(true);
        }

        public Task<bool> Cancel()
        {
            return Task.FromResult(true);
        }
    }
}
