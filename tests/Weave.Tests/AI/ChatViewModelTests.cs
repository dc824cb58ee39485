/*
 * Runs the chat panel end to end under Avalonia's headless platform. Each test builds a
 * ChatViewModel, either alone with a ChatView in a window or inside the main window from
 * OpenWindow. UseStandIn then points the panel's first engine at the local StandIn server, and the
 * test types, clicks or runs commands. It checks the transcript, the saved chat files, the session
 * state or the edited document. UseStandIn must run before anything is sent, because it swaps the
 * engine factory that later requests are built from. The tests wait with WaitFor on a condition
 * and with Run on a task, which lets the UI thread keep working while streaming replies and
 * dialogs progress.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Weave.AI;
using Weave.AI.Storage;
using Weave.AI.Tools;
using Weave.Controls;
using Weave.Models;
using Weave.Services;
using Weave.ViewModels;
using Weave.Views;
using static Weave.Tests.Shell.ProgramTests;

namespace Weave.Tests.AI;

/// <summary>The chat panel's jobs through ChatView, ChatViewModel and the main window, against the stand-in server.</summary>
public class ChatViewModelTests
{
    /// <summary>The Ollama engine the stand-in serves, keeping each history it is sent.</summary>
    private sealed class Recorded(ILlmEngine engine, List<IReadOnlyList<ChatMessage>> sent) : ILlmEngine
    {
        public string DisplayName => engine.DisplayName;
        public string Model { get => engine.Model; set => engine.Model = value; }
        public Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken ct = default) => engine.GetAvailableModelsAsync(ct);
        public IAsyncEnumerable<ChatStreamEvent> StreamCompletionAsync(IReadOnlyList<ChatMessage> history, IReadOnlyList<LlmTool> tools, CancellationToken ct)
        {
            // Adds the history before delegating, so a test can read what each request carried;
            // for example, sent[0] holds the first request's system message when a rule set is
            // active.
            sent.Add(history);
            return engine.StreamCompletionAsync(history, tools, ct);
        }
        public void Dispose() => engine.Dispose();
    }

    /// <summary>An engine that only lists the models it is given.</summary>
    private sealed class Listing(Task<IReadOnlyList<string>> models) : ILlmEngine
    {
        public string DisplayName => "Listing";
        public string Model { get; set; } = "";
        /// <summary>
        /// Hands back the same task on every call, so a test holding its TaskCompletionSource
        /// decides when, and in what order, a list arrives.
        /// </summary>
        public Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken ct = default) => models;
        /// <summary>
        /// Throws because listing models is the only thing the editor test asks of it.
        /// </summary>
        public IAsyncEnumerable<ChatStreamEvent> StreamCompletionAsync(IReadOnlyList<ChatMessage> history, IReadOnlyList<LlmTool> tools, CancellationToken ct) => throw new NotSupportedException();
        public void Dispose() { }
    }

    /// <summary>
    /// Wraps a new OllamaEngine aimed at the server in Recorded and returns the list that receives
    /// every history sent through it.
    /// </summary>
    private static async Task<List<IReadOnlyList<ChatMessage>>> UseStandIn(ChatViewModel chat)
    {
        var url = await StandIn.UrlAsync();
        var sent = new List<IReadOnlyList<ChatMessage>>();
        chat.AvailableEngines[0] = chat.AvailableEngines[0] with { Factory = () => new Recorded(new OllamaEngine(baseUrl: url), sent) };
        // The with expression makes a new descriptor, so it must be selected again; otherwise the
        // previously selected descriptor, still holding the old factory, would stay in use.
        chat.SelectedEngineDescriptor = chat.AvailableEngines[0];
        return sent;
    }

    /// <summary>A new chat panel once it has loaded its saved chats, attachments and rule sets.</summary>
    private static ChatViewModel Loaded()
    {
        var chat = new ChatViewModel();
        // Keeps the collections the constructor made, because loading shows up as new collection
        // objects being assigned.
        var (history, attachments, ruleSets) = (chat.History, chat.Attachments, chat.RuleSets);
        // Ends only once all three references have changed; filling the original collections in
        // place would never end this wait.
        WaitFor(() => chat.History != history && chat.Attachments != attachments && chat.RuleSets != ruleSets);
        return chat;
    }

    private static ChatView Show(ChatViewModel chat, out Window window)
    {
        var view = new ChatView();
        window = new Window { Content = view };
        window.Show();
        // Maps the view model to this view in DialogManager before DataContext is set.
        DialogManager.RegisterMapping(chat, view);
        view.DataContext = chat;
        return view;
    }

    private static async Task<string> Send(ChatViewModel chat, string prompt)
    {
        chat.Input = prompt;
        await Run(chat.SendCommand.ExecuteAsync(null));
        // After a completed send, the last turn is the assistant's reply, or the tool result text
        // when the prompt invoked a tool.
        return chat.Turns[^1].Content;
    }

    private static T Find<T>(Visual root, Func<T, bool>? match = null)
    {
        // A layout pass first makes templated content, such as list rows and tab pages, exist in
        // the visual tree before the search.
        TopLevel.GetTopLevel(root)?.UpdateLayout();
        // Single throws on zero or several matches, so the predicate must narrow the search to
        // exactly one control.
        return root.GetVisualDescendants().OfType<T>().Single(x => match?.Invoke(x) ?? true);
    }

    [AvaloniaFact]
    public async Task Enter_in_the_panel_streams_the_reply_into_the_transcript_and_Up_recalls_the_prompt()
    {
        var chat = Loaded();
        await UseStandIn(chat);
        var view = Show(chat, out var window);
        var changedOffTheUiThread = new List<string?>();
        // Records any property change raised away from the UI thread; it must stay empty, so
        // streamed updates have to be marshalled to the dispatcher.
        chat.PropertyChanged += (_, e) => { if (!Dispatcher.UIThread.CheckAccess()) changedOffTheUiThread.Add(e.PropertyName); };

        view.FindControl<TextBox>("InputBox")!.Focus();
        // The double space is kept on purpose: the expected reply counts 3 words for it, so the
        // runs of spaces are not counted as extra words.
        window.KeyTextInput("Weave  this thread");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // Streaming has ended and a chat entry exists for the conversation.
        WaitFor(() => chat is { IsBusy: false, CurrentChat: not null });

        const string reply = "You said \"Weave  this thread\" (3 words).";
        Assert.Equal([ChatRole.User, ChatRole.Assistant], chat.Turns.Select(t => t.Role));
        window.UpdateLayout();
        Assert.Contains(reply, view.FindControl<ScrollViewer>("TranscriptScroll")!.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        Assert.Empty(changedOffTheUiThread);

        // Focus must stay in the input box after sending, so that the Up key reaches it and brings
        // back the last prompt.
        Assert.True(view.FindControl<TextBox>("InputBox")!.IsFocused);
        window.KeyPress(Key.Up, RawInputModifiers.None, PhysicalKey.ArrowUp, null);
        Assert.Equal("Weave  this thread", chat.Input);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_chat_is_saved_titled_by_the_engine_listed_renamed_in_its_row_and_deleted()
    {
        var chat = Loaded();
        await UseStandIn(chat);
        var view = Show(chat, out var window);
        await Send(chat, "Plan the garden");
        var entry = chat.CurrentChat!;
        // The title arrives after the reply from a separate engine request whose prompt begins
        // "Summarise the topic", and the server echoes that prompt; hence the wait.
        WaitFor(() => entry.Title.StartsWith("You said \"Summarise the topic"));
        var file = Path.Combine(new ChatHistoryStore().HistoryFolder, entry.Id + ChatHistoryStore.FileExtension);
        // A fresh panel reads the chat back from disk with both the user and assistant messages,
        // which shows it was saved.
        Assert.Contains(Loaded().History, e => e.Id == entry.Id && e.Messages.Count == 2);

        chat.BeginRenameCommand.Execute(entry);
        var list = view.FindControl<ListBox>("ChatList")!;
        // BeginRenameCommand must move focus into that row's edit box; otherwise the typed title
        // would land elsewhere.
        Assert.True(Find<TextBox>(list, x => x.DataContext == entry).IsFocused);
        window.KeyTextInput("Garden plans");
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        // Enter commits the rename, and the new title has to reach the saved file as a quoted
        // string.
        WaitFor(() => File.ReadAllText(file).Contains("\"Garden plans\""));
        chat.BeginRenameCommand.Execute(entry);
        window.KeyTextInput("Oops");
        // Escape abandons the second edit, leaving the committed title unchanged.
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.Equal("Garden plans", entry.Title);

        // The one button in the list bound to this entry is its delete button, and its command is
        // run with its own parameter.
        var delete = Find<Button>(list, x => x.DataContext == entry);
        delete.Command!.Execute(delete.CommandParameter);
        // Deleting removes both the saved file and the entry in History.
        WaitFor(() => !File.Exists(file));
        Assert.DoesNotContain(entry, chat.History);
        window.Close();
    }

    [AvaloniaFact]
    public void The_history_panel_width_left_by_the_splitter_is_the_one_kept_in_the_session()
    {
        var chat = Loaded();
        var view = Show(chat, out var window);
        var splitter = Find<GridSplitter>(view);
        // A point just inside the splitter, converted to window coordinates, is where the drag
        // starts.
        var from = splitter.TranslatePoint(new Point(2, 10), window)!.Value;

        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from + new Point(40, 0));
        window.MouseUp(from + new Point(40, 0), MouseButton.Left);

        window.UpdateLayout();
        // The session must hold the first column's laid-out width after a drag of 40 pixels to the
        // right.
        Assert.Equal(view.FindControl<Grid>("RootGrid")!.ColumnDefinitions[0].ActualWidth, chat.Session.ChatOutlineWidth.Value);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_rule_set_written_in_its_editor_and_ticked_in_the_panel_is_sent_as_a_system_message()
    {
        var chat = Loaded();
        var sent = await UseStandIn(chat);
        var view = Show(chat, out var window);
        var creating = Task.CompletedTask;
        // The command opens a modal editor and finishes only when that editor closes, so its task
        // is captured inside the callback and awaited after OK.
        var editor = Opened<Window>(() => creating = chat.CreateRuleSetCommand.ExecuteAsync(null), w => w.Content is Grid);
        // The multi-line box, the one with AcceptsReturn, is the rule text.
        Find<TextBox>(Find<RuleSetEditorView>(editor), x => x.AcceptsReturn).Text = "Answer like a pirate.";
        Find<Button>(editor, x => x.Content is "OK").Command!.Execute(null);
        await Run(creating);

        // Switches to the third tab so that the rule-set list and its check box are in the visual
        // tree.
        Find<TabControl>(view).SelectedIndex = 2;
        Find<CheckBox>(view.FindControl<ListBox>("RuleSetList")!).IsChecked = true;
        Assert.Equal("Answer like a pirate.", chat.ActiveRuleSet?.Content);
        await Send(chat, "Ahoy");
        // The first request's history must carry the ticked rule set as a system message.
        Assert.Contains(sent[0], m => m is { Role: ChatRole.System, Content: "Answer like a pirate." });
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_model_reads_an_attached_file_through_its_tool()
    {
        using var temp = new TempFolder();
        await File.WriteAllTextAsync(temp.File("notes.md"), "The secret word is weave.");
        // Saves the attachment list before the main window opens, so the panel loads it at start.
        await new ChatAttachmentStore().SaveAsync([new ChatAttachment { Path = temp.File("notes.md"), DisplayName = "notes.md" }]);
        var vm = OpenWindow(out var window);
        await UseStandIn(vm.Chat);
        // The tool looks attachments up by display name, so the prompt must wait until this one is
        // loaded.
        WaitFor(() => vm.Chat.Attachments.Any(a => a.DisplayName == "notes.md"));

        // The /tool prompt makes the server request the named tool with these JSON arguments, and
        // the reply quotes the tool's result.
        var reply = await Send(vm.Chat, """/tool read_attached_file {"name":"notes.md"}""");
        Assert.StartsWith("Tool read_attached_file returned: {\"success\":true", reply);
        Assert.Contains("The secret word is weave.", reply);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Replace_selection_and_a_progressive_review_answered_change_by_change_edit_the_open_document()
    {
        var vm = OpenWindow(out var window);
        await UseStandIn(vm.Chat);
        vm.NewMarkdownDocumentCommand.Execute(null);
        var doc = vm.SelectedDocument!;
        doc.SetMarkdown("The quick fox jumps over teh dog.");
        // Characters 4 to 9 select "quick", with the caret at its end; replace_selection turns it
        // into "swift".
        doc.Document.Set(selection: new BindableSelection(4, 9), caret: 9);
        await Send(vm.Chat, """/tool replace_selection {"text":"swift"}""");
        Assert.Equal("The swift fox jumps over teh dog.", doc.GetMarkdown());

        // Against the current text there are two changes: "jumps" to "leaps" and "teh" to "the".
        vm.Chat.Input = """/tool progressive_diff_review {"revised":"The swift fox leaps over the dog.","group_within_words":0}""";
        var sending = Task.CompletedTask;
        // The send blocks on the modal review window, so its task is captured and awaited only
        // after both answers are given.
        var review = Opened<Window>(() => sending = vm.Chat.SendCommand.ExecuteAsync(null), w => w.Content is ProgressiveDiffReviewView);
        Find<Button>(review, x => x.Content is "_Skip").Command!.Execute(null);
        // The first change is skipped and the second accepted, leaving "jumps" and fixing "teh",
        // which gives one accepted and one skipped.
        Find<Button>(review, x => x.Content is "_Accept").Command!.Execute(null);
        await Run(sending);
        Assert.Contains("\"accepted\":1,\"skipped\":1", vm.Chat.Turns[^1].Content);
        Assert.Equal("The swift fox jumps over the dog.", doc.GetMarkdown());
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_chat_template_runs_with_the_document_text_filled_in_and_its_reply_is_shown()
    {
        var vm = OpenWindow(out var window);
        await UseStandIn(vm.Chat);
        vm.NewMarkdownDocumentCommand.Execute(null);
        vm.SelectedDocument!.SetMarkdown("Fix teh typo.");
        // EngineName picks the engine descriptor by name; [DOCUMENTTEXT] is replaced with the
        // selected document's Markdown.
        var template = new ChatTemplate { ViewModel = vm, Caption = "Proofread", EngineName = "Ollama (local)", Prompt = "Check: [DOCUMENTTEXT]" };

        SelectableTextBlock? streamed = null;
        Window? shown = null;
        // Every window that loads is sorted here: the one containing a ChatRunTaskView streams the
        // reply, and any other window is the result shown at the end.
        using (Control.LoadedEvent.AddClassHandler<Window>((w, _) =>
               {
                   if (w.GetVisualDescendants().OfType<ChatRunTaskView>().Any()) streamed = Find<SelectableTextBlock>(w);
                   else shown = w;
               }))
        {
            var running = vm.RunChatTemplateCommand.ExecuteAsync(template);
            WaitFor(() => shown != null);
            // The run does not finish while the result window is open, so it is closed before the
            // run is awaited.
            shown!.Close();
            await Run(running);
        }

        const string reply = "You said \"Check: Fix teh typo.\" (4 words).";
        Assert.Equal(reply, streamed?.Text);
        // The result window shows the same reply followed by a newline.
        Assert.Contains(reply + "\n", shown.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        window.Close();
    }

    [AvaloniaFact]
    public void The_template_editor_keeps_the_models_of_the_engine_picked_last_when_an_earlier_list_arrives_later()
    {
        // Slow's model list stays pending until the test releases it, so it can arrive after
        // Fast's.
        var slow = new TaskCompletionSource<IReadOnlyList<string>>();
        var editor = new ChatEditorViewModel();
        editor.AvailableEngines = [new("Slow", () => new Listing(slow.Task)), new("Fast", () => new Listing(Task.FromResult<IReadOnlyList<string>>(["fast-model"])))];
        // A template naming Slow starts Slow's model request, which stays unanswered.
        editor.Template = new ChatTemplate { ViewModel = editor, EngineName = "Slow" };

        // Picking Fast starts a second request, which completes at once.
        editor.SelectedEngineDescriptor = editor.AvailableEngines[1];
        WaitFor(() => editor.Template.ModelName == "fast-model");
        // The older Slow list completes last, and running the dispatcher jobs lets any handler for
        // it run before the asserts.
        slow.SetResult(["slow-model"]);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(["fast-model"], editor.AvailableModels);
        // Both the model list and the template must still reflect Fast; the late Slow result is
        // ignored.
        Assert.Equal(("Fast", "fast-model"), (editor.Template.EngineName, editor.Template.ModelName));
    }
}
