/*
 * Three license calls: activate, validate and deactivate.
 */
namespace RALVALIA.Core.Licensing;

public enum LicenseEndpoint
{
    Activate,
    Validate,
    Deactivate,
}
