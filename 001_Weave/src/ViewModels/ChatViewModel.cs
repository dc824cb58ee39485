using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Weave.AI;
using Weave.AI.OAuth;
using Weave.AI.Storage;
using Weave.AI.Tools;
using Weave.Models;
using Weave.Services;

namespace Weave.ViewModels;

public partial class ChatViewModel : ViewModelBase
{
    [ObservableProperty] private ObservableCollection<ChatTurn> _turns = new();
    [ObservableProperty] private string _input = string.Empty;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;

    [ObservableProperty] private ILlmEngine? _engine;
    [ObservableProperty] private ObservableCollection<LlmEngineDescriptor> _availableEngines = new();
    [ObservableProperty] private LlmEngineDescriptor? _selectedEngineDescriptor;
    [ObservableProperty] private ObservableCollection<string> _availableModels = new();
    [ObservableProperty] private string? _selectedModel;

    public IList<LlmTool> Tools { get; } = new List<LlmTool>();

    [ObservableProperty] private ObservableCollection<ChatHistoryEntry> _history = new();
    [ObservableProperty] private ChatHistoryEntry? _currentChat;
    [ObservableProperty] private bool _isHistoryPanelVisible = true;

    [ObservableProperty] private ObservableCollection<ChatAttachment> _attachments = new();

    [ObservableProperty] private ObservableCollection<RuleSet> _ruleSets = new();
    [ObservableProperty] private RuleSet? _activeRuleSet;
    [ObservableProperty] private RuleSet? _selectedRuleSet;
    public RuleSetStore RuleSetStore { get; } = new();
    private readonly ChatHistoryStore _historyStore = new();
    private readonly ChatAttachmentStore _attachmentStore = new();
    private readonly List<string> _promptHistory = new();
    private int _historyCursor = -1;

    public ChatViewModel()
    {
        var auth = new LocalCallbackOAuth2Authenticator();
        var store = new JsonTokenStore();
        var claudePrompt = new DialogClaudeCodePromptHandler(this);
        AvailableEngines = new ObservableCollection<LlmEngineDescriptor>
        {
            new(
                "Ollama (local)",
                () => new OllamaEngine(model: "qwen3-vl:30b", baseUrl: "http://localhost:11434")),
            new(
                "OpenAI ChatGPT",
                () => new OpenAIChatGptEngine(
                    authenticator: auth,
                    tokenStore: store,
                    model: "gpt-5.5",
                    clientId: Settings.ChatGptClientId,
                    issuer: Settings.ChatGptIssuer,
                    apiBaseUrl: Settings.ChatGptApiBaseUrl)),
            new(
                "Anthropic Claude",
                () => new AnthropicClaudeEngine(
                    tokenStore: store,
                    prompt: claudePrompt,
                    clientId: Settings.ClaudeClientId,
                    authorizeEndpoint: Settings.ClaudeAuthorizeEndpoint,
                    tokenEndpoint: Settings.ClaudeTokenEndpoint,
                    apiBaseUrl: Settings.ClaudeApiBaseUrl))
        };

        // This assignment fires OnSelectedEngineDescriptorChanged, which builds the first engine.
        SelectedEngineDescriptor = AvailableEngines[0];
        // Fire-and-forget; each loader swallows its own failures.
        _ = LoadHistoryAsync();
        _ = LoadAttachmentsAsync();
        _ = LoadRuleSetsAsync();
    }

    /// <summary>
    /// Loads saved rule sets at startup. Swallows any failure so the panel
    /// still works with an empty list.
    /// </summary>
    public async Task LoadRuleSetsAsync()
    {
        try
        {
            IReadOnlyList<RuleSet> sets = await RuleSetStore.ListAsync().ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Replacing the collection fires OnRuleSetsChanged, which moves the item handlers
                // over to the new list.
                RuleSets = new ObservableCollection<RuleSet>(sets);
                // This runs inside the same dispatch as the load, because it needs the loaded
                // list. RestoreFromSession calls it too, so whichever runs after the load takes
                // effect.
                RestoreActiveRuleSetFromSession();
            });
        }
        catch
        {
            // Store unavailable — leave the collection empty; the chat send
            // loop still works without rules attached.
        }
    }

    private void RestoreActiveRuleSetFromSession()
    {
        var name = Session?.ActiveRuleSetName;
        if (string.IsNullOrEmpty(name)) return;
        // The name matches case-insensitively. No match sets ActiveRuleSet to null.
        ActiveRuleSet = RuleSets.FirstOrDefault(
            r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    private void OnRuleSetsCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Items added or removed later get their handler attached or detached here, so their
        // IsActive toggles still reach OnRuleSetPropertyChanged.
        if (e.NewItems is not null)
            foreach (RuleSet item in e.NewItems)
                item.PropertyChanged += OnRuleSetPropertyChanged;
        if (e.OldItems is not null)
            foreach (RuleSet item in e.OldItems)
                item.PropertyChanged -= OnRuleSetPropertyChanged;
    }

    private void OnRuleSetPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(RuleSet.IsActive)) return;
        if (sender is not RuleSet rs) return;

        // Mutual exclusion across the collection — flipping IsActive on one
        // peer flips it off on the others so only a single active set is read
        // at a time.
        if (rs.IsActive && !ReferenceEquals(rs, ActiveRuleSet))
            ActiveRuleSet = rs;
        else if (!rs.IsActive && ReferenceEquals(rs, ActiveRuleSet))
            ActiveRuleSet = null;
    }

    private async Task LoadHistoryAsync()
    {
        try
        {
            IReadOnlyList<ChatHistoryEntry> entries = await _historyStore.ListAsync().ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                History = new ObservableCollection<ChatHistoryEntry>(entries);
            });
        }
        catch
        {
            // Store unavailable — leave the collection empty.
        }
    }

    private async Task LoadAttachmentsAsync()
    {
        try
        {
            IReadOnlyList<ChatAttachment> saved = await _attachmentStore.LoadAsync().ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                Attachments = new ObservableCollection<ChatAttachment>(saved);
            });
        }
        catch
        {
            // Store unavailable — leave the list empty.
        }
    }

    private async Task PersistAttachmentsAsync()
    {
        try { await _attachmentStore.SaveAsync(Attachments); }
        catch { }
    }

    private bool _restored;

    /// <summary>
    /// Pushes the saved engine + model onto this chat tab. Runs only once —
    /// guards on a flag so a later call can't override the user's choice.
    /// </summary>
    public void RestoreFromSession()
    {
        // The flag is set before the session check, so a call made while Session is null still
        // uses up the single restore.
        if (_restored) return;
        _restored = true;

        Session? session = Session;
        if (session is null) return;
        RestoreActiveRuleSetFromSession();
        var savedEngine = session.ChatEngineName;
        if (string.IsNullOrEmpty(savedEngine)) return;

        LlmEngineDescriptor? match = AvailableEngines.FirstOrDefault(d => d.Name == savedEngine);
        if (match is null || ReferenceEquals(match, SelectedEngineDescriptor)) return;

        try
        {
            // The suppress flag keeps PersistSelectionToSession from writing the previous engine's
            // model over the saved ChatModel. RefreshAvailableModelsAsync then reads that saved
            // model to choose the selection.
            _suppressSessionPersist = true;
            SelectedEngineDescriptor = match;
        }
        finally
        {
            _suppressSessionPersist = false;
        }
    }

    private void PersistSelectionToSession()
    {
        if (_suppressSessionPersist) return;
        Session? session = Session;
        if (session is null) return;

        // Persist the engine *type* and the user's model preference.
        // SelectedModel is the source of truth.
        string engineType = SelectedEngineDescriptor?.Name ?? string.Empty;
        string model = SelectedModel ?? string.Empty;
        // Nothing is saved when the session already holds these values.
        if (session.ChatEngineName == engineType && session.ChatModel == model) return;

        session.ChatEngineName = engineType;
        session.ChatModel = model;
        _ = session.SaveAsync(this);
    }

    private bool _suppressSessionPersist;
    private bool _suppressCurrentChatChange;

    private async Task RefreshAvailableModelsAsync()
    {
        if (Engine is null) return;
        try
        {
            // ConfigureAwait(false) can resume off the UI thread, which is why the updates below
            // are dispatched.
            IReadOnlyList<string> models = await Engine.GetAvailableModelsAsync().ConfigureAwait(false);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The suppress flag stops OnSelectedModelChanged from persisting while the list is
                // rebuilt. Engine.Model is set explicitly below instead.
                _suppressModelSelection = true;
                try
                {
                    AvailableModels = new ObservableCollection<string>(models);

                    // Prefer the user's saved pick (only if it's actually in
                    // the freshly listed models — otherwise SelectedModel
                    // would be a name the engine doesn't recognise); fall
                    // back to the engine's own default; finally grab the
                    // first listed entry.
                    string? savedModel = Session?.ChatModel;
                    string? engineDefault = Engine?.Model;
                    // Say the saved model is "a" and the list is ["b", "a"]: the result is "a". If
                    // "a" is missing, the engine default is used if listed, otherwise "b". An
                    // empty list gives null, and Engine.Model stays as it was.
                    SelectedModel =
                        !string.IsNullOrEmpty(savedModel) && AvailableModels.Contains(savedModel) ? savedModel :
                        engineDefault is not null && AvailableModels.Contains(engineDefault) ? engineDefault :
                        AvailableModels.FirstOrDefault();

                    if (Engine is not null && SelectedModel is not null)
                        Engine.Model = SelectedModel;
                }
                finally
                {
                    _suppressModelSelection = false;
                }
            });
        }
        catch (Exception ex)
        {
            await Dispatcher.UIThread.InvokeAsync(() => StatusMessage = $"Could not list models: {ex.Message}");
        }
    }

    private CancellationTokenSource? _cts;
    private bool _suppressModelSelection;

    /// <summary>
    /// Starter guidance describing how document-edit tools should be chosen. Sent as
    /// an extra system message so every engine sees the same rules, regardless of
    /// per-model tool descriptions.
    /// </summary>
    private const string ToolSelectionGuidance =
        "Document-edit tool selection:\n" +
        "- For multiple small word- or phrase-level edits to the active document (typos, grammar, copy-edits, style/wording tweaks, proofreading), prefer `progressive_diff_review` so the user can accept, skip, or edit each change individually.\n" +
        "- Use `show_diff` only for full-document rewrites or regenerations where an all-or-nothing accept is appropriate.\n" +
        "- Use `replace_selection` only when the user has clearly identified a specific selection or span to replace.\n" +
        "When in doubt between `show_diff` and `progressive_diff_review`, choose `progressive_diff_review`.";

    partial void OnSelectedEngineDescriptorChanged(LlmEngineDescriptor? value)
    {
        if (value is null)
        {
            Engine = null;
            return;
        }

        try
        {
            // Each selection builds a new engine. On failure Engine stays null, so Send does
            // nothing.
            Engine = value.Factory();
            StatusMessage = null;
        }
        catch (Exception ex)
        {
            Engine = null;
            StatusMessage = $"Engine init failed: {ex.Message}";
            // Returning here skips persisting the selection and listing models for an engine that
            // failed to build.
            return;
        }

        PersistSelectionToSession();
        _ = RefreshAvailableModelsAsync();
    }

    partial void OnSelectedModelChanged(string? value)
    {
        // Null is ignored, so an emptied model list never clears the engine's model.
        if (_suppressModelSelection || value is null || Engine is null) return;
        Engine.Model = value;
        PersistSelectionToSession();
    }

    partial void OnCurrentChatChanged(ChatHistoryEntry? oldValue, ChatHistoryEntry? newValue)
    {
        // While suppressed, the assignment below cannot re-enter this handler and loop.
        if (_suppressCurrentChatChange) return;

        // Switching chats mid-stream would mix turns; revert the selection.
        if (IsBusy)
        {
            try
            {
                _suppressCurrentChatChange = true;
                CurrentChat = oldValue;
            }
            finally
            {
                _suppressCurrentChatChange = false;
            }
            return;
        }

        // Null is ignored here; NewChat clears Turns itself.
        if (newValue is null) return;

        Turns.Clear();
        foreach (PersistedChatMessage m in newValue.Messages)
        {
            // Role names are matched case-insensitively, and any unknown role is shown as User.
            ChatRole role = Enum.TryParse(m.Role, true, out ChatRole parsed) ? parsed : ChatRole.User;
            Turns.Add(new ChatTurn { Role = role, Content = m.Content ?? string.Empty });
        }

        if (!string.IsNullOrEmpty(newValue.EngineName))
        {
            LlmEngineDescriptor? match = AvailableEngines.FirstOrDefault(d => d.Name == newValue.EngineName);
            // Changing the descriptor recreates the engine through
            // OnSelectedEngineDescriptorChanged, which also persists the choice and reloads
            // models.
            if (match is not null && !ReferenceEquals(match, SelectedEngineDescriptor))
                SelectedEngineDescriptor = match;
        }
    }

    partial void OnRuleSetsChanged(ObservableCollection<RuleSet>? oldValue, ObservableCollection<RuleSet> newValue)
    {
        if (oldValue is not null)
        {
            oldValue.CollectionChanged -= OnRuleSetsCollectionChanged;
            foreach (RuleSet item in oldValue)
                item.PropertyChanged -= OnRuleSetPropertyChanged;
        }
        if (newValue is not null)
        {
            newValue.CollectionChanged += OnRuleSetsCollectionChanged;
            foreach (RuleSet item in newValue)
                item.PropertyChanged += OnRuleSetPropertyChanged;
        }
    }

    partial void OnActiveRuleSetChanged(RuleSet? oldValue, RuleSet? newValue)
    {
        // Setting IsActive raises OnRuleSetPropertyChanged, but ActiveRuleSet already holds
        // newValue, so both ReferenceEquals checks there make it a no-op and nothing recurses.
        if (oldValue is not null) oldValue.IsActive = false;
        if (newValue is not null) newValue.IsActive = true;

        Session? session = Session;
        if (session is null) return;
        // No active set is stored as an empty name, which RestoreActiveRuleSetFromSession treats
        // as none.
        string name = newValue?.Name ?? string.Empty;
        if (session.ActiveRuleSetName == name) return;

        session.ActiveRuleSetName = name;
        _ = session.SaveAsync(this);
    }

    [RelayCommand]
    private async Task Send()
    {
        var text = Input?.Trim();
        // Blank input, a run in progress or a missing engine leaves everything untouched,
        // including Input.
        if (string.IsNullOrEmpty(text) || IsBusy || Engine is null) return;

        // The cursor is set one past the newest prompt, so the first RecallPrevious lands on the
        // prompt just sent.
        _promptHistory.Add(text);
        _historyCursor = _promptHistory.Count;

        Input = string.Empty;
        Turns.Add(new ChatTurn { Role = ChatRole.User, Content = text });

        var assistantTurn = new ChatTurn { Role = ChatRole.Assistant, Content = string.Empty };
        Turns.Add(assistantTurn);

        IsBusy = true;
        StatusMessage = null;
        _cts = new CancellationTokenSource();

        try
        {
            // Take(Count - 1) leaves out the empty assistant placeholder, so the history ends with
            // the user's prompt.
            var messages = Turns.Take(Turns.Count - 1)
                                .Select(t => new ChatMessage(t.Role, t.Content))
                                .ToList();

            // Inject the active rule set as a leading system message. Empty
            // or null content is treated as no rules attached so the user can
            // toggle rules off without removing the row.
            RuleSet? rules = ActiveRuleSet;
            if (rules is not null && !string.IsNullOrWhiteSpace(rules.Content))
                messages.Insert(0, new ChatMessage(ChatRole.System, rules.Content));

            // Steer the model on which document-edit tool to use for common
            // requests — particularly that progressive_diff_review should be
            // preferred over show_diff for typo/grammar/copy-edit fixes so
            // the user can accept/skip each change individually.
            messages.Insert(0, new ChatMessage(ChatRole.System, ToolSelectionGuidance));

            // Tools is created as a List, which is already an IReadOnlyList, so it is normally
            // passed without copying.
            IReadOnlyList<LlmTool> toolList = Tools is List<LlmTool> l
                ? l
                : new List<LlmTool>(Tools);

            await foreach (ChatStreamEvent evt in Engine.StreamCompletionAsync(
                               messages, toolList, _cts.Token))
            {
                switch (evt)
                {
                    case ChatTextDelta delta:
                        await Dispatcher.UIThread.InvokeAsync(() => assistantTurn.Content += delta.Text);
                        break;
                    case ChatToolCall call:
                        await Dispatcher.UIThread.InvokeAsync(() => StatusMessage = $"Calling tool: {call.Name}");
                        break;
                    case ChatToolResult r:
                        // A successful tool result clears the "Calling tool" status.
                        await Dispatcher.UIThread.InvokeAsync(() => StatusMessage = r.IsError ? $"Tool {r.Name} failed" : null);
                        break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The partial reply is kept, and the marker is appended after it.
            await Dispatcher.UIThread.InvokeAsync(() => assistantTurn.Content += "\n[cancelled]");
        }
        catch (Exception ex)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The error replaces an empty reply, or goes on a new line after partial text.
                assistantTurn.Content = string.IsNullOrEmpty(assistantTurn.Content)
                    ? $"[error] {ex.Message}"
                    : assistantTurn.Content + $"\n[error] {ex.Message}";
                StatusMessage = ex.Message;
            });
        }
        finally
        {
            IsBusy = false;
            // Cancel after this point sees null and does nothing.
            _cts?.Dispose();
            _cts = null;
        }

        // Refresh the model list in the background, then save the chat to history.
        _ = RefreshAvailableModelsAsync();
        // The prompt is passed so a new entry's title comes from this message.
        await PersistCurrentChatAsync(text);
    }

    /// <summary>
    /// Upserts the in-flight chat to its <see cref="ChatHistoryEntry"/>:
    /// creates a new entry on the first user submit of a fresh chat, otherwise
    /// rewrites the existing entry's messages, and moves the entry to the top of
    /// the in-memory <see cref="History"/> list. Best-effort persistence — failures are
    /// swallowed so an I/O hiccup can't disrupt the user's chat.
    /// </summary>
    private async Task PersistCurrentChatAsync(string? originalText = null)
    {
        ChatHistoryEntry? entry = CurrentChat;
        bool isNew = entry is null;

        if (entry is null)
        {
            entry = new ChatHistoryEntry
            {
                Title = DeriveTitle(originalText ?? FirstUserMessage()),
                EngineName = SelectedEngineDescriptor?.Name ?? string.Empty,
                ModelName = SelectedModel ?? string.Empty,
            };
            try
            {
                // The suppress flag keeps OnCurrentChatChanged from reloading Turns out of this
                // entry's still-empty message list, which would clear the chat on screen.
                _suppressCurrentChatChange = true;
                CurrentChat = entry;
            }
            finally
            {
                _suppressCurrentChatChange = false;
            }
        }
        else
        {
            // A null selection keeps the names already stored on the entry.
            entry.EngineName = SelectedEngineDescriptor?.Name ?? entry.EngineName;
            entry.ModelName = SelectedModel ?? entry.ModelName;
        }

        entry.Messages.Clear();
        foreach (ChatTurn t in Turns)
            entry.Messages.Add(new PersistedChatMessage { Role = t.Role.ToString(), Content = t.Content });

        // The save happens before the list update; a failed save still shows the chat in the list.
        try { await _historyStore.SaveAsync(entry); }
        catch { }

        if (isNew)
            await Dispatcher.UIThread.InvokeAsync(() => History.Insert(0, entry));
        else
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                int idx = History.IndexOf(entry);
                // Only idx > 0 moves: 0 is already on top, and -1 (not listed) leaves the list
                // alone.
                if (idx > 0) History.Move(idx, 0);
            });

        // For a new chat, ask the active LLM to summarise the chat's topic in a
        // few words and use that in place of the first user message. Detached
        // so the UI stays responsive while the engine runs the summary turn.
        if (isNew)
            _ = SummarizeTitleAsync(entry, Engine);
    }

    /// <summary>
    /// Asks <paramref name="engine"/> for a 4–6 word topic summary of the chat,
    /// based on the first user message and (when present) the assistant's
    /// first reply. Result replaces the entry's title only if the user isn't
    /// renaming it at that moment, and is best-effort: failures keep
    /// the truncated raw-text title that's already on the entry.
    /// </summary>
    private async Task SummarizeTitleAsync(ChatHistoryEntry entry, ILlmEngine? engine)
    {
        if (engine is null) return;

        // Roles are stored as ChatRole.ToString(), so they are compared case-insensitively against
        // the enum names.
        PersistedChatMessage? userMsg = entry.Messages.FirstOrDefault(
            m => string.Equals(m.Role, nameof(ChatRole.User), StringComparison.OrdinalIgnoreCase));
        if (userMsg is null || string.IsNullOrWhiteSpace(userMsg.Content))
            return;

        PersistedChatMessage? replyMsg = entry.Messages.FirstOrDefault(
            m => string.Equals(m.Role, nameof(ChatRole.Assistant), StringComparison.OrdinalIgnoreCase));

        var sb = new StringBuilder();
        sb.AppendLine("Summarise the topic of this conversation in 4 to 6 words.");
        sb.AppendLine("Return only the title — no quotes, no trailing punctuation, no preamble.");
        sb.AppendLine();
        // The inputs are capped at 800 and 400 characters to keep the summary prompt short.
        sb.AppendLine($"User: {Truncate(userMsg.Content, 800)}");
        if (replyMsg is not null && !string.IsNullOrWhiteSpace(replyMsg.Content))
            sb.AppendLine($"Assistant: {Truncate(replyMsg.Content, 400)}");

        var messages = new List<ChatMessage> { new(ChatRole.User, sb.ToString()) };

        var accumulated = new StringBuilder();
        try
        {
            await foreach (ChatStreamEvent evt in engine.StreamCompletionAsync(messages, Array.Empty<LlmTool>(), CancellationToken.None))
            {
                if (evt is ChatTextDelta d)
                    accumulated.Append(d.Text);
            }
        }
        catch
        {
            // Any failure keeps the title already on the entry.
            return;
        }

        string summary = CleanSummary(accumulated.ToString());
        if (string.IsNullOrEmpty(summary)) return;

        // Don't fight a rename the user is doing while the summary turn was running.
        if (entry.IsRenaming) return;

        await Dispatcher.UIThread.InvokeAsync(() => entry.Title = summary);
        try { await _historyStore.SaveAsync(entry); }
        catch { }
    }

    private static string Truncate(string text, int max)
    {
        // Truncate("abcdef", 3) gives "abc…". The result can be max + 1 characters long.
        return text.Length <= max ? text : text[..max] + "…";
    }

    /// <summary>
    /// Trims quotes/whitespace/trailing punctuation from a raw LLM reply and
    /// caps overly long ones so a run-on reply doesn't fill the sidebar.
    /// </summary>
    private static string CleanSummary(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        // Take the first line in case the model wraps in a paragraph.
        string s = raw.Split('\n', 2)[0].Trim();

        // Strip surrounding quotes — common when the model decides to format
        // the title as a quoted string.
        if (s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
            s = s[1..^1].Trim();

        // Drop trailing punctuation the model occasionally adds even though
        // the prompt asked it not to.
        s = s.TrimEnd('.', '!', '?', ',', ';', ':');

        // The cap is 60 characters plus an ellipsis, the same as DeriveTitle.
        return s.Length <= 60 ? s : s[..60] + "…";
    }

    private string FirstUserMessage()
    {
        foreach (ChatTurn t in Turns)
            if (t.Role == ChatRole.User && !string.IsNullOrWhiteSpace(t.Content))
                return t.Content;
        return string.Empty;
    }

    private static string DeriveTitle(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "New Chat";
        string firstLine = text.Split('\n', 2)[0].Trim();
        return firstLine.Length <= 60 ? firstLine : firstLine[..60] + "…";
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancelling makes the stream throw OperationCanceledException, and Send appends
        // "[cancelled]". With no send running this does nothing.
        _cts?.Cancel();
    }

    [RelayCommand]
    private void Clear()
    {
        // CurrentChat is kept, so the next send rewrites the same history entry with only the
        // turns typed after clearing.
        if (IsBusy) return;
        Turns.Clear();
        StatusMessage = null;
    }

    [RelayCommand]
    private void NewChat()
    {
        if (IsBusy) return;
        try
        {
            _suppressCurrentChatChange = true;
            CurrentChat = null;
        }
        finally
        {
            _suppressCurrentChatChange = false;
        }
        Turns.Clear();
        Input = string.Empty;
        StatusMessage = null;
    }

    [RelayCommand]
    private void SelectChat(ChatHistoryEntry? entry)
    {
        if (entry is null || IsBusy || ReferenceEquals(entry, CurrentChat)) return;
        CurrentChat = entry;
    }

    [RelayCommand]
    private void BeginRename(ChatHistoryEntry? entry)
    {
        if (entry is null) return;
        entry.IsRenaming = true;
    }

    [RelayCommand]
    private async Task CommitRename(ChatHistoryEntry? entry)
    {
        if (entry is null) return;
        entry.IsRenaming = false;
        // A blank title becomes "Untitled" before saving.
        if (string.IsNullOrWhiteSpace(entry.Title)) entry.Title = "Untitled";
        try { await _historyStore.SaveAsync(entry); }
        catch { }
    }

    [RelayCommand]
    private async Task DeleteChat(ChatHistoryEntry? entry)
    {
        if (entry is null || IsBusy) return;
        try { await _historyStore.DeleteAsync(entry.Id); }
        catch { }
        // The chat is removed from the list even when the store delete failed.
        History.Remove(entry);
        // The open chat was deleted, so reset to a blank chat. IsBusy was already checked above.
        if (ReferenceEquals(entry, CurrentChat))
            NewChat();
    }

    [RelayCommand]
    private void ToggleHistoryPanel()
    {
        IsHistoryPanelVisible = !IsHistoryPanelVisible;
    }

    [RelayCommand]
    private async Task AttachFile()
    {
        IEnumerable<IStorageFile>? picked = await DialogHelper.OpenFileDialogAsync(
            this,
            title: "Attach files to this chat",
            allowMultiple: true);
        if (picked is null) return;

        bool changed = false;
        foreach (IStorageFile file in picked)
        {
            string? path = file.TryGetLocalPath();
            if (string.IsNullOrEmpty(path)) continue; // sandboxed picker without a disk path — skip
            // Paths compare ordinally, and duplicates are skipped. The store is written only when
            // something was added.
            if (Attachments.Any(a => string.Equals(a.Path, path, StringComparison.Ordinal))) continue;
            Attachments.Add(new ChatAttachment { Path = path, DisplayName = System.IO.Path.GetFileName(path) ?? path });
            changed = true;
        }

        if (changed)
            await PersistAttachmentsAsync();
    }

    [RelayCommand]
    private async Task RemoveAttachment(ChatAttachment? attachment)
    {
        if (attachment is null) return;
        Attachments.Remove(attachment);
        await PersistAttachmentsAsync();
    }

    [RelayCommand]
    private async Task CreateRuleSet()
    {
        // Pick a name that doesn't collide with an existing set. The dialog lets
        // the user retitle it before they save anything, so this is just a
        // sensible default.
        const string baseName = "New rules";
        string name = baseName;
        int n = 2;
        // With "New rules" and "New rules 2" taken (in any case), this yields "New rules 3".
        while (RuleSets.Any(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)))
            name = $"{baseName} {n++}";

        var entry = new RuleSet { Name = name, Content = string.Empty };
        RuleSets.Add(entry);
        SelectedRuleSet = entry;

        var vm = new RuleSetEditorViewModel(entry);
        await DialogHelper.ShowWindowAsync(this, vm, "Edit Rule Set");

        try { await RuleSetStore.SaveAsync(entry); }
        catch { }
    }

    [RelayCommand]
    private async Task EditRuleSet(RuleSet? entry)
    {
        if (entry is null) return;
        var vm = new RuleSetEditorViewModel(entry);
        bool confirmed = await DialogHelper.ShowWindowAsync(this, vm, "Edit Rule Set");
        if (!confirmed) return;

        try { await RuleSetStore.SaveAsync(entry); }
        catch { }

        // If the edited set is currently active, refresh the session pin so the
        // next launch picks up the new name / contents.
        if (ReferenceEquals(entry, ActiveRuleSet) && Session is not null)
        {
            Session.ActiveRuleSetName = entry.Name;
            _ = Session.SaveAsync(this);
        }
    }

    [RelayCommand]
    private async Task DeleteRuleSet(RuleSet? entry)
    {
        if (entry is null) return;
        try { await RuleSetStore.DeleteAsync(entry.Id); }
        catch { }

        // Both flags are captured before Remove.
        bool wasActive = ReferenceEquals(entry, ActiveRuleSet);
        bool wasSelected = ReferenceEquals(entry, SelectedRuleSet);
        RuleSets.Remove(entry);

        // Clearing ActiveRuleSet also clears the session pin through OnActiveRuleSetChanged.
        if (wasActive) ActiveRuleSet = null;
        if (wasSelected) SelectedRuleSet = null;
    }

    [RelayCommand]
    private void ActivateRuleSet(RuleSet? entry)
    {
        if (entry is null) return;
        ActiveRuleSet = entry;
    }

    /// <summary>
    /// Sends a prior user-typed prompt back into <see cref="Input"/>. Mirrors
    /// shell-style history navigation in the chat input box: the first call from
    /// the empty cursor lands on the most recent prompt, and from then on the view
    /// code drives movement via <see cref="RecallPrevious"/> and <see cref="RecallNext"/>.
    /// </summary>
    public bool RecallPrevious()
    {
        if (_promptHistory.Count == 0) return false;
        // Take three prompts with the cursor at 3: successive calls give indexes 2, 1, 0, 0. The
        // oldest prompt sticks. A cursor of -1 (nothing sent yet this way) jumps to the newest.
        if (_historyCursor > 0) _historyCursor--;
        else if (_historyCursor < 0) _historyCursor = _promptHistory.Count - 1;
        Input = _promptHistory[_historyCursor];
        return true;
    }

    public bool RecallNext()
    {
        // Returns false when no recall has started, so the caller knows the input was left
        // untouched.
        if (_promptHistory.Count == 0 || _historyCursor < 0) return false;
        _historyCursor++;
        // Stepping past the newest prompt parks the cursor at Count and empties the input, like a
        // fresh shell line.
        if (_historyCursor >= _promptHistory.Count)
        {
            _historyCursor = _promptHistory.Count;
            Input = string.Empty;
        }
        else
        {
            Input = _promptHistory[_historyCursor];
        }
        return true;
    }

    [RelayCommand]
    private async Task SaveRuleSet(RuleSet? entry)
    {
        if (entry is null) return;
        try { await RuleSetStore.SaveAsync(entry); }
        catch { }
    }

    [RelayCommand]
    private void BeginRenameRuleSet(RuleSet? entry)
    {
        if (entry is null) return;
        entry.IsRenaming = true;
    }

    [RelayCommand]
    private async Task CommitRenameRuleSet(RuleSet? entry)
    {
        if (entry is null) return;
        entry.IsRenaming = false;
        // A blank name becomes "Untitled". The session pin follows the new name, since restore
        // matches by name.
        if (string.IsNullOrWhiteSpace(entry.Name)) entry.Name = "Untitled";
        try { await RuleSetStore.SaveAsync(entry); }
        catch { }

        if (ReferenceEquals(entry, ActiveRuleSet) && Session is not null)
        {
            Session.ActiveRuleSetName = entry.Name;
            _ = Session.SaveAsync(this);
        }
    }

    [RelayCommand]
    private async Task OutlineSizeChanged(double? width)
    {
        if (width is null) return;
        Session.ChatOutlineWidth = new GridLength(width.Value, GridUnitType.Pixel);
        await Session.SaveAsync(this);
    }

    /// <summary>
    /// Shows a sign-in dialog for the given authorization URL and returns the
    /// code the user pasted, or null when the dialog was cancelled or left empty.
    /// </summary>
    private sealed class DialogClaudeCodePromptHandler : AnthropicClaudeEngine.ICodePromptHandler
    {
        private readonly ChatViewModel _owner;
        public DialogClaudeCodePromptHandler(ChatViewModel owner) { _owner = owner; }

        public async Task<string?> GetCodeAsync(string authorizeUrl, CancellationToken cancellationToken)
        {
            var dlg = new ClaudeOAuthCodeViewModel(authorizeUrl);
            // The dialog is shown through the UI thread, and InvokeAsync unwraps the dialog's bool
            // result.
            bool confirmed = await Dispatcher.UIThread.InvokeAsync(
                () => DialogHelper.ShowWindowAsync(_owner, dlg, "Sign in with Claude"));
            // A cancelled dialog or a blank code gives null. Otherwise the code is returned
            // trimmed.
            return confirmed && !string.IsNullOrWhiteSpace(dlg.Code) ? dlg.Code.Trim() : null;
        }
    }
}
