using CommunityToolkit.Mvvm.ComponentModel;
using Weave.Controls;

namespace Weave.Models;

/// <summary>
/// The text model behind every editor: the text (markdown or code) with its caret and selection.
/// An edit made from the model side goes through <see cref="Set"/>: a bound editor carries it out
/// and pushes its new state back; with no editor bound the model applies it itself.
/// </summary>
public partial class BindableText : ObservableObject
{
    public class EditorRequestArgs : EventArgs
    {
        public BindableSelection? Selection { get; init; }
        public int? Caret { get; init; }
        public string? SelectedText { get; init; }
    }

    /// <summary>Raised by <see cref="Set"/>: select, move the caret, then replace the selection or insert at the caret.</summary>
    public event EventHandler<EditorRequestArgs>? EditorRequestRaised;

    /// <summary>Asks a bound editor to push its pending edits into the model.</summary>
    public event EventHandler? SynchronizationRequested;

    private string _text = string.Empty;

    public string Text
    {
        get => _text;
        set
        {
            // Null is stored as empty, so Text is never null. Version only increases when
            // SetProperty reports an actual change, so assigning an equal string leaves it as it
            // is.
            if (SetProperty(ref _text, value ?? string.Empty))
                Version++;
        }
    }

    [ObservableProperty] private int _caret;
    [ObservableProperty] private BindableSelection _selection;

    /// <summary>Changes with every change of <see cref="Text"/>.</summary>
    public long Version { get; private set; }

    public string SelectedText
    {
        get
        {
            // Clamping keeps Substring in range when the selection extends past a text that has
            // since become shorter.
            var selection = Selection.Clamp(Text.Length);
            return Text.Substring(selection.Start, selection.Length);
        }
    }

    /// <summary>
    /// Selects <paramref name="selection"/> (or <paramref name="start"/>..<paramref name="end"/>), moves the caret,
    /// then replaces the selection with <paramref name="text"/>, or inserts it at the caret when nothing is selected.
    /// </summary>
    public void Set(int? start = null, int? end = null, BindableSelection? selection = null, string? text = null, int? caret = null)
    {
        // If only one end is given, the other defaults to the start or the end of the text. For
        // example, Set(start: 5) selects from 5 to the end.
        if (start.HasValue || end.HasValue)
            selection = new BindableSelection(start ?? 0, end ?? Text.Length);

        // With an editor bound, the model's own state is left untouched here. Applying the edit
        // here as well would apply it twice once the editor pushes its state back.
        if (EditorRequestRaised != null)
        {
            EditorRequestRaised(this, new EditorRequestArgs { Selection = selection, Caret = caret, SelectedText = text });
            return;
        }

        if (selection.HasValue)
            Selection = selection.Value.Clamp(Text.Length);
        if (caret.HasValue)
            Caret = Math.Clamp(caret.Value, 0, Text.Length);
        if (text == null)
            return;

        // An empty selection means insert at the caret. For example, text "abc" with caret 1 and
        // text "X" gives "aXbc" with the caret at 2.
        var range = Selection.Length > 0 ? Selection.Clamp(Text.Length) : new BindableSelection(Caret, Caret).Clamp(Text.Length);
        Text = Text.Remove(range.Start, range.Length).Insert(range.Start, text);
        Caret = range.Start + text.Length;
        Selection = new BindableSelection(Caret, Caret);
    }

    public async Task LoadAsync(StreamReader reader) => await LoadAsync(await reader.ReadToEndAsync());

    /// <summary>Replaces the whole text and puts the caret at the start.</summary>
    public Task LoadAsync(string text)
    {
        // The text is replaced before the selection and caret are reset, so the second call clamps
        // against the new length.
        Set(selection: new BindableSelection(0, Text.Length), text: text ?? string.Empty);
        Set(selection: new BindableSelection(0, 0), caret: 0);
        return Task.CompletedTask;
    }

    public void SynchronizeWithEditor() => SynchronizationRequested?.Invoke(this, EventArgs.Empty);

    public async Task SaveAsync(StreamWriter writer)
    {
        // Pull any edits pending in the editor first, otherwise the file could get older text.
        SynchronizeWithEditor();
        await writer.WriteAsync(Text);
        await writer.FlushAsync();
    }

    /// <summary>The 0-based line that holds <paramref name="offset"/>.</summary>
    public int GetLineFromCaret(string text, int offset)
    {
        offset = Math.Clamp(offset, 0, text.Length);
        var line = 0;
        for (var i = 0; i < offset; i++)
            if (text[i] == '\n')
                line++;
        return line;
    }

    /// <summary>The offsets of the 0-based <paramref name="line"/>, without its line break.</summary>
    public (int start, int end) GetLineBounds(string text, int line)
    {
        var start = 0;
        for (var i = 0; i < line; i++)
        {
            var next = text.IndexOf('\n', start);
            // A line past the last one yields an empty range at the end of the text.
            if (next < 0)
                return (text.Length, text.Length);
            start = next + 1;
        }

        var end = text.IndexOf('\n', start);
        return (start, end < 0 ? text.Length : end);
    }
}
