using Weave.AI.Tools;

namespace Weave.AI;

/// <summary>
/// Message roles for a conversation history; there is no separate role for tool results.
/// </summary>
public enum ChatRole { System, User, Assistant }

/// <summary>
/// Extends IDisposable, so whoever holds an engine must dispose it once finished.
/// </summary>
public interface ILlmEngine : IDisposable
{
    /// <summary>Display name of the engine.</summary>
    string DisplayName { get; }

    /// <summary>Currently selected model identifier.</summary>
    string Model { get; set; }

    /// <summary>Enumerates the models the backend currently serves.</summary>
    Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams assistant output as a sequence of events for the given
    /// conversation history and available tools.
    /// </summary>
    IAsyncEnumerable<ChatStreamEvent> StreamCompletionAsync(
        IReadOnlyList<ChatMessage> history,
        IReadOnlyList<LlmTool> tools,
        CancellationToken cancellationToken);
}
