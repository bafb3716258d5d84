/*
 * Verifies a signed license token of the form payload.signature, where both halves are base64url,
 * the signature is a 64-byte Ed25519 signature and the payload is JSON. Inspect checks in order:
 * the token's shape, the decoding, the signature against the trusted keys, the parsed claims, then
 * the device, and it returns the first fault found. Verify reduces that result to the claims or
 * null. Parse turns the payload into LicenseClaims plus the signed nonce and endpoint, rejecting
 * the payload rather than filling in defaults.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace RALVALIA.Core.Licensing;

/// <summary>
/// 署名済み許可証の検証済み内容。正しい署名があり、この端末を指すときにだけここまで届く。
/// </summary>
public sealed record LicenseClaims(
    string LicenseKey,
    string DeviceId,
    string Plan,
    int Seats,
    DateTimeOffset CheckedAt,
    DateTimeOffset ExpiresAt,
    string Tier,
    long? FreeSeconds = null,   // 無料枠（秒）
    long? UsedSeconds = null,   // 使用済みの時間（秒）
    string? TrialPolicy = null, // 体験の規則名
    DateTimeOffset? TrialStart = null, // 体験の始まり・終わり。署名検証済みの値
    DateTimeOffset? TrialEnd = null);

/// <summary>署名済み許可証の点検結果。</summary>
public sealed record TokenCheck(
    TokenFault Fault,
    LicenseClaims? Claims,
    string? RequestNonce = null,   // 署名済みの値。読む側は運びの値と照合する
    string? RequestEndpoint = null)   // 署名済みの値
{
    /// <summary>
    /// Claims can be set while the token is still invalid, as with OtherDevice, so callers must
    /// check this rather than whether Claims is null.
    /// </summary>
    public bool IsValid => Fault == TokenFault.None;
}

/// <summary>署名済み許可証の検証。中身は <see cref="LicenseClaims"/>。</summary>
public static class LicenseToken
{
    /// <summary>
    /// Uses the built-in TrustedKeys and discards the fault reason, so any failure gives null.
    /// </summary>
    public static LicenseClaims? Verify(string token, string deviceId)
        => Verify(token, deviceId, TrustedKeys);

    internal static LicenseClaims? Verify(string token, string deviceId, IReadOnlyList<byte[]> trustedKeys)
    {
        var c = Inspect(token, deviceId, trustedKeys);
        // Testing IsValid keeps the claims of an OtherDevice result from being returned.
        return (c is not null && c.IsValid) ? c.Claims : null;
    }

    /// <summary>検証の結果を理由付きで返す。</summary>
    internal static TokenCheck Inspect(string token, string deviceId, IReadOnlyList<byte[]> trustedKeys)
    {
        var dot = token.IndexOf('.', StringComparison.Ordinal);
        // Requires exactly one dot, not at the start: "a.b.c" fails because the first and last
        // dots differ, and ".x" fails because the dot is at index 0.
        if (dot <= 0 || dot != token.LastIndexOf('.'))
            return new(TokenFault.Malformed, null);
        byte[] payload, signature;
        try
        {
            // Invalid base64url throws FormatException, which is caught below and reported as
            // Malformed.
            payload = Base64Url.DecodeFromChars(token.AsSpan(0, dot));
            signature = Base64Url.DecodeFromChars(token.AsSpan(dot + 1));
        }
        catch (FormatException) { return new(TokenFault.Malformed, null); }
        // 署名の長さが違えば形の誤りとして扱う。
        if (signature.Length != 64)
            return new(TokenFault.Malformed, null);

        // The signature covers the raw payload bytes and is checked before any JSON parsing, so
        // unsigned bytes never reach the parser; a match with any one key is enough.
        if (!trustedKeys.Any(key => IsSignedBy(key, payload, signature)))
            return new(TokenFault.UnknownSigner, null);

        var parsed = Parse(payload);
        if (parsed is not var (claims, nonce, endpoint))
            return new(TokenFault.Malformed, null);
        // The device is compared only after the signature passes, so an OtherDevice result carries
        // authentic claims, but without the nonce or endpoint.
        return claims.DeviceId != deviceId
            ? new(TokenFault.OtherDevice, claims)
            : new(TokenFault.None, claims, nonce, endpoint);
    }

    // 32 バイトの Ed25519 公開鍵で署名を確かめる。全 0 の鍵は受け付けない。
    internal static bool IsSignedBy(byte[] key, byte[] payload, byte[] signature)
    {
        if (key.Length != 32 || key.All(b => b == 0)) return false;
        var verifier = new Ed25519Signer();
        // Passing false sets the signer to verify mode.
        verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
        verifier.BlockUpdate(payload, 0, payload.Length);
        return verifier.VerifySignature(signature);
    }

    // 必須項目が欠ける・時刻として読めない・値が範囲外なら、既定を当てはめずに拒む。
    private static (LicenseClaims Claims, string? Nonce, string? Endpoint)? Parse(byte[] payload)
    {
        TokenClaims? c;
        try { c = JsonSerializer.Deserialize(payload, LicenseJson.Default.TokenClaims); }
        catch (JsonException) { return null; }
        // Seats and Tier are passed through without checks here.
        if (c is null || c.LicenseKey is null || c.DeviceId is null || c.Plan is null ||
            !TryDate(c.CheckedAt, out var checkedAt) || !TryDate(c.ExpiresAt, out var expiresAt))
            return null;
        // 無料枠と使用量は 0 以上で上限以下でなければならない。
        if (c.Free is { } free && (free < 0 || free > 922337203685L)) return null;
        // Free and Used share the same bound, and either may be absent and stays null.
        if (c.Used is { } used && (used < 0 || used > 922337203685L)) return null;
        // 体験の項目がひとつでもあれば、規則名・無料枠・期間がそろっていなければ拒む。
        (DateTimeOffset? trialStart, DateTimeOffset? trialEnd) = (null, null);
        if (c.TrialPolicy is not null || c.TrialStart is not null || c.TrialEnd is not null)
        {
            // A trial must name the one known policy, include Free, and have two readable dates
            // whose span is exactly CalendarTrial.Duration. Its end must also equal ExpiresAt: for
            // a start S, both TrialEnd and ExpiresAt must be S plus Duration.
            if (c.TrialPolicy != "calendar-7d-v1" || c.Free is null
                || !TryDate(c.TrialStart, out var s) || !TryDate(c.TrialEnd, out var e)
                || e - s != CalendarTrial.Duration || e != expiresAt)
                return null;
            (trialStart, trialEnd) = (s, e);
        }
        return (new LicenseClaims(c.LicenseKey, c.DeviceId, c.Plan, c.Seats, checkedAt, expiresAt, c.Tier,
                                  c.Free, c.Used, c.TrialPolicy, trialStart, trialEnd), c.RequestNonce, c.RequestEndpoint);
    }

    /// <summary>
    /// With invariant culture, parsing does not depend on the machine's locale. Text without an
    /// offset is taken as UTC, and every result is converted to UTC. Null or unreadable text
    /// returns false, and Parse then rejects the payload.
    /// </summary>
    private static bool TryDate(string? text, out DateTimeOffset value)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);

    /// <summary>信頼する発行者の Ed25519 公開鍵。</summary>
    internal static readonly byte[][] TrustedKeys =
    [
        Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000"),
        Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000"),
    ];
}
