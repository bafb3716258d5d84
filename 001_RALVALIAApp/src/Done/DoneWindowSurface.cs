using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using RALVALIA.Core.Done;
using RALVALIA.Core.Library;
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Pace;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Engine;
using RALVALIA.Presentation;
using Windows.Graphics;

namespace RALVALIA.App.Done;

/// <summary>The main window as the review's home: presence from its activation state, placement from its frame.</summary>
public sealed class WindowHomeAnchor : IHomeAnchor
{
    /// <summary>
    /// Read through a delegate so the home window can be absent or replaced; every use asks it
    /// afresh and treats null as no home.
    /// </summary>
    private readonly Func<Window?> _home;
    private Window? _hooked;
    private Action? _returned;

    public WindowHomeAnchor(Window home) : this(() => home) { }
    public WindowHomeAnchor(Func<Window?> home) => _home = home;

    public event Action? Returned
    {
        // Hooking before adding means the first subscriber also attaches the window events;
        // removal never unhooks them.
        add { Hook(); _returned += value; }
        remove => _returned -= value;
    }

    public RectInt32? Frame
    {
        get
        {
            // Null means no placement: the home is absent, hidden or minimized, and callers then
            // place the review without a frame.
            if (_home() is not { } window) return null;
            var app = window.AppWindow;
            if (!app.IsVisible || app.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized }) return null;
            // Position and size are taken as they stand, so a maximized home yields its maximized
            // frame.
            return new RectInt32(app.Position.X, app.Position.Y, app.Size.Width, app.Size.Height);
        }
    }

    /// <remarks>
    /// Any activation of the home window, and any change of its presenter or visibility, counts as a return.
    /// The events are hooked once, on the first subscriber.
    /// </remarks>
    private void Hook()
    {
        // Hooks at most once per anchor; if the home is absent at the first subscription, a later
        // subscription tries again.
        if (_hooked is not null || _home() is not { } window) return;
        _hooked = window;
        window.Activated += (_, e) =>
        {
            // Only activation counts as a return, so deactivation alone never moves the review.
            if (e.WindowActivationState != WindowActivationState.Deactivated) _returned?.Invoke();
        };
        window.AppWindow.Changed += (_, e) =>
        {
            // A presenter change, such as a restore from minimized, counts as a return even
            // without activation.
            if (e.DidPresenterChange || e.DidVisibilityChange) _returned?.Invoke();
        };
    }
}

/// <summary>The review window's lifetime and its return to the place it stood.</summary>
public sealed class DoneWindowSurface : IDoneWindowSurface
{
    private readonly SettingsStore _settings;
    private readonly IHomeAnchor _home;
    private readonly Action _openSetupCheck;
    private DoneWindow? _window;
    private Action? _homeReturn;

    public DoneWindowSurface(SettingsStore settings, IHomeAnchor home, Action openSetupCheck)
    {
        _settings = settings;
        _home = home;
        _openSetupCheck = openSetupCheck;
    }

    /// <summary>What the review itself ended by.</summary>
    public event Action<DoneCloseReason>? LeaveRequested;

    /// <summary>The shown review window; null while none stands.</summary>
    public DoneWindow? Current => _window;

    /// <summary>The home window stands where the review can return to it.</summary>
    public bool HomeVisible => _home.Frame is not null;

    /// <remarks>
    /// A shown window is closed before the new one stands; the home window's frame places the new one.
    /// </remarks>
    public void Show(DonePageModel page)
    {
        // The previous review is closed through the host path; its own handler does not clear
        // _window, which is reassigned just below.
        _window?.CloseForHost();
        var window = new DoneWindow(_settings);
        window.LeaveRequested += reason =>
        {
            // Only a Returning leave forgets the window here and drops the armed return; other
            // reasons keep the window current until Close.
            if (reason == DoneCloseReason.Returning)
            {
                _window = null;
                DropHomeReturn();
            }
            // The reason is passed on for every leave, after the state is cleared for Returning.
            LeaveRequested?.Invoke(reason);
        };
        window.SetupCheckRequested += _openSetupCheck;
        _window = window;
        window.Present(page, _home.Frame);
    }

    public void Update(DonePageModel page) => _window?.Update(page);

    public void Close()
    {
        // The field is cleared before closing so that anything the close raises sees no current
        // window.
        var window = _window;
        _window = null;
        DropHomeReturn();
        window?.CloseForHost();
    }

    /// <summary>
    /// The next return to the home window, while it has a frame, moves this review to that frame.
    /// </summary>
    /// <remarks>Armed once at a time and dropped when the review closes.</remarks>
    public void ArmHomeReturn()
    {
        void Handler()
        {
            // A return while the home has no frame leaves the handler armed for the next return.
            if (_home.Frame is not { } frame) return;
            // Dropped before moving, so each arming moves the review at most once.
            DropHomeReturn();
            _window?.Replace(frame);
        }
        // Re-arming replaces the earlier handler, so two handlers never stand at once.
        DropHomeReturn();
        _homeReturn = Handler;
        _home.Returned += Handler;
    }

    private void DropHomeReturn()
    {
        // Unsubscribes only the handler this surface added; other subscribers to Returned are
        // untouched.
        if (_homeReturn is { } handler) _home.Returned -= handler;
        _homeReturn = null;
    }
}
