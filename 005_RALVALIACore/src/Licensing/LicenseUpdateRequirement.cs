/*
 * Holds the minimum version string as a single immutable value.
 */
namespace RALVALIA.Core.Licensing;

public sealed record LicenseUpdateRequirement(string MinimumVersion);
