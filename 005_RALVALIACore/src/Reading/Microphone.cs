namespace RALVALIA.Core.Reading;

/// <summary>A capture device as the consent message names it (REQ-ASR-002). <paramref name="Id"/> is the
/// adapter's pin hint (REQ-ASR-014a).</summary>
public sealed record Microphone(string Id, string Name)
{
    /// <summary>
    /// The display name is what appears when a microphone is formatted, so the device ID stays out
    /// of user text.
    /// </summary>
    public override string ToString() => Name;
}
