namespace RALVALIA.Core.Prompter;

/// <summary>
/// The fullscreen reader's block layout: the reading layout, the block's
/// height, the far region's top and height, and whether the continuation shows.
/// </summary>
public readonly record struct FullScreenBlockLayout(
    FullScreenReadingLayout Reading,
    double BlockHeight,
    double RegionTop,
    double RegionHeight,
    bool ShowsContinuation);
