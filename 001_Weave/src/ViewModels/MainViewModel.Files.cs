using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Weave.AI;
using Weave.AI.Tools;
using Weave.Controls;
using Weave.Models;
using Weave.Services;
using Weave.Utils;
namespace Weave.ViewModels
{
    public partial class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Rebuilds the whole Blocks tree. If no folder is found, Blocks becomes empty and the old
        /// tree is not kept.
        /// </summary>
        public async Task ReloadBlocksAsync()
        {
            var blocks = new ObservableCollection<MarkdownBlock>();
            var folder = await DialogHelper.GetFolderAsync(this, Settings.Blocks.Path);
            if (folder is not null)
            {
                await GetBlocksAsync(folder, blocks);
            }
            // The root is sorted by name once more, so folders and files mix at the top level.
            // Nested levels keep folders first.
            Blocks = new ObservableCollection<MarkdownBlock>(blocks.OrderBy(x => x.Name));
        }

        /// <summary>
        /// Recursive. At each level, subfolders are added before files, and each group is in name
        /// order. A folder entry has Items and no Text. A file entry has Text and
        /// InsertBlockCommand. Only names ending in ".md" are read, and that check is
        /// case-sensitive.
        /// </summary>
        async Task GetBlocksAsync(IStorageFolder folder, ObservableCollection<MarkdownBlock> snippets)
        {
            // Sorted once here, so both loops below see the items in name order.
            var items = await folder.GetItemsAsync().OrderBy(x => x.Name).ToListAsync();
            foreach (var item in items.OfType<IStorageFolder>())
            {
                // Entries that can't be resolved as folders are skipped.
                var sub = await folder.GetFolderAsync(item.Name);
                if (sub is not null)
                {
                    MarkdownBlock snippetFolder = new()
                    {
                        Name = item.Name,
                        Items = []
                    };
                    await GetBlocksAsync(sub, snippetFolder.Items);

                    snippets.Add(snippetFolder);
                }
            }

            foreach (var file in items.OfType<IStorageFile>().Where(x => x.Name.EndsWith(".md")))
            {
                MarkdownBlock snippetFile = new()
                {
                    Name = Path.GetFileNameWithoutExtension(file.Name)
                };
                await using var stream = await file.OpenReadAsync();
                using StreamReader reader = new(stream);
                snippetFile.Text = await reader.ReadToEndAsync();
                snippetFile.Command = InsertBlockCommand;
                snippets.Add(snippetFile);
            }
        }

        /// <summary>
        /// Only ".cs" files are read, with case. Each script is loaded before it is added, so if a
        /// load throws, the reload stops and Scripts is not replaced.
        /// </summary>
        public async Task ReloadScriptsAsync()
        {
            var scripts = new ObservableCollection<Script>();
            var folder = await DialogHelper.GetFolderAsync(this, Settings.Scripts.Path);
            if (folder is not null)
            {
                await foreach (var file in folder.GetItemsAsync().OfType<IStorageFile>().Where(x => x.Name.EndsWith(".cs")))
                {
                    Script script = new()
                    {
                        ViewModel = this,
                    };
                    script.File = file;
                    await script.LoadAsync();
                    scripts.Add(script);
                }
            }
            Scripts = new ObservableCollection<Script>(scripts.OrderBy(x => x.FileName));
        }

        public async Task ReloadProfilesAsync()
        {
            var exports = new ObservableCollection<IPublishingProfile>();
            var folder = await DialogHelper.GetFolderAsync(this, Settings.Profiles.Path);
            if (folder is not null)
            {
                await foreach (var file in folder.GetItemsAsync().OfType<IStorageFile>())
                {
                    // The profile type is picked by matching the file's extension, dot included
                    // and with case. Files that no profile type claims are skipped.
                    var profile = PublishingProfileCache.Create((pub) => pub.Extension.Equals(Path.GetExtension(file.Name)), this);
                    if (profile is not null)
                    {
                        profile.File = file;
                        await profile.LoadAsync();
                        exports.Add(profile);
                    }
                }
            }
            Exports = new ObservableCollection<IPublishingProfile>(exports.OrderBy(x => x.FileName));
        }

        /// <summary>
        /// An unset Chats path gives an empty list without asking for a folder. A template that
        /// fails to load is logged and skipped, so one bad file doesn't hide the rest.
        /// </summary>
        public async Task ReloadChatTemplatesAsync()
        {
            var templates = new ObservableCollection<ChatTemplate>();
            var path = Settings.Chats?.Path;
            var folder = string.IsNullOrEmpty(path) ? null : await DialogHelper.GetFolderAsync(this, path);
            if (folder is not null)
            {
                await foreach (var file in folder.GetItemsAsync().OfType<IStorageFile>())
                {
                    if (!file.Name.EndsWith(".chattemplate", StringComparison.OrdinalIgnoreCase))
                        continue;

                    try
                    {
                        ChatTemplate template = new()
                        {
                            ViewModel = this,
                            File = file
                        };
                        await template.LoadAsync();
                        templates.Add(template);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Failed to load chat template {file.Name}: {ex.Message}");
                    }
                }
            }
            ChatTemplates = new ObservableCollection<ChatTemplate>(templates.OrderBy(x => x.Caption));
        }

        [RelayCommand]
        async Task ManageChatTemplates()
        {
            await ShowChatEditorAsync(null);
        }

        [RelayCommand]
        async Task EditChatTemplate(ChatTemplate template)
        {
            await ShowChatEditorAsync(template);
        }

        /// <summary>
        /// A null initial opens the editor with no template. After the window closes, templates are
        /// reloaded so the menu shows any edits.
        /// </summary>
        async Task ShowChatEditorAsync(ChatTemplate initial)
        {
            if (Settings.Chats is null)
            {
                await DialogHelper.ShowMessageAsync("Set the Chats folder under Preferences first.", "Chat Templates");
                return;
            }

            ChatEditorViewModel editor = new()
            {
                ParentViewModel = this,
                Template = initial
            };
            await DialogHelper.ShowWindowAsync(this, editor, "Chat Templates", false);
            await ReloadChatTemplatesAsync();
        }

        [RelayCommand]
        async Task RunChatTemplate(ChatTemplate template)
        {
            if (template is null || SelectedDocument is null)
                return;

            // Engines are matched by exact name, with case.
            var descriptor = Chat.AvailableEngines.FirstOrDefault(e => e.Name == template.EngineName);
            if (descriptor is null)
            {
                await DialogHelper.ShowMessageAsync($"Chat template '{template.Caption}' refers to engine '{template.EngineName}', which is not available.", "Chat Templates");
                return;
            }

            // Creating the engine and overriding its model share one try, so a failure in either
            // is reported and nothing runs.
            ILlmEngine engine;
            try
            {
                engine = descriptor.Factory();
                if (!string.IsNullOrEmpty(template.ModelName))
                {
                    engine.Model = template.ModelName;
                }
            }
            catch (Exception ex)
            {
                await DialogHelper.ShowMessageAsync($"Could not initialise engine: {ex.Message}", "Chat Templates");
                return;
            }

            // The whole prompt goes out as one user message, with [DOCUMENTTEXT] replaced by the
            // current markdown. A null prompt sends an empty message.
            List<ChatMessage> messages = [new ChatMessage(ChatRole.User, (template.Prompt ?? string.Empty).Replace("[DOCUMENTTEXT]", SelectedDocument.GetMarkdown()))];
            // The spread copies Chat.Tools, so this run keeps the tool list as it was when the run
            // started.
            ChatRunTaskViewModel task = new(engine, messages, [.. Chat.Tools]);
            await DialogHelper.ShowWindowAsync(this, task, template.Caption, false);
            // The error is shown only when there is no result. A non-empty result is shown even if
            // an error was also set.
            if (task.Error is not null && string.IsNullOrEmpty(task.Result))
            {
                await DialogHelper.ShowMessageAsync(task.Error, template.Caption);
            }
            else
            {
                await DialogHelper.ShowMessageAsync(task.Result, template.Caption);
            }
        }

        [RelayCommand]
        async Task NewMarkdownDocument()
        {
            try
            {
                var doc = new MarkdownDocument
                {
                    ViewModel = this,
                };
                Documents.Add(doc);
                SelectedDocument = doc;
            }
            catch (Exception ex)
            {
                Logger.Send(ex);
            }
        }

        [RelayCommand]
        async Task Open()
        {
            // Creates the documents folder on first use, so the folder lookup below can find it.
            if (!Directory.Exists(Settings.Documents.Path))
            {
                Directory.CreateDirectory(Settings.Documents.Path);
            }

            // Once a file has been opened, later Opens start in that file's folder instead of the
            // settings path.
            var folder = _lastFolder ?? await DialogHelper.GetFolderAsync(this, Settings.Documents.Path);
            var files = await DialogHelper.OpenFileDialogAsync(this, "Open File", true, folder, FileUtils.MarkdownFiles);
            // Materialised once, so the picker result is not enumerated twice.
            var storageFiles = files as IStorageFile[] ?? files?.ToArray();
            // storageFiles is null only when files is null; files is tested first, so Any() never
            // runs on null.
            if (files is null || !storageFiles.Any())
            {
                return;
            }

            _lastFolder = await storageFiles.Last().GetParentAsync();

            MarkdownDocument last = SelectedDocument;
            foreach (var file in storageFiles)
            {
                var document = new MarkdownDocument
                {
                    File = file,
                    ViewModel = this
                };
                // Each document is added before it loads. If a load throws, the loop stops and the
                // selection is not changed.
                Documents.Add(document);
                await document.LoadAsync();
                last = document;
            }
            SelectedDocument = last;
        }

        [RelayCommand]
        async Task OpenRecent(RecentFile? recent)
        {
            if (recent == null) return;
            await OpenFromPathAsync(recent.FullPath);
        }

        /// <summary>
        /// A blank path, or one the dialog helper can't resolve to a file, does nothing. Open
        /// documents are matched against their local path, ignoring case; documents without a file
        /// never match.
        /// </summary>
        public async Task OpenFromPathAsync(string fullPath)
        {
            if (string.IsNullOrWhiteSpace(fullPath)) return;

            // If the document is already open, just select it.
            var existing = Documents.FirstOrDefault(d =>
                d.File != null &&
                string.Equals(d.File.TryGetLocalPath(), fullPath, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                SelectedDocument = existing;
                return;
            }

            var file = await DialogHelper.GetFileAsync(this, fullPath);
            if (file is null) return;

            var document = new MarkdownDocument
            {
                File = file,
                ViewModel = this
            };
            Documents.Add(document);
            await document.LoadAsync();
            SelectedDocument = document;
        }

        /// <summary>
        /// Returns false when nothing was saved (no document, or the dialog was cancelled), so
        /// Close can stop.
        /// </summary>
        [RelayCommand]
        async Task<bool> Save()
        {
            if (SelectedDocument is null)
                return false;

            if (SelectedDocument.File is null)
            {
                var folder = await DialogHelper.GetFolderAsync(this, Settings.Documents.Path);
                // An untitled document gets a suggested name built from its first line.
                var title = GetTitleFromFirstLine();

                var newFile = await DialogHelper.SaveFileDialogAsync(this, "Save File", folder, FileUtils.MarkdownFiles, title);
                if (newFile is null)
                    return false;

                SelectedDocument.File = newFile;
            }
            await SelectedDocument.SaveAsync();
            await UpdateSession(SelectedDocument);
            return true;

        }

        /// <summary>
        /// The suggested title is the first line. If it starts with '#', its first space-separated
        /// word is dropped, and links are replaced by their display text. For example, "## My
        /// Title" gives "My Title", but "#Title" gives "".
        /// </summary>
        string GetTitleFromFirstLine()
        {
            var text = SelectedDocument?.GetMarkdown().Split("\n").FirstOrDefault() ?? "";
            if (text.StartsWith("#")) text = string.Join(' ', text.Split(' ').Skip(1)); // Ignore leading '#'
            text = VariableLink.Regex.Replace(text, m => new VariableLink().Init(m).Display());
            text = WordCountLink.Regex.Replace(text, m => new WordCountLink().Init(m).Display());
            return text;
        }

        [RelayCommand]
        async Task CompareWith()
        {
            var fileToCompare = SelectedDocument?.File;
            if (fileToCompare is null)
                return;

            // The picker starts in the current file's folder and allows one file. A document with
            // no file can't be compared.
            var folder = await fileToCompare.GetParentAsync();
            var otherFiles = await DialogHelper.OpenFileDialogAsync(this, "Compare With...", false, folder, FileUtils.MarkdownFiles);
            var otherFile = otherFiles?.FirstOrDefault();
            if (otherFile is null)
                return;

            // Load the selected file's content
            string rightText;
            await using (var stream = await otherFile.OpenReadAsync())
            using (var reader = new StreamReader(stream))
            {
                rightText = await reader.ReadToEndAsync();
            }

            // Current editor text (unsaved edits included) on the left
            string leftText = SelectedDocument?.GetMarkdown() ?? "";

            var leftLabel = string.IsNullOrWhiteSpace(SelectedDocument?.FileName)
                ? "(current document)"
                : SelectedDocument!.FileName;

            var rightLabel = otherFile.Name;

            DiffViewerViewModel diff = new(leftText, rightText, leftLabel, rightLabel);
            await DialogHelper.ShowWindowAsync(this, diff, $"Compare: {leftLabel} vs {rightLabel}");
        }

        [RelayCommand]
        async Task SaveAs()
        {
            if (SelectedDocument is null)
                return;

            // An existing file name is offered first. The first-line title is used only for
            // untitled documents.
            string title = SelectedDocument.FileName;
            if (string.IsNullOrWhiteSpace(title))
            {
                title = GetTitleFromFirstLine();
            }
            var folder = await DialogHelper.GetFolderAsync(this, Settings.Documents.Path);
            var newFile = await DialogHelper.SaveFileDialogAsync(this, "Save File", folder, FileUtils.MarkdownFiles, title);
            if (newFile is null)
                return;

            SelectedDocument.File = newFile;
            await SelectedDocument.SaveAsync();
            await UpdateSession(SelectedDocument);
        }

        [RelayCommand]
        async Task Close()
        {
             // Captured before the prompt, because SelectedDocument can change while the dialog is
             // awaited.
             var doc = SelectedDocument;
            if (doc is null)
                return;

            if (doc.IsChanged)
            {
                var select = await DialogHelper.ShowYesNoCancelAsync("File is changed - save?", "Confirm");
                if (select == ButtonResult.Cancel)
                    return;

                if (select == ButtonResult.Yes)
                {
                    // Save must be applied to selected document, and only after that, close the document
                    var old = SelectedDocument;
                    SelectedDocument = doc;
                    var saved = await Save();

                    // The previous selection is put back. If the save was declined or cancelled,
                    // the document stays open.
                    SelectedDocument = old;
                    if (!saved)
                        return;
                }
            }

            // The index is taken before removal, so the document that moves into that slot is
            // selected. Closing the last of three (index 2) selects index 1.
            var index = Documents.IndexOf(doc);
            Documents.Remove(doc);
            // If a different document is still selected, the selection is left alone.
            if (SelectedDocument == doc || SelectedDocument is null)
            {
                SelectedDocument = Documents.Count > 0
                    ? Documents[Math.Min(index, Documents.Count - 1)]
                    : null;
            }
            await UpdateSession(null);
        }

        [RelayCommand]
        async Task Exit()
        {
            // The session is updated before the window closes.
            await UpdateSession(null);
            (DialogManager.GetTopLevelForContext(this) as Avalonia.Controls.Window)?.Close();
        }

        [RelayCommand]
        async Task InsertVariable()
        {
            if (SelectedDocument is null)
                return;

            // Picks the lowest unused default name: with Variable1 and Variable2 present, a new
            // one is Variable3.
            var existingNames = VariableLink.Regex.Matches(SelectedDocument.GetMarkdown()).Select(x => x.Groups["name"].Value).ToArray();
            int index = 1;
            while (existingNames.Contains($"Variable{index}")) index++;
            var selection = SelectedDocument.Document.SelectedText;

            // A selected variable link is edited in place. Its own name is left out of the
            // conflict list, so it can keep that name.
            var link = VariableLink.Regex.Match(selection) is { Success: true } match
                ? new VariableLink().Init(match)
                : new VariableLink { Name = $"Variable{index}", Type = VariableType.String, Value = "" };
            if (await EditVariable(link, existingNames.Where(x => !x.Equals(link.Name)), true))
            {
                Console.WriteLine($"InsertVariable: Caret={SelectedDocument.Document.Caret},  Selection={SelectedDocument.Document.Selection}");
                // The editor text is changed on the UI thread.
                await Dispatcher.UIThread.InvokeAsync(() => SelectedDocument.Document.Set(null, null, null, link.AsMarkdown()));
            }
        }

        [RelayCommand]
        Task VariableLinkPreview(LinkPreviewArguments<VariableLink> args)
        {
            args.Preview = args.Link?.Name ?? "(Unknown Variable)";
            return Task.CompletedTask;
        }

        [RelayCommand]
        async Task VariableLinkClicked(LinkClickArguments<VariableLink> args)
        {
            if (SelectedDocument is null)
                return;

            // No other names are passed here, unlike InsertVariable.
            args.Result = await EditVariable(args.Link, [], false);
        }

        Task<bool> EditVariable(VariableLink link, IEnumerable<string> others, bool creating)
        {
            VariableEditorViewModel editor = new(link, others, creating);
            return DialogHelper.ShowWindowAsync(this, editor, "Edit Variable", true);
        }

        [RelayCommand]
        async Task InsertWordCount()
        {
            if (SelectedDocument is null)
                return;

            var selection = SelectedDocument.Document.SelectedText;

            var link = WordCountLink.Regex.Match(selection) is { Success: true } match
                ? new WordCountLink().Init(match)
                : new WordCountLink();
            if (await EditWordCount(link))
            {
                await Dispatcher.UIThread.InvokeAsync(() => SelectedDocument.Document.Set(null, null, null, link.AsMarkdown()));
            }
        }

        [RelayCommand]
        Task WordCountLinkPreview(LinkPreviewArguments<WordCountLink> args)
        {
            args.Preview = args.Link?.Value.ToString() ?? "(Unknown WordCount)";
            return Task.CompletedTask;
        }

        [RelayCommand]
        async Task WordCountLinkClicked(LinkClickArguments<WordCountLink> args)
        {
            if (SelectedDocument is null)
                return;

            args.Result = await EditWordCount(args.Link);
        }

        Task<bool> EditWordCount(WordCountLink link)
        {
            WordCountEditorViewModel editor = new(link);
            return DialogHelper.ShowWindowAsync(this, editor, "Edit Word Count", true);
        }



        [RelayCommand]
        async Task InsertFormula()
        {
            if (SelectedDocument is null)
                return;

            var link = new FormulaLink();

            // The dialog writes the chosen formula and values into link, and the link is inserted
            // only when the dialog returns true.
            FormulaSelectionViewModel selection = new(link, SelectedDocument?.GetVariables() ?? []);
            if (await DialogHelper.ShowWindowAsync(this, selection, "Select Formula", true))
            {
                SelectedDocument?.Document.Set(null, null, null, link.AsMarkdown());
            }
        }

        [RelayCommand]
        Task FormulaPreview(LinkPreviewArguments<FormulaLink> args)
        {
            args.Preview = args.Link?.Name ?? "Unknown Formula";
            return Task.CompletedTask;
        }

        [RelayCommand]
        async Task FormulaClick(LinkClickArguments<FormulaLink> args)
        {
            if (SelectedDocument is null)
                return;

            FormulaSelectionViewModel selection = new(args.Link, SelectedDocument?.GetVariables() ?? []);
            // The dialog edits args.Link in place. Result tells the caller whether the link was
            // accepted.
            args.Result = await DialogHelper.ShowWindowAsync(this, selection, "Select Formula", true);
        }

        [RelayCommand]
        Task ScriptureLinkPreview(LinkPreviewArguments<ScriptureLink> args)
        {
            // The translation file is the Translations path joined with Session.Translation plus
            // ".xml", e.g. "abc" becomes "abc.xml". If it is missing, Preview stays unset.
            string xmlPath = Path.Combine(Settings.Translations.Path, Path.ChangeExtension(Session.Translation, "xml"));
            if (File.Exists(xmlPath))
            {
                var xdoc = ScriptureUtils.GetTranslation(xmlPath);
                if (xdoc is not null && args.Link is not null)
                {
                    args.Preview = ScriptureUtils.GetText(xdoc, Session.Translation, args.Link);
                }
            }
            return Task.CompletedTask;
        }

        [RelayCommand]
        async Task ScriptureLinkClicked(LinkClickArguments<ScriptureLink> args)
        {
            if (SelectedDocument is null)
                return;

            args.Result = await SelectScripture(args.Link);
        }
    }
}
