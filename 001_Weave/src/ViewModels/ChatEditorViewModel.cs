using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Weave.AI;
using Weave.Models;
using Weave.Services;
using Weave.Utils;

namespace Weave.ViewModels;

/// <summary>View model backing the slide-out chat editor panel.  This panel lets
/// the user edit a chat template (<see cref="ChatTemplate"/>), including the
/// selected engine and model.
///
/// The view model loads and saves .json chat template files using the
/// <see cref="FileUtils.ChatTemplateFiles"/> file-type.</summary>
public partial class ChatEditorViewModel : ViewModelBase
{
    /// <summary>The main view model that owns this panel.  Its Chat service supplies
    /// the engines offered in <see cref="AvailableEngines"/>.</summary>
    [ObservableProperty]
    private MainViewModel _parentViewModel;

    /// <summary>The currently loaded chat template, or null when none is loaded
    /// (e.g. directly after the panel is opened with no template chosen).</summary>
    [ObservableProperty]
    private ChatTemplate _template;

    /// <summary>The engines offered to the user for the chat experiment.</summary>
    [ObservableProperty]
    private ObservableCollection<LlmEngineDescriptor> _availableEngines = new();

    /// <summary>The engine currently selected in the combo box.  When the user
    /// picks a different engine, <see cref="OnSelectedEngineDescriptorChanged"/>
    /// refreshes <see cref="AvailableModels"/> and updates <see cref="Template"/>.</summary>
    [ObservableProperty]
    private LlmEngineDescriptor _selectedEngineDescriptor;

    /// <summary>The models available for the currently selected engine.  Populated
    /// asynchronously by <see cref="RefreshAvailableModelsAsync"/>.</summary>
    [ObservableProperty]
    private ObservableCollection<string> _availableModels = new();

    /// <summary>The model currently selected for the chat experiment.</summary>
    [ObservableProperty]
    private string _selectedModel;

    /// <summary>Flag to suppress the round-trip between <see cref="Template"/> and
    /// the engine/model pickers while the two are being synchronised.  While it is
    /// set, changes to the pickers are not written back into <see cref="Template"/>.</summary>
    private bool _suppressTemplateSync;

    public ChatEditorViewModel()
    {
    }

    /// <summary>Fetches the available model list for the selected engine and then
    /// updates the observable collections on the UI thread.  The preferred model
    /// is selected when present so that loading a template keeps it highlighted.</summary>
    private async Task RefreshAvailableModelsAsync(string preferModel)
    {
        // Captured before the await so that a result for an engine the user has since left can be
        // recognised and dropped.
        var engine = SelectedEngineDescriptor;
        if (engine == null) return;

        IReadOnlyList<string> models;
        try
        {
            // The continuation may run off the UI thread, so results are applied through the
            // dispatcher. Any failure yields an empty list, because callers discard this task and
            // would never see the exception.
            models = await engine.Factory().GetAvailableModelsAsync().ConfigureAwait(false);
        }
        catch
        {
            models = Array.Empty<string>();
        }

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // Drops a stale result when the selection changed while models were loading.
            if (engine != SelectedEngineDescriptor) return;
            // Suppresses the write-back from SelectedModel. The template is updated explicitly
            // below, and only with a non-null model, so an empty list leaves ModelName as it was.
            _suppressTemplateSync = true;
            try
            {
                AvailableModels = new ObservableCollection<string>(models);
                // Keeps the preferred model when the engine offers it, otherwise takes the first
                // model, or null for an empty list.
                SelectedModel = (!string.IsNullOrEmpty(preferModel) && AvailableModels.Contains(preferModel))
                    ? preferModel
                    : AvailableModels.FirstOrDefault();

                if (Template != null && SelectedModel != null) Template.ModelName = SelectedModel;
            }
            finally
            {
                _suppressTemplateSync = false;
            }
        });
    }

    /// <summary>When the parent MainViewModel changes, refresh the engine list from
    /// its Chat service.</summary>
    partial void OnParentViewModelChanged(MainViewModel value)
    {
        // A null parent yields an empty engine list.
        AvailableEngines = new ObservableCollection<LlmEngineDescriptor>(value?.Chat.AvailableEngines ?? Enumerable.Empty<LlmEngineDescriptor>());
    }

    /// <summary>When the user picks a different engine, sync the Template's EngineName
    /// so the chat editor saves the selection, then fetch the new engine's models.</summary>
    partial void OnSelectedEngineDescriptorChanged(LlmEngineDescriptor value)
    {
        if (Template != null && !_suppressTemplateSync)
            Template.EngineName = value?.Name ?? string.Empty;

        // Passes the current model as the preference so it stays selected if the new engine also
        // offers it.
        if (value != null)
            _ = RefreshAvailableModelsAsync(Template?.ModelName);
    }

    /// <summary>When the user picks a different model, sync the Template's ModelName.</summary>
    partial void OnSelectedModelChanged(string value)
    {
        if (Template != null && !_suppressTemplateSync && value != null)
            Template.ModelName = value;
    }

    /// <summary>When the loaded template changes, push its engine/model selection
    /// into the pickers and refresh the available model list to match the engine.
    /// A template with an unknown engine falls back to the first available engine
    /// so the user always lands on a usable configuration.</summary>
    partial void OnTemplateChanged(ChatTemplate value)
    {
        if (value == null)
        {
            _suppressTemplateSync = true;
            try
            {
                SelectedEngineDescriptor = null;
                AvailableModels.Clear();
                SelectedModel = null;
            }
            finally
            {
                _suppressTemplateSync = false;
            }
            return;
        }

        // An unknown engine name falls back to the first engine, and to null when there are none.
        var matchingEngine = AvailableEngines.FirstOrDefault(e => e.Name == value.EngineName) ?? AvailableEngines.FirstOrDefault();

        _suppressTemplateSync = true;
        try
        {
            SelectedEngineDescriptor = matchingEngine;
        }
        finally
        {
            _suppressTemplateSync = false;
        }

        // Written explicitly because the sync was suppressed above. A saved template then records
        // the engine actually shown, or an empty name when none exists.
        value.EngineName = matchingEngine?.Name ?? string.Empty;
        _ = RefreshAvailableModelsAsync(value.ModelName);
    }

    /// <summary>Replaces the working template with a fresh, empty one.</summary>
    [RelayCommand]
    private Task New()
    {
        Template = new ChatTemplate { ViewModel = this };
        return Task.CompletedTask;
    }

    /// <summary>Loads an existing .json chat template from disk into the editor.</summary>
    [RelayCommand]
    private async Task Open()
    {
        // Dialogs open in the bookmarked chats folder.
        var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Chats?.Bookmark);
        var files = await DialogHelper.OpenFileDialogAsync(this, "Open Chat Template", false, folder, new[] { FileUtils.ChatTemplateFiles });
        var file = files?.FirstOrDefault();
        if (file == null) return;

        // Loaded into a separate instance, so a failed load leaves the current Template in place.
        var template = new ChatTemplate { File = file, ViewModel = this };
        try
        {
            await template.LoadAsync();
        }
        catch (Exception ex)
        {
            await DialogHelper.ShowMessageAsync("Could not load template: " + ex.Message, "Chat Templates");
            return;
        }

        Template = template;
    }

    /// <summary>Saves the current template back to its existing .json file, or
    /// prompts for a new filename when the template has not yet been saved.</summary>
    [RelayCommand]
    private async Task Save()
    {
        if (Template == null) return;

        // A template never saved has no File and goes through Save As.
        if (Template.File == null)
        {
            await SaveAs();
            return;
        }

        await Template.SaveAsync();
        // Reloads the parent's template list so the saved changes appear there.
        if (ParentViewModel != null) await ParentViewModel.ReloadChatTemplatesAsync();
    }

    /// <summary>Prompts for a new .json file location and saves the template there.</summary>
    [RelayCommand]
    private async Task SaveAs()
    {
        if (Template == null) return;

        var folder = await DialogHelper.GetBookmarkFolderAsync(this, Settings.Chats?.Bookmark);
        var suggested = string.IsNullOrWhiteSpace(Template.Caption) ? "template" : SanitiseFileName(Template.Caption);
        var file = await DialogHelper.SaveFileDialogAsync(this, "Save Chat Template", folder, FileUtils.ChatTemplateFiles, suggested);
        if (file == null) return;

        Template.File = file;
        await Template.SaveAsync();
        if (ParentViewModel != null) await ParentViewModel.ReloadChatTemplatesAsync();
    }

    /// <summary>Closes the currently loaded template (the panel stays open).</summary>
    [RelayCommand]
    private Task Close()
    {
        Template = null;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with '_' and then trims, so "a/b
    /// " becomes "a_b". An empty result falls back to "template".
    /// </summary>
    private static string SanitiseFileName(string input)
    {
        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var sb = new System.Text.StringBuilder(input.Length);
        foreach (var ch in input)
            sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);

        var result = sb.ToString().Trim();
        return string.IsNullOrEmpty(result) ? "template" : result;
    }
}
