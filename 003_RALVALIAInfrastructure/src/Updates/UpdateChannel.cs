using System.Reflection;
using System.Security.Cryptography;
using RALVALIA.Core.Updates;

namespace RALVALIA.Infrastructure.Updates;

public static class UpdateChannel
{
    /// <summary>
    /// An unknown result (null) counts as signed. The check runs once per process.
    /// </summary>
    private static readonly Lazy<bool> RunningSigned = new(() =>
        PeSignature.CertificateTablePresent(Environment.ProcessPath) ?? true);

    public static bool AllowUnsigned => false;

    public static bool AllowLoopback => false;

    public static string? InternalDataFolder => null;

    /// <summary>
    /// Reads an assembly-level metadata value, of this assembly unless another is named. Returns
    /// null when the key is absent; the first match wins if duplicated.
    /// </summary>
    internal static string? Metadata(string key, Assembly? assembly = null) =>
        (assembly ?? typeof(UpdateChannel).Assembly)
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value;

    public static bool RunningAppSigned => RunningSigned.Value;

    public static IReadOnlyList<byte[]> InternalUpdateKeys => Array.Empty<byte[]>();
    /// <summary>
    /// Null unless the metadata holds an absolute URL that UpdateManifest accepts. Loopback URLs
    /// are never allowed here, because AllowLoopback is false. A build sets the metadata from its
    /// RalvaliaUpdateFeedUrl property.
    /// </summary>
    public static Uri? Feed => FeedOf(typeof(UpdateChannel).Assembly);

    /// <summary>The feed the given assembly's metadata names, by the rules of <see cref="Feed"/>.</summary>
    internal static Uri? FeedOf(Assembly assembly) =>
        Uri.TryCreate(Metadata("RalvaliaUpdateFeedUrl", assembly), UriKind.Absolute, out var uri)
        && UpdateManifest.IsAllowedUrl(uri, AllowLoopback)
            ? uri
            : null;
}
