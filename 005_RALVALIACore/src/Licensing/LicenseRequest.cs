namespace RALVALIA.Core.Licensing;

/// <summary>
/// One contact with the license server. The core owns the request so every caller builds
/// the identical request. Nothing in here knows who is asking.
/// </summary>
public sealed record LicenseRequest(
    Guid Operation, LicenseEndpoint Endpoint, string LicenseKey, string DeviceId, string DeviceName)
{
    /// <summary>Echoed back inside the signed answer; refuses a captured reply replayed later.</summary>
    public string Nonce => Operation.ToString("D").ToUpperInvariant();

    /// <summary>
    /// Any endpoint other than Activate or Validate maps to "deactivate". VerifiesDecision compares
    /// this path with the endpoint named in the signed decision.
    /// </summary>
    public string Path => Endpoint switch
    {
        LicenseEndpoint.Activate => "activate",
        LicenseEndpoint.Validate => "validate",
        _ => "deactivate",
    };
}
