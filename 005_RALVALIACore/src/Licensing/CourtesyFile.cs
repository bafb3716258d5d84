/*
 * Holds the ForExpiry and OpenedAt strings together as an immutable, assembly-internal record
 * compared by value.
 */
namespace RALVALIA.Core.Licensing;

internal sealed record CourtesyFile(string ForExpiry, string OpenedAt);
