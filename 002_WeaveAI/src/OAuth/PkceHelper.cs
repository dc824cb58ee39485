using System.Security.Cryptography;
using System.Text;

namespace Weave.AI.OAuth;

public sealed record PkcePair(string Verifier, string Challenge, string Method = "S256");

/// <summary>
/// RFC 7636 PKCE helpers. The verifier is base64url-encoded and uses the unreserved
/// character set defined by RFC 3986; the challenge is the base64url-encoded
/// SHA-256 digest of the verifier.
/// </summary>
public static class PkceHelper
{
    public static PkcePair Generate(int verifierLength = 64)
    {
        if (verifierLength < 43 || verifierLength > 128)
            throw new ArgumentOutOfRangeException(nameof(verifierLength), "Must be between 43 and 128 per RFC 7636.");

        Span<byte> raw = stackalloc byte[verifierLength];
        RandomNumberGenerator.Fill(raw);
        // Base64 of n bytes gives at least n characters, so the cut never overruns. For example,
        // 64 bytes give 86 characters, trimmed to 64. The remaining characters are letters,
        // digits, '-' and '_'.
        var verifier = Base64UrlEncode(raw.ToArray()).Substring(0, verifierLength);

        using var sha = SHA256.Create();
        // ASCII encoding is enough because the verifier holds only base64url characters.
        var digest = sha.ComputeHash(Encoding.ASCII.GetBytes(verifier));
        var challenge = Base64UrlEncode(digest);

        return new PkcePair(verifier, challenge, "S256");
    }

    /// <summary>
    /// The default of 24 bytes encodes to exactly 32 characters and needs no padding.
    /// </summary>
    public static string NewState(int byteLength = 24)
    {
        var raw = new byte[byteLength];
        RandomNumberGenerator.Fill(raw);
        return Base64UrlEncode(raw);
    }

    private static string Base64UrlEncode(byte[] bytes)
        => Convert.ToBase64String(bytes)
                  .TrimEnd('=')
                  .Replace('+', '-')
                  .Replace('/', '_');
}
