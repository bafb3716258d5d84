using System.Reflection;
using RALVALIA.Core.Diagnostics;
using RALVALIA.Infrastructure.Updates;

namespace RALVALIA.Infrastructure.Diagnostics;

/// <summary>
/// Where the crash reports the user opted into are sent: the slot URL, upload host and app token a
/// build writes into this assembly's metadata from its RalvaliaCrashReportSlotUrl,
/// RalvaliaCrashReportUploadHost and RalvaliaCrashReportAppToken properties, as the update feed is.
/// </summary>
public static class CrashReportChannel
{
    /// <summary>Null when the build set none of them or CrashReportEndpoint refuses them; then nothing is sent.</summary>
    public static CrashReportEndpoint? Endpoint => EndpointOf(typeof(CrashReportChannel).Assembly);

    /// <summary>The endpoint the given assembly's metadata names, by the rules of <see cref="Endpoint"/>.</summary>
    internal static CrashReportEndpoint? EndpointOf(Assembly assembly) => CrashReportEndpoint.Create(
        UpdateChannel.Metadata("RalvaliaCrashReportSlotUrl", assembly),
        UpdateChannel.Metadata("RalvaliaCrashReportUploadHost", assembly),
        UpdateChannel.Metadata("RalvaliaCrashReportAppToken", assembly));
}
