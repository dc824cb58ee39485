/*
 * Edits a file link: one or more file paths, a display name and an inline flag. It can start from
 * an existing path. Browse replaces the list with the picked files, each stored as a path relative
 * to the owner. Ok accepts only when at least one file is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Weave.Services;

namespace Weave.ViewModels;

public partial class FileLinkEditorViewModel : ViewModelBase, IDialogViewModel
{
    private const string MultipleFilesLabel = "(multiple files)";

    /// <summary>
    /// Relative paths are worked out against _owner, while the picker itself opens on this dialog.
    /// </summary>
    private readonly ViewModelBase _owner;
    private readonly IStorageFolder? _initialFolder;
    private readonly bool _allowMultiple;

    [ObservableProperty]
    private string _fileName;

    [ObservableProperty]
    private bool _inline;

    public List<FileEntry> Files { get; } = new List<FileEntry>();

    public FileLinkEditorViewModel(ViewModelBase owner, IStorageFolder? initialFolder, bool allowMultiple, string? path, string? fileName, bool inline)
    {
        _owner = owner;
        _initialFolder = initialFolder;
        _allowMultiple = allowMultiple;
        _fileName = fileName ?? string.Empty;
        _inline = inline;
        // With no path the list starts empty, so Ok returns false until Browse adds a file.
        if (!string.IsNullOrEmpty(path))
            Files.Add(new FileEntry(path, _fileName));
    }

    [RelayCommand]
    private async Task Browse()
    {
        var files = (await DialogHelper.OpenFileDialogAsync(this, "Select File", _allowMultiple, _initialFolder, Array.Empty<FilePickerFileType>()))?.ToList();
        // A cancelled or empty pick leaves the current files and name unchanged.
        if (files == null || files.Count == 0)
            return;

        Files.Clear();
        foreach (var file in files)
        {
            var relativePath = await DialogHelper.GetRelativePathAsync(_owner, file);
            // The display name drops the extension, e.g. "notes.md" becomes "notes".
            Files.Add(new FileEntry(relativePath, Path.GetFileNameWithoutExtension(file.Name)));
        }
        // Files holds at least one entry here; with two or more files the placeholder label
        // replaces a single name.
        FileName = Files.Count > 1 ? MultipleFilesLabel : Files[0].FileName;
    }

    public Task<bool> Ok() => Task.FromResult(Files.Count > 0);

    public Task<bool> Cancel() => Task.FromResult(true);

    public record FileEntry(string Path, string FileName);
}
