/*
 * Exports a Markdown document to a Word file styled by a CSS stylesheet and page-layout settings.
 * It creates the output file, renders HTML with progress reports, picks the stylesheet, then
 * passes the HTML, CSS and page settings to the generator, which writes into the file stream, and
 * finally opens the containing folder.
 */
using Weave.ViewModels;

namespace Weave.Models;

public class CssWordProfile : WordProfileBase<CssWordProfileProperties>
{
    protected override async Task<string> DoExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string,int,int,Task> report)
    {
        var outputfile = await CreateOutputFileAsync(context, document);
        // Without an output file the method stops here, before any HTML is rendered or stream
        // opened.
        if (outputfile == null) return "Failed to Create Output File Name";
        var html = await CreateHtmlAsync(context, document, report);
        await report.Invoke("Writing to File", 3, 3);
        await using var stream = await outputfile.OpenWriteAsync();
        // "{auto}.css" in any letter case takes the current theme's CSS text; any other name is
        // read from the themes folder, or as a bare relative path when no themes path is set.
        var css = Properties.CssFile.Equals("{auto}.css", StringComparison.OrdinalIgnoreCase) ? ViewModelBase.Theme.Css.Text : await System.IO.File.ReadAllTextAsync(Path.Combine(context.Settings.Themes?.Path ?? "", Properties.CssFile));
        WordDocumentGenerator.ExportFromStrings(html, css, new WordDocumentProperties
        {
            PageSize = Properties.PageSize,
            Orientation = Properties.Orientation,
            TopMargin = Properties.TopMargin,
            LeftMargin = Properties.LeftMargin,
            BottomMargin = Properties.BottomMargin,
            RightMargin = Properties.RightMargin,
            Header = Properties.Header,
            Footer = Properties.Footer,
            ShowPageNumber = Properties.ShowPageNumber
        }, stream);
        await OpenParentFolderAsync(outputfile);
        return "Successfully Created Word Document";
    }
}
