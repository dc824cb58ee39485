/*
 * Holds the settings a Pandoc export profile needs (the executable path, output and CSS file name
 * patterns, and extra parameters) as observable properties, and copies them to and from the string
 * dictionary that the base profile persists.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
namespace Weave.Models;

public partial class PandocProfileProperties : PublishingProfileProperties
{
	[ObservableProperty] private string _commandLine = "/usr/local/bin/pandoc";
	[ObservableProperty] private string _outputFile = "{auto}.pdf";
	[ObservableProperty] private string _cssFile = "{auto}.css";
	[ObservableProperty] private string _parameters = "(other parameters here)";
	
	protected override void DoSerialize(Dictionary<string,string>  dict)
	{
		dict["CommandLine"] = CommandLine;
		dict["OutputFile"] = OutputFile;
		dict["CssFile"] = CssFile;
		dict["Parameters"] = Parameters;
	}

	protected override void DoDeserialize(Dictionary<string, string> dict)
	{
		// A missing CommandLine or Parameters key becomes an empty string rather than the field
		// default, while missing OutputFile and CssFile keys fall back to their {auto} patterns.
		CommandLine = dict.TryGetValue("CommandLine", out string commandLine) ? commandLine : string.Empty;
		Parameters = dict.TryGetValue("Parameters", out string parameters) ? parameters : string.Empty;
		OutputFile = dict.TryGetValue("OutputFile", out string outputFile) ? outputFile : "{auto}.pdf";
		CssFile = dict.TryGetValue("CssFile", out string cssFile) ? cssFile : "{auto}.css";
	}
}
