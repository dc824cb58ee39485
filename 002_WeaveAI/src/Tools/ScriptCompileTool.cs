using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Weave.AI.Tools;

namespace InABox.Scripting;

/// <summary>
/// Compiles the C# source of a Custom Module with Roslyn against the assemblies the host
/// runs with (.NET, InABox and the host's own entity classes), so the assistant can check a
/// script before it shows it. Only errors are reported, and at most <c>maxErrors</c> of them:
/// the result is re-sent on every later request of the turn, and the first errors are the ones
/// to fix.
/// </summary>
public sealed class ScriptCompileTool
{
    private static readonly Lazy<MetadataReference[]> References = new(LoadReferences);

    private readonly int _maxErrors;

    public ScriptCompileTool(int maxErrors)
    {
        _maxErrors = maxErrors;
        Tool = new LlmTool
        {
            Name = "prs_compile",
            Description =
                "Compile the C# source of a Custom Module against the PRS and InABox assemblies. Returns " +
                "\"OK\" or the compiler errors as (line,column): error CSnnnn: message. Call it on every script " +
                $"before you show it, fix what it reports and compile again. At most {maxErrors} errors are " +
                "listed, the first ones in the source.",
            JsonSchema = new Dictionary<string, object>
            {
                ["type"] = "object",
                ["properties"] = new Dictionary<string, object>
                {
                    ["source"] = new Dictionary<string, object>
                    {
                        ["type"] = "string",
                        ["description"] = "The whole C# source of the module, usings included.",
                    },
                },
                ["required"] = new[] { "source" },
            },
            Handler = HandleAsync,
            Display = args => "compile",
        };
    }

    public LlmTool Tool { get; }

    private Task<object> HandleAsync(JsonElement args)
    {
        return Task.Run<object>(() =>
        {
            try
            {
                return Execute(args);
            }
            catch (Exception ex)
            {
                return ToolArgs.SanitiseError("prs_compile", ex);
            }
        });
    }

    private object Execute(JsonElement args)
    {
        var source = ToolArgs.GetString(args, "source");
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new ToolValidationException("Missing 'source'. Pass the whole C# source of the module.");
        }

        var compilation = CSharpCompilation.Create(
            "Module",
            [CSharpSyntaxTree.ParseText(source)],
            References.Value,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

        var errors = compilation.GetDiagnostics()
            .Where(d => d.Severity == DiagnosticSeverity.Error)
            .Select(d => d.ToString())
            .ToList();
        if (errors.Count == 0)
        {
            return new Dictionary<string, object> { ["result"] = "OK" };
        }

        var response = new Dictionary<string, object>
        {
            ["result"] = "errors",
            ["errorCount"] = errors.Count,
            ["errors"] = string.Join("\n", errors.Take(_maxErrors)),
        };
        if (errors.Count > _maxErrors)
        {
            response["note"] = $"Only the first {_maxErrors} errors are listed. Fix them and compile again.";
        }

        return response;
    }

    private static MetadataReference[] LoadReferences()
    {
        var paths = (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        return paths.Select(path => (MetadataReference)MetadataReference.CreateFromFile(path)).ToArray();
    }
}
