using RALVALIA.Core.Done;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Engine;
using Windows.Graphics;

namespace RALVALIA.App.Done;

/// <summary>The window the review returns to: where it stands, and when the user comes back to it.</summary>
public interface IHomeAnchor
{
    /// <summary>Raised when the user comes back to the home window.</summary>
    event Action? Returned;

    /// <summary>The home window's frame; null while it is absent, hidden or minimised.</summary>
    RectInt32? Frame { get; }
}

/// <summary>The review's parts put together: its window, its controller, and the feeds into it.</summary>
public sealed class DoneHost : IDisposable
{
    private readonly DoneWindowController _controller;
    private readonly DoneReviewRouter _router;

    public DoneHost(SettingsStore settings, IHomeAnchor home, DoneWindowContext context, Action<Action> post,
        Action openSetupCheck, TimeProvider clock, TimeSpan reviewWait)
    {
        var surface = new DoneWindowSurface(settings, home, openSetupCheck);
        _controller = new DoneWindowController(surface, context, clock, reviewWait) { Post = post };
        // The page speaks the user's own dates and numbers.
        _controller.Format(System.Globalization.CultureInfo.CurrentCulture, TimeZoneInfo.Local);
        _router = new DoneReviewRouter(_controller, post);
    }

    /// <summary>Follows one reading's phases until disposed.</summary>
    public IDisposable Watch(ReadingSession session) => new DoneSessionWatch(session, _controller);

    public void OnEngineEvent(EngineEvent engineEvent) => _router.OnEngineEvent(engineEvent);

    public void Dispose() => _controller.Dispose();
}
