using System.Security.Cryptography;
using System.Text;

namespace MobileVNC.WindowsAgent.Auth;

/// <summary>
/// Creates and checks the session token that pairs a phone with this agent.
/// </summary>
public static class TokenGenerator
{
    private const int TokenBytes = 24;

    /// <summary>
    /// A new random token from a cryptographic RNG, base64url without padding
    /// (safe in a URL fragment and query).
    /// </summary>
    public static string Generate()
    {
        var bytes = new byte[TokenBytes];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// True only when <paramref name="provided"/> is the same token as <paramref name="expected"/>,
    /// compared in constant time; false for null or empty.
    /// </summary>
    public static bool Verify(string? expected, string? provided)
    {
        if (string.IsNullOrEmpty(expected) || string.IsNullOrEmpty(provided)) return false;

        var a = Encoding.UTF8.GetBytes(expected);
        var b = Encoding.UTF8.GetBytes(provided);
        var diff = a.Length ^ b.Length;
        for (var i = 0; i < a.Length; i++)
            diff |= a[i] ^ b[i % b.Length];
        return diff == 0;
    }
}
