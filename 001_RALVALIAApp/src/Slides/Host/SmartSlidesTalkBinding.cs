using System.ComponentModel;
using RALVALIA.Core.Slides.Smart;
using RALVALIA.Core.Voice;
using RALVALIA.Presentation;

namespace RALVALIA.App.Slides.Host;

/// <summary>
/// Any TALK thread or speaking reading, wherever it was begun, makes the
/// Smart Slides panel read-only until it settles.
/// </summary>
internal sealed class SmartSlidesTalkBinding : IDisposable
{
    private readonly MainViewModel _main;
    private readonly GuidedReadingFeed _guided;
    private readonly SmartSlidesAccessPolicy _policy;
    private bool _presenting;

    public SmartSlidesTalkBinding(
        MainViewModel main,
        GuidedReadingFeed guided,
        SmartSlidesAccessPolicy policy)
    {
        _main = main;
        _guided = guided;
        _policy = policy;
        // Subscriptions are paired with Dispose, so the binding must be disposed to stop updating
        // the policy.
        _main.PropertyChanged += OnMainChanged;
        _guided.ActiveChanged += Refresh;
        // Refresh at once so the policy reflects a TALK or reading already running before any
        // event fires.
        Refresh();
    }

    /// <summary>Full-screen presentation also counts as running.</summary>
    public void SetPresenting(bool presenting)
    {
        _presenting = presenting;
        Refresh();
    }

    private void OnMainChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Other MainViewModel changes are ignored; only TalkOpen affects the lock.
        if (args.PropertyName == nameof(MainViewModel.TalkOpen)) Refresh();
    }

    private void Refresh()
    {
        // Any one of the three sources keeps the panel read-only; it unlocks only when all are
        // false.
        _policy.SetTalkRunning(_main.TalkOpen || _guided.IsActive || _presenting);
    }

    public void Dispose()
    {
        _main.PropertyChanged -= OnMainChanged;
        _guided.ActiveChanged -= Refresh;
    }
}
