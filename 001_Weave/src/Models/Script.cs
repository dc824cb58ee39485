/*
 * Holds user-editable C# script text and runs it through one CSharpScript engine. The text starts
 * as DefaultCode, a Module class with Document and Context properties and an async Execute
 * returning bool. Compile copies the current text into the engine and puts a status message in
 * Result. ExecuteAsync copies the text again, sets Document and Context on the engine, and awaits
 * a bool. Saving and loading stream the text through BindableText and clear IsChanged.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Weave.Scripting;
using Weave.Services;

namespace Weave.Models;

public partial class Script: BaseDocument {

    #region Public

    public BindableText Code { get; } = new BindableText { Text = DefaultCode };

    /// <summary>
    /// Registers Task&lt;bool&gt;, MarkdownDocument and DialogManager once; the same engine
    /// instance serves every later compile and run.
    /// </summary>
    public Script() {
        _cSharpScript = new CSharpScript();
        _cSharpScript.AddType<Task<bool>>();
        _cSharpScript.AddType<MarkdownDocument>();
        _cSharpScript.AddType<DialogManager>();
    }

    #endregion

    #region Public methods

    public bool Compile() {
        _cSharpScript.Code = Code.Text;
        // "Module" is the class name that DefaultCode declares; on failure Result takes the
        // engine's own message instead of the success text.
        var result = _cSharpScript.Compile("Module");
        Result = result ? "Compiled OK" : _cSharpScript.Result;
        return result;

    }

    public async Task<bool> ExecuteAsync(object? context, MarkdownDocument document) {
        // The text is copied again here, so an edit made since the last Compile is what runs.
        _cSharpScript.Code = Code.Text;
        _cSharpScript.SetValue("Document", document);
        _cSharpScript.SetValue("Context", context);
        return await _cSharpScript.ExecuteAsync<bool>();
    }

    #endregion

    #region BaseDocument overrides

    protected override async Task DoSaveAsync(StreamWriter writer) {
        await Code.SaveAsync(writer);
        // Clearing IsChanged only after the write has finished marks the text as matching what was
        // saved.
        IsChanged = false;
    }

    protected override async Task DoLoadAsync(StreamReader reader) {
        await Code.LoadAsync(reader);
        IsChanged = false;
    }

    #endregion

    #region Private fields

    [ObservableProperty] private string? _result;

    private readonly CSharpScript _cSharpScript;
    /// <summary>
    /// Template given to every new script; its Document and Context properties match the names
    /// ExecuteAsync sets.
    /// </summary>
    public static string DefaultCode = """
                                          using System;
                                          using System.Linq;
                                          using System.Collections.Generic;
                                          using System.Threading.Tasks;
                                          using Weave.Models;
                                          using Weave.Services;
                                          
                                          public class Module {
                                             
                                             public MarkdownDocument Document { get; set; }
                                             public object? Context { get; set; }
                                             
                                              public async Task<bool> Execute()
                                              {
                                          		return true;
                                              }
                                          }
                                          """;

    #endregion
}
