/*
 * Carries the LicenseKey, Operation and Since strings as one immutable record visible only inside
 * this assembly.
 */
namespace RALVALIA.Core.Licensing;

internal sealed record ReleaseFile(string LicenseKey, string Operation, string Since);
