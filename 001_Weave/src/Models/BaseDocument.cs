/*
 * Base for documents stored in a file. LoadAsync and SaveAsync open the file's stream and hand a
 * reader or writer to the subclass's DoLoadAsync or DoSaveAsync. File must be set before either
 * call. FileName and FullFileName are derived from it.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using Weave.ViewModels;

namespace Weave.Models;

public abstract partial class BaseDocument : ObservableObject, IBaseDocument
{
    public ViewModelBase ViewModel { get; init; } = null!;

    /// <summary>
    /// Setting File also raises change notifications for FileName and FullFileName, which are
    /// computed from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FileName), nameof(FullFileName))]
    private IStorageFile _file = null!;

    [ObservableProperty]
    private bool _isChanged;

    public string FileName => Path.GetFileNameWithoutExtension(File?.Name ?? "");

    /// <summary>
    /// This is empty when the file has no local path.
    /// </summary>
    public string FullFileName => File?.TryGetLocalPath() ?? "";

    public async Task LoadAsync()
    {
        await using var stream = await File.OpenReadAsync();
        using var reader = new StreamReader(stream);
        await DoLoadAsync(reader);
    }

    public async Task SaveAsync()
    {
        // Using declarations are disposed in reverse order, so the writer is disposed first and
        // flushes its buffer into the stream before the stream closes.
        await using var stream = await File.OpenWriteAsync();
        await using var writer = new StreamWriter(stream);
        await DoSaveAsync(writer);
    }

    protected abstract Task DoLoadAsync(StreamReader reader);

    protected abstract Task DoSaveAsync(StreamWriter writer);
}
