/*
 * A content control that resizes a neighboring pane through three delegates passed to Attach: a
 * getter for the current width, a setter for a new width, and a commit run when an interaction
 * ends. A pointer press captures the pointer and records the start position and width; each move
 * sets start width plus horizontal offset, and release ends the drag and commits. Left and Right
 * arrow keys change the width by a fixed step and commit at once. Before Attach, presses and keys
 * are ignored, and no bounds are applied here: the setter receives the raw value.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.System;

namespace RALVALIA.App.Shell;

/// <summary>
/// A narrow interaction strip between two panes: drag or arrow-key it to resize.
/// It carries no visual of its own; the surrounding panes' backgrounds show through.
/// </summary>
public sealed class SidebarSplitter : ContentControl
{
    /// <summary>
    /// Width change for one arrow-key press, in the same units as pointer positions.
    /// </summary>
    const double KeyStep = 8;
    Func<double> _get;
    Action<double> _set;
    Action _commit;
    double _startX;
    double _startWidth;
    bool _dragging;

    public SidebarSplitter()
    {
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        // Losing capture stops the drag but skips commit, unlike a normal release.
        PointerCaptureLost += (_, _) => _dragging = false;
        KeyDown += OnKeyDown;
    }

    /// <summary>Wires the resize callback and its end-of-interaction commit.</summary>
    public void Attach(Func<double> get, Action<double> set, Action commit)
    {
        _get = get;
        _set = set;
        _commit = commit;
    }

    void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_get is null)
        {
            return;
        }

        // If capture fails, _dragging stays false and moves are ignored. Positions are taken
        // relative to the window root so the offset is not affected by the splitter itself moving
        // as the pane resizes.
        _dragging = CapturePointer(e.Pointer);
        _startX = e.GetCurrentPoint(null).Position.X;
        _startWidth = _get();
        e.Handled = true;
    }

    void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging || _set is null)
        {
            return;
        }

        // Example: pressed at X=300 with width 240, a move to X=320 sets 260.
        _set(_startWidth + (e.GetCurrentPoint(null).Position.X - _startX));
        e.Handled = true;
    }

    void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        ReleasePointerCapture(e.Pointer);
        _commit?.Invoke();
        e.Handled = true;
    }

    void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (_get is null || _set is null)
        {
            return;
        }

        // Any other key gives zero and returns unhandled, so it keeps routing.
        var delta = e.Key == VirtualKey.Left ? -KeyStep
            : e.Key == VirtualKey.Right ? KeyStep
            : 0;
        if (delta == 0)
        {
            return;
        }

        _set(_get() + delta);
        _commit?.Invoke();
        e.Handled = true;
    }
}
