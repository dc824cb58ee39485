/*
 * Wraps Avalonia storage and dialog services for view models: a context object is resolved to its
 * TopLevel's storage provider, which then opens bookmarks, paths, pickers and message boxes. File
 * locations are turned into a portable form prefixed with a tag such as "{blocks}" and back again.
 * Both directions try each bookmarked settings folder in one fixed order, and the first match
 * wins. Dialog content is picked by the view model's interface. Each builder gets a close callback
 * that stores a boolean in a local of ShowWindowAsync, then closes either an owned window or a
 * DialogHost overlay.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using DialogHostAvalonia;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Weave.Models;
using Weave.ViewModels;

namespace Weave.Services;

public static class DialogHelper
{
    /// <summary>
    /// Breadth-first search below root for an item whose path string equals the target's. A false
    /// result means "not found within the limits", not "absent". maxItems counts every enumerated
    /// item, files and folders alike. Root is depth 0, so with maxDepth 64 a folder at depth 64 is
    /// still listed, while its subfolders at 65 are dequeued and skipped.
    /// </summary>
    public static async Task<bool> ContainsFileAsync(
        IStorageFolder root,
        IStorageFile target,
        System.Threading.CancellationToken ct,
        int  maxItems = 10_000,
        int  maxDepth = 64)
    {
        string targetKey = CanonicalKey(target);

        var queue = new System.Collections.Generic.Queue<(IStorageFolder folder, int depth)>();
        queue.Enqueue((root, 0));

        int seen = 0;
        while (queue.Count > 0)
        {
            // Cancellation is checked once per folder here and again per item below, so one very
            // large folder listing can still be interrupted.
            ct.ThrowIfCancellationRequested();
            var (folder, depth) = queue.Dequeue();
            if (depth > maxDepth) continue;

            await foreach (var item in folder.GetItemsAsync())
            {
                ct.ThrowIfCancellationRequested();
                // Pre-increment means that, with the default of 10,000, the 10,001st item returns
                // false before it is compared.
                if (++seen > maxItems) return false;

                if (System.StringComparer.Ordinal.Equals(CanonicalKey(item), targetKey))
                    return true;

                // Subfolders are queued rather than recursed into, so shallower matches are found
                // before deeper ones.
                if (item is IStorageFolder sub)
                    queue.Enqueue((sub, depth + 1));
            }
        }

        return false;
    }

    /// <summary>
    /// Both sides of the comparison come from this one key, the item's Path URI as a string. The
    /// same file reached through a differently spelled URI will therefore not match.
    /// </summary>
    private static string CanonicalKey(IStorageItem item)
        => item.Path.ToString();

    /// <summary>
    /// Produces a tag-prefixed path when the file lies under the given bookmarked folder. Returns
    /// null when the bookmark is null or cannot be opened, or when the file's URI does not start
    /// with the folder's.
    /// </summary>
    private static async Task<string?> GetRelativePathAsync(
        ViewModelBase viewModel,
        BookmarkFolder? bookmark,
        IStorageFile file,
        string tag)
    {
        string? result = null;

        var folder = await viewModel.GetBookmarkFolderAsync(bookmark?.Bookmark);
        if (folder == null)
        {
            return result;
        }

        // The folder URI has its "/tree/" segment rewritten to "/document/" so it can be
        // prefix-matched against file URIs. A path without "/tree/" passes through unchanged.
        var root = folder.Path.ToString().Replace("/tree/", "/document/");
        if (file.Path.ToString().StartsWith(root))
        {
            result = file.Path.ToString().Substring(root.Length);
            // The remainder is unescaped before joining, so percent-encoded characters such as %20
            // appear literally after the tag.
            result = System.IO.Path.Combine(tag, System.Uri.UnescapeDataString(result));
        }

        return result;
    }

    /// <summary>
    /// Folders are tried in the order Blocks, Profiles, Themes, Presentations, Dictionaries,
    /// Documents. If two of them nest, the earlier one supplies the tag.
    /// </summary>
    public static async Task<string> GetRelativePathAsync(
        ViewModelBase viewModel,
        IStorageFile file)
    {
        string? result = await GetRelativePathAsync(viewModel, viewModel.Settings.Blocks, file, "{blocks}");
        result ??= await GetRelativePathAsync(viewModel, viewModel.Settings.Profiles, file, "{profiles}");
        result ??= await GetRelativePathAsync(viewModel, viewModel.Settings.Themes, file, "{themes}");
        result ??= await GetRelativePathAsync(viewModel, viewModel.Settings.Presentations, file, "{presentations}");
        result ??= await GetRelativePathAsync(viewModel, viewModel.Settings.Dictionaries, file, "{dictionaries}");
        result ??= await GetRelativePathAsync(viewModel, viewModel.Settings.Documents, file, "{documents}");
        // When no bookmarked folder contains the file, the full URI string is returned, so the
        // result is never null.
        result ??= file.Path.ToString();

        return result;
    }

    /// <summary>
    /// Inverse of the tag form for one folder; names not starting with this tag return null at
    /// once. The name is split on both '/' and the platform separator, and the first component (the
    /// tag) is dropped. Each remaining component is looked up by exact name. For example,
    /// "{themes}/dark/main.xml" walks into "dark" and returns "main.xml".
    /// </summary>
    private static async Task<IStorageFile?> GetRelativeFileAsync(
        ViewModelBase viewModel,
        BookmarkFolder? bookmark,
        string tag,
        string filename)
    {
        if (!filename.StartsWith(tag))
            return null;

        var folder = await viewModel.GetBookmarkFolderAsync(bookmark?.Bookmark);
        if (folder == null)
            return null;

        var components = filename.Split('/', System.IO.Path.DirectorySeparatorChar).Skip(1).ToArray();
        foreach (var comp in components)
        {
            // Each step lists the current folder and takes the first child whose name matches
            // exactly, which is a case-sensitive ordinal comparison.
            var child = await folder.GetItemsAsync().FirstOrDefaultAsync(x => x.Name.Equals(comp));

            // The first file met is returned even if more components follow. If every component is
            // a folder, the loop ends and null is returned.
            if (child is IStorageFile file)
                return file;

            if (child is not IStorageFolder next)
                return null;

            folder = next;
        }

        return null;
    }

    /// <summary>
    /// Uses the same tag order as GetRelativePathAsync, but only the folder whose tag prefixes the
    /// name is opened. A full-URI string from the fallback there yields null here.
    /// </summary>
    public static async Task<IStorageFile?> GetRelativeFileAsync(
        ViewModelBase viewModel,
        string filename)
    {
        var file = await GetRelativeFileAsync(viewModel, viewModel.Settings.Blocks, "{blocks}", filename);
        file ??= await GetRelativeFileAsync(viewModel, viewModel.Settings.Profiles, "{profiles}", filename);
        file ??= await GetRelativeFileAsync(viewModel, viewModel.Settings.Themes, "{themes}", filename);
        file ??= await GetRelativeFileAsync(viewModel, viewModel.Settings.Presentations, "{presentations}", filename);
        file ??= await GetRelativeFileAsync(viewModel, viewModel.Settings.Dictionaries, "{dictionaries}", filename);
        file ??= await GetRelativeFileAsync(viewModel, viewModel.Settings.Documents, "{documents}", filename);
        return file;
    }

    /// <summary>
    /// Returns null when there is no context or it has no TopLevel. The storage helpers below then
    /// return null instead of throwing.
    /// </summary>
    private static IStorageProvider? GetStorageProvider(object? context)
    {
        if (context == null)
        {
            return null;
        }

        TopLevel? topLevel = DialogManager.GetTopLevelForContext(context);
        if (topLevel == null)
        {
            return null;
        }

        return topLevel.StorageProvider;
    }

    /// <summary>
    /// The filename is passed straight to the provider's path lookup, with no tag handling.
    /// </summary>
    public static async Task<IStorageFile?> GetFileAsync(
        this object? context,
        string filename)
    {
        var storageProvider = GetStorageProvider(context);
        if (storageProvider == null)
        {
            return null;
        }

        return await storageProvider.TryGetFileFromPathAsync(filename);
    }

    /// <summary>
    /// A null bookmark returns before any provider lookup; otherwise the stored bookmark string is
    /// reopened as a file.
    /// </summary>
    public static async Task<IStorageFile?> GetBookmarkFileAsync(
        this object? context,
        string? bookmark)
    {
        if (bookmark == null)
        {
            return null;
        }

        var storageProvider = GetStorageProvider(context);
        if (storageProvider == null)
        {
            return null;
        }

        return await storageProvider.OpenFileBookmarkAsync(bookmark);
    }

    /// <summary>
    /// Same flow as GetBookmarkFileAsync, reopening a folder bookmark. GetRelativePathAsync and
    /// GetRelativeFileAsync depend on it through the view model.
    /// </summary>
    public static async Task<IStorageFolder?> GetBookmarkFolderAsync(
        this object? context,
        string? bookmark)
    {
        if (bookmark == null)
        {
            return null;
        }

        var storageProvider = GetStorageProvider(context);
        if (storageProvider == null)
        {
            return null;
        }

        return await storageProvider.OpenFolderBookmarkAsync(bookmark);
    }

    /// <summary>
    /// Resolves a platform well-known folder, or null when no storage provider is reachable.
    /// </summary>
    public static async Task<IStorageFolder?> GetFolderAsync(
        this object? context,
        WellKnownFolder folder)
    {
        var storageProvider = GetStorageProvider(context);
        if (storageProvider == null)
        {
            return null;
        }

        return await storageProvider.TryGetWellKnownFolderAsync(folder);
    }

    /// <summary>
    /// Returns the folder if it already exists, or null when it is missing and create is false.
    /// Otherwise the path is rebuilt from the filesystem root, creating each missing segment in
    /// turn.
    /// </summary>
    public static async Task<IStorageFolder?> GetFolderAsync(
        this object? context,
        string folder,
        bool create = true)
    {
        var provider = GetStorageProvider(context);
        if (provider == null)
        {
            return null;
        }

        var result = await provider.TryGetFolderFromPathAsync(folder);
        if (result != null || !create)
        {
            return result;
        }

        // The path is made absolute so the segments can be cut after its root and split on the
        // platform separator, dropping empty entries. For example, "/a/b" gives root "/" and parts
        // ["a","b"].
        folder = System.IO.Path.GetFullPath(folder);
        string[] parts = folder.Substring(System.IO.Path.GetPathRoot(folder)?.Length ?? 0).Split(System.IO.Path.DirectorySeparatorChar, System.StringSplitOptions.RemoveEmptyEntries);
        if (!System.IO.Path.IsPathRooted(folder))
        {
            throw new System.ArgumentException("Path must be rooted (absolute).");
        }

        // Start from root folder, e.g. "C:"
        string rootPath = System.IO.Path.GetPathRoot(folder)!;
        // If the root itself cannot be opened, null is returned before anything is created.
        var currentFolder = await provider.TryGetFolderFromPathAsync(rootPath);
        if (currentFolder == null)
        {
            return null;
        }

        foreach (var part in parts)
        {
            // A null lookup means the segment does not exist, so it is created and becomes the
            // next parent.
            var subfolder = await currentFolder.GetFolderAsync(part);
            if (subfolder == null)
                currentFolder = await currentFolder.CreateFolderAsync(part);
            else
                currentFolder = subfolder;
        }

        return currentFolder;
    }

    /// <summary>
    /// Single-selection folder picker. Returns null when the user cancels (empty list) or no
    /// TopLevel is found. Unlike the storage helpers, a null context throws.
    /// </summary>
    public static async Task<IStorageFolder?> OpenFolderDialogAsync(
        this object context,
        string title,
        IStorageFolder? location)
    {
        if (context == null)
        {
            throw new System.ArgumentNullException(nameof(context));
        }

        TopLevel? topLevel = DialogManager.GetTopLevelForContext(context);
        if (topLevel != null)
        {
            var provider = topLevel.StorageProvider;
            var folders = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions()
            {
                SuggestedStartLocation = location,
                AllowMultiple = false,
                Title = title
            });
            return folders.FirstOrDefault();
        }
        return null;
    }

    /// <summary>
    /// Returns the picker's file list as is, which is empty on cancel. Returns null when the
    /// context has no TopLevel.
    /// </summary>
    public static async Task<IEnumerable<IStorageFile>?> OpenFileDialogAsync(
        this object context,
        string title,
        bool allowMultiple,
        IStorageFolder? location = null,
        params FilePickerFileType[] types)
    {
        if (context == null)
        {
            throw new System.ArgumentNullException(nameof(context));
        }

        TopLevel? topLevel = DialogManager.GetTopLevelForContext(context);
        if (topLevel != null)
        {
            var provider = topLevel.StorageProvider;
            return await provider.OpenFilePickerAsync(new FilePickerOpenOptions()
            {
                SuggestedStartLocation = location,
                AllowMultiple = allowMultiple,
                FileTypeFilter = types,
                Title = title
            });
        }
        return null;
    }

    /// <summary>
    /// The one file type drives both the offered choice and the default extension. A first pattern
    /// of "*.txt" gives ".txt", and a type without patterns gives "".
    /// </summary>
    public static async Task<IStorageFile?> SaveFileDialogAsync(
        this object context,
        string title,
        IStorageFolder? location,
        FilePickerFileType filetype,
        string? suggestedName
    )
    {
        if (context == null)
        {
            throw new System.ArgumentNullException(nameof(context));
        }

        TopLevel? topLevel = DialogManager.GetTopLevelForContext(context);
        if (topLevel != null)
        {
            var provider = topLevel.StorageProvider;
            var options = new FilePickerSaveOptions()
            {
                SuggestedStartLocation = location,
                Title = title,
                FileTypeChoices = [filetype],
                SuggestedFileName = suggestedName,
                SuggestedFileType = filetype,
                ShowOverwritePrompt = true,
                DefaultExtension = System.IO.Path.GetExtension(filetype.Patterns?.FirstOrDefault() ?? "")
            };
            return await provider.SaveFilePickerAsync(options);
        }
        return null;
    }

    /// <summary>
    /// Runs through the UI dispatcher so background work can call it, as BuildTaskControl's error
    /// handler does. A newline is appended to the message.
    /// </summary>
    public static async Task ShowMessageAsync(string message, string? caption = null)
    {
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => MessageBoxManager.GetMessageBoxStandard(
            caption ?? "Message",
            $"{message}\n",
            ButtonEnum.Ok,
            Icon.None,
            null,
            WindowStartupLocation.CenterScreen).ShowAsync());
    }

    /// <summary>
    /// Unlike ShowMessageAsync this is not dispatched. It returns which of Yes, No or Cancel was
    /// chosen.
    /// </summary>
    public static async Task<ButtonResult> ShowYesNoCancelAsync(string message, string? caption = null)
    {
        return await MessageBoxManager.GetMessageBoxStandard(
            caption ?? "Message",
            message,
            ButtonEnum.YesNoCancel,
            Icon.None,
            null,
            WindowStartupLocation.CenterScreen).ShowAsync();
    }

    /// <summary>
    /// ViewLocator maps the view model to its view. Null means no view exists, and no frame is
    /// built.
    /// </summary>
    private static Control? BuildStandardControl(ViewModelBase viewModel, string title, System.Action doClose)
    {
        var locator = new ViewLocator();
        var content = locator.Build(viewModel);
        if (content == null)
        {
            return null;
        }
        return WrapControl(content, title, doClose);
    }

    /// <summary>
    /// Lays the content out in row 1 across both columns, with row 0 holding the title and a Close
    /// button. Both appear only for a non-blank title, so callers passing "" get no in-content way
    /// to close.
    /// </summary>
    private static Control? WrapControl(Control content, string title, System.Action doClose)
    {
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
        grid.Margin = new Avalonia.Thickness(5);

        content.SetValue(Grid.RowProperty, 1);
        content.SetValue(Grid.ColumnProperty, 0);
        content.SetValue(Grid.ColumnSpanProperty, 2);
        grid.Children.Add(content);

        if (!string.IsNullOrWhiteSpace(title))
        {
            Label label = new()
            {
                Content = title,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(5)
            };
            label.SetValue(Grid.RowProperty, 0);
            label.SetValue(Grid.ColumnProperty, 0);
            grid.Children.Add(label);

            Button button = new()
            {
                Content = "Close",
                Margin = new Avalonia.Thickness(5),
                Padding = new Avalonia.Thickness(5, 2, 5, 2)
            };
            button.Command = new AsyncRelayCommand(async () =>
            {
                // The Close button runs the callback unchanged; for selections that callback
                // reports false.
                doClose();
            });
            button.SetValue(Grid.RowProperty, 0);
            button.SetValue(Grid.ColumnProperty, 1);
            grid.Children.Add(button);
        }

        return grid;
    }

    /// <summary>
    /// Closes as soon as the view model accepts the selected string. Selected receives null when
    /// nothing, or a non-string item, is selected.
    /// </summary>
    private static Control? BuildSelectionControl(ISelectionViewModel viewModel, string title, System.Action<bool> doClose)
    {
        var listBox = new ListBox()
        {
            ItemsSource = viewModel.Items
        };
        listBox.SelectionChanged += (sender, args) =>
        {
            if (viewModel.Selected(listBox.SelectedItem as string))
            {
                // Text is set before closing so the awaiting caller can read the chosen value.
                viewModel.Text = listBox.SelectedItem as string ?? "";
                doClose(true);
            }
        };
        // Closing through the title's Close button reports false.
        return WrapControl(listBox, title, () => doClose(false));
    }

    /// <summary>
    /// Content sits in row 1 across three columns, with OK and Cancel in row 2, columns 1 and 2.
    /// The view model's Ok and Cancel can keep the dialog open by returning false.
    /// </summary>
    private static Control? BuildOkCancelControl(IDialogViewModel viewModel, string title, System.Action<bool> doClose)
    {
        var locator = new ViewLocator();
        var content = locator.Build(viewModel);
        if (content == null)
        {
            return null;
        }

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
        grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        grid.Margin = new Avalonia.Thickness(5);

        content.SetValue(Grid.RowProperty, 1);
        content.SetValue(Grid.ColumnProperty, 0);
        content.SetValue(Grid.ColumnSpanProperty, 3);
        grid.Children.Add(content);

        if (!string.IsNullOrWhiteSpace(title))
        {
            Label label = new()
            {
                Content = title,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            label.SetValue(Grid.RowProperty, 0);
            label.SetValue(Grid.ColumnProperty, 0);
            label.SetValue(Grid.ColumnSpanProperty, 3);
            grid.Children.Add(label);
        }

        Button okButton = new()
        {
            Content = "OK",
            Margin = new Avalonia.Thickness(5, 5, 0, 0),
            Padding = new Avalonia.Thickness(10, 5, 10, 5)
        };
        okButton.Command = new AsyncRelayCommand(async () =>
        {
            if (await viewModel.Ok())
            {
                doClose(true);
            }
        });
        okButton.SetValue(Grid.RowProperty, 2);
        okButton.SetValue(Grid.ColumnProperty, 1);
        grid.Children.Add(okButton);

        Button cancelButton = new()
        {
            Content = "Cancel",
            Margin = new Avalonia.Thickness(5, 5, 0, 0),
            Padding = new Avalonia.Thickness(10, 5, 10, 5)
        };
        cancelButton.Command = new AsyncRelayCommand(async () =>
        {
            if (await viewModel.Cancel())
            {
                doClose(false);
            }
        });
        cancelButton.SetValue(Grid.RowProperty, 2);
        cancelButton.SetValue(Grid.ColumnProperty, 2);
        grid.Children.Add(cancelButton);

        return grid;
    }

    /// <summary>
    /// Runs the view model's work on the thread pool once the view is shown. It then closes whether
    /// the work succeeded or failed, with any exception message shown first.
    /// </summary>
    private static Control? BuildTaskControl(ITaskViewModel viewModel, string title, System.Action doClose)
    {
        var locator = new ViewLocator();
        var content = locator.Build(viewModel);
        if (content == null)
        {
            return null;
        }

        int started = 0;
        content.AttachedToVisualTree += async (sender, args) =>
        {
            // The exchange flag lets only the first attachment start the work. Detaching and
            // reattaching the view would otherwise run it again.
            if (Interlocked.Exchange(ref started, 1) == 1)
                return;
            try
            {
                await Task.Run(viewModel.Run);
            }
            catch (Exception e)
            {
                await ShowMessageAsync(e.Message, "Error");
            }
            // The close callback is invoked through the UI dispatcher because it touches the
            // window or dialog host.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(doClose);
        };

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Star });
        grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Star });
        grid.Margin = new Avalonia.Thickness(5);

        content.SetValue(Grid.RowProperty, 1);
        content.SetValue(Grid.ColumnProperty, 0);
        grid.Children.Add(content);

        if (!string.IsNullOrWhiteSpace(title))
        {
            Label label = new()
            {
                Content = title,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center
            };
            label.SetValue(Grid.RowProperty, 0);
            label.SetValue(Grid.ColumnProperty, 0);
            grid.Children.Add(label);
        }

        return grid;
    }

    /// <summary>
    /// If the context resolves to a Window, a new window centred on it hosts the content; otherwise
    /// the content is shown in a DialogHost. Dialog and selection views return the callback's
    /// result. In an owned window a task view returns false, and other views return true at once.
    /// </summary>
    public static async Task<bool> ShowWindowAsync(
        this object? context,
        ViewModelBase viewModel,
        string title,
        bool sizetofit = false,
        bool showFooter = true)
    {
        var result = false;
        var topLevel = DialogManager.GetTopLevelForContext(context) as Window;
        if (topLevel != null)
        {
            var window = new Window()
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Title = title,
                DataContext = viewModel,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };

            // In the window path the builders get "" as title, so no header row is built and the
            // window's Title shows it. Selection views are the exception: they still get a header
            // and a Close button.
            Control? content = viewModel switch
            {
                IDialogViewModel dialogViewModel => BuildOkCancelControl(dialogViewModel, "", r =>
                {
                    result = r;
                    window.Close();
                }),
                ISelectionViewModel selectionViewModel => BuildSelectionControl(selectionViewModel, title, r =>
                {
                    result = r;
                    window.Close();
                }),
                ITaskViewModel taskViewModel => BuildTaskControl(taskViewModel, "", () => window.Close()),
                _ => BuildStandardControl(viewModel, "", () => window.Close())
            };

            window.Content = content;

            // With sizetofit the window takes the content's min and max limits. Otherwise it is
            // 200 units smaller than the owner each way, so an owner of 1200×800 gives 1000×600.
            if (sizetofit)
            {
                window.SizeToContent = SizeToContent.WidthAndHeight;
                window.MinWidth = content.MinWidth;
                window.MinHeight = content.MinHeight;
                window.MaxWidth = content.MaxWidth;
                window.MaxHeight = content.MaxHeight;
            }
            else
            {
                window.Width = topLevel.Width - 200;
                window.Height = topLevel.Height - 200;
            }

            // The three interactive kinds are modal and await their result. Any other view opens
            // modeless and falls through to return true.
            if (viewModel is IDialogViewModel || viewModel is ISelectionViewModel || viewModel is ITaskViewModel)
            {
                await window.ShowDialog(topLevel);
                return result;
            }
            else
            {
                window.Show();
            }
        }
        else
        {
            var content = viewModel switch
            {
                IDialogViewModel dialogViewModel => BuildOkCancelControl(dialogViewModel, title, r =>
                {
                    result = r;
                    DialogHost.Close(null);
                }),
                ISelectionViewModel selectionViewModel => BuildSelectionControl(selectionViewModel, title, r =>
                {
                    result = r;
                    DialogHost.Close(null);
                }),
                ITaskViewModel taskViewModel => BuildTaskControl(taskViewModel, title, () => DialogHost.Close(null)),
                _ => BuildStandardControl(viewModel, title, () => DialogHost.Close(null))
            };
            // DataContext is set on the content directly, since there is no window here for it to
            // inherit from.
            content.DataContext = viewModel;

            // Every view kind waits here until a callback closes the host, so standard views
            // return false on this path.
            await DialogHost.Show(content);
            return result;
        }
        return true;
    }
}
