/*
 * Shows a popup menu of buttons beside an anchor element and rebuilds the buttons from the items
 * callback each time it opens. The constructor hooks the anchor's click, key, pointer and unload
 * events. Open measures the anchor, builds the buttons, asks the placement helpers for bounds, and
 * subscribes to window, layout, root pointer and root key events that dismiss the menu. Every
 * dismissal goes through Close, and EndSession undoes Open's subscriptions in one place. A static
 * weak reference tracks the open menu, so opening one closes any other, and ContainsMenuElement
 * tests elements against it.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Platform;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using WindowActivatedEventArgs = Microsoft.UI.Xaml.WindowActivatedEventArgs;

namespace RALVALIA.App.Slides.Controls;

public sealed class SlidesToolbarMenu : IDisposable
{
    /// <summary>
    /// Attached flag set on every menu anchor; ContainsMenuElement returns true as soon as it meets
    /// an element carrying it.
    /// </summary>
    private static readonly DependencyProperty IsMenuAnchorProperty =
        DependencyProperty.RegisterAttached("IsMenuAnchor", typeof(bool), typeof(SlidesToolbarMenu), new(false));
    /// <summary>
    /// Points at the open menu without keeping it alive. EndSession clears it only while it still
    /// points at this instance.
    /// </summary>
    private static WeakReference<SlidesToolbarMenu>? _active;
    private readonly Window _owner;
    private readonly FrameworkElement _anchor;
    private readonly string _title;
    private readonly Func<IReadOnlyList<SlidesToolbarMenuItem>> _items;
    private readonly double _width;
    private readonly ButtonBase? _buttonAnchor;
    private Popup? _popup;
    private readonly PointerEventHandler _outsidePointer;
    /// <summary>
    /// Item status the anchor had before construction, put back by Dispose.
    /// </summary>
    private readonly string? _previousItemStatus;
    private readonly List<Button> _buttons = [];
    private Border? _surface;
    private SlidesMenuCaptionDismissal? _captionDismissal;
    private FrameworkElement? _root;
    private Control? _previousFocus;
    private RectValue? _anchorBounds;
    /// <summary>
    /// _keyboardOpening carries an Enter or Space press on the anchor into the Click that follows.
    /// _keyboardInvocation does the same for menu buttons. _openWithKeyboardFocus picks the focus
    /// state given to the first item.
    /// </summary>
    private bool _keyboardOpening, _openWithKeyboardFocus, _keyboardInvocation, _disposed;

    public SlidesToolbarMenu(Window owner, FrameworkElement anchor, string title,
        Func<IReadOnlyList<SlidesToolbarMenuItem>> items, double width = 210, bool attachToButton = true)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(anchor);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(items);
        // A NaN, infinite, zero or negative width throws, because it becomes the surface width and
        // the placement input.
        if (!double.IsFinite(width) || width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));

        _owner = owner;
        _anchor = anchor;
        _title = title;
        _items = items;
        _width = width;
        _outsidePointer = OnOutsidePointer;
        _previousItemStatus = AutomationProperties.GetItemStatus(anchor);
        _anchor.SetValue(IsMenuAnchorProperty, true);
        // When attachToButton is false or the anchor is not a ButtonBase, clicks do not toggle the
        // menu and the caller must call Toggle or Open. The Down key still opens it.
        _buttonAnchor = attachToButton ? anchor as ButtonBase : null;
        if (_buttonAnchor is not null)
            _buttonAnchor.Click += OnAnchorClick;
        _anchor.PreviewKeyDown += OnAnchorKeyDown;
        _anchor.PointerPressed += OnAnchorPointerPressed;
        _anchor.Unloaded += OnAnchorUnloaded;
    }

    public bool OpensUpward { get; set; }
    public bool IsOpen => _popup?.IsOpen ?? false;

    /// <summary>
    /// Walks up the visual tree from the element and reports true for any menu anchor or for the
    /// active menu's surface.
    /// </summary>
    public static bool ContainsMenuElement(DependencyObject element)
    {
        SlidesToolbarMenu? active = null;
        _active?.TryGetTarget(out active);
        for (DependencyObject? current = element; current is not null;
            current = VisualTreeHelper.GetParent(current))
        {
            if ((bool)current.GetValue(IsMenuAnchorProperty) || active?._surface == current)
                return true;
        }
        return false;
    }

    public void Toggle(bool fromKeyboard = false)
    {
        if (IsOpen)
            Close(fromKeyboard);
        else
            Open(fromKeyboard);
    }

    public void Open(bool fromKeyboard = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The menu needs a loaded anchor whose XamlRoot content is a FrameworkElement; otherwise
        // the call does nothing.
        if (IsOpen || !_anchor.IsLoaded || _anchor.XamlRoot is not { } root
            || root.Content is not FrameworkElement hostRoot) return;
        // Tears down a leftover popup that is no longer open but was never cleaned up.
        Close();
        // Only one menu may be open at a time across all instances.
        if (_active?.TryGetTarget(out SlidesToolbarMenu? previous) == true && previous != this)
            previous.Close();
        _active = new WeakReference<SlidesToolbarMenu>(this);
        _root = hostRoot;
        _openWithKeyboardFocus = fromKeyboard;
        // Only a Control is remembered for focus restore; any other focused element is not
        // restored.
        _previousFocus = FocusManager.GetFocusedElement(root) as Control;
        _anchorBounds = MeasureAnchor(hostRoot);
        _buttons.Clear();

        var content = new StackPanel { Padding = new(6) };
        // The callback runs on every open, so titles and enabled states reflect the moment of
        // opening.
        foreach (var item in _items())
        {
            var button = new Button
            {
                Content = item.Title,
                IsEnabled = item.IsEnabled && item.Execute is not null,
                MinHeight = 30,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new(8, 4, 8, 4),
            };
            AutomationProperties.SetName(button, item.Title);
            AutomationProperties.SetHelpText(button, item.Help);
            if (item.Help.Length > 0)
                ToolTipService.SetToolTip(button, item.Help);
            // The menu closes before Execute is awaited, so the action runs with the popup gone
            // and focus possibly restored.
            button.Click += async (_, _) =>
            {
                if (!button.IsEnabled || item.Execute is null) return;
                // Counts as keyboard use if Enter or Space was seen on the surface or the button
                // holds keyboard focus.
                bool fromKeyboard = _keyboardInvocation || button.FocusState == FocusState.Keyboard;
                _keyboardInvocation = false;
                Close(fromKeyboard);
                await item.Execute();
            };
            content.Children.Add(button);
            _buttons.Add(button);
        }

        var items = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
            VerticalScrollMode = ScrollMode.Auto,
        };
        AutomationProperties.SetName(items, _title + " menu");
        AutomationProperties.SetAutomationId(items, "SlidesToolbarMenu");
        _surface = new Border
        {
            Child = items,
            Width = _width,
            BorderThickness = new(1),
            CornerRadius = new(9),
            Style = (Style)Application.Current.Resources["SlidesMenuSurfaceStyle"],
            RequestedTheme = _anchor.ActualTheme,
        };
        AutomationProperties.SetName(_surface, _title);
        // Measuring at the fixed width with unbounded height yields the natural height of all
        // items, which placement may reduce. The ScrollViewer then lets the items scroll.
        _surface.Measure(new(_width, double.PositiveInfinity));
        var displayBounds = SlidesMenuWorkArea.VisibleBounds(_owner, root, _anchorBounds);
        var placement = SlidesToolbarMenuPlacement.Place(_anchorBounds, _width,
            _surface.DesiredSize.Height, displayBounds, OpensUpward);
        _surface.Width = placement.Bounds.Width;
        _surface.Height = placement.Bounds.Height;
        _surface.PreviewKeyDown += OnMenuKeyDown;
        _surface.PointerPressed += OnMenuPointerPressed;

        // Light dismiss is off because the handlers subscribed below decide dismissal. The popup
        // may extend past the root bounds.
        _popup = new Popup
        {
            IsLightDismissEnabled = false,
            ShouldConstrainToRootBounds = false,
            XamlRoot = root,
            Child = _surface,
            HorizontalOffset = placement.Bounds.X,
            VerticalOffset = placement.Bounds.Y,
        };
        _popup.Opened += OnOpened;
        _popup.Closed += OnClosed;
        _owner.Activated += OnOwnerActivated;
        _owner.Closed += OnOwnerClosed;
        _owner.AppWindow.Changed += OnOwnerChanged;
        _anchor.LayoutUpdated += OnAnchorLayout;
        // handledEventsToo is true, so presses that other controls already handled still reach the
        // outside-press check.
        hostRoot.AddHandler(UIElement.PointerPressedEvent, _outsidePointer, true);
        hostRoot.PreviewKeyDown += OnOwnerKeyDown;
        _captionDismissal = new SlidesMenuCaptionDismissal(NativeWindow.Handle(_owner), () => Close());
        AutomationProperties.SetItemStatus(_anchor, "Expanded");
        // The popup opens only after every hook is in place, so a dismissal raised during opening
        // is not missed.
        _popup.IsOpen = true;
    }

    public void Close(bool restoreKeyboardFocus = false)
    {
        // Clearing _popup first makes nested calls, such as the Closed event raised by IsOpen =
        // false, return here without running EndSession twice.
        if (_popup is not { } popup) return;
        _popup = null;
        popup.Opened -= OnOpened;
        popup.Closed -= OnClosed;
        popup.IsOpen = false;
        EndSession(popup, restoreKeyboardFocus);
    }

    /// <summary>
    /// Maps the anchor's own rectangle into root coordinates; OnAnchorLayout compares the result
    /// with the stored bounds.
    /// </summary>
    private RectValue MeasureAnchor(FrameworkElement root)
    {
        GeneralTransform transform = _anchor.TransformToVisual(root);
        Rect bounds = transform.TransformBounds(new(0, 0, _anchor.ActualWidth, _anchor.ActualHeight));
        return new RectValue { X = bounds.X, Y = bounds.Y, Width = bounds.Width, Height = bounds.Height };
    }

    /// <summary>
    /// Focus is posted to the dispatcher so it runs after the popup is shown. It is skipped if the
    /// menu was disposed, closed or reopened meanwhile. With no enabled button nothing is focused.
    /// </summary>
    private void OnOpened(object? sender, object e) => UiDispatch.Post(_anchor.DispatcherQueue,
        () =>
        {
            if (!_disposed && sender == _popup && IsOpen)
                FocusButton(_buttons.FirstOrDefault(button => button.IsEnabled),
                    _openWithKeyboardFocus ? FocusState.Keyboard : FocusState.Programmatic);
        });

    /// <summary>
    /// Handles a popup closed by something other than Close; the sender check ignores popups from
    /// earlier sessions.
    /// </summary>
    private void OnClosed(object? sender, object e)
    {
        if (sender == _popup)
            Close();
    }

    private void EndSession(Popup popup, bool restoreKeyboardFocus)
    {
        _captionDismissal?.Dispose();
        _captionDismissal = null;
        _owner.Activated -= OnOwnerActivated;
        _owner.Closed -= OnOwnerClosed;
        _owner.AppWindow.Changed -= OnOwnerChanged;
        _anchor.LayoutUpdated -= OnAnchorLayout;
        if (_root is { } root)
        {
            root.RemoveHandler(UIElement.PointerPressedEvent, _outsidePointer);
            root.PreviewKeyDown -= OnOwnerKeyDown;
        }
        if (_surface is not null)
        {
            _surface.PreviewKeyDown -= OnMenuKeyDown;
            _surface.PointerPressed -= OnMenuPointerPressed;
        }
        // Detaching the surface lets a later Open put a new surface into a new popup.
        popup.Child = null;
        _surface = null;
        _root = null;
        _anchorBounds = null;
        _buttons.Clear();
        AutomationProperties.SetItemStatus(_anchor, "Collapsed");
        if (_active?.TryGetTarget(out SlidesToolbarMenu? active) == true && active == this)
            _active = null;
        // Focus returns only on request, and only to a control that is still loaded and enabled.
        if (restoreKeyboardFocus && _previousFocus is { IsLoaded: true } previous && previous.IsEnabled)
            previous.Focus(FocusState.Keyboard);
        _previousFocus = null;
        _openWithKeyboardFocus = false;
        _keyboardInvocation = false;
    }

    /// <summary>
    /// Enter or Space on the anchor sets the flag before the Click arrives, so the toggle knows it
    /// was keyboard-driven; the flag is cleared afterwards.
    /// </summary>
    private void OnAnchorClick(object sender, RoutedEventArgs e)
    {
        Toggle(_keyboardOpening);
        _keyboardOpening = false;
    }

    private void OnOwnerKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Escape || !IsOpen) return;
        e.Handled = true;
        Close(true);
    }

    private void OnAnchorKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Down opens the menu with keyboard focus on the first enabled item; while the menu is
        // open, Down is left unhandled here.
        if (e.Key == VirtualKey.Down && !IsOpen)
        {
            e.Handled = true;
            Open(true);
            return;
        }
        if (e.Key is VirtualKey.Enter or VirtualKey.Space)
        {
            // Not marked handled, so the button still raises its Click.
            _keyboardOpening = true;
            return;
        }
        if (e.Key == VirtualKey.Escape && IsOpen)
        {
            e.Handled = true;
            Close(true);
        }
    }

    private void OnAnchorPointerPressed(object sender, PointerRoutedEventArgs e) =>
        _keyboardOpening = false;

    private void OnMenuPointerPressed(object sender, PointerRoutedEventArgs e) =>
        _keyboardInvocation = false;

    /// <summary>
    /// Arrow and Tab moves wrap among enabled buttons. If no enabled button has focus, the index is
    /// -1. With three enabled buttons and focus on the first, Up gives (3) - 1 = 2, the last; Down
    /// from 2 gives 3 % 3 = 0. From -1, Down gives 0 and Up gives 2.
    /// </summary>
    private void OnMenuKeyDown(object sender, KeyRoutedEventArgs e)
    {
        Button[] enabled = _buttons.Where(button => button.IsEnabled).ToArray();
        Button? focused = _buttons.FirstOrDefault(button => button.FocusState != FocusState.Unfocused);
        int index = Array.IndexOf(enabled, focused);
        switch (e.Key)
        {
            case VirtualKey.Tab:
                // Shift+Tab moves like Up and Tab like Down, so focus stays inside the menu.
                if ((InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) &
                    CoreVirtualKeyStates.Down) != 0)
                {
                    if (enabled.Length > 0)
                        FocusButton(enabled[(index <= 0 ? enabled.Length : index) - 1], FocusState.Keyboard);
                }
                else if (enabled.Length > 0)
                    FocusButton(enabled[(index + 1) % enabled.Length], FocusState.Keyboard);
                break;
            case VirtualKey.Escape:
                Close(true);
                break;
            case VirtualKey.Home:
                FocusButton(enabled.FirstOrDefault(), FocusState.Keyboard);
                break;
            case VirtualKey.End:
                FocusButton(enabled.LastOrDefault(), FocusState.Keyboard);
                break;
            case VirtualKey.Up:
                if (enabled.Length == 0) break;
                FocusButton(enabled[(index <= 0 ? enabled.Length : index) - 1], FocusState.Keyboard);
                break;
            case VirtualKey.Down:
                if (enabled.Length == 0) break;
                FocusButton(enabled[(index + 1) % enabled.Length], FocusState.Keyboard);
                break;
            // Left unhandled so the focused button raises Click, which reads the flag.
            case VirtualKey.Enter or VirtualKey.Space:
                _keyboardInvocation = true;
                return;
            // Other keys are not marked handled and keep routing.
            default:
                return;
        }
        e.Handled = true;
    }

    private static void FocusButton(Button? button, FocusState state)
    {
        if (button is null) return;
        button.Focus(state);
        button.StartBringIntoView();
    }

    /// <summary>
    /// A press on the anchor is ignored so that the anchor's own Click can toggle the menu closed,
    /// instead of closing and then reopening it. A press inside the surface is also ignored.
    /// </summary>
    private void OnOutsidePointer(object sender, PointerRoutedEventArgs e)
    {
        for (DependencyObject? element = e.OriginalSource as DependencyObject; element is not null;
            element = VisualTreeHelper.GetParent(element))
        {
            if (element == _anchor || element == _surface) return;
        }
        Close();
    }

    private void OnAnchorLayout(object? sender, object e)
    {
        // The popup offsets were fixed at open time, so any move or resize of the anchor closes
        // the menu rather than leaving it misplaced.
        if (!IsOpen || _root is null || _anchorBounds is not { } bounds) return;
        if (MeasureAnchor(_root) != bounds)
            Close();
    }

    private void OnOwnerActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState == WindowActivationState.Deactivated)
            Close();
    }

    private void OnOwnerChanged(Microsoft.UI.Windowing.AppWindow sender,
        Microsoft.UI.Windowing.AppWindowChangedEventArgs args)
    {
        // The popup does not follow the window, so a move, a resize or hiding the window closes
        // the menu.
        if (args.DidPositionChange || args.DidSizeChange || !sender.IsVisible)
            Close();
    }

    private void OnOwnerClosed(object sender, WindowEventArgs e) => Close();
    private void OnAnchorUnloaded(object sender, RoutedEventArgs e) => Close();

    public void Dispose()
    {
        // Close runs before _disposed is set. Any later Open throws ObjectDisposedException.
        if (_disposed) return;
        Close();
        _disposed = true;
        if (_buttonAnchor is not null)
            _buttonAnchor.Click -= OnAnchorClick;
        _anchor.PreviewKeyDown -= OnAnchorKeyDown;
        _anchor.PointerPressed -= OnAnchorPointerPressed;
        _anchor.Unloaded -= OnAnchorUnloaded;
        _anchor.ClearValue(IsMenuAnchorProperty);
        AutomationProperties.SetItemStatus(_anchor, _previousItemStatus);
    }
}
