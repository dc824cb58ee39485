namespace Weave.AI
{
    using System.Linq;

    using System.Runtime.CompilerServices;
    using System.Net;
    using System.Text.Unicode;
    using System.Net.Http.Headers;
    using Microsoft.CodeAnalysis;
    using System.Net.Http;
    using System.Text.Json.Nodes;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using InABox.Core;
    using Weave.AI.OAuth;
    using Weave.AI.Tools;

    /// <summary>
    /// <see cref="ILlmEngine"/> implementation backed by the OpenAI ChatGPT
    /// Responses API at <c>/backend-api/codex/responses</c>. Auth is via
    /// OAuth2 PKCE against <c>auth.openai.com</c>.
    ///
    /// Defaults below describe the public ChatGPT-app tenant. To target a
    /// self-hosted issuer (e.g. an internal auth broker), pass non-default
    /// values for <c>clientId</c>, <c>issuer</c> and/or <c>apiBaseUrl</c> to
    /// the constructor — every captured field has <see langword="const"/>
    /// defaults in the constructor signature so callers can selectively
    /// override one axis without re-specifying the others.
    /// </summary>
    public sealed class OpenAIChatGptEngine : ILlmEngine, IDisposable
    {
        /// <summary>
        /// A function call captured from one streamed round, held until the stream ends and the
        /// tools are run.
        /// </summary>
        private sealed record CompletedFunctionCall(string CallId, string Name, string Arguments);

        public const string DefaultClientId = "YOUR_CHATGPT_OAUTH_CLIENT_ID";
        public const string DefaultIssuer = "https://auth.openai.com";
        public const string DefaultApiBaseUrl = "https://chatgpt.com/backend-api";
        public const string ProviderKey = "openai-chatgpt";

        private const string ChatPath = "/codex/responses";
        private const string AccountClaimNamespace = "https://api.openai.com/auth";
        private const string DefaultOriginator = "codex_cli_rs";
        private const string BetaResponses = "responses=experimental";
        private const string DefaultInstructions = "You are a helpful assistant embedded in a markdown writing application. Answer the user's questions clearly and concisely. Use markdown formatting when it improves readability.";
        private const int MaxToolIterations = 10;
        private const int MaxReauthAttempts = 2;

        private static readonly IReadOnlyList<string> DefaultScopes = new[]
        {
        "openid",
        "profile",
        "email",
        "offline_access",
    };

        /// <summary>
        /// Static fallback used when the per-user <c>/models</c> call cannot
        /// be made (no token yet, network failure, etc.).
        ///
        /// Keep this list conservative — it should only contain slugs the
        /// ChatGPT subscription is virtually guaranteed to have, since a
        /// stale fallback entry that 404s on POST is worse than an honest
        /// "model picker shows just the configured one".
        /// </summary>
        private static readonly IReadOnlyList<string> KnownModels = new[]
        {
        "gpt-5.5",
    };

        private readonly IOAuth2Authenticator _authenticator;
        private readonly ITokenStore _tokenStore;
        private readonly HttpClient _http;
        private readonly bool _ownsHttp;
        private readonly OAuth2Config _oauthConfig;

        private readonly string _apiBaseUrl;
        private readonly string _originator;

        private readonly SemaphoreSlim _authGate = new SemaphoreSlim(1, 1);

        public OpenAIChatGptEngine(
            IOAuth2Authenticator authenticator,
            ITokenStore tokenStore,
            string model = "gpt-5.5",
            string clientId = DefaultClientId,
            string issuer = DefaultIssuer,
            string apiBaseUrl = DefaultApiBaseUrl,
            HttpClient http = null,
            string originator = DefaultOriginator)
        {
            _authenticator = authenticator;
            _tokenStore = tokenStore;
            // An infinite timeout keeps long-running streams from being cut off by the client's
            // default timeout. Callers stop a request through the cancellation token instead.
            _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            // Only a client created here is disposed by Dispose. A client passed in stays owned by
            // the caller.
            _ownsHttp = http is null;
            // Trimming the slash keeps the joined paths to a single separator. For example,
            // ".../backend-api/" plus "/models" becomes ".../backend-api/models".
            _apiBaseUrl = apiBaseUrl.TrimEnd('/');
            _originator = originator;
            Model = model;

            var extraAuthorizeParams = new Dictionary<string, string>
            {
                ["id_token_add_organizations"] = "true",
                ["codex_cli_simplified_flow"] = "true",
                ["originator"] = originator,
            };
            _oauthConfig = new OAuth2Config(
                clientId,
                issuer + "/oauth/authorize",
                issuer + "/oauth/token",
                DefaultScopes,
                1455,
                "/auth/callback",
                extraAuthorizeParams,
                null);
        }

        /// <inheritdoc />
        public string DisplayName => "OpenAI ChatGPT";

        /// <inheritdoc />
        public string Model { get; set; }

        /// <summary>
        /// Return the per-ChatGPT-account list of models, queried from the
        /// ChatGPT backend at <c>{ApiBaseUrl}/models</c>.
        /// Filtered to the <c>gpt-5</c> family.
        /// Falls back to <see cref="KnownModels"/> when the call fails
        /// (no valid token, network error, unexpected JSON shape) so the
        /// picker is never empty.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Peek the cached token without triggering the interactive
                // browser flow — this method is called from the dropdown
                // (which may run at app-startup, before the user has logged
                // in once) and we don't want a surprise auth dialog when the
                // picker tries to populate. Fall back to KnownModels when
                // there's no usable cached token; the user's next chat turn
                // will be the first moment we're willing to re-authenticate.
                OAuthTokens tokens = await _tokenStore.LoadAsync(ProviderKey, cancellationToken).ConfigureAwait(false);
                // An expired token is not refreshed here. Refreshing is left to EnsureTokensAsync
                // on the next chat turn.
                if (tokens is null || tokens.IsExpired())
                {
                    Logger.Send(LogType.Info, "", "OpenAIChatGptEngine: no valid OAuth token cached; falling back to KnownModels until the user authenticates.");
                    return KnownModels;
                }

                using var request = new HttpRequestMessage(HttpMethod.Get, _apiBaseUrl + "/models");
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + tokens.AccessToken);
                request.Headers.TryAddWithoutValidation("originator", _originator);

                var acct = ExtractChatGptAccountId(tokens.IdToken);
                if (!string.IsNullOrEmpty(acct))
                {
                    request.Headers.TryAddWithoutValidation("chatgpt-account-id", acct);
                }

                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Logger.Send(LogType.Error, "", $"OpenAIChatGptEngine: GET {_apiBaseUrl}/models returned {(int)response.StatusCode} {response.ReasonPhrase}; falling back to KnownModels.");
                    return KnownModels;
                }

                string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                JsonObject root;
                try { root = JsonNode.Parse(body) as JsonObject; }
                catch (JsonException ex)
                {
                    Logger.Send(LogType.Error, "", $"OpenAIChatGptEngine: /models response was not valid JSON ({ex.Message}); falling back to KnownModels.");
                    return KnownModels;
                }

                // The backend returns either a `models` or a `data` (OpenAI-style)
                // array — accept both and prefer `models` when present.
                JsonArray entries = root?["models"] as JsonArray ?? root?["data"] as JsonArray;
                if (entries is null)
                {
                    Logger.Send(LogType.Info, "", "OpenAIChatGptEngine: /models response had neither a `models` nor a `data` array; falling back to KnownModels.");
                    return KnownModels;
                }

                var slugs = new List<string>();
                foreach (var node in entries)
                {
                    // `slug` is the canonical id; OpenAI-style entries use `id`.
                    string slug = node["slug"]?.ToString() ?? node["id"]?.ToString();
                    // The prefix test ignores case. "GPT-5-mini" is kept and "gpt-4o" is dropped.
                    if (!string.IsNullOrEmpty(slug) && slug.StartsWith("gpt-5", StringComparison.OrdinalIgnoreCase))
                    {
                        slugs.Add(slug);
                    }
                }

                // If every entry was filtered out, the fallback list is returned so the picker is
                // never empty.
                return slugs.Count > 0 ? slugs : KnownModels;
            }
            catch (OperationCanceledException) { throw; }
            catch (HttpRequestException ex)
            {
                // Falling back to KnownModels keeps the picker populated when
                // the endpoint cannot be reached.
                Logger.Send(LogType.Error, "", $"OpenAIChatGptEngine: cannot reach {_apiBaseUrl}/models ({ex.Message}); falling back to KnownModels.");
                return KnownModels;
            }
            catch (Exception ex)
            {
                Logger.Send(LogType.Error, "", $"OpenAIChatGptEngine: unexpected error while listing models ({ex.GetType().Name}: {ex.Message}); falling back to KnownModels.");
                return KnownModels;
            }
        }

        /// <inheritdoc />
        /// <remarks>
        /// Stream is streamed-tool-iterated, capped at
        /// <see cref="MaxToolIterations"/>.
        /// One iteration is: open SSE → yield text deltas through to the
        /// caller as they arrive → on end-of-stream, if at least one
        /// <c>function_call</c> output item completed (assistant asked
        /// for a tool call), execute every requested tool via
        /// <see cref="EngineHelpers.InvokeToolAsync"/>, yield a
        /// <see cref="ChatToolCall"/> before each call and a
        /// <see cref="ChatToolResult"/> after, append the call output
        /// items and a <c>function_call_output</c> item for each result
        /// to the wire input, and re-open the SSE stream. The loop
        /// terminates when a turn produces no function calls (the
        /// canonical "final assistant message" case) or when the
        /// iteration cap is hit (the model is almost certainly
        /// hallucinating tool calls indefinitely — fail loud rather than
        /// burning the user's quota).
        ///
        /// The system prompt is <strong>not</strong> sent as a
        /// <c>Role.System</c> entry in the <c>input</c> array. Instead
        /// system messages are collapsed into the sibling top-level
        /// <c>instructions</c> field.
        ///
        /// On a 401 the engine force-reauthenticates via the authenticator
        /// and re-opens the stream; more than <see cref="MaxReauthAttempts"/>
        /// such attempts are treated as an authentication failure and
        /// propagated to the caller.
        /// </remarks>
        public async IAsyncEnumerable<ChatStreamEvent> StreamCompletionAsync(IReadOnlyList<ChatMessage> history, IReadOnlyList<LlmTool> tools,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            OAuthTokens tokens = await EnsureTokensAsync(forceReauth: false, cancellationToken).ConfigureAwait(false);

            // Build the input array once, then mutate it across tool-iteration
            // turns — every <see cref="ChatRole.System"/> message collapses
            // to the top-level `instructions` field rather than being sent
            // as an `input` item.
            var input = new JsonArray();
            string systemAccum = null;
            foreach (ChatMessage msg in history)
            {
                if (msg.Role == ChatRole.System)
                {
                    // Several system messages are joined in order with a blank line between them.
                    // "A" then "B" become "A\n\nB".
                    systemAccum = string.IsNullOrEmpty(systemAccum) ? msg.Content : systemAccum + "\n\n" + msg.Content;
                    continue;
                }
                input.Add(new JsonObject
                {
                    ["role"] = msg.Role == ChatRole.Assistant ? "assistant" : "user",
                    ["content"] = msg.Content ?? string.Empty,
                });
            }
            // The default instructions apply only when no system message had non-empty content.
            string systemPrompt = string.IsNullOrEmpty(systemAccum) ? DefaultInstructions : systemAccum;

            // ONE tool map for the whole conversation — bound into every
            // turn's request body verbatim and used to dispatch the
            // streamed `function_call` items the model emits back.
            var toolMap = EngineHelpers.BuildToolMap(tools);
            var toolsArray = EngineHelpers.BuildOpenAIToolsArray(tools);

            int reauths = 0;
            for (int iter = 0; iter < MaxToolIterations; iter++)
            {
                var completedCalls = new List<CompletedFunctionCall>();
                // The flag is reset each pass so that a 401 affects only the round it occurred in.
                bool sawReauth = false;

                // tokens is passed on each pass, so the tokens replaced after a re-auth are used
                // when the request is resent.
                await foreach (InternalEvent ev in StreamOnceAsync(input, systemPrompt, toolsArray, tokens, cancellationToken).ConfigureAwait(false))
                {
                    switch (ev)
                    {
                        case InternalText t:
                            yield return new ChatTextDelta(t.Text);
                            break;
                        case InternalFunctionCall fc:
                            completedCalls.Add(new CompletedFunctionCall(fc.CallId, fc.Name, fc.Arguments));
                            // Echo the function_call item to the wire input
                            // verbatim — the next iteration needs it to
                            // correlate the function_call_output we'll
                            // append below with the matching call_id.
                            input.Add(new JsonObject
                            {
                                ["type"] = "function_call",
                                ["call_id"] = fc.CallId,
                                ["name"] = fc.Name,
                                ["arguments"] = fc.Arguments,
                            });
                            break;
                        case InternalReauth:
                            sawReauth = true;
                            break;
                    }
                }

                // 401-and-retry path. The reauth does not consume a tool
                // iteration; the new tokens are picked up on the next pass.
                if (sawReauth)
                {
                    // With MaxReauthAttempts = 2, the first and second 401 each trigger an
                    // interactive re-auth and a retry. The third 401 in the same call throws.
                    if (++reauths > MaxReauthAttempts)
                    {
                        throw new InvalidOperationException(
                            $"OpenAI Responses API returned 401 after {MaxReauthAttempts} re-auth attempts; aborting to avoid an unbounded auth loop.");
                    }
                    tokens = await EnsureTokensAsync(forceReauth: true, cancellationToken).ConfigureAwait(false);
                    // Undo the loop increment so the retried round runs at the same iteration
                    // number. The reauths counter is declared outside the loop and never reset, so
                    // the limit applies to the whole call, not to each round.
                    iter--;
                    continue;
                }

                // No function calls → the assistant ended its turn on a
                // text-only output. This is the canonical exit condition,
                // and we don't surface it as an event because the streamed
                // deltas have already been yielded in real time.
                if (completedCalls.Count == 0)
                {
                    yield break;
                }

                // Execute every requested tool in the order the model emitted
                // them, yielding a `ChatToolCall` before and a `ChatToolResult`
                // after each call.
                foreach (CompletedFunctionCall call in completedCalls)
                {
                    // The call event is yielded before the tool runs, so a caller sees each
                    // ChatToolCall ahead of its ChatToolResult.
                    yield return new ChatToolCall(call.CallId, call.Name, EngineHelpers.ParseArgs(call.Arguments))
                    {
                        DisplayFormatter = toolMap.TryGetValue(call.Name, out var tool) ? tool.Display : null
                    };

                    var (resultJson, isError, structured) = await EngineHelpers.InvokeToolAsync(toolMap, call.Name, call.Arguments)
                        .ConfigureAwait(false);

                    yield return new ChatToolResult(call.CallId, call.Name, structured, isError);

                    // Append the tool output to the wire input. The
                    // function_call_output item carries the call_id that
                    // matches the function_call we echoed above, so the
                    // model correlates on the next turn.
                    input.Add(new JsonObject
                    {
                        ["type"] = "function_call_output",
                        ["call_id"] = call.CallId,
                        ["output"] = resultJson,
                    });
                }
            }

            // Reached only when every one of the MaxToolIterations rounds ended with at least one
            // function call.
            throw new InvalidOperationException(
                $"OpenAI Responses API tool-iteration cap reached ({MaxToolIterations}); the model did not produce a final assistant message.");
        }

        /// <summary>
        /// Drive ONE Responses-API round trip — open SSE and parse events.
        /// Yields <see cref="InternalText"/> per delta (so
        /// <see cref="StreamCompletionAsync"/> can pipe it straight to the
        /// caller), <see cref="InternalFunctionCall"/> per completed tool call
        /// (so the outer loop can dispatch tools and append the result on the
        /// next round-trip), and a single <see cref="InternalReauth"/> if the
        /// backend rejected the access token — the outer loop responds by
        /// force-reauthenticating and re-opening the stream.
        /// </summary>
        private async IAsyncEnumerable<InternalEvent> StreamOnceAsync(JsonArray input, string instructions, JsonArray toolsArray, OAuthTokens tokens, [EnumeratorCancellation] CancellationToken ct)
        {
            string accountId = ExtractChatGptAccountId(tokens.IdToken);

            var body = new JsonObject
            {
                ["model"] = Model,
                ["stream"] = true,
                ["store"] = false,
                ["input"] = input.DeepClone(),
                ["instructions"] = instructions,
            };

            // Tools is optional — emit the array only when the caller
            // supplied one.
            if (toolsArray is not null)
            {
                // Cloned for the same reason as input: the one tools array is reused in every
                // round's body, and a node already parented to an earlier body cannot be attached
                // again.
                body["tools"] = toolsArray.DeepClone();
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, _apiBaseUrl + ChatPath)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
            };

            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + tokens.AccessToken);
            request.Headers.TryAddWithoutValidation("Accept", "text/event-stream");
            request.Headers.TryAddWithoutValidation("OpenAI-Beta", BetaResponses);
            request.Headers.TryAddWithoutValidation("originator", _originator);
            if (!string.IsNullOrEmpty(accountId))
            {
                request.Headers.TryAddWithoutValidation("chatgpt-account-id", accountId);
            }

            using HttpResponseMessage response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            // A 401 is reported as an event, not thrown, so the caller can re-authenticate and
            // resend. The body is not read, and the response is disposed when the iterator exits.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                yield return new InternalReauth();
                yield break;
            }

            if (!response.IsSuccessStatusCode)
            {
                string errBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                throw new HttpRequestException(
                    $"OpenAI Responses API returned {(int)response.StatusCode}: {errBody}");
            }

            await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var reader = new StreamReader(stream);

            // Per-stream accumulator for tool-call argument deltas. Keyed
            // by `output_index` (the Responses API stream event's positional
            // identifier for an output item). Multi-event function_call items
            // accumulate `arguments` deltas under their slot until
            // `response.output_item.done` arrives, at which point we
            // surface a fully-parsed `InternalFunctionCall`.
            var functionCallBuffers = new Dictionary<int, FunctionCallAccumulator>();
            // Set by [DONE], response.completed or response.done. It decides whether the end of
            // the stream counts as normal.
            bool sawTerminal = false;

            string line;
            while ((line = await reader.ReadLineAsync(ct).ConfigureAwait(false)) != null)
            {
                // Checked per line as well as in ReadLineAsync, so a long run of buffered lines
                // still stops promptly once cancelled.
                ct.ThrowIfCancellationRequested();

                // Only `data:` lines carry payloads; `[DONE]` marks
                // end-of-stream.
                if (string.IsNullOrEmpty(line) || !line.StartsWith("data:", StringComparison.Ordinal))
                {
                    continue;
                }

                // Drops the five-character "data:" prefix and the optional space after it. For
                // example, "data: [DONE]" becomes "[DONE]".
                string data = line[5..].TrimStart();
                if (data == "[DONE]")
                {
                    sawTerminal = true;
                    break;
                }

                JsonObject node;
                try { node = JsonNode.Parse(data) as JsonObject; }
                catch (JsonException) { continue; }
                if (node is null)
                {
                    continue;
                }

                string eventType = node["type"]?.ToString();
                switch (eventType)
                {
                    case "response.output_text.delta":
                    {
                        string delta = node["delta"]?.ToString();
                        if (!string.IsNullOrEmpty(delta))
                        {
                            yield return new InternalText(delta);
                        }
                        break;
                    }
                    case "response.output_item.added":
                    {
                        // First half of a function_call item — captures
                        // the call_id + tool name so the subsequent
                        // arguments-deltas can be appended against the
                        // right slot.
                        JsonObject item = node["item"] as JsonObject;
                        if (item?["type"]?.ToString() == "function_call")
                        {
                            // When AsInt gives null, the item is keyed to slot 0. The delta and
                            // done handlers use the same fallback, so they still find it.
                            int outIdx = node["output_index"].AsInt() ?? 0;
                            functionCallBuffers[outIdx] = new FunctionCallAccumulator(
                                callId: item["call_id"]?.ToString() ?? item["id"]?.ToString() ?? string.Empty,
                                name: item["name"]?.ToString() ?? string.Empty);
                        }
                        break;
                    }
                    case "response.function_call_arguments.delta":
                    {
                        int outIdx = node["output_index"].AsInt() ?? 0;
                        if (functionCallBuffers.TryGetValue(outIdx, out var acc))
                        {
                            acc.Arguments.Append(node["delta"]?.ToString() ?? string.Empty);
                        }
                        else
                        {
                            // Defensive: an arguments delta arrived for an
                            // output slot we never saw an `output_item.added`
                            // for, so the call_id / name pair is unknown and
                            // the tool call is lost. Logged so the silence is
                            // visible.
                            Logger.Send(LogType.Error, "", $"OpenAIChatGptEngine: dropped function_call_arguments.delta for output_index={outIdx} — no matching response.output_item.added has been seen. Tool args may be incomplete or missing.");
                        }
                        break;
                    }
                    case "response.output_item.done":
                    {
                        // Second half of a function_call item — flush
                        // the accumulator into a full tool call so the
                        // outer loop can dispatch the tool.
                        int outIdx = node["output_index"].AsInt() ?? 0;
                        if (functionCallBuffers.TryGetValue(outIdx, out var acc))
                        {
                            // The done event's item may carry the complete arguments string. It is
                            // preferred, and the accumulated deltas are used only when it is
                            // missing or empty.
                            string argsFromItem = (node["item"] as JsonObject)?["arguments"]?.ToString();
                            string finalArgs = !string.IsNullOrEmpty(argsFromItem)
                                ? argsFromItem
                                : acc.Arguments.ToString();

                            yield return new InternalFunctionCall(acc.CallId, acc.Name, finalArgs);
                            // Removing the slot means a repeated done event for the same index
                            // yields nothing. It also lets a later item reuse the index cleanly.
                            functionCallBuffers.Remove(outIdx);
                        }
                        break;
                    }
                    case "response.completed":
                    case "response.done":
                        sawTerminal = true;
                        break;
                    case "response.error":
                    case "error":
                    {
                        // The message is taken from error.message, then a top-level message, then
                        // the raw data line, so the exception never has a null message.
                        string message = node["error"]?["message"]?.ToString()
                                         ?? node["message"]?.ToString()
                                         ?? data;
                        throw new HttpRequestException($"OpenAI Responses API error: {message}");
                    }

                    default:
                        break;
                }

                // Stop reading as soon as a terminal event is seen rather than waiting for the
                // server to close the connection.
                if (sawTerminal)
                {
                    break;
                }
            }

            // A stream that closes without [DONE] or a completion event is an error. Otherwise a
            // truncated turn with no function calls would look like a finished answer, and the
            // outer loop would end quietly.
            if (!sawTerminal)
            {
                throw new HttpRequestException("OpenAI Responses API stream ended before the response completed.");
            }
        }

        /// <summary>
        /// Resolve a usable token. Tries cached → silent refresh → interactive auth.
        /// A successful refresh is written back; a failed refresh
        /// falls through to a fresh interactive OAuth flow.
        /// </summary>
        private async Task<OAuthTokens> EnsureTokensAsync(bool forceReauth, CancellationToken ct)
        {
            // Serialise refreshes — if two requests notice the cached token
            // is expired at the same instant we want only one /oauth/token
            // POST in flight.
            await _authGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (!forceReauth)
                {
                    OAuthTokens stored = await _tokenStore.LoadAsync(ProviderKey, ct).ConfigureAwait(false);
                    // A cached token counts as usable only when it is unexpired and also carries
                    // an id_token. An unexpired token without one still goes through refresh or
                    // interactive auth.
                    if (stored is not null && !stored.IsExpired() && !string.IsNullOrEmpty(stored.IdToken))
                    {
                        return stored;
                    }
                    if (stored?.RefreshToken is { } refresh)
                    {
                        try
                        {
                            OAuthTokens refreshed = await _authenticator.RefreshAsync(_oauthConfig, refresh, ct).ConfigureAwait(false);
                            // Defensive merge: id_token is the JWT that
                            // ExtractChatGptAccountId depends on, and the
                            // refresh_token grant does not always echo it back.
                            // Carry the prior value forward so the synthetic
                            // chatgpt-account-id header survives the rotation.
                            if (string.IsNullOrEmpty(refreshed.IdToken) && !string.IsNullOrEmpty(stored.IdToken))
                            {
                                refreshed = refreshed with { IdToken = stored.IdToken };
                            }
                            // The refreshed set is saved even when it still lacks an id_token. In
                            // that case the interactive flow below overwrites it.
                            await _tokenStore.SaveAsync(ProviderKey, refreshed, ct).ConfigureAwait(false);
                            // Only hand back the refreshed set when it carries
                            // an id_token; otherwise fall through to the
                            // interactive flow below.
                            if (!string.IsNullOrEmpty(refreshed.IdToken))
                            {
                                return refreshed;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any refresh failure is logged and swallowed, so control falls
                            // through to interactive authorisation.
                            Logger.Send(LogType.Error, "", "Chat Authorization error: " + ex.Message);
                        }
                    }
                }

                // Reached when forceReauth is set, when nothing usable is cached, or when refresh
                // failed or gave no id_token. A forced re-auth never tries the cache or the
                // refresh token.
                OAuthTokens fresh = await _authenticator.AuthorizeAsync(_oauthConfig, ct).ConfigureAwait(false);
                await _tokenStore.SaveAsync(ProviderKey, fresh, ct).ConfigureAwait(false);
                return fresh;
            }
            finally
            {
                // The gate is released in finally so a failed or cancelled auth attempt never
                // blocks later calls.
                _authGate.Release();
            }
        }

        /// <summary>
        /// JWT-decode the id_token and return
        /// <c>https://api.openai.com/auth.chatgpt_account_id</c>. Used to
        /// synthesise the <c>ChatGPT-Account-Id</c> request header. Returns
        /// <see langword="null"/> on any decode failure so a missing claim
        /// just means we skip the header rather than throw.
        /// </summary>
        private static string ExtractChatGptAccountId(string idToken)
        {
            if (string.IsNullOrEmpty(idToken))
            {
                return null;
            }
            string[] parts = idToken.Split('.');
            // The payload is the second dot-separated segment. Fewer than two segments means there
            // is nothing to decode.
            if (parts.Length < 2)
            {
                return null;
            }
            try
            {
                byte[] payloadBytes = Base64UrlDecode(parts[1]);
                string json = Encoding.UTF8.GetString(payloadBytes);
                var node = JsonNode.Parse(json) as JsonObject;
                if (node?[AccountClaimNamespace] is not JsonObject ns)
                {
                    return null;
                }
                return ns["chatgpt_account_id"]?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static byte[] Base64UrlDecode(string input)
        {
            // Maps the base64url alphabet back to standard base64 and restores the padding. A
            // length of 6 mod 4 = 2 gets "==", 7 gets "=", and 8 gets none. A remainder of 1 stays
            // invalid and FromBase64String throws.
            string tmp = input.Replace('-', '+').Replace('_', '/');
            switch (tmp.Length % 4)
            {
                case 2: tmp += "=="; break;
                case 3: tmp += "="; break;
            }
            return Convert.FromBase64String(tmp);
        }

        public void Dispose()
        {
            if (_ownsHttp)
            {
                _http.Dispose();
            }
            // The semaphore is always owned here, so it is disposed regardless of who owns the
            // HTTP client.
            _authGate.Dispose();
        }

        /// <summary>
        /// Events passed from one streamed round to the tool loop. They are never exposed to
        /// callers.
        /// </summary>
        private abstract record InternalEvent;
        private sealed record InternalText(string Text) : InternalEvent;

        private sealed record InternalFunctionCall(string CallId, string Name, string Arguments) : InternalEvent;
        private sealed record InternalReauth : InternalEvent;

        /// <summary>
        /// Holds the call_id + name from the newly-started function_call item
        /// plus the `arguments` fragments streamed in as
        /// `response.function_call_arguments.delta` events accumulate.
        /// `StringBuilder` (mutable) so the per-delta append is amortised
        /// O(1) without re-allocating a fresh `string` on every chunk.
        /// </summary>
        private sealed class FunctionCallAccumulator
        {

            public string CallId
            {
                get;
            }

            public string Name
            {
                get;
            }

            /// <summary>
            /// Argument fragments are appended in arrival order. They are used only when the done
            /// event carries no arguments of its own.
            /// </summary>
            public StringBuilder Arguments { get; } = new StringBuilder();

            public FunctionCallAccumulator(string callId, string name)
            {
                CallId = callId;
                Name = name;
            }
        }
    }
}
