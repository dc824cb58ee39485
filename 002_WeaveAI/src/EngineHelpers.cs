using InABox.Core;

using System.Text.Json;
using System.Text.Json.Nodes;

using Weave.AI.Tools;

namespace Weave.AI;

/// <summary>
///     Static helpers used by both the streaming and non-streaming engine paths, and shared
///     across the three provider dialects. Kept static and free of state so they can be used
///     directly without provider HTTP plumbing.
/// </summary>
internal static class EngineHelpers
{
    // Anthropic's wire format lets an assistant or user message carry multiple content blocks
    // (text + tool_use, text + tool_result). Rather than emit separate text and tool blocks
    // (which would create the adjacent-assistant-message bug Anthropic explicitly rejects),
    // text deltas are appended to the most recent text block in the content array.
    public static void AppendOrAddText(JsonArray blocks, string text)
    {
        // Only the final block is checked. If a tool block came last, the text starts a new block,
        // so text and tool blocks keep their original order.
        if (blocks.Count > 0)
            if (blocks[blocks.Count - 1] is JsonObject last && last["type"]?.ToString() == "text")
            {
                // A text block with no "text" value counts as empty, so the delta is kept rather
                // than turned into a null.
                last["text"] = (last["text"]?.ToString() ?? string.Empty) + text;
                return;
            }

        blocks.Add(new JsonObject
            { ["type"] = "text", ["text"] = text });
    }

    // Streamed tool-call arguments arrive as fragments; we only parse once the provider signals
    // the tool call is complete. A malformed arguments string is logged and falls back to an
    // empty object.
    public static JsonNode SafeParseJson(string json)
    {
        if (string.IsNullOrEmpty(json))
            return new JsonObject();
        try
        {
            // The input "null" parses to a null node, and that case also falls back to an empty
            // object.
            return JsonNode.Parse(json) ?? new JsonObject();
        }
        catch (JsonException ex)
        {
            // Only JsonException is caught here; any other exception reaches the caller.
            Logger.Send(LogType.Error, "", "EngineHelpers.SafeParseJson: " + ex.Message);
            return new JsonObject();
        }
    }

    // Tool handlers take a raw JsonElement so the handler can deserialise directly into its
    // own parameter DTO without round-tripping through a serialised string. ParseArgs is the
    // shared boundary — given the model's arguments JSON string, it produces a JsonElement; a
    // DTO receiving this through JSS.Deserialize<T>(element, options) or element.Deserialize<T>
    // can bind it to primitives, Guids, enums, nested DTOs, and collections.
    public static JsonElement ParseArgs(string json)
    {
        try
        {
            // A null string is read as "{}". An empty or malformed string throws, and the catch
            // below turns that into an empty object.
            return JsonSerializer.Deserialize<JsonElement>(json ?? "{}")!;
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", ex.Message);
            return JsonDocument.Parse("{}").RootElement;
        }
    }

    // Builds the name→tool lookup; a later tool registered under the same name replaces an earlier one.
    public static Dictionary<string, LlmTool> BuildToolMap(IReadOnlyList<LlmTool> tools)
    {
        // Ordinal comparison keeps names case-sensitive, so "Find" and "find" are separate tools.
        var map = new Dictionary<string, LlmTool>(StringComparer.Ordinal);
        foreach (var t in tools)
            map[t.Name] = t;
        return map;
    }

    // Anthropic places the cache_control marker on the LAST tool of the list to cache the
    // whole tool-preamble. Ephemeral cache lifetime is ~5 minutes, well within a single
    // conversation's turn-loop so the breakpoint stays warm across multiple turns.
    public static JsonArray? BuildAnthropicToolsArray(IReadOnlyList<LlmTool> tools)
    {
        // No tools gives null, not an empty array.
        if (tools.Count == 0)
            return null;
        var arr = new JsonArray();
        foreach (var t in tools)
            arr.Add(new JsonObject
            {
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["input_schema"] = t.JsonSchema is null
                                       ? null
                                       : JsonSerializer.SerializeToNode(t.JsonSchema)
            });
        // The guard at 85 ensures the array is non-empty here. Only the last tool gets the marker,
        // so every tool before it falls inside the cached prefix.
        if (arr[arr.Count - 1] is JsonObject last)
            last["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
        return arr;
    }

    // OpenAI's function tools are flat: name, description and parameters sit beside "type".
    public static JsonArray? BuildOpenAIToolsArray(IReadOnlyList<LlmTool> tools)
    {
        if (tools.Count == 0)
            return null;
        var arr = new JsonArray();
        foreach (var t in tools)
            arr.Add(new JsonObject
            {
                ["type"] = "function",
                ["name"] = t.Name,
                ["description"] = t.Description,
                ["parameters"] = t.JsonSchema is null
                                     ? null
                                     : JsonSerializer.SerializeToNode(t.JsonSchema)
            });
        return arr;
    }

    // Ollama's /api/chat tool format nests the definition under "function" and has no cache_control support.
    public static JsonArray? BuildOllamaToolsArray(IReadOnlyList<LlmTool> tools)
    {
        if (tools.Count == 0)
            return null;
        var arr = new JsonArray();
        foreach (var t in tools)
            arr.Add(new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["parameters"] = t.JsonSchema is null
                                         ? null
                                         : JsonSerializer.SerializeToNode(t.JsonSchema)
                }
            });
        return arr;
    }

    // Common tool-invocation helper shared by both streaming and non-streaming loops. Catches
    // handler exceptions so a bad tool can't abort the turn — the error is surfaced back to the
    // model as the tool's result string, giving it a chance to recover or explain to the user.
    // Returns the serialised result for the provider's tool_result contract plus a bool IsError
    // (Anthropic uses it; OpenAI/Ollama don't distinguish both).
    public static async Task<(string ResultJson, bool IsError, object? RawResult)> InvokeToolAsync(
        Dictionary<string, LlmTool> map,
        string toolName,
        string argsJson)
    {
        if (!map.TryGetValue(toolName, out var tool))
            return ($"Unknown tool: {toolName}", true, null);
        try
        {
            // Argument parsing runs inside the try, so any failure here or in the handler becomes
            // an error result, not an exception.
            var argsElement = ParseArgs(argsJson);
            var result = await tool.Handler(argsElement).ConfigureAwait(false);
            // RawResult keeps the handler's own object next to its serialised form.
            return (JsonSerializer.Serialize(result), false, result);
        }
        catch (Exception ex)
        {
            // Only the message is returned; the stack trace is not passed to the model.
            return (ex.Message, true, null);
        }
    }
}
