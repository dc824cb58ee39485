/*
 * Edits a single presentation template at a time: it creates, opens, saves and closes it, and
 * shows its validation messages in Errors. New and Open both give the template a back-reference to
 * this view model and then run Check, so Errors always matches the newly loaded template. Save
 * prompts for a file only when the template has none, while SaveAs always prompts.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using PowerpointGen;
using Weave.Services;
using Weave.Utils;

namespace Weave.ViewModels
{
    public partial class PresentationEditorViewModel : ViewModelBase
    {
        [ObservableProperty] private MainViewModel? _parentViewModel;
        [ObservableProperty] private PresentationTemplate? _template;

        [ObservableProperty]
        private string _errors = "";

        [RelayCommand]
        private async Task New()
        {
            Template = new PresentationTemplate() { ViewModel = this };
            await Check();
        }

        [RelayCommand]
        private async Task Open()
        {
            var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Presentations?.Bookmark);
            var files = await DialogHelper.OpenFileDialogAsync(this, "Open File", true, folder, FileUtils.TextFiles);
            // The dialog allows several files to be selected, but only the last one is opened.
            var file = files?.LastOrDefault();
            if (file is null) return;
            var document = new PresentationTemplate() { File = file, ViewModel = this };
            // The template is loaded before it is assigned, so if LoadAsync throws, the previous
            // Template stays in place.
            await document.LoadAsync();
            Template = document;
            await Check();
        }

        [RelayCommand]
        private async Task Save()
        {
            if (Template is null) return;
            if (Template.File is null)
            {
                var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Presentations?.Bookmark);
                var file = await DialogHelper.SaveFileDialogAsync(this, "Save File", folder, FileUtils.TextFiles, Template.FileName);
                // If the save dialog is cancelled, nothing is written and File stays null.
                if (file is null) return;
                Template.File = file;
            }

            await Template.SaveAsync();
        }

        [RelayCommand]
        private async Task SaveAs()
        {
            if (Template is null) return;
            var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Presentations?.Bookmark);
            var file = await DialogHelper.SaveFileDialogAsync(this, "Save File", folder, FileUtils.TextFiles, Template.FileName);
            if (file is null) return;
            Template.File = file;
            await Template.SaveAsync();
        }

        [RelayCommand]
        private Task Check()
        {
            // With no template, Errors keeps its previous text.
            if (Template is not null)
            {
                var errors = Template.Check();
                // For example, the two errors "A" and "B" are shown as "A\nB".
                Errors = errors.Any() ? string.Join("\n", errors) : "No Errors Found";
            }
            return Task.CompletedTask;
        }

        [RelayCommand]
        private Task Close()
        {
            // Errors is not reset here, so it still holds the closed template's last check result.
            Template = null;
            return Task.CompletedTask;
        }
    }
}
