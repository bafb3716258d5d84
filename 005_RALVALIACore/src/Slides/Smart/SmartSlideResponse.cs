using System.Collections.Generic;

namespace RALVALIA.Core.Slides.Smart;

/// <summary>
/// One generated slide. Its text form names only the type, so the prompt
/// and the content stay out of logs.
/// </summary>
public sealed record SmartSlideResponse(
    int Version,
    string Title,
    IReadOnlyList<string> Bullets,
    string Layout,
    string Icon,
    string Model,
    string Prompt,
    string RequestId)
{
    /// <summary>
    /// Records otherwise print every member, and that would put Prompt and Title into logs.
    /// </summary>
    public override string ToString() => "SmartSlideResponse";
}
