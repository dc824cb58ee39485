/*
 * Streams chat replies from the OpenAI Responses API over server-sent events and runs a loop that
 * lets the model call tools and receive their results. StreamCompletionAsync turns the chat
 * history into an input array plus an instructions string, then calls StreamOnceAsync once per
 * round. StreamOnceAsync posts the whole accumulated input and parses the event lines into private
 * text and function-call events. The calls from each round are echoed into the input, invoked
 * through EngineHelpers, and their outputs appended, so the next request carries the full
 * transcript. The loop ends when a round produces no calls, or throws after MaxToolIterations
 * rounds.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using InABox.Core;
using Weave.AI.Tools;

namespace Weave.AI;

/// <summary>
/// Chat engine that calls OpenAI's Responses API
/// (<c>POST /v1/responses</c>) directly using an <c>sk-...</c> API key.
/// Native <c>function_call</c> output items are used for tool calling.
/// </summary>
public sealed class OpenAIApiKeyEngine : ILlmEngine, IDisposable
{
    /// <summary>
    /// Counts request rounds, not tool calls. If the tenth round still returns function calls,
    /// those tools are invoked and their results yielded, and then the InvalidOperationException at
    /// the end of StreamCompletionAsync is thrown instead of making an eleventh request.
    /// </summary>
    private const int MaxToolIterations = 10;

    /// <summary>
    /// Used only when the history has no system message with non-empty content, including when all
    /// system messages are null or empty.
    /// </summary>
    private const string DefaultInstructions =
        "You are a helpful assistant. Answer the user's questions clearly and concisely. Use markdown formatting when it improves readability.";

    private readonly string _apiKey;
    private readonly string _apiBaseUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the client, so Dispose leaves a caller-supplied
    /// HttpClient for the caller to dispose.
    /// </summary>
    private readonly bool _ownsHttp;

    public string DisplayName => "OpenAI (API Key)";

    /// <summary>
    /// Read on every request in StreamOnceAsync, so changing it mid-conversation takes effect on
    /// the next tool round.
    /// </summary>
    public string Model { get; set; }

    /// <summary>Default Responses API endpoint.</summary>
    public const string DefaultApiBaseUrl = "https://api.openai.com/v1";

    public OpenAIApiKeyEngine(
        string apiKey,
        string model = "gpt-5",
        string apiBaseUrl = DefaultApiBaseUrl,
        HttpClient? http = null)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
            throw new ArgumentException("API key is required.", nameof(apiKey));

        _apiKey = apiKey;
        // Trailing slashes are trimmed so appending "/models" or "/responses" gives exactly one
        // separator; for example "base/v1/" becomes "base/v1", then "base/v1/responses".
        _apiBaseUrl = apiBaseUrl.TrimEnd('/');
        // With an infinite timeout, a long streaming response is ended only by the cancellation
        // token or by the server closing it.
        _http = http ?? new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        _ownsHttp = http is null;
        Model = model;
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    /// <summary>
    /// Returned whenever the live listing fails, cannot be parsed, or contains no matching ids.
    /// </summary>
    private static readonly IReadOnlyList<string> KnownModels = new[]
    {
        "gpt-5", "gpt-5-mini", "gpt-5-nano", "gpt-4o", "gpt-4o-mini",
    };

    /// <summary>
    /// The bare catch also catches an OperationCanceledException from the token, so cancellation
    /// returns the fallback list instead of throwing.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _apiBaseUrl + "/models");
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _apiKey);

            using var resp = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return KnownModels;

            var json = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (JsonNode.Parse(json) is not JsonObject obj
                || obj["data"] is not JsonArray data)
            {
                return KnownModels;
            }

            var names = new List<string>();
            foreach (var entry in data)
            {
                var id = entry!["id"]?.ToString();
                if (string.IsNullOrEmpty(id)) continue;
                // Keeps ids starting with "gpt-", "o1" or "o3", ignoring case; for example
                // "GPT-4o" is kept, while "o4-mini" and embedding models are dropped.
                if (id.StartsWith("gpt-", StringComparison.OrdinalIgnoreCase)
                    || id.StartsWith("o1", StringComparison.OrdinalIgnoreCase)
                    || id.StartsWith("o3", StringComparison.OrdinalIgnoreCase))
                {
                    names.Add(id);
                }
            }
            names.Sort(StringComparer.OrdinalIgnoreCase);
            // Sorted case-insensitively; an empty result falls back to the fixed list.
            return names.Count > 0 ? names : KnownModels;
        }
        catch
        {
            return KnownModels;
        }
    }

    public async IAsyncEnumerable<ChatStreamEvent> StreamCompletionAsync(
        IReadOnlyList<ChatMessage> history,
        IReadOnlyList<LlmTool> tools,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var input = new JsonArray();
        string? instructions = null;
        foreach (var message in history)
        {
            // Example: system messages "A" then "B" become the instructions "A\n\nB", and neither
            // appears in the input array.
            if (message.Role == ChatRole.System)
            {
                // Fold every system message into the Responses API
                // `instructions` field so the user/assistant turns stay a
                // pure conversation log.
                instructions = string.IsNullOrEmpty(instructions)
                    ? message.Content
                    : instructions + "\n\n" + message.Content;
                continue;
            }

            // Any role other than Assistant is sent as "user", and null content becomes an empty
            // string.
            input.Add(new JsonObject
            {
                ["role"]    = message.Role == ChatRole.Assistant ? "assistant" : "user",
                ["content"] = message.Content ?? string.Empty,
            });
        }
        instructions = string.IsNullOrEmpty(instructions) ? DefaultInstructions : instructions;

        var toolMap = EngineHelpers.BuildToolMap(tools);
        var toolsArray = EngineHelpers.BuildOpenAIToolsArray(tools);

        // Each pass sends one request containing everything gathered so far, including earlier
        // function calls and their outputs.
        for (var iter = 0; iter < MaxToolIterations; iter++)
        {
            var calls = new List<CompletedFunctionCall>();

            // instructions is non-null here because the default was applied above.
            await foreach (var ev in StreamOnceAsync(input, instructions!, toolsArray, cancellationToken).ConfigureAwait(false))
            {
                switch (ev)
                {
                    case InternalText t:
                        yield return new ChatTextDelta(t.Text);
                        break;
                    case InternalFunctionCall fc:
                        // Calls are only collected while the stream runs. Tools run after the
                        // round's stream has finished, so all of a response's text and calls are
                        // yielded before any tool executes.
                        calls.Add(new CompletedFunctionCall(fc.CallId, fc.Name, fc.Arguments));
                        // Echo the call back in subsequent iterations so the
                        // model has its own context for the function-call
                        // output items that follow.
                        input.Add(new JsonObject
                        {
                            ["type"]      = "function_call",
                            ["call_id"]   = fc.CallId,
                            ["name"]      = fc.Name,
                            ["arguments"] = fc.Arguments,
                        });
                        break;
                }
            }

            // A round without function calls is the model's final answer, so the enumeration ends
            // normally.
            if (calls.Count == 0)
                yield break;

            foreach (var c in calls)
            {
                // Yielded before the tool runs. DisplayFormatter stays null when the name is not
                // in toolMap.
                yield return new ChatToolCall(c.CallId, c.Name, EngineHelpers.ParseArgs(c.Arguments))
                {
                    DisplayFormatter = toolMap.TryGetValue(c.Name, out var tool) ? tool.Display : null,
                };

                // Tools run one at a time in the order the model emitted them. output becomes the
                // function_call_output payload, while result and isError go to the ChatToolResult
                // event.
                var (output, isError, result) = await EngineHelpers.InvokeToolAsync(toolMap, c.Name, c.Arguments)
                    .ConfigureAwait(false);

                yield return new ChatToolResult(c.CallId, c.Name, result, isError);

                // Function output items are the Responses API mechanism by
                // which we feed a tool's return value back to the model
                // before the next iteration.
                input.Add(new JsonObject
                {
                    ["type"]    = "function_call_output",
                    ["call_id"] = c.CallId,
                    ["output"]  = output,
                });
            }
        }

        // Reached only when every one of the MaxToolIterations rounds produced function calls.
        throw new InvalidOperationException(
            $"OpenAI Responses API tool-iteration cap reached ({MaxToolIterations}); the model did not produce a final assistant message.");
    }

    /// <summary>
    /// Performs one streaming POST and translates its events. It yields text deltas as they arrive
    /// and yields each function call once its item is done. It throws on a non-success status or an
    /// error event.
    /// </summary>
    private async IAsyncEnumerable<InternalEvent> StreamOnceAsync(
        JsonArray input,
        string instructions,
        JsonArray? toolsArray,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // input and toolsArray are deep-cloned because a System.Text.Json node can have only one
        // parent. Attaching the caller's arrays directly would fail when the next round builds a
        // new body from the same arrays.
        JsonObject body = new()
        {
            ["model"] = Model,
            ["stream"] = true,
            // `store: false` keeps the response out of OpenAI's
            // server-side conversation cache; we replay the full history
            // ourselves on every call.
            ["store"] = false,
            ["input"] = input.DeepClone(),
            ["instructions"] = instructions,
        };
        if (toolsArray is not null)
            body["tools"] = toolsArray.DeepClone();

        using var req = new HttpRequestMessage(HttpMethod.Post, _apiBaseUrl + "/responses")
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {_apiKey}");
        req.Headers.TryAddWithoutValidation("Accept", "text/event-stream");

        // ResponseHeadersRead returns once headers arrive, so the event stream is read
        // incrementally instead of being buffered whole.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        if (!resp.IsSuccessStatusCode)
        {
            // The error body is read in full and included in the exception message.
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new HttpRequestException(
                $"OpenAI Responses API returned {(int)resp.StatusCode}: {text}");
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var reader = new StreamReader(stream);

        // Buffer in-flight function-call argument deltas keyed by output
        // index; OpenAI streams the `arguments` JSON in fragments. Each
        // buffer is dropped once its call has been emitted.
        var fcBuffers = new Dictionary<int, FunctionCallAccumulator>();

        string? line;
        while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
        {
            ct.ThrowIfCancellationRequested();

            // Blank lines and non-data lines such as "event:" are skipped; only data payloads are
            // parsed.
            if (string.IsNullOrEmpty(line) || !line.StartsWith("data:", StringComparison.Ordinal))
                continue;

            // Drops the five-character "data:" prefix and any leading whitespace, for example
            // "data: {...}" becomes "{...}".
            var data = line.AsSpan(5).TrimStart().ToString();
            if (data == "[DONE]")
                yield break;

            JsonObject? evt;
            try
            {
                // Valid JSON that is not an object becomes null and is skipped below.
                evt = JsonNode.Parse(data) as JsonObject;
            }
            catch (JsonException ex)
            {
                // A malformed payload is logged and skipped, and the stream keeps being read.
                Logger.Send(LogType.Error, "", $"SSE Parser error {ex.Message}");
                continue;
            }
            if (evt is null)
                continue;

            switch (evt["type"]?.ToString())
            {
                case "response.output_text.delta":
                {
                    var delta = evt["delta"]?.ToString();
                    if (!string.IsNullOrEmpty(delta))
                        yield return new InternalText(delta);
                    break;
                }
                case "response.output_item.added":
                {
                    // Function-call items are added with their stable call-id
                    // immediately; remember it so the matching `item.done`
                    // event can emit a tidy InternalFunctionCall event.
                    if (evt["item"] is JsonObject item && item["type"]?.ToString() == "function_call")
                    {
                        // When AsInt gives null, index 0 is used, so such items share one buffer
                        // slot.
                        var idx = evt["output_index"].AsInt() ?? 0;
                        // The call id prefers call_id, then the item's id, then an empty string.
                        // The same id is echoed back in function_call and function_call_output
                        // items.
                        fcBuffers[idx] = new FunctionCallAccumulator(
                            item["call_id"]?.ToString() ?? item["id"]?.ToString() ?? string.Empty,
                            item["name"]?.ToString() ?? string.Empty);
                    }
                    break;
                }
                case "response.function_call_arguments.delta":
                {
                    var idx = evt["output_index"].AsInt() ?? 0;
                    // Argument deltas for an index with no added function-call item are ignored.
                    if (fcBuffers.TryGetValue(idx, out var fc))
                        fc.Arguments.Append(evt["delta"]?.ToString() ?? string.Empty);
                    break;
                }
                case "response.output_item.done":
                {
                    var idx = evt["output_index"].AsInt() ?? 0;
                    if (fcBuffers.TryGetValue(idx, out var fc))
                    {
                        // `item.done` carries the final, accumulated
                        // arguments string; prefer that over our running
                        // buffer.
                        var finalArgs = (evt["item"] as JsonObject)?["arguments"]?.ToString();
                        // The running buffer is used only when the done event has no non-empty
                        // arguments.
                        var argsText = !string.IsNullOrEmpty(finalArgs) ? finalArgs! : fc.Arguments.ToString();
                        yield return new InternalFunctionCall(fc.CallId, fc.Name, argsText);
                        // Removing the entry means a later item at the same index starts with
                        // empty arguments.
                        fcBuffers.Remove(idx);
                    }
                    break;
                }
                // Either terminal event ends this round, and any lines after it are not read.
                case "response.completed":
                case "response.done":
                    yield break;
                case "response.error":
                case "error":
                {
                    // The message is taken from error.message, then a top-level message, then the
                    // raw data payload.
                    var msg = evt["error"]?["message"]?.ToString()
                              ?? evt["message"]?.ToString()
                              ?? data;
                    throw new HttpRequestException("OpenAI Responses API error: " + msg);
                }
            }
        }
    }

    /// <summary>
    /// A function call captured during a round, kept until the stream ends and the tool is invoked.
    /// </summary>
    private sealed record CompletedFunctionCall(string CallId, string Name, string Arguments);

    /// <summary>
    /// Events passed only between StreamOnceAsync and StreamCompletionAsync, never exposed outside
    /// this class.
    /// </summary>
    private abstract record InternalEvent;
    private sealed record InternalText(string Text) : InternalEvent;
    private sealed record InternalFunctionCall(string CallId, string Name, string Arguments) : InternalEvent;

    /// <summary>
    /// Per-output-index state for a function call still streaming: id and name from the added
    /// event, plus appended argument fragments.
    /// </summary>
    private sealed class FunctionCallAccumulator
    {
        public string CallId { get; }
        public string Name { get; }
        public StringBuilder Arguments { get; } = new();

        public FunctionCallAccumulator(string callId, string name)
        {
            CallId = callId;
            Name = name;
        }
    }
}
