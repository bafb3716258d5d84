namespace RALVALIA.Core.Reading;

/// <summary>
/// Access states; the zero default is Allowed, not Unknown.
/// </summary>
public enum MicrophoneAccess
{
    Allowed,
    Denied,
    Restricted,
    Unknown,
}
