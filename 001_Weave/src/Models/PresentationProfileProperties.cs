/*
 * Stores a presentation profile's output file pattern and template name, turns slide inclusion on
 * by default, and round-trips these values through the persisted string dictionary.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Models;

public partial class PresentationProfileProperties : PublishingProfileProperties
{
    [ObservableProperty] string _outputFile = "{auto}.pptx";
    [ObservableProperty] string _template = "(Auto)";

	public PresentationProfileProperties()
	{
		IncludeSlides = true;
	}

	partial void OnTemplateChanging(string oldValue, string newValue)
	{
        _template = newValue;
    }

    protected override void DoSerialize(Dictionary<string, string> dict)
	{
		dict["OutputFile"] = OutputFile;
		dict["Template"] = Template;
	}

	protected override void DoDeserialize(Dictionary<string, string> dict)
	{
		OutputFile = dict.TryGetValue("OutputFile", out string outputFile) ? outputFile : "{auto}.pdf";
		Template = dict.TryGetValue("Template", out string template) ? template : "(Auto)";
		// IncludeSlides stays true when the key is absent or its value does not parse as a
		// boolean; only a parseable "false" turns it off.
		IncludeSlides = !dict.TryGetValue("IncludeSlides", out string includeslides) || !bool.TryParse(includeslides, out bool boolincludeslides) || boolincludeslides;

    }
}
