using System;
using System.Collections.Generic;
using InABox.Core;
using InABox.Scripting;

namespace Weave.AI.Tools;

/// <summary>
/// The tools every request gets, in the order the model is shown them.
/// New tools go at the end.
/// </summary>
public static class ToolCatalog
{
    /// <summary>
    /// Each call builds a new list. The Create() tools are fresh each time, while CompileTool is
    /// the same shared instance.
    /// </summary>
    public static IReadOnlyList<LlmTool> All(
        Func<ScriptExampleQuery, IReadOnlyList<ScriptExample>> exampleSearch = null,
        string section = null,
        string dataModel = null)
        => new List<LlmTool>
        {
            EntitySchemaTool.Create(),
            ApiReferenceTool.Create(),
            CompileTool.Tool,
            CustomModuleExamplesTool.Create(exampleSearch ?? NoExamples, section, dataModel),
            InABoxQueryTool.Create(),
        };

    private static IReadOnlyList<ScriptExample> NoExamples(ScriptExampleQuery query)
        => Array.Empty<ScriptExample>();

    /// <summary>
    /// The shared script compile tool, exposed separately so callers can
    /// reach it directly.
    /// </summary>
    public static ScriptCompileTool CompileTool { get; } =
        new ScriptCompileTool(4);
}
