/*
 * Headless UI tests that open each Tools-menu editor from the main window through its manage
 * command. Each test drives the editor's view-model commands and checks the result both in the
 * editor and in the main window's document, Scripts menu or preview. The helpers OpenWindow,
 * Opened, Run, FileIn and WaitFor come from ProgramTests through a static import. Every test
 * closes its editor and main window at the end. The theme test also restores the session theme
 * name and the static ViewModelBase.Theme CSS, because that state is shared across tests.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using TheArtOfDev.HtmlRenderer.Avalonia;
using Weave.Models;
using Weave.ViewModels;
using static Weave.Tests.Shell.ProgramTests;

namespace Weave.Tests.Shell;

/// <summary>The Tools menu's script, formula, theme and presentation template editors, opened from the main window.</summary>
public class ToolEditorTests
{
    /// <summary>
    /// Runs the command and waits for the window with the given title. It checks that the window
    /// holds the matching view, where ScriptEditorViewModel expects a visual named
    /// ScriptEditorView, and returns the window's DataContext cast to T.
    /// </summary>
    private static T Open<T>(IAsyncRelayCommand manage, string title, out Window window)
    {
        window = Opened<Window>(() => manage.Execute(null), w => w.Title == title);
        Assert.Contains(window.GetVisualDescendants(), v => v.GetType().Name == typeof(T).Name.Replace("ViewModel", "View"));
        return (T)window.DataContext!;
    }

    [AvaloniaFact]
    public async Task The_script_editor_reports_errors_runs_the_script_on_the_document_and_a_saved_script_runs_from_the_Scripts_menu()
    {
        var main = OpenWindow(out var window);
        main.NewMarkdownDocumentCommand.Execute(null);
        var doc = main.SelectedDocument!;
        // The script under test edits this document.
        doc.SetMarkdown("hello");
        var vm = Open<ScriptEditorViewModel>(main.ManageScriptsCommand, "Script Editor", out var editor);

        await Run(vm.NewScriptCommand.ExecuteAsync(null));
        // The SetMarkdown call lacks its semicolon, so compiling fails with CS1002.
        await vm.Script!.Code.LoadAsync(Script.DefaultCode.Replace("return true;", "Document.SetMarkdown(Document.GetMarkdown() + \"!\") return true;"));
        vm.CompileScriptCommand.Execute(null);
        Assert.Contains("error CS1002", vm.Script.Result);

        // The same code with the semicolon compiles, and running it appends "!" to turn "hello"
        // into "hello!".
        await vm.Script.Code.LoadAsync(Script.DefaultCode.Replace("return true;", "Document.SetMarkdown(Document.GetMarkdown() + \"!\"); return true;"));
        vm.CompileScriptCommand.Execute(null);
        Assert.Equal("Compiled OK", vm.Script.Result);
        await Run(vm.RunScriptCommand.ExecuteAsync(null));
        Assert.Equal("hello!", doc.GetMarkdown());

        // The script is given a file named Shout.cs in the configured Scripts folder, so saving it
        // adds it to the main window's Scripts list.
        vm.Script.File = await FileIn(vm, Path.Combine(vm.Settings.Scripts!.Path, "Shout.cs"));
        await Run(vm.SaveScriptCommand.ExecuteAsync(null));
        main.NewMarkdownDocumentCommand.Execute(null);
        main.SelectedDocument!.SetMarkdown("again");
        // The main window lists the saved script by its name without extension, so the test waits
        // until "Shout" appears.
        WaitFor(() => main.Scripts.Any(x => x.FileName == "Shout"));
        // Running it from the main window acts on the newly selected document, so "again" becomes
        // "again!".
        await Run(main.RunScriptCommand.ExecuteAsync(main.Scripts.Single(x => x.FileName == "Shout")));
        Assert.Equal("again!", main.SelectedDocument.GetMarkdown());

        await vm.Script.Code.LoadAsync(Script.DefaultCode.Replace("return true;", "throw new InvalidOperationException(\"No title\");"));
        // Starts as a completed task so it can be awaited even if the callback never assigns it.
        // Otherwise it holds the run that opened the error window, awaited once that window is
        // closed.
        var running = Task.CompletedTask;
        var error = Opened<Window>(() => running = vm.RunScriptCommand.ExecuteAsync(null), w => w.Title == "Error");
        // The first TextBlock of the Error window carries the exception message.
        Assert.Contains("No title", error.GetVisualDescendants().OfType<TextBlock>().First().Text);
        error.Close();
        await Run(running);
        editor.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_formula_from_the_template_compiled_and_saved_in_the_editor_shows_each_calls_value_and_is_what_Compile_uses()
    {
        var main = OpenWindow(out var window);
        main.NewMarkdownDocumentCommand.Execute(null);
        var doc = main.SelectedDocument!;
        // The document defines the variable Who as "Ann" and calls the formula Stamp with a date
        // constant and that variable.
        doc.SetMarkdown("[variable name=\"Who\" type=\"String\" format=\"\" value=\"Ann\"] [formula name=\"Stamp\" values=\"2024-05-01,Who\"]");
        var vm = Open<FormulaEditorViewModel>(main.ManageFormulaeCommand, "Formula Editor", out var editor);

        await Run(vm.NewCommand.ExecuteAsync(null));
        // Removes every "// " from the default formula and returns the year of SampleConstant
        // followed by SampleVariable.
        await vm.Formula!.Code.LoadAsync(Formula.Default.Replace("// ", "").Replace("return \"\";", "return $\"{SampleConstant:yyyy} {SampleVariable}\";"));
        vm.CompileCommand.Execute(null);
        // Compiling lists each parameter by index, name and type.
        Assert.Equal("Compiled OK:\nParameter 0: SampleConstant (DateTime)\nParameter 1: SampleVariable (String)", vm.Formula.Result);
        vm.Formula.File = await FileIn(vm, Path.Combine(vm.Settings.Formulae!.Path, "Stamp.json"));
        await Run(vm.SaveCommand.ExecuteAsync(null));

        var shown = new List<string>();
        // While RunCommand runs, every result or message window that loads has its first TextBlock
        // recorded and is then closed, so the run can finish; the using removes the handler
        // afterwards.
        using (Control.LoadedEvent.AddClassHandler<Window>((w, _) =>
               {
                   if (w.Title!.StartsWith("Formula Result") || w.Title == "Message")
                   {
                       shown.Add(w.GetVisualDescendants().OfType<TextBlock>().First().Text!.Trim());
                       w.Close();
                   }
               }))
            await Run(vm.RunCommand.ExecuteAsync(null));
        // Stamp(2024-05-01, Ann) gives "2024 Ann", and the run ends with an "All Done" message.
        Assert.Equal(["2024 Ann", "All Done"], shown);
        // Compiling the document renders "Ann", the space, then the formula result "2024 Ann".
        Assert.Equal("Ann 2024 Ann", (await Run(doc.Compile())).Trim());

        // Changes the first parameter's type to long and saves it; a fresh Formula loaded from the
        // same file must report long.
        await vm.Formula.Code.LoadAsync(vm.Formula.Code.Text.Replace("DateTime SampleConstant", "long SampleConstant"));
        vm.CompileCommand.Execute(null);
        await Run(vm.SaveCommand.ExecuteAsync(null));
        var reopened = new Formula { File = vm.Formula.File };
        await Run(reopened.LoadAsync());
        Assert.Equal(typeof(long), reopened.Parameters[0].Type);
        editor.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_theme_saved_in_the_editor_is_read_back_into_the_preview_when_it_is_the_selected_theme()
    {
        var main = OpenWindow(out var window);
        // Saved so the shared theme state can be restored at the end.
        var (themeName, css) = (main.Session!.ThemeName, ViewModelBase.Theme.Css.Text);
        // Selecting "Teal" before saving Teal.css makes the saved theme the selected one, which is
        // what triggers the preview reload.
        main.Session.ThemeName = "Teal";
        var vm = Open<ThemeEditorViewModel>(main.ManageThemesCommand, "Theme Editor", out var editor);

        await Run(vm.NewCommand.ExecuteAsync(null));
        await vm.Theme!.Css.LoadAsync("p { color: teal; }");
        vm.Theme.File = await FileIn(vm, Path.Combine(vm.Settings.Themes!.Path, "Teal.css"));
        await Run(vm.SaveCommand.ExecuteAsync(null));
        // The main window's HTML preview takes the saved CSS as its base stylesheet, and a new
        // document gets the same CSS.
        Assert.Equal("p { color: teal; }", window.GetVisualDescendants().OfType<HtmlPanel>().Single().BaseStylesheet);
        main.NewMarkdownDocumentCommand.Execute(null);
        Assert.Equal("p { color: teal; }", main.Css);

        main.Session.ThemeName = themeName;
        ViewModelBase.Theme.Css.Text = css;
        editor.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task The_presentation_editor_checks_a_template_and_lists_its_warnings()
    {
        var main = OpenWindow(out var window);
        var vm = Open<PresentationEditorViewModel>(main.ManagePresentationTemplatesCommand, "Presentation Template Editor", out var editor);

        await Run(vm.NewCommand.ExecuteAsync(null));
        // A new template checks with no errors.
        Assert.Equal("No Errors Found", vm.Errors);
        await vm.Template!.Text.LoadAsync("aspect=4x3\ncolour=red\n[title]margin=1");
        await Run(vm.CheckCommand.ExecuteAsync(null));
        Assert.Equal("Unknown global property: colour at line 2: colour=red\nMalformed Key: [title]margin at line 3: [title]margin=1", vm.Errors);
        editor.Close();
        window.Close();
    }
}
