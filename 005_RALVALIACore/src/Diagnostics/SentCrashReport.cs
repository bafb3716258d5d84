namespace RALVALIA.Core.Diagnostics;

/// <summary>A crash report that was sent, with its reference code and send time.</summary>
public sealed record SentCrashReport(
    string Id,
    string Reference,
    DateTimeOffset SentAt
);
