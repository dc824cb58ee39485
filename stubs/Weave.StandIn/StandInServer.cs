// Stand-in server for the hosts Weave calls and that cannot be had here: the LLM services (Ollama, OpenAI, the
// ChatGPT backend, Anthropic), the two OAuth sign-in services and Mailchimp. It listens where it is
// told (--urls http://127.0.0.1:PORT); one base URL B serves all, given to the engines as:
//
//   OllamaEngine(baseUrl: B)                              GET /api/tags, POST /api/chat (NDJSON)
//   OpenAIApiKeyEngine(ApiKey, apiBaseUrl: B + "/v1")     GET /v1/models, POST /v1/responses (SSE)
//   AnthropicApiKeyEngine(ApiKey, apiBaseUrl: B)          POST /v1/messages (SSE)
//   OpenAIChatGptEngine(clientId: ChatGptClientId, issuer: B, apiBaseUrl: B + "/backend-api")
//                                                         GET /backend-api/models, POST /backend-api/codex/responses (SSE)
//   AnthropicClaudeEngine(clientId: ClaudeClientId, authorizeEndpoint: B + "/oauth/authorize",
//       tokenEndpoint: B + "/v1/oauth/token", apiBaseUrl: B)   POST /v1/messages with the access token
//   sign-in                                               GET /oauth/authorize, POST /oauth/token (also /v1/oauth/token)
//   MailChimpManager(MailchimpApiKey, B + "/3.0/")        Mailchimp Marketing API v3 (below)
//
// CONTRACT of the model (other code relies on it). No reply is canned; each is computed from the request:
//   - last user message "/tool <name> <json-object>": the model calls tool <name> with that object as its arguments
//     (Ollama tool_calls, Responses function_call, Anthropic tool_use);
//   - a tool result last in the history: the model answers  Tool <name> returned: <result>
//   - otherwise it answers  You said "<last user message>" (<N> words).   N = whitespace-separated words.
//   Text streams one word per delta; tool arguments stream in pieces.
// Sign-in: /oauth/authorize takes response_type=code, a known client_id, redirect_uri, state and an S256
// code_challenge; it redirects to redirect_uri?code=..&state=.., or, given code=true (Claude), answers the text
// "<code>#<state>" that the user pastes. The token endpoint (form or JSON body) redeems a code once, for the same
// client and redirect_uri, when SHA-256(code_verifier) matches the challenge; grant_type=refresh_token trades a
// refresh token (once) for new tokens. Access tokens live an hour; the id_token is an unsigned JWT carrying
// "https://api.openai.com/auth": {"chatgpt_account_id": AccountId}. /v1/models and /v1/responses take ApiKey as
// Bearer; /v1/messages takes ApiKey as x-api-key or a live access token as Bearer; /backend-api/* takes a live
// access token and the chatgpt-account-id header.
// Mailchimp (/3.0, HTTP Basic auth with MailchimpApiKey as password, else 401 problem+json) keeps what it is given:
// POST /lists {name} and POST /lists/{id}/segments {name} add an audience (string id) and a saved segment (int id);
// GET /lists, GET /lists/{id}/segments and GET /campaigns page them (count, default 10; offset). POST /campaigns needs
// a known recipients.list_id and answers the campaign with its id and status "save"; GET /campaigns/{id}; PUT and GET
// /campaigns/{id}/content keep and give back {html}; POST /campaigns/{id}/actions/send needs content, sets status
// "sent" and answers 204. Unknown ids answer 404.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Weave.StandIn;

public static class StandInServer
{
    public const string ApiKey = "sk-standin";
    public const string ChatGptClientId = "weave-chatgpt";
    public const string ClaudeClientId = "weave-claude";
    public const string AccountId = "acct-standin";
    public const string MailchimpApiKey = "standin-us1";

    private sealed record Grant(string ClientId, string RedirectUri, string Challenge);

    /// <summary>Builds and starts a server on 127.0.0.1 at a free port; returns its base URL.</summary>
    public static async Task<string> StartAsync()
    {
        var app = Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app.Urls.First();
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var codes = new ConcurrentDictionary<string, Grant>();
        var refreshTokens = new ConcurrentDictionary<string, string>();
        var accessTokens = new ConcurrentDictionary<string, DateTimeOffset>();
        bool HasKey(HttpRequest r) => r.Headers["x-api-key"] == ApiKey || r.Headers.Authorization == "Bearer " + ApiKey;
        bool SignedIn(HttpRequest r) => r.Headers.Authorization.ToString() is var auth && auth.StartsWith("Bearer ")
            && accessTokens.TryGetValue(auth[7..], out var expires) && expires > DateTimeOffset.UtcNow;
        bool ChatGpt(HttpRequest r) => SignedIn(r) && r.Headers["chatgpt-account-id"] == AccountId;

        app.MapGet("/oauth/authorize", c =>
        {
            var q = c.Request.Query;
            string client = q["client_id"].ToString(), redirect = q["redirect_uri"].ToString();
            string challenge = q["code_challenge"].ToString(), state = q["state"].ToString();
            if (q["response_type"] != "code" || client is not (ChatGptClientId or ClaudeClientId) || redirect == ""
                || challenge == "" || q["code_challenge_method"] != "S256")
                return Fail(c, 400, "Invalid authorization request.");
            var code = NewToken();
            codes[code] = new Grant(client, redirect, challenge);
            if (q["code"] != "true")
            {
                c.Response.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(state)}");
                return Task.CompletedTask;
            }
            c.Response.ContentType = "text/plain";
            return c.Response.WriteAsync($"{code}#{state}");
        });

        async Task Token(HttpContext c)
        {
            var r = c.Request;
            var p = r.HasFormContentType
                ? (await r.ReadFormAsync()).ToDictionary(f => f.Key, f => f.Value.ToString())
                : await r.ReadFromJsonAsync<Dictionary<string, string>>() ?? [];
            string Get(string key) => p.GetValueOrDefault(key) ?? "";
            string? client = null;
            if (Get("grant_type") == "authorization_code" && codes.TryRemove(Get("code"), out var grant)
                && grant.RedirectUri == Get("redirect_uri")
                && grant.Challenge == Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(Get("code_verifier")))))
                client = grant.ClientId;
            else if (Get("grant_type") == "refresh_token" && refreshTokens.TryRemove(Get("refresh_token"), out var owner))
                client = owner;
            if (client is null || client != Get("client_id"))
            {
                await Fail(c, 400, """{"error":"invalid_grant"}""");
                return;
            }
            string access = NewToken(), refresh = NewToken();
            accessTokens[access] = DateTimeOffset.UtcNow.AddHours(1);
            refreshTokens[refresh] = client;
            await c.Response.WriteAsJsonAsync(new
            {
                access_token = access, token_type = "Bearer", expires_in = 3600, refresh_token = refresh, id_token = IdToken(client),
            });
        }
        app.MapPost("/oauth/token", Token);
        app.MapPost("/v1/oauth/token", Token);

        app.MapGet("/api/tags", c => c.Response.WriteAsJsonAsync(new { models = new[] { new { name = "qwen3-vl:30b" }, new { name = "llama3.2:3b" } } }));
        app.MapPost("/api/chat", OllamaChat);

        app.MapGet("/v1/models", c => HasKey(c.Request)
            ? c.Response.WriteAsJsonAsync(new { data = new[] { "gpt-5.1", "gpt-5", "o3", "whisper-1" }.Select(id => new { id }) })
            : Fail(c, 401, "Invalid API key."));
        app.MapPost("/v1/responses", c => HasKey(c.Request) ? Responses(c) : Fail(c, 401, "Invalid API key."));
        app.MapPost("/v1/messages", c => HasKey(c.Request) || SignedIn(c.Request) ? Messages(c) : Fail(c, 401, "Not signed in."));

        app.MapGet("/backend-api/models", c => ChatGpt(c.Request)
            ? c.Response.WriteAsJsonAsync(new { models = new[] { "gpt-5.5", "gpt-5.4", "o3" }.Select(slug => new { slug }) })
            : Fail(c, 401, "Not signed in."));
        app.MapPost("/backend-api/codex/responses", c => ChatGpt(c.Request) ? Responses(c) : Fail(c, 401, "Not signed in."));
        MapMailchimp(app);
        return app;
    }

    private static void MapMailchimp(WebApplication app)
    {
        var lists = new ConcurrentDictionary<string, JsonObject>();
        var segments = new ConcurrentDictionary<string, List<JsonObject>>();
        var campaigns = new ConcurrentDictionary<string, JsonObject>();
        var contents = new ConcurrentDictionary<string, JsonObject>();
        int segmentIds = 0;
        static IResult Problem(int status, string title, string detail) => Results.Problem(detail, null, status, title);
        static IResult NotFound() => Problem(404, "Resource Not Found", "The requested resource could not be found.");
        static IResult Page(string name, IEnumerable<JsonObject> items, HttpRequest r)
        {
            var all = items.ToList();
            int offset = int.TryParse(r.Query["offset"], out var o) ? o : 0, count = int.TryParse(r.Query["count"], out var n) ? n : 10;
            return Results.Json(new Dictionary<string, object> { [name] = all.Skip(offset).Take(count), ["total_items"] = all.Count });
        }

        var api = app.MapGroup("/3.0").AddEndpointFilter(async (context, next) =>
            BasicPassword(context.HttpContext.Request) == MailchimpApiKey
                ? await next(context)
                : Problem(401, "API Key Invalid", "Your API key may be invalid, or you've attempted to access the wrong datacenter."));

        api.MapGet("/lists", (HttpRequest r) => Page("lists", lists.Values, r));
        api.MapPost("/lists", async (HttpContext c) =>
        {
            var list = await ReadAsync(c);
            var id = Guid.NewGuid().ToString("N")[..10];
            list["id"] = id;
            segments[id] = [];
            lists[id] = list;
            return Results.Json(list);
        });
        api.MapGet("/lists/{id}/segments", (string id, HttpRequest r) =>
            segments.TryGetValue(id, out var s) ? Page("segments", s.ToArray(), r) : NotFound());
        api.MapPost("/lists/{id}/segments", async (string id, HttpContext c) =>
        {
            if (!segments.TryGetValue(id, out var s))
                return NotFound();
            var segment = await ReadAsync(c);
            segment["id"] = Interlocked.Increment(ref segmentIds);
            segment["list_id"] = id;
            lock (s)
                s.Add(segment);
            return Results.Json(segment);
        });

        api.MapPost("/campaigns", async (HttpContext c) =>
        {
            var campaign = await ReadAsync(c);
            if (!lists.ContainsKey(campaign["recipients"]?["list_id"]?.ToString() ?? ""))
                return Problem(400, "Invalid Resource", "The resource submitted could not be validated: unknown recipients.list_id.");
            var id = Guid.NewGuid().ToString("N")[..10];
            campaign["id"] = id;
            campaign["status"] = "save";
            campaigns[id] = campaign;
            return Results.Json(campaign);
        });
        api.MapGet("/campaigns", (HttpRequest r) => Page("campaigns", campaigns.Values, r));
        api.MapGet("/campaigns/{id}", (string id) => campaigns.TryGetValue(id, out var campaign) ? Results.Json(campaign) : NotFound());
        api.MapPut("/campaigns/{id}/content", async (string id, HttpContext c) =>
        {
            if (!campaigns.ContainsKey(id))
                return NotFound();
            var content = new JsonObject { ["html"] = (await ReadAsync(c))["html"]?.ToString() };
            contents[id] = content;
            return Results.Json(content);
        });
        api.MapGet("/campaigns/{id}/content", (string id) => contents.TryGetValue(id, out var content) ? Results.Json(content) : NotFound());
        api.MapPost("/campaigns/{id}/actions/send", (string id) =>
        {
            if (!campaigns.TryGetValue(id, out var campaign))
                return NotFound();
            if (!contents.ContainsKey(id))
                return Problem(400, "Bad Request", "Your Campaign is not ready to send.");
            campaign["status"] = "sent";
            return Results.NoContent();
        });
    }

    private static string? BasicPassword(HttpRequest r)
    {
        var auth = r.Headers.Authorization.ToString();
        try { return auth.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':', 2).ElementAtOrDefault(1) : null; }
        catch (FormatException) { return null; }
    }

    private static async Task OllamaChat(HttpContext c)
    {
        var body = await ReadAsync(c);
        var messages = body["messages"]!.AsArray();
        var last = messages.Last()!;
        var (tool, args, text) = last["role"]?.ToString() == "tool"
            ? Reply("", last["name"]?.ToString(), Text(last["content"]))
            : Reply(LastUser(messages), null, null);
        c.Response.ContentType = "application/x-ndjson";
        Task Line(object message, bool done) => Send(c, JsonSerializer.Serialize(new { model = body["model"]?.ToString(), message, done }) + "\n");
        if (tool is not null)
            await Line(new { role = "assistant", content = "", tool_calls = new[] { new { function = new { name = tool, arguments = JsonNode.Parse(args!) } } } }, false);
        foreach (var piece in Pieces(text))
            await Line(new { role = "assistant", content = piece }, false);
        await Line(new { role = "assistant", content = "" }, true);
    }

    private static async Task Responses(HttpContext c)
    {
        var body = await ReadAsync(c);
        var input = body["input"]!.AsArray();
        var last = input.Last()!;
        var (tool, args, text) = last["type"]?.ToString() == "function_call_output"
            ? Reply("", input.Last(i => i?["type"]?.ToString() == "function_call" && i["call_id"]?.ToString() == last["call_id"]?.ToString())!["name"]?.ToString(), last["output"]?.ToString())
            : Reply(LastUser(input), null, null);
        c.Response.ContentType = "text/event-stream";
        string id = NewId("resp"), itemId = NewId(tool is null ? "msg" : "fc"), callId = NewId("call");
        await Event(c, "response.created", new { response = new { id, status = "in_progress" } });
        if (tool is not null)
        {
            object Call(string arguments) => new { type = "function_call", id = itemId, call_id = callId, name = tool, arguments };
            await Event(c, "response.output_item.added", new { output_index = 0, item = Call("") });
            foreach (var delta in Chunks(args!))
                await Event(c, "response.function_call_arguments.delta", new { output_index = 0, item_id = itemId, delta });
            await Event(c, "response.output_item.done", new { output_index = 0, item = Call(args!) });
        }
        else
        {
            await Event(c, "response.output_item.added", new { output_index = 0, item = new { type = "message", id = itemId, role = "assistant", content = Array.Empty<object>() } });
            foreach (var delta in Pieces(text))
                await Event(c, "response.output_text.delta", new { output_index = 0, content_index = 0, item_id = itemId, delta });
            await Event(c, "response.output_item.done", new { output_index = 0, item = new { type = "message", id = itemId, role = "assistant", content = new[] { new { type = "output_text", text } } } });
        }
        await Event(c, "response.completed", new { response = new { id, status = "completed" } });
    }

    private static async Task Messages(HttpContext c)
    {
        var body = await ReadAsync(c);
        var messages = body["messages"]!.AsArray();
        var result = (messages.Last()?["content"] as JsonArray)?.LastOrDefault(b => b?["type"]?.ToString() == "tool_result");
        var (tool, args, text) = result is not null
            ? Reply("", messages.SelectMany(m => m?["content"] as JsonArray ?? new JsonArray())
                .Last(b => b?["type"]?.ToString() == "tool_use" && b["id"]?.ToString() == result["tool_use_id"]?.ToString())!["name"]?.ToString(), Text(result["content"]))
            : Reply(LastUser(messages), null, null);
        var pieces = tool is null ? Pieces(text).ToList() : Chunks(args!).ToList();
        c.Response.ContentType = "text/event-stream";
        var usage = new { input_tokens = messages.Sum(m => Words(Text(m?["content"]))), output_tokens = 0 };
        await Event(c, "message_start", new { message = new { id = NewId("msg"), type = "message", role = "assistant", model = body["model"]?.ToString(), content = Array.Empty<object>(), usage } });
        await Event(c, "content_block_start", new { index = 0, content_block = tool is null ? (object)new { type = "text", text = "" } : new { type = "tool_use", id = NewId("toolu"), name = tool, input = new { } } });
        foreach (var piece in pieces)
            await Event(c, "content_block_delta", new { index = 0, delta = tool is null ? (object)new { type = "text_delta", text = piece } : new { type = "input_json_delta", partial_json = piece } });
        await Event(c, "content_block_stop", new { index = 0 });
        await Event(c, "message_delta", new { delta = new { stop_reason = tool is null ? "end_turn" : "tool_use" }, usage = new { output_tokens = pieces.Count } });
        await Event(c, "message_stop", new { });
    }

    /// <summary>The model: a tool to call with its arguments, or the text to answer (see the contract above).</summary>
    private static (string? Tool, string? Args, string Text) Reply(string lastUser, string? toolName, string? toolResult)
    {
        if (toolName is not null)
            return (null, null, $"Tool {toolName} returned: {toolResult}");
        var call = Regex.Match(lastUser, @"^/tool\s+(\S+)\s+(\{.*\})\s*$", RegexOptions.Singleline);
        if (call.Success && IsObject(call.Groups[2].Value))
            return (call.Groups[1].Value, call.Groups[2].Value, "");
        return (null, null, $"You said \"{lastUser}\" ({Words(lastUser)} words).");
    }

    private static bool IsObject(string json)
    {
        try { return JsonNode.Parse(json) is JsonObject; }
        catch (JsonException) { return false; }
    }

    private static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    private static string Text(JsonNode? content) =>
        content is JsonArray blocks ? string.Concat(blocks.Select(b => b?["text"]?.ToString())) : content?.ToString() ?? "";

    private static string LastUser(JsonArray items) => Text(items.LastOrDefault(i => i?["role"]?.ToString() == "user")?["content"]);

    private static IEnumerable<string> Pieces(string text) => Regex.Matches(text, @"\S+\s*").Select(m => m.Value);

    private static IEnumerable<string> Chunks(string json) => json.Chunk(8).Select(part => new string(part));

    private static async Task<JsonObject> ReadAsync(HttpContext c) => (await JsonNode.ParseAsync(c.Request.Body))!.AsObject();

    private static async Task Send(HttpContext c, string text)
    {
        await c.Response.WriteAsync(text);
        await c.Response.Body.FlushAsync();
    }

    private static Task Event(HttpContext c, string type, object data)
    {
        var node = JsonSerializer.SerializeToNode(data)!.AsObject();
        node["type"] = type;
        return Send(c, $"event: {type}\ndata: {node.ToJsonString()}\n\n");
    }

    private static Task Fail(HttpContext c, int status, string message)
    {
        c.Response.StatusCode = status;
        return c.Response.WriteAsync(message);
    }

    private static string IdToken(string clientId)
    {
        static string Part(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));
        var claims = new Dictionary<string, object>
        {
            ["iss"] = "weave-standin", ["aud"] = clientId, ["sub"] = "standin-user", ["email"] = "user@localhost",
            ["exp"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
            ["https://api.openai.com/auth"] = new { chatgpt_account_id = AccountId },
        };
        return Part(new { alg = "none", typ = "JWT" }) + "." + Part(claims) + ".";
    }

    private static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));

    private static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..16];
}
