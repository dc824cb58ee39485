/*
 * Holds the ePub export settings as observable properties and copies them to and from a string
 * dictionary for saving.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Weave.Models;

public partial class EpubProfileProperties : PublishingProfileProperties
{
  /// <summary>
  /// "{auto}.epub" and "{auto}.css" are resolved by EpubProfile, while the parenthesized values are
  /// placeholders passed through as typed.
  /// </summary>
  [ObservableProperty] private string _outputFile = "{auto}.epub";
  [ObservableProperty] private string _cssFile = "{auto}.css";
  [ObservableProperty] private string _author = "(your name)";
  [ObservableProperty] private string _cover = "(cover file name)";

  protected override void DoSerialize(Dictionary<string, string> dict)
  {
    dict["OutputFile"] = OutputFile;
    dict["CssFile"] = CssFile;
    dict["Author"] = Author;
    dict["Cover"] = Cover;
  }

  protected override void DoDeserialize(Dictionary<string, string> dict)
  {
    // A missing key restores the same default as the field initializer, so a dictionary saved
    // without Author or Cover still loads; the two sets of defaults must be changed together.
    OutputFile = dict.TryGetValue("OutputFile", out var outputfile) ? outputfile : "{auto}.epub";
    CssFile = dict.TryGetValue("CssFile", out var cssfile) ? cssfile : "{auto}.css";
    Cover = dict.TryGetValue("Cover", out var cover) ? cover : "(cover file name)";
    Author = dict.TryGetValue("Author", out var author) ? author : "(your name)";
  }
}
