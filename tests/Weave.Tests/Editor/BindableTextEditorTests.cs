/*
 * Drives BindableTextEditor in a headless Avalonia window and checks how it keeps a BindableText
 * model and its inner TextEditor in step. Markdown links appear in the editor as chips taking one
 * character. Editor text and model text therefore differ in length, while edits, caret and link
 * clicks are mapped between them. Further tests cover C# mode, where no chips are made and
 * completion runs, and the spelling context menu with its user dictionary. A final test checks
 * that spell checking a long text leaves the UI thread free.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;
using CommunityToolkit.Mvvm.Input;
using Weave.Controls;
using Weave.Models;
using static Weave.Tests.Shell.ProgramTests;

namespace Weave.Tests.Editor;

public class BindableTextEditorTests
{
    /// <summary>
    /// Shows the editor, finds its inner TextEditor by template name and focuses its text area so
    /// that simulated keys reach it.
    /// </summary>
    private static (Window, TextEditor) Show(BindableTextEditor editor)
    {
        var window = new Window { Content = editor, Width = 600, Height = 400 };
        window.Show();
        var textEditor = editor.FindControl<TextEditor>("PART_Editor")!;
        textEditor.TextArea.Focus();
        return (window, textEditor);
    }


    [AvaloniaFact]
    public void Typing_reaches_the_model_and_a_model_side_Set_reaches_the_editor()
    {
        var doc = new BindableText { Text = "See [intro](#intro)." };
        var (window, textEditor) = Show(new BindableTextEditor { Document = doc });
        // The 20-character model text shows as 6 characters: "See ", one for the link chip, and
        // ".".
        Assert.Equal(6, textEditor.Text.Length);

        textEditor.CaretOffset = textEditor.Text.Length;
        window.KeyTextInput(" Done");

        WaitFor(() => doc.Text == "See [intro](#intro). Done");
        // The caret is reported in model offsets, at the end of the full markdown.
        Assert.Equal(doc.Text.Length, doc.Caret);

        // A model-side Set replaces "See" and the editor follows, so "Read ", the chip and ".
        // Done" make 12 characters.
        doc.Set(selection: new BindableSelection(0, 3), text: "Read");
        Assert.Equal("Read [intro](#intro). Done", doc.Text);
        Assert.StartsWith("Read ", textEditor.Text);
        Assert.Equal(12, textEditor.Text.Length);
    }

    [AvaloniaFact]
    public void Clicking_a_chip_runs_its_handler_and_writes_the_edited_link_back()
    {
        var doc = new BindableText { Text = "See [intro](#intro)." };
        var editor = new BindableTextEditor { Document = doc };
        // The handler's command renames the label and sets Result to true, and the edited link is
        // then written back into the model.
        editor.LinkHandlers.Add(new AnchorTokenLinkHandler
        {
            Background = Brushes.LightGreen,
            Click = new AsyncRelayCommand<LinkClickArguments<AnchorLink>>(async args =>
            {
                await Task.Yield();
                args!.Link.Label = "Start";
                args.Result = true;
            })
        });
        var (window, textEditor) = Show(editor);
        textEditor.CaretOffset = textEditor.Text.Length;
        // Running queued jobs and forcing a render tick lays the chip out so it can be found and
        // hit-tested.
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();

        var chip = editor.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text == "intro");
        var centre = chip.TranslatePoint(new Point(chip.Bounds.Width / 2, chip.Bounds.Height / 2), window)!.Value;
        window.MouseDown(centre, MouseButton.Left);
        window.MouseUp(centre, MouseButton.Left);

        WaitFor(() => doc.Text == "See [Start](#intro).");
        // After the rewrite, the caret is back at the end of the editor text.
        Assert.Equal(textEditor.Text.Length, textEditor.CaretOffset);
    }

    [AvaloniaFact]
    public void Links_typed_in_two_distant_places_at_once_both_become_chips()
    {
        // Thirty filler lines put the two inserts far apart in the document.
        var doc = new BindableText { Text = "Top\n" + string.Concat(Enumerable.Repeat("A line of plain words.\n", 30)) + "End" };
        var (window, textEditor) = Show(new BindableTextEditor { Document = doc });
        textEditor.Document.Insert(textEditor.Text.Length, " [b](#b)");
        textEditor.Document.Insert(0, "[a](#a) ");
        // The wait ends once the model holds both raw links and the editor shows no bracket,
        // meaning both links became chips.
        WaitFor(() => doc.Text.StartsWith("[a](#a) Top") && doc.Text.EndsWith("End [b](#b)") && !textEditor.Text.Contains('['));
        window.Close();
    }

    [AvaloniaFact]
    public void Csharp_code_is_not_turned_into_chips()
    {
        var doc = new BindableText { Text = "var last = items[^1];" };
        // The .cs grammar turns off chips, so the indexer brackets stay as typed and both texts
        // match.
        var (window, textEditor) = Show(new BindableTextEditor { Grammar = ".cs", Document = doc });

        window.KeyTextInput(" ");

        WaitFor(() => doc.Text == " var last = items[^1];");
        Assert.Equal(doc.Text, textEditor.Text);
    }

    [AvaloniaFact]
    public void An_overload_committed_after_typed_arguments_leaves_them_and_closes_the_call()
    {
        var editor = new BindableTextEditor { Grammar = ".cs", Document = new BindableText { Text = "class C { void M() { System.Math.Max(1, \n} }" } };
        var (window, textEditor) = Show(editor);
        // The caret sits after "Max(1, ", just before the newline.
        textEditor.CaretOffset = textEditor.Text.IndexOf('\n');

        window.KeyPress(Key.Space, RawInputModifiers.Control, PhysicalKey.Space, null);
        WaitFor(() => editor.FindControl<Popup>("CompletionPopup")!.IsOpen);
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);

        // Committing the overload keeps the typed "1, " and adds the closing parenthesis.
        Assert.Equal("class C { void M() { System.Math.Max(1, )\n} }", textEditor.Text);
    }

    private static MenuItem[] RightClick(Window window, TextEditor textEditor, string word)
    {
        var textView = textEditor.TextArea.TextView;
        textView.EnsureVisualLines();
        // Adding one to the word's start offset puts the click inside the word.
        var location = textEditor.Document.GetLocation(textEditor.Text.IndexOf(word, StringComparison.Ordinal) + 1);
        // The visual position is in document coordinates, so the scroll offset is taken off before
        // mapping it to the window.
        var point = textView.TranslatePoint(
            textView.GetVisualPosition(new TextViewPosition(location), VisualYPosition.LineMiddle) - textView.ScrollOffset, window)!.Value;
        var menu = Opened<ContextMenu>(() =>
        {
            window.MouseDown(point, MouseButton.Right);
            window.MouseUp(point, MouseButton.Right);
        }, _ => true);
        // The menu is closed before its items are returned, so each call leaves no menu open.
        menu.Close();
        return menu.Items.OfType<MenuItem>().ToArray();
    }

    [AvaloniaFact]
    public void Right_click_suggests_spellings_adds_to_the_user_dictionary_and_always_offers_the_clipboard()
    {
        using var folder = new TempFolder();
        // A minimal affix file and a three-word dictionary, in which "Paris" is capitalised.
        File.WriteAllText(folder.File("index.aff"), "SET UTF-8\nTRY esianrtolcdugmphbyfvkwz\n");
        File.WriteAllText(folder.File("index.dic"), "3\nhello\nworld\nParis\n");
        var doc = new BindableText { Text = "hello wrold Weavr" };
        var editor = new BindableTextEditor { Document = doc, SpellingActive = true, DictionaryPath = folder.Path };
        var (window, textEditor) = Show(editor);
        _ = new BindableTextEditor { DictionaryPath = folder.Path };

        var items = RightClick(window, textEditor, "wrold");
        // The suggestion comes first, then Add to dictionary, then the clipboard items.
        Assert.Equal(["world", "Add to dictionary", "Cut", "Copy", "Paste"], items.Select(i => (string)i.Header!));
        items[0].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        WaitFor(() => doc.Text == "hello world Weavr");

        RightClick(window, textEditor, "Weavr").Single(i => "Add to dictionary".Equals(i.Header)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Adding writes the word as typed to user.dic in the dictionary folder, and a new engine
        // then accepts its lower-case form.
        Assert.Equal(["Weavr"], File.ReadAllLines(folder.File("user.dic")));
        Assert.True(new SpellEngine(folder.Path).IsCorrect("weavr"));
        var engine = new SpellEngine(folder.Path);
        // Dictionary words keep their case: Paris is accepted and paris is not.
        Assert.Equal((true, false), (engine.IsCorrect("Paris"), engine.IsCorrect("paris")));
        // Weavr is now a known word, so it gets only the clipboard items.
        Assert.Equal(["Cut", "Copy", "Paste"], RightClick(window, textEditor, "Weavr").Select(i => (string)i.Header!));

        doc.Set(text: " helo");
        editor.SpellingActive = false;
        // With spelling off, the misspelt "helo" gets no suggestions.
        Assert.Equal(["Cut", "Copy", "Paste"], RightClick(window, textEditor, "helo").Select(i => (string)i.Header!));
        editor.SpellingActive = true;
        using var empty = new TempFolder();
        editor.DictionaryPath = empty.Path;
        // Switching to a folder with no dictionary files also leaves only the clipboard items.
        Assert.Equal(["Cut", "Copy", "Paste"], RightClick(window, textEditor, "helo").Select(i => (string)i.Header!));
    }

    [AvaloniaFact]
    public void A_long_document_is_spell_checked_while_the_UI_thread_stays_free()
    {
        using var folder = new TempFolder();
        File.WriteAllText(folder.File("index.aff"), "SET UTF-8\n");
        File.WriteAllText(folder.File("index.dic"), "2\nhello\nworld\n");
        // Builds 200,000 distinct hex words such as "w0" and "w1f", none of them in the
        // dictionary.
        var text = string.Join(" ", Enumerable.Range(0, 200000).Select(i => "w" + i.ToString("x")));
        var scanned = false;
        using var colorizer = new SpellColorizer(new TextDocument(text), new SpellEngine(folder.Path), () => scanned = true);

        // Pumps UI jobs until the scan reports done or 30 seconds pass, recording the longest
        // single pump.
        var (watch, longestJob) = (System.Diagnostics.Stopwatch.StartNew(), TimeSpan.Zero);
        while (!scanned && watch.Elapsed < TimeSpan.FromSeconds(30))
        {
            var job = System.Diagnostics.Stopwatch.StartNew();
            Dispatcher.UIThread.RunJobs();
            longestJob = job.Elapsed > longestJob ? job.Elapsed : longestJob;
            Thread.Sleep(5);
        }
        Assert.True(scanned);
        // No single pump may take a quarter of the elapsed time, which shows the scan does not
        // hold the UI thread in one stretch.
        Assert.True(longestJob < watch.Elapsed / 4, $"the UI thread was held {longestJob} of {watch.Elapsed}");
    }
}
