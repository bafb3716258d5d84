/*
 * Exposes fixed update-channel settings together with two derived values: whether the running
 * executable carries a certificate table, and the update feed URL read from assembly metadata.
 */
using System.Reflection;
using System.Security.Cryptography;
using RALVALIA.Core.Updates;

namespace RALVALIA.Infrastructure.Updates;

public static class UpdateChannel
{
    /// <summary>
    /// Computed once per process; when the check cannot tell (null), the app is treated as signed.
    /// </summary>
    private static readonly Lazy<bool> RunningSigned = new(() =>
        PeSignature.CertificateTablePresent(Environment.ProcessPath) ?? true);

    public static bool AllowUnsigned => false;

    public static bool AllowLoopback => false;

    public static string? InternalDataFolder => null;

    private static string? Metadata(string key) =>
        typeof(UpdateChannel).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value;

    public static bool RunningAppSigned => RunningSigned.Value;

    public static IReadOnlyList<byte[]> InternalUpdateKeys => Array.Empty<byte[]>();
    /// <summary>
    /// Null when the metadata key is missing, the value is not an absolute URI, or IsAllowedUrl
    /// rejects it with loopback disallowed.
    /// </summary>
    public static Uri? Feed =>
        Uri.TryCreate(Metadata("RalvaliaUpdateFeedUrl"), UriKind.Absolute, out var uri)
        && UpdateManifest.IsAllowedUrl(uri, AllowLoopback)
            ? uri
            : null;
}
