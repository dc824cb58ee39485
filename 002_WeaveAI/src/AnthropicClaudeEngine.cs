/*
 * Wraps an AnthropicApiKeyEngine and forwards Model, model listing and streaming to it unchanged.
 * AuthorizeAsync is handed to that engine at construction; each time it is called, it gets tokens
 * and adds the Bearer and beta headers. Tokens come from the store while they are unexpired,
 * otherwise from a refresh, and otherwise from a pasted-code sign-in. One semaphore makes these
 * calls run in turn, so a second caller reloads the store only after the first has saved.
 */
using System.Net.Http.Json;
using InABox.Core;
using Weave.AI.OAuth;
using Weave.AI.Tools;

namespace Weave.AI;

/// <summary>
/// <see cref="ILlmEngine"/> for a Claude (Pro/Max) account. Sign-in: the user opens the authorize URL,
/// signs in and pastes the "code#state" text the sign-in page shows (<see cref="ICodePromptHandler"/>);
/// the code is redeemed with its PKCE verifier and the tokens are kept, and refreshed, in the
/// <see cref="ITokenStore"/>. Chat: the Messages API with the access token as Bearer, through the
/// streaming and tool loop of <see cref="AnthropicApiKeyEngine"/>.
/// </summary>
public sealed class AnthropicClaudeEngine : ILlmEngine
{
	/// <summary>
	/// GetCodeAsync returns the pasted "code#state" text, or null; SignInAsync treats null as a
	/// cancelled sign-in.
	/// </summary>
	public interface ICodePromptHandler
	{
		Task<string?> GetCodeAsync(string authorizeUrl, CancellationToken cancellationToken);
	}

	public const string DefaultClientId = "YOUR_CLAUDE_OAUTH_CLIENT_ID";
	public const string DefaultAuthorizeEndpoint = "https://claude.ai/oauth/authorize";
	public const string DefaultTokenEndpoint = "https://console.anthropic.com/v1/oauth/token";
	public const string RedirectUri = "https://console.anthropic.com/oauth/code/callback";
	public const string ProviderKey = "anthropic-claude";
	private const string OAuthBeta = "oauth-2025-04-20";

	private readonly ITokenStore _tokenStore;
	private readonly ICodePromptHandler _prompt;
	private readonly OAuth2Config _oauthConfig;
	private readonly AnthropicApiKeyEngine _messages;
	/// <summary>
	/// Allows one token check, refresh or sign-in at a time.
	/// </summary>
	private readonly SemaphoreSlim _authGate = new(1, 1);

	public string DisplayName => "Anthropic Claude";
	public string Model { get => _messages.Model; set => _messages.Model = value; }

	public AnthropicClaudeEngine(
		ITokenStore tokenStore,
		ICodePromptHandler prompt,
		string model = "claude-sonnet-4-6",
		string clientId = DefaultClientId,
		string authorizeEndpoint = DefaultAuthorizeEndpoint,
		string tokenEndpoint = DefaultTokenEndpoint,
		string apiBaseUrl = AnthropicApiKeyEngine.DefaultApiBaseUrl,
		HttpClient? http = null)
	{
		_tokenStore = tokenStore;
		_prompt = prompt;
		// RedirectPort 0 and RedirectPath null go unused because RedirectUri is set, so
		// EffectiveRedirectUri is that fixed URI. The code entry is added to the authorize URL.
		_oauthConfig = new OAuth2Config(clientId, authorizeEndpoint, tokenEndpoint,
			["org:create_api_key", "user:profile", "user:inference"], 0, null,
			new Dictionary<string, string> { ["code"] = "true" }, RedirectUri);
		_messages = new AnthropicApiKeyEngine(AuthorizeAsync, model, apiBaseUrl, http);
	}

	public void Dispose()
	{
		_messages.Dispose();
		_authGate.Dispose();
	}

	public Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken cancellationToken = default)
		=> _messages.GetAvailableModelsAsync(cancellationToken);

	public IAsyncEnumerable<ChatStreamEvent> StreamCompletionAsync(
		IReadOnlyList<ChatMessage> history,
		IReadOnlyList<LlmTool> tools,
		CancellationToken cancellationToken)
		=> _messages.StreamCompletionAsync(history, tools, cancellationToken);

	private async Task AuthorizeAsync(HttpRequestMessage request, CancellationToken ct)
	{
		var tokens = await EnsureTokensAsync(ct).ConfigureAwait(false);
		request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + tokens.AccessToken);
		request.Headers.TryAddWithoutValidation("anthropic-beta", OAuthBeta);
	}

	/// <summary>The stored tokens while they last, else refreshed ones, else a new sign-in; saved when new.</summary>
	private async Task<OAuthTokens> EnsureTokensAsync(CancellationToken ct)
	{
		await _authGate.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			var stored = await _tokenStore.LoadAsync(ProviderKey, ct).ConfigureAwait(false);
			// IsExpired already treats the final minute before expiry as expired, so a token is
			// never sent just as it lapses.
			if (stored is not null && !stored.IsExpired())
				return stored;
			OAuthTokens? tokens = null;
			if (stored?.RefreshToken is { } refresh)
			{
				try
				{
					tokens = await RequestTokensAsync(new()
					{
						["grant_type"] = "refresh_token",
						["refresh_token"] = refresh,
						["client_id"] = _oauthConfig.ClientId
					}, ct).ConfigureAwait(false);
					// If the refresh response has no new refresh token, the old one is kept so
					// later refreshes still work.
					tokens = tokens with { RefreshToken = tokens.RefreshToken ?? refresh };
				}
				catch (HttpRequestException ex)
				{
					Logger.Send(LogType.Error, "", "Claude token refresh failed: " + ex.Message);
				}
			}
			tokens ??= await SignInAsync(ct).ConfigureAwait(false);
			// Refreshed tokens and newly signed-in tokens are both saved, so the next call can
			// reuse them.
			await _tokenStore.SaveAsync(ProviderKey, tokens, ct).ConfigureAwait(false);
			return tokens;
		}
		finally
		{
			_authGate.Release();
		}
	}

	private async Task<OAuthTokens> SignInAsync(CancellationToken ct)
	{
		var pkce = PkceHelper.Generate();
		var state = PkceHelper.NewState();
		var authorizeUrl = LocalCallbackOAuth2Authenticator.BuildAuthorizeUrl(_oauthConfig, pkce, state);
		var pasted = await _prompt.GetCodeAsync(authorizeUrl, ct).ConfigureAwait(false)
			?? throw new OperationCanceledException("Claude sign-in was cancelled.");
		// The pasted text must have exactly one '#': "abc#xyz" yields code "abc", and "xyz" must
		// equal this sign-in's state or the method throws.
		var parts = pasted.Trim().Split('#');
		if (parts.Length != 2 || parts[1] != state)
			throw new InvalidOperationException("The pasted code does not belong to this sign-in; please sign in again.");
		return await RequestTokensAsync(new()
		{
			["grant_type"] = "authorization_code",
			["code"] = parts[0],
			["state"] = state,
			["client_id"] = _oauthConfig.ClientId,
			["redirect_uri"] = _oauthConfig.EffectiveRedirectUri,
			["code_verifier"] = pkce.Verifier
		}, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Sends a JSON body, whereas LocalCallbackOAuth2Authenticator's own calls send form-encoded
	/// bodies to the same parser.
	/// </summary>
	private Task<OAuthTokens> RequestTokensAsync(Dictionary<string, string> body, CancellationToken ct)
		=> LocalCallbackOAuth2Authenticator.RequestTokensAsync(_oauthConfig.TokenEndpoint, JsonContent.Create(body), ct);
}
