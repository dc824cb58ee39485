/*
 * Settings for template-based Word export, holding the output file name and template file under
 * the keys "OutputFile" and "TemplateFile", with defaults "{auto}.docx" and "{default}" when
 * missing.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Models;

public partial class TemplateWordProfileProperties : WordProfilePropertiesBase
{
    [ObservableProperty]
    private string _templateFile = "{default}";

    protected override void DoSerialize(Dictionary<string,string> dict)
    {
        dict["OutputFile"] = OutputFile;
        dict["TemplateFile"] = TemplateFile;
    }

    protected override void DoDeserialize(Dictionary<string,string> dict)
    {
        OutputFile = dict.TryGetValue("OutputFile", out var outputfile) ? outputfile : "{auto}.docx";
        TemplateFile = dict.TryGetValue("TemplateFile", out var templatefile) ? templatefile : "{default}";
    }
}
