/*
 * Tests each engine against the local StandIn server, which is started lazily once for the whole
 * run. Every engine must list its models, stream a reply in several text deltas and complete one
 * tool round. AssertChatsAndRunsAToolAsync drives both the reply and the tool round through
 * ChatAsync, which sends a fixed four-message history ending in the prompt. The two sign-in
 * engines keep their tokens in a JsonTokenStore inside a temp folder, so the tests can count
 * sign-in prompts and force a token refresh.
 */
using Weave.AI;
using Weave.AI.OAuth;
using Weave.AI.Tools;
using Weave.StandIn;

namespace Weave.Tests.AI;

/// <summary>The stand-in server, started once for the run, and a "browser" that follows the authorize URL.</summary>
internal static class StandIn
{
    /// <summary>
    /// The Lazy keeps one start task, so every caller awaits the same server start.
    /// </summary>
    private static readonly Lazy<Task<string>> Server = new(StandInServer.StartAsync);
    private static readonly HttpClient Http = new();

    public static Task<string> UrlAsync() => Server.Value;

    /// <summary>
    /// Discards the request task, so the caller is not blocked while the URL is being followed.
    /// </summary>
    public static void Browse(string url) => _ = Http.GetAsync(url);

    public static Task<string> FetchAsync(string url) => Http.GetStringAsync(url);
}

public class EngineTests
{
    /// <summary>
    /// Ties every engine call to the test's cancellation.
    /// </summary>
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    private static async Task<List<ChatStreamEvent>> ChatAsync(ILlmEngine engine, string prompt, params LlmTool[] tools)
    {
        List<ChatMessage> history =
        [
            new(ChatRole.System, "Answer briefly."), new(ChatRole.User, "An earlier question"),
            new(ChatRole.Assistant, "An earlier answer"), new(ChatRole.User, prompt),
        ];
        var events = new List<ChatStreamEvent>();
        await foreach (var e in engine.StreamCompletionAsync(history, tools, Ct))
            events.Add(e);
        return events;
    }

    /// <summary>
    /// Concatenates only text deltas; tool calls and tool results add no text.
    /// </summary>
    private static string Text(IEnumerable<ChatStreamEvent> events) => string.Concat(events.OfType<ChatTextDelta>().Select(d => d.Text));

    /// <summary>A streamed reply computed from the last prompt, then one round of the tool loop.</summary>
    private static async Task AssertChatsAndRunsAToolAsync(ILlmEngine engine)
    {
        var reply = await ChatAsync(engine, "Count  these three");
        // More than one delta shows the reply was streamed in pieces rather than sent whole.
        Assert.True(reply.OfType<ChatTextDelta>().Count() > 1);
        Assert.Equal("You said \"Count  these three\" (3 words).", Text(reply));

        string word = null;
        var lookup = new LlmTool
        {
            Name = "lookup", Description = "Looks a word up.",
            JsonSchema = new { type = "object", properties = new { word = new { type = "string" } } },
            Handler = args =>
            {
                word = args.GetProperty("word").GetString();
                return Task.FromResult<object>(new { length = word.Length });
            },
        };
        var events = await ChatAsync(engine, """/tool lookup {"word": "weaving loom"}""", lookup);
        Assert.Equal("lookup", Assert.Single(events.OfType<ChatToolCall>()).Name);
        Assert.Equal("weaving loom", word);
        Assert.False(Assert.Single(events.OfType<ChatToolResult>()).IsError);
        // 12 is the length of "weaving loom", computed by the handler and quoted back in the reply
        // text.
        Assert.Equal("""Tool lookup returned: {"length":12}""", Text(events));
    }

    [Fact]
    public async Task Ollama_ListsModels_Chats_AndRunsATool()
    {
        using var engine = new OllamaEngine(baseUrl: await StandIn.UrlAsync());
        Assert.Equal(["qwen3-vl:30b", "llama3.2:3b"], await engine.GetAvailableModelsAsync(Ct));
        await AssertChatsAndRunsAToolAsync(engine);
    }

    [Fact]
    public async Task OpenAIApiKey_ListsChatModels_Chats_AndRunsATool()
    {
        using var engine = new OpenAIApiKeyEngine(StandInServer.ApiKey, apiBaseUrl: await StandIn.UrlAsync() + "/v1");
        Assert.Equal(["gpt-5", "gpt-5.1", "o3"], await engine.GetAvailableModelsAsync(Ct));
        await AssertChatsAndRunsAToolAsync(engine);
    }

    [Fact]
    public async Task AnthropicApiKey_Chats_AndRunsATool()
    {
        using var engine = new AnthropicApiKeyEngine(StandInServer.ApiKey, apiBaseUrl: await StandIn.UrlAsync());
        Assert.Contains(engine.Model, await engine.GetAvailableModelsAsync(Ct));
        await AssertChatsAndRunsAToolAsync(engine);
    }

    [Fact]
    public async Task ChatGpt_SignsInOnceThroughTheBrowser_ThenListsTheAccountsModels_AndChats()
    {
        using var temp = new TempFolder();
        var url = await StandIn.UrlAsync();
        var opened = 0;
        // Counts how many times the sign-in page is opened.
        var auth = new LocalCallbackOAuth2Authenticator(authorizeUrl => { opened++; StandIn.Browse(authorizeUrl); });
        using var engine = new OpenAIChatGptEngine(auth, new JsonTokenStore(temp.File("tokens.json")),
            clientId: StandInServer.ChatGptClientId, issuer: url, apiBaseUrl: url + "/backend-api");

        Assert.Equal(["gpt-5.5"], await engine.GetAvailableModelsAsync(Ct));
        // Model listing works before sign-in and opens no page.
        Assert.Equal(0, opened);
        await AssertChatsAndRunsAToolAsync(engine);
        Assert.Equal(1, opened);
        // After sign-in, the account's list includes a second model.
        Assert.Equal(["gpt-5.5", "gpt-5.4"], await engine.GetAvailableModelsAsync(Ct));

        // It shares the saved token file, so it needs no new sign-in, but its HTTP stream is cut
        // short.
        using var cut = new OpenAIChatGptEngine(auth, new JsonTokenStore(temp.File("tokens.json")),
            clientId: StandInServer.ChatGptClientId, issuer: url, apiBaseUrl: url + "/backend-api", http: new HttpClient(new CutBeforeCompletion()));
        // A stream that ends before the completion event surfaces as an HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => ChatAsync(cut, "Cut short"));
        Assert.Equal(1, opened);
    }

    /// <summary>A connection that drops before the response.completed event arrives.</summary>
    private sealed class CutBeforeCompletion() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Keeps only the text before the completion event, so the streamed body ends early.
            response.Content = new StringContent(body.Split("event: response.completed")[0]);
            return response;
        }
    }

    [Fact]
    public async Task Claude_SignsInWithAPastedCode_Chats_AndRefreshesAnExpiredToken()
    {
        using var temp = new TempFolder();
        var url = await StandIn.UrlAsync();
        var store = new JsonTokenStore(temp.File("tokens.json"));
        var prompt = new PastedCode();
        using var engine = new AnthropicClaudeEngine(store, prompt, clientId: StandInServer.ClaudeClientId,
            authorizeEndpoint: url + "/oauth/authorize", tokenEndpoint: url + "/v1/oauth/token", apiBaseUrl: url);

        Assert.Contains(engine.Model, await engine.GetAvailableModelsAsync(Ct));
        await AssertChatsAndRunsAToolAsync(engine);
        // The code is asked for once, on the first request.
        Assert.Equal(1, prompt.Asked);

        var tokens = await store.LoadAsync(AnthropicClaudeEngine.ProviderKey, Ct);
        // Resaving the tokens with ExpiresAt set to now makes them expired for the next call.
        await store.SaveAsync(AnthropicClaudeEngine.ProviderKey, tokens with { ExpiresAt = DateTimeOffset.UtcNow }, Ct);
        Assert.Equal("You said \"again\" (1 words).", Text(await ChatAsync(engine, "again")));
        Assert.Equal(1, prompt.Asked);
        // The chat succeeded without another prompt and with a different access token, so the
        // engine renewed the token without asking the user again.
        Assert.NotEqual(tokens.AccessToken, (await store.LoadAsync(AnthropicClaudeEngine.ProviderKey, Ct)).AccessToken);
    }

    /// <summary>The user: opens the authorize URL and pastes the "code#state" text the page shows.</summary>
    private sealed class PastedCode : AnthropicClaudeEngine.ICodePromptHandler
    {
        public int Asked;

        public Task<string> GetCodeAsync(string authorizeUrl, CancellationToken cancellationToken)
        {
            Asked++;
            // The fetched page body itself is returned as the pasted text.
            return StandIn.FetchAsync(authorizeUrl);
        }
    }
}
