namespace RALVALIA.Core.Voice;

/// <summary>
/// One word's relation to playback time. Any bound may be absent.
/// </summary>
public sealed record GuidedWordLight(int Index, double LitAt,
                                     double? SpokenEnd = null, double? SpokenStart = null);
