/*
 * Runs a one-shot loopback sign-in. Each AuthorizeAsync call makes a fresh PKCE pair and state,
 * and starts listening on the redirect prefix before it opens the browser. It answers the single
 * redirect with a plain-text page and only then redeems the code. RefreshAsync and the Claude
 * engine reuse RequestTokensAsync, and the Claude engine also reuses BuildAuthorizeUrl, so both
 * flows share one URL format and one token parser.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Weave.AI.OAuth;

/// <summary>
/// Authorization-code sign-in through the system browser: opens the authorize URL (PKCE S256 and a
/// state), takes the redirect on http://localhost:port/path with an <see cref="HttpListener"/>, checks
/// the state and redeems the code at the token endpoint. On Linux the browser is the one xdg-open
/// starts, so the BROWSER variable chooses it.
/// </summary>
public sealed class LocalCallbackOAuth2Authenticator : IOAuth2Authenticator
{
    /// <summary>
    /// One client is shared by every instance and by the static helpers.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly Action<string> _openBrowser;

    public LocalCallbackOAuth2Authenticator(Action<string> openBrowser = null)
    {
        // UseShellExecute makes the operating system open the URL with its default handler.
        _openBrowser = openBrowser ?? (url => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }));
    }

    public async Task<OAuthTokens> AuthorizeAsync(OAuth2Config config, CancellationToken cancellationToken = default)
    {
        var pkce = PkceHelper.Generate();
        var state = PkceHelper.NewState();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{config.RedirectPort}{config.RedirectPath.TrimEnd('/')}/");
        // The listener starts before the browser opens, so a fast redirect cannot arrive before
        // anything is listening.
        listener.Start();
        _openBrowser(BuildAuthorizeUrl(config, pkce, state));

        // Only the first request is handled. Cancellation stops the wait, and the using scope
        // disposes the listener.
        var context = await listener.GetContextAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        var query = context.Request.QueryString;
        var code = query["code"];
        // A provider-reported error takes precedence, then a state mismatch, then a missing code.
        var error = query["error"]
            ?? (query["state"] != state ? "the state does not match" : string.IsNullOrEmpty(code) ? "no code" : null);
        // The page is sent before any throw, so the browser tab shows the outcome either way.
        var page = Encoding.UTF8.GetBytes(error is null ? "Signed in. You can close this window." : "Sign-in failed: " + error);
        context.Response.ContentType = "text/plain; charset=utf-8";
        await context.Response.OutputStream.WriteAsync(page, cancellationToken).ConfigureAwait(false);
        context.Response.Close();
        if (error is not null)
            throw new InvalidOperationException("Sign-in failed: " + error);

        return await RequestTokensAsync(config.TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = config.EffectiveRedirectUri,
            ["client_id"] = config.ClientId,
            ["code_verifier"] = pkce.Verifier,
        }), cancellationToken).ConfigureAwait(false);
    }

    public async Task<OAuthTokens> RefreshAsync(OAuth2Config config, string refreshToken, CancellationToken cancellationToken = default)
    {
        var tokens = await RequestTokensAsync(config.TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
            ["client_id"] = config.ClientId,
        }), cancellationToken).ConfigureAwait(false);
        // If the response has no refresh token, the one passed in is kept.
        return tokens with { RefreshToken = tokens.RefreshToken ?? refreshToken };
    }

    internal static string BuildAuthorizeUrl(OAuth2Config config, PkcePair pkce, string state)
    {
        var query = new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = config.ClientId,
            ["redirect_uri"] = config.EffectiveRedirectUri,
            ["scope"] = string.Join(' ', config.Scopes),
            ["code_challenge"] = pkce.Challenge,
            ["code_challenge_method"] = pkce.Method,
            ["state"] = state,
        };
        // Extra parameters are applied last and overwrite standard keys with the same name.
        foreach (var (key, value) in config.ExtraAuthorizeParams)
            query[key] = value;
        return config.AuthorizeEndpoint + "?"
            + string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
    }

    internal static async Task<OAuthTokens> RequestTokensAsync(string tokenEndpoint, HttpContent body, CancellationToken cancellationToken)
    {
        using var response = await Http.PostAsync(tokenEndpoint, body, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Token endpoint returned {(int)response.StatusCode}: {text}");
        var json = JsonNode.Parse(text);
        return new OAuthTokens
        {
            AccessToken = json?["access_token"]?.ToString(),
            RefreshToken = json?["refresh_token"]?.ToString(),
            IdToken = json?["id_token"]?.ToString(),
            ExpiresAt = json?["expires_in"].AsInt() is { } seconds ? DateTimeOffset.UtcNow.AddSeconds(seconds) : null,
        };
    }
}
