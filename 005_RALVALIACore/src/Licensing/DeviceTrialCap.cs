using System.Text.Json;

namespace RALVALIA.Core.Licensing;

/// <summary>
/// The one 429 that means a valid new-trial request was declined by the server's per-network
/// limit, not by throttling, ownership or an unsigned error page.
/// </summary>
public static class DeviceTrialCap
{
    public const string Reason = "new_trials_per_network";

    // A 429 body is a small error object. 16 KiB is generous headroom, not a cap any
    // real response approaches, and keeps a spoofed page's token scan bounded.
    private const int LargestBody = 16 * 1024;

    public static bool IsNewTrialsCap(int status, byte[]? jsonBody)
    {
        // Anything other than 429, a missing body or one over the size bound is an ordinary
        // failure, with no parse attempted.
        if (status != 429 || jsonBody is null || jsonBody.Length > LargestBody)
        {
            return false;
        }

        // Parsing can fail on truncated or non-JSON bodies. Those count as ordinary failures,
        // never as the cap.
        try
        {
            using var document = JsonDocument.Parse(jsonBody);

            // Exact and case-sensitive, like the server's error tokens.
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty("reason", out JsonElement value)
                   && value.ValueKind == JsonValueKind.String
                   && value.ValueEquals(Reason);
        }
        catch (JsonException)
        {
            // Truncated, malformed or not JSON: no cap, just an ordinary failure.
            return false;
        }
    }
}
