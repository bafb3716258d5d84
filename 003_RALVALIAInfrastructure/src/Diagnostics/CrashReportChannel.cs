using System.Reflection;
using RALVALIA.Core.Diagnostics;

namespace RALVALIA.Infrastructure.Diagnostics;

/// <summary>
/// Where the crash reports the user opted into are sent: the slot URL, upload host and app token a
/// build writes into this assembly's metadata from its RalvaliaCrashReportSlotUrl,
/// RalvaliaCrashReportUploadHost and RalvaliaCrashReportAppToken properties, as the update feed is.
/// </summary>
public static class CrashReportChannel
{
    /// <summary>Null when the build set none of them or CrashReportEndpoint refuses them; then nothing is sent.</summary>
    public static CrashReportEndpoint? Endpoint => CrashReportEndpoint.Create(
        Metadata("RalvaliaCrashReportSlotUrl"),
        Metadata("RalvaliaCrashReportUploadHost"),
        Metadata("RalvaliaCrashReportAppToken"));

    /// <summary>
    /// Reads an assembly-level metadata value. Returns null when the key is absent; the first match
    /// wins if duplicated.
    /// </summary>
    private static string? Metadata(string key) =>
        typeof(CrashReportChannel).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == key)?.Value;
}
