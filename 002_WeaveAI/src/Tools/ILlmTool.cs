/*
 * Describes a model-callable tool as a name, a description, a schema object and an async handler
 * over the raw JSON arguments, plus an optional display formatter. ToolArgs reads typed arguments
 * without throwing. It returns null whenever the arguments are not an object, the key is absent or
 * the value has the wrong JSON kind. It also turns handler exceptions into an error dictionary for
 * the model.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Weave.AI.Tools;

public sealed class LlmTool
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required object JsonSchema { get; init; }
    public required Func<JsonElement, Task<object>> Handler { get; init; }
    public Func<JsonElement, string> Display { get; init; }
}

public sealed class ToolValidationException : Exception
{
    public ToolValidationException(string message) : base(message) { }
}

/// <summary>
/// Defensive argument extraction and error mapping for the
/// <see cref="LlmTool"/> handler boundary.
/// </summary>
internal static class ToolArgs
{
    public static string GetString(JsonElement args, string name)
    {
        if (args.ValueKind != JsonValueKind.Object) return null;
        if (!args.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind != JsonValueKind.String) return null;
        // A JSON null or a number such as 5 is not a string kind, so it yields null rather than
        // being converted.
        return value.GetString();
    }

    public static bool? GetBool(JsonElement args, string name)
    {
        if (args.ValueKind != JsonValueKind.Object) return null;
        if (!args.TryGetProperty(name, out var value)) return null;
        // Only the JSON literals true and false count. A string "true" or the number 1 yields
        // null.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    public static int? GetInt(JsonElement args, string name)
    {
        if (args.ValueKind != JsonValueKind.Object) return null;
        if (!args.TryGetProperty(name, out var value)) return null;
        if (value.ValueKind != JsonValueKind.Number) return null;
        // Values that do not fit an Int32 exactly, such as 2.5 or 3000000000, yield null instead
        // of throwing.
        return value.TryGetInt32(out var result) ? result : null;
    }

    /// <summary>
    /// A caller mistake (<see cref="ToolValidationException"/>) is relayed
    /// verbatim. Every other exception is logged and the caller gets a short
    /// reference id instead of the stack trace or any internal detail.
    /// </summary>
    public static object SanitiseError(string toolName, Exception ex)
    {
        if (ex is ToolValidationException)
            return new Dictionary<string, object> { ["error"] = ex.Message };

        // This is the first eight hex characters of a fresh GUID. It is written into both the log
        // line and the reply, so the two can be matched.
        var reference = Guid.NewGuid().ToString("N")[..8];
        InABox.Core.Logger.Send(
            InABox.Core.LogType.Error,
            "",
            $"{toolName}[{reference}]: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        return new Dictionary<string, object>
        {
            ["error"] = $"The {toolName} call could not be completed due to an internal error.",
            ["errorRef"] = reference,
        };
    }
}
