/*
 * Compiles and runs the C# source held in Code through a CSharpScript whose entry class is
 * "Module", and saves or loads that source with its description and parameter list as a flat JSON
 * string dictionary. Compile feeds the script's parameters into Result; ExecuteAsync assigns
 * Document, Context and each link value to the matching script property before running it. Loading
 * rebuilds parameters from "ParameterN" entries without compiling, resolving type names through
 * Aliases, Type.GetType, then every loaded assembly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Weave.Scripting;
using Weave.Services;
using Newtonsoft.Json;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using Weave.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using WeCantSpell.Hunspell;

namespace Weave.Models;

public partial class Formula : BaseDocument
{
	public BindableText Code { get; } = new BindableText { Text = Default };
	[ObservableProperty] string? _result;


	private readonly CSharpScript _script;
	
	[ObservableProperty] string _description = "";

	public static string Default = """

		using System.Threading.Tasks;
		using Weave.Models;
		using Weave.Services;
		using Weave.Scripting;
		
		public class Module {
		   
		    public MarkdownDocument Document { get; set; }
		    public object? Context { get; set; }
		
		    public string Result { get; private set; } 
		
		    // [ScriptConstant(Sequence=0)]
		    // public DateTime SampleConstant { get; set; }
		
		    // [ScriptVariable(Sequence=1)]
		    // public string SampleVariable { get; set; }
		
		   
		    public async Task<string> Execute()
		    {
				return "";
		    }
		}
		""";
	
	public Formula() : base()
	{
		_script = new CSharpScript();
		_script.AddType<Task<bool>>();
		_script.AddType<MarkdownDocument>();
		_script.AddType<DialogManager>();
	}

	public bool Compile()
	{
		_script.Code = Code.Text;
		var success = _script.Compile("Module");
		// On failure Result shows the script's own message instead of the parameter list.
		Result = success ? $"Compiled OK:\n{ListParameters()}" : _script.Result;
		return success;
	}

	private string ListParameters()
	{
		var lines = _script.Parameters
			.Select(x => $"Parameter {x.Sequence}: {x.Name} ({x.Type.Name})");

		return string.Join("\n", lines);
	}

	public ScriptParameter[] Parameters => _script.Parameters;
	
	private void ExtractProperties()
	{
	}

	
	/// <summary>
	/// Parameters come from the formula argument, not this instance, and are paired with
	/// link.Values by position after sorting by Sequence; surplus values are ignored and parameters
	/// without a value are left unset.
	/// </summary>
	public async Task<string> ExecuteAsync(object context, MarkdownDocument document, Formula formula, FormulaLink link)
	{
		_script.Code = Code.Text;
		
		_script.SetValue("Document", document);
		_script.SetValue("Context", context);
		
		var parameters = formula.Parameters.OrderBy(x => x.Sequence).ToArray();
		for (var i = 0; i < parameters.Length; i++)
		{
			var name = parameters[i].Name;
			if (i < link.Values.Length)
			{
				// ScriptVariable values are looked up in the document, which yields null when
				// document is null; Guid.Parse throws on a malformed value; other types convert
				// with invariant culture, so "1.5" becomes 1.5 as a double in any locale.
				var converted = parameters[i] switch
				{
					ScriptVariable => document?.GetVariable(parameters[i].Type, link.Values[i]),
					_ when parameters[i].Type == typeof(Guid) => Guid.Parse(link.Values[i]),
					_ => Convert.ChangeType(link.Values[i], parameters[i].Type, CultureInfo.InvariantCulture)
				};
				_script.SetValue(name, converted);
				
			}
		}
		
		return await _script.ExecuteAsync<string>();
	}

	protected override async Task DoSaveAsync(StreamWriter writer)
	{
		var dict = new Dictionary<string, string>
		{
			{"Description", Description},
			{"Code", Code.Text}
		};
		
		foreach (var parameter in _script.Parameters)
			dict[$"Parameter{parameter.Sequence}"] = $"{parameter.GetType().Name}|{parameter.Name}|{parameter.Type.FullName}";
		
		await writer.WriteAsync(JsonConvert.SerializeObject(dict));
	}

	// ---------------- aliases for primitives ----------------
	private static readonly Dictionary<string, Type> Aliases =
		new(StringComparer.OrdinalIgnoreCase)
		{
			["string"]        = typeof(string),
			["int"]           = typeof(int),
			["int32"]         = typeof(int),
			["bool"]          = typeof(bool),
			["boolean"]       = typeof(bool),
			["datetime"]      = typeof(DateTime),
			["double"]        = typeof(double),
			["float"]         = typeof(float),
			["single"]        = typeof(float),
			["guid"]          = typeof(Guid)
		};

	/// <summary>
	/// Aliases are matched case-insensitively first; a null result means no loaded assembly defines
	/// the name.
	/// </summary>
	public static Type? ResolveType(string typeName)
	{
		// primitive alias
		if (Aliases.TryGetValue(typeName, out var t)) return t;

		// try plain Type.GetType
		var t1 = Type.GetType(typeName);
		if (t1 != null) return t1;

		// fall back to scanning loaded assemblies
		return AppDomain.CurrentDomain.GetAssemblies()
			.Select(a => a.GetType(typeName))
			.FirstOrDefault(t => t != null);
	}

	
	
	protected override async Task DoLoadAsync(StreamReader reader)
	{
		var raw = await reader.ReadToEndAsync();
		var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(raw);
		// A missing Code entry, or JSON that deserializes to null, falls back to the Default
		// template.
		var sCode = dict?.TryGetValue("Code", out var code)??false ? code : Default;
		await Code.LoadAsync(sCode);
		Description = dict?.TryGetValue("Description", out var desc)??false ? desc : "";

		var parameters = new List<ScriptParameter>();
		// Sorting by key length before key keeps "Parameter10" after "Parameter9", which plain
		// string order would reverse.
		var parsed = dict?.Where(x => x.Key.StartsWith("Parameter")).OrderBy(x => x.Key.Length).ThenBy(x => x.Key).ToArray() ?? [];
		var i = 0;
		foreach(var parameter in parsed)
		{
			var tokens = parameter.Value.Split('|');
			// Entries that do not split into exactly three parts are skipped, so a '|' inside a
			// name drops that parameter.
			if (tokens.Length != 3)
				continue;
			
			var instance = tokens[0] switch
			{
				nameof(ScriptConstant) => new ScriptConstant() as ScriptParameter,
				nameof(ScriptVariable) => new ScriptVariable() as ScriptParameter,
				_ => null
			};
			if (instance != null)
			{
				instance.Name = tokens[1];
				// An unresolvable type name degrades to string rather than failing the load.
				instance.Type = ResolveType(tokens[2]) ?? typeof(string);
				// Sequence is renumbered from 1 in sorted order, so saved keys Parameter0 and
				// Parameter3 load as 1 and 2.
				instance.Sequence = ++i;
				parameters.Add(instance);
			}
		}

		_script.Parameters = parameters.ToArray();
	}
}
