using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Weave.AI.Storage;

/// <summary>One turn as it is written to disk. Plain data: never reaches the UI.</summary>
public sealed class PersistedChatMessage
{
    /// <summary>
    /// The role is stored as the enum name, not its number. ToTurns parses it back by name, so
    /// reordering ChatRole leaves saved files readable.
    /// </summary>
    public string Role { get; set; } = nameof(ChatRole.User);
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// A saved chat. The file name is <see cref="Id"/> alone, so renaming the chat
/// is a json change and never a file move.
/// </summary>
public sealed class ChatHistoryEntry : ObservableBase
{
    /// <summary>
    /// The "N" format is 32 hex digits with no hyphens or braces, so it can be used directly as a
    /// file name.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N");
    private string _title = "New Chat";
    /// <summary>
    /// These defaults apply only when the json lacks the field. Otherwise deserialization
    /// overwrites them with the saved values.
    /// </summary>
    private DateTimeOffset _createdAt = DateTimeOffset.Now;
    private DateTimeOffset _updatedAt = DateTimeOffset.Now;
    private string _engineName = string.Empty;
    private string _modelName = string.Empty;
    private bool _isRenaming;

    /// <summary>
    /// Stable, and the file name on disk.
    /// Renaming edits <see cref="Title"/> alone, never the file name.
    /// </summary>
    public string Id { get => _id; set => SetField(ref _id, value); }
    public string Title { get => _title; set => SetField(ref _title, value); }
    public DateTimeOffset CreatedAt { get => _createdAt; set => SetField(ref _createdAt, value); }
    public DateTimeOffset UpdatedAt { get => _updatedAt; set => SetField(ref _updatedAt, value); }

    /// <summary>The engine the chat was saved with.</summary>
    public string EngineName { get => _engineName; set => SetField(ref _engineName, value); }

    /// <summary>The model the chat was saved with.</summary>
    public string ModelName { get => _modelName; set => SetField(ref _modelName, value); }

    public List<PersistedChatMessage> Messages { get; set; } = new();

    /// <summary>Rename edit-box state, not persisted.</summary>
    [JsonIgnore]
    public bool IsRenaming
    {
        get => _isRenaming;
        set => SetField(ref _isRenaming, value);
    }
}

/// <summary>
/// Saves, lists and deletes chats as .chat.json files in one folder.
/// </summary>
public sealed class ChatHistoryStore
{
    public const string FileExtension = ".chat.json";

    /// <summary>The folder every saved chat lives in.</summary>
    public string HistoryFolder { get; }

    /// <summary>
    /// One list, save or delete at a time per store instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ChatHistoryStore(string folder = null)
    {
        HistoryFolder = folder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Weave",
            "ChatHistory");
    }

    private void EnsureFolder()
    {
        if (!Directory.Exists(HistoryFolder))
            Directory.CreateDirectory(HistoryFolder);
    }

    /// <summary>
    /// For example, id "abc" maps to "abc.chat.json" in HistoryFolder.
    /// </summary>
    private string PathFor(string id) => Path.Combine(HistoryFolder, id + FileExtension);

    /// <summary>Every saved chat, most recently updated first.</summary>
    public async Task<IReadOnlyList<ChatHistoryEntry>> ListAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Creating the folder here means a first listing on a fresh install returns an empty
            // list instead of throwing.
            EnsureFolder();

            var entries = new List<ChatHistoryEntry>();
            // Only top-level *.chat.json files match. attached_files.json and the RuleSets
            // subfolder are never read as chats.
            foreach (var file in Directory.EnumerateFiles(HistoryFolder, "*" + FileExtension))
            {
                try
                {
                    var json = await File.ReadAllTextAsync(file, ct).ConfigureAwait(false);
                    var entry = JsonConvert.DeserializeObject<ChatHistoryEntry>(json);
                    if (entry != null)
                        entries.Add(entry);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A corrupt or half-written file is skipped rather than failing the whole list.
                }
            }

            // The order relies on SaveAsync stamping UpdatedAt, so the most recently saved chat
            // comes first.
            return entries.OrderByDescending(e => e.UpdatedAt).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SaveAsync(ChatHistoryEntry entry, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            EnsureFolder();
            // Stamped before serializing so the file and the caller's entry carry the same time.
            // This changes the caller's object.
            entry.UpdatedAt = DateTimeOffset.Now;

            var json = JsonConvert.SerializeObject(entry, Formatting.Indented);

            // Overwrites any existing file for the same Id.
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
            // A missing file is a no-op, so deleting twice or deleting an unsaved chat does not
            // throw.
            if (File.Exists(path))
                File.Delete(path);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Snapshot of the transcript as it stands now, stamped with the current engine type/model name.</summary>
    public static ChatHistoryEntry FromTurns(IEnumerable<ChatMessage> turns, string engineName, string modelName, string title)
    {
        // Each call gets a fresh Id. Saving a second snapshot of the same chat makes a new file
        // unless the caller copies the old Id over.
        var entry = new ChatHistoryEntry
        {
            Title = string.IsNullOrWhiteSpace(title) ? "New Chat" : title,
            EngineName = engineName,
            ModelName = modelName,
        };

        foreach (var turn in turns)
            entry.Messages.Add(new PersistedChatMessage { Role = turn.Role.ToString(), Content = turn.Content ?? string.Empty });

        return entry;
    }

    public static IReadOnlyList<ChatMessage> ToTurns(ChatHistoryEntry entry)
    {
        var turns = new List<ChatMessage>();

        foreach (var message in entry.Messages)
        {
            // Matching ignores case. A null, empty or unknown role falls back to User instead of
            // dropping the turn. Enum.TryParse also accepts numeric strings.
            var role = Enum.TryParse<ChatRole>(message.Role, ignoreCase: true, out var parsed)
                ? parsed
                : ChatRole.User;

            turns.Add(new ChatMessage(role, message.Content ?? string.Empty));
        }

        return turns;
    }
}
