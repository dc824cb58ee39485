using System.Text.Json.Nodes;

namespace Weave.AI;

/// <summary>
///     Typed-scalar accessors for <see cref="JsonNode" />, replacing the ubiquitous
///     <c>node?["a"]?["b"]?.ToString()</c> / null-guarded conversion chains. Each returns null
///     (Nullable for value types) when the node is missing OR not of the expected scalar type —
///     so callers keep their fail-soft, don't-throw-on-a-bad-provider-payload behaviour without
///     the per-site guard noise.
/// </summary>
internal static class JsonNodeExtensions
{
    /// <summary>The node's string value, or null when absent / not a string.</summary>
    public static string? AsString(this JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;

    /// <summary>The node's int value, or null when absent / not an int.</summary>
    public static int? AsInt(this JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<int>(out var i) ? i : null;
}
