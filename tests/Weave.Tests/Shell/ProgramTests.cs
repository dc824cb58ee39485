/*
 * Tests the documents, formulae, compile, outline, dates, session and main window against one
 * static view-model session, with headless helpers shared with InsertTests. WaitFor and Run pump
 * the UI dispatcher, because continuations posted to the UI thread only run while its jobs are
 * run. Opened catches a control as it loads, Registered gives a view model a shown window for its
 * dialogs, and SaveTwiceFormula writes a formula file. The settings and session are stored on disk
 * between tests, which is why several tests put back a toggle, a folder or the open documents
 * before they end.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Newtonsoft.Json;
using TheArtOfDev.HtmlRenderer.Avalonia;
using Weave.Controls;
using Weave.Models;
using Weave.Services;
using Weave.Utils;
using Weave.ViewModels;
using Weave.Views;

namespace Weave.Tests.Shell;

/// <summary>The documents, formulae and the main window over the one static session of the view models.</summary>
public class ProgramTests
{
    /// <summary>
    /// Polls for at most ten seconds, running pending UI jobs and sleeping 20 ms between checks;
    /// the final assert evaluates the condition once more, so a timeout fails the test.
    /// </summary>
    internal static void WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Assert.True(condition());
    }

    /// <summary>Runs start and returns the first control of type T loaded meanwhile that matches.</summary>
    internal static T Opened<T>(Action start, Func<T, bool> match) where T : Control
    {
        T? shown = null;
        // The class handler sees every control of type T that loads; ??= keeps the first match,
        // and disposing the subscription ends it after the wait.
        using (Control.LoadedEvent.AddClassHandler<T>((c, _) => shown ??= match(c) ? c : null))
        {
            // Started only after the handler is attached, so a control loaded during start itself
            // is not missed.
            start();
            WaitFor(() => shown != null);
        }
        return shown!;
    }

    /// <summary>
    /// Waits while pumping the dispatcher first; awaiting only after completion returns the result
    /// or rethrows the task's exception.
    /// </summary>
    internal static async Task<T> Run<T>(Task<T> task)
    {
        WaitFor(() => task.IsCompleted);
        return await task;
    }

    internal static async Task Run(Task task)
    {
        WaitFor(() => task.IsCompleted);
        await task;
    }

    internal static ViewModelBase Registered() => Registered(new ViewModelBase());

    /// <summary>Registers the view model with a shown window, as its view does (DialogManager.Register).</summary>
    internal static T Registered<T>(T vm) where T : ViewModelBase
    {
        var window = new Window();
        // The mapping is made before the window is shown, and each call leaves a new window open.
        DialogManager.RegisterMapping(vm, window);
        window.Show();
        return vm;
    }

    internal static async Task<IStorageFile> FileIn(ViewModelBase vm, string path)
    {
        // Appending an empty string creates the file if missing and leaves existing content as it
        // is.
        await System.IO.File.AppendAllTextAsync(path, "");
        return (await DialogHelper.GetFileAsync(vm, path))!;
    }

    /// <summary>Saves Twice.json, a formula of a constant Factor and a variable Count that returns their product.</summary>
    internal static void SaveTwiceFormula(ViewModelBase vm)
    {
        // The JSON holds the C# source of a Module class under Code and one "kind|property|type"
        // entry per parameter; Execute returns Factor × Count formatted with the invariant
        // culture.
        File.WriteAllText(Path.Combine(vm.Settings.Formulae!.Path, "Twice.json"), JsonConvert.SerializeObject(new Dictionary<string, string>
        {
            ["Code"] = """
                using Weave.Models;
                public class Module {
                    public MarkdownDocument Document { get; set; }
                    public object? Context { get; set; }
                    public double Factor { get; set; }
                    public double Count { get; set; }
                    public async System.Threading.Tasks.Task<string> Execute() => (Factor * Count).ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                """,
            ["Parameter1"] = "ScriptConstant|Factor|Double",
            ["Parameter2"] = "ScriptVariable|Count|Double"
        }));
        // Resets and checks the formulae so the file just written is picked up by the view model.
        vm.ResetFormulae();
        vm.CheckFormulae();
    }

    [AvaloniaFact]
    public async Task A_markdown_document_saved_and_loaded_keeps_its_text_and_clears_IsChanged()
    {
        var vm = Registered();
        var path = Path.Combine(vm.Settings.Documents!.Path, "keep.md");
        // The first content is longer than what is saved later, so any leftover bytes from a save
        // that does not truncate would fail the exact comparison after loading.
        await System.IO.File.WriteAllTextAsync(path, "# A longer first version\n");
        var doc = new MarkdownDocument { ViewModel = vm, File = await FileIn(vm, path) };
        await Run(doc.LoadAsync());
        doc.SetMarkdown("# Title\nBody");
        Assert.True(doc.IsChanged);
        await Run(doc.SaveAsync());
        Assert.False(doc.IsChanged);

        // A second document on the same file reads the text back from disk.
        var loaded = new MarkdownDocument { ViewModel = vm, File = doc.File };
        await Run(loaded.LoadAsync());
        Assert.Equal("# Title\nBody", loaded.GetMarkdown());
        Assert.False(loaded.IsChanged);
        // FileName is the file's name without the .md extension.
        Assert.Equal("keep", loaded.FileName);
    }

    [AvaloniaFact]
    public void The_list_and_footnote_commands_rewrite_the_selected_lines()
    {
        var doc = new MarkdownDocument { ViewModel = Registered() };
        doc.SetMarkdown("intro\none\n- two\nthree");
        // In "intro\none\n- two\nthree" the range 8 to 18 touches the lines one, "- two" and three
        // but not intro; the Roman numbering replaces the existing "- " marker.
        doc.Document.Set(selection: new BindableSelection(8, 18));
        doc.RomanListCommand.Execute(null);
        Assert.Equal("intro\ni. one\nii. two\niii. three", doc.GetMarkdown());
        // The range 6 to 14 covers "i. one" and the start of "ii. two", so only those two lose
        // their markers and "iii. three" remains.
        doc.Document.Set(selection: new BindableSelection(6, 14));
        doc.NoListCommand.Execute(null);
        Assert.Equal("intro\none\ntwo\niii. three", doc.GetMarkdown());

        doc.SetMarkdown("See this.[^1]\n\n[^1]: first");
        // The caret sits after "See"; the new footnote takes number 2 because [^1] exists, and its
        // empty definition is appended at the end.
        doc.Document.Set(selection: new BindableSelection(3, 3), caret: 3);
        doc.InsertFootnoteCommand.Execute(null);
        Assert.Equal("See[^2] this.[^1]\n\n[^1]: first\n\n[^2]: ", doc.GetMarkdown());
    }

    [AvaloniaFact]
    public async Task Compile_replaces_variables_formulae_and_scripture_and_drops_what_the_session_hides()
    {
        var vm = Registered();
        SaveTwiceFormula(vm);
        vm.Session!.Translation = "TEST";
        await System.IO.File.WriteAllTextAsync(Path.Combine(vm.Settings.Translations!.Path, "TEST.xml"),
            "<XMLBIBLE><BIBLEBOOK bname=\"John\"><CHAPTER cnumber=\"3\"><VERS vnumber=\"16\">For God so loved</VERS></CHAPTER></BIBLEBOOK></XMLBIBLE>");
        (vm.Session.IncludeLinkedContent, vm.Session.ImplicitLineBreaks) = (false, false);
        (vm.Session.NotesVisible, vm.Session.AlertsVisible, vm.Session.SlidesVisible) = (false, true, false);

        var doc = new MarkdownDocument { ViewModel = vm };
        doc.SetMarkdown("""
            # Title [120/500]
            Dear [variable name="Who" type="String" format="" value="Ann"], [formula name="Twice" values="2,Count"] [variable name="Count" type="Number" format="" value="5"].
            [scripture John 3:16]
            ::: note
            hidden note
            :::
            ::: alert
            shown alert
            :::
            ::: slide
            hidden slide
            :::
            """);
        // Under these session settings the note and slide blocks are dropped and the alert block
        // is kept.
        var text = await Run(doc.Compile());

        // The word-count chip is removed and leaves the trailing space; the formula's "Count"
        // takes the variable defined later on the same line, so 2 × 5 = 10.
        Assert.StartsWith("# Title \nDear Ann, 10 5.", text);
        Assert.Contains("For God so loved", text);
        Assert.Contains("shown alert", text);
        Assert.DoesNotContain("hidden", text);
        // No "[" remains, so every chip was replaced.
        Assert.DoesNotContain("[", text);
    }

    [AvaloniaFact]
    public async Task A_saved_formula_takes_ten_or_more_values_in_order_and_a_Guid_constant()
    {
        var vm = Registered();
        // Ten Int32 properties P0 to P9 and a Guid Id; Execute prints P2, P9 and Id in the "N"
        // format, 32 hex digits with no hyphens.
        var formula = new Dictionary<string, string>
        {
            ["Code"] = "public class Module { public Weave.Models.MarkdownDocument Document { get; set; } public object? Context { get; set; } "
                + string.Concat(Enumerable.Range(0, 10).Select(i => $"public int P{i} {{ get; set; }} "))
                + "public System.Guid Id { get; set; } public async System.Threading.Tasks.Task<string> Execute() => $\"{P2} {P9} {Id:N}\"; }"
        };
        // Keys run from Parameter0 here; Parameter10 must be taken after Parameter9 and not after
        // Parameter1 as an ordinal string sort would place it.
        for (var i = 0; i < 10; i++)
            formula[$"Parameter{i}"] = $"ScriptConstant|P{i}|Int32";
        formula["Parameter10"] = "ScriptConstant|Id|Guid";
        File.WriteAllText(Path.Combine(vm.Settings.Formulae!.Path, "Many.json"), JsonConvert.SerializeObject(formula));
        vm.ResetFormulae();

        var doc = new MarkdownDocument { ViewModel = vm };
        doc.SetMarkdown("[formula name=\"Many\" values=\"0,1,2,3,4,5,6,7,8,9,0f8fad5b-d9cb-469f-a165-70867728950e\"]");
        // "2 9" shows P2 and P9 got their own values and the GUID went to Id.
        Assert.Equal("2 9 0f8fad5bd9cb469fa16570867728950e", (await Run(doc.Compile())).Trim());
    }

    [Fact]
    public void Preview_line_anchors_stay_out_of_a_fenced_block_that_holds_a_shorter_fence_or_a_fence_with_an_info_string()
    {
        var marked = MarkdownPreviewAnchors.AddSourceLineMarkers("````\n```\n\ncode\n````\n\n```\n```cs\n\nmore\n```\n\nAfter");
        Assert.Equal([1, 7, 13], System.Text.RegularExpressions.Regex.Matches(marked, @"weave-source-line:(\d+)").Select(m => int.Parse(m.Groups[1].Value)));
    }

    [AvaloniaFact]
    public async Task Compile_for_the_preview_renders_each_slide_to_an_image_while_the_UI_thread_stays_free()
    {
        var vm = Registered();
        await System.IO.File.WriteAllTextAsync(Path.Combine(vm.Settings.Presentations!.Path, "Deck.txt"),
            "aspect=16x9\n[content].rows=30,70\n[content].[title].position=0,0\n[content].[].position=1,0\n");
        (vm.Session!.PresentationTemplate, vm.Session.SlidesVisible, vm.Session.PreviewWidth) = ("Deck", true, new GridLength(350));
        var doc = new MarkdownDocument { ViewModel = vm };
        doc.SetMarkdown("::: slide\n{title=One}\nFirst\n:::\n\n::: slide\nSecond\n:::\n");

        // Asks the compile to render the slides to images.
        var compiling = doc.Compile(new CompileOptions(RenderSlides: true));
        // The task is still running right after the call, so the compile does not finish
        // synchronously on the UI thread.
        Assert.False(compiling.IsCompleted);
        var text = await Run(compiling);
        // Splitting on the image link prefix gives one part more than the number of images, so two
        // slides give three parts.
        Assert.Equal(2, text.Split("](data:image/jpeg;base64,").Length - 1);
        // The slide text exists only inside the rendered images.
        Assert.DoesNotContain("First", text);
    }

    [Fact]
    public void The_outline_counts_words_per_heading_with_targets_and_totals()
    {
        // Level 2 folds the level-3 heading Deep into Chapter, so Chapter counts "three four five"
        // and "six", 4 words.
        var outline = MarkdownOutlineBuilder.BuildOutline("""
            # Book [0/1000]
            one two
            ## Chapter [0/300]
            three four five
            ### Deep
            six
            ## Other
            seven
            """, 2);

        var book = Assert.Single(outline);
        // Heading words are not counted: Book's own text is "one two", 2 words, with its target
        // 1000.
        Assert.Equal(("Book", 2, 1000), (book.Name, book.WordCount, book.Target));
        Assert.Equal(["Chapter", "Other"], book.Children.Select(x => x.Name));
        Assert.Equal((4, 300), (book.Children[0].WordCount, book.Children[0].TotalTarget));
        // The total is 2 + 4 + 1 = 7 words and the total target 1000 + 300 = 1300.
        Assert.Equal((7, 1300), (book.TotalWordCount, book.TotalTarget));
        Assert.Equal(7, MarkdownOutlineBuilder.CountTotalWords("# Book [0/1000]\none two\n## Chapter\nthree four five\n## Other\nsix seven", 2));
        // At level 1 "one *two three*" counts 3 and the link text "four five" counts 2, so
        // emphasis markers and the link target add no words.
        Assert.Equal(5, MarkdownOutlineBuilder.CountTotalWords("# Book\none *two three*\n[four five](x.md)", 1));
    }

    [Fact]
    public void A_monthly_weekday_rule_gives_only_dates_inside_the_window()
    {
        // 2024-01-20 is a Saturday; "1M1" is the first Saturday of each month (2024-01-06, 2024-02-03).
        Assert.Equal([new DateTime(2024, 2, 3)], DateUtils.GetOccurrences("1M1", new DateTime(2024, 1, 20), new DateTime(2024, 1, 10), new DateTime(2024, 2, 20), []));
    }

    [Fact]
    public async Task The_session_survives_a_save_and_load()
    {
        var session = new Session { ThemeName = "Dark Paper", AppTheme = AppTheme.Dark, OutlineLevel = 5, ChatVisible = true };
        session.OpenFiles.Add("/docs/a.md");
        session.ChatOutlineWidth = new GridLength(123);
        session.PreviewVisible = false;
        // Saved to storage and read back by a new Session below, so the values go through disk.
        await session.SaveAsync(new object());

        var loaded = new Session();
        await loaded.LoadAsync(new ViewModelBase());
        Assert.Equal(("Dark Paper", AppTheme.Dark, 5), (loaded.ThemeName, loaded.AppTheme, loaded.OutlineLevel));
        Assert.Equal(["/docs/a.md"], loaded.OpenFiles);
        Assert.Equal(123, loaded.ChatOutlineWidth.Value);
        // ChatHeight was not set and loads as 220.
        Assert.Equal((true, 220d), (loaded.ChatVisible, loaded.ChatHeight.Value));
        // A hidden preview loads with a width of 0.
        Assert.Equal((false, 0d), (loaded.PreviewVisible, loaded.PreviewWidth.Value));
    }

    [AvaloniaFact]
    public void The_panel_sizes_left_by_the_splitters_are_kept_in_the_session()
    {
        var vm = OpenWindow(out var window);
        (vm.Session!.OutlineVisible, vm.Session.PreviewVisible, vm.Session.ChatVisible) = (true, true, true);
        // Lays out the window so the splitters have positions to drag from.
        window.UpdateLayout();
        var grid = (Grid)window.GetVisualDescendants().OfType<GridSplitter>().First(s => s.ResizeDirection == GridResizeDirection.Rows).Parent!;
        var before = (vm.Session.OutlineWidth.Value, vm.Session.PreviewWidth.Value, vm.Session.ChatHeight.Value);
        // Pairs the grid's splitters in child order with the drags: right 40, left 40 and up 30,
        // which widen the outline and the preview by 40 each and heighten the chat by 30.
        foreach (var (splitter, move) in grid.Children.OfType<GridSplitter>().Zip([new Point(40, 0), new Point(-40, 0), new Point(0, -30)]))
        {
            // A point 2,2 inside the splitter, translated to window coordinates for the mouse
            // events.
            var from = splitter.TranslatePoint(new Point(2, 2), window)!.Value;
            window.MouseDown(from, MouseButton.Left);
            window.MouseMove(from + move);
            window.MouseUp(from + move, MouseButton.Left);
            window.UpdateLayout();
        }

        Assert.Equal((before.Item1 + 40, before.Item2 + 40, before.Item3 + 30),
            (vm.Session.OutlineWidth.Value, vm.Session.PreviewWidth.Value, vm.Session.ChatHeight.Value));
        // The session values also equal the actual sizes of column 0, column 4 and row 2.
        Assert.Equal((grid.ColumnDefinitions[0].ActualWidth, grid.ColumnDefinitions[4].ActualWidth, grid.RowDefinitions[2].ActualHeight),
            (vm.Session.OutlineWidth.Value, vm.Session.PreviewWidth.Value, vm.Session.ChatHeight.Value));
        window.Close();
    }

    internal static MainViewModel OpenWindow(out MainWindow window)
    {
        // The handlers are attached before Show so the view model's Session change cannot be
        // missed; loaded becomes true once that property changes.
        var shown = window = new MainWindow();
        var loaded = false;
        window.DataContextChanged += (_, _) =>
            ((MainViewModel)shown.DataContext!).PropertyChanged += (_, e) => loaded |= e.PropertyName == "Session";
        window.Show();
        WaitFor(() => loaded);
        Assert.IsType<MainView>(window.Content);
        return Assert.IsType<MainViewModel>(window.DataContext);
    }

    [AvaloniaFact]
    public async Task The_main_window_opens_new_and_saved_documents_and_a_restart_reopens_them()
    {
        var vm = OpenWindow(out var window);
        // The new untitled document becomes the only and the selected document.
        vm.NewMarkdownDocumentCommand.Execute(null);
        Assert.Same(vm.SelectedDocument, Assert.Single(vm.Documents));

        var path = Path.Combine(vm.Settings.Documents!.Path, "story.md");
        await System.IO.File.WriteAllTextAsync(path, "# Story\nOnce.");
        await Run(vm.OpenFromPathAsync(path));
        var story = vm.SelectedDocument!;
        Assert.Equal(2, vm.Documents.Count);
        // "# Story\nOnce." is 13 characters, so the empty selection at 13 appends " Twice." at the
        // end.
        story.Document.Set(selection: new BindableSelection(13, 13), caret: 13, text: " Twice.");
        Assert.True(story.IsChanged);
        await Run(vm.SaveCommand.ExecuteAsync(null));
        Assert.False(story.IsChanged);
        Assert.Equal("# Story\nOnce. Twice.", await System.IO.File.ReadAllTextAsync(path));
        window.Close();

        vm = OpenWindow(out window);
        // Only the saved document is reopened; the untitled one from before the restart is not.
        WaitFor(() => vm.Documents.Count == 1);
        Assert.Equal(path, vm.SelectedDocument!.FullFileName);
        Assert.Equal("# Story\nOnce. Twice.", vm.SelectedDocument.GetMarkdown());
        await Run(vm.CloseCommand.ExecuteAsync(null));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Opening_a_document_with_a_chip_leaves_it_unchanged_and_undo_stays_in_the_selected_document()
    {
        var vm = OpenWindow(out var window);
        var folder = vm.Settings.Documents!.Path;
        await System.IO.File.WriteAllTextAsync(Path.Combine(folder, "chip.md"), "Dear [variable name=\"x\" type=\"string\" format=\"\" value=\"V\"].");
        await System.IO.File.WriteAllTextAsync(Path.Combine(folder, "plain.md"), "Plain text");
        await Run(vm.OpenFromPathAsync(Path.Combine(folder, "chip.md")));
        var chip = vm.SelectedDocument!;
        // Waits half a second and then runs the jobs that became due, before the second document
        // is opened.
        Thread.Sleep(500);
        Dispatcher.UIThread.RunJobs();
        await Run(vm.OpenFromPathAsync(Path.Combine(folder, "plain.md")));
        var plain = vm.SelectedDocument!;

        // The window has one editor, showing the selected document; undo there must neither alter
        // the plain document nor mark either document changed.
        window.GetVisualDescendants().OfType<BindableTextEditor>().Single().UndoCommand.Execute(null);
        Thread.Sleep(500);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Plain text", plain.GetMarkdown());
        Assert.False(chip.IsChanged || plain.IsChanged);
        // One close for each of the two open documents.
        await Run(vm.CloseCommand.ExecuteAsync(null));
        await Run(vm.CloseCommand.ExecuteAsync(null));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Closing_a_changed_document_asks_and_keeps_it_on_cancel()
    {
        var vm = OpenWindow(out var window);
        vm.NewMarkdownDocumentCommand.Execute(null);
        var doc = vm.SelectedDocument!;
        doc.SetMarkdown("unsaved");

        var closing = Task.CompletedTask;
        // The Confirm dialog is closed without pressing a button, which leaves the changed
        // document open and selected.
        Opened<Window>(() => closing = vm.CloseCommand.ExecuteAsync(null), w => w.Title == "Confirm").Close();
        await Run(closing);

        Assert.Contains(doc, vm.Documents);
        Assert.Same(doc, vm.SelectedDocument);
        window.Close();
    }

    private static string Shown(Control control, Func<Visual, bool> where)
    {
        // Lays out first so IsEffectivelyVisible is current; texts within a matched visual are
        // joined with spaces and the visuals with " | ".
        control.UpdateLayout();
        return string.Join(" | ", control.GetVisualDescendants().Where(where).Select(v =>
            string.Join(" ", v.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text))));
    }

    [AvaloniaFact]
    public async Task The_outline_shows_headings_to_the_chosen_level_through_linked_files_and_follows_the_editor()
    {
        var vm = OpenWindow(out var window);
        (vm.Session!.IncludeLinkedContent, vm.Session.OutlineLevel) = (true, 3);
        (vm.Session.CountVisible, vm.Session.TargetVisible, vm.Session.PercentageVisible) = (true, false, false);
        var folder = vm.Settings.Documents!.Path;
        await System.IO.File.WriteAllTextAsync(Path.Combine(folder, "part.md"), "### Linked\nsix seven\n[More](more.md)\n");
        await System.IO.File.WriteAllTextAsync(Path.Combine(folder, "more.md"), "nine ten\n");
        await System.IO.File.WriteAllTextAsync(Path.Combine(folder, "book.md"),
            "# Book\none two\n## Chapter [0/200]\nthree four five\n[Part]({documents}/part.md)\n## Other\neight\n");
        await Run(vm.OpenFromPathAsync(Path.Combine(folder, "book.md")));
        // "nine ten" comes from more.md, linked from part.md, which book.md links, so links are
        // followed two files deep.
        Assert.Contains("nine ten", await Run(vm.SelectedDocument!.Compile()));
        await Run(vm.ToggleTargetVisibleCommand.ExecuteAsync(null));
        await Run(vm.TogglePercentageVisibleCommand.ExecuteAsync(null));

        var tree = window.GetVisualDescendants().OfType<TreeView>().Single();
        Func<Visual, bool> headers = v => v.Name == "PART_HeaderPresenter";
        // Book counts 2 + 7 + 1 = 10 words and 10 of the target 200 is 5%; Chapter's 7 includes
        // the linked four words and shows as 3%, not 4%.
        WaitFor(() => Shown(tree, headers) == "Book 10 / 200 5% | Chapter 7 / 200 3% | Linked 4 | Other 1");
        await Run(vm.SetOutlineLevelCommand.ExecuteAsync("2"));
        // Level 2 hides the level-3 heading Linked while its words still count toward Chapter.
        WaitFor(() => Shown(tree, headers) == "Book 10 / 200 5% | Chapter 7 / 200 3% | Other 1");

        vm.SelectedOutlineNode = vm.OutlineRoot![0].Children[1];
        Assert.Equal((6, "# Book\none two\n## Chapter [0/200]\nthree four five\n[Part]({documents}/part.md)\n".Length),
            (vm.EditorTopVisibleLine, vm.SelectedDocument!.Document.Caret));
        vm.EditorTopVisibleLine = 4;
        Assert.Equal("Chapter", vm.SelectedOutlineNode!.Name);
        await Run(vm.CloseCommand.ExecuteAsync(null));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_preview_shows_the_compiled_document_and_a_toggle_changes_it_and_is_kept_in_the_session()
    {
        var vm = OpenWindow(out var window);
        (vm.Session!.PreviewVisible, vm.Session.NotesVisible, vm.Session.IncludeText) = (true, true, true);
        vm.NewMarkdownDocumentCommand.Execute(null);
        vm.SelectedDocument!.SetMarkdown("Dear [variable name=\"Who\" type=\"String\" format=\"\" value=\"Ann\"].\n\n::: note\nA note\n:::\n");

        Func<Visual, bool> preview = v => v is HtmlPanel;
        WaitFor(() => Shown(window, preview) == "Dear Ann. A note");
        // Turning notes off removes the note text from the preview.
        await Run(vm.ToggleNotesVisibleCommand.ExecuteAsync(null));
        WaitFor(() => Shown(window, preview) == "Dear Ann.");

        var saved = new Session();
        // A new session loaded from storage shows the toggle was saved.
        await saved.LoadAsync(vm);
        Assert.False(saved.NotesVisible);
        // Turns notes back on so the stored session has them visible again.
        await Run(vm.ToggleNotesVisibleCommand.ExecuteAsync(null));
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_preview_shown_again_is_brought_up_to_date_after_a_document_it_could_not_compile()
    {
        var vm = OpenWindow(out var window);
        await System.IO.File.WriteAllTextAsync(Path.Combine(vm.Settings.Presentations!.Path, "Deck.txt"), "aspect=16x9\n");
        (vm.Session!.PreviewVisible, vm.Session.IncludeText, vm.Session.SlidesVisible, vm.Session.PresentationTemplate) = (true, true, true, "Deck");
        vm.NewMarkdownDocumentCommand.Execute(null);
        // A slide of a missing type, which the preview cannot compile.
        vm.SelectedDocument!.SetMarkdown("::: slide\n{type=missing}\nA\n:::\n");
        // Gives the preview's update time to run before the dispatcher is pumped.
        Thread.Sleep(1500);
        Dispatcher.UIThread.RunJobs();

        // The first call hides the preview; the second shows it again after the document has
        // become valid.
        await Run(vm.PreviewVisibleCommand.ExecuteAsync(null));
        vm.SelectedDocument.SetMarkdown("Fine");
        Thread.Sleep(1500);
        Dispatcher.UIThread.RunJobs();
        await Run(vm.PreviewVisibleCommand.ExecuteAsync(null));
        WaitFor(() => Shown(window, v => v is HtmlPanel) == "Fine");
        // Turns slides off and clears the documents so the stored session does not carry them into
        // later tests.
        vm.Session.SlidesVisible = false;
        vm.Documents.Clear();
        window.Close();
    }

    [AvaloniaFact]
    public async Task Light_and_dark_set_the_theme_variant_and_the_icon_stroke()
    {
        var vm = OpenWindow(out var window);
        // Reads the first setter of the style whose text is "Svg", the CSS used for the icons.
        string IconCss() => (string)((Setter)Application.Current!.Styles.OfType<Style>().Single(x => x.ToString() == "Svg").Setters[0]).Value!;

        await Run(vm.SetThemeCommand.ExecuteAsync(AppTheme.Dark));
        Assert.Equal((ThemeVariant.Dark, AppTheme.Dark), (window.ActualThemeVariant, vm.Session!.AppTheme));
        Assert.Contains("stroke: #FFFFFF", IconCss());
        await Run(vm.SetThemeCommand.ExecuteAsync(AppTheme.Light));
        Assert.Equal(ThemeVariant.Light, window.ActualThemeVariant);
        Assert.Contains("stroke: #000000", IconCss());
        // Puts the theme back to System for the stored session.
        await Run(vm.SetThemeCommand.ExecuteAsync(AppTheme.System));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Preferences_Cancel_restores_the_settings_and_OK_saves_the_chosen_folder()
    {
        var vm = OpenWindow(out var window);
        var settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Weave", "settings.json");
        var original = vm.Settings.Themes!;
        var chosen = Directory.CreateDirectory(Path.Combine(original.Path, "chosen")).FullName;

        // Opens the preferences, replaces the themes folder while the dialog is open, waits until
        // one of its text boxes shows the new path and then presses the named button.
        async Task Choose(string button)
        {
            var editing = Task.CompletedTask;
            var dialog = Opened<Window>(() => editing = vm.EditPreferencesCommand.ExecuteAsync(null), w => w.Title == "Preferences");
            vm.Settings.Themes = new BookmarkFolder("", chosen);
            WaitFor(() => dialog.GetVisualDescendants().OfType<TextBox>().Any(t => t.Text == chosen));
            dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == button).Command!.Execute(null);
            await Run(editing);
        }

        string Saved() => System.IO.File.Exists(settingsFile) ? System.IO.File.ReadAllText(settingsFile) : "";
        // Cancel puts the original themes folder back and writes nothing containing the chosen
        // path.
        await Choose("Cancel");
        Assert.Equal(original.Path, vm.Settings.Themes!.Path);
        Assert.DoesNotContain(chosen, Saved());
        await Choose("OK");
        Assert.Contains(chosen, Saved());
        // Restores the original folder and saves it, so later tests use it again.
        vm.Settings.Themes = original;
        await vm.Settings.SaveAsync(vm);
        window.Close();
    }
}
