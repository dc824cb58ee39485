using System;
using System.Text.Json;

namespace Weave.AI;

public abstract record ChatStreamEvent;

public sealed record ChatTextDelta(string Text) : ChatStreamEvent;

public sealed record ChatToolCall(string Id, string Name, JsonElement Arguments) : ChatStreamEvent
{
    /// <summary>
    /// Display string for the tool call. Defaults to the raw JSON when no
    /// formatter is provided.
    /// </summary>
    public Func<JsonElement, string>? DisplayFormatter { get; init; }
    /// <summary>
    /// Falls back to raw JSON also when the formatter itself returns null.
    /// </summary>
    public string Display() => DisplayFormatter?.Invoke(Arguments) ?? Arguments.GetRawText();
}

/// <summary>
/// IsError defaults to false, so failing tools must set it explicitly.
/// </summary>
public sealed record ChatToolResult(string Id, string Name, object Result, bool IsError = false) : ChatStreamEvent;

public sealed record ChatUsage(int InputTokens, int OutputTokens) : ChatStreamEvent;
