namespace RALVALIA.Core.Reading;

/// <summary>REQ-NAV-016: the registry values the consent wording reads. Each is "set to Allow", "set to Deny",
/// or a sentence naming what is there instead.
/// <paramref name="PolicyLetAppsAccess"/> is the machine policy's <c>LetAppsAccessMicrophone</c>
/// dword, null while the key is absent.</summary>
public sealed record ConsentFacts(string MachineValue, string UserValue, string DesktopAppsValue, string AppValue,
    int? PolicyLetAppsAccess);
