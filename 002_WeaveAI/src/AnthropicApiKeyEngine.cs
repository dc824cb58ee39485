/*
 * Streams chat completions from the Anthropic Messages API and runs any tools the model asks for,
 * all within one conversational turn. StreamCompletionAsync turns the chat history into system
 * blocks and a messages array, then calls StreamOnceAsync repeatedly. Each call posts one
 * streaming request and turns server-sent event frames into private text, tool-use and usage
 * records. Text and usage are passed straight to the caller. When a pass yields tool calls, the
 * tools run, the assistant blocks and a user message of tool results are appended to the shared
 * messages array, and the model is prompted again. The loop ends when a pass yields no tool calls,
 * or throws once the iteration cap is reached.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using InABox.Core;
using Weave.AI.Tools;

namespace Weave.AI;

/// <summary>
/// <see cref="ILlmEngine"/> backed by the Anthropic Messages API
/// (<c>POST /v1/messages</c>) authenticated with a direct API key
/// (x-api-key header).
///
/// Streaming is server-sent events; the tool-use loop accumulates
/// <c>input_json_delta</c> fragments per block until <c>content_block_stop</c>,
/// dispatches every tool_use, then re-prompts with a synthesized user message
/// that contains the matching tool_result blocks. Capped at
/// <see cref="MaxToolIterations"/> per turn so an assistant looping on a
/// failing tool cannot run on indefinitely.
/// </summary>
public sealed class AnthropicApiKeyEngine : ILlmEngine
{
	public const string DefaultApiBaseUrl = "https://api.anthropic.com";
	private const string AnthropicVersion = "2023-06-01";
	/// <summary>
	/// Counts request passes within one StreamCompletionAsync call, not individual tools. If the
	/// tenth pass still asks for tools, those tools run and then the exception after the loop is
	/// thrown.
	/// </summary>
	private const int MaxToolIterations = 10;
	public const int DefaultMaxTokens = 16384;

	/// <summary>
	/// GetAvailableModelsAsync returns this fixed list without making any request.
	/// </summary>
	private static readonly IReadOnlyList<string> KnownModels =
	[
		"claude-opus-4-7",
		"claude-sonnet-4-6",
		"claude-haiku-4-5"
	];

	private readonly string _apiKey;
	private readonly string _apiBaseUrl;
	private readonly HttpClient _http;
	/// <summary>
	/// True only when the constructor created the client, so Dispose never disposes a
	/// caller-supplied HttpClient.
	/// </summary>
	private readonly bool _ownsHttp;
	private readonly int _maxTokens;
	/// <summary>
	/// When set, StreamOnceAsync calls this instead of adding the x-api-key header, so the
	/// placeholder key from the internal constructor is never sent.
	/// </summary>
	private readonly Func<HttpRequestMessage, CancellationToken, Task>? _authorize;

	public string DisplayName => "Anthropic Claude (API Key)";
	public string Model { get; set; }

	public AnthropicApiKeyEngine(
		string apiKey,
		string model = "claude-sonnet-4-6",
		string apiBaseUrl = DefaultApiBaseUrl,
		int maxTokens = DefaultMaxTokens,
		HttpClient? http = null)
	{
		// Null, empty and whitespace-only keys are all rejected here.
		if (string.IsNullOrWhiteSpace(apiKey))
			throw new ArgumentException("API key is required.", nameof(apiKey));
		_apiKey = apiKey;
		_apiBaseUrl = apiBaseUrl.TrimEnd('/');
		// The owned client has no timeout, so a long streamed response is bounded only by the
		// cancellation token.
		_http = http ?? new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
		_ownsHttp = http is null;
		_maxTokens = maxTokens;
		Model = model;
	}

	/// <summary>
	/// Passes a fixed non-empty key so the public constructor's check succeeds; the authorize
	/// callback supplies the real credentials on each request.
	/// </summary>
	internal AnthropicApiKeyEngine(Func<HttpRequestMessage, CancellationToken, Task> authorize, string model, string apiBaseUrl, HttpClient? http)
		: this("oauth", model, apiBaseUrl, DefaultMaxTokens, http)
	{
		_authorize = authorize;
	}

	public void Dispose()
	{
		if (_ownsHttp) _http.Dispose();
	}

	public Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken cancellationToken = default)
		=> Task.FromResult(KnownModels);

	public async IAsyncEnumerable<ChatStreamEvent> StreamCompletionAsync(
		IReadOnlyList<ChatMessage> history,
		IReadOnlyList<LlmTool> tools,
		[EnumeratorCancellation] CancellationToken cancellationToken)
	{
		var messages = new JsonArray();
		var systemBlocks = new JsonArray();
		// System messages go to a separate array because the API takes them as a top-level
		// parameter. Every other role that is not Assistant is sent as "user".
		foreach (var msg in history)
		{
			switch (msg.Role)
			{
				// System messages with empty content are dropped entirely.
				case ChatRole.System:
					if (!string.IsNullOrEmpty(msg.Content))
						systemBlocks.Add(BuildSystemBlock(msg));
					break;
				default:
					if (msg.CacheBoundary)
					{
						// Send the cache-boundary message as a single text block carrying an
						// ephemeral cache_control breakpoint, so the prefix up to it can be cached.
						messages.Add(new JsonObject
						{
							["role"] = msg.Role == ChatRole.Assistant ? "assistant" : "user",
							["content"] = new JsonArray
							{
								new JsonObject
								{
									["type"] = "text",
									["text"] = msg.Content ?? string.Empty,
									["cache_control"] = new JsonObject { ["type"] = "ephemeral" }
								}
							}
						});
					}
					else
					{
						messages.Add(new JsonObject
						{
							["role"] = msg.Role == ChatRole.Assistant ? "assistant" : "user",
							["content"] = msg.Content ?? string.Empty
						});
					}
					break;
			}
		}

		// The tool map and tools array are built once and reused by every pass of this turn.
		var toolMap = EngineHelpers.BuildToolMap(tools);
		var toolsArray = EngineHelpers.BuildAnthropicToolsArray(tools);
		// Single-shot guard: only one tool-result cache_control breakpoint is attached per turn.
		bool cacheBreakpointAttached = false;

		// Each iteration is one HTTP request, and messages grows by one assistant message and one
		// tool-result message per iteration.
		for (var iter = 0; iter < MaxToolIterations; iter++)
		{
			var assistantBlocks = new JsonArray();
			var completedTools = new List<CompletedTool>();

			await foreach (var item in StreamOnceAsync(systemBlocks, messages, toolsArray, cancellationToken).ConfigureAwait(false))
			{
				switch (item)
				{
					case InternalText text:
						// Text is also recorded in assistantBlocks, so the assistant message
						// replayed on the next pass carries the text alongside its tool_use
						// blocks.
						EngineHelpers.AppendOrAddText(assistantBlocks, text.Text);
						yield return new ChatTextDelta(text.Text);
						break;
					case InternalUsage usage:
						yield return new ChatUsage(usage.InputTokens, usage.OutputTokens);
						break;
					case InternalToolUse toolUse:
						// Tool calls are only collected here; they run after this pass's stream
						// has ended.
						completedTools.Add(new CompletedTool(toolUse.Id, toolUse.Name, toolUse.Json));
						assistantBlocks.Add(new JsonObject
						{
							["type"] = "tool_use",
							["id"] = toolUse.Id,
							["name"] = toolUse.Name,
							["input"] = EngineHelpers.SafeParseJson(toolUse.Json)
						});
						break;
				}
			}

			// A pass with no tool calls is treated as the final answer, and its reply is not
			// appended to messages.
			if (completedTools.Count == 0)
				yield break;

			messages.Add(new JsonObject
			{
				["role"] = "assistant",
				["content"] = assistantBlocks
			});

			var toolResults = new JsonArray();
			foreach (var tool in completedTools)
			{
				// For each tool, the caller sees the call event and then the result event. Tools
				// run one at a time in the order the model emitted them.
				yield return new ChatToolCall(tool.Id, tool.Name, EngineHelpers.ParseArgs(tool.Json))
				{
					DisplayFormatter = toolMap.TryGetValue(tool.Name, out var impl) ? impl.Display : null
				};
				var (output, isError, result) = await EngineHelpers.InvokeToolAsync(toolMap, tool.Name, tool.Json).ConfigureAwait(false);
				yield return new ChatToolResult(tool.Id, tool.Name, result, isError);
				// tool_use_id links this result to the tool_use block with the same id in the
				// assistant message just appended.
				toolResults.Add(new JsonObject
				{
					["type"] = "tool_result",
					["tool_use_id"] = tool.Id,
					["content"] = output,
					["is_error"] = isError
				});
			}

			// All results from one pass go into a single user message.
			var toolResultMessage = new JsonObject
			{
				["role"] = "user",
				["content"] = toolResults
			};
			messages.Add(toolResultMessage);

			// Attach the cache breakpoint to the last tool result of the first
			// tool-result message; later iterations don't re-stamp it.
			if (!cacheBreakpointAttached && toolResults.Count > 0)
			{
				if (toolResults[toolResults.Count - 1] is JsonObject lastResult)
				{
					lastResult["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
					cacheBreakpointAttached = true;
				}
			}
		}

		// Reached only after MaxToolIterations passes that all requested tools.
		throw new System.InvalidOperationException(
			$"Anthropic API tool-iteration cap reached ({MaxToolIterations}); the model did not produce a final assistant message.");
	}

	private static JsonObject BuildSystemBlock(ChatMessage message)
	{
		var block = new JsonObject
		{
			["type"] = "text",
			["text"] = message.Content + "\n"
		};
		// Each system block carries its own breakpoint flag, independent of the message
		// breakpoints.
		if (message.CacheBoundary)
			block["cache_control"] = new JsonObject { ["type"] = "ephemeral" };
		return block;
	}

	private async IAsyncEnumerable<InternalEvent> StreamOnceAsync(
		JsonArray systemBlocks,
		JsonArray messages,
		JsonArray? toolsArray,
		[EnumeratorCancellation] CancellationToken ct)
	{
		// The arrays are deep-cloned because a JsonNode can have only one parent. Attaching the
		// live messages array would throw, and the original must stay free for later iterations to
		// append to.
		var request = new JsonObject
		{
			["model"] = Model,
			["max_tokens"] = _maxTokens,
			["stream"] = true,
			["messages"] = messages.DeepClone()
		};
		// system is a top-level Anthropic request parameter accepting ragged blocks.
		if (systemBlocks.Count > 0)
			request["system"] = systemBlocks.DeepClone();
		// A null tools array leaves the "tools" key out of the request.
		if (toolsArray is not null)
			request["tools"] = toolsArray.DeepClone();

		using var requestMessage = new HttpRequestMessage(HttpMethod.Post, $"{_apiBaseUrl}/v1/messages")
		{
			Content = new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json")
		};
		if (_authorize is null)
			requestMessage.Headers.TryAddWithoutValidation("x-api-key", _apiKey);
		else
			await _authorize(requestMessage, ct).ConfigureAwait(false);
		requestMessage.Headers.TryAddWithoutValidation("anthropic-version", AnthropicVersion);
		requestMessage.Headers.TryAddWithoutValidation("Accept", "text/event-stream");

		// ResponseHeadersRead returns as soon as headers arrive, so events are read while the body
		// is still streaming instead of after it is buffered.
		using var response = await _http
			.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, ct)
			.ConfigureAwait(false);
		// On a failure status, the whole body is read and included in the exception message.
		if (!response.IsSuccessStatusCode)
		{
			var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
			throw new HttpRequestException($"Anthropic API returned {(int)response.StatusCode}: {body}");
		}

		await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
		using var reader = new StreamReader(stream);

		// Per-block scratch state in this pass. Anthropic streams content_block_start
		// with the type, then content_block_delta*N, then content_block_stop.
		var tools = new Dictionary<int, ToolAccumulator>();
		var inputTokens = 0;
		int outputTokens = 0;

		string? line;
		while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
		{
			// Cancellation is checked between lines, in addition to being passed to ReadLineAsync.
			ct.ThrowIfCancellationRequested();

			if (string.IsNullOrEmpty(line)) continue;
			// Only "data:" lines are parsed; "event:" lines are ignored, so the event kind comes
			// from the JSON "type" field.
			if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;

			// Drops the five-character "data:" prefix and any leading spaces, so "data: {...}"
			// becomes "{...}".
			var payload = line.AsSpan(5).TrimStart().ToString();
			if (payload == "[DONE]") yield break;

			JsonObject? chunk;
			// A malformed payload is logged and skipped. JSON that parses but is not an object
			// becomes null and is skipped below.
			try { chunk = JsonNode.Parse(payload) as JsonObject; }
			catch (JsonException jex)
			{
				Logger.Send(LogType.Error, "", "SSE Parser Error: " + jex.Message);
				continue;
			}
			if (chunk is null) continue;

			var type = chunk["type"]?.ToString();
			switch (type)
			{
				case "message_start":
					var usage = chunk["message"]?["usage"] as JsonObject;
					if (usage is not null)
					{
						// Example: input 10, cache read 200 and cache creation 50 give an
						// inputTokens of 260.
						var input = usage["input_tokens"].AsInt() ?? 0;
						var cachedRead = usage["cache_read_input_tokens"].AsInt() ?? 0;
						var cacheCreation = usage["cache_creation_input_tokens"].AsInt() ?? 0;
						// Sum all input-side token counters into one headline value.
						inputTokens = input + cachedRead + cacheCreation;
						outputTokens = usage["output_tokens"].AsInt() ?? 0;
					}
					break;
				case "message_delta":
					// Anthropic streams the output token count as a separate frame near the end.
					var deltaUsage = chunk["usage"] as JsonObject;
					// The message_delta count replaces the start value rather than adding to it.
					if (deltaUsage?["output_tokens"].AsInt() is { } outDelta)
						outputTokens = outDelta;
					break;
				case "content_block_start":
					// A missing index defaults to 0.
					var index = chunk["index"].AsInt() ?? 0;
					var block = chunk["content_block"] as JsonObject;
					// Only tool_use blocks get an accumulator; text blocks need no state because
					// their deltas are yielded immediately.
					if (block?["type"]?.ToString() == "tool_use")
					{
						tools[index] = new ToolAccumulator(
							block["id"]?.ToString() ?? string.Empty,
							block["name"]?.ToString() ?? string.Empty);
					}
					break;
				case "content_block_delta":
					var delta = chunk["delta"] as JsonObject;
					var dType = delta?["type"]?.ToString();
					if (dType == "text_delta")
					{
						var text = delta?["text"]?.ToString();
						if (!string.IsNullOrEmpty(text))
						{
							yield return new InternalText(text);
						}
					}
					else if (dType == "input_json_delta")
					{
						var deltaIndex = chunk["index"].AsInt() ?? 0;
						// Fragments for an index that has no accumulator are dropped.
						if (tools.TryGetValue(deltaIndex, out var acc))
							acc.Json.Append(delta?["partial_json"]?.ToString() ?? string.Empty);
					}
					break;
				case "content_block_stop":
					var stopIndex = chunk["index"].AsInt() ?? 0;
					// A stop for a text block finds no entry and does nothing. Removing the entry
					// frees the index for reuse.
					if (tools.TryGetValue(stopIndex, out var completed))
					{
						yield return new InternalToolUse(
							completed.Id,
							completed.Name,
							completed.Json.ToString());
						tools.Remove(stopIndex);
					}
					break;
				case "message_stop":
					// Usage is reported only on message_stop. A stream that ends without it
					// produces no usage event.
					yield return new InternalUsage(inputTokens, outputTokens);
					yield break;
				case "error":
					// Falls back to the raw payload when the frame has no error message.
					var err = chunk["error"]?["message"]?.ToString() ?? payload;
					throw new HttpRequestException("Anthropic API stream error: " + err);
			}
		}
	}

	/// <summary>
	/// Mutable per-block buffer; Json grows as input_json_delta fragments arrive, until
	/// content_block_stop yields it.
	/// </summary>
	private sealed class ToolAccumulator
	{
		public string Id { get; }
		public string Name { get; }
		public StringBuilder Json { get; } = new();
		public ToolAccumulator(string id, string name)
		{
			Id = id;
			Name = name;
		}
	}

	// --- SSE-only internal records ---------------------------------------

	private abstract record InternalEvent;
	private sealed record InternalText(string Text) : InternalEvent;
	private sealed record InternalToolUse(string Id, string Name, string Json) : InternalEvent;
	private sealed record InternalUsage(int InputTokens, int OutputTokens) : InternalEvent;

	/// <summary>
	/// Holds each tool call from a pass so the tools can run after that pass's stream has finished.
	/// </summary>
	private sealed record CompletedTool(string Id, string Name, string Json);
}
