using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Markdig;
using Avalonia.Platform.Storage;
using Avalonia;
using Newtonsoft.Json;
using DocumentFormat.OpenXml.Packaging;
using Weave.Models;
using Avalonia.Input;
using Weave.Services;
using Weave.ViewModels;
using WeCantSpell.Hunspell;
using Avalonia.Styling;
using Weave.AI;
using MsBox.Avalonia;
using Avalonia.Input.Platform;
using TextMateSharp.Grammars;
using AvaloniaEdit.TextMate;
using SelectionChangedEventArgs = Avalonia.Controls.SelectionChangedEventArgs;
using EpubCore;
using HtmlAgilityPack;

namespace Weave.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    [RelayCommand]
    public async Task SelectTheme() {
        var files = await WeaveServices.FileSystemService.SelectFile("Select a Theme",
            [
                new("Themes")
                {
                    Patterns = ["*.theme"]
                }
            ]);
        if (files.Count <= 0)
            return;

        var file = files.First();
        string content = await File.ReadAllTextAsync(file.Path.LocalPath);
        Theme = JsonConvert.DeserializeObject<Theme>(content);
    }

    [RelayCommand]
    public async Task SelectTranslation()
    {
        var files = await WeaveServices.FileSystemService.SelectFile("Select Translation Data",
            [
                new("Translation Data")
                {
                    Patterns = ["*.json", "*.xlsx"]
                }
            ]);
        
        if (files.Count <= 0)
            return;

        var file = files.First();

        var content = await File.ReadAllTextAsync(file.Path.LocalPath);
        var item = System.Text.Json.JsonSerializer.Deserialize<JsonElement>(content);
        TranslationsTitle = Path.GetFileName(file.Path.LocalPath);
        Translations = [];


        foreach (var element in item.EnumerateObject())
        {
            if (element.Value.ValueKind != JsonValueKind.Object)
                continue;

            try
            {
                var translation = JsonConvert.DeserializeObject<Translation>(element.Value.ToString());    
                if (translation is null)
                    continue;
                if (translation.Name is null)
                {
                    translation.Name = element.Name;
                }
                if (translation.Code is null)
                {
                    translation.Code = translation.Name.ToLower().Substring(0, 2);
                }
                Translations.Add(translation);
            }
            catch
            {
                
            }
        }
    }

    [RelayCommand]
    public async Task SelectPresentationTemplate()
    {
        var files = await WeaveServices.FileSystemService.SelectFile("Select a Template file",
            [
                new("Documents")
                {
                    Patterns = ["*.html"]
                }
            ]);
        if (files.Count <= 0)
            return;

        var file = files.First();
        var content = await File.ReadAllTextAsync(file.Path.LocalPath);

        Document.Presentation = content;
        Document.PresentationFileName = Path.GetFileName(file.Path.LocalPath);
    }

    [RelayCommand]
    public async Task OutlineVisible() => Document.IsOutlineVisible = !Document.IsOutlineVisible;

    [RelayCommand]
    public async Task PreviewVisible() => Document.IsPreviewVisible = !Document.IsPreviewVisible;

    [RelayCommand]
    public async Task ChatVisible() => Document.IsChatVisible = !Document.IsChatVisible;

    [RelayCommand]
    public async Task ChatSizeChanged(double? width)
    {
        if (width.HasValue)
            Document.ChatWidth = width.Value;
    }

    [RelayCommand]
    public async Task OutlineSizeChanged(double? width)
    {
        if (width.HasValue)
            Document.OutlineWidth = width.Value;
    }

    [RelayCommand]
    public async Task PreviewSizeChanged(double? width)
    {
        if (width.HasValue)
            Document.PreviewWidth = width.Value;
    }

    public async Task EditAnchor(string? text, string? anchor, Action<string, string> action)
    {
        var headers = SelectedDocument?.GetMarkdown().Split("\n")
            .Where(x => x.StartsWith("#")).Select(x => string.Join(' ', x.Split(' ').Skip(1))).ToArray() ?? [];
        var view = new AnchorEditorViewModel(headers, text, anchor, action);
        await DialogHelper.ShowWindowAsync(this, view, "Select Item", true);
    }

    [RelayCommand]
    public async Task SetOutlineLevel(string arg)
    {
        if (int.TryParse(arg, out int i))
            Document.OutlineDefaultLevel = i;
    }

    [RelayCommand]
    public async Task ToggleCountVisible() => Document.IsSentenceCountVisible = !Document.IsSentenceCountVisible;
    
    [RelayCommand]
    public async Task ToggleTargetVisible() => Document.IsTargetVisible = !Document.IsTargetVisible;
    
    [RelayCommand]
    public async Task TogglePercentageVisible() => Document.IsStreakVisible = !Document.IsStreakVisible;

    [RelayCommand]
    public async Task ToggleIncludeLinkedContent() => Document.IncludeLinkedContent = !Document.IncludeLinkedContent;

    [RelayCommand]
    public async Task ToggleIncludeText() => Document.IncludeLinkedContent = !Document.IncludeLinkedContent;

    [RelayCommand]
    public async Task ToggleImplicitLineBreaks() => Document.ImplicitLineBreaks = !Document.ImplicitLineBreaks;

    [RelayCommand]
    public async Task ToggleNotesVisible() => Document.IsNotesVisible = !Document.IsNotesVisible;

    [RelayCommand]
    public async Task ToggleAlertsVisible() => Document.IsAlertsVisible = !Document.IsAlertsVisible;

    [RelayCommand]
    public async Task ToggleSlidesVisible() => Document.IsSlidesVisible = !Document.IsSlidesVisible;
    
    [RelayCommand]
    public async Task SetTheme(AppTheme? arg)
    {
        if (arg.HasValue)
        {
            Document.Theme = arg.Value;
        }
    }

    [RelayCommand]
    public async Task ToggleSpelling() => DisableSpelling = !DisableSpelling;

    #region Events

    [RelayCommand]
    public async Task EditorChanged()
    {
        if(SelectedDocument is not null)
        {
            var result = await CheckSpelling(SelectedDocument);
            if (result)
            {
                WeaveServices.DocumentService.RequestPreviewUpdate(SelectedDocument, true,
                    SelectedDocument.CaretOffset);
                WeaveServices.DocumentService.RequestOutlineUpdate(SelectedDocument, false,
                    SelectedDocument.CaretOffset);
            }
        }
    }

    #endregion
}
