/*
 * Drives the formula editor around a single current Formula, which its commands create, load,
 * save, close, compile and run. Every formula created or loaded here gets this view model as its
 * ViewModel. Open and both save commands start their file dialogs at the folder bookmarked in
 * Settings.Formulae, and both saves call ResetFormulae after writing. Run scans the parent's
 * selected document for formula links and executes the current formula once for each link whose
 * name matches.
 */
using System.Linq;
using Weave.Models;
using Weave.Controls;
using Weave.Services;
using Weave.Utils;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.ViewModels
{
    public partial class FormulaEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// Supplies the selected document that Run reads; while it is null, Run does nothing.
        /// </summary>
        [ObservableProperty]
        private MainViewModel? _parentViewModel;

        [ObservableProperty]
        private Formula? _formula;

        [RelayCommand]
        private Task New()
        {
            // The new formula has no File, so the first Save asks for a path.
            Formula = new Formula { ViewModel = this };

            return Task.CompletedTask;
        }

        [RelayCommand]
        private async Task Open()
        {
            var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Formulae?.Bookmark);
            // The dialog allows several files to be picked, but only the last one is opened;
            // cancelling gives null.
            var file = (await DialogHelper.OpenFileDialogAsync(this, "Open File", true, folder, FileUtils.JsonFiles))?.LastOrDefault();

            if (file == null) return;

            var formula = new Formula { File = file, ViewModel = this };
            // Formula is only replaced once loading has finished.
            await formula.LoadAsync();

            Formula = formula;
        }

        [RelayCommand]
        private async Task Save()
        {
            if (Formula == null) return;

            // Only a formula without a file asks for a path, and later saves write to that same
            // file.
            if (Formula.File == null)
            {
                var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Formulae?.Bookmark);
                var file = await DialogHelper.SaveFileDialogAsync(this, "Save File", folder, FileUtils.JsonFiles, Formula.FileName);

                if (file == null) return;

                Formula.File = file;
            }

            await Formula.SaveAsync();

            ResetFormulae();
        }

        [RelayCommand]
        private async Task SaveAs()
        {
            if (Formula == null) return;

            var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Formulae?.Bookmark);
            var file = await DialogHelper.SaveFileDialogAsync(this, "Save File", folder, FileUtils.JsonFiles, Formula.FileName);

            if (file == null) return;

            // SaveAs always asks for a path and rebinds the formula to it, so later Save calls
            // write there too.
            Formula.File = file;

            await Formula.SaveAsync();

            ResetFormulae();
        }

        [RelayCommand]
        private Task Close()
        {
            Formula = null;

            return Task.CompletedTask;
        }

        [RelayCommand]
        private void Compile()
        {
            if (Formula == null) return;

            Formula.Compile();
        }

        [RelayCommand]
        private async Task Run()
        {
            var document = ParentViewModel?.SelectedDocument;
            if (Formula == null || document == null) return;

            // Names are compared exactly and case-sensitively against FileName, so a link named
            // Tax does not match a file named tax.
            var matches = FormulaLink.Regex.Matches(document.Document.Text).Where(x => string.Equals(x.Groups["name"].Value, Formula.FileName)).ToArray();

            for (var i = 0; i < matches.Length; i++)
            {
                var link = new FormulaLink().Init(matches[i]);
                // Each result dialog is awaited before the next link runs, so links execute one at
                // a time in document order, titled for example 2/3.
                await DialogHelper.ShowMessageAsync(await Formula.ExecuteAsync(this, document, Formula, link), $"Formula Result ({i + 1}/{matches.Length})");
            }

            // Shown even when no link matched.
            await DialogHelper.ShowMessageAsync("All Done");
        }
    }
}
