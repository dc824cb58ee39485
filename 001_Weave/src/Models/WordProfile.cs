/*
 * Exports Markdown to Word in one of two ways chosen by Properties.Mode: Template mode fills a
 * template document, and any other mode applies a stylesheet and page layout. Both paths share
 * output-file creation, HTML rendering with progress reports, and opening the containing folder
 * afterwards.
 */
using Weave.ViewModels;

namespace Weave.Models;

public class WordProfile : WordProfileBase<WordProfileProperties>
{
    protected override async Task<string> DoExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string,int,int,Task> report)
    {
        var outputfile = await CreateOutputFileAsync(context, document);
        // On failure the method returns before any HTML is rendered or stream opened.
        if (outputfile == null) return "Failed to Create Output File Name";
        var html = await CreateHtmlAsync(context, document, report);
        await report.Invoke("Writing to File", 3, 3);
        await using var stream = await outputfile.OpenWriteAsync();
        // Only the Template value selects this branch; every other Mode value falls through to the
        // stylesheet branch.
        if (Properties.Mode == WordProfileMode.Template)
        {
            // "{default}" in any letter case passes a null template; other names resolve under the
            // themes folder.
            var template = Properties.TemplateFile.Equals("{default}", StringComparison.OrdinalIgnoreCase) ? null : Path.Combine(context.Settings.Themes?.Path ?? "", Properties.TemplateFile);
            WordDocumentGenerator.ExportFromTemplate(html, template, stream);
        }
        else
        {
            // "{auto}.css" uses the theme's CSS text; other names are read from the themes folder.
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
                Footer = Properties.Footer
            }, stream);
        }
        await OpenParentFolderAsync(outputfile);
        return "Successfully Created Word Document";
    }
}
