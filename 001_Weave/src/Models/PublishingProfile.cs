/*
 * Base for the publishing profiles, owning a typed properties object, an editable C# script
 * defining a Module class, and the JSON save and load format. ExecuteAsync rejects a null document
 * and hands off to the subclass's DoExecuteAsync, which can resolve its target with
 * ParseOutputFileName and build its text with PreprocessMarkdown. PreprocessMarkdown runs a fixed
 * pipeline over the document text: link expansion, formula and scripture substitution, variable
 * and word-count links, block filtering, optional slide rendering, and line-break and heading
 * cleanup. The script then gets the last chance to rewrite the result. A saved profile is a flat
 * JSON object of strings: the script under "Code" plus each properties class's own keys.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using Weave.Controls;
using Weave.Markdown.Avalonia;
using Weave.Scripting;
using Weave.Services;
using Weave.Utils;
using Weave.ViewModels;
using Newtonsoft;
using Newtonsoft.Json;
using PowerpointGen;

namespace Weave.Models;

public abstract partial class PublishingProfile<TProperties> : BaseDocument, IPublishingProfile where TProperties : PublishingProfileProperties,new()
{
	/// <summary>
	/// Explicit interface member exposing the typed Properties through the non-generic base type.
	/// </summary>
	PublishingProfileProperties IPublishingProfile.Properties => Properties;
	public TProperties Properties { get; } = new();
    /// <summary>
    /// The default script passes text through unchanged: PreprocessMarkdown sets Markdown, and
    /// because Execute returns true, reads Markdown back as the final text.
    /// </summary>
    [ObservableProperty] private BindableText _code = new BindableText() 
    { 
        Text = """
                   using System;
                   using System.Linq;
                   using System.Collections.Generic;
                   using System.Threading.Tasks;
                   using Weave.Models;
                   using Weave.Services;

                   public class Module {
                      
                      public string Markdown { get; set; }
                      public object? Context { get; set; }
                      
                       public async Task<bool> Execute()
                       {
                   		//var lines = Markdown.Split("\n", StringSplitOptions.None);
                   		//Markdown = string.Join("\n",lines);
                   		return true;
                       }
                   }
                   """ 
    };
	[ObservableProperty] private string _result = "";
	private readonly CSharpScript _cSharpScript;

	public PublishingProfile()
	{
		_cSharpScript = new CSharpScript();
		_cSharpScript.AddType<Task<bool>>();
		_cSharpScript.AddType<MarkdownDocument>();
		_cSharpScript.AddType<DialogManager>();

    }
	
	 /// <summary>
	 /// Compiles the current script text's Module class and puts either a success message or the
	 /// compiler output in Result for display.
	 /// </summary>
	 public bool Compile()
	 {
	 	_cSharpScript.Code = Code.Text;
	 	var ok = _cSharpScript.Compile("Module");
	 	Result = ok ? "Compiled OK" : _cSharpScript.Result;
        return ok;
	 }
	
	public async Task<string> ExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string,int,int, Task>? report )
	{
		if (document == null)
			return "Document is Null";
		return await DoExecuteAsync(context, document,report);
	}

   protected abstract Task<string> DoExecuteAsync(ViewModelBase context, MarkdownDocument document, Func<string,int,int, Task>? report);
   
	/// <summary>
	/// Parses the output file name. Attempts to use the parent path of the input  document while filling
	/// in the {auto} tag
	/// </summary>
	
	protected async Task<IStorageFile?> ParseOutputFileName(object context, MarkdownDocument document, string filename, FilePickerFileType type)
	{
		// Without a backing file there is no parent folder to place the output in, so null is
		// returned and callers report failure.
		if (document.File == null)
			return null;
		var folderToOpen = await document.File.GetParentAsync();
		if( folderToOpen == null )
			return null;

		// {auto} is replaced case-insensitively with the document's base name, and the extension
		// comes from the file type's first pattern. For example, "{auto}.pdf" with pattern
		// "*.pptx" for "Talk.md" gives "Talk.pptx". An existing file is reused, otherwise one is
		// created.
		if (filename.Contains("{auto}", StringComparison.InvariantCultureIgnoreCase))
		{
			filename = filename.Replace("{auto}", Path.GetFileNameWithoutExtension(document.FullFileName), StringComparison.InvariantCultureIgnoreCase);
			filename = Path.ChangeExtension(filename,type.Patterns?.FirstOrDefault()?.Replace("*.", "") ?? "");
			var outfile = await folderToOpen.GetFileAsync(filename);
			outfile ??= await folderToOpen.CreateFileAsync(filename);
			return outfile;
		}
		// {prompt} is matched case-sensitively and only seeds the suggested name of a save dialog
		// opened in the document's folder; the dialog's result is returned.
		if (filename.Contains("{prompt}"))
		{
			filename = filename.Replace("{prompt}", Path.GetFileNameWithoutExtension(document.FullFileName));
			filename = Path.ChangeExtension(filename, type.Patterns?.FirstOrDefault()?.Replace("*.", "") ?? "");
			return await DialogHelper.SaveFileDialogAsync(context, "Save File As", folderToOpen, type, filename );
		}
		// Any other name is cut to its file-name part, so directories in the setting are dropped
		// and the file lands beside the document.
		filename = Path.GetFileName(filename);
		var f = await folderToOpen.GetFileAsync(filename);
		f ??= await folderToOpen.CreateFileAsync(filename);
		return f;
	}

	protected async Task<string> PreprocessMarkdown(MarkdownDocument document, ViewModelBase context,
		bool renderSlides, bool implicitLineBreaks, bool retainHeader, bool inlineImages)
	{
		var text = document.Document.Text;

		// Linked files are resolved relative to the document's own folder.
		if( Properties.ExpandLinks )
			text = await MarkdownUtils.ReplaceMarkdownLinksWithFileContents(context, text,
				Path.GetDirectoryName(document.FullFileName),retainHeader,
			inlineImages,true, 32);

		// Each formula link is replaced by the output of the named formula from ViewModel; an
		// unknown name yields an empty string, deleting the link.
		text = await RegexUtils.ReplaceAsync(FormulaLink.Regex, text, async m  =>
		{
			string replacement = "";
			var link = new FormulaLink().Init(m);
			var formulaName = m.Groups["name"].Value;
			var formula = ViewModel.GetFormula(formulaName);
			if (formula != null)
			{
				replacement = await formula.ExecuteAsync(ViewModel, document, formula, link);
			}
			return replacement;
		});
		
		// A blank or "(AUTO)" translation, in any case, falls back to the session's translation.
		// It becomes an .xml file under the translations path, and scripture replacement runs only
		// if that file exists.
		var trans = (string.IsNullOrWhiteSpace(Properties.Translation) || String.Equals(Properties.Translation.ToUpper(), "(AUTO)"))
			? context.Session.Translation : Properties.Translation;

		var trfile = Path.Combine(context.Settings.Translations?.Path ?? "", Path.ChangeExtension(trans, "xml"));
		if (System.IO.File.Exists(trfile))
		{
			// Scripture inside slide blocks is replaced with the flag false before the whole text
			// is processed with the flag true.
			text = SlideBlock.Regex.Replace(text,  m =>
			{
				return ScriptureUtils.ReplaceScripture(m.Value, trfile,false);
			});
			text = ScriptureUtils.ReplaceScripture(text, trfile, true);	
		}
		

		
		text = VariableLink.Regex.Replace(text, m =>
		{
			var link = new VariableLink().Init(m);
			return link.Display();
		});
		
		// Word-count links are removed entirely.
		text = WordCountLink.Regex.Replace(text, "");

		if( !Properties.IncludeText)
		{
			// Remove non-block markdown
			var blocks = Regex.Matches(text, @"(?m)^::: (?:note|alert|slide)[ \t]*\r?\n([\s\S]*?)^:::[ \t]*\r?");
			// Only whole note, alert and slide blocks survive, joined by newlines. The per-kind
			// filters below then act on this reduced text.
			text = string.Join("\n", blocks.Cast<Match>().Select(m => m.Value));
		}

		if( !Properties.IncludeNotes)
			text = NoteBlock.Regex.Replace(text, "");
		if(!Properties.IncludeAlerts)
			text = AlertBlock.Regex.Replace(text,"");
		// Excluding slides wins over renderSlides. Rendering happens only when slides are included
		// and the session template file exists and is not blank.
		if( !Properties.IncludeSlides)
			text = SlideBlock.Regex.Replace(text, "");
		else if (renderSlides)
		{
			
			string templateFile = System.IO.Path.Combine(context.Settings.Presentations?.Path ?? "", context.Session.PresentationTemplate + ".txt");
			if (System.IO.File.Exists(templateFile))
			{
				string templateText = System.IO.File.ReadAllText(templateFile);
				if (!string.IsNullOrWhiteSpace(templateText))
				{
					var t1 = DateTime.Now;
					var template = new PresentationTemplate() { ViewModel = context };
					
					 template.Text.Text = templateText;
					template.Check();
					
					var renderer = new SlideRenderer(context, template, 320);
					var renderers = new List<Task<(string guid, string slidetext)>>();

					// The Regex evaluator is synchronous, so each slide block is swapped for a
					// fresh GUID placeholder while its rendering starts on the thread pool. Once
					// all renders finish, each placeholder is replaced by a slide block of
					// data-URI images joined by blank lines.
					text = SlideBlock.Regex.Replace(text, m =>
					{
						var slidetext = m.Groups[0].Value;
						string guid = Guid.NewGuid().ToString();
						renderers.Add(Task.Run(async () =>
						{
							var strs = await renderer.RenderToDataUri(slidetext);
							var str = string.Join("\n\n", strs.Select(x => "![image](" + x + ")"));
							return (guid, "::: slide\n" + str + "\n:::");
						}));
						return guid;
					});
					// This blocks the calling thread until every render completes; a failure in
					// any render surfaces here as an AggregateException.
					Task.WaitAll(renderers.ToArray());
					var t2 = DateTime.Now;
					foreach (var r in renderers)
					{
						text = text.Replace(r.Result.guid, r.Result.slidetext);
					}

					var t3 = DateTime.Now;
					// Writes render and replace timings to the console.
					Console.WriteLine($"UpdatePreview Parallel={(t2 - t1).TotalMilliseconds:F2} Replace={(t3 - t2).TotalMilliseconds:F2)}");
					
				}
			}
		}

// Handle implicit line breaks
		if( implicitLineBreaks)
			text = Regex.Replace(text, @"(?<!\n)\n(?!\n)", "  \n");
		
		//Strip heading metadata tags
		text = Regex.Replace(text,@"(?m)(?<=^#.*?)[ \t]*\{[^}]*\}","", RegexOptions.Multiline);
			
		// The script receives the current Code text and the processed text as Markdown. Its
		// Markdown is read back only when Execute returns true, with a null value becoming empty.
		_cSharpScript.Code = Code.Text;
		_cSharpScript.SetValue("Markdown", text);
		if (await _cSharpScript.ExecuteAsync<bool>())
			text = _cSharpScript.GetValue("Markdown")?.ToString() ?? "";
		return text;
	}
	
	
	protected override async Task DoSaveAsync(StreamWriter writer)
	{
		var json = Serialize();
		await writer.WriteAsync(json);
	}


	private string Serialize()
	{
		// Every value is a string; Code is written first, then each properties subclass adds its
		// own keys through DoSerialize.
		var dict = new Dictionary<string,string>();
		dict["Code"] = Code.Text;
		
		Properties.Serialize(dict);		
		return JsonConvert.SerializeObject(dict);
	}
	private void Deserialize(string json)
	{
		// JSON "null" gives a null dictionary and leaves the profile unchanged; a missing Code key
		// gives an empty script.
		var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
		if( dict == null ) 
			return;
		Code = new BindableText{Text=dict.TryGetValue("Code", out var code) ? code : string.Empty};
		Properties.Deserialize(dict);
	}
	
	protected  override async Task DoLoadAsync(StreamReader reader)
	{
		// The whole stream is read as one JSON object.
		var json = await reader.ReadToEndAsync();
		Deserialize(json);
	}
}
