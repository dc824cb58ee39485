/*
 * Backs an editor for publishing profiles, where every file command acts on the single `Profile`
 * property. `New` builds a profile from a type picked in a selection dialog. `Open` builds one
 * from the opened file's extension and loads it. `Save` and `SaveAs` write the profile to a picked
 * file. `Run` executes the current profile against the parent view model's selected document,
 * shows progress through a runner window, then shows the returned text in a message box.
 * `CheckTranslations` and `CheckPresentations` fill the dropdown lists from bookmarked folders,
 * and `PageNumber` switches between the general and script pages.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Weave.Models;
using Weave.Services;

namespace Weave.ViewModels;

public partial class ProfileEditorViewModel : ViewModelBase
{
    [ObservableProperty]
    private MainViewModel? _parentViewModel;

    [ObservableProperty]
    private IPublishingProfile? _profile;

    /// <summary>
    /// 0 shows the general page and 1 the script page, as set by `ViewGeneral` and `ViewScript`.
    /// </summary>
    [ObservableProperty]
    private int _pageNumber;

    public PublishingProfileType[] AllTypes => Enum.GetValues<PublishingProfileType>();

    [ObservableProperty]
    private string[] _allTranslations = [];

    [ObservableProperty]
    private string[] _allPresentations = [];

    [ObservableProperty]
    private WordDocumentPageSize[] _allPageSizes = [WordDocumentPageSize.Letter, WordDocumentPageSize.A3, WordDocumentPageSize.A4, WordDocumentPageSize.A5];

    [ObservableProperty]
    private WordDocumentOrientation[] _allOrientations = [WordDocumentOrientation.Portrait, WordDocumentOrientation.Landscape];

    [ObservableProperty]
    private WordProfileMode[] _allWordProfileModes = [WordProfileMode.Css, WordProfileMode.Template];

    public async Task CheckTranslations()
    {
        // "(Auto)" always comes first, so the list has one entry even when the folder lookup
        // returns null or the folder holds no files. Every file is added, with its extension
        // removed and sorted by name.
        var result = new List<string> { "(Auto)" };
        var location = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Translations?.Bookmark);
        if (location != null)
        {
            await foreach (var item in location.GetItemsAsync().Where(x => x is IStorageFile).OrderBy(x => x.Name))
                result.Add(Path.GetFileNameWithoutExtension(item.Name));
        }
        AllTranslations = [.. result];
    }

    public async Task CheckPresentations()
    {
        var result = new List<string> { "(Auto)" };
        var location = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Presentations?.Bookmark);
        if (location != null)
        {
            // Only .txt files count here, matched ignoring case, while translations take every
            // file. For example, "Intro.TXT" becomes "Intro" and "notes.md" is skipped.
            await foreach (var item in location.GetItemsAsync().Where(x => x is IStorageFile file && Path.GetExtension(file.Name).Equals(".txt", StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Name))
                result.Add(Path.GetFileNameWithoutExtension(item.Name));
        }
        AllPresentations = [.. result];
    }

    [RelayCommand]
    private async Task New()
    {
        var selection = new ProfileSelectionViewModel();
        if (await DialogHelper.ShowWindowAsync(this, selection, "Select Profile Type"))
        {
            // The profile type is picked by its description, matched ignoring case against the
            // dialog's text.
            Profile = PublishingProfileCache.Create(e => e.Description.Equals(selection.Text, StringComparison.OrdinalIgnoreCase), this);
        }
    }

    [RelayCommand]
    private async Task Open()
    {
        var location = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Profiles?.Bookmark);
        var files = await DialogHelper.OpenFileDialogAsync(this, "Open File", true, location, PublishingProfileCache.AllPublishingProfiles);
        // Only the last of the returned files is opened.
        var file = files?.LastOrDefault();
        if (file == null)
            return;

        // The profile type is chosen by matching the file's extension ignoring case. When `Create`
        // returns null, the current profile stays unchanged.
        var profile = PublishingProfileCache.Create(x => x.Extension.Equals(Path.GetExtension(file.Name), StringComparison.OrdinalIgnoreCase), this);
        if (profile != null)
        {
            // `File` must be set first because `LoadAsync` takes no arguments. `Profile` is
            // assigned only after loading finishes.
            profile.File = file;
            await profile.LoadAsync();
            Profile = profile;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        if (Profile == null)
            return;
        // Only a profile with no file prompts for a location, and later saves write to the same
        // file. Cancelling the dialog leaves `File` null and skips the save.
        if (Profile.File == null)
        {
            var location = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Profiles?.Bookmark);
            var filter = PublishingProfileCache.FilePicker(Profile.GetType());
            var file = await DialogHelper.SaveFileDialogAsync(this, "Save File", location, filter, Profile.FileName);
            if (file == null)
                return;
            Profile.File = file;
        }
        await Profile.SaveAsync();
    }

    [RelayCommand]
    private async Task SaveAs()
    {
        if (Profile == null)
            return;
        // This always prompts, unlike `Save`, and the chosen file replaces `File`, so later saves
        // also go there.
        var location = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Profiles?.Bookmark);
        var filter = PublishingProfileCache.FilePicker(Profile.GetType());
        var file = await DialogHelper.SaveFileDialogAsync(this, "Save File", location, filter, Profile.FileName);
        if (file == null)
            return;
        Profile.File = file;
        await Profile.SaveAsync();
    }

    [RelayCommand]
    private Task Close()
    {
        // This discards the profile without saving it.
        Profile = null;
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void ViewGeneral()
    {
        PageNumber = 0;
    }

    [RelayCommand]
    private void ViewScript()
    {
        PageNumber = 1;
    }

    [RelayCommand]
    private async Task SelectExecutable()
    {
        if (Profile == null)
            return;
        // The picker starts in the Program Files folder.
        var location = await DialogHelper.GetFolderAsync(this, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        var file = (await DialogHelper.OpenFileDialogAsync(this, "Select Program", true, location, FilePickerFileTypes.All))?.FirstOrDefault();
        // The choice is kept only for a `PandocProfile` and only when the file has a local path;
        // otherwise it is ignored.
        if (file?.TryGetLocalPath() is { } path && Profile is PandocProfile pandoc)
            pandoc.Properties.CommandLine = path;
    }

    [RelayCommand]
    private void Compile()
    {
        if (Profile == null)
            return;
        Profile.Compile();
    }

    [RelayCommand]
    private async Task Run()
    {
        var document = ParentViewModel?.SelectedDocument;
        if (Profile == null || document == null)
            return;
        // The callback stores the runner's result string. If it is never called, the message box
        // shows empty text.
        var result = "";
        var runner = new ProfileRunnerViewModel(Profile, document, s => result = s);
        await DialogHelper.ShowWindowAsync(this, runner, $"Executing {Profile.FileName}");
        await DialogHelper.ShowMessageAsync(result, Profile.FileName ?? "");
    }

    /// <summary>
    /// This lists the description of every cached profile type. `Selected` accepts any text, so the
    /// lookup in `New` decides what matches.
    /// </summary>
    private class ProfileSelectionViewModel : ViewModelBase, ISelectionViewModel
    {
        public string Text { get; set; } = string.Empty;
        public string[] Items { get; } = PublishingProfileCache.Cache.Select(x => x.Description).ToArray();
        public Func<string, bool> Selected { get; } = s => true;
    }
}
