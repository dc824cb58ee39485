/*
 * Commands behind the menus, context menus and inline link handlers of the main window. Most of
 * them act on SelectedDocument and return at once when none is selected. Insert commands pass the
 * new markdown to the document's Set. View toggles flip a Session flag, save the session, then
 * refresh with UpdateAll or a Session change notification. Link preview handlers fill
 * args.Preview, and click handlers edit args.Link and set args.Result. LoadSession restores open
 * files and themes, and RegisterLlmTools gives the chat its tools.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using AvaloniaEdit.TextMate;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TextMateSharp.Grammars;
using Weave.AI;
using Weave.AI.Storage;
using Weave.Models;
using Avalonia.Threading;
using Weave.Services;
using Weave.Utils;
using Weave.Controls;

namespace Weave.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    #region Context Menu Handlers

    /// <summary>
    /// Opens the scripture picker on a new link and inserts the link's markdown only when the
    /// picker returns true. A missing translation file or a cancelled dialog inserts nothing.
    /// </summary>
    [RelayCommand]
    private async Task InsertScripture()
    {
        if (SelectedDocument == null) { return; }
        var link = new ScriptureLink();
        if (await SelectScripture(link))
        {
            SelectedDocument.Document.Set(null, null, null, link.AsMarkdown());
        }
    }

    /// <summary>
    /// Works like InsertScripture but inserts the verse text instead of the link. After the picker
    /// confirms, the translation file is loaded again and the text for the chosen link is read from
    /// it.
    /// </summary>
    [RelayCommand]
    private async Task InsertScriptureText()
    {
        if (SelectedDocument == null) { return; }
        var link = new ScriptureLink();
        if (await SelectScripture(link))
        {
            // This is the same path rule as SelectScripture. If the file has gone missing since
            // the picker closed, nothing is inserted.
            var file = Path.Combine(Settings.Translations.Path, Path.ChangeExtension(Session.Translation, "xml"));
            if (File.Exists(file))
            {
                var document = ScriptureUtils.GetTranslation(file);
                if (document != null && link != null)
                {
                    var text = ScriptureUtils.GetText(document, Session.Translation, link);
                    SelectedDocument.Document.Set(null, null, null, text);
                }
            }
        }
    }

    /// <summary>
    /// Returns false without showing a dialog when no document is selected or the translation file
    /// is missing or fails to load. Otherwise it returns the dialog's result. Callers read the
    /// chosen reference from the same link object they passed in.
    /// </summary>
    private async Task<bool> SelectScripture(ScriptureLink link)
    {
        if (SelectedDocument == null) { return false; }

        // A translation named mytrans resolves to mytrans.xml in the translations folder.
        // ChangeExtension also replaces any extension the name already has.
        var file = Path.Combine(Settings.Translations.Path, Path.ChangeExtension(Session.Translation, "xml"));
        if (!File.Exists(file)) 
        { 
            return false; 
        }

        var document = ScriptureUtils.GetTranslation(file);
        if (document == null)
        {
            return false;
        }

        var dialog = new ScriptureEditorViewModel(document, link);
        return await DialogHelper.ShowWindowAsync(this, dialog, "Select Scripture");
    }

    /// <summary>
    /// A block that carries text is inserted directly. A null block, or one without text, leads to
    /// a file picker that opens at the blocks bookmark folder.
    /// </summary>
    [RelayCommand]
    private async Task InsertBlock(MarkdownBlock? block)
    {
        if (SelectedDocument == null) { return; }
        if (block?.Text != null)
        {
            SelectedDocument.Document.Set(null, null, null, block.Text);
            return;
        }

        var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Blocks?.Bookmark);
        var files = await DialogHelper.OpenFileDialogAsync(this, "Insert Block", false, folder);
        if (files != null && files.Any())
        {
            // Each chosen file is read whole, and the contents are joined with single newlines
            // into one insertion, so files A and B insert as A, a newline, then B.
            var inserts = new List<string>();
            foreach (var file in files)
            {
                await using (Stream stream = await file.OpenReadAsync())
                using (var reader = new StreamReader(stream))
                {
                    var content = await reader.ReadToEndAsync();
                    inserts.Add(content);
                }
            }
            SelectedDocument.Document.Set(null, null, null, string.Join("\n", inserts));
        }
    }

    /// <summary>
    /// Compiles before running. On failure the script's Result is shown as a message and nothing
    /// executes, unlike ExecuteScript below, which skips this step.
    /// </summary>
    [RelayCommand]
    private async Task RunScript(Script script)
    {
        if (SelectedDocument == null || script == null) { return; }
        if (!script.Compile())
        {
            await DialogHelper.ShowMessageAsync(script.Result);
            return;
        }

        await script.ExecuteAsync(this, SelectedDocument);
    }

    /// <summary>
    /// Each Manage command opens its editor window with this view model as parent and waits for it
    /// to close; the dialog's result is not used.
    /// </summary>
    [RelayCommand]
    private async Task ManageScripts()
    {
        var vm = new ScriptEditorViewModel() { ParentViewModel = this };
        await DialogHelper.ShowWindowAsync(this, vm, "Script Editor");
    }

    [RelayCommand]
    private async Task ManageFormulae()
    {
        var vm = new FormulaEditorViewModel() { ParentViewModel = this };
        await DialogHelper.ShowWindowAsync(this, vm, "Formula Editor");
    }

    [RelayCommand]
    private async Task ManageProfiles()
    {
        var vm = new ProfileEditorViewModel() { ParentViewModel = this };
        await DialogHelper.ShowWindowAsync(this, vm, "Profile Editor");
    }

    [RelayCommand]
    private async Task ManagePresentationTemplates()
    {
        var vm = new PresentationEditorViewModel() { ParentViewModel = this };
        await DialogHelper.ShowWindowAsync(this, vm, "Presentation Template Editor");
    }

    [RelayCommand]
    private async Task ManageThemes()
    {
        var vm = new ThemeEditorViewModel() { ParentViewModel = this };
        await DialogHelper.ShowWindowAsync(this, vm, "Theme Editor");
    }

    [RelayCommand]
    private async Task EditPreferences()
    {
        var vm = new PreferencesViewModel();
        await DialogHelper.ShowWindowAsync(this, vm, "Preferences", true);
    }

    /// <summary>
    /// Shows the name and version of the assembly that contains App.
    /// </summary>
    [RelayCommand]
    private Task ProgramInformation()
    {
        var name = typeof(App).Assembly.GetName();
        return DialogHelper.ShowMessageAsync($"{name.Name} {name.Version}", "App Information");
    }


    /// <summary>
    /// Runs the script as it is, with no compile step or error message first.
    /// </summary>
    [RelayCommand]
    private async Task ExecuteScript(Script? script)
    {
        if (script == null || SelectedDocument == null) { return; }

        await script.ExecuteAsync(this, SelectedDocument);
    }


    /// <summary>
    /// The runner reports its outcome through the callback, which overwrites result. The message
    /// shown after the window closes is that value, or an empty string if the callback never ran.
    /// </summary>
    [RelayCommand]
    private async Task PublishDocument(IPublishingProfile? profile)
    {
        if (profile == null || SelectedDocument == null) { return; }
        string? result = "";
        var vm = new ProfileRunnerViewModel(profile, SelectedDocument, r => result = r);
        await DialogHelper.ShowWindowAsync(this, vm, "Executing " + profile.FileName, true);
        await DialogHelper.ShowMessageAsync(result, profile.FileName ?? "");
    }

    /// <summary>
    /// _loadingSession stays true while the session, open files and theme are restored, and is
    /// cleared just before the final Session change notification.
    /// </summary>
    public async Task LoadSession()
    {
        _loadingSession = true;
        await Session.LoadAsync(this);
        // The app theme is applied as soon as the session is read, before any file is reopened.
        if (Application.Current is App app)
        {
            app.SetTheme(Session.AppTheme);
        }

        // Auto-open files from Session
        foreach (var file in Session.OpenFiles.ToArray())
        {
            // The loop runs over a copy of OpenFiles, so it is unaffected if OpenRecent changes
            // that list while reopening each path.
            await OpenRecent(new RecentFile() { FullPath = file });
        }
        if (!string.IsNullOrWhiteSpace(Session.ThemeName))
        {
            var bookmark = Settings.Themes;
            if (bookmark != null)
            {
                var folder = await DialogHelper.GetBookmarkFolderAsync(this, bookmark.Bookmark);
                if (folder != null)
                {
                    // The theme file is matched by name ignoring case, so ThemeName "dark" finds
                    // dark.css or Dark.CSS. The first match among the folder's items wins, and an
                    // item that is not a file yields null.
                    var file = await folder.GetItemsAsync().FirstOrDefaultAsync(
                        x => x.Name.Equals(Session.ThemeName + ".css", StringComparison.InvariantCultureIgnoreCase))
                        as IStorageFile;
                    if (file != null)
                    {
                        Theme.File = file;
                        await Theme.LoadAsync();
                        // Css takes the loaded theme's text, just as in SelectTheme.
                        Css = Theme.Css.Text;
                    }    
                }
            }
        }
        _loadingSession = false;
        OnPropertyChanged(nameof(Session));
    }

    /// <summary>
    /// Paths starting with # are anchors within the document and are shown as they are. Other paths
    /// have {blocks}, {profiles}, {themes} and {documents} replaced by the configured folder paths,
    /// so {blocks}/intro.md becomes the blocks path followed by /intro.md.
    /// </summary>
    [RelayCommand]
    private Task FileLinkPreview(LinkPreviewArguments<FileLink>? args)
    {
        if (args?.Link?.Path.StartsWith("#") ?? false)
        {
            args.Preview = args.Link.Path;
            return Task.CompletedTask;
        }
        string? path = args?.Link?.Path.Replace("{blocks}", Settings.Blocks.Path)
            .Replace("{profiles}", Settings.Profiles.Path)
            .Replace("{themes}", Settings.Themes.Path)
            .Replace("{documents}", Settings.Documents.Path);

        // A path that does not exist shows a not-found message that includes the resolved path.
        if (!File.Exists(path))
            args.Preview = "File not Found!\n\n" + path;
        else if (Path.GetExtension(path).ToLower().EndsWith("md"))
        {
            // The extension test lower-cases first, so .md and .MD both qualify. The preview keeps
            // at most the first 500 characters and adds "..." when the content was cut.
            var content = File.ReadAllText(path);
            if (content.Length > 500)
                content = content.Substring(0, 500) + "...";
            args.Preview = content;
        }
        else if (
            Path.GetExtension(path).ToLower().EndsWith("png") ||
            Path.GetExtension(path).ToLower().EndsWith("jpg") ||
            Path.GetExtension(path).ToLower().EndsWith("jpeg") ||
            Path.GetExtension(path).ToLower().EndsWith("bmp"))
        {
            // Images are loaded from the file and shown at no more than 500 by 500. A file with
            // any other extension leaves Preview as it was.
            var image = new Image() { Source = new Bitmap(path), MaxHeight = 500, MaxWidth = 500 };
            args.Preview = image;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The file link editor opens in the first folder found among these: the parent of the file the
    /// link resolves to, then the selected document's folder, then the documents bookmark folder.
    /// </summary>
    [RelayCommand]
    private async Task FileLinkClicked(LinkClickArguments<FileLink>? args)
    {
        if (SelectedDocument == null) { return;}
        if (args.Link == null) { return; }

        // Try to resolve the link path to an actual IStorageFile
        var resolved = await DialogHelper.GetRelativeFileAsync(this, args.Link.Path);

        IStorageFolder? folder = resolved != null 
            ? await resolved.GetParentAsync()
            : (SelectedDocument?.File != null ? await SelectedDocument.File.GetParentAsync() : await DialogHelper.GetBookmarkFolderAsync(this, Settings.Documents?.Bookmark));

        var vm = new FileLinkEditorViewModel(this, folder, false, args.Link.Path, args.Link.Text, args.Link.Inline);
        // A cancelled dialog or an empty selection leaves the link untouched. Otherwise only the
        // first chosen file is used, and Result becomes true only after the path, text and inline
        // flag are rewritten.
        if (!await DialogHelper.ShowWindowAsync(this, vm, "Edit File Link", true) || vm.Files.Count == 0) 
        {
            return;
        }
        var file = vm.Files[0];
        args.Link.Path = file.Path;
        args.Link.Text = file.FileName;
        args.Link.Inline = vm.Inline;
        args.Result = true;
    }

    /// <summary>
    /// Does nothing but show a message until the selected document has a local path.
    /// </summary>
    [RelayCommand]
    private async Task InsertFileLinks()
    {
        if (SelectedDocument == null) { return; }
        if (string.IsNullOrWhiteSpace(SelectedDocument.FullFileName))
        {
            await DialogHelper.ShowMessageAsync("Please save this file first");
            return;
        }

        // The picker starts in the document's folder, or at the documents bookmark when the
        // document has no file.
        var parent = SelectedDocument.File != null
            ? await SelectedDocument.File.GetParentAsync()
            : await DialogHelper.GetBookmarkFolderAsync(this, Settings.Documents?.Bookmark);
        var vm = new FileLinkEditorViewModel(this, parent, true, "", "", false);
        if (!await DialogHelper.ShowWindowAsync(this, vm, "Insert File Link", true) || vm.Files.Count == 0)
        {
            return;
        }
        // Each chosen file becomes one markdown link on its own line, and Inline adds the !
        // prefix. A file a.png at img/a.png therefore gives ![a.png](img/a.png).
        string bang = vm.Inline ? "!" : "";
        var links = vm.Files.Select(f => $"{bang}[{f.FileName}]({f.Path})");
        SelectedDocument.Document.Set(null, null, null, string.Join("\n", links));
    }

    /// <summary>
    /// This is the formula function used to determine the string value of an anchor link
    /// </summary>
    [RelayCommand]
    private Task AnchorLinkPreview(LinkPreviewArguments<AnchorLink>? args)
    {
        // The preview is the anchor name, or a placeholder when the link has none.
        args.Preview = args.Link?.Anchor ?? "(no anchor selected)";
        return Task.CompletedTask;
    }

    /// <summary>
    /// This is the anchor link clicked handler that brings up the anchor editor.
    /// </summary>
    [RelayCommand]
    private async Task AnchorLinkClicked(LinkClickArguments<AnchorLink>? args)
    {
        // The editor callback writes the edited label and anchor back into the link and sets
        // Result to true.
        if (SelectedDocument == null || args.Link == null) { return; }

        await EditAnchor(args.Link.Label, args.Link.Anchor, (l, a) =>
        {
            args.Link.Anchor = a;
            args.Link.Label = l;
            args.Result = true;
        });
    }

    /// <summary>
    /// Offers each heading of the selected document as a choice. A line starting with # keeps
    /// everything after its first space, so "## Intro Part" gives "Intro Part", while "#Intro" with
    /// no space gives an empty string. With no document the list is empty.
    /// </summary>
    public async Task EditAnchor(string? text, string? anchor, Action<string, string> action)
    {
        var headers = SelectedDocument?.GetMarkdown().Split("\n")
            .Where(x => x.StartsWith("#")).Select(x => string.Join(' ', x.Split(' ').Skip(1))).ToArray() ?? [];
        var editor = new AnchorEditorViewModel(headers, text, anchor, action);
        await DialogHelper.ShowWindowAsync(this, editor, "Select Item", true);
    }

    [RelayCommand]
    private async Task InsertAnchor()
    {
        if (SelectedDocument == null) { return; }
        // The current selection becomes the link text, and the callback inserts [text](#anchor)
        // with the values the editor passes back.
        await EditAnchor(SelectedDocument.Document.SelectedText, "", (text, anchor) =>
        {
            SelectedDocument.Document.Set(null, null, null, $"[{text}](#{anchor})");
        });
    }

    [RelayCommand]
    private async Task InsertUrl()
    {
        if (SelectedDocument == null) { return; }
        var text = SelectedDocument.Document.SelectedText;
        await SelectUrl(text, "https://", (display, url) =>
        {
            SelectedDocument.Document.Set(null, null, null, $"[{display}]({url})");
        }); 
    }

    private async Task SelectUrl(string text, string url, Action<string, string> action)
    {
        var editor = new UrlEditorViewModel(text, url, action);
        await DialogHelper.ShowWindowAsync(this, editor, "Insert Hyperlink", true);
    }

    /// <summary>
    /// This is the URL link preview formula function that defines how a UrlLink is displayed as a formatted inline.
    /// </summary>
    [RelayCommand]
    private Task UrlLinkPreview(LinkPreviewArguments<UrlLink>? args)
    {
        // The preview is the URL, or a placeholder when the link has none.
        args.Preview = args.Link?.Url ?? "(no url specified)";
        return Task.CompletedTask;
    }

    /// <summary>
    /// When you click on a URL link it brings up the editor.
    /// </summary>
    [RelayCommand]
    private async Task UrlLinkClicked(LinkClickArguments<UrlLink>? args)
    {
        if (SelectedDocument == null) { return; }
        // The editor opens with the link's current label and URL. Null values passed back are
        // stored as empty strings.
        await SelectUrl(args.Link.Label, args.Link.Url, (label, url) =>
        {
            args.Link.Url = url ?? "";
            args.Link.Label = label ?? "";
            args.Result = true;
        });
    }

    [RelayCommand]
    private Task FootnoteContentLinkClicked(LinkClickArguments<FootnoteContentLink> args)
    {
        // Moves the caret to just after the first occurrence of [^n] in the markdown. For number 3
        // found at offset 40 the caret lands at 44. When no document is selected the position is
        // null, null > -1 is false, and nothing moves.
        var target = "[^" + args.Link.Number + "]";
        var position = SelectedDocument?.GetMarkdown().IndexOf(target, StringComparison.Ordinal);
        if (position > -1)
            SelectedDocument.Document.Set(caret: position.Value + target.Length);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task FootnoteReferenceLinkClicked(LinkClickArguments<FootnoteReferenceLink> args)
    {
        // Finds the definition [^n]: and puts the caret one character past the colon. For [^3]: at
        // offset 100 that is 100 + 5 + 1 = 106, just after a following space.
        var target = "[^" + args.Link.Number + "]:";
        var position = SelectedDocument?.GetMarkdown().IndexOf(target, StringComparison.Ordinal);
        if (position > -1)
            SelectedDocument.Document.Set(caret: position.Value + target.Length + 1);
        return Task.CompletedTask;
    }

    [RelayCommand]
    private Task FootnoteReferenceLinkPreview(LinkPreviewArguments<FootnoteReferenceLink> args)
    {
        // The preview is the rest of the first line that starts with [^n]:, with the tag removed
        // and whitespace trimmed. A missing or blank definition gives a null preview.
        var tag = "[^" + args.Link.Number + "]:";
        var preview =
            SelectedDocument?.GetMarkdown().Split("\n")
            .FirstOrDefault(x => x.StartsWith(tag))?
            .Replace(tag, "").Trim() ?? "";
        
        args.Preview = string.IsNullOrWhiteSpace(preview) ? null : preview;
        return Task.CompletedTask;
    }

    #endregion


    #region Menu Handlers

    /// <summary>
    /// Picks a .css file from the themes bookmark and loads it. It stores the file's name without
    /// extension in the session and applies its CSS. The session is saved whenever the folder
    /// resolves, even if no file was chosen.
    /// </summary>
    [RelayCommand]
    private async Task SelectTheme()
    {
        var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Themes?.Bookmark);
        if (folder != null)
        {
            var themes = await DialogHelper.OpenFileDialogAsync(this, "Select Theme", false, folder, FileUtils.CssFiles);
            if (themes != null && themes.Any())
            {
                Theme.File = themes.First();
                await Theme.LoadAsync();
                Session.ThemeName = Path.GetFileNameWithoutExtension(Theme.File.Name);
                Css = Theme.Css.Text;
            }
            await Session.SaveAsync(this);
        }
    }

    [RelayCommand]
    private async Task SelectTranslation()
    {        
        // The translation is stored by file name alone, so choosing mytrans.xml stores mytrans.
        // SelectScripture later rebuilds the full path from the translations folder.
        var folder = await DialogHelper.GetFolderAsync(this, Settings.Translations.Path, true);
        if (folder != null)
        {
            var translations = await DialogHelper.OpenFileDialogAsync(this, "Select Translation", false, folder, FileUtils.XmlFiles);
            if (translations != null && translations.Any())
            {
                var filename = Path.GetFileNameWithoutExtension(translations.First().TryGetLocalPath());
                Session.Translation = filename;
                await Session.SaveAsync(this);
                UpdateAll();
            }
        }
    }

    [RelayCommand]
    private async Task SelectPresentationTemplate()
    {     
        var folder = await DialogHelper.GetFolderAsync(this, Settings.Presentations.Path, true);
        if (folder != null)
        {
            var templates = await DialogHelper.OpenFileDialogAsync(this, "Select Presentation Template", false, folder, FileUtils.TextFiles);
            // The pattern match needs a chosen file with a local path, so a cancelled dialog or a
            // file without a local path changes nothing.
            if (templates?.FirstOrDefault()?.TryGetLocalPath() is string filename)
            {
                Session.PresentationTemplate = Path.GetFileNameWithoutExtension(filename);
                await Session.SaveAsync(this);
                UpdateAll();
            }
        }
    }

    /// <summary>
    /// Each visibility toggle flips its flag, saves, and raises a Session change. When a pane
    /// becomes visible, the due time is set to DateTime.MinValue, which any comparison with the
    /// current time finds already past.
    /// </summary>
    [RelayCommand]
    private async Task OutlineVisible()
    {
        Session.OutlineVisible = !Session.OutlineVisible;
        await Session.SaveAsync(this);
        if (Session.OutlineVisible)
            _updateDue = DateTime.MinValue;
        OnPropertyChanged(nameof(Session));
    }

    [RelayCommand]
    private async Task PreviewVisible()
    {
        Session.PreviewVisible = !Session.PreviewVisible;
        await Session.SaveAsync(this);
        if (Session.PreviewVisible)
            _updateDue = DateTime.MinValue;
        OnPropertyChanged(nameof(Session));
    }

    [RelayCommand]
    private async Task ChatVisible()
    {
        Session.ChatVisible = !Session.ChatVisible;
        await Session.SaveAsync(this);
        OnPropertyChanged(nameof(Session));
    }

    /// <summary>
    /// Pane sizes arrive as nullable pixel values. Null is ignored, and any other value is stored
    /// as a fixed pixel GridLength, so 240 becomes 240 pixels.
    /// </summary>
    [RelayCommand]
    private async Task ChatSizeChanged(double? height)
    {
        if (!height.HasValue) { return; }
        Session.ChatHeight = new GridLength(height.Value, GridUnitType.Pixel);
        await Session.SaveAsync(this);
    }

    [RelayCommand]
    private async Task OutlineSizeChanged(double? width)
    {
        if (!width.HasValue) { return; }
        Session.OutlineWidth = new GridLength(width.Value, GridUnitType.Pixel);
        await Session.SaveAsync(this); 
    }

    [RelayCommand]
    private async Task PreviewSizeChanged(double? width)
    {
        if (!width.HasValue) { return; }
        Session.PreviewWidth = new GridLength(width.Value, GridUnitType.Pixel);
        await Session.SaveAsync(this); 
    }

    /// <summary>
    /// The level arrives as text, so "3" sets level 3. Text that does not parse changes nothing and
    /// saves nothing.
    /// </summary>
    [RelayCommand]
    private async Task SetOutlineLevel(string level)
    {
        if (int.TryParse(level, out var l))
        {
            Session.OutlineLevel = l;
            await Session.SaveAsync(this);
            UpdateAll();
        }
    }

    /// <summary>
    /// This toggle and the ones after it share one pattern: flip the flag, save the session, then
    /// call UpdateAll to rebuild the views that depend on it.
    /// </summary>
    [RelayCommand]
    private async Task ToggleCountVisible()
    {
        Session.CountVisible = !Session.CountVisible;
        await Session.SaveAsync(this);
        UpdateAll();
    }

    [RelayCommand]
    private async Task ToggleTargetVisible()
    {
        Session.TargetVisible = !Session.TargetVisible;
        await Session.SaveAsync(this);
        UpdateAll();
    }

    [RelayCommand]
    private async Task TogglePercentageVisible()
    {
        Session.PercentageVisible = !Session.PercentageVisible;
        await Session.SaveAsync(this);
        UpdateAll();
    }

    [RelayCommand]
    private async Task ToggleIncludeLinkedContent()
    {
        Session.IncludeLinkedContent = !Session.IncludeLinkedContent;
        await Session.SaveAsync(this);
        UpdateAll();
    }


    /// <summary>
    /// Builds the ObservableCollection of outline nodes that represents the current document
    /// </summary>
    public void BuildOutline(string text)
    {
        // The outline is rebuilt whole from the given text, down to the session's outline level,
        // and replaces the previous root.
        OutlineRoot = MarkdownOutlineBuilder.BuildOutline(text, Session.OutlineLevel);
    }

    /// <summary>
    /// The preview passes through an empty string before its old value returns, so the final
    /// assignment differs from the one before it.
    /// </summary>
    private void RefreshPreview()
    {
        var existing = Preview;
        Preview = "";
        Preview = existing;
    }


    [RelayCommand]
    private async Task ToggleIncludeText()
    {
        Session.IncludeText = !Session.IncludeText;
        await Session.SaveAsync(this);
        UpdateAll();
    }

    [RelayCommand]
    private async Task ToggleImplicitLineBreaks()
    {
        Session.ImplicitLineBreaks = !Session.ImplicitLineBreaks;
        await Session.SaveAsync(this);
        UpdateAll();
    }

    [RelayCommand]
    private async Task ToggleNotesVisible()
    {
        Session.NotesVisible = !Session.NotesVisible;
        await Session.SaveAsync(this);
        UpdateAll();
    }

    [RelayCommand]
    private async Task ToggleAlertsVisible()
    {
        Session.AlertsVisible = !Session.AlertsVisible;
        await Session.SaveAsync(this);
        UpdateAll(); 
    }
    
    [RelayCommand]
    private async Task ToggleSlidesVisible()
    {
        Session.SlidesVisible = !Session.SlidesVisible;
        await Session.SaveAsync(this);
        UpdateAll();
    }

    /// <summary>
    /// A null theme falls back to the default AppTheme value. The choice is saved first, then
    /// applied to the running App.
    /// </summary>
    [RelayCommand]
    private async Task SetTheme(AppTheme? theme)
    {
        Session.AppTheme = theme ?? default;
        await Session.SaveAsync(this);
        if (Application.Current is App app)
        {
            app.SetTheme(Session.AppTheme);
        }
    }

    [RelayCommand]
    private async Task ToggleSpelling()
    {
        Session.SpellingActive = !Session.SpellingActive;
        await Session.SaveAsync(this);
    }
    #endregion

    /// <summary>
    /// This method is called when one of the text editors has had a change to its text. In response we 
    /// update the UI.
    /// </summary>
    [RelayCommand]
    private async Task EditorChanged()
    {
        await UpdateAll();
    }


    #region LLM Tool Registration

    /// <summary>
    /// Adds every tool the chat can call, in this order: selection replacement and diff review,
    /// then document and attachment access, then rule-set management.
    /// </summary>
    private void RegisterLlmTools()
    {
        Chat.Tools.Add(BuildReplaceSelectionTool());
        Chat.Tools.Add(BuildShowDiffTool());
        Chat.Tools.Add(BuildProgressiveDiffReviewTool());
        Chat.Tools.Add(BuildGetDocumentTextTool());
        Chat.Tools.Add(BuildListAttachmentsTool());
        Chat.Tools.Add(BuildReadAttachmentTool());
        Chat.Tools.Add(BuildUpdateXlsxAttachmentTool());
        Chat.Tools.Add(BuildListRuleSetsTool());
        Chat.Tools.Add(BuildGetRuleSetTool());
        Chat.Tools.Add(BuildCreateRuleSetTool());
        Chat.Tools.Add(BuildUpdateRuleSetTool());
        Chat.Tools.Add(BuildSaveRuleSetAsTool());
        Chat.Tools.Add(BuildSwitchRuleSetTool());
        Chat.Tools.Add(BuildClearActiveRuleSetTool());
        Chat.Tools.Add(BuildDeleteRuleSetTool());
    }

    /// <summary>
    /// Matches a rule set by name ignoring case. The first match wins, and null means no rule set
    /// has that name.
    /// </summary>
    private RuleSet? FindRuleSet(string name)
    {
        return Chat.RuleSets.FirstOrDefault(r =>
            string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    #endregion
}
