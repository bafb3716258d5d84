/*
 * Turns an update feed's JSON into an UpdateManifest, throwing FormatException when a field fails
 * its check. Parse reads the fields in turn, uses IsAllowedUrl for the setup address and
 * UpdateFeedSignature.TryDecode for the signature's shape, and Release folds the optional build
 * into the version's fourth part.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;

namespace RALVALIA.Core.Updates;
public sealed record UpdateManifest(Version Version, Uri SetupUrl, string Sha256, Version? MinimumOs, string Notes, string SetupSignature, int? Build = null)
{
    public Version Release => new(Version.Major, Version.Minor, Math.Max(0, Version.Build), Build ?? 0);

    public static UpdateManifest Parse(string json, bool allowLoopback = false)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var version = ReadVersion(root.GetProperty("version").GetString());
        int? build = null;
        if (root.TryGetProperty("build", out var buildValue))
        {
            // The build must be a JSON number that fits in an int, from 1 to 65535, so 3.5, "7"
            // and 0 all throw.
            if (buildValue.ValueKind != JsonValueKind.Number || !buildValue.TryGetInt32(out var value) || value is < 1 or > 65535)
                throw new FormatException("The update build must be a whole number from 1 to 65535.");
            build = value;
        }
        var minimumOs = ReadMinimumOs(root.GetProperty("minimumOs").GetString());
        if (!Uri.TryCreate(root.GetProperty("setupUrl").GetString(), UriKind.Absolute, out var url) || !IsAllowedUrl(url, allowLoopback)) throw new FormatException("The update URL is not secure.");
        var hash = root.GetProperty("sha256").GetString() ?? "";
        // 64 hex digits in either case, the length of a hex SHA-256 digest.
        if (hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new FormatException("The update checksum is invalid.");
        var notes = root.GetProperty("notes").GetString() ?? "";
        if (notes.Length > 16384) throw new FormatException("The update notes are too long.");
        var signature = root.GetProperty("setupSignature").GetString();
        // Only the signature's form, 64 bytes of base64url, is checked here; it is stored trimmed.
        if (!UpdateFeedSignature.TryDecode(signature, out _)) throw new FormatException("The update signature is invalid.");
        return new UpdateManifest(version, url, hash, minimumOs, notes, signature!.Trim(), build);
    }

    /// <summary>Only HTTPS, and loopback HTTP for a test feed.</summary>
    public static bool IsAllowedUrl(Uri url, bool allowLoopback = false)
    {
        // User info, a query or a fragment rejects even an HTTPS address.
        return url.IsAbsoluteUri
            && url.UserInfo.Length == 0
            && url.Fragment.Length == 0
            && url.Query.Length == 0
            && (url.Scheme == Uri.UriSchemeHttps || (allowLoopback && url.Scheme == Uri.UriSchemeHttp && url.IsLoopback));
    }

    /// <summary>Three or four components; a missing fourth reads as zero.</summary>
    private static Version ReadMinimumOs(string? value)
    {
        if (!Version.TryParse(value, out var version) || version.Build < 0) throw new FormatException("The minimum Windows version must have three or four numeric components.");
        // A three-part value such as 10.0.19041 has Revision -1 and becomes 10.0.19041.0.
        return new Version(version.Major, version.Minor, version.Build, Math.Max(0, version.Revision));
    }

    private static Version ReadVersion(string? value)
    {
        if (!Version.TryParse(value, out var version) || version.Build < 0 || version.Revision >= 0)
            throw new FormatException("The update version must have three numeric components.");
        return new Version(version.Major, version.Minor, version.Build);
    }
}
