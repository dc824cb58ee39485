namespace Weave.AI.OAuth;

/// <summary>
/// The tokens an OAuth 2.0 sign-in returns. <see cref="ExpiresAt"/> is absolute (UTC),
/// so a stored set can be checked after a restart.
/// </summary>
public sealed record OAuthTokens
{
    public string AccessToken { get; init; }
    public string RefreshToken { get; init; }
    public string IdToken { get; init; }
    /// <summary>
    /// Null when the token response had no expires_in; IsExpired then always returns false.
    /// </summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>Expired, or within a minute of expiring; a set without an expiry never expires.</summary>
    public bool IsExpired() => ExpiresAt is { } expiresAt && DateTimeOffset.UtcNow >= expiresAt.AddMinutes(-1);
}
