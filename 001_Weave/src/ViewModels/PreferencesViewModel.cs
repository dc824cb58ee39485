/*
 * Lets the user edit the shared Settings in a dialog and then either keep or undo the changes. The
 * constructor stores a JSON snapshot of Settings; Ok saves the current values, while Cancel writes
 * the snapshot back into the same Settings instance. Every folder command passes the current
 * bookmark and a setter lambda to SelectFolder, which opens the picker and stores the chosen
 * folder's bookmark.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Newtonsoft.Json;
using Weave.Models;
using Weave.Services;
using Weave.Utils;

namespace Weave.ViewModels;

public partial class PreferencesViewModel : ViewModelBase, IDialogViewModel
{
    /// <summary>
    /// Called by the Close command; when it is null, Close does nothing.
    /// </summary>
    [ObservableProperty] private Action? _onClose;

    /// <summary>
    /// Snapshot of Settings taken when the dialog is created, which Cancel restores.
    /// </summary>
    private readonly string _saved;

    public PreferencesViewModel() => _saved = JsonConvert.SerializeObject(Settings);

    public async Task<bool> Ok()
    {
        await Save();
        return true;
    }

    public Task<bool> Cancel()
    {
        // Replace makes nested objects and lists get rebuilt from the snapshot. Newtonsoft's
        // default would reuse them, so a list would get the saved items appended after the edited
        // ones instead of being reset.
        JsonConvert.PopulateObject(_saved, Settings, new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        return Task.FromResult(true);
    }

    [RelayCommand]
    private async Task Save()
    {
        await Settings.SaveAsync(this);
    }

    [RelayCommand]
    private async Task Close()
    {
        OnClose?.Invoke();
    }

    private async Task SelectFolder(string? bookmark, Action<BookmarkFolder?> callback)
    {
        // The stored bookmark is resolved to a folder so the picker starts where the setting
        // currently points.
        var folder = await DialogHelper.GetBookmarkFolderAsync(this, bookmark);
        var result = await DialogHelper.OpenFolderDialogAsync(this, "Select Folder", folder);
        // If the picker is dismissed, the callback is not called and the setting keeps its old
        // value.
        if (result is not null)
        {
            string bookmarkStr = await result.SaveBookmarkAsync();
            // A blank bookmark string clears the setting through callback(null) instead of storing
            // a folder that cannot be reopened.
            if (!string.IsNullOrWhiteSpace(bookmarkStr))
                callback(new BookmarkFolder(bookmarkStr, result.Path.LocalPath));
            else
                callback(null);
        }
    }

    [RelayCommand]
    private async Task SelectDocumentPath()
    {
        // For example, picking a folder here replaces Settings.Documents with a new BookmarkFolder
        // holding that folder's bookmark and local path.
        await SelectFolder(Settings.Documents?.Bookmark, bookmark => Settings.Documents = bookmark);
    }

    [RelayCommand]
    private async Task SelectBlockPath()
    {
        await SelectFolder(Settings.Blocks?.Bookmark, bookmark => Settings.Blocks = bookmark);
    }

    [RelayCommand]
    private async Task SelectScriptPath()
    {
        await SelectFolder(Settings.Scripts?.Bookmark, bookmark => Settings.Scripts = bookmark);
    }

    [RelayCommand]
    private async Task SelectFormulaePath()
    {
        await SelectFolder(Settings.Formulae?.Bookmark, bookmark => Settings.Formulae = bookmark);
    }

    [RelayCommand]
    private async Task SelectProfilePath()
    {
        await SelectFolder(Settings.Profiles?.Bookmark, bookmark => Settings.Profiles = bookmark);
    }

    [RelayCommand]
    private async Task SelectThemePath()
    {
        await SelectFolder(Settings.Themes?.Bookmark, bookmark => Settings.Themes = bookmark);
    }

    [RelayCommand]
    private async Task SelectDictionaryPath()
    {
        await SelectFolder(Settings.Dictionaries?.Bookmark, bookmark => Settings.Dictionaries = bookmark);
    }

    [RelayCommand]
    private async Task SelectTranslationPath()
    {
        await SelectFolder(Settings.Translations?.Bookmark, bookmark => Settings.Translations = bookmark);
    }

    [RelayCommand]
    private async Task SelectPresentationTemplatePath()
    {
        await SelectFolder(Settings.Presentations?.Bookmark, bookmark => Settings.Presentations = bookmark);
    }

    [RelayCommand]
    private async Task SelectChatPath()
    {
        await SelectFolder(Settings.Chats?.Bookmark, bookmark => Settings.Chats = bookmark);
    }
}
