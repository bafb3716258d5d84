using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace RALVALIA.Core.Licensing;

/// <param name="State">Client-generated unique request identifier.</param>
/// <param name="Verifier">RFC 7636 PKCE Base64url secret for this request.</param>
/// <param name="StartedTimestamp">Monotonic clock at request creation.</param>
public sealed record DirectSession(string State, string Verifier, long StartedTimestamp)
{
    /// <summary>How long a checkout request stays valid.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    /// <summary>Custom-scheme URI the checkout returns to after completion.</summary>
    public const string RedirectUri = "ralvalia-direct://activate";

    /// <summary>
    /// S256 challenge: SHA-256 of the verifier's ASCII bytes, Base64url without padding, so 32
    /// bytes always give 43 characters.
    /// </summary>
    public string Challenge => Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));

    /// <summary>
    /// State and verifier are independent 32-byte random values; the verifier stays local and only
    /// its challenge goes out in the checkout link.
    /// </summary>
    public static DirectSession Begin(TimeProvider clock) => new(Random43(), Random43(), clock.GetTimestamp());

    public bool IsExpired(TimeProvider clock)
    {
        // Elapsed time comes from the monotonic timestamp, so changing the wall clock neither
        // extends nor cuts short a request.
        var elapsed = clock.GetElapsedTime(StartedTimestamp);
        // A negative elapsed time is treated as expired rather than as still fresh.
        return elapsed < TimeSpan.Zero || elapsed >= Lifetime;
    }

    /// <summary>Null when the device id is empty, longer than 128 characters or not printable ASCII.</summary>
    public Uri? CheckoutUri(string deviceId)
    {
        // Only characters from '!' to '~' pass, so spaces, control characters and non-ASCII are
        // refused before the id reaches the link.
        if (deviceId.Length is < 1 or > 128 || !deviceId.All(static c => c is >= '!' and <= '~'))
        {
            return null;
        }

        return new Uri("https://www.prompter-app.example/direct/checkout?"
            + $"state={Uri.EscapeDataString(State)}&"
            + $"code_challenge={Uri.EscapeDataString(Challenge)}&"
            + "code_challenge_method=S256&"
            + $"device_id={Uri.EscapeDataString(deviceId)}&"
            + $"redirect_uri={Uri.EscapeDataString(RedirectUri)}");
    }

    /// <summary>
    /// 32 random bytes encode to exactly 43 Base64url characters, the length the callback parser
    /// requires for state.
    /// </summary>
    private static string Random43() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
