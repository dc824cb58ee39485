/*
 * Holds a chat preset as JSON: a caption, an engine name and an optional model and prompt. Loading
 * fills this existing object from the file's JSON. Saving writes only those four values. Both
 * paths clear IsChanged.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;

namespace Weave.Models;

public partial class ChatTemplate : BaseDocument
{
    [ObservableProperty] private string _caption = "";
    [ObservableProperty] private string _engineName = "";
    [ObservableProperty] private string? _modelName;
    [ObservableProperty] private string? _prompt;

    public string FilePath => FullFileName;

    /// <summary>
    /// A change to FullFileName is raised again as a change to FilePath, so bindings to FilePath
    /// stay current.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(FullFileName))
            OnPropertyChanged(nameof(FilePath));
    }

    protected override async Task DoLoadAsync(StreamReader reader)
    {
        // PopulateObject writes onto this instance, so any property absent from the JSON keeps its
        // current value.
        JsonConvert.PopulateObject(await reader.ReadToEndAsync(), this);
        IsChanged = false;
    }

    protected override async Task DoSaveAsync(StreamWriter writer)
    {
        // The anonymous object limits the output to these four properties; File, ViewModel and
        // IsChanged are not written.
        await writer.WriteAsync(JsonConvert.SerializeObject(new { Caption, EngineName, ModelName, Prompt }, Formatting.Indented));
        IsChanged = false;
    }
}
