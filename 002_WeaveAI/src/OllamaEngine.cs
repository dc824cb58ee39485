using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

using InABox.Core;

using Weave.AI.Tools;

namespace Weave.AI;

/// <summary>Streams chat completions from a local Ollama instance via its native /api/chat NDJSON endpoint, with a multi-turn tool-calling loop.</summary>
public sealed class OllamaEngine : ILlmEngine, IDisposable
{
    private const int MaxToolIterations = 10;

    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly Uri _baseUrl;
    private readonly Uri _chatEndpoint;
    private readonly Uri _tagsEndpoint;

    /// <inheritdoc/>
    public string DisplayName => "Ollama";

    /// <summary>The default Ollama model for this engine instance; <see cref="GetAvailableModelsAsync"/> refreshes the live list on demand.</summary>
    public string Model { get; set; }

    /// <param name="model">Ollama model name; defaults to <c>qwen3-vl:30b</c>.</param>
    /// <param name="baseUrl">Base URL of the Ollama instance; defaults to <c>http://localhost:11434</c>.</param>
    /// <param name="http">Optional <see cref="HttpClient"/> to use; one is allocated internally and owned by this engine if not supplied.</param>
    public OllamaEngine(string model = "qwen3-vl:30b", string baseUrl = "http://localhost:11434", HttpClient? http = null)
    {
        Model = model;
        _baseUrl = new Uri(baseUrl);
        _chatEndpoint = new Uri(_baseUrl, "/api/chat");
        _tagsEndpoint = new Uri(_baseUrl, "/api/tags");
        // No client timeout, because a streamed reply can outlast the default 100 s. Stopping goes
        // through the cancellation token instead.
        _http = http ?? new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        // Only a client created here is disposed; a supplied one stays the caller's.
        _ownsHttp = http is null;
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        if (_ownsHttp)
            _http.Dispose();
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken cancellationToken = default)
    {
        // Every failure except cancellation returns the configured model as a one-item list, so
        // callers always get a non-empty list.
        try
        {
            using var resp = await _http.GetAsync(_tagsEndpoint, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Send(LogType.Error, "", $"OllamaEngine: GET {_tagsEndpoint} returned {(int)resp.StatusCode} {resp.ReasonPhrase}; falling back to configured model.");
                return [Model];
            }

            var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            JsonObject? doc;
            try
            {
                doc = JsonNode.Parse(body) as JsonObject;
            }
            catch (JsonException ex)
            {
                Logger.Send(LogType.Error, "", $"OllamaEngine: /api/tags response was not valid JSON ({ex.Message}); falling back to configured model.");
                return [Model];
            }

            if (doc?["models"] is not JsonArray models)
            {
                Logger.Send(LogType.Info, "", "OllamaEngine: /api/tags response had no `models` array; falling back to configured model.");
                return [Model];
            }

            var names = new List<string>();
            foreach (var entry in models)
            {
                var name = entry!["name"]?.ToString();
                if (!string.IsNullOrEmpty(name))
                    names.Add(name);
            }
            // Entries without a name are skipped; if none remain, the configured model is
            // returned.
            return names.Count > 0 ? names : [Model];
        }
        catch (OperationCanceledException)
        {
            throw; // let the caller decide — cancellation isn't "Ollama is unreachable".
        }
        catch (HttpRequestException ex)
        {
            // Connection-refused, DNS failure, etc. — surface as a warning, keep current Model.
            Logger.Send(LogType.Error, "", $"OllamaEngine: cannot reach {_tagsEndpoint} — is Ollama running? ({ex.Message})");
            return [Model];
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", $"OllamaEngine: unexpected error while listing models ({ex.GetType().Name}: {ex.Message}); falling back to configured model.");
            return [Model];
        }
    }

    /// <inheritdoc/>
    public async IAsyncEnumerable<ChatStreamEvent> StreamCompletionAsync(
        IReadOnlyList<ChatMessage> history,
        IReadOnlyList<LlmTool> tools,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var messagesJson = new JsonArray();
        foreach (var m in history)
        {
            // Any role other than System or Assistant is sent as "user", and null content is sent
            // as "".
            var node = new JsonObject
            {
                ["role"] = m.Role switch
                {
                    ChatRole.System => "system",
                    ChatRole.Assistant => "assistant",
                    _ => "user"
                },
                ["content"] = m.Content ?? string.Empty
            };
            messagesJson.Add(node);
        }

        var toolMap = EngineHelpers.BuildToolMap(tools);
        var toolsArray = EngineHelpers.BuildOllamaToolsArray(tools);

        // Each pass is one HTTP round-trip. The loop ends after a pass with no tool calls and
        // throws after 10 passes that all had calls.
        for (var iter = 0; iter < MaxToolIterations; iter++)
        {
            // Buffers reset per HTTP round-trip. Ollama emits one tool_call per NDJSON
            // frame (no aggregation across deltas); we still buffer both shapes
            // uniformly with the OpenAI engine so the downstream loop is identical.
            var assistantText = new StringBuilder();
            var completedToolCalls = new List<CompletedToolCall>();

            // Stream from Ollama and re-emit text deltas immediately for UI responsiveness.
            await foreach (var ev in StreamOnceAsync(messagesJson, toolsArray, cancellationToken).ConfigureAwait(false))
            {
                if (ev is InternalText t)
                {
                    assistantText.Append(t.Text);
                    yield return new ChatTextDelta(t.Text);
                }
                else if (ev is InternalToolCall tc)
                {
                    completedToolCalls.Add(new CompletedToolCall(tc.Id, tc.Name, tc.Arguments));
                }
            }

            // A text-only reply ends the stream; its text has already been yielded.
            if (completedToolCalls.Count == 0)
                yield break;

            // Append the assistant turn (text + tool_calls) so the next Ollama round-trip sees coherent history.
            var assistantTurn = new JsonObject
            {
                ["role"] = "assistant",
                ["content"] = assistantText.ToString()
            };
            var assistantToolCalls = new JsonArray();
            foreach (var c in completedToolCalls)
            {
                assistantToolCalls.Add(new JsonObject
                {
                    ["function"] = new JsonObject
                    {
                        ["name"] = c.Name,
                        ["arguments"] = EngineHelpers.SafeParseJson(c.Arguments)
                    }
                });
            }
            assistantTurn["tool_calls"] = assistantToolCalls;
            // The assistant turn with its calls must come before the tool messages that answer
            // them.
            messagesJson.Add(assistantTurn);

            foreach (var c in completedToolCalls)
            {
                // Tools run one at a time in the order the model gave them. The call event is
                // yielded before the invocation and the result after it.
                yield return new ChatToolCall(c.Id, c.Name, EngineHelpers.ParseArgs(c.Arguments))
                {
                    DisplayFormatter = toolMap.TryGetValue(c.Name, out var t) ? t.Display : null
                };

                var (resultJson, isError, result) = await EngineHelpers.InvokeToolAsync(toolMap, c.Name, c.Arguments).ConfigureAwait(false);
                yield return new ChatToolResult(c.Id, c.Name, result, isError);

                // Ollama doesn't use tool_call_id; feed back by tool name as a "tool" role message.
                messagesJson.Add(new JsonObject
                {
                    ["role"] = "tool",
                    ["name"] = c.Name,
                    ["content"] = resultJson
                });
            }

            // Loop again so Ollama can read the tool results and produce its final text.
        }

        throw new InvalidOperationException($"Ollama tool-iteration cap reached ({MaxToolIterations}); the model did not produce a final assistant message.");
    }

    private sealed record CompletedToolCall(string Id, string Name, string Arguments);

    private abstract record InternalEvent;
    private sealed record InternalText(string Text) : InternalEvent;
    private sealed record InternalToolCall(string Id, string Name, string Arguments) : InternalEvent;

    private async IAsyncEnumerable<InternalEvent> StreamOnceAsync(
        JsonArray messages,
        JsonArray? toolsArray,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var body = new JsonObject
        {
            ["model"] = Model,
            ["stream"] = true,
            ["messages"] = messages.DeepClone()
        };
        if (toolsArray is not null)
        {
            body["tools"] = toolsArray.DeepClone();
        }

        using var req = new HttpRequestMessage(HttpMethod.Post, _chatEndpoint)
        {
            // Ollama has no per-request Authorization; it's a local service.
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };

        // Reading after headers lets NDJSON lines be handled as they arrive instead of after the
        // whole body is buffered.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();

        await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream);

        // The counter is per round-trip, so synthesized ids restart at ollama_call_1 on each
        // request.
        var toolCallCounter = 0;

        string? line;
        while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) != null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(line))
                continue;

            JsonObject? evt;
            try
            {
                evt = JsonNode.Parse(line) as JsonObject;
            }
            catch (JsonException)
            {
                // A frame that is not valid JSON is dropped silently and reading continues.
                continue; // skip malformed NDJSON frame
            }
            if (evt is null)
                continue;

            if (evt["message"] is JsonObject message)
            {
                var content = message["content"]?.ToString();
                if (!string.IsNullOrEmpty(content))
                {
                    yield return new InternalText(content);
                }

                if (message["tool_calls"] is JsonArray toolCalls)
                {
                    foreach (var tc in toolCalls)
                    {
                        if (tc!["function"] is not JsonObject fn)
                            continue;

                        var name = fn["name"]?.ToString() ?? string.Empty;

                        // Ollama delivers `arguments` as a JsonObject (not a string).
                        // Re-serialize here so the shared parse/dispatch path can use Parse<T>(string).
                        string argsString;
                        var argsNode = fn["arguments"];
                        if (argsNode is null)
                        {
                            argsString = "{}";
                        }
                        else if (argsNode is JsonValue jv)
                        {
                            // A JSON string is taken as already-serialized arguments; any other
                            // scalar is serialized as it is.
                            argsString = jv.TryGetValue<string>(out var s) ? s : argsNode.ToJsonString();
                        }
                        else
                        {
                            argsString = argsNode.ToJsonString();
                        }

                        // Ollama doesn't always supply an id; synthesize one per round-trip.
                        var id = tc["id"]?.ToString() ?? $"ollama_call_{++toolCallCounter}";
                        yield return new InternalToolCall(id, name, argsString);
                    }
                }
            }

            // done:true ends the round-trip without waiting for the connection to close. A stream
            // that ends without it also ends normally.
            if (evt["done"] is JsonValue doneNode && doneNode.TryGetValue<bool>(out var doneFlag) && doneFlag)
            {
                yield break;
            }
        }
    }
}
