/*
 * Defines the common shape of a document backed by an IStorageFile: its view model, short and full
 * file names, a changed flag, async load and save, and notifications raised before and after a
 * property changes.
 */
using System.ComponentModel;
using Avalonia.Platform.Storage;
using Weave.ViewModels;

namespace Weave.Models;

public interface IBaseDocument
{
    /// <summary>
    /// Init-only, so the view model is fixed once the document is created.
    /// </summary>
    ViewModelBase ViewModel { get; init; }
    string FileName { get; }
    string FullFileName { get; }
    bool IsChanged { get; set; }
    IStorageFile File { get; set; }

    Task LoadAsync();
    Task SaveAsync();

    event PropertyChangedEventHandler PropertyChanged;
    event PropertyChangingEventHandler PropertyChanging;
}
