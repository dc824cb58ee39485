/*
 * Exports a Markdown document to Word using a template document. It creates the output file,
 * renders HTML with progress reports, resolves the template path, has the generator write into the
 * file stream, then opens the containing folder.
 */
using Weave.ViewModels;

namespace Weave.Models;

public class TemplateWordProfile : WordProfileBase<TemplateWordProfileProperties>
{
    protected override async Task<string> DoExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string,int,int,Task> report)
    {
        var outputfile = await CreateOutputFileAsync(context, document);
        if (outputfile == null) return "Failed to Create Output File Name";
        var html = await CreateHtmlAsync(context, document, report);
        await report.Invoke("Writing to File", 3, 3);
        await using var stream = await outputfile.OpenWriteAsync();
        // "{default}" in any letter case passes a null template; any other name is combined with
        // the themes folder path.
        var template = Properties.TemplateFile.Equals("{default}", StringComparison.OrdinalIgnoreCase) ? null : Path.Combine(context.Settings.Themes?.Path ?? "", Properties.TemplateFile);
        WordDocumentGenerator.ExportFromTemplate(html, template, stream);
        await OpenParentFolderAsync(outputfile);
        return "Successfully Created Word Document";
    }
}
