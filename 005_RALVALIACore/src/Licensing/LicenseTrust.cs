/*
 * Verifies signed license evidence against a fixed list of public keys. CheckToken hands the work
 * to LicenseToken.Inspect. CheckBoundToken first applies size limits, a nonce check and an
 * endpoint allow-list, then requires the token's own request nonce and endpoint to equal the
 * caller's. VerifiesDecision checks a two-part "payload.signature" string: a 64-byte signature by
 * one of the first three keys, then JSON claims that echo the request, status and reason and live
 * at most 120 seconds.
 */
using System.Buffers.Text;
using System.Text.Json;

namespace RALVALIA.Core.Licensing;

/// <summary>
/// The evidence the app may rely on. Public token validation remains useful for UI and
/// diagnostics, but commercial admission must use this surface because a saved token can
/// otherwise be replayed outside its nonce/endpoint binding.
/// </summary>
public sealed class LicenseTrust
{
    public static LicenseTrust Production { get; } = new(LicenseToken.TrustedKeys);

    private const int MaxTokenBytes = 16 * 1024;
    private const int MaxDecisionBytes = 8 * 1024;
    private const int MaxDecisionKeys = 3;
    private const long MaxDecisionSeconds = 120;
    private const int MaxNonceBytes = 128;
    private readonly IReadOnlyList<byte[]> _keys;

    internal LicenseTrust(IReadOnlyList<byte[]> keys) => _keys = keys;

    public TokenCheck CheckToken(string token, string deviceId)
        => LicenseToken.Inspect(token, deviceId, _keys);

    public TokenCheck CheckBoundToken(string token, string deviceId, string nonce, string endpoint)
    {
        // Every rejection made here, and a nonce or endpoint mismatch, returns this same Malformed
        // result, so callers cannot tell which check failed.
        var invalid = new TokenCheck(TokenFault.Malformed, null, null, null);
        if (nonce.Length == 0 ||
            System.Text.Encoding.UTF8.GetByteCount(nonce) > MaxNonceBytes ||
            endpoint is not ("activate" or "validate" or "direct/exchange" or "device-trial"))
        {
            return invalid;
        }
        if (System.Text.Encoding.UTF8.GetByteCount(token) > MaxTokenBytes)
            return invalid;
        var result = CheckToken(token, deviceId);
        // A fault found by inspection is passed back unchanged and keeps its specific kind.
        if (!result.IsValid)
            return result;
        return result.RequestNonce == nonce && result.RequestEndpoint == endpoint
            ? result
            : invalid;
    }

    public bool VerifiesDecision(string decision, LicenseRequest request, int status, string reason)
    {
        if (decision is null ||
            System.Text.Encoding.UTF8.GetByteCount(decision) > MaxDecisionBytes)
            return false;
        var parts = decision.Split('.');
        if (parts.Length is not 2 ||
            !TryDecode(parts[0], out var payload) ||
            !TryDecode(parts[1], out var signature) ||
            signature.Length is not 64 ||
            !_keys.Take(MaxDecisionKeys).Any(key => LicenseToken.IsSignedBy(key, payload, signature)))
        {
            return false;
        }
        DecisionClaims? claims;
        // Payload bytes that are not valid JSON reject the decision instead of throwing, and a
        // null result fails the pattern below.
        try { claims = JsonSerializer.Deserialize<DecisionClaims>(payload, LicenseJson.Default.DecisionClaims); }
        catch (JsonException) { return false; }
        // Example: issued 1000 with expires 1120 passes at exactly 120 seconds, but expires 1121
        // fails, and so does expires equal to issued.
        return claims is
        {
            Kind: "license-decision-v1",
            IssuedAt: { } issued,
            ExpiresAt: { } expires,
        } && claims.RequestNonce == request.Nonce
          && claims.Endpoint == request.Path
          && claims.LicenseKey == request.LicenseKey
          && claims.DeviceId == request.DeviceId
          && claims.Status == status
          && claims.Error == reason
          && issued >= 0
          && expires > issued
          && expires - issued <= MaxDecisionSeconds;
    }

    private static bool TryDecode(string value, out byte[] bytes)
    {
        bytes = [];
        // Only the unpadded base64url alphabet passes, so '=' padding or standard '+' and '/' fail
        // here before any decoding.
        if (value.Length is 0 ||
            !value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            return false;
        }

        try
        {
            bytes = Base64Url.DecodeFromChars(value);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
