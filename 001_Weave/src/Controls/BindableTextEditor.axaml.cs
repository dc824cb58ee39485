/*
 * Hosts an AvaloniaEdit editor and keeps it in two-way sync with a BindableText model. Pull moves
 * the model's caret, selection and selected text into the editor, and Push writes the editor's
 * text, caret and selection back. Outside C# mode, Push turns the editor's token text back into
 * markdown, and both directions convert offsets through a LinkTokenStore and LiveTokenizer. The
 * flags _updatingFromDoc and _updatingFromEditor keep the two directions from echoing each other.
 * The control also forwards styled properties to the editor, keeps the scroll position, top line
 * and anchor id in step, and offers spell-check menus and folding that recognises ':::' fences.
 * When Grammar is ".cs" it offers Roslyn completion and signature help in a popup, and text edits
 * are debounced into a text push plus ChangedCommand.
 */
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Search;
using CommunityToolkit.Mvvm.Input;
using DiffPlex;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Completion;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.CodeAnalysis.Text;
using Weave.Helpers;
using TextMateSharp.Grammars;
using Weave.Utils;
using Avalonia;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Options;
using Microsoft.CodeAnalysis.Recommendations;
using TextMateSharp.Registry;
using AvaloniaEdit.TextMate;
using RegistryOptions = TextMateSharp.Grammars.RegistryOptions;
using TextDocument = AvaloniaEdit.Document.TextDocument;
using Weave.Models;
using System.Collections.Immutable;

namespace Weave.Controls;

public partial class BindableTextEditor : UserControl, IDisposable
{
    /// <summary>
    /// Pair of offset tables filled by BuildStoreBackedMap from the link store. TokenizedOffset is
    /// indexed by a markdown offset and gives the editor (token-space) offset, and
    /// DetokenizedOffset is the reverse. Each array has one more entry than its text length, so the
    /// offset just past the last character maps too.
    /// </summary>
    public sealed class TokenMap
    {
        public required int[] TokenizedOffset { get; init; }
        public required int[] DetokenizedOffset { get; init; }
    }
    /// <summary>
    /// Snapshot of one tokenization pass. Key holds the BindableText.Version it was built from, so
    /// GetTokenizeResult can reuse it until the model's version changes.
    /// </summary>
    public sealed class TokenizeResult
    {
        public required long Key { get; init; }
        public required string Text { get; init; }
        public required TokenMap Map { get; init; }
        public List<(char token, string markdown)> Added { get; init; } = new();
        public List<(char token, string markdown)> Removed { get; init; } = new();
    }
    /// <summary>
    /// Snapshot of one detokenization pass. Key is typed object, so the == test in
    /// GetDetokenizeResult compares references: a cache hit needs the very same string instance,
    /// not just equal text.
    /// </summary>
    public sealed class DetokenizeResult
    {
        public required object Key { get; init; }
        public required string Text { get; init; }
        public required TokenMap Map { get; init; }
    }
    
    /// <summary>
    /// The bound model. Changes reach OnDocumentChanged through the class handler registered in the
    /// static constructor, which rewires events and pulls the new model into the editor.
    /// </summary>
    public static readonly StyledProperty<BindableText> DocumentProperty =
        AvaloniaProperty.Register<BindableTextEditor, BindableText>(nameof(Document));

    public BindableText Document
    {
        get => GetValue(DocumentProperty);
        set => SetValue(DocumentProperty, value);
    }
    
    /// <summary>
    /// Written by UpdateScrollAnchorFromTopVisibleLine with the anchor id found at or after the top
    /// visible markdown line. It is null when there is no editor document.
    /// </summary>
    public static readonly StyledProperty<string> ScrollAnchorIdProperty =
        AvaloniaProperty.Register<BindableTextEditor, string>(nameof(ScrollAnchorId), defaultBindingMode: BindingMode.TwoWay);

    public string ScrollAnchorId
    {
        get => GetValue(ScrollAnchorIdProperty);
        set => SetValue(ScrollAnchorIdProperty, value);
    }

    /// <summary>
    /// One-based markdown line at the top of the viewport. The editor writes it while scrolling,
    /// and an outside write scrolls that line to the top. Values of zero or less are ignored by
    /// OnTopVisibleLineChanged.
    /// </summary>
    public static readonly StyledProperty<int> TopVisibleLineProperty =
        AvaloniaProperty.Register<BindableTextEditor, int>(nameof(TopVisibleLine), 0, defaultBindingMode: BindingMode.TwoWay);

    public int TopVisibleLine
    {
        get => GetValue(TopVisibleLineProperty);
        set => SetValue(TopVisibleLineProperty, value);
    }

    public static readonly StyledProperty<bool> IsReadOnlyProperty =
        AvaloniaProperty.Register<BindableTextEditor, bool>(nameof(IsReadOnly), defaultBindingMode: BindingMode.OneWay);
    
    public bool IsReadOnly
    {
        get => GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }
    
    /// <summary>
    /// Editor is assigned only after InitializeComponent in the constructor, so a change raised
    /// before that is skipped here. The constructor then copies the current value across itself.
    /// </summary>
    private void OnIsReadOnlyChanged(PropertyChangedArgs<bool> args)
    {
        if (Editor != null)
            Editor.IsReadOnly = args.NewValue;
    }
    
    public static readonly StyledProperty<bool> ShowLineNumbersProperty =
        AvaloniaProperty.Register<BindableTextEditor, bool>(nameof(ShowLineNumbers), defaultValue: true, defaultBindingMode: BindingMode.OneWay);
    
    public bool ShowLineNumbers
    {
        get => GetValue(ShowLineNumbersProperty);
        set => SetValue(ShowLineNumbersProperty, value);
    }
    
    private void OnShowLineNumbersChanged(PropertyChangedArgs<bool> args)
    {
        if (Editor != null)
            Editor.ShowLineNumbers = args.NewValue;
    }

    public static readonly StyledProperty<bool> WordWrapProperty =
        AvaloniaProperty.Register<BindableTextEditor, bool>(nameof(WordWrap), defaultValue: true, defaultBindingMode: BindingMode.OneWay);
    
    public bool WordWrap
    {
        get => GetValue(WordWrapProperty);
        set => SetValue(WordWrapProperty, value);
    }
    
    /// <summary>
    /// Redraw forces the visual lines to be rebuilt so the new wrap setting takes effect at once
    /// rather than on the next layout.
    /// </summary>
    private void OnWordWrapChanged(PropertyChangedArgs<bool> args)
    {
        if (Editor == null) return;
        Editor.WordWrap = args.NewValue;
        Editor.TextArea.TextView.Redraw();
    }

    public static readonly StyledProperty<ScrollBarVisibility> HorizontalScrollBarVisibilityProperty =
        AvaloniaProperty.Register<BindableTextEditor, ScrollBarVisibility>(nameof(HorizontalScrollBarVisibility), defaultBindingMode: BindingMode.OneWay);
    
    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => GetValue(HorizontalScrollBarVisibilityProperty);
        set => SetValue(HorizontalScrollBarVisibilityProperty, value);
    }
    
    private void OnHorizontalScrollBarVisibilityChanged(PropertyChangedArgs<ScrollBarVisibility> args)
    {
        if (Editor != null)
            Editor.HorizontalScrollBarVisibility = args.NewValue;
    }

    /// <summary>
    /// Defaults to true, so the constructor installs folding unless the margin is switched off
    /// before construction finishes.
    /// </summary>
    public static readonly StyledProperty<bool> ShowFoldingMarginProperty =
        AvaloniaProperty.Register<BindableTextEditor, bool>(nameof(ShowFoldingMargin), defaultValue: true, defaultBindingMode: BindingMode.OneWay);
    
    public bool ShowFoldingMargin
    {
        get => GetValue(ShowFoldingMarginProperty);
        set => SetValue(ShowFoldingMarginProperty, value);
    }
    /// <summary>
    /// Turning the margin on installs a FoldingManager only if none exists. Turning it off
    /// uninstalls it, clears the field and stops the refresh timer, and the timer's tick also
    /// checks for null. Turning it on again creates a fresh timer through SetupFoldingSupport.
    /// </summary>
    private void OnShowFoldingMarginChanged(PropertyChangedArgs<bool> args)
    {
        if (Editor == null) return;
        if (args.NewValue)
        {
            if(_foldingManager == null)
                SetupFoldingSupport();
        }
        else
        {
            if (_foldingManager != null)
            {
                FoldingManager.Uninstall(_foldingManager);
                _foldingManager = null;
                _foldingTimer?.Stop();
            }
        }
    }
    
    /// <summary>
    /// Two-way pixel offset of the editor's vertical scroll. The two flags below mark which side
    /// started the current update, so editor and property do not feed each other in a loop.
    /// </summary>
    public static readonly StyledProperty<double> VerticalScrollOffsetProperty =
    AvaloniaProperty.Register<BindableTextEditor, double>(
        nameof(VerticalScrollOffset),
        defaultValue: 0d,
        defaultBindingMode: BindingMode.TwoWay);
    
    private bool _updatingVerticalScrollFromEditor;
    private bool _updatingEditorFromVerticalScroll;
    private ScrollViewer? _editorScrollViewer;

    public double VerticalScrollOffset
    {
        get => GetValue(VerticalScrollOffsetProperty);
        set => SetValue(VerticalScrollOffsetProperty, value);
    }

    /// <summary>
    /// The ScrollViewer is looked up once and cached. Until the editor's template has produced one,
    /// the lookup returns null and is tried again on the next call.
    /// </summary>
    private ScrollViewer? GetEditorScrollViewer()
    {
        if (_editorScrollViewer != null)
            return _editorScrollViewer;

        _editorScrollViewer = Editor.FindDescendantOfType<ScrollViewer>();

        return _editorScrollViewer;
    }

    /// <summary>
    /// Applies an outside change to the editor's ScrollViewer. Changes caused by
    /// PushVerticalScrollOffsetFromEditor are ignored, and so are differences under half a pixel.
    /// </summary>
    private void OnVerticalScrollOffsetChanged(PropertyChangedArgs<double> args)
    {
        if (_updatingVerticalScrollFromEditor)
            return;

        var scrollViewer = GetEditorScrollViewer();
        if (scrollViewer == null)
            return;

        double target = args.NewValue;

        if (Math.Abs(scrollViewer.Offset.Y - target) < 0.5)
            return;

        try
        {
            // While this flag is set, the ScrollOffsetChanged handler's call to
            // PushVerticalScrollOffsetFromEditor returns early, so the offset just applied is not
            // written back to the property.
            _updatingEditorFromVerticalScroll = true;
            scrollViewer.Offset = scrollViewer.Offset.WithY(target);
        }
        finally
        {
            _updatingEditorFromVerticalScroll = false;
        }
    }

    /// <summary>
    /// The null-conditional chain makes this a no-op if the editor or its text view is not
    /// available. The same holds for RemoveBackgroundRenderer.
    /// </summary>
    public void AddBackgroundRenderer(IBackgroundRenderer renderer)
    {
        Editor?.TextArea?.TextView?.BackgroundRenderers.Add(renderer);
    }

    public void RemoveBackgroundRenderer(IBackgroundRenderer renderer)
    {
        Editor?.TextArea?.TextView?.BackgroundRenderers.Remove(renderer);
    }

    /// <summary>
    /// Copies the TextView's vertical scroll offset into VerticalScrollOffset. It is skipped while
    /// an outside change is being applied or when the offset differs by less than half a pixel.
    /// Example: the property holds 120.2 and the view is at 120.5, so nothing is written.
    /// </summary>
    private void PushVerticalScrollOffsetFromEditor()
    {
        if (_updatingEditorFromVerticalScroll || Editor?.TextArea?.TextView == null)
            return;

        var viewY = Editor.TextArea.TextView.ScrollOffset.Y;

        if (Math.Abs(VerticalScrollOffset - viewY) < 0.5)
            return;

        try
        {
            _updatingVerticalScrollFromEditor = true;
            VerticalScrollOffset = viewY;
        }
        finally
        {
            _updatingVerticalScrollFromEditor = false;
        }
    }
    
    /// <summary>
    /// Moves the editor from one model to another: it unsubscribes the old model, clears both
    /// caches and pulls the new model in.
    /// </summary>
    private void OnDocumentChanged(PropertyChangedArgs<BindableText> args)
    {
        Console.WriteLine($"Editor {GetHashCode()} DocumentChanged: old={(args.OldValue == null ? "null" : "doc")} new={(args.NewValue == null ? "null" : "doc")}");
        var old = args.OldValue;
        if (old != null)
        {
            old.EditorRequestRaised -= EditorRequestRaised;
            old.SynchronizationRequested -= SynchronizeDocument;
        }
        // Both caches are keyed to the previous model's version and token text, so they cannot be
        // reused for the new one.
        _tokenizeCache = null;
        _detokenizeCache = null;
        var doc = args.NewValue;
        if (doc != null)
        {
            // Initial pull so the Editor reflects the doc
            Pull(doc, BindableProperties.Text | BindableProperties.Selection | BindableProperties.Caret);
            // Clearing the undo history after the pull means undo cannot step back into the
            // previous model's text. Subscribing only after this point keeps the model's own
            // events out of the initial load.
            Editor.Document.UndoStack.ClearAll();
            doc.SynchronizationRequested += SynchronizeDocument;
            doc.EditorRequestRaised += EditorRequestRaised;
        }
    }

    /// <summary>
    /// Raised by a model asking for a full refresh. It pushes every editor property into the
    /// sender, which must be a BindableText.
    /// </summary>
    private void SynchronizeDocument(object? sender, EventArgs args)
    {
        Console.WriteLine("Synchronizing Document (" + sender?.GetType().Name + ")");
        if (sender is BindableText doc) Push(doc, BindableProperties.All);
    }

    /// <summary>
    /// Carries out a change the model asks for, in a fixed order: select, then move the caret, then
    /// insert or replace text. It finishes by pushing all properties back so the model sees the
    /// result. Any exception is logged and swallowed.
    /// </summary>
    private void EditorRequestRaised(object? sender, BindableText.EditorRequestArgs e)
    {
        Console.WriteLine($"EditorRequestRaised Caret={Editor.CaretOffset} Selection=({Editor.SelectionLength},{Editor.SelectionStart})");
        try
        {
            var doc = Document;
            if (doc == null) return;

            // In C# mode the editor holds plain text, so model offsets are used as they are, with
            // no token mapping.
            if (IsCSharpMode)
            {
                if (e.Selection.HasValue)
                {
                    var sel = e.Selection.Value;
                    Editor.Select(sel.Start, Math.Max(0, sel.End - sel.Start));
                }

                if (e.Caret.HasValue)
                {
                    Editor.CaretOffset = e.Caret.Value;
                    Editor.TextArea.Caret.BringCaretToView();
                }

                if (e.SelectedText != null)
                {
                    // With no selection the snippet is inserted at the caret; otherwise it
                    // replaces the selected range.
                    if (Editor.SelectionLength == 0)
                        Editor.Document.Insert(Editor.CaretOffset, e.SelectedText);
                    else
                        Editor.Document.Replace(Editor.SelectionStart, Editor.SelectionLength, e.SelectedText);
                }

                Push(doc, BindableProperties.All);
                return;
            }
            
            try
            {
                // Setting this makes every Push triggered by the selection, caret and document
                // events below return early, so the model is updated only once, by the Push after
                // the finally block.
                _updatingFromDoc = true;

                CheckTokenInfrastructure();
                // The map is built from the model's markdown length and the editor's token-text
                // length. Offsets in the request are markdown offsets and must be converted before
                // the editor can use them.
                var srcLen = doc.Text?.Length ?? 0;
                var tgtLen = Editor.Document.TextLength;
                var map = BuildStoreBackedMap(srcLen, tgtLen);

                // Selection: map markdown range -> token space
                if (e.Selection.HasValue)
                {
                    // Example: a markdown selection of 5..12 becomes
                    // TokenizedOffset[5]..TokenizedOffset[12]. TokenizePosition clamps offsets
                    // past the end, and a reversed range gives length 0.
                    var sel = e.Selection.Value;
                    int tStart = TokenizePosition(map, sel.Start);
                    int tEnd = TokenizePosition(map, sel.End);
                    int tLen = Math.Max(0, tEnd - tStart);
                    Editor.Select(tStart, tLen);
                }

                // Caret: map markdown offset -> token space
                if (e.Caret.HasValue)
                {
                    int tCaret = TokenizePosition(map, e.Caret.Value);
                    Editor.CaretOffset = tCaret;
                    Editor.TextArea.Caret.BringCaretToView();
                }

                // Replace just the selection (or insert at caret) with a token-space snippet
                if (e.SelectedText != null)
                {
                    if (Editor.SelectionLength == 0)
                    {
                        Console.WriteLine($"Inserting text at {Editor.CaretOffset}");
                        Editor.Document.Insert(Editor.CaretOffset, e.SelectedText);
                    }
                    else
                    {
                        Console.WriteLine($"Replacing {Editor.SelectionLength} chars at {Editor.SelectionStart}");
                        Editor.Document.Replace(Editor.SelectionStart, Editor.SelectionLength, e.SelectedText);
                    }
                }
            }
            finally
            {
                _updatingFromDoc = false;
            }
            // Runs after _updatingFromDoc is cleared, otherwise it would return at once. It
            // reports the final text, caret and selection back to the model.
            Push(doc, BindableProperties.All);
        }
        catch (Exception x)
        {
            Console.WriteLine(x);
        }
    }

    /// <summary>
    /// _updatingFromEditor is set while Push writes to the model, so Pull ignores the echoes.
    /// _updatingFromDoc is set while the editor is being changed from the model or the tokenizer,
    /// so Push ignores those edits.
    /// </summary>
    private bool _updatingFromEditor;
    private bool _updatingFromDoc;
    /// <summary>
    /// _updatingTopVisibleLineFromEditor stops OnTopVisibleLineChanged from scrolling again when
    /// the editor itself wrote TopVisibleLine.
    /// </summary>
    private bool _updatingTopVisibleLineFromEditor;
    /// <summary>
    /// Set during a programmatic scroll so that UpdateScrollAnchorFromTopVisibleLine does not
    /// overwrite TopVisibleLine with intermediate positions. A timer clears it 250 ms after the
    /// scroll ends.
    /// </summary>
    private bool _suppressTopVisibleLinePush;
    /// <summary>
    /// Created on first use by EndProgrammaticScrollSoon and restarted on each programmatic scroll.
    /// </summary>
    private DispatcherTimer? _programmaticScrollTimer;

    // LinkStore and tokenizer cached per editor instance
    private LinkTokenStore? _linkStore;
    private LiveTokenizer? _tokenizer;
    /// <summary>
    /// The tokenize cache holds the model-to-editor result for one model version, and the
    /// detokenize cache holds the editor-to-markdown result for one string instance.
    /// </summary>
    private TokenizeResult? _tokenizeCache;
    private DetokenizeResult? _detokenizeCache;


    /// <summary>
    /// Copies the chosen editor properties into the model. Outside C# mode it converts token-space
    /// offsets to markdown offsets through _linkStore. It relies on CheckTokenInfrastructure having
    /// already created _tokenizer and _linkStore. It does nothing when the model is null or a
    /// model-driven update is running.
    /// </summary>
    private void Push(BindableText doc, BindableProperties properties)
    {
        if (doc == null || _updatingFromDoc) return;
        try
        {
            _updatingFromEditor = true;

            if (properties.HasFlag(BindableProperties.Text))
            {
                // Editor shows token-space; map back to Markdown snippet
                var markdown = _tokenizer.DeTokeniseDocument(Editor.Document.Text, l => l.ToMarkdown());
                doc.Text = markdown;
            }
            if (properties.HasFlag(BindableProperties.Caret))
            {
                if (IsCSharpMode)
                    doc.Caret = Editor.CaretOffset;
                else
                    doc.Caret = _linkStore.TokenOffsetToMarkdownOffset(Editor.CaretOffset);
            }

            // A collapsed selection is stored as (start, start), and anything else as start plus
            // length. Example in C# mode: SelectionStart 4 and SelectionLength 3 give
            // FromStartLength(4, 3).
            if (properties.HasFlag(BindableProperties.Selection))
            {
                if (IsCSharpMode)
                {
                    int start = Editor.SelectionStart;
                    int end = Editor.SelectionStart + Editor.SelectionLength;
                    doc.Selection = (start == end) ? new BindableSelection(start, start) : BindableSelection.FromStartLength(start, end - start);
                    // This return leaves the try block early, but the finally below still clears
                    // _updatingFromEditor.
                    return;
                }

                // Both ends are converted separately, because a single token character in the
                // editor can stand for a longer markdown span. The markdown length can therefore
                // differ from the editor's SelectionLength.
                int mdStart = _linkStore.TokenOffsetToMarkdownOffset(Editor.SelectionStart);
                int mdEnd = _linkStore.TokenOffsetToMarkdownOffset(Editor.SelectionStart + Editor.SelectionLength);
                doc.Selection = (mdStart == mdEnd) 
                    ? new BindableSelection(mdStart, mdStart) 
                    : BindableSelection.FromStartLength(mdStart, mdEnd - mdStart);
            }
        }
        finally
        {
            _updatingFromEditor = false;
        }
    }

    /// <summary>
    /// Copies the model's caret, selection and selected text into the editor, converting markdown
    /// offsets through the cached token map. The Text flag has no branch of its own here: the model
    /// text reaches tokenization only through GetTokenizeResult.
    /// </summary>
    private void Pull(BindableText doc, BindableProperties properties)
    {
        // Skipped while Push is writing to the model, because that write would otherwise flow
        // straight back into the editor.
        if (doc == null || _updatingFromEditor) return;
        
        // Compute once for this text snapshot
        var tokenResult = GetTokenizeResult(doc);

        try
        {
            // Guards against Push calls raised by the caret and selection changes made below.
            _updatingFromDoc = true;

            if (properties.HasFlag(BindableProperties.Caret))
            {
                Editor.CaretOffset = TokenizePosition(tokenResult.Map, doc.Caret);
                Editor.TextArea.Caret.BringCaretToView();
            }

            if (properties.HasFlag(BindableProperties.Selection))
            {
                int tStart = TokenizePosition(tokenResult.Map, doc.Selection.Start);
                int tEnd = TokenizePosition(tokenResult.Map, doc.Selection.End);
                Editor.Select(tStart, Math.Max(0, tEnd - tStart));
            }

            // The model's snippet is tokenized before it replaces the editor's selection, so link
            // markdown inside it becomes tokens.
            if (properties.HasFlag(BindableProperties.SelectedText))
            {
                Editor.SelectedText = Tokenize(doc.SelectedText);
            }
        }
        finally
        {
            _updatingFromDoc = false;
        }
    }

    /// <summary>
    /// Run after each debounced change, once the editor text has been pushed into the model.
    /// </summary>
    public AsyncRelayCommand? ChangedCommand
    {
        get => GetValue(ChangedCommandProperty);
        set => SetValue(ChangedCommandProperty, value);
    }

    public static readonly StyledProperty<AsyncRelayCommand?> ChangedCommandProperty =
        AvaloniaProperty.Register<BindableTextEditor, AsyncRelayCommand?>(nameof(ChangedCommand));

    /// <summary>
    /// Debounced worker that calls CheckChanged. Document.Changed and NotifyTokenMetadataChanged
    /// signal it, so a burst of edits leads to far fewer text pushes.
    /// </summary>
    private readonly DebouncedBackgroundWorker _changeMonitor;

    /// <summary>
    /// Called by the debounce worker. It switches to the UI thread because Push reads the editor,
    /// then pushes the text and awaits ChangedCommand. Failures are logged, not rethrown.
    /// </summary>
    private async Task CheckChanged(CancellationToken token)
    {
        try
        {
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                var doc = Document;
                if (doc == null) return;
                Push(doc, BindableProperties.Text);
                if(ChangedCommand != null)
                    await ChangedCommand.ExecuteAsync(null);
            });
        }
        catch (Exception exc)
        {
            Console.WriteLine(exc);
        }
    }

    /// <summary>
    /// Called when link data changes without the token text changing. The same token text now
    /// detokenizes to different markdown, so the detokenize cache is dropped, the model is pushed,
    /// a debounced change is signalled and the view is redrawn.
    /// </summary>
    internal void NotifyTokenMetadataChanged(BindableProperties properties = BindableProperties.All)
    {
        var doc = Document;
        if (doc == null) return;
        _detokenizeCache = null;
        Push(doc, properties);
        _changeMonitor.Signal();
        TextView?.Redraw();     // repaint visible caps
    }
    public static readonly StyledProperty<bool> SpellingActiveProperty =
        AvaloniaProperty.Register<BindableTextEditor, bool>(nameof(SpellingActive), defaultBindingMode: BindingMode.OneWay);
    
    public bool SpellingActive
    {
        get => GetValue(SpellingActiveProperty);
        set => SetValue(SpellingActiveProperty, value);
    }
    
    /// <summary>
    /// Only updates an existing colorizer. A colorizer created later takes its Active state from
    /// SpellingActive at that point.
    /// </summary>
    private void OnSpellingActiveChanged(PropertyChangedArgs<bool> args)
    {
        if (_colorizer != null) 
            _colorizer.Active = args.NewValue;
    }

    public static readonly StyledProperty<string> DictionaryPathProperty = 
        AvaloniaProperty.Register<BindableTextEditor, string>(nameof(DictionaryPath), defaultBindingMode: BindingMode.OneWay);
    
    private SpellEngine? _engine;
    private SpellColorizer? _colorizer;
    
    public string DictionaryPath
    {
        get => GetValue(DictionaryPathProperty);
        set => SetValue(DictionaryPathProperty, value);
    }
    
    /// <summary>
    /// Replaces the spell engine and colorizer for a new dictionary folder. The old colorizer is
    /// removed from the line transformers first. Spell-checking stays off when the path is null or
    /// the folder has no index.dic.
    /// </summary>
    private void OnDictionaryPathChanged(PropertyChangedArgs<string> args)
    {
        if (Editor?.Document == null)
            return;

        if (_colorizer != null && Editor.TextArea.TextView.LineTransformers.Contains(_colorizer))
            Editor.TextArea.TextView.LineTransformers.Remove(_colorizer);
        
        _colorizer = null;
        _engine    = null;
        string? path = args.NewValue;
        if (path == null) return;
        if (!File.Exists(Path.Combine(path, "index.dic"))) return;

        TextDecorations.Underline[0].Stroke = Brushes.Red;
        // The colorizer gets a callback that redraws the text view, so underlines refresh after it
        // recomputes.
        _engine = new SpellEngine(path);
        if(_colorizer == null)
            _colorizer = new SpellColorizer(Editor.Document, _engine, () =>
            {
                Editor?.TextArea?.TextView?.Redraw();
            });
        _colorizer.Active = SpellingActive;
        Editor.TextArea.TextView.LineTransformers.Add(_colorizer);
    }

    /// <summary>
    /// Applies an outside TopVisibleLine. Writes that come from the editor, values of zero or less,
    /// and the case with no document are ignored.
    /// </summary>
    private void OnTopVisibleLineChanged(PropertyChangedArgs<int> args)
    {
        if (_updatingTopVisibleLineFromEditor || args.NewValue <= 0 || Editor?.Document == null)
            return;

        ScrollMarkdownLineToTop(args.NewValue);
    }

    /// <summary>
    /// Scrolls so the given markdown line is at the top of the view and moves the caret to that
    /// line's start.
    /// </summary>
    private void ScrollMarkdownLineToTop(int markdownLineNumber)
    {
        if (Editor?.Document == null)
            return;

        // Suppresses pushing TopVisibleLine while the scroll settles. The suppression is released
        // 250 ms after the posted work runs.
        BeginProgrammaticScroll();

        var editorLineNumber = GetEditorLineNumberForMarkdownLine(markdownLineNumber);
        editorLineNumber = Math.Clamp(editorLineNumber, 1, Editor.Document.LineCount);

        var line = Editor.Document.GetLineByNumber(editorLineNumber);
        Editor.CaretOffset = line.Offset;

        Editor.ScrollTo(editorLineNumber, -1, VisualYPosition.LineTop, 0d, 0d);

        // Posted at Loaded priority so the anchor is computed after the view has laid out the new
        // scroll position.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                if (Editor?.Document == null)
                    return;

                UpdateScrollAnchorFromTopVisibleLine();

                Console.WriteLine(
                    $"BindableTextEditor outline scroll: requested markdown line {markdownLineNumber}, editor line {editorLineNumber}, vertical offset {Editor.VerticalOffset:0.##}");
            }
            finally
            {
                EndProgrammaticScrollSoon();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Adds spelling suggestions to the context menu for the word under the right-click. Nothing is
    /// added without an engine, when the colorizer is missing or inactive, when no word is under
    /// the pointer, or when the word is spelled correctly.
    /// </summary>
    private void PopulateSpellCheck(PointerReleasedEventArgs e,
        ContextMenu menu)
    {
        if (_engine == null || (!_colorizer?.Active ?? true))
            return;

        var textView = Editor.TextArea.TextView;
        var doc      = Editor.Document;

        // Turn the click into a caret offset
        textView.EnsureVisualLines();
        // The pointer position is relative to the viewport. Adding ScrollOffset turns it into
        // document-visual coordinates, which GetPositionFloor expects.
        var pos   = e.GetPosition(textView) + textView.ScrollOffset;
        var tvPos = textView.GetPositionFloor(pos);
        if (tvPos == null) return;

        var loc    = tvPos?.Location ?? new TextLocation(1, 1);
        var line   = doc.GetLineByNumber(loc.Line);
        // A click past the end of a line can report a column beyond it, so the column is capped at
        // the last insertable position, Length + 1.
        var col    = Math.Min(loc.Column, line.Length + 1);
        var anchor = doc.GetOffset(loc.Line, col);

        // Find the word under the caret (letters + ' or ’ for contractions)
        var (wordStart, wordEnd) = GetWordBounds(doc, anchor);
        if (wordEnd <= wordStart) return;

        // raw keeps the leading and trailing apostrophes, which are trimmed only for the
        // dictionary lookup and suggestions.
        var raw = doc.GetText(wordStart, wordEnd - wordStart);
        // Strip surrounding apostrophes for dictionary lookup
        var word = raw.Trim('\'', '’');
        if (string.IsNullOrWhiteSpace(word) || _engine.IsCorrect(word))
            return;

        // At most six suggestions are listed, each as its own menu item.
        var suggestions = _engine.Suggestions(word).Take(6).ToList();

        // ---- Simple-suggestion handlers (chosen full-word replacement) ----
        if (suggestions.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "(No suggestions)" });
        }
        else
        {
            foreach (var sug in suggestions)
            {
                var mi = new MenuItem { Header = sug };
                // The word range is captured when the menu is built, and the click replaces
                // exactly that range. The colorizer then recomputes so the underline clears.
                mi.Click += async (_, __) =>
                {
                    doc.Replace(wordStart, wordEnd - wordStart, sug);
                    await (_colorizer?.ForceRecomputeAsync() ?? Task.CompletedTask);
                };
                menu.Items.Add(mi);
            }
        }

        menu.Items.Add(new Separator());

        // ---- ADD TO DICTIONARY ----
        var add = new MenuItem { Header = "Add to dictionary" };
        // The colorizer recomputes only when AddUserWord reports success.
        add.Click += async (_, __) =>
        {
            if(_engine.AddUserWord(word))
                await (_colorizer?.ForceRecomputeAsync() ?? Task.CompletedTask);
        };
        menu.Items.Add(add);
    }

    // Return [start, end) for the word containing 'anchor' using letters + apostrophes
    private static (int Start, int End) GetWordBounds(TextDocument doc, int anchor)
    {
        // Expands left and right from the anchor over letters and both apostrophe forms. Example:
        // in "it's fine" with anchor 2, the result is (0, 4), covering "it's". When no word
        // character touches the anchor, start equals end and the caller gives up.
        bool IsWordChar(char d) => char.IsLetter(d) || d == '\'' || d == '’';

        // Clamping lets an anchor at or past the end of the text still find a word that ends
        // there.
        anchor = Math.Clamp(anchor, 0, doc.TextLength);
        int start = anchor, end = anchor;

        // If clicked exactly between chars (e.g., at the end), step back one to land inside the word
        var text = doc.Text;
        while (start > 0 && IsWordChar(text[start - 1])) start--;
        while (end   < text.Length && IsWordChar(text[end]))   end++;

        return (start, end);
    }
    /// <summary>
    /// A file extension such as ".cs", used to pick the TextMate grammar. When it equals ".cs",
    /// ignoring case, the control switches into C# mode.
    /// </summary>
    public string? Grammar
    {
        get => GetValue(GrammarProperty);
        set => SetValue(GrammarProperty, value);
    }

    public static readonly StyledProperty<string> GrammarProperty =
        AvaloniaProperty.Register<BindableTextEditor, string?>(nameof(Grammar), defaultBindingMode: BindingMode.OneWay);

    /// <summary>
    /// Created once by SetupGrammarSupport in the constructor. The theme is fixed from
    /// ActualThemeVariant at that moment.
    /// </summary>
    private RegistryOptions _registryOptions ;
    private TextMate.Installation _textMateInstallation ;
    
    /// <summary>
    /// Roslyn workspace, project and document ids, created together by EnsureRoslyn the first time
    /// they are needed. They stay null until then.
    /// </summary>
    private AdhocWorkspace? _roslynWorkspace;
    private ProjectId? _roslynProjectId;
    private DocumentId? _roslynDocumentId;
    private void SetupGrammarSupport()
    {
        _registryOptions = new RegistryOptions(ActualThemeVariant == ThemeVariant.Light
            ? ThemeName.Light
            : ThemeName.Dark);

        _textMateInstallation=Editor.InstallTextMate(_registryOptions);
    }

    /// <summary>
    /// When true, offsets are used without token mapping and Roslyn completion is enabled.
    /// </summary>
    internal bool IsCSharpMode => string.Equals(Grammar, ".cs", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The inner AvaloniaEdit editor, taken from PART_Editor in the constructor. Most members
    /// assume it is set.
    /// </summary>
    private AvaloniaEdit.TextEditor Editor { get; }

    /// <summary>
    /// Switches the TextMate grammar to match the extension, skipping empty or whitespace values.
    /// ".cs" builds the Roslyn workspace, and any other value closes the completion popup.
    /// </summary>
    private void OnGrammarChanged(PropertyChangedArgs<string?> args)
    {
        if(_textMateInstallation != null && !string.IsNullOrWhiteSpace(args.NewValue))
        {
            var language = _registryOptions.GetLanguageByExtension(args.NewValue);
            string? scopeName = _registryOptions.GetScopeByLanguageId(language.Id);
            _textMateInstallation.SetGrammar(scopeName);
        }

        if (string.Equals(args.NewValue, ".cs", StringComparison.OrdinalIgnoreCase))
        {
            EnsureRoslyn();
        }
        else
        {
            HideCompletions();
        }

    }

    private void HideCompletions()
    {
        CompletionPopup.IsOpen = false;
    }

    /// <summary>
    /// Builds the Roslyn workspace only once. It holds a single C# library project and one document
    /// seeded with the current editor text.
    /// </summary>
    private void EnsureRoslyn()
    {
        if (_roslynWorkspace != null) return;

        // Uses the default MEF assemblies, which supply the workspace services such as completion.
        var mefHost = MefHostServices.Create(MefHostServices.DefaultAssemblies);

        _roslynWorkspace = new AdhocWorkspace(mefHost, workspaceKind: "Custom");

        // Create one project for the scratch document
        var projInfo = ProjectInfo.Create(
            ProjectId.CreateNewId(),
            VersionStamp.Create(),
            name: "WeaveScratch",
            assemblyName: "WeaveScratch",
            language: LanguageNames.CSharp,
            compilationOptions: new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary),
            parseOptions: new CSharpParseOptions(LanguageVersion.Latest)
        );

        _roslynProjectId = projInfo.Id;
        _roslynWorkspace.AddProject(projInfo);

        // Reference the trusted platform assemblies
        var refs = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
            .Split(Path.PathSeparator)
            .Select(p => MetadataReference.CreateFromFile(p));

        // References every assembly in the runtime's trusted-platform list, which is separated by
        // the platform path separator. This lets completion see the framework types.
        _roslynWorkspace.TryApplyChanges(
            _roslynWorkspace.CurrentSolution.WithProjectMetadataReferences(_roslynProjectId, refs.Distinct()));

        // Add a document that mirrors the editor
        _roslynDocumentId = DocumentId.CreateNewId(_roslynProjectId, "Scratch.cs");
        var initialText = SourceText.From(Editor.Document.Text ?? string.Empty);
        _roslynWorkspace.AddDocument(DocumentInfo.Create(
            _roslynDocumentId,
            name: "Scratch.cs",
            loader: TextLoader.From(TextAndVersion.Create(initialText, VersionStamp.Create()))
        ));
    }

    /// <summary>
    /// Returns the scratch document from the current solution, or null before EnsureRoslyn has run.
    /// </summary>
    private Microsoft.CodeAnalysis.Document? GetRoslynDocument()
    {
        if (_roslynWorkspace == null || _roslynDocumentId == null) return null;
        return _roslynWorkspace.CurrentSolution.GetDocument(_roslynDocumentId);
    }

    /// <summary>
    /// Replaces the scratch document with a full snapshot of the editor text. The callers do this
    /// before asking Roslyn anything, so its spans match the editor offsets.
    /// </summary>
    private void UpdateRoslynText()
    {
        var rdoc = GetRoslynDocument();
        if (rdoc == null) return;

        var newText = SourceText.From(Editor.Document.Text ?? string.Empty);
        _roslynWorkspace!.TryApplyChanges(rdoc.Project.Solution.WithDocumentText(_roslynDocumentId!, newText, PreservationMode.PreserveIdentity));
    }

    /// <summary>
    /// Decides from the text left of the caret whether to show signature help for a call or plain
    /// completion.
    /// </summary>
    private async Task ShowIntellisenseAsync()
    {
        if (!IsCSharpMode) return;
        HideCompletions();
        if (IsInvocationContext())
            await ShowSignatureHelpAsync();
        else
            await ShowCompletionAsync();
    }
    
    /// <summary>
    /// Looks at the nearest non-whitespace character left of the caret. '(' or ',' means an
    /// argument list, while '.', ';', '{' or '}' mean they do not. Any other character falls back
    /// to HasUnmatchedOpenParenToLeft. Example: "Foo(bar" ends in 'r', and the paren scan then
    /// finds the open '('.
    /// </summary>
    private bool IsInvocationContext()
    {
        var text = Editor.Document.Text ?? string.Empty;
        int pos = Math.Clamp(Editor.CaretOffset, 0, text.Length);

        // Look left, skipping whitespace
        for (int i = pos - 1; i >= 0; i--)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c)) continue;

            if (c == '(') return true;          // typing right after an opening paren
            if (c == ',') return true;          // typing right after a comma
            if (c == '.') return false;         // member access, show completions
            if (c == ';' || c == '{' || c == '}' || c == '\n')
                return false;                   // end of a statement or block

            break; // stop at whatever other char we found
        }

        return HasUnmatchedOpenParenToLeft(text, pos);
    }

// Scan left counting ) and (; if we hit a ( before balancing, we're inside an argument list.
    static bool HasUnmatchedOpenParenToLeft(string text, int pos)
    {
        // Counts every parenthesis character, including any inside strings or comments. Example:
        // "Foo(a, Bar(b)" scanned from the end reaches Bar's '(' at depth 1 and drops it to 0. It
        // then hits Foo's '(' at depth 0 and returns true.
        int parenDepth = 0;
        for (int i = pos - 1; i >= 0; i--)
        {
            char c = text[i];
            if (c == ')') parenDepth++;
            else if (c == '(')
            {
                if (parenDepth == 0) return true;
                parenDepth--;
            }
        }
        return false;
    }

    /// <summary>
    /// Shows Roslyn completions at the caret in the popup, or hides the popup when there are none.
    /// The Roslyn query runs on the thread pool, and any exception there is turned into null.
    /// </summary>
    private async Task ShowCompletionAsync()
    {
        if (!IsCSharpMode) return;
        EnsureRoslyn();
        UpdateRoslynText();

        int pos = Editor.CaretOffset;
        pos = Math.Clamp(pos, 0, Editor.Document.TextLength);

        // Ask the completion service off the UI thread
        CompletionList? list = await Task.Run(async () =>
        {
            try
            {
                var rdoc = GetRoslynDocument();
                if (rdoc == null) return null;

                var service = CompletionService.GetService(rdoc);
                if (service == null) return null;

                // The compilation and semantic model are awaited before the completion call. The
                // returned values are discarded.
                _ = await rdoc.Project.GetCompilationAsync();
                _ = await rdoc.GetSemanticModelAsync();

                return await service.GetCompletionsAsync(
                    rdoc, pos,
                    CompletionTrigger.Invoke,
                    null,
                    null, default);
            }
            catch
            {
                return null;
            }
        });

        // Both a failed query and an empty list close the popup.
        if (list == null || list.ItemsList.Count == 0)
        {
            HideCompletions();
            return;
        }

        // Only the first 200 items are shown, each wrapped with its display text.
        var items = list.ItemsList.Take(200)
            .Select(i => new CompletionDisplay(i.DisplayText, i))
            .ToList();

        // Render priority places the popup after pending layout. The caret rectangle minus the
        // scroll offset gives a viewport position, clamped at zero.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var tv = Editor.TextArea.TextView;
            tv.EnsureVisualLines();

            // Ask the caret for its rect in *document* coordinates
            var caret = Editor.TextArea.Caret.CalculateCaretRectangle();

            // scrollOffset is in *document* coords (pixels), visualPos is in *document* coords.
            // Relative-to-viewport = doc - scrollOffset.
            var so = tv.ScrollOffset;
            double x = caret.X - so.X;
            double y = caret.Y - so.Y;

            // Clamp so it never paints off-screen if the caret is far left/top
            x = Math.Max(0, x);
            y = Math.Max(0, y);

            Console.WriteLine($"Popup: ScrollOffset=({so.X},{so.Y}) r=({caret.X},{caret.Y}) xy=({x},{y})");

            CompletionPopup.HorizontalOffset = x;
            CompletionPopup.VerticalOffset = y; // lower/raise popup by nudging y here
            CompletionList.ItemsSource = items;
            CompletionList.SelectedIndex = 0;
            CompletionPopup.IsOpen = true;
        }, DispatcherPriority.Render);

    }
    
    /// <summary>
    /// Finds the call or object creation around the caret and returns its overloads, the preferred
    /// overload's index and the argument index. It returns null when the caret is not inside an
    /// argument list or no candidates exist.
    /// </summary>
    private async Task<(IReadOnlyList<SignatureDisplay> Overloads, int SelectedIndex, int ArgumentIndex)?>
        GetOverloadsAtCaretAsync(Microsoft.CodeAnalysis.Document doc, int caretPos, CancellationToken ct)
    {
        var root  = await doc.GetSyntaxRootAsync(ct).ConfigureAwait(false);
        var model = await doc.GetSemanticModelAsync(ct).ConfigureAwait(false);
        if (root == null || model == null) return default;

        // The caret is clamped to the tree's span, so a stale offset cannot make FindToken throw.
        SyntaxToken  token  = root.FindToken(Math.Clamp(caretPos, 0, root.FullSpan.End), findInsideTrivia: false);
        SyntaxNode?  parent = token.Parent;

        // Up to the invocation or object creation
        while (parent != null &&
               parent is not InvocationExpressionSyntax &&
               parent is not ObjectCreationExpressionSyntax)
            parent = parent.Parent;

        // The walk stops at the nearest enclosing invocation or object creation. For a nested call
        // the inner call is used.
        InvocationExpressionSyntax        inv = parent as InvocationExpressionSyntax;
        ObjectCreationExpressionSyntax oc  = parent as ObjectCreationExpressionSyntax;

        // Only treat it as a candidate when the caret is actually inside the "(...)" list
        if (inv != null)
        {
            // Span.Contains is half-open and includes the parentheses. A caret just after '('
            // counts as inside, but one just after ')' does not.
            var argList = inv.ArgumentList;
            if (argList == null) return default;

            // Must be within the argument list bounds
            if (!argList.Span.Contains(caretPos)) return default;

            var (methods, selIdx) = GetCandidateMethods(model, inv.Expression);

            if (methods.Count == 0) return default;

            int argIndex = ComputeArgumentIndex(argList, caretPos);
            var overloads = FormatMethods(methods);

            return (overloads, selIdx, argIndex);
        }
        else if (oc != null)
        {
            var argList = oc.ArgumentList;
            if (argList == null) return default;

            // Must be within the argument list bounds
            if (!argList.Span.Contains(caretPos)) return default;

            // For constructors, all public instance constructors of the created type are offered,
            // and the first is preselected.
            var ti = model.GetTypeInfo(oc, ct);
            if (ti.Type is not INamedTypeSymbol nt) return default;

            var ctors = nt.InstanceConstructors
                .Where(m => m.DeclaredAccessibility == Accessibility.Public)
                .ToList();

            if (ctors.Count == 0) return default;

            int argIndex = ComputeArgumentIndex(argList, caretPos);
            var overloads = FormatMethods(ctors);
            return (overloads, 0, argIndex);
        }
        
        return default;
    }
    
    /// <summary>
    /// Collects the overloads for a call expression. When the call binds, it returns every ordinary
    /// method of that name on the containing type, with the bound method's index. Otherwise it
    /// returns the candidates Roslyn considered, with index 0.
    /// </summary>
    private static (List<IMethodSymbol> Methods, int SelectedIndex) GetCandidateMethods(SemanticModel model,
        ExpressionSyntax expression)
    {
        var info = model.GetSymbolInfo(expression);
        var list = new List<IMethodSymbol>();

        // Prefer the target (bound) method
        if (info.Symbol is IMethodSymbol bound)
        {
            var containing = bound.ContainingType;
            if (containing != null)
            {
                // Pull sibling overloads from the type
                list.AddRange(containing.GetMembers(bound.Name).OfType<IMethodSymbol>()
                    .Where(m => m.MethodKind == MethodKind.Ordinary));
            }

            // The bound symbol can differ from the definitions GetMembers returns, for example a
            // constructed generic method. It is then put first so it can still be selected.
            if (!list.Contains(bound))
            {
                list.Insert(0, bound);
            }

            int selIndex = list.IndexOf(bound);
            return (list.Distinct(SymbolEqualityComparer.Default).OfType<IMethodSymbol>().ToList(), selIndex);
        }

        // Use candidate list when overload resolution is incomplete
        if (info.CandidateSymbols.Length > 0)
        {
            // Used when overload resolution failed or is ambiguous, for example while arguments
            // are still being typed.
            list.AddRange(info.CandidateSymbols.OfType<IMethodSymbol>());
            return (list.Distinct(SymbolEqualityComparer.Default).OfType<IMethodSymbol>().ToList(), 0);
        }

        return (list, 0);
    }

    /// <summary>
    /// Counts commas before the caret to give a zero-based argument index. Example: "Foo(a, b" with
    /// the caret at the end has one comma, so the index is 1.
    /// </summary>
    private static int ComputeArgumentIndex(BaseArgumentListSyntax argList, int caretPos)
    {
        // Count commas before the caret within the call
        int commasBefore = argList.Arguments
            .Select(arg => arg.GetLastToken(false, false, false, false))
            .Count(tok => tok.Kind() == SyntaxKind.CommaToken && tok.SpanStart < caretPos);

        // In case of extra separators, also try a broader scan
        int fallback = argList.DescendantTokens()
            .Count(t => t.Kind() == SyntaxKind.CommaToken && t.SpanStart < caretPos);

        // The larger of the two counts is used.
        return Math.Max(commasBefore, fallback);
    }

    /// <summary>
    /// Formats each method as its name and parameter list, showing parameter types, names, defaults
    /// and optional brackets. Special types use C# keywords, so Int32 shows as int.
    /// </summary>
    private static IReadOnlyList<SignatureDisplay> FormatMethods(IReadOnlyList<IMethodSymbol> methods)
    {
        // Use a format that is precise and compact
        var fmt = new SymbolDisplayFormat(
            globalNamespaceStyle: SymbolDisplayGlobalNamespaceStyle.Omitted,
            typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameOnly,
            genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters,
            memberOptions: SymbolDisplayMemberOptions.IncludeParameters,
            delegateStyle: SymbolDisplayDelegateStyle.NameOnly,
            extensionMethodStyle: SymbolDisplayExtensionMethodStyle.Default,
            parameterOptions: SymbolDisplayParameterOptions.IncludeType
                              | SymbolDisplayParameterOptions.IncludeName
                              | SymbolDisplayParameterOptions.IncludeDefaultValue
                              | SymbolDisplayParameterOptions.IncludeOptionalBrackets,
            propertyStyle: SymbolDisplayPropertyStyle.NameOnly,
            localOptions: SymbolDisplayLocalOptions.None,
            kindOptions: SymbolDisplayKindOptions.None,
            miscellaneousOptions: SymbolDisplayMiscellaneousOptions.UseSpecialTypes
        );

        return methods
            .Select(m => new SignatureDisplay(m.ToDisplayString(fmt), m))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Shows the overloads for the call around the caret in the same popup as completions, with the
    /// bound overload preselected. The popup is closed when no overload is found or the query
    /// fails.
    /// </summary>
    private async Task ShowSignatureHelpAsync()
    {
        if (!IsCSharpMode) return;
        EnsureRoslyn();
        UpdateRoslynText();

        var pos = Math.Clamp(Editor.CaretOffset, 0, Editor.Document.TextLength);

        var result = await Task.Run(async () =>
        {
            try
            {
                var rdoc = GetRoslynDocument();
                if (rdoc is null) return default;

                return await GetOverloadsAtCaretAsync(rdoc, pos, CancellationToken.None);
            }
            catch
            {
                return default;
            }
        });

        if (result is null || !result.Value.Overloads.Any())
        {
            CompletionPopup.IsOpen = false;
            return;
        }

        // The list is capped at 50 overloads.
        var items = result.Value.Overloads.Take(50).ToList();

        var selectedIndex = result.Value.SelectedIndex;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var tv = Editor.TextArea.TextView;
            tv.EnsureVisualLines();

            // Ask the caret for its rect in *document* coordinates
            var caret = Editor.TextArea.Caret.CalculateCaretRectangle();
            
            double X= Math.Max(0, caret.X - tv.ScrollOffset.X);
            double Y= Math.Max(0, caret.Y - tv.ScrollOffset.Y);

            CompletionPopup.HorizontalOffset = X;
            CompletionPopup.VerticalOffset = Y; // lower/raise popup by nudging y here
            CompletionList.ItemsSource = items;
            CompletionList.SelectedIndex = selectedIndex;
            CompletionPopup.IsOpen = true;
        }, DispatcherPriority.Render);
    }
    
    
    /// <summary>
    /// Commits the selected popup item, which is either a completion or a signature. The task is
    /// not awaited, so the key handler returns at once.
    /// </summary>
    private void CommitSelectedCompletion()
    {
        if (CompletionList.SelectedItem is not ICompletionDisplay display) return;
        _ = CommitCompletionAsync(display);          // fire-and-forget; internally awaits
    }

    /// <summary>
    /// Applies the chosen popup item to the editor. The Roslyn text is refreshed first so
    /// completion spans match the current editor offsets. Errors are logged and the popup is
    /// closed.
    /// </summary>
    private async Task CommitCompletionAsync(ICompletionDisplay display)
    {
        UpdateRoslynText();
        var rdoc = GetRoslynDocument();
        if (rdoc == null) return;

        var service = CompletionService.GetService(rdoc);
        var caret   = Editor.CaretOffset;
        if (service == null) return;

        try
        {
            if (display is CompletionDisplay completion)
            {
                // Let Roslyn compute how text/caret should change
                var changeInfo = await service.GetChangeAsync(rdoc, completion.Item, null, default);
                // Roslyn describes the commit as one text change. When it gives no caret position,
                // the caret goes to the end of the inserted text. Example: replacing span (10, 3)
                // with "WriteLine" puts the caret at 19.
                var change = changeInfo.TextChange;

                // Apply to the editor document (UI thread)
                Editor.Document.Replace(change.Span.Start, change.Span.Length, change.NewText);

                var newCaret = changeInfo.NewPosition ?? (change.Span.Start + (change.NewText?.Length ?? 0));
                Editor.CaretOffset = Math.Clamp(newCaret, 0, Editor.Document.TextLength);
            }

            else if (display is SignatureDisplay function)
             {
                // text is a snapshot taken before any ')' is inserted below. The argument range is
                // measured in this snapshot.
                var text = Editor.Document.Text ?? "";
                 var caretPosEnd = Editor.CaretOffset;
                 // Are we at/inside an invocation? (Find "(" to the left...)
                 if (!TryFindArgumentListSpan(text, caretPosEnd, out int openParen, out int closeParen))
                 {
                     // No closing parenthesis yet; add it at the caret.
                     Editor.Document.Replace(caretPosEnd, 0, ")");
                     // When a '(' was found but no matching ')', openParen keeps that position.
                     // Only when no '(' exists does it fall back to the character before the
                     // caret.
                     if (openParen < 0)
                         openParen = caretPosEnd-1;
                     closeParen = caretPosEnd;
                     Editor.CaretOffset = caretPosEnd;
                 }

                 // If user already typed args (between parens is non-empty), don't insert params. Close popup & leave caret.
                 int argsStart = openParen + 1;
                 // Example: for "Foo()" with the caret at 4, openParen is 3 and closeParen is 4.
                 // argsStart is then 4 and the length 0, so the placeholder is inserted between
                 // the parentheses.
                 int argsLength = Math.Max(0, closeParen - argsStart);
                 var between = argsLength > 0 ? text.Substring(argsStart, argsLength) : "";
                 bool hasUserArgs = !string.IsNullOrWhiteSpace(between);

                 if (hasUserArgs)
                 {
                     // Nothing else to do; just drop the popup and keep focus.
                     this.HideCompletions();
                     Editor.Focus();
                     return;
                 }

                 // Build "a: T, b: U" from the parameters
                 var parts = function.Item.Parameters
                     .Select(p => MakeParamPlaceholder(p))
                     .ToList();

                 // Example: parameters x of int and y of string become "x: int, y: string". The
                 // caret is then left at the start of that text.
                 string replacement = string.Join(", ", parts);

                 // Replace the (possibly empty) range inside the parens
                 Editor.Document.Replace(argsStart, argsLength, replacement);

                 // Place the caret right inside the parens
                 Editor.CaretOffset = argsStart;
             }

            this.HideCompletions();
            Editor.Focus();
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            this.HideCompletions();
        }
    }
    
    /// <summary>
    /// Builds one "name: Type" fragment, with the type shown in Roslyn's default display form.
    /// </summary>
    static string MakeParamPlaceholder(IParameterSymbol p)
    {
        // Name: Type
        return $"{p.Name}: {p.Type.ToDisplayString()}";
    }

    /// Finds the current simple "Name(args...)" invocation to the left of the caret.
    /// Returns true and the inclusive paren span if found.
    private static bool TryFindArgumentListSpan(string text, int caret, out int openParenPos, out int closeParenPos)
    {
        // Both outputs start at -1, and each is set as soon as its parenthesis is found. A caller
        // can therefore use openParenPos even when the method returns false.
        openParenPos = -1;
        closeParenPos = -1;

        caret = Math.Clamp(caret, 0, text.Length);

        // Walk left to find the matching '(' for an enclosing call
        int depth = 0;
        // Scans left, skipping parenthesis pairs that are already closed. The first '(' met at
        // depth 0 opens the enclosing list. Example: in "Foo(Bar(1), )" with the caret at 12,
        // Bar's pair is skipped and the '(' at 3 is taken.
        for (int i = caret - 1; i >= 0; i--)
        {
            char c = text[i];
            if (c == ')') { depth++; continue; }
            if (c == '(')
            {
                if (depth == 0) { openParenPos = i; break; }
                depth--;
                continue;
            }
        }
        if (openParenPos < 0) return false;

        // Walk right from '(' to find matching ')'
        depth = 0;
        // Scans right from the '(' itself, so it counts as depth 1. The ')' that brings the depth
        // back to 0 closes the list, at 12 in the same example.
        for (int j = openParenPos; j < text.Length; j++)
        {
            char c = text[j];
            if (c == '(') { depth++; continue; }
            if (c == ')')
            {
                depth--;
                if (depth == 0) { closeParenPos = j; break; }
            }
        }
        // Without a matching ')' the method returns false. openParenPos has already been set by
        // then.
        if (closeParenPos < 0) return false;

        // Quick sanity: caret should be between or right after '('
        return caret >= openParenPos && caret <= closeParenPos + 1;
    }
    
    /// <summary>
    /// Command properties for the editor's own operations and folding. All are assigned in
    /// SetupCommands during construction.
    /// </summary>
    public ICommand RefreshCommand { get; private set; }

    public ICommand UndoCommand { get; private set; }
    public ICommand RedoCommand { get; private set; }
    public ICommand CutCommand { get; private set; }
    public ICommand CopyCommand { get; private set; }
    public ICommand PasteCommand { get; private set; }
    public ICommand ExpandAllCommand { get; private set; }
    public ICommand CollapseAllCommand { get; private set; }
    public ICommand ExpandBlocksCommand { get; private set; }
    public ICommand CollapseBlocksCommand { get; private set; }

    /// <summary>
    /// Token store used by the tokenizer and link handlers. It is null until
    /// CheckTokenInfrastructure runs.
    /// </summary>
    internal LinkTokenStore LinkStore => _linkStore;
    internal TextView TextView => Editor?.TextArea?.TextView ;

    #region Folding 
    /// <summary>
    /// Folding state. The manager is null while the margin is hidden, and the timer refreshes the
    /// folds while the text changes.
    /// </summary>
    private FoldingManager? _foldingManager;
    private DispatcherTimer? _foldingTimer;
    private readonly OutlineWithTripleColonFoldingStrategy _foldingStrategy = new ();
    /// <summary>
    /// Matches a line of optional whitespace, ':::', at least one whitespace character and then a
    /// non-space character. Example: "::: note" matches, while a bare ":::" does not.
    /// </summary>
    private static readonly Regex TripleOpenRegex = new(@"^\s*:::\s+\S+.*$", RegexOptions.Compiled);
    /// <summary>
    /// Time of the last text change. The timer refreshes the folds once this is in the past, then
    /// sets it to MaxValue until the next edit. Its default value makes the first tick refresh.
    /// </summary>
    private DateTime _updateFoldsRequired;

    /// <summary>
    /// Installs folding on the text area and computes the folds at once. It then starts a 500 ms
    /// timer that recomputes them after edits.
    /// </summary>
    private void SetupFoldingSupport()
    {
        _foldingManager = FoldingManager.Install(Editor.TextArea);
        _foldingStrategy.UpdateFoldings(_foldingManager!, Editor.Document);
        TagTripleColonFolds(_foldingManager!, Editor.Document);
        _foldingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _foldingTimer.Tick += (o, args) =>
        {
            if (_foldingManager == null)
                return;
            if (_updateFoldsRequired < DateTime.Now)
            {
                _foldingStrategy.UpdateFoldings(_foldingManager!, Editor.Document);
                TagTripleColonFolds(_foldingManager!, Editor.Document);
                // Setting MaxValue keeps later ticks idle until Document.Changed records a new
                // edit time.
                _updateFoldsRequired = DateTime.MaxValue;
            }
        };
        _foldingTimer.Start();

    }

    /// <summary>
    /// A fold counts as a ':::' fold when the line containing its start offset matches the fence
    /// pattern. A fold starting at offset 0, or outside the text, is rejected.
    /// </summary>
    private static bool IsTripleColonFold(FoldingSection fs, TextDocument doc)
    {
        // defensive
        if (fs.StartOffset <= 0 || fs.StartOffset > doc.TextLength) return false;
        var line = doc.GetLineByOffset(fs.StartOffset);
        if (line == null) return false;

        // the FS header line itself is a ':::' line only if folding started at the fence
        // (for our linear strategy this holds)
        var header = doc.GetText(line.Offset, line.Length);
        return TripleOpenRegex.IsMatch(header);
    }

    /// <summary>Call once per line change pass to tag sections as "triple".</summary>
    public static void TagTripleColonFolds(FoldingManager manager, TextDocument doc)
    {
        // Sections that do not match keep whatever Tag they already had, so other tags survive the
        // pass.
        foreach (var fs in manager.AllFoldings)
        {
            fs.Tag = IsTripleColonFold(fs, doc) ? "triple" : fs.Tag;
        }
    }

    /// <summary>Collapse just the triple-colon blocks (not headings, not breakdown/step).</summary>
    public static void CollapseAllTripleColonFolds(FoldingManager manager)
    {
        // Relies on the "triple" tags set by TagTripleColonFolds, so that must have run after the
        // last fold update.
        foreach (var fs in manager.AllFoldings)
        {
            if (Equals(fs.Tag, "triple"))
                fs.IsFolded = true;
        }
    }

    /// <summary>
    /// Sets the folded state of every fold, or only of ':::' folds when blocksonly is true. Here
    /// the fence test is run directly rather than read from the tags. It does nothing while folding
    /// is not installed.
    /// </summary>
    private void FoldBlocks(bool blocksonly, bool folded)
    {
        if (Editor == null || _foldingManager == null)
            return;
        foreach (var fs in _foldingManager.AllFoldings)
            if (!blocksonly || IsTripleColonFold(fs, Editor.Document))
                fs.IsFolded = folded;
    }

    #endregion Folding
    /// <summary>
    /// Binds the public commands to editor operations and folding. Refresh pulls every model
    /// property into the editor again.
    /// </summary>
    private void SetupCommands()
    {
        UndoCommand = new RelayCommand(() => Editor.Undo());
        RedoCommand = new RelayCommand(() => Editor.Redo());
        CutCommand = new RelayCommand(() => Editor.Cut());
        CopyCommand = new RelayCommand(() => Editor.Copy());
        PasteCommand = new RelayCommand(() => Editor.Paste());
        CollapseAllCommand = new RelayCommand(() => FoldBlocks(false, true));
        ExpandAllCommand = new RelayCommand(() => FoldBlocks(false, false));
        CollapseBlocksCommand = new RelayCommand(() => FoldBlocks(true, true));
        ExpandBlocksCommand = new RelayCommand(() => FoldBlocks(true, false));
        RefreshCommand = new RelayCommand(() => Pull(Document, BindableProperties.All));
    }

    /// <summary>
    /// Runs before InitializeComponent, so the control always starts with a list whose changes are
    /// observed. XAML may replace it afterwards.
    /// </summary>
    private void SetupLinkHandlers()
    {
        LinkHandlers = [];
    }
    
    #region LinkHandlers
    public static readonly StyledProperty<AvaloniaList<ILinkHandler>> LinkHandlersProperty =
        AvaloniaProperty.Register<BindableTextEditor, AvaloniaList<ILinkHandler>>(nameof(LinkHandlers), 
            defaultBindingMode: BindingMode.OneWay);

    public AvaloniaList<ILinkHandler> LinkHandlers
    {
        get => GetValue(LinkHandlersProperty);
        set => SetValue(LinkHandlersProperty, value);
    }
    
    /// <summary>
    /// Moves the collection-change subscription to the new list and attaches each handler already
    /// in it.
    /// </summary>
    private void OnLinkHandlersChanged(AvaloniaPropertyChangedEventArgs e)
    {
        if (e.OldValue is AvaloniaList<ILinkHandler> oldList)
        {
            oldList.CollectionChanged -= LinkHandlers_CollectionChanged;
        }

        if (e.NewValue is AvaloniaList<ILinkHandler> newList)
        {
            newList.CollectionChanged += LinkHandlers_CollectionChanged;

            foreach (var handler in newList)
                handler.Attach(this);
        }
    }
    
    /// <summary>
    /// The token store and tokenizer are created before any handler is attached or checked, since
    /// handlers may use LinkStore.
    /// </summary>
    private void LinkHandlers_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        CheckTokenInfrastructure();
        
        if (e.OldItems != null)
        {
            foreach (ILinkHandler oldItem in e.OldItems)
            {
                oldItem?.Detach();
            }
        }

        if (e.NewItems != null)
        {
            foreach (ILinkHandler newItem in e.NewItems)
            {
                newItem?.Attach(this);
                newItem?.Check();
            }
        }
    }
    #endregion

    /// <summary>
    /// Only logs model changes. The base call must stay, because Avalonia's property-changed
    /// handling depends on it.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        if (change.Property == DocumentProperty)
        {
            var oldDoc = change.OldValue as BindableText;
            var newDoc = change.NewValue as BindableText;
            Console.WriteLine($"BTE {GetHashCode()} Document changed: " +
                              $"old={(oldDoc == null ? "null" : "doc")} -> new={(newDoc == null ? "null" : "doc")} | " +
                              $"Priority={change.Priority}");
        }

        base.OnPropertyChanged(change);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        Console.WriteLine("BTE DataContext -> " + (DataContext == null ? "null" : DataContext.GetType().Name));
        base.OnDataContextChanged(e);
    }

    /// <summary>
    /// Connects each styled property to its instance handler. The handlers receive typed old and
    /// new values wrapped in PropertyChangedArgs.
    /// </summary>
    static BindableTextEditor()
    {
        LinkHandlersProperty.Changed.AddClassHandler<BindableTextEditor>((x, e) => x.OnLinkHandlersChanged(e));
        DocumentProperty.Changed.AddClassHandler<BindableTextEditor, BindableText>((x, e) =>
            x.OnDocumentChanged(new PropertyChangedArgs<BindableText>(e)));
        SpellingActiveProperty.Changed.AddClassHandler<BindableTextEditor, bool>((x, e) =>
            x.OnSpellingActiveChanged(new PropertyChangedArgs<bool>(e)));
        DictionaryPathProperty.Changed.AddClassHandler<BindableTextEditor, string>((x, e) =>
            x.OnDictionaryPathChanged(new PropertyChangedArgs<string>(e)));
        GrammarProperty.Changed.AddClassHandler<BindableTextEditor, string>((x, e) =>
            x.OnGrammarChanged(new PropertyChangedArgs<string?>(e)));
        TopVisibleLineProperty.Changed.AddClassHandler<BindableTextEditor, int>((x, e) =>
            x.OnTopVisibleLineChanged(new PropertyChangedArgs<int>(e)));
        IsReadOnlyProperty.Changed.AddClassHandler<BindableTextEditor, bool>((x, e) =>
            x.OnIsReadOnlyChanged(new PropertyChangedArgs<bool>(e)));
        VerticalScrollOffsetProperty.Changed.AddClassHandler<BindableTextEditor, double>((x, e) =>
            x.OnVerticalScrollOffsetChanged(new PropertyChangedArgs<double>(e)));
        ShowLineNumbersProperty.Changed.AddClassHandler<BindableTextEditor, bool>((x, e) =>
            x.OnShowLineNumbersChanged(new PropertyChangedArgs<bool>(e)));
        ShowFoldingMarginProperty.Changed.AddClassHandler<BindableTextEditor, bool>((x, e) =>
            x.OnShowFoldingMarginChanged(new PropertyChangedArgs<bool>(e)));
        WordWrapProperty.Changed.AddClassHandler<BindableTextEditor, bool>((x, e) =>
            x.OnWordWrapChanged(new PropertyChangedArgs<bool>(e)));
        HorizontalScrollBarVisibilityProperty.Changed.AddClassHandler<BindableTextEditor, ScrollBarVisibility>((x, e) =>
            x.OnHorizontalScrollBarVisibilityChanged(new PropertyChangedArgs<ScrollBarVisibility>(e)));
    }

    /// <summary>
    /// The order of construction matters. The debounce worker must exist before any edit can signal
    /// it, and the handler list is set before XAML loads. Editor has to be assigned before
    /// SetupLineBreaks and the option copies, and property values set during InitializeComponent
    /// are copied across because their handlers skipped a null Editor.
    /// </summary>
    public BindableTextEditor()
    {
        _changeMonitor = new DebouncedBackgroundWorker(CheckChanged);
        SetupLinkHandlers();
        InitializeComponent();
        Editor = this.PART_Editor;
        SetupLineBreaks();
        Editor.ShowLineNumbers = ShowLineNumbers;
        Editor.Options.ShowSpaces = false;
        Editor.Options.ShowTabs = true;
        Editor.Options.AllowScrollBelowDocument = true;
        Editor.IsReadOnly = IsReadOnly;
        Editor.WordWrap = WordWrap;
        Editor.HorizontalScrollBarVisibility = HorizontalScrollBarVisibility;
        // Each scroll pushes the vertical offset at once. The anchor update is posted at Loaded
        // priority so it reads the visual lines after they reflect the new offset.
        Editor.TextArea.TextView.ScrollOffsetChanged += (_, __) =>
        {
            PushVerticalScrollOffsetFromEditor();
            Dispatcher.UIThread.Post(UpdateScrollAnchorFromTopVisibleLine, DispatcherPriority.Loaded);
        };
        
        // On each edit, only the caret and selection are pushed straight away. The text reaches
        // the model through the debounced CheckChanged, and the fold timer is told an edit
        // happened.
        Editor.Document.Changed += (_, _) =>
        {
            // Focus stability: push selection/caret, don’t rebuild text
            Push(Document, BindableProperties.Selection | BindableProperties.Caret);
            UpdateScrollAnchorFromTopVisibleLine();
            _updateFoldsRequired = DateTime.Now;

            // Force a repaint after the text changes.
            Dispatcher.UIThread.Post(async () =>
                {
                    if (_colorizer != null && _colorizer.Active)
                    {
                        await _colorizer.ForceRecomputeAsync();
                    }

                    Editor.TextArea.TextView.InvalidateVisual();   // repaints visible content
                },
                DispatcherPriority.Render);
            _changeMonitor.Signal();
        };
        // Selection and caret moves are pushed as they happen. Push ignores them while a
        // model-driven update is running.
        Editor.TextArea.SelectionChanged += (_, _) => Push(Document, BindableProperties.Selection);
        Editor.TextArea.Caret.PositionChanged += (_, _) =>Push(Document, BindableProperties.Caret);
        Editor.TextArea.PointerReleased += OnPointerReleased;
        // Tunnel routing lets the popup's navigation keys be handled before the text area acts on
        // them.
        Editor.TextArea.AddHandler(KeyDownEvent, TextAreaKeyDown, RoutingStrategies.Tunnel);
        // handledEventsToo keeps typed characters reaching the type-ahead filter even if another
        // handler has already marked them handled.
        Editor.TextArea.AddHandler(TextInputEvent, TextAreaTextInput, RoutingStrategies.Tunnel, handledEventsToo: true);
        SetupGrammarSupport();
        if(ShowFoldingMargin)
            SetupFoldingSupport();
        SetupCommands();
    }

    private void UpdateScrollAnchorFromTopVisibleLine()
    {
        if (Editor?.Document == null)
        {
            ScrollAnchorId = null;
            return;
        }

        if (Editor.Document.LineCount <= 1)
        {
            ScrollAnchorId = MarkdownPreviewAnchors.GetAnchorIdForLine(Editor.Document.Text, 1);
            return;
        }

        var textView = Editor.TextArea.TextView;
        textView.EnsureVisualLines();

        var viewportTop = textView.ScrollOffset.Y;

        var editorLineNumber = textView.VisualLines
                                   .FirstOrDefault(line => line.VisualTop + line.Height > viewportTop + 0.5)
                                   ?.FirstDocumentLine
                                   .LineNumber ?? 1;
        var markdownLineNumber = GetMarkdownLineNumberForEditorLine(editorLineNumber);

        if (!_suppressTopVisibleLinePush)
        {
            try
            {
                _updatingTopVisibleLineFromEditor = true;
                TopVisibleLine = markdownLineNumber;
            }
            finally
            {
                _updatingTopVisibleLineFromEditor = false;
            }
        }

        // Anchors are computed on markdown rather than token text, so link tokens do not shift the
        // line contents the anchor search sees.
        var markdown = GetCurrentMarkdownText();
        ScrollAnchorId = MarkdownPreviewAnchors.GetAnchorIdAtOrAfterLine(markdown, markdownLineNumber);

        Console.WriteLine(
            $"BindableTextEditor top-most markdown anchor: {ScrollAnchorId ?? "<none>"} for top visible markdown line {markdownLineNumber}");
    }

    /// <summary>
    /// Starts a programmatic scroll. Any pending release timer is stopped, so an earlier scroll
    /// cannot end this one's suppression early.
    /// </summary>
    private void BeginProgrammaticScroll()
    {
        _suppressTopVisibleLinePush = true;
        _programmaticScrollTimer?.Stop();
    }

    /// <summary>
    /// Restarts a 250 ms one-shot timer that ends the suppression. The handler is removed before
    /// being added so it is attached only once, however many scrolls happen.
    /// </summary>
    private void EndProgrammaticScrollSoon()
    {
        if (_programmaticScrollTimer == null)
        {
            _programmaticScrollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
        }

        _programmaticScrollTimer.Tick -= EndProgrammaticScroll;
        _programmaticScrollTimer.Tick += EndProgrammaticScroll;
        _programmaticScrollTimer.Stop();
        _programmaticScrollTimer.Start();
    }

    private void EndProgrammaticScroll(object? sender, EventArgs e)
    {
        _programmaticScrollTimer?.Stop();
        _suppressTopVisibleLinePush = false;
    }
    private int GetEditorLineNumberForMarkdownLine(int markdownLineNumber)
    {
        if (Editor?.Document == null) return 1;

        // Markdown and editor lines map 1:1.
        return Math.Clamp(markdownLineNumber, 1, Editor.Document.LineCount);
    }

    private int GetMarkdownLineNumberForEditorLine(int editorLineNumber)
    {
        if (Editor?.Document == null) return 1;

        // Mirror of the 1:1 line mapping.
        return Math.Clamp(editorLineNumber, 1, Editor.Document.LineCount);
    }

    /// <summary>
    /// Markdown for the editor's current token text, used for anchor lookups. It falls back to the
    /// model text when detokenizing yields null or the editor has no document.
    /// </summary>
    private string GetCurrentMarkdownText()
    {
        if (Editor?.Document == null)
            return Document?.Text ?? string.Empty;

        CheckTokenInfrastructure();

        var markdown = _tokenizer?.DeTokeniseDocument(Editor.Document.Text, link => link.ToMarkdown());
        return markdown ?? Document?.Text ?? string.Empty;
    }

    private static int GetLineStartOffset(string text, int lineNumber)
    {
        if (text == null) text = string.Empty;
        lineNumber = Math.Max(1, lineNumber);
        if (lineNumber == 1) return 0;

        var currentLine = 1;

        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\n')
            {
                currentLine++;
                if (currentLine == lineNumber)
                    return i + 1;
            }
        }

        return text.Length;
    }

    private static int GetLineNumberFromOffset(string text, int offset)
    {
        if (text == null) text = string.Empty;
        offset = Math.Clamp(offset, 0, text.Length);

        var lineNumber = 1;

        for (var i = 0; i < offset; i++)
        {
            if (text[i] == '\n')
                lineNumber++;
        }

        return lineNumber;
    }

    /// <summary>
    /// Wraps the current TextFormatter with a whitespace-only line-break formatter
    /// and installs it on the TextView so it's used everywhere (text, wrapping, hit-testing).
    /// </summary>
    private void SetupLineBreaks()
    {
        // Grab the current TextFormatter
        var textFormatter = typeof(Avalonia.Media.TextFormatting.TextFormatter)
            .GetProperty("Current", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            ?.GetValue(null) as Avalonia.Media.TextFormatting.TextFormatter;

        // If the static Current property or the private field is not found by reflection, the null
        // checks leave the view's own formatter in place.
        if (textFormatter != null)
        {
            // Replace the TextView’s private _formatter with the wrapped one
            typeof(AvaloniaEdit.Rendering.TextView)
                .GetField("_formatter", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.SetValue(Editor.TextArea.TextView, new SpaceOnlyTextFormatter(textFormatter));
        }
    }

    /// <summary>
    /// Stops the debounce worker and the folding refresh timer.
    /// </summary>
    public void Dispose()
    {
        _changeMonitor.Dispose();
        _foldingTimer?.Stop();
    }

    /// <summary>
    /// Right-click opens a menu built fresh each time, with spelling suggestions first and then
    /// Cut, Copy and Paste. It is async void because the clipboard check is awaited before the menu
    /// opens.
    /// </summary>
    private async void OnPointerReleased(object? s, PointerReleasedEventArgs e)
    {
        if (e.InitialPressMouseButton == MouseButton.Right && Document != null)
        {
            var menu = new ContextMenu();
            PopulateSpellCheck(e, menu);

            // The separator is added only when spelling added items, so the menu never begins with
            // one.
            if (menu.Items.Any())
                menu.Items.Add(new Separator());

            // Cut / Copy / Paste (no Command Palette here)
            menu.Items.Add(new MenuItem
            {
                Header = "Cut",
                Command = CutCommand,
                IsEnabled = !string.IsNullOrEmpty(Document.SelectedText)
            });

            menu.Items.Add(new MenuItem
            {
                Header = "Copy",
                Command = CopyCommand,
                IsEnabled = !string.IsNullOrEmpty(Document.SelectedText)
            });

            menu.Items.Add(new Separator());

            menu.Items.Add(new MenuItem
            {
                Header = "Paste",
                Command = PasteCommand,
                IsEnabled = await Weave.Services.ClipboardHelper.ClipboardHasTextAsync(this, DataFormat.Text) // quick check
            });

            
            menu.Open(Editor);
        }
    }

    #region Tokenization
    
    /// <summary>
    /// Return true if a character is in the Unicode region for the tokens, 0xE000-0xF8FF
    /// see https://unicode.org/charts/PDF/UE000.pdf
    /// see https://unicode.org/charts/PDF/UF800.pdf
    /// </summary>
    /// <param name="c"></param>
    /// <returns></returns>
    private static bool IsTokenChar(char c) => c >= LinkTokenStore.MinTokenChar && c <= LinkTokenStore.MaxTokenChar;
    
    /// <summary>
    /// Creates the link store and tokenizer once, both bound to the editor's document, and attaches
    /// the tokenizer to this control. Later calls do nothing.
    /// </summary>
    private void CheckTokenInfrastructure()
    {
        // Link tokenization
        if (_linkStore == null)
        {
            _linkStore = new LinkTokenStore(Editor.Document);
        }

        if (_tokenizer == null)
        {
            _tokenizer = new LiveTokenizer(Editor.Document, _linkStore);
            _tokenizer.Attach(this);
        }
    }

    /// <summary>
    /// Marks the span in which the tokenizer edits the editor, so Push ignores those edits. The
    /// flag is a plain bool rather than a count, so disposing an inner scope also clears it for an
    /// outer one.
    /// </summary>
    internal IDisposable BeginTokenizerUpdate()
    {
        _updatingFromDoc = true;
        return Disposable.Create(() => { _updatingFromDoc = false; });
    }

    /// <summary>
    /// Reuses the cached tokenization while the model's Version is unchanged. Otherwise it
    /// tokenizes again and replaces the cache.
    /// </summary>
    private TokenizeResult GetTokenizeResult(BindableText doc)
    {
        var c = _tokenizeCache;
        if (c != null && c.Key == doc.Version) return c;
        var newC = Tokenize(doc);
        _tokenizeCache = newC;
        return newC;
    }
    private DetokenizeResult GetDetokenizeResult(string text)
    {
        var c = _detokenizeCache;
        // Key is an object compared to a string, so this is a reference comparison: only the exact
        // string instance used before gives a hit.
        if (c != null && _detokenizeCache.Key == text) 
            return c;
        var newC = Detokenize(text);
        _detokenizeCache = newC;
        return newC;
    }    

    /// <summary>
    /// Tokenizes the model's full text and builds the offset map between the markdown and the token
    /// text. _updatingFromDoc is set for the duration so any Push raised meanwhile returns early.
    /// </summary>
    private TokenizeResult Tokenize(BindableText doc)
    {
        CheckTokenInfrastructure();
        var srcText = doc.Text ?? string.Empty;

        try
        {
            _updatingFromDoc = true;
            _detokenizeCache = null;      // reverse map belongs to the old token text
            var tokText = _tokenizer.TokeniseDocument(srcText);
            // The map is read from the link store after tokenizing, so it reflects the links that
            // pass registered.
            var tMap = BuildStoreBackedMap(srcText.Length, tokText.Length);
            return new TokenizeResult { Key = doc.Version, Text = tokText, Map = tMap };
        }
        finally
        {
            _updatingFromDoc = false;
        }
    }

    /// <summary>
    /// Builds both tables by asking the link store for each offset, one lookup per position.
    /// Example: markdown length 3 and token length 2 give arrays of 4 and 3 entries.
    /// </summary>
    private TokenMap BuildStoreBackedMap(int markdownLength, int tokenisedLength)
    {
        var tok = new int[markdownLength + 1];
        var det = new int[tokenisedLength + 1];
        for (int i = 0; i <= markdownLength; i++)
            tok[i] = _linkStore.MarkdownOffsetToTokenOffset(i);
        for (int i = 0; i <= tokenisedLength; i++)
            det[i] = _linkStore.TokenOffsetToMarkdownOffset(i);
        return new TokenMap { TokenizedOffset = tok, DetokenizedOffset = det };
    }
    
    /// <summary>
    /// Tokenizes a snippet, such as selected text from the model, with the same tokenizer, so its
    /// links become tokens. Null counts as empty.
    /// </summary>
    private string Tokenize(string snippet)
    {
        CheckTokenInfrastructure();
        if (snippet == null) snippet = string.Empty;
        return _tokenizer.TokeniseDocument(snippet);
    }
    
    /// <summary>
    /// Both directions share one array, because offsets are unchanged. Example: length 2 gives [0,
    /// 1, 2].
    /// </summary>
    private static TokenMap BuildIdentityMap(int length)
    {
        var map = new int[length + 1];
        for (int i = 0; i < map.Length; i++) map[i] = i;

        return new TokenMap()
        {
            TokenizedOffset = map,
            DetokenizedOffset = map
        };
    }
    
    /// <summary>
    /// Converts token text to markdown, with a profiler timing the call. When the caller passed the
    /// editor's own Text instance, the live document text is used instead. The map pairs the
    /// markdown length with the token text length.
    /// </summary>
    private DetokenizeResult Detokenize(string text)
    {
        using var profiler = new Profiler("BindableTextEditor.Detokenize()");
        CheckTokenInfrastructure();
        if (text == null) text = string.Empty;

        // If this is the editor snapshot, use the live editor text (authoritative) directly
        string src = ReferenceEquals(text, Editor.Text) ? Editor.Document.Text : text;
        var markdownText = _tokenizer.DeTokeniseDocument(src, l => l.ToMarkdown());

        var map = BuildStoreBackedMap(markdownText.Length, src.Length);

        return new DetokenizeResult { Key = text, Text = markdownText, Map = map };
    }

    /// <summary>
    /// Converts a markdown offset to an editor offset, clamping it to the table first. Example:
    /// with markdown length 3 the table has 4 entries, so offset 10 reads index 3.
    /// </summary>
    private int TokenizePosition(TokenMap map, int detokOffset)
    {
        detokOffset = Math.Clamp(detokOffset, 0, map.TokenizedOffset.Length - 1);
        return map.TokenizedOffset[detokOffset];
    }

    /// <summary>
    /// Reverse of TokenizePosition, with the same clamping on the token side.
    /// </summary>
    private int DetokenizePosition(TokenMap map, int tokOffset)
    {
        tokOffset = Math.Clamp(tokOffset, 0, map.DetokenizedOffset.Length - 1);
        return map.DetokenizedOffset[tokOffset];
    }

    #endregion
    private void CompletionPopup_OnOpened(object? sender, EventArgs e)
    {
    }

    private void CompletionPopup_OnClosed(object? sender, EventArgs e)
    {
        
    }

    /// <summary>
    /// Characters typed while the popup is open, used to select the first matching item. It is
    /// cleared when the popup is opened, committed or dismissed.
    /// </summary>
    private string typeAhead = "";
    /// <summary>
    /// With the popup open, Up and Down move the selection, Enter and Tab commit, Escape closes,
    /// and Backspace shortens the type-ahead. With the popup closed, Ctrl+Space opens it. Outside
    /// C# mode no key is handled.
    /// </summary>
    private void TextAreaKeyDown(object? sender, KeyEventArgs e)
    {
        Console.WriteLine($"Initial: [{e.Key}] ({e.KeyModifiers})");
        
        if (!IsCSharpMode) return;

        // If popup is open, handle navigation and typed acceptance here
        if (CompletionPopup.IsOpen)
        {
            switch (e.Key)
            {
                // LineFeed and Clear are left unhandled and pass through to the editor.
                case Key.LineFeed:
                case Key.Clear:
                    break;
                case Key.Up:
                    // Clamping stops the selection at the first and last items instead of
                    // wrapping.
                    CompletionList.SelectedIndex = Math.Clamp(CompletionList.SelectedIndex - 1, 0, CompletionList.ItemCount - 1);
                    e.Handled = true;
                    return;

                case Key.Down:
                    CompletionList.SelectedIndex = Math.Clamp(CompletionList.SelectedIndex + 1, 0, CompletionList.ItemCount - 1);
                    e.Handled = true;
                    return;

                case Key.Enter:
                case Key.Tab:
                    CommitSelectedCompletion();
                    HideCompletions();
                    typeAhead = "";
                    e.Handled = true;
                    return;

                case Key.Escape:
                    HideCompletions();
                    typeAhead = "";
                    e.Handled = true;
                    return;
                // Backspace is marked handled, so while the popup is open it edits only the
                // type-ahead filter and deletes nothing from the document.
                case Key.Back:
                    Console.WriteLine($"TypeAhead--: [{typeAhead}]");
                    if (typeAhead.Length > 0)
                        typeAhead = typeAhead[..^1];
                    
                    SelectByTypeAhead();
                    e.Handled = true;
                    break;
            }
        }
        // Manual trigger
        else if (e.Key == Key.Space && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            e.Handled = true;
            typeAhead = "";
            _ = ShowIntellisenseAsync();
        }
    }

    /// <summary>
    /// While the popup is open in C# mode, typed printable text goes to the type-ahead filter. The
    /// event is marked handled, so those characters are not inserted into the document.
    /// </summary>
    private void TextAreaTextInput(object? sender, TextInputEventArgs e)
    {
        if (!IsCSharpMode) return;
        if (!CompletionPopup.IsOpen) return;
        if (string.IsNullOrEmpty(e.Text)) return;
        // Input containing any control character is left to the editor.
        if (e.Text.Any(char.IsControl)) return;
        typeAhead += e.Text;
        Console.WriteLine($"TypeAhead++: [{typeAhead}]");
        SelectByTypeAhead();

        e.Handled = true;
    }

    /// <summary>
    /// Selects the first completion whose display text starts with the type-ahead, using
    /// current-culture case-insensitive matching. An empty type-ahead matches the first completion.
    /// Signature items are never matched, and with no match the selection is left as it is.
    /// </summary>
    private void SelectByTypeAhead()
    {
        var item = CompletionList.Items.OfType<CompletionDisplay>().FirstOrDefault(x=>x.Display.StartsWith(typeAhead, StringComparison.CurrentCultureIgnoreCase));
        if(item!=null)
            CompletionList.SelectedIndex = CompletionList.Items.IndexOf(item);
    }

    /// <summary>
    /// Focus is returned to the editor at Input priority, after the list has handled the press, so
    /// typing keeps going to the text area.
    /// </summary>
    private void CompletionList_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        Dispatcher.UIThread.Post(() => { Editor.Focus(); }, DispatcherPriority.Input);
    }
}
