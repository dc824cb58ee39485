/*
 * Publishes a Markdown document as a PowerPoint file. It first resolves the presentations bookmark
 * folder, the output file and a template text file, returning an error message as soon as one is
 * missing. It then loads the template, preprocesses the Markdown, parses slides, generates the
 * presentation and opens the output folder through the shell. Any exception after the template is
 * found is returned as its message and stack trace instead of being rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using PowerpointGen;
using Weave.Services;
using Weave.Utils;
using Weave.ViewModels;

namespace Weave.Models;


public class PresentationProfile : PublishingProfile<PresentationProfileProperties>
{
    protected override async Task<string> DoExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string, int, int, Task> report)
	{
		var presentationsFolder = await context.GetBookmarkFolderAsync(context.Settings.Presentations?.Bookmark);
		if (presentationsFolder == null)
			return "Presentations Folder is not valid";
		var outfile = await ParseOutputFileName(context, document, Properties.OutputFile, FileUtils.PresentationFiles);
		if( outfile == null )
			return "Failed to create  output file name";
		string outputfilename = outfile.TryGetLocalPath();
		// An empty template name, "{auto}" or "(Auto)", matched case-insensitively, selects the
		// session's current presentation template. The chosen name is then forced to a .txt
		// extension, so "Talk.pptx" looks up "Talk.txt" in the presentations folder.
		string template = (string.IsNullOrWhiteSpace(Properties.Template) ||  Properties.Template.Equals("{auto}",StringComparison.OrdinalIgnoreCase)
			|| Properties.Template.Equals("(Auto)", StringComparison.OrdinalIgnoreCase))
			? context.Session.PresentationTemplate : Properties.Template;
		template = Path.ChangeExtension(template, ".txt");
		var tfile = await presentationsFolder.GetFileAsync(template);
		if (tfile == null)
			return  "Template File does not exist";

		string result = "Unknown Error";
		try
		{
			await report?.Invoke("Loading Template",1,4);
			PresentationTemplate tmpl = new PresentationTemplate { File = tfile, ViewModel = context };
			await tmpl.LoadAsync();
			
			await  report?.Invoke("Preprocesing Markdown",2,4);
			// The flags turn off slide rendering, implicit line breaks and header retention and
			// turn on inline images, so slide blocks reach ContentParser as Markdown rather than
			// rendered images.
			string text = await PreprocessMarkdown(document, context, false, false, false, true);
			await report?.Invoke("Parsing slides",3,4);
			var slides = ContentParser.Parse(text).ToArray();
			var ppt = new PresentationGenerator { Template = tmpl, Slides = slides, Path = outputfilename };
			await report?.Invoke("Generating Content", 4, 4);
			ppt.Generate(context);
			
			using Process p = new Process();
			// Shell-executing the output file's directory opens that folder, not the generated
			// presentation itself.
			p.StartInfo = new ProcessStartInfo()
			{
				FileName = Path.GetDirectoryName(outputfilename), UseShellExecute = true
			};
			p.Start();
			result = "Created Powerpoint Successfully";

		}
		catch (Exception ex)
		{
			result = ex.Message + "\n" + ex.StackTrace; 
		}
		return result;		
	}
}
