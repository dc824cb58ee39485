/*
 * Commands for a script editor: create, open, save, save-as, close, compile and run a Script. The
 * open and save dialogs start in the folder bookmarked for scripts in settings. Run executes the
 * current script against the parent view model's selected document.
 */
using System;
using System.Linq;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using Weave.Models;
using Weave.Services;
using Weave.Utils;

namespace Weave.ViewModels
{
    public partial class ScriptEditorViewModel : ViewModelBase
    {
        [ObservableProperty] private MainViewModel? _parentViewModel;
        [ObservableProperty] private Script? _script;

        [RelayCommand] private Task NewScript()
        {
            // The script keeps a reference back to this view model, as the opened script does too.
            Script = new Script { ViewModel = this };
            return Task.CompletedTask;
        }

        [RelayCommand]
        private async Task OpenScript()
        {
            var scriptsFolder = await DialogHelper.GetBookmarkFolderAsync(
                this, Settings.Scripts?.Bookmark);

            var selectedFiles = await DialogHelper.OpenFileDialogAsync(
                this,
                "Open File",
                allowMultiple: true,
                scriptsFolder,
                FileUtils.Scripts);

            // Several files may be picked but only the last is opened. A cancelled or empty
            // selection does nothing.
            var selectedFile = selectedFiles?.LastOrDefault();
            if (selectedFile == null) return;

            var script = new Script { File = selectedFile, ViewModel = this };
            // Loaded before being assigned, so the view only sees the script once its content is
            // in.
            await script.LoadAsync();
            Script = script;
        }

        [RelayCommand]
        private async Task SaveScript()
        {
            if (Script == null) return;

            // Save asks for a file only when the script has none yet; Save As always asks.
            // Cancelling the dialog keeps the current file and saves nothing.
            if (Script.File == null)
            {
                var scriptsFolder = await DialogHelper.GetBookmarkFolderAsync(
                    this, Settings.Scripts?.Bookmark);

                var file = await DialogHelper.SaveFileDialogAsync(
                    this,
                    "Save File",
                    scriptsFolder,
                    FileUtils.Scripts,
                    Script.FileName);

                if (file == null) return;
                Script.File = file;
            }

            await Script.SaveAsync();
        }

        [RelayCommand]
        private async Task SaveAsScript()
        {
            if (Script == null) return;

            var scriptsFolder = await DialogHelper.GetBookmarkFolderAsync(
                this, Settings.Scripts?.Bookmark);

            var file = await DialogHelper.SaveFileDialogAsync(
                this,
                "Save File",
                scriptsFolder,
                FileUtils.Scripts,
                Script.FileName);

            if (file == null) return;
            Script.File = file;
            await Script.SaveAsync();
        }

        [RelayCommand] private Task CloseScript()
        {
            // Drops the current script without saving it.
            Script = null;
            return Task.CompletedTask;
        }

        [RelayCommand]
        private void CompileScript()
        {
            if (Script == null) return;
            Script.Compile();
        }

        [RelayCommand]
        private async Task RunScript()
        {
            var document = ParentViewModel?.SelectedDocument;
            // Does nothing unless there is both a script and a selected document.
            if (Script == null || document == null) return;

            await Script.ExecuteAsync(this, document);
        }
    }
}
