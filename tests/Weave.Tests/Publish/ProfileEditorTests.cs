/*
 * Drives the profile editor and File > Publish through headless windows. Shown and the error test
 * hook Window.LoadedEvent with a class handler for the length of a using block, so every window
 * opened inside it can be recorded, driven or closed. ProgramTests.WaitFor and ProgramTests.Run
 * wait for the UI and for the started command. Text and Fields read what a window or view shows,
 * and the asserts compare that with the view model's values.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Weave.Models;
using Weave.Tests.Shell;
using Weave.ViewModels;
using Weave.Views;

namespace Weave.Tests.Publish;

/// <summary>The profile editor (Tools > Profile Editor) and File > Publish, as the main window opens them.</summary>
public class ProfileEditorTests
{
    /// <summary>
    /// Joins the trimmed text of every TextBlock with spaces, so a dialog's message and its button
    /// caption come out as one string, as in "Successfully Created HTML File Ok".
    /// </summary>
    private static string Text(Window w) => string.Join(" ", w.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text?.Trim()));

    /// <summary>Starts what shows the window titled title, hands that window to use and waits for what was started;
    /// returns the text each window showed as it closed, by title.</summary>
    private static async Task<Dictionary<string, string>> Shown(Func<Task> start, string title, Action<Window> use)
    {
        // closed is keyed by title, so a later window with the same title replaces the earlier
        // entry.
        var (windows, closed) = (new List<Window>(), new Dictionary<string, string>());
        using (Control.LoadedEvent.AddClassHandler<Window>((w, _) =>
               {
                   windows.Add(w);
                   w.Closing += (_, _) => closed[w.Title!] = Text(w);
               }))
        {
            var task = start();
            ProgramTests.WaitFor(() => windows.Any(w => w.Title == title));
            use(windows.Single(w => w.Title == title));
            await ProgramTests.Run(task);
        }
        return closed;
    }

    /// <summary>
    /// Yields one entry per visual descendant, with null for any control that is not an editable
    /// field, so Contains can look for a property's value among all fields.
    /// </summary>
    private static object?[] Fields(Control view) => view.GetVisualDescendants().Select(v => v switch
    {
        TextBox t => t.Text, NumericUpDown n => n.Value, ComboBox c => c.SelectedItem, CheckBox c => c.IsChecked, _ => null,
    }).ToArray();

    [AvaloniaFact]
    public void The_editor_shows_the_pane_of_each_profile_type_bound_to_its_own_fields()
    {
        var vm = new ProfileEditorViewModel();
        var window = new Window { Content = new ProfileEditorView(), DataContext = vm };
        window.Show();
        ProgramTests.WaitFor(() => vm.AllPresentations.Length > 0);
        // n keeps counting across profiles, so each decimal property gets a value not used before.
        var n = 0m;
        foreach (var entry in PublishingProfileCache.Cache)
        {
            var properties = (vm.Profile = PublishingProfileCache.Create(x => x == entry, vm)!).Properties;
            // Only writable properties declared below PublishingProfileProperties, the fields
            // specific to each profile type.
            var own = properties.GetType().GetProperties().Where(p => p.CanWrite && p.DeclaringType != typeof(PublishingProfileProperties)).ToArray();
            foreach (var p in own.Where(p => p.PropertyType == typeof(decimal)))
                p.SetValue(properties, ++n);
            // Strings other than "(Auto)" become the extension plus the property name, a value
            // unique to that field.
            foreach (var p in own.Where(p => p.GetValue(properties) is string s && s != "(Auto)"))
                p.SetValue(properties, entry.Extension + p.Name);
            // Waits until every value set appears in some field of the window, which shows the
            // pane is bound to that profile's properties.
            ProgramTests.WaitFor(() => own.All(p => Fields(window).Contains(p.GetValue(properties))));
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task Publishing_with_a_program_that_cannot_be_started_reports_why_and_closes_the_progress_dialog()
    {
        var vm = ProgramTests.OpenWindow(out var main);
        var docs = vm.Settings.Documents!.Path;
        await System.IO.File.WriteAllTextAsync(Path.Combine(docs, "notes.md"), "# Notes\nSome text.");
        await ProgramTests.Run(vm.OpenFromPathAsync(Path.Combine(docs, "notes.md")));
        var pandoc = (PandocProfile)PublishingProfileCache.Create(x => x.Type == typeof(PandocProfile), vm)!;
        pandoc.Properties.CommandLine = Path.Combine(docs, "no-such-program");

        var shown = new List<string?>();
        using (Control.LoadedEvent.AddClassHandler<Window>((w, _) =>
               {
                   // Every window except the main one and the "Executing" progress window is
                   // recorded and closed at once, so the publish command can finish.
                   if (w == main || w.Title!.StartsWith("Executing")) return;
                   shown.Add(w.Title);
                   w.Close();
               }))
            await ProgramTests.Run(vm.PublishDocumentCommand.ExecuteAsync(pandoc));
        // The first window shown for a command line naming no existing file is the error dialog.
        Assert.Equal("Error", shown[0]);
        await ProgramTests.Run(vm.CloseCommand.ExecuteAsync(null));
        main.Close();
    }

    [AvaloniaFact]
    public async Task A_profile_made_and_saved_in_the_editor_is_listed_under_Publish_and_runs_from_both_with_progress()
    {
        var vm = ProgramTests.OpenWindow(out var main);
        var docs = vm.Settings.Documents!.Path;
        await System.IO.File.WriteAllTextAsync(Path.Combine(docs, "notes.md"), "# Notes\nSome text.");
        await ProgramTests.Run(vm.OpenFromPathAsync(Path.Combine(docs, "notes.md")));

        Window editorWindow = null!;
        await Shown(() => vm.ManageProfilesCommand.ExecuteAsync(null), "Profile Editor", w => editorWindow = w);
        var editor = (ProfileEditorViewModel)editorWindow.DataContext!;
        await Shown(() => editor.NewCommand.ExecuteAsync(null), "Select Profile Type",
            w => w.GetVisualDescendants().OfType<ListBox>().Single().SelectedItem = "Create Html Document");
        // Waits for the HTML pane's output-file box to show its default, then types the new name
        // into it.
        ProgramTests.WaitFor(() => editorWindow.GetVisualDescendants().OfType<TextBox>().Any(t => t.Text == "{auto}.html"));
        editorWindow.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == "{auto}.html").Text = "published.html";
        editor.Profile!.File = await ProgramTests.FileIn(vm, Path.Combine(vm.Settings.Profiles!.Path, "page.htmlprofile"));
        await ProgramTests.Run(editor.SaveCommand.ExecuteAsync(null));

        await ProgramTests.Run(vm.ReloadProfilesAsync());
        var listed = Assert.IsType<HtmlProfile>(vm.Exports.Single(x => x.FileName == "page"));
        Assert.Equal("published.html", listed.Properties.OutputFile);
        // Publishes the saved profile once from the Publish list and once from the editor,
        // deleting the output first so each run has to write it again.
        foreach (var run in new Func<Task>[] { () => vm.PublishDocumentCommand.ExecuteAsync(listed), () => editor.RunCommand.ExecuteAsync(null) })
        {
            var output = Path.Combine(docs, "published.html");
            System.IO.File.Delete(output);
            var closed = await Shown(run, "page", w => w.Close());
            // The progress window closes showing its last step, and the result dialog's text
            // includes its Ok caption.
            Assert.Equal(("Writing to File 75%", "Successfully Created HTML File Ok"), (closed["Executing page"], closed["page"]));
            Assert.Contains(">Notes</h1>", await System.IO.File.ReadAllTextAsync(output));
        }
        editorWindow.Close();
        await ProgramTests.Run(vm.CloseCommand.ExecuteAsync(null));
        main.Close();
    }
}
