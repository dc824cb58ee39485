/*
 * Checks two engine helpers. The first is PKCE generation, whose challenge is recomputed as the
 * unpadded base64url SHA-256 of the verifier. The second is tool invocation, which turns malformed
 * arguments, a throwing handler and an unknown tool name into a result marked as an error or not,
 * rather than an exception.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Weave.AI;
using Weave.AI.OAuth;
using Weave.AI.Tools;

namespace Weave.Tests.AI;

public class EngineHelpersTests
{
    [Fact]
    public void PkceChallenge_IsTheBase64UrlSha256OfTheVerifier()
    {
        var pair = PkceHelper.Generate();

        // Base64 becomes base64url by dropping the '=' padding and mapping '+' to '-' and '/' to
        // '_'.
        var expected = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(pair.Verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(expected, pair.Challenge);
        Assert.Equal(64, pair.Verifier.Length);
        Assert.Equal("S256", pair.Method);
        // A requested verifier length of 42 is rejected as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => PkceHelper.Generate(42));
    }

    private static LlmTool Tool(string name, Func<JsonElement, Task<object>> handler) => new()
    {
        Name = name, Description = name, JsonSchema = new { type = "object" }, Handler = handler,
    };

    [Fact]
    public async Task InvokeTool_TurnsBadArgumentsThrowingAndUnknownToolsIntoResults()
    {
        var map = EngineHelpers.BuildToolMap(
        [
            Tool("echo", args => Task.FromResult<object>(new { kind = args.ValueKind.ToString(), count = args.EnumerateObject().Count() })),
            Tool("fail", _ => throw new InvalidOperationException("disk full")),
        ]);

        // Malformed JSON still reaches the handler, as an object with zero properties, and is not
        // flagged as an error.
        var (json, isError, raw) = await EngineHelpers.InvokeToolAsync(map, "echo", "{ not json");
        Assert.False(isError);
        Assert.Equal("""{"kind":"Object","count":0}""", json);
        Assert.NotNull(raw);

        (json, isError, _) = await EngineHelpers.InvokeToolAsync(map, "fail", "{}");
        Assert.True(isError);
        // A thrown exception's message becomes the result text, flagged as an error.
        Assert.Equal("disk full", json);

        (json, isError, raw) = await EngineHelpers.InvokeToolAsync(map, "missing", "{}");
        Assert.True(isError);
        Assert.Equal("Unknown tool: missing", json);
        // No raw result exists for a tool name missing from the map.
        Assert.Null(raw);
    }
}
