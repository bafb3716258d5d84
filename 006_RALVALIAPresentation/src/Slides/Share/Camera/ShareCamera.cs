/*
 * Contracts for the RALVALIA camera: a feed switched between live and standby, a system that
 * reports support and adds or removes the camera, and its states.
 */
namespace RALVALIA.Presentation.Slides.Share.Camera;

public interface IRalvaliaCameraFeed
{
    void GoLive();
    void GoStandby();
}

/// <summary>
/// Adds or removes the RALVALIA camera; each call returns whether it worked.
/// </summary>
public interface IRalvaliaCameraSystem
{
    RalvaliaCameraSupport Support { get; }
    Task<bool> AddAsync(CancellationToken cancellationToken = default);
    Task<bool> RemoveAsync(CancellationToken cancellationToken = default);
}

public enum RalvaliaCameraState
{
    Off,
    Adding,
    Ready,
    Rehearsing,
    Live,
    Failed,
    Unsupported,
    NotIncluded,
    /// <summary>
    /// Unavailable equals NotIncluded and UnsupportedWindows equals Unsupported, so each pair is
    /// one value.
    /// </summary>
    Unavailable = NotIncluded,
    UnsupportedWindows = Unsupported,
}

public enum RalvaliaCameraSupport
{
    Supported,
    NeedsWindows11,
    NotIncluded,
}
