/*
 * Drives the main window's Insert commands, link-chip click commands and Blocks menu through a
 * headless window, one test per group. Each test writes a markdown file into the documents folder
 * and opens it through the view model. It then runs commands whose dialogs are caught as they
 * load, filled in through their view model and confirmed by executing the OK button's command.
 * OpenWindow, InsertAtEnd and Click all end in Answer, which relies on Opened and WaitFor from
 * ProgramTests. Tests that switch the culture restore it in a finally block, and every test clears
 * the open documents before closing the window.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Weave.Controls;
using Weave.Models;
using Weave.ViewModels;
using static Weave.Tests.Shell.ProgramTests;

namespace Weave.Tests.Shell;

/// <summary>The Insert and Blocks menus and the chip clicks of the main window, each dialog answered in its own window.</summary>
public class InsertTests
{

    /// <summary>
    /// Waits both for the open task and for the selected document's text to equal the written text,
    /// so the returned document is the one just opened and not an earlier selection; an empty text
    /// works the same way.
    /// </summary>
    private static (MainViewModel, MarkdownDocument, Window) OpenWindow(string name, string text)
    {
        // Qualified because this class declares its own OpenWindow with a different signature.
        var vm = ProgramTests.OpenWindow(out var window);
        var path = Path.Combine(vm.Settings.Documents!.Path, name + ".md");
        File.WriteAllText(path, text);
        var opening = vm.OpenFromPathAsync(path);
        WaitFor(() => opening.IsCompleted && vm.SelectedDocument?.GetMarkdown() == text);
        return (vm, vm.SelectedDocument!, window);
    }

    private static void Close(MainViewModel vm, Window window)
    {
        // Empties the document list before closing; the restart test in ProgramTests shows a new
        // window reopens the documents left open when the previous one closed.
        vm.Documents.Clear();
        window.Close();
    }

    /// <summary>Starts a command, waits for the dialog of <typeparamref name="T"/>, fills it in and presses OK.</summary>
    private static void Answer<T>(Func<Task> command, Action<T>? fill = null)
    {
        // The command's task is only assigned inside the start action given to Opened, so it needs
        // an initial value for the later wait.
        var task = Task.CompletedTask;
        // The dialog is recognised by its DataContext type, which is the first loaded Window whose
        // view model is T.
        var dialog = Opened<Window>(() => task = command(), w => w.DataContext is T);
        // With no fill action, OK is pressed on the dialog's own defaults, which checks that an
        // unchanged dialog writes back the same markdown.
        fill?.Invoke((T)dialog.DataContext!);
        // Single fails the test unless exactly one button has the content "OK"; its command is
        // executed directly rather than clicked.
        dialog.GetVisualDescendants().OfType<Button>().Single(b => "OK".Equals(b.Content)).Command!.Execute(null);
        // Waits for the command to finish so its edit to the document is in place before the
        // caller asserts.
        WaitFor(() => task.IsCompleted);
    }

    private static void InsertAtEnd<T>(MarkdownDocument doc, IAsyncRelayCommand command, Action<T> fill)
    {
        // Putting the caret at the end of the current markdown makes consecutive inserts append
        // one after another.
        doc.Document.Set(caret: doc.GetMarkdown().Length);
        Answer(() => command.ExecuteAsync(null), fill);
    }

    private static (bool, string) Click<TLink, TDialog>(IAsyncRelayCommand<LinkClickArguments<TLink>> command, Regex regex,
        string markdown, Action<TDialog>? fill = null) where TLink : Link, new()
    {
        // Builds the clicked link by matching the link type's regex against the given markdown;
        // Init's result is cast back to TLink.
        var args = new LinkClickArguments<TLink> { Link = (TLink)new TLink().Init(regex.Match(markdown)) };
        Answer(() => command.ExecuteAsync(args), fill);
        // Returns the flag the command set on the arguments and the link rewritten as markdown
        // after OK.
        return (args.Result, args.Link.AsMarkdown());
    }

    [AvaloniaFact]
    public void Each_insert_command_writes_its_markdown_at_the_caret()
    {
        var (vm, doc, window) = OpenWindow("inserts", "# Top\n");
        // Saves the Twice formula so the formula dialog has it to choose from.
        SaveTwiceFormula(vm);
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, so the expected "2.5" in the formula values shows
        // the value is written with a point whatever the culture.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            InsertAtEnd<UrlEditorViewModel>(doc, vm.InsertUrlCommand, u => (u.Label, u.Url) = ("site", "https://example.com"));
            // The document has one heading, so Anchors holds exactly one entry and the anchor link
            // becomes "#Top".
            InsertAtEnd<AnchorEditorViewModel>(doc, vm.InsertAnchorCommand, a => (a.Label, a.Anchor) = ("up", a.Anchors.Single()));
            // The new variable gets the name Variable1 and the N2 format, as the expected markdown
            // shows.
            InsertAtEnd<VariableEditorViewModel>(doc, vm.InsertVariableCommand, v => (v.Type, v.NumberValue) = (VariableType.Number, 4));
            InsertAtEnd<WordCountEditorViewModel>(doc, vm.InsertWordCountCommand, w => w.Value = 300);
            InsertAtEnd<FormulaSelectionViewModel>(doc, vm.InsertFormulaCommand, f =>
            {
                f.Formula = f.Formulae.Single(x => x.FileName == "Twice");
                (f.Parameters![0].Value, f.Parameters[1].Value) = (2.5m, "Variable1");
            });
            // Each insert is appended right after the previous one with no separator, as the caret
            // is moved to the end before each.
            Assert.Equal("# Top\n[site](https://example.com)[up](#Top)" +
                         "[variable name=\"Variable1\" type=\"Number\" format=\"N2\" value=\"4\"][0/300]" +
                         "[formula name=\"Twice\" values=\"2.5,Variable1\"]", doc.GetMarkdown());
            InsertAtEnd<FileLinkEditorViewModel>(doc, vm.InsertFileLinksCommand, l =>
            {
                l.Files.Add(new("{documents}/notes.md", "notes"));
                // Inline adds the leading "!" seen in the expected link.
                l.Inline = true;
            });
            Assert.EndsWith("Variable1\"]![notes]({documents}/notes.md)", doc.GetMarkdown());
        }
        finally
        {
            // Runs even when an assertion fails, so the culture and the window are restored for
            // the following tests.
            CultureInfo.CurrentCulture = culture;
            Close(vm, window);
        }
    }

    [AvaloniaFact]
    public void Insert_Formula_lists_the_saved_formulae_when_the_document_calls_none()
    {
        var (vm, _, window) = OpenWindow("plain", "# Plain\n");
        SaveTwiceFormula(vm);
        vm.ResetFormulae();
        // The program runs in the desktop lifetime with this window as its MainWindow; the headless app has none and takes none once set up.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
        try
        {
            var task = Task.CompletedTask;
            var dialog = Opened<Window>(() => task = vm.InsertFormulaCommand.ExecuteAsync(null), w => w.DataContext is FormulaSelectionViewModel);
            // The first ComboBox of the dialog holds the formulae; Twice must be among them
            // although the document calls none.
            Assert.Contains(dialog.GetVisualDescendants().OfType<ComboBox>().First().Items, x => ((Formula)x!).FileName == "Twice");
            // Closed without OK; the test then only waits for the command to end.
            dialog.Close();
            WaitFor(() => task.IsCompleted);
        }
        finally
        {
            // Clears the lifetime again so later tests see the headless application without one.
            lifetime.SetValue(Application.Current, null);
            Close(vm, window);
        }
    }

    [AvaloniaFact]
    public async Task Each_chip_click_opens_its_editor_and_OK_rewrites_the_link()
    {
        var (vm, doc, window) = OpenWindow("chips", "# One\n# Two\nSee[^1].\n\n[^1]: The note.");
        SaveTwiceFormula(vm);

        Assert.Equal((true, "[a](https://y.test)"), Click<UrlLink, UrlEditorViewModel>(vm.UrlLinkClickedCommand, UrlLink.Regex,
            "[a](https://x.test)", u => u.Url = "https://y.test"));
        // Anchors follow the order of the headings, so index 1 is the second heading and the link
        // becomes "#Two".
        Assert.Equal((true, "[go](#Two)"), Click<AnchorLink, AnchorEditorViewModel>(vm.AnchorLinkClickedCommand, AnchorLink.Regex,
            "[go](#One)", a => a.Anchor = a.Anchors[1]));
        Assert.Equal((true, "[variable name=\"N\" type=\"Number\" format=\"N2\" value=\"12.5\"]"), Click<VariableLink, VariableEditorViewModel>(
            vm.VariableLinkClickedCommand, VariableLink.Regex, "[variable name=\"N\" type=\"Number\" format=\"N2\" value=\"12.5\"]"));
        // Only the target changes, from 500 to 600; the count 120 is kept.
        Assert.Equal((true, "[120/600]"), Click<WordCountLink, WordCountEditorViewModel>(vm.WordCountLinkClickedCommand, WordCountLink.Regex,
            "[120/500]", w => w.Value = 600));
        // The relative link is replaced by the chosen file, and Inline adds the leading "!".
        Assert.Equal((true, "![other]({documents}/other.md)"), Click<FileLink, FileLinkEditorViewModel>(vm.FileLinkClickedCommand, FileLink.Regex,
            "[notes](notes.md)", l =>
            {
                l.Files.Clear();
                l.Files.Add(new("{documents}/other.md", "other"));
                l.Inline = true;
            }));

        // Clicking a footnote reference moves the caret to the start of its footnote text; Execute
        // returns at once, so the test waits for the caret.
        var reference = new LinkClickArguments<FootnoteReferenceLink> { Link = new FootnoteReferenceLink { Number = "1" } };
        vm.FootnoteReferenceLinkClickedCommand.Execute(reference);
        WaitFor(() => doc.Document.Caret == doc.GetMarkdown().IndexOf("The note.", StringComparison.Ordinal));
        vm.FootnoteContentLinkClickedCommand.Execute(new LinkClickArguments<FootnoteContentLink> { Link = new FootnoteContentLink { Number = "1" } });
        // Clicking the footnote content moves the caret back to just after the reference "[^1]".
        WaitFor(() => doc.Document.Caret == "# One\n# Two\nSee[^1]".Length);

        // A separate document bound to the same view model, compiled without being opened in the
        // window.
        var sum = new MarkdownDocument { ViewModel = vm };
        // Variable N is 4 and the formula takes Factor 2.5 and Count from N, so the formula yields
        // 2.5 × 4 = 10.
        sum.SetMarkdown("[variable name=\"N\" type=\"Number\" format=\"\" value=\"4\"] [formula name=\"Twice\" values=\"2.5,N\"]");
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // No fill action, so OK must write back the same formula markdown under de-DE.
            Assert.Equal((true, "[formula name=\"Twice\" values=\"2.5,N\"]"), Click<FormulaLink, FormulaSelectionViewModel>(
                vm.FormulaClickCommand, FormulaLink.Regex, "[formula name=\"Twice\" values=\"2.5,N\"]"));
            // "4 10" shows "2.5" was parsed with a point under de-DE; read as 25 it would give
            // 100.
            Assert.Equal("4 10", (await sum.Compile()).Trim());
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            Close(vm, window);
        }
    }

    [AvaloniaFact]
    public async Task Scripture_from_the_selected_translation_is_inserted_edited_and_expanded_on_compile()
    {
        var (vm, doc, window) = OpenWindow("scripture", "");
        // A translation file with one book, two chapters and two verses in each chapter.
        File.WriteAllText(Path.Combine(vm.Settings.Translations!.Path, "MINI.xml"), """
            <XMLBIBLE>
              <BIBLEBOOK bname="Genesis">
                <CHAPTER cnumber="1"><VERS vnumber="1">In the beginning.</VERS><VERS vnumber="2">Without form.</VERS></CHAPTER>
                <CHAPTER cnumber="2"><VERS vnumber="1">Finished.</VERS><VERS vnumber="2">The seventh day.</VERS></CHAPTER>
              </BIBLEBOOK>
            </XMLBIBLE>
            """);
        // The translation is chosen by its file name without the extension.
        vm.Session!.Translation = "MINI";

        // Picks by zero-based index into the dialog's lists; Books.Single fails unless the
        // translation has exactly one book.
        void Select(ScriptureEditorViewModel s, int chapter, int from, int to)
        {
            s.SelectBookCommand.Execute(s.Books.Single());
            s.SelectChapterCommand.Execute(s.Chapters[chapter]);
            s.SelectVerseFromCommand.Execute(s.VersesFrom[from]);
            s.SelectVerseToCommand.Execute(s.VersesTo[to]);
        }

        InsertAtEnd<ScriptureEditorViewModel>(doc, vm.InsertScriptureCommand, s =>
        {
            Select(s, 0, 0, 1);
            s.ShowVerses = true;
        });
        // Chapter index 1 with start verse index 1 and end index 0 yields only the second verse of
        // chapter 2, so VersesTo starts at the chosen start verse; this command inserts the verse
        // text rather than a chip.
        InsertAtEnd<ScriptureEditorViewModel>(doc, vm.InsertScriptureTextCommand, s => Select(s, 1, 1, 0));
        // ShowVerses set in the first insert is the only True among the chip's three flags.
        Assert.Equal("[scripture Genesis,1,1,1,2,False,True,False]The seventh day.", doc.GetMarkdown());

        // The short reference "Gen 1:1" is resolved to the book named Genesis, and OK rewrites it
        // in the long chip form.
        Assert.Equal((true, "[scripture Genesis,2,1,2,2,False,False,False]"), Click<ScriptureLink, ScriptureEditorViewModel>(
            vm.ScriptureLinkClickedCommand, ScriptureLink.Regex, "[scripture Gen 1:1]", s =>
            {
                Assert.Equal("Genesis", s.Book.Attribute("bname")!.Value);
                Select(s, 1, 0, 1);
            }));

        // Adds a short-form chip on a new line so compiling expands both chip forms.
        doc.SetMarkdown(doc.GetMarkdown() + "\n[scripture Gen 2:1]");
        var text = await doc.Compile();
        // The first chip shows verse numbers because ShowVerses was set when it was inserted.
        Assert.Contains("1 In the beginning. 2 Without form.", text);
        Assert.Contains("Finished.", text);
        Close(vm, window);
    }

    [AvaloniaFact]
    public async Task A_block_chosen_in_the_Blocks_menu_is_inserted_at_the_caret()
    {
        var (vm, doc, window) = OpenWindow("blocks", "Hello\n");
        // A subfolder of the blocks folder becomes a group in the Blocks menu, named after the
        // folder.
        var letters = Directory.CreateDirectory(Path.Combine(vm.Settings.Blocks!.Path, "Letters")).FullName;
        File.WriteAllText(Path.Combine(letters, "Closing.md"), "Yours sincerely,\nAnn");

        // Reloads the menu so it contains the block written above.
        await vm.ReloadBlocksAsync();
        var closing = vm.Blocks.Single(x => x.Name == "Letters").Items.Single();
        // Caret 6 is just after "Hello\n".
        doc.Document.Set(caret: 6);
        // The menu item's command takes the item itself as its parameter.
        closing.Command!.Execute(closing);

        WaitFor(() => doc.GetMarkdown() == "Hello\nYours sincerely,\nAnn");
        Close(vm, window);
    }
}
