/*
 * Stores the HTML export's output-file pattern and CSS choice as observable properties and
 * round-trips them through a string dictionary.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Models;

public partial class HtmlProfileProperties : PublishingProfileProperties
{
  [ObservableProperty] private string _outputFile = "{auto}.html";
  [ObservableProperty] private string _cssFile = "{auto}.css";

  protected override void DoSerialize(Dictionary<string, string> dict)
  {
    dict["OutputFile"] = OutputFile;
    dict["CssFile"] = CssFile;
  }

  protected override void DoDeserialize(Dictionary<string, string> dict)
  {
    // Absent keys fall back to the same defaults as the field initializers, so the two must stay
    // identical.
    OutputFile = dict.TryGetValue("OutputFile", out var outputfile) ? outputfile : "{auto}.html";
    CssFile = dict.TryGetValue("CssFile", out var cssfile) ? cssfile : "{auto}.css";
  }
}
