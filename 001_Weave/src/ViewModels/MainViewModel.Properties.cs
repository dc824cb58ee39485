/*
 * Holds the tool builders and observable state for the main window's document, outline, preview
 * and chat areas. The progressive review tool diffs a proposed full text against the active
 * document and shows a modal review on the UI thread. It then writes all accepted changes back in
 * one edit. Changing the selected document flushes the old editor, moves the text-change
 * subscription to the new document and starts the reloads that depend on it. Outline selection and
 * editor scroll position drive each other, and two flags stop each update from echoing back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.CodeAnalysis;
using Weave.AI;
using Weave.AI.Tools;
using Weave.Controls;
using Weave.Models;
using Weave.Services;
using Weave.Utils;
using Weave.Views;

namespace Weave.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
  /// <summary>
  /// Every return path of the handler yields an anonymous object with ok, counts, a cancelled flag
  /// and a message, so the model always gets a structured result, even when nothing changed.
  /// </summary>
  private LlmTool BuildProgressiveDiffReviewTool()
  {
    return new LlmTool
    {
      Name = "progressive_diff_review",
      Description =
          "Interactive PER-CHANGE review of word- or phrase-level edits to the active document. "
        + "Use this for proofreading, copy-editing, grammar/style fixes, or any task that produces "
        + "multiple small scattered changes the user should approve individually. The user is "
        + "walked through each diff one at a time and chooses Accept, Skip, or Edit-then-Accept; "
        + "Cancel aborts the whole review. Accepted (possibly edited) changes are batched into a "
        + "single document edit at the end; cancelling leaves the document untouched. "
        + "Prefer this over `show_diff` whenever the user is likely to want fine-grained control "
        + "over which suggestions land. Returns once the user finishes or cancels.",
      JsonSchema = new
      {
        type = "object",
        properties = new
        {
          revised = new { type = "string", description = "Full proposed document text. The tool computes word/phrase diffs against the current document." },
          reasons = new
          {
            type = "array",
            description = "Optional. Per-change rationales shown to the user above the original text. Each entry pairs a snippet of the ORIGINAL text being changed with a short explanation (e.g. 'fixed typo', 'tightened phrasing', 'removed redundancy'). Reasons are matched to detected diffs by snippet (case- and whitespace-insensitive); unmatched reasons are ignored. Strongly encouraged when proposing many edits.",
            items = new
            {
              type = "object",
              properties = new
              {
                original = new { type = "string", description = "A snippet of the ORIGINAL text being changed (verbatim from the current document). Used to match this rationale to a detected diff." },
                reason = new { type = "string", description = "Short explanation of why this change is being proposed." }
              },
              required = new[] { "original", "reason" }
            }
          },
          group_within_words = new { type = "integer", description = "Optional. Merge adjacent diffs separated by <= N unchanged words into a single change. Default 2." }
        },
        required = new[] { "revised" }
      },
      Handler = async args =>
      {
        // A missing or null "revised" becomes an empty string instead of failing the call.
        var revised = args.TryGetProperty("revised", out var rp) ? rp.GetString() ?? string.Empty : string.Empty;
        int groupWithin = 2;
        // The default of 2 stays unless the value is a JSON number that fits an int. For example,
        // 2.5 fails TryGetInt32 and leaves 2.
        if (args.TryGetProperty("group_within_words", out var gp) && gp.ValueKind == JsonValueKind.Number && gp.TryGetInt32(out var gv))
          groupWithin = gv;

        var reasonPairs = new List<(string original, string reason)>();
        if (args.TryGetProperty("reasons", out var rsp) && rsp.ValueKind == JsonValueKind.Array)
        {
          foreach (var entry in rsp.EnumerateArray())
          {
            var origSnippet = entry.TryGetProperty("original", out var op) ? op.GetString() ?? string.Empty : string.Empty;
            var reason = entry.TryGetProperty("reason", out var rp2) ? rp2.GetString() ?? string.Empty : string.Empty;
            // Entries with a blank snippet or a blank reason are dropped, so only complete pairs
            // reach the matching step.
            if (!string.IsNullOrWhiteSpace(origSnippet) && !string.IsNullOrWhiteSpace(reason))
              reasonPairs.Add((origSnippet, reason));
          }
        }

        var doc = SelectedDocument;
        if (doc is null) return new { ok = false, accepted = 0, skipped = 0, cancelled = false, message = "No document is open." };
        string original = doc.Document.Text;

        var changes = WordDiffUtils.ComputeChanges(original, revised, groupWithin);
        // AssignReasons returns the list that is used from here on, and it runs only when at least
        // one usable reason was given.
        if (reasonPairs.Count > 0) changes = WordDiffUtils.AssignReasons(changes, reasonPairs);
        if (changes.Count == 0)
          return new { ok = true, accepted = 0, skipped = 0, cancelled = false, message = "No differences found between current document and proposed revision." };

        // The view model owns the per-change decisions and the final Outcome that the handler
        // reads after the dialog closes.
        var vm = new ProgressiveDiffReviewViewModel(changes);

        // The dialog must be built and shown on the UI thread. Awaiting this call keeps the
        // handler waiting until the modal window has closed.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
          var owner = DialogManager.GetTopLevelForContext(this) as Window;
          // With no owner window the review is cancelled through the view model's own command and
          // no dialog is shown.
          if (owner is null)
          {
            vm.CancelCommand.Execute(null);
            return;
          }
          var view = new ProgressiveDiffReviewView { DataContext = vm };
          // The size follows the owner, minus a margin, within fixed bounds. A 1400-wide owner
          // gives 1200, clamped to 1000. A 700-wide owner gives 500, raised to 600.
          var width = Math.Clamp(owner.Width - 200, 600, 1000);
          var height = Math.Clamp(owner.Height - 200, 420, 720);
          var window = new Window
          {
            Title = $"Review changes ({changes.Count})",
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = width,
            Height = height,
            MinWidth = 600,
            MinHeight = 420,
            Content = view,
            DataContext = vm
          };
          // Finishing the review, by apply or cancel, closes the window, which ends the ShowDialog
          // await. The finally block unsubscribes so the view model keeps no reference to the
          // closed window.
          Action<bool> onFinished = _ => window.Close();
          vm.Finished += onFinished;
          try { await window.ShowDialog(owner); }
          finally { vm.Finished -= onFinished; }
        });

        if (vm.Outcome != ReviewOutcome.Applied)
          return new { ok = true, accepted = 0, skipped = 0, cancelled = true, message = "User cancelled review; document unchanged." };

        // `decisions` is index-aligned with `changes`.
        var approved = new List<string?>(vm.Decisions.Length);
        int accepted = 0, skipped = 0, edited = 0;
        for (int i = 0; i < vm.Decisions.Length; i++)
        {
          var d = vm.Decisions[i];
          if (d.Accepted)
          {
            // The possibly edited text goes into approved at the same index as its change. A null
            // entry marks a skipped change, so ApplyAccepted can tell which positions to leave
            // alone.
            approved.Add(d.EditedSuggestion);
            accepted++;
            // The comparison is ordinal. For example, a user edit that only changes letter case
            // still counts as edited.
            if (!string.Equals(d.EditedSuggestion, changes[i].SuggestedText, StringComparison.Ordinal)) edited++;
          }
          else
          {
            approved.Add(null);
            skipped++;
          }
        }

        // If nothing was accepted, the method returns before any write, so the document and its
        // undo state are untouched.
        if (accepted == 0)
          return new { ok = true, accepted = 0, skipped, cancelled = false, message = "User skipped every change; document unchanged." };

        // The accepted changes are applied to the text captured before the dialog opened, not to
        // whatever the document holds now.
        string newText = WordDiffUtils.ApplyAccepted(original, changes, approved);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
          // All accepted changes land in a single Set call on the UI thread, with the caret
          // cleared and a selection given.
          doc.Document.Set(text: newText, caret: null, selection: new BindableSelection(0, doc.Document.Text.Length));
        });

        return new
        {
          ok = true,
          accepted,
          skipped,
          edited,
          cancelled = false,
          message = $"Applied {accepted} change(s), skipped {skipped}."
        };
      }
    };
  }

  /// <summary>
  /// Builds a simple tool that sends the given text to the active document in a single Set call.
  /// </summary>
  private LlmTool BuildReplaceSelectionTool()
  {
    return new LlmTool
    {
      Name = "replace_selection",
      Description = "Replace the currently selected text in the active editor.",
      JsonSchema = new
      {
        type = "object",
        properties = new { text = new { type = "string", description = "The replacement text." } },
        required = new[] { "text" }
      },
      Handler = async args =>
      {
        string text = args.TryGetProperty("text", out var tp) ? tp.GetString() ?? string.Empty : string.Empty;
        var doc = SelectedDocument;
        if (doc is null) return new { ok = false, message = "No document is open." };
        var bindable = doc.Document;
        // This is captured before the edit and is used only to pick the result message.
        bool hadSelection = bindable.Selection.Length > 0;
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
          // Only the text argument is passed. According to the returned message, Set replaces the
          // selection, or inserts at the caret when the selection is empty.
          bindable.Set(text: text);
        });
        return new { ok = true, message = hadSelection ? "Selection replaced." : "Inserted at caret (no selection)." };
      }
    };
  }

  [ObservableProperty] public partial ObservableCollection<MarkdownBlock> Blocks { get; set; }

  #region Scripting
  [ObservableProperty] public partial ObservableCollection<Script> Scripts { get; set; }
  #endregion

  #region Exports
  [ObservableProperty] public partial ObservableCollection<IPublishingProfile> Exports { get; set; }
  #endregion

  #region Documents

  [ObservableProperty] public partial Action? OnDocumentSelected { get; set; }

  [ObservableProperty] public partial ObservableCollection<MarkdownDocument> Documents { get; set; }

  [ObservableProperty] public partial int CurrentWordCount { get; set; }

  /// <summary>
  /// The CollectionChanged handler moves from the old collection to the new one, so replacing the
  /// collection never leaves a stale subscription or a double one.
  /// </summary>
  partial void OnDocumentsChanging(ObservableCollection<MarkdownDocument>? oldValue,
    ObservableCollection<MarkdownDocument>? newValue)
  {
    if (oldValue is not null) oldValue.CollectionChanged -= DocumentsChanged;
    if (newValue is not null) newValue.CollectionChanged += DocumentsChanged;
  }
  #endregion

  #region Chat
  [ObservableProperty] public partial ChatViewModel Chat { get; set; }

  [ObservableProperty] public partial ObservableCollection<ChatTemplate> ChatTemplates { get; set; }
  #endregion

  #region SelectedDocument
  [ObservableProperty] public partial MarkdownDocument? SelectedDocument { get; set; }

  /// <summary>
  /// Before switching, the old document pulls the editor's current contents into its model. This is
  /// skipped when the same document is assigned again.
  /// </summary>
  partial void OnSelectedDocumentChanging(MarkdownDocument? oldValue, MarkdownDocument? newValue)
  {
    if (oldValue is not null && oldValue != newValue)
    {
      Console.WriteLine("Synchronizing Editor Contents");
      oldValue.Document.SynchronizeWithEditor();
    }
  }

  partial void OnSelectedDocumentChanged(MarkdownDocument? value)
  {
    Console.WriteLine("VM SelectedDocument changed -> " + (value is null ? "null" : value.FileName ?? "new doc"));

    Css = Theme.Css.Text;

    // Only the newly selected document stays subscribed to Changed. Removing the handler from
    // documents that never had it does nothing.
    foreach (var doc in Documents!)
    {
      doc.IsSelected = doc == value;
      if (doc.IsSelected)
        doc.Changed += SelectedDocumentTextChanged;
      else
        doc.Changed -= SelectedDocumentTextChanged;
    }

    OnDocumentSelected?.Invoke();

    UpdateSession(value);
    // These reloads are started without being awaited, so they run alongside each other after the
    // switch.
    ReloadBlocksAsync();
    ReloadScriptsAsync();
    ReloadProfilesAsync();
    ReloadChatTemplatesAsync();
    _updateDue = DateTime.MinValue;
    OnPropertyChanged(nameof(Session));
  }

  #endregion

  #region Outline

  [ObservableProperty] public partial ObservableCollection<DocumentNode>? OutlineRoot { get; set; }

  /// <summary>
  /// After the outline is rebuilt, the node for the current top line is reselected. The flag stops
  /// OnSelectedOutlineNodeChanged from moving the caret in response.
  /// </summary>
  partial void OnOutlineRootChanged(ObservableCollection<DocumentNode>? value)
  {
    if (EditorTopVisibleLine <= 0)
      return;

    var node = FindOutlineNodeForLine(value, EditorTopVisibleLine);
    if (node is null)
      return;

    try
    {
      _updatingOutlineFromEditor = true;
      SelectedOutlineNode = node;
    }
    finally
    {
      _updatingOutlineFromEditor = false;
    }
  }

  [ObservableProperty] public partial DocumentNode? SelectedOutlineNode { get; set; }

  partial void OnSelectedOutlineNodeChanged(DocumentNode? value)
  {
    LogSelectedOutlineNode(value);
    // The method exits when the selection came from the editor, or when there is no usable node or
    // document. This breaks the loop between outline and editor.
    if (_updatingOutlineFromEditor || value is null || SelectedDocument is null || value.LineNumber <= 0)
      return;

    var text = SelectedDocument.Document.Text;
    if (string.IsNullOrEmpty(text))
      return;

    try
    {
      _updatingEditorFromOutline = true;
      var line = Math.Clamp(value.LineNumber - 1, 0, Math.Max(0, text.Count(c => c == '\n')));
      var (start, _) = SelectedDocument.Document.GetLineBounds(text, line);
      SelectedDocument.Document.Set(caret: start);
      // This is set while the flag is still on, so OnEditorTopVisibleLineChanged returns at once
      // instead of reselecting a node.
      EditorTopVisibleLine = value.LineNumber;
    }
    finally
    {
      _updatingEditorFromOutline = false;
    }
  }

  [ObservableProperty] public partial int EditorTopVisibleLine { get; set; }

  partial void OnEditorTopVisibleLineChanged(int value)
  {
    if (_updatingEditorFromOutline || value <= 0)
      return;

    var node = FindOutlineNodeForLine(OutlineRoot, value);
    // Reassigning the node that is already selected is skipped, which avoids an extra change
    // notification and an extra log entry.
    if (node is null || ReferenceEquals(node, SelectedOutlineNode))
      return;

    try
    {
      _updatingOutlineFromEditor = true;
      SelectedOutlineNode = node;
    }
    finally
    {
      _updatingOutlineFromEditor = false;
    }
  }
  #endregion

  #region View
  [ObservableProperty] public partial Func<Control, ViewModelBase, string, bool, Task> OpenWindowAsync { get; set; }
  #endregion

  #region Preview
  [ObservableProperty] public partial string Preview { get; set; }
  [ObservableProperty] public partial string Css { get; set; }

  /// <summary>
  /// Any change to the style sheet rebuilds the preview. Selecting a document reassigns Css from
  /// the theme, which triggers this rebuild.
  /// </summary>
  partial void OnCssChanged(string value)
  {
    RefreshPreview();
  }
  #endregion

  #region Commands

  /// <summary>
  /// The toolkit generates a command from this method, so views can select a document by passing it
  /// as the command parameter.
  /// </summary>
  [RelayCommand]
  private void SelectDocument(MarkdownDocument? value)
  {
    SelectedDocument = value;
  }
  #endregion
}
