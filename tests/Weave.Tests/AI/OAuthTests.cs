/*
 * Runs the local-callback OAuth2 sign-in against the server from StandIn.UrlAsync, with
 * StandIn.Browse acting as the browser that follows the authorize URL. Each test builds a fresh
 * config on a free loopback port, then checks either token issue and refresh or the rejection of a
 * mismatched state.
 */
using System.Net;
using System.Net.Sockets;
using Weave.AI.OAuth;
using Weave.StandIn;

namespace Weave.Tests.AI;

public class OAuthTests
{
    private static CancellationToken Ct => TestContext.Current.CancellationToken;

    private static async Task<OAuth2Config> ConfigAsync()
    {
        var url = await StandIn.UrlAsync();
        // Binding port 0 makes the OS pick a free port, and stopping the listener leaves that port
        // for the authenticator to bind for its callback.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return new OAuth2Config(StandInServer.ChatGptClientId, url + "/oauth/authorize", url + "/oauth/token",
            ["openid", "offline_access"], port, "/auth/callback", new Dictionary<string, string>(), null);
    }

    [Fact]
    public async Task Authenticator_SignsInThroughTheLocalCallback_AndRefreshes()
    {
        var config = await ConfigAsync();
        var auth = new LocalCallbackOAuth2Authenticator(StandIn.Browse);

        var tokens = await auth.AuthorizeAsync(config, Ct);
        Assert.False(tokens.IsExpired());
        Assert.NotNull(tokens.IdToken);

        var refreshed = await auth.RefreshAsync(config, tokens.RefreshToken, Ct);
        Assert.NotEqual(tokens.AccessToken, refreshed.AccessToken);
        Assert.NotEqual(tokens.RefreshToken, refreshed.RefreshToken);
        // The test expects the first refresh token to be refused once it has been used.
        await Assert.ThrowsAsync<HttpRequestException>(() => auth.RefreshAsync(config, tokens.RefreshToken, Ct));
    }

    [Fact]
    public async Task Authenticator_RejectsACallbackWithAnotherState()
    {
        var config = await ConfigAsync();
        // Rewriting the URL prefixes the state value with "forged", so the callback brings back a
        // state the authenticator never sent.
        var auth = new LocalCallbackOAuth2Authenticator(url => StandIn.Browse(url.Replace("state=", "state=forged")));

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.AuthorizeAsync(config, Ct));
        Assert.Contains("state", error.Message);
    }
}
