/*
 * Turns a raw slot URL, upload host and app token into an immutable endpoint record through
 * Create, which returns null for any rejected input. AcceptsUploadUrl then checks a candidate
 * upload URL against the stored host and against whether the slot URL is loopback.
 */
using System.Diagnostics.CodeAnalysis;

namespace RALVALIA.Core.Diagnostics;

/// <summary>
/// Validated settings for sending crash reports to a remote endpoint.
/// </summary>
public sealed record CrashReportEndpoint
{
    /// <summary>Shortest token accepted.</summary>
    public const int MinimumTokenCharacters = 32;

    public required Uri SlotUrl { get; init; }
    public required string UploadHost { get; init; }
    public required string AppToken { get; init; }

    bool IsLoopback => SlotUrl.IsLoopback;

    public static CrashReportEndpoint? Create(string? slotUrl, string? uploadHost, string? appToken)
    {
        if (string.IsNullOrWhiteSpace(slotUrl) || string.IsNullOrWhiteSpace(uploadHost) || uploadHost.Contains('/'))
            return null;
        // The token must be at least 32 characters, contain no whitespace and hold only ASCII
        // (code points up to 0x7F). A 31-character token, or one with a space, yields null.
        if (appToken is null || appToken.Length < MinimumTokenCharacters || appToken.Any(char.IsWhiteSpace) || appToken.Any(c => c > 0x7F))
            return null;
        if (!Uri.TryCreate(slotUrl, UriKind.Absolute, out var uri))
            return null;
        var scheme = uri.Scheme.ToLowerInvariant();
        if (scheme != Uri.UriSchemeHttps && scheme != Uri.UriSchemeHttp)
            return null;
        // Plain HTTP is allowed only when the slot host is loopback, so an http slot on a remote
        // host is rejected.
        if (scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
            return null;
        if (uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
            return null;

        return new CrashReportEndpoint
        {
            SlotUrl = uri,
            UploadHost = uploadHost.Trim().ToLowerInvariant(),
            AppToken = appToken,
        };
    }

    internal bool AcceptsUploadUrl(Uri url)
    {
        if (url.Host != UploadHost)
            return false;
        // For a loopback slot, the upload must use http on the slot's own port. Otherwise it must
        // use https on port 443, which Uri also reports when the port is left implicit.
        return IsLoopback
            ? url.Scheme == Uri.UriSchemeHttp && url.Port == SlotUrl.Port
            : url.Scheme == Uri.UriSchemeHttps && url.Port == 443;
    }
}
