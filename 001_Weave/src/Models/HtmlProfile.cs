/*
 * Exports a Markdown document as a standalone HTML page. It resolves the output file from the
 * OutputFile pattern, loads CSS from the active theme or a file under the theme path, and
 * preprocesses the text. A Markdig pipeline with table, emphasis, slide-image and anchor
 * extensions then converts it, and the result is wrapped in a page with the CSS inlined. The page
 * is written to the chosen file and its folder is opened through the OS shell. Progress is
 * reported as three steps, and failures before writing return a message instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Weave.MarkdigExtensions;
using Weave.Utils;
using Weave.ViewModels;

namespace Weave.Models;

public class HtmlProfile : PublishingProfile<HtmlProfileProperties>
{
  protected override async Task<string?> DoExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string, int, int, Task> report)
  {
    // Get the output filename
    var outputfile = await ParseOutputFileName(
    context,
    document,
    Properties.OutputFile,
    FileUtils.HtmlFiles
    );
    if (outputfile == null)
    {
      return "Failed to Create Output File Name";
    }

    // Parse the CSS file
    string css;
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
    await report("Preprocessing markdown", 1, 3);
    var text = await PreprocessMarkdown(document, context, Properties.IncludeSlides, Properties.ImplicitLineBreaks, false, true);

    // Generate the HTML
    await report("Creating HTML", 2, 3);
    // Pipe tables take their column count from the header row and require a separator line. Column
    // widths come from the dashes in that line, so "|---|------|" gives the second column about
    // two-thirds of the width.
    var pipeline = new MarkdownPipelineBuilder()
      .UseAdvancedExtensions()
      .UsePipeTables(new PipeTableOptions
      {
        UseHeaderForColumnCount = true,
        InferColumnWidthsFromSeparator = true,
        RequireHeaderSeparator = true
      })
      .UseGridTables()
      .UseEmphasisExtras(EmphasisExtraOptions.Default)
      .UseSlideImages()
      .ConvertAnchorsToLinks()
      .Build();
    var html = Markdig.Markdown.ToHtml(text, pipeline);
    // The raw string literal strips its own indentation. Inlining the CSS in a style element makes
    // the page need no side files.
    html = $"""
            <html>
            <head>
            <style>
            {css}
            </style>
            </head>
            <body style="padding-inline: 10px;">
            {html}
            </body>
            </html>
            """;

    // Save the HTML
    await report("Writing to File", 3, 3);
    // Using declarations are disposed in reverse order, so the writer is disposed first and
    // flushes its buffered text into the stream before the stream itself is disposed.
    await using var stream = await outputfile.OpenWriteAsync();
    using var writer = new StreamWriter(stream);
    await writer.WriteAsync(html);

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

    return "Successfully Created HTML File";

  }
}
