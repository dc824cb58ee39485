/*
 * Adds the observable Word output file pattern used by Word profile settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Models;

public abstract partial class WordProfilePropertiesBase : PublishingProfileProperties {
    [ObservableProperty] private string _outputFile = "{auto}.docx";
}
