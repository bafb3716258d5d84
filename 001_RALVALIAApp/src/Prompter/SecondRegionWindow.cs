using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;
using Windows.Graphics;

using RALVALIA.App.Platform;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;

namespace RALVALIA.App.Prompter;

/// <summary>
/// The second region window: a separate, always-on-top, non-activating window that opens
/// below the prompter window, indented by the wing on each side. It can be mirrored and
/// hidden from screen capture. It only accompanies the reading: any failure closes it and
/// the reading goes on uninterrupted.
/// </summary>
internal sealed class SecondRegionWindow : Window
{
    private readonly SecondRegionView _view = new();
    private readonly FarDisplay _far;
    private readonly PrompterView _main;
    private readonly AppWindow _anchor;
    private readonly DisplayArea _display;
    private readonly Action _returnFocus;
    private RectInt32 _placed;
    private double _wingDips;
    private bool _shown, _busy, _closed, _enabled = true;

    // Well clear of any desktop, so the standby window is never on a visible screen.
    private static readonly RectInt32 OutOfSight = new(-30000, -30000, 1, 1);

    internal SecondRegionWindow(ReadingSession session, FarDisplay far, PrompterView main, AppWindow anchor,
        DisplayArea display, Action returnFocus)
    {
        // Not even the first painted frame may land on a screen: the window is parked
        // off-screen first and given the night backdrop as its ground before it is shown.
        MoveOutOfSight();
        // The ground colour is set while the window is still parked, so its first paint uses the
        // night backdrop rather than a default fill.
        WindowReveal.SetGround(NativeWindow.Handle(this), StagePalette.ToRgb(StagePalette.Night.Backdrop));
        _far = far;
        _main = main;
        _anchor = anchor;
        _display = display;
        _returnFocus = returnFocus;
        Title = "RALVALIA — Where RALVALIA hears you";
        Content = _view;
        _view.Attach(session, far, main);

        var presenter = OverlappedPresenter.Create();
        AppWindow.SetPresenter(presenter);
        presenter.IsAlwaysOnTop = true;
        presenter.IsResizable = false;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        presenter.SetBorderAndTitleBar(false, false);
        AppWindow.IsShownInSwitchers = false;
        SecondRegionNative.MakeNonActivating(this);
        // Changing the presenter can move the window, so it is parked off-screen again before
        // anything can show it.
        MoveOutOfSight(); // re-apply after the presenter change
        far.Changed += Refresh;
        main.LayoutChanged += Refresh;
        anchor.Changed += OnAnchorChanged;
        Activated += OnActivated;
        // Unsubscribing here stops the prompter, far display and anchor from keeping a closed
        // window alive or refreshing it.
        Closed += (_, _) =>
        {
            _closed = true;
            far.Changed -= Refresh;
            main.LayoutChanged -= Refresh;
            anchor.Changed -= OnAnchorChanged;
        };
    }

    /// <summary>The wing indent on each side, in DIPs.</summary>
    internal double WingDips
    {
        // Setting the same value again does nothing, so repeated assignments cause no refit.
        set { if (_wingDips == value) { return; } _wingDips = value; Refresh(); }
    }

    internal bool Enabled
    {
        set { if (_enabled == value) { return; } _enabled = value; Refresh(); }
    }

    internal void ApplyAppearance(StagePalette palette, bool mirrored, bool hiddenFromCapture)
    {
        _view.Palette = palette;
        _view.Mirrored = mirrored;
        NativeWindow.SetHiddenFromCapture(this, hiddenFromCapture);
    }

    private void OnActivated(object sender, WindowActivatedEventArgs args)
    {
        // This window never keeps the focus: hand it back to the main window.
        if (!_closed && args.WindowActivationState != WindowActivationState.Deactivated) { _returnFocus(); }
    }

    private void OnAnchorChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (args.DidPositionChange || args.DidSizeChange) { Refresh(); }
    }

    internal void Refresh()
    {
        // The busy flag stops re-entry when moving or resizing raises layout or anchor events
        // during a refresh.
        if (_busy || _closed) { return; }
        _busy = true;
        try { RefreshCore(); }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException or UnauthorizedAccessException)
        {
            // Only these platform failures are caught; they close the region for good, because
            // every later refresh returns early once closed is set.
            Failure = ex.Message;
            _closed = true;
        }
        finally { _busy = false; }
    }

    internal string? Failure { get; private set; }

    private void RefreshCore()
    {
        if (_enabled && _far.RegionVisible && TryFit(out var rect, out var scale, out var strip))
        {
            // Heights reach the presentation in DIPs: with scale 1.5, a 300 px region reserves
            // 200.
            _far.Presentation.SetRegionHeight(rect.Height / scale, strip / scale);
            MoveTo(rect);
            _view.Sync(true);
            if (!_shown)
            {
                _shown = true;
                // The window is shown only after it has been placed, so it never appears at the
                // parked spot.
                AppWindow.Show(false);
            }
            return;
        }
        // No region: the prompter's own reserve is released.
        if (_enabled) { _far.Presentation.SetRegionHeight(0, 0); }
        _view.Sync(false);
        if (_shown)
        {
            _shown = false;
            AppWindow.Hide();
            // Parking again also clears the last placement, so the next show always moves the
            // window.
            MoveOutOfSight();
        }
    }

    private void MoveOutOfSight()
    {
        _placed = default;
        AppWindow.MoveAndResize(OutOfSight);
    }

    /// <summary>
    /// Physical size from the current wing and rows, bottom clamped to the screen's
    /// working area.
    /// </summary>
    private bool TryFit(out RectInt32 rect, out double scale, out double strip)
    {
        rect = default;
        scale = SecondRegionNative.Scale(_anchor);
        strip = _anchor.Size.Height;
        var main = _main.Lines;
        // With no rows or an empty anchor there is nothing to fit below, so the region stays
        // hidden.
        if (main <= 0 || strip <= 0 || _anchor.Size.Width <= 0) { return false; }
        var gap = 10d * scale;
        // The reserve is whatever the anchor holds beyond its text rows: a 600 px anchor with 10
        // rows of 40 DIPs at scale 1.25 leaves 100 px.
        var reserve = strip - main * _main.Pitch * scale;
        var height = FarGeometry.RegionHeight(strip, reserve, main, _main.ReadingSlot + 1,
            _anchor.Position.Y, _display.WorkArea.Y + _display.WorkArea.Height, gap);
        if (height <= 0) { return false; }

        var wing = _wingDips * scale;
        rect = new RectInt32(
            (int)Math.Round(_anchor.Position.X + wing),
            (int)Math.Ceiling(_anchor.Position.Y + strip + gap),
            (int)Math.Round(_anchor.Size.Width - 2d * wing),
            (int)Math.Ceiling(height));
        // Wide wings on a narrow anchor can make the width zero or negative; that counts as no
        // fit.
        return rect.Width > 0 && rect.Height > 0;
    }

    private void MoveTo(RectInt32 rect)
    {
        // Only move when the placement actually changed; a hide/show cycle would flicker.
        if (_placed.X == rect.X && _placed.Y == rect.Y && _placed.Width == rect.Width && _placed.Height == rect.Height) { return; }
        _placed = rect;
        AppWindow.MoveAndResize(rect);
        // Re-apply the frameless panel frame after each move.
        NativeWindow.UsePanelFrame(this);
    }
}
