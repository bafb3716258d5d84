using System.Globalization;
using System.Text.Json;

namespace RALVALIA.Core.Diagnostics;

/// <summary>
/// The report wire shape. A crash report carries no transcript, script
/// text or key material — only the coarse facts needed to reconstruct
/// the crash:
/// <list type="bullet">
/// <item><description>the app version and build it ran</description></item>
/// <item><description>the UTC minute enclosing the moment</description></item>
/// <item><description>the OS version</description></item>
/// <item><description>whether a talk was being performed</description></item>
/// <item><description>the exception message and type</description></item>
/// </list>
/// </summary>
internal static class CrashReportPayload
{
    public const string Schema = "ralvalia-problem-report-v1";
    public const string Platform = "windows";

    /// <summary>UTF-8 JSON in the endpoint report shape.</summary>
    public static byte[] Build(
        string reportId,
        string message,
        string exception,
        bool talkRunning,
        DateTimeOffset at,
        string appVersion,
        string appBuild)
    {
        // Seconds and sub-seconds are dropped so the report carries only the enclosing UTC minute,
        // for example 14:07:59.8 becomes 14:07:00Z.
        var minute = at.UtcDateTime;
        var createdAt = new DateTime(
            minute.Year, minute.Month, minute.Day, minute.Hour, minute.Minute, 0,
            DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        using var stream = new MemoryStream();
        // The writer sits in its own block so it is disposed, and its buffered output flushed,
        // before the stream is read.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("appVersion", appVersion);
            writer.WriteString("buildNumber", appBuild);
            // "capture" holds the nested "crash" object plus talkRunning; every WriteStart must
            // pair with its matching WriteEnd or the JSON is malformed.
            writer.WriteStartObject("capture");
            writer.WriteStartObject("crash");
            writer.WriteString("exception", exception);
            writer.WriteString("message", message);
            // The sources array always holds the single value "unhandled".
            writer.WriteStartArray("sources");
            writer.WriteStringValue("unhandled");
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.WriteBoolean("talkRunning", talkRunning);
            writer.WriteEndObject();
            writer.WriteString("createdAt", createdAt);
            // Logs are never included, keeping the body to the coarse facts listed above.
            writer.WriteBoolean("includeLogs", false);
            writer.WriteString("kind", "crash");
            // Only the numeric OS version is sent, not the descriptive OS string.
            writer.WriteString("osVersion", Environment.OSVersion.Version.ToString());
            writer.WriteString("platform", Platform);
            writer.WriteString("reportID", reportId);
            writer.WriteString("schema", Schema);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }
}
