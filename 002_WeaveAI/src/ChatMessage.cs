using System.Text.Json;

namespace Weave.AI;

/// <summary>
/// Record equality also compares CacheBoundary, not just Role and Content.
/// </summary>
public sealed record ChatMessage(ChatRole Role, string Content)
{
    /// <summary>
    /// When true, marks a block boundary for prompt cache.
    /// </summary>
    public bool CacheBoundary { get; init; }
}
