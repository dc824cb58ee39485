/*
 * Compiles user C# text as a Roslyn script, loads the emitted assembly, creates one instance of a
 * named class and reads its attributed properties into an ordered parameter list. The script's
 * references and imports come from the Types list. Execute only acts after a successful Compile.
 * It copies the stored name/value Properties onto the instance, invokes a method returning T or
 * Task<T>, then copies the instance's property values back. Editing Code clears Compiled, so the
 * next Compile rebuilds instead of returning early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting.Hosting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.CodeAnalysis.Scripting.Hosting;
using Weave.Services;

#pragma warning disable 8632

namespace Weave.Scripting;

public partial class CSharpScript : ObservableObject
{
    [ObservableProperty]
    bool _compiled = false;

    [ObservableProperty]
    string _code;

    [ObservableProperty]
    string _result;

    object? obj;
    Type? type;

    static IEnumerable<MetadataReference> CompilationReferences;

    /// <summary>
    /// Any edit marks the compiled state stale; without this, Compile would keep returning true for
    /// old code.
    /// </summary>
    partial void OnCodeChanged(string oldValue, string newValue)
    {
        Compiled = false;
    }

    /// <summary>
    /// Hides the toolkit's SetProperty: it assigns and raises PropertyChanged only when the default
    /// comparer sees a different value, and returns whether it changed.
    /// </summary>
    protected new bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (!EqualityComparer<T>.Default.Equals(field, value))
        {
            field = value;
            base.OnPropertyChanged(propertyName);
            return true;
        }

        return false;
    }

    #region "Default properties and methods"
    /// <summary>
    /// Name/value pairs kept between runs; Execute writes them into same-named public properties of
    /// the instance before invoking and reads them back afterwards, so a script can hand state out
    /// through them.
    /// </summary>
    public List<ScriptProperty> Properties { get; } = [];
    public ScriptParameter[] Parameters { get; set; } = [];

    /// <summary>
    /// Each type contributes its assembly as a reference and its namespace as an import, so
    /// typeof(List&lt;&gt;) brings System.Collections.Generic. Compile removes duplicates with
    /// Distinct. Types added through AddType take effect only when Compile actually rebuilds.
    /// </summary>
    List<Type> Types { get; } = [typeof(object), typeof(Uri), typeof(Enumerable), 
        typeof(System.Xml.XmlDocument), typeof(System.Net.Http.HttpClient),
        typeof(System.Text.RegularExpressions.Regex), typeof(System.Diagnostics.Process), typeof(System.IO.Path), typeof(List<>)];


    /// <summary>
    /// Looked up once by reflection, including non-public members; the static initializer throws if
    /// Compilation has no such method.
    /// </summary>
    static MethodInfo HasSubmissionResult { get; } = typeof(Microsoft.CodeAnalysis.Compilation).GetMethod("HasSubmissionResult", 
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)??throw new NullReferenceException();
    
    public void AddType<T>()
    {
        Types.Add(typeof(T));
    }
    #endregion

    public Script<object>? Compilation { get; private set; }

    static PrintOptions PrintOptions { get; } = new()
    {
        MemberDisplayFormat = MemberDisplayFormat.SeparateLines
    };

    /// <summary>
    /// Returns true at once if already compiled; otherwise it rebuilds from Code. On failure it
    /// leaves Compiled false, puts a message in Result and returns false.
    /// </summary>
    public bool Compile(string className = "Module")
    {
        if (Compiled)
        {
            return true;
        }

        Compiled = false;
        Result = null;

        var opts = ScriptOptions.Default
            .AddReferences(Types.Select(x => x.Assembly).Distinct())
            .AddImports(Types.Select(x => x.Namespace).Distinct());

        Compilation = Microsoft.CodeAnalysis.CSharp.Scripting.CSharpScript.Create(Code, opts);
        var compilation = Compilation.GetCompilation();

        var hasresult = (bool)(HasSubmissionResult.Invoke(compilation, null)??false);

        var diags = Compilation.Compile();

        // Only Error-severity diagnostics stop the build; warnings pass. Each diagnostic is
        // rendered by the C# object formatter, only entries starting with "CSDiagnostic(" are
        // kept, and the wrapper text is stripped from the first line of each before they are
        // joined into Result.
        if ((from t in diags where t.Severity == DiagnosticSeverity.Error select t).Any())
        {
            var errors = new List<string>();

            foreach (var error in from x in diags.Select(FormatObject) where x.StartsWith("CSDiagnostic(") select x)
            {
                errors.Add(error.Split(Environment.NewLine).First().Replace("CSDiagnostic(", "").Replace(") {", ""));
            }

            Result = string.Join(Environment.NewLine, errors);
            
            return false;
        }

        // The compilation is emitted to memory and loaded with Assembly.Load, so each successful
        // rebuild loads another assembly into the process.
        var peStream = new MemoryStream();

        var emitResult = Compilation.GetCompilation().Emit(peStream);

        if (!emitResult.Success)
        {
            Result = "Emit failed";
            return false;
        }

        var assembly = Assembly.Load(peStream.ToArray());
        // Matches the simple type name exactly (ordinal), taking the first hit, so a same-named
        // nested or namespaced class may be chosen.
        type = assembly.GetTypes().FirstOrDefault(x => x.Name.Equals(className, StringComparison.Ordinal));

        if (type == null)
        {
            // all ok so far, but there's no class
            Result = $"Compiled, but could not find class '{className}'.";
            return false;
        }

        // One instance from the parameterless constructor is reused by every Execute until the
        // next rebuild, so its fields persist across runs.
        obj = Activator.CreateInstance(type);

        ParseScriptParameters(type);

        Result = "Compiled OK";
        // Set last, after the instance and Parameters exist, so GetMethod and Execute never see a
        // half-built state.
        Compiled = true;

        return true;
    }

    /// <summary>
    /// Takes public, non-indexed instance properties that carry a ScriptParameterAttribute, with
    /// inherited attributes included. A ScriptConstantAttribute yields a ScriptConstant and any
    /// other yields a ScriptVariable. The resulting list is sorted by Sequence.
    /// </summary>
    void ParseScriptParameters(Type scripttype)
    {
        var props = from p in scripttype.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                       where p.GetIndexParameters().Length == 0
                       select new
                       {
                           Prop = p,
                           Attr = p.GetCustomAttribute<ScriptParameterAttribute>(true)
                       } into x
                       where x.Attr != null
                       select x;
        
        var args = new List<ScriptParameter>();
        
        foreach (var p in props)
        {
            var arg = p.Attr switch
            {
                ScriptConstantAttribute => new ScriptConstant(),
                _ => new ScriptVariable() as ScriptParameter
            };

            arg.Name = p.Prop.Name;
            arg.Type = p.Prop.PropertyType;
            arg.Sequence = p.Attr.Sequence;

            args.Add(arg);
        }

        Parameters = (from a in args orderby a.Sequence select a).ToArray();
    }

    /// <summary>
    /// Uses case-sensitive matching and the first match; it appends a new entry only when the name
    /// is absent.
    /// </summary>
    public void SetValue(string name, object value)
    {
        var prop = Properties.FirstOrDefault(x => x.Name.Equals(name));

        if (prop == null)
        {
            Properties.Add(new ScriptProperty(name, value));
            return;
        }

        prop.Value = value;
    }

    public object? GetValue(string name, object? defaultvalue = null )
    {
        var prop = Properties.FirstOrDefault(x => x.Name.Equals(name));

        return prop == null ? defaultvalue : prop.Value;
    }

    /// <summary>
    /// className is ignored; this and GetObject return whatever the last successful Compile stored.
    /// </summary>
    Type? GetClassType(string className = "Module")
    {
        return type;
    }

    public object? GetObject(string className = "Module")
    {
        return obj;
    }

    /// <summary>
    /// Returns null until compiled; Type.GetMethod throws AmbiguousMatchException if the public
    /// method is overloaded.
    /// </summary>
    public MethodInfo? GetMethod(string className = "Module", string methodName = "Execute")
    {
        var type = GetClassType(className);

        return Compiled && type != null ? type.GetMethod(methodName) : null;
    }

    /// <summary>
    /// Returns defaultResult untouched when not compiled or when the method is missing. A failure
    /// to set one property is written to the console and does not stop the run.
    /// </summary>
    public async Task<T?> Execute<T>(string classname="Module", string methodname="Execute", object[]? parameters=null, T? defaultResult=default(T) )
    {
        object? result = defaultResult;

        var cls = GetClassType(classname);
        var obj = GetObject(classname);
        var method = GetMethod(classname, methodname);

        if (Compiled && cls != null && method != null)
        {
            try
            {
                // set any properties in the object matching the corresponding scripting properties
                foreach (var prop in Properties)
                {
                    try
                    {
                        var scriptprop = cls.GetProperty(prop.Name);
                        scriptprop?.SetValue(obj, prop.Value);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }

                // The return type must be exactly T or Task<T>; with T = string, a method
                // returning object reaches the throw below. The outer catch turns that into a
                // dialog and defaultResult is returned.
                if (method.ReturnType == typeof(T))
                {
                    var syncres = method.Invoke(obj, parameters ?? []);
                    // A null synchronous result becomes default(T).
                    result = (T)(syncres??default(T)!);
                }
                else if (method.ReturnType == typeof(Task<T>))
                {
                    try
                    {
                        var task = method.Invoke(obj, parameters ?? []);

                        var resultTask = (Task<T>)(task??default(T)!);

                        if (resultTask != null) 
                        {
                            // If the invoked method or its awaited task fails, a dialog is shown
                            // and defaultResult is returned without reading properties back.
                            result = await resultTask;
                        }
                    }
                    catch (Exception ex)
                    {
                        await DialogHelper.ShowMessageAsync("Cannot Run Script!\n\n" + ex.GetBaseException().Message, "Error");
                        return defaultResult;
                    }
                }
                else
                {
                    throw new Exception($"Method must return either {typeof(T).Name} or Task<{typeof(T).Name}>");
                }

                // update the scripting property values from those in the object
                foreach (var prop in Properties)
                {
                    var scriptprop = cls.GetProperty(prop.Name);

                    if (scriptprop != null)
                    {
                        prop.Value = scriptprop.GetValue(obj);
                    }
                }
            }
            catch (Exception ex)
            {
                await DialogHelper.ShowMessageAsync("Cannot Run Script!\n\n" + ex.GetBaseException().Message, "Error");
            }
        }

        return ((T?)result);
    }

    /// <summary>
    /// Compiles if needed. A compile failure is shown in a dialog, and Execute then returns default
    /// because Compiled is still false.
    /// </summary>
    public async Task<T?> ExecuteAsync<T>()
    {
        if (!Compile())
        {
            await DialogHelper.ShowMessageAsync("Cannot Compile Script!\n\n" + Result, "Error");
        }

        return await Execute<T>();
    }

    static string FormatException(Exception ex)
    {
        return CSharpObjectFormatter.Instance.FormatException(ex);
    }

    /// <summary>
    /// SeparateLines formatting puts the diagnostic summary on the first line, which Compile relies
    /// on when it splits the text.
    /// </summary>
    static string FormatObject(object o)
    {
        return CSharpObjectFormatter.Instance.FormatObject(o, PrintOptions);
    }
}
