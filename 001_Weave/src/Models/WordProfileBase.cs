/*
 * Shared helpers for Word publishing profiles. They resolve the output file from the OutputFile
 * pattern, turn a markdown document into HTML through a fixed Markdig pipeline while reporting
 * progress, and open the folder that holds a written file in the system shell.
 */
using Avalonia.Platform.Storage;
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Weave.MarkdigExtensions;
using Weave.Utils;
using Weave.ViewModels;

namespace Weave.Models;

public abstract class WordProfileBase<TProperties> : PublishingProfile<TProperties>
    where TProperties : WordProfilePropertiesBase, new() {

    #region Protected

    protected async Task<IStorageFile?> CreateOutputFileAsync(ViewModelBase context, MarkdownDocument document) {
        return await ParseOutputFileName(context, document, Properties.OutputFile, FileUtils.WordDocumentFiles);
    }

    /// <summary>
    /// Reports steps 1 and 2 of 3 and leaves step 3 for the caller; preprocessing uses this
    /// profile's IncludeSlides and ImplicitLineBreaks settings.
    /// </summary>
    protected async Task<string> CreateHtmlAsync(ViewModelBase context, MarkdownDocument document, Func<string, int, int, Task> report) {
        await report("Preprocessing markdown", 1, 3);
        var markdown = await PreprocessMarkdown(document, context, Properties.IncludeSlides, Properties.ImplicitLineBreaks,
                                                false, true);

        await report("Creating HTML", 2, 3);
        // Pipe tables need a header separator row, take their column count from the header and
        // infer column widths from the separator dashes.
        var pipeline = new MarkdownPipelineBuilder()
                       .UseAdvancedExtensions()
                       .UsePipeTables(new PipeTableOptions { UseHeaderForColumnCount = true, InferColumnWidthsFromSeparator = true, RequireHeaderSeparator = true })
                       .UseGridTables()
                       .UseEmphasisExtras(EmphasisExtraOptions.Default)
                       .UseSlideImages()
                       .ConvertAnchorsToLinks()
                       .Build();
        return Markdig.Markdown.ToHtml(markdown, pipeline);
    }

    protected static async Task OpenParentFolderAsync(IStorageFile? outputfile) {
        if (outputfile == null) return;
        // Returns without error when the file has no parent folder or that folder has no local
        // path.
        var outputFolder = (await outputfile.GetParentAsync())?.TryGetLocalPath();
        if (outputFolder == null) return;

        // With shell execution the folder path is opened by the system's default handler;
        // disposing the Process object afterwards does not end the started process.
        var startInfo = new System.Diagnostics.ProcessStartInfo {
            FileName = outputFolder,
            UseShellExecute = true
        };
        using var process = new System.Diagnostics.Process();
        process.StartInfo = startInfo;
        process.Start();
    }

    #endregion

}
