namespace Weave.AI.OAuth;

/// <summary>
/// One OAuth 2.0 authorization-code (PKCE) client. The redirect is
/// http://localhost:<see cref="RedirectPort"/><see cref="RedirectPath"/> unless
/// <see cref="RedirectUri"/> names another (a provider that shows the code for pasting).
/// </summary>
public sealed record OAuth2Config(
    string ClientId,
    string AuthorizeEndpoint,
    string TokenEndpoint,
    IReadOnlyList<string> Scopes,
    int RedirectPort,
    string RedirectPath,
    IReadOnlyDictionary<string, string> ExtraAuthorizeParams,
    string RedirectUri)
{
    public string EffectiveRedirectUri => RedirectUri ?? $"http://localhost:{RedirectPort}{RedirectPath}";
}
