/*
 * The two outcomes of a crash report: kept or refused.
 */
namespace RALVALIA.Core.Diagnostics;

public enum CrashReportOutcome
{
    Kept,
    Refused,
}
