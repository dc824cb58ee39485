using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Weave.AI.Storage;

/// <summary>
/// A reusable rule set: a named, saved block of instructions the model
/// draws on. Like a chat, the file name is <see cref="Id"/> alone,
/// so renaming edits <see cref="Name"/> and never the file name.
/// </summary>
public sealed class RuleSet : ObservableBase
{
    private string _id = Guid.NewGuid().ToString("N");
    private string _name = "Unnamed";
    private string _content = string.Empty;
    private DateTimeOffset _createdAt = DateTimeOffset.Now;
    private DateTimeOffset _updatedAt = DateTimeOffset.Now;
    /// <summary>
    /// Not written to disk, so every rule set read by ListAsync starts inactive.
    /// </summary>
    private bool _isActive;
    private bool _isRenaming;

    /// <summary>Stable, and the file name on disk. Renaming edits <see cref="Name"/> alone.</summary>
    public string Id { get => _id; set => SetField(ref _id, value); }
    public string Name { get => _name; set => SetField(ref _name, value); }
    public string Content { get => _content; set => SetField(ref _content, value); }
    public DateTimeOffset CreatedAt { get => _createdAt; set => SetField(ref _createdAt, value); }
    public DateTimeOffset UpdatedAt { get => _updatedAt; set => SetField(ref _updatedAt, value); }

    /// <summary>
    /// Runtime-only, not persisted: whether this rule set is currently
    /// folded into the system prompt.
    /// </summary>
    [JsonIgnore]
    public bool IsActive
    {
        get => _isActive;
        set => SetField(ref _isActive, value);
    }

    /// <summary>
    /// Runtime-only, not persisted: true while this rule set's list row is
    /// in inline rename mode (its name displayed in an editable field
    /// instead of a plain label).
    /// </summary>
    [JsonIgnore]
    public bool IsRenaming
    {
        get => _isRenaming;
        set => SetField(ref _isRenaming, value);
    }
}

/// <summary>
/// Saves, lists and deletes rule sets as .ruleset.json files in a
/// RuleSets subfolder of the chat history folder.
/// </summary>
public sealed class RuleSetStore
{
    public const string FileExtension = ".ruleset.json";

    /// <summary>The folder every saved rule set lives in.</summary>
    public string Folder { get; }

    /// <summary>
    /// One list, save or delete at a time per store instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RuleSetStore(string folder = null)
    {
        // This subfolder sits under ChatHistory. The chat store lists only its top directory, so
        // these files never show up as chats.
        Folder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Weave",
            "ChatHistory",
            "RuleSets");
    }

    private void EnsureFolder()
    {
        if (!Directory.Exists(Folder))
            Directory.CreateDirectory(Folder);
    }

    /// <summary>
    /// For example, id "abc" maps to "abc.ruleset.json" in Folder.
    /// </summary>
    private string PathFor(string id) => Path.Combine(Folder, id + FileExtension);

    /// <summary>Every saved rule set, alphabetical by name.</summary>
    public async Task<IReadOnlyList<RuleSet>> ListAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Creating the folder here means the first listing returns an empty list instead of
            // throwing.
            EnsureFolder();

            var entries = new List<RuleSet>();
            foreach (var file in Directory.EnumerateFiles(Folder, "*" + FileExtension))
            {
                try
                {
                    var json = await File.ReadAllTextAsync(file, ct).ConfigureAwait(false);
                    var entry = JsonConvert.DeserializeObject<RuleSet>(json);
                    if (entry != null)
                        entries.Add(entry);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A corrupt or half-written file is skipped rather than failing the whole list, same as ChatHistoryStore.ListAsync.
                }
            }

            // Ordered by name, ignoring case. OrderBy is stable, so sets with equal names keep the
            // order the file system returned them in.
            return entries.OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Writes <paramref name="entry"/> to its own <see cref="RuleSet.Id"/>-keyed file, stamping <see cref="RuleSet.UpdatedAt"/> to now.</summary>
    public async Task SaveAsync(RuleSet entry, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureFolder();
            // Stamped before serializing so file and object agree. UpdatedAt does not affect list
            // order, which is by name.
            entry.UpdatedAt = DateTimeOffset.Now;

            var json = JsonConvert.SerializeObject(entry, Formatting.Indented);

            await File.WriteAllTextAsync(PathFor(entry.Id), json, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string id, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var path = PathFor(id);
            // A missing file is a no-op, so a repeated delete does not throw.
            if (File.Exists(path))
                File.Delete(path);
        }
        finally
        {
            _gate.Release();
        }
    }
}
