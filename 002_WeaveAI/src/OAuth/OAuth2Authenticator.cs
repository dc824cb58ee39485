/*
 * Declares contracts for obtaining OAuth tokens, either through full authorization or from a
 * refresh token, and for saving, loading and deleting them per provider key.
 */
namespace Weave.AI.OAuth;

public interface IOAuth2Authenticator
{
    Task<OAuthTokens> AuthorizeAsync(OAuth2Config config, CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable result lets a refresh yield no tokens.
    /// </summary>
    Task<OAuthTokens?> RefreshAsync(OAuth2Config config, string refreshToken, CancellationToken cancellationToken = default);
}

public interface ITokenStore
{
    Task<OAuthTokens?> LoadAsync(string providerKey, CancellationToken cancellationToken = default);
    Task SaveAsync(string providerKey, OAuthTokens tokens, CancellationToken cancellationToken = default);
    Task DeleteAsync(string providerKey, CancellationToken cancellationToken = default);
}
