/*
 * Publishes a Markdown document as an ePub book. It first checks that the theme's bookmark folder
 * resolves, then picks an output file from the profile's OutputFile pattern and loads CSS from
 * either the active theme or a file under the theme path. It preprocesses the Markdown and hands
 * the text, CSS and metadata to EpubUtils, which builds the book. Finally it opens the containing
 * folder through the OS shell. Early failures return a message string instead of throwing, and
 * progress is reported as two steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Weave.Services;
using Weave.Utils;
using Weave.ViewModels;

namespace Weave.Models;

public class EpubProfile : PublishingProfile<EpubProfileProperties>
{
  protected override async Task<string?> DoExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string, int, int, Task> report)
  {
    // A null bookmark folder stops the export before any output file is chosen or written.
    if (await DialogHelper.GetBookmarkFolderAsync(context, context.Settings.Themes?.Bookmark) == null)
    {
      return "Invalid Theme Folder";
    }

    // Get the output filename
    var outputfile = await ParseOutputFileName(
    context,
    document,
    Properties.OutputFile,
    FileUtils.EpubFiles
    );
    if (outputfile == null)
    {
      return "Failed to Create Output Filename";
    }

    // Parse the CSS file
    string css;
    // Only the exact name "{auto}.css", in any letter case, selects the in-memory theme CSS. Any
    // other value is read as a path relative to the theme folder, or as given when no themes path
    // is set.
    if (Properties.CssFile.Equals("{auto}.css", StringComparison.OrdinalIgnoreCase))
    {
      css = ViewModelBase.Theme.Css.Text;
    }
    else
    {
      css = await System.IO.File.ReadAllTextAsync(
        Path.Combine(
          context.Settings.Themes?.Path ?? "",
          Properties.CssFile
        ));
    }

    // Preprocess the Markdown
    await report("Preprocessing markdown", 1, 2);
    var text = await PreprocessMarkdown(document, context, Properties.IncludeSlides, Properties.ImplicitLineBreaks, false, true);

    // Generate the ePub file
    await report("Building Epub File", 2, 2);
    // The book title is the document's file name without its extension, so "Chapter1.md" becomes
    // "Chapter1".
    await EpubUtils.BuildEpubFromMarkdown(
      text,
      css,
      outputfile,
      Path.GetFileNameWithoutExtension(document.FileName),
      Properties.Author,
      Properties.Cover
    );

    // Open the folder
    var dir = (await outputfile.GetParentAsync())?.TryGetLocalPath();
    // A location that is not on the local disk gives null here, so no folder opens, but the export
    // still reports success.
    if (dir != null)
    {
      // Run the process
      using var process = new Process
      {
        StartInfo = new ProcessStartInfo
        {
          FileName = dir,
          UseShellExecute = true // This allows the default application to open the folder
        }
      };

      // Start the process
      process.Start();
    }

    return "Successfully Created Epub file";
  }
}
