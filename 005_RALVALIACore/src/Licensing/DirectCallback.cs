/*
 * Checks an activation callback URI and pulls out its code and state, returning null instead of a
 * partial result for any deviation: too long, wrong prefix, malformed, unknown or repeated
 * parameters, or a missing one.
 */
namespace RALVALIA.Core.Licensing;

/// <summary>Parses the payment server's activation callback: <c>ralvalia-direct://activate?code=…&state=…</c>.</summary>
public static class DirectCallback
{
    /// <summary>
    /// The length check runs before any splitting, so oversized input is rejected cheaply.
    /// </summary>
    private const int MaxLength = 512;

    /// <summary>The callback's <c>code</c> and <c>state</c>.</summary>
    public static (string Code, string State)? Parse(string uri)
    {
        if (uri.Length > MaxLength ||
            !uri.StartsWith("ralvalia-direct://activate?", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string? code = null;
        string? state = null;
        // The prefix match ignores case, but parameter names below are matched exactly.
        foreach (var pair in uri["ralvalia-direct://activate?".Length..].Split('&'))
        {
            var separator = pair.IndexOf('=');
            // A separator of -1 (no '=') or 0 (empty name, as in "=x") both reject.
            if (separator <= 0)
            {
                return null;
            }

            var value = pair[(separator + 1)..];
            switch (pair[..separator])
            {
                // A repeat fails the 'when' guard and falls to default.
                case "code" when code is null && IsUrlSafe(value, 43, 128):
                    code = value;
                    break;
                // The state must be exactly 43 characters.
                case "state" when state is null && IsUrlSafe(value, 43, 43):
                    state = value;
                    break;
                default:
                    return null;   // Unknown, repeated or malformed parameter.
            }
        }

        return code is not null && state is not null ? (code, state) : null;
    }

    /// <summary>
    /// Allows only letters, digits, '-' and '_', so padding or '=' in a value fails.
    /// </summary>
    private static bool IsUrlSafe(string value, int min, int max) =>
        value.Length >= min && value.Length <= max &&
        value.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
