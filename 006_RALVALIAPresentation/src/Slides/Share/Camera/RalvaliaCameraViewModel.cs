using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Settings;

namespace RALVALIA.Presentation.Slides.Share.Camera;

/// <summary>
/// The camera character shown above the deck while presenting. Her state is
/// derived from support, the user's saved choice, the native add/remove
/// progress and the presenter's state; she feeds only while live.
/// </summary>
public sealed class RalvaliaCameraViewModel : ObservableObject, IDisposable
{
    private readonly IRalvaliaCameraSystem _system;
    private readonly SettingsStore _settings;
    private readonly Action<Action> _post;
    private IPresenter? _presenter;
    private IRalvaliaCameraFeed? _feed;
    private PresentState? _presentState;
    /// <summary>
    /// The flags are only changed on the posted thread, so State reads one consistent set.
    /// </summary>
    private bool _adding;     // awaiting the native add to settle
    private bool _added;      // native add succeeded
    private bool _failed;     // add failed: quiet status, feeding stays off
    private bool _removing;   // camera goodbye in flight; never feeds
    private bool _feeding;    // behavior currently on
    private bool _disposed;
    /// <summary>
    /// An add or remove settles only when its epoch still matches; a later toggle or Dispose makes
    /// the earlier result stale.
    /// </summary>
    private int _epoch;       // bumps when the user's intent changes

    public RalvaliaCameraViewModel(
        IRalvaliaCameraSystem system,
        SettingsStore settings,
        Action<Action>? post = null)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(settings);
        _system = system;
        _settings = settings;
        // Without an injected post, settling runs inline.
        _post = post ?? (action => action());
        // Support is read once; it never changes for the life of this object.
        Support = system.Support;
        // A saved choice to show her is honoured as soon as support is real.
        if (IsSupported && _settings.Current.RalvaliaCameraEnabled)
            _ = AddAsync();
    }

    public RalvaliaCameraSupport Support { get; }
    public bool IsSupported => Support == RalvaliaCameraSupport.Supported;
    /// <summary>Camera shown: the consent bit on, or an add in flight.</summary>
    public bool IsOn => IsSupported && (_settings.Current.RalvaliaCameraEnabled || _adding);
    public bool CanToggle => IsSupported && !_disposed && !_adding && !_removing;
    /// <summary>Removal does not depend on the consent bit; it stays possible
    /// after the bit already reads off.</summary>
    public bool CanRemove => IsSupported && !_disposed && !_adding && !_removing;
    /// <summary>
    /// Adding wins over Failed, which wins over Off, so a retry shows Adding rather than the last
    /// failure.
    /// </summary>
    public RalvaliaCameraState State => Support switch
    {
        RalvaliaCameraSupport.NeedsWindows11 => RalvaliaCameraState.Unsupported,
        RalvaliaCameraSupport.NotIncluded => RalvaliaCameraState.NotIncluded,
        _ => _adding ? RalvaliaCameraState.Adding
            : _failed ? RalvaliaCameraState.Failed
            : !_settings.Current.RalvaliaCameraEnabled || !_added
                ? RalvaliaCameraState.Off
                : _presentState is { IsRehearsing: true }
                    ? RalvaliaCameraState.Rehearsing
                    : _presentState is { IsPresenting: true }
                        ? RalvaliaCameraState.Live
                        : RalvaliaCameraState.Ready,
    };
    public string Status => RalvaliaCameraCopy.Status(State);
    public bool IsFeeding => _feeding;

    /// <summary>Bind the presenter the camera feeds from. Safe to call again
    /// after <see cref="Detach"/>.</summary>
    public void Attach(IPresenter presenter, IRalvaliaCameraFeed feed)
    {
        ArgumentNullException.ThrowIfNull(presenter);
        ArgumentNullException.ThrowIfNull(feed);
        if (_disposed) return;
        Detach();
        _presenter = presenter;
        _feed = feed;
        // Take the current state first so Apply can go live at once if a presentation is already
        // running.
        _presentState = presenter.State;
        presenter.StateChanged += OnPresentationChanged;
        // Apply also runs if the presenter is already in a non-live state, so the feed always
        // starts in standby.
        Apply();
    }

    /// <summary>End the behavior and let go of the presenter/feed; she stays
    /// added. Only <see cref="RemoveAsync"/> removes her.</summary>
    public void Detach()
    {
        if (_presenter is not null)
            _presenter.StateChanged -= OnPresentationChanged;
        StopFeeding();
        _presenter = null;
        _feed = null;
        _presentState = null;
    }

    /// <summary>User control: turning off persists the bit and stops feeding
    /// (without removing her); turning on adds her, and the outcome of the add
    /// is saved as the bit.</summary>
    public async Task SetEnabledAsync(bool on)
    {
        if (!CanToggle) return;
        if (!on)
        {
            // Bumping the epoch makes an add still in flight settle as a no-op instead of
            // re-saving the bit as on.
            _epoch++;
            _failed = false;
            StopFeeding();
            _settings.Update(v => v with { RalvaliaCameraEnabled = false });
            Apply();
            return;
        }
        await AddAsync().ConfigureAwait(true);
    }

    /// <summary>Teardown: the only place she is removed. Runs even after the
    /// consent bit already reads off.</summary>
    public async Task RemoveAsync()
    {
        if (!CanRemove) return;
        // The removal keeps its own epoch, so an add started meanwhile keeps _added.
        var epoch = ++_epoch;
        _removing = true;
        _failed = false;
        StopFeeding();
        _settings.Update(v => v with { RalvaliaCameraEnabled = false });
        Apply();
        try
        {
            // ConfigureAwait(false) may resume off the UI thread, so the settling goes through
            // _post.
            await _system.RemoveAsync().ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            // Nothing to surface at teardown.
        }
        _post(() =>
        {
            if (_disposed) return;
            _removing = false;
            // _removing always clears, but _added only clears when no newer intent has superseded
            // this removal.
            if (epoch == _epoch) _added = false;
            Apply();
        });
    }

    private async Task AddAsync()
    {
        var epoch = ++_epoch;
        _adding = true;
        _failed = false;
        Apply();
        bool added;
        try
        {
            // After this await the method may be off the UI thread; state is touched only inside
            // the post.
            added = await _system.AddAsync().ConfigureAwait(false);
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            added = false;
        }
        // Settle through the post, and finish only once it has run.
        var settled = new TaskCompletionSource();
        _post(() =>
        {
            try
            {
                if (_disposed || epoch != _epoch) return;
                _adding = false;
                _added = added;
                _failed = !added;
                // The outcome becomes the saved bit: a failed add writes false, so the next launch
                // does not retry.
                _settings.Update(v => v with { RalvaliaCameraEnabled = added });
                Apply();
            }
            finally
            {
                settled.TrySetResult();
            }
        });
        await settled.Task.ConfigureAwait(true);
    }

    private void OnPresentationChanged(PresentState state)
    {
        if (_disposed) return;
        _presentState = state;
        Apply();
    }

    private void Apply()
    {
        // Only Live starts the feed; Rehearsing, Ready and every other state fall through to
        // standby.
        if (State == RalvaliaCameraState.Live && _feed is { } feed)
        {
            // GoLive fires only on the off-to-on edge, so repeated Apply calls do not restart the
            // feed.
            if (!_feeding)
            {
                _feeding = true;
                feed.GoLive();
            }
        }
        else
        {
            StopFeeding();
        }
        // An empty name raises change for every property, since most are derived from the same
        // flags.
        OnPropertyChanged(string.Empty);
    }

    private void StopFeeding()
    {
        if (!_feeding) return;
        _feeding = false;
        _feed?.GoStandby();
    }

    public void Dispose()
    {
        if (_disposed) return;
        Detach();
        // The flag is set after Detach so its StopFeeding still reaches the feed; the epoch bump
        // makes any pending settle a no-op.
        _disposed = true;
        _epoch++;
    }
}
