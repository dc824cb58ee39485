using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Weave.AI.Storage;

/// <summary>
/// One row in the shared Attached Files list. A path, not a blob:
/// the files already live on disk, this only remembers
/// where they are.
/// </summary>
public sealed class ChatAttachment : ObservableBase
{
    private string _path = string.Empty;
    private string _displayName = string.Empty;

    /// <summary>
    /// The absolute path to the file on disk.
    /// </summary>
    public string Path
    {
        get => _path;
        set => SetField(ref _path, value);
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    /// <summary>
    /// Whether the file is still on disk; checked on every read, since a
    /// file can be deleted or moved while it sits in the list.
    /// </summary>
    [JsonIgnore]
    public bool Exists => !string.IsNullOrEmpty(Path) && File.Exists(Path);
}

/// <summary>
/// Loads and saves the shared Attached Files list. One flat file directly under the
/// ChatHistory folder: this list is not per chat.
/// </summary>
public sealed class ChatAttachmentStore
{
    public const string FileName = "attached_files.json";

    private readonly string _filePath;
    /// <summary>
    /// One load or save runs at a time per store instance. A second instance pointed at the same
    /// file does not share this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ChatAttachmentStore(string folder = null)
    {
        // The default folder is the same one ChatHistoryStore uses. This file does not match the
        // "*.chat.json" pattern, so chat listing never picks it up.
        var historyFolder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Weave",
            "ChatHistory");

        _filePath = Path.Combine(historyFolder, FileName);
    }

    private void EnsureFolder()
    {
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Returns the saved list, or an empty one when there is nothing to
    /// load yet - a missing file is the normal first-run case, not an
    /// error, and a corrupt one is treated the same way rather than
    /// surfacing half a list.
    /// </summary>
    public async Task<IReadOnlyList<ChatAttachment>> LoadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_filePath))
                return Array.Empty<ChatAttachment>();

            var json = await File.ReadAllTextAsync(_filePath, ct).ConfigureAwait(false);
            // A file holding the JSON literal null deserializes to null, which becomes an empty
            // list here.
            return JsonConvert.DeserializeObject<List<ChatAttachment>>(json) ?? new List<ChatAttachment>();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Array.Empty<ChatAttachment>();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(
        IEnumerable<ChatAttachment> attachments, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The folder may not exist yet on the very first save.
            EnsureFolder();

            var json = JsonConvert.SerializeObject(attachments, Formatting.Indented);
            // Replaces the whole file, so callers must pass the full list and not just the
            // changes.
            await File.WriteAllTextAsync(_filePath, json, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
