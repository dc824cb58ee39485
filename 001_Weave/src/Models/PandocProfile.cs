using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Weave.Utils;
using Weave.ViewModels;

// Implementation of the PandocProfile class
namespace Weave.Models;

public class PandocProfile : PublishingProfile<PandocProfileProperties>
{
  protected override async Task<string?> DoExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string, int, int, Task> report)
  {
    // Parse the parameters
    var parameters = ParseParameters();

    // Figure out the css filename, if there is one
    var cssfilename = parameters.TryGetValue("--css", out var css) ? css
      : Properties.CssFile.Equals("{auto}.css", StringComparison.OrdinalIgnoreCase) ? Path.Combine(
        context.Settings.Themes?.Path ?? "", 
        context.Session.ThemeName + ".css"
        )
      : Properties.CssFile;
    // Quoted because the arguments are later joined into one space-separated string, so a path
    // with spaces stays a single argument. ParseParameters strips any quotes the user typed.
    parameters["--css"] = "\"" + cssfilename + "\"";

    // Get the output file type
    var outputfilename = parameters.TryGetValue("-o", out var output) ? output : Properties.OutputFile;
    if (!FileUtils.TryGetFileType(outputfilename, out var outputfiletype) || outputfiletype == null) {
      return "Unknown File Type";
    }

    // Get the output filename
    var outputfile = await ParseOutputFileName(
    context,
    document,
    outputfilename,
    outputfiletype
    );
    if (outputfile == null)
    {
      return "Failed to create output file name";
    }
    parameters["-o"] = "\"" + outputfile.Path.LocalPath + "\"";

    // Preprocess the Markdown
    await report("Preprocessing markdown", 1, 3);
    var text = await PreprocessMarkdown(document, context, true, true, false, true);

    // Build the Pandoc parameters
    await report("Executing external program", 2, 3);
    var markdownfilename = Path.ChangeExtension(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), ".md");
    await System.IO.File.WriteAllTextAsync(markdownfilename, text);
    parameters["-i"] = "\"" + markdownfilename + "\"";
    // "--" keys are joined with '=', others with a space, e.g. --css="x.css" -o "out.pdf" -i
    // "tmp.md".
    var pandocParams = string.Join(" ", parameters.Select(p => p.Key + (p.Key.StartsWith("--") ? "=" : " ") + p.Value));

    // Execute Pandoc to convert the Markdown
    var result = await RunProcessAsync(Properties.CommandLine, pandocParams);
    await report("Cleaning up", 3, 3);

    // Delete the temporary markdown file
    System.IO.File.Delete(markdownfilename);

    // No result means that it worked
    if (string.IsNullOrWhiteSpace(result))
    {
      // Open the folder
      var dir = (await outputfile.GetParentAsync())?.TryGetLocalPath();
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

      return "Process Completed Successfully";
    }
    else
    {
      return result;
    }

  }

  public Dictionary<string, string> ParseParameters()
  {
    // Text from the first "//" on a line onward is dropped as a comment, even inside a value, and
    // blank lines are skipped.
    var lines = Properties.Parameters.Split('\n').Select(x => x.Split("//").First()).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
    var results = new Dictionary<string, string>();
    foreach(var line in lines)
    {
      // Options starting with "--" split at the first '=', others at the first space. A line with
      // no separator, such as a bare "--toc", is ignored.
      var sepIndex = line.StartsWith("--") ? line.IndexOf('=') : line.IndexOf(' ');
      if (sepIndex > -1)
      {
        var propname = line.Substring(0, sepIndex);
        var value = line.Substring(sepIndex + 1);
        // One leading and one trailing quote are removed separately, so a value opened with " and
        // closed with ' is still stripped.
        if (value.StartsWith("\"") || value.StartsWith("'"))
        {
          value = value.Substring(1);
        }
        if (value.EndsWith("\"") || value.EndsWith("'"))
        {
          value = value.Substring(0, value.Length - 1);
        }

        // A key given more than once keeps its last value.
        results[propname] = value;
      }
    }
    return results;
  }

  /// <summary>
  /// Executes an external process and collects its output
  /// </summary>
  /// <param name="fileName">The fileName to execute</param>
  /// <param name="arguments">The arguments</param>
  /// <returns>The output text of the process</returns>
  public static async Task<string> RunProcessAsync(string fileName, string arguments)
  {
    var outputBuilder = new StringBuilder();
    var errorBuilder = new StringBuilder();

    using var process = new Process
    {
      StartInfo = new ProcessStartInfo
      {
        FileName = fileName,
        Arguments = arguments,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = false,
      },
      EnableRaisingEvents = true
    };

    // Attach event handlers to capture output and error streams
    process.OutputDataReceived += (sender, e) =>
    {
      if (e.Data != null)
      {
        outputBuilder.AppendLine(e.Data);
      }
    };

    process.ErrorDataReceived += (sender, e) =>
    {
      if (e.Data != null)
      {
        errorBuilder.AppendLine(e.Data);
      }
    };

    var tcs = new TaskCompletionSource<int>();

    // Exited only fires because EnableRaisingEvents is set; TrySetResult tolerates a repeated
    // signal.
    process.Exited += (sender, args) => tcs.TrySetResult(process.ExitCode);

    process.Start();

    process.BeginOutputReadLine();
    process.BeginErrorReadLine();

    await tcs.Task;
    // Waits again so the asynchronous output and error readers finish before the builders are
    // read.
    await process.WaitForExitAsync();

    // Check for the process exit code
    if (process.ExitCode != 0)
    {
      // Standard error is only reported when the exit code is nonzero; otherwise it is discarded.
      outputBuilder.AppendLine($"Process exited with code {process.ExitCode}!\n{errorBuilder.ToString()}");
    }

    // Return the output, including any error text
    return outputBuilder.ToString();
  }
}
