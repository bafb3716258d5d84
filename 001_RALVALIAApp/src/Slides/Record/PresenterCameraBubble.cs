/*
 * Shows a circular live camera preview over a slide stage and lets the user move and resize it
 * with mouse, pen, touch, wheel, arrow keys and UI Automation. Frames come in through the
 * recorder's event. A busy flag lets only one frame at a time be rendered into a shared pixel
 * array and queued to the dispatcher, where the frame is copied into a bitmap and the first one
 * lets the bubble fade in. Position and size live in the recorder's Bubble value. The input
 * handlers that change it write through SetBubble, whose LayoutBubble call re-places the ring,
 * image disc, grip and composition shadows. Shadows are created on Loaded and released on Unloaded
 * or Dispose, and Dispose also unhooks the frame event.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Record;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.System;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;
using Windows.UI.ViewManagement;

namespace RALVALIA.App.Slides.Record;

public sealed class PresenterCameraBubble : Canvas, IDisposable
{
    /// <summary>
    /// Records the press position in stage coordinates and the bubble value at press time, so each
    /// move is computed from this fixed start rather than accumulated; Resize marks a gesture begun
    /// on the grip.
    /// </summary>
    sealed record PointerGesture(double X, double Y, CameraBubbleValue Start, bool Resize);
    /// <summary>
    /// Focusable content control that hosts the bubble visuals; beyond that, its only role is to
    /// supply the custom automation peer below.
    /// </summary>
    sealed class BubbleControl : UserControl
    {
        private PresenterCameraBubble layer;

        public BubbleControl(PresenterCameraBubble layer) => this.layer = layer;

        protected override AutomationPeer OnCreateAutomationPeer() => new BubbleAutomationPeer(this, layer);
    }

    /// <summary>
    /// Exposes the bubble to UI Automation as a slider whose value is the bubble diameter, so
    /// assistive tools can read and set its size.
    /// </summary>
    sealed class BubbleAutomationPeer : FrameworkElementAutomationPeer, Microsoft.UI.Xaml.Automation.Provider.IRangeValueProvider
    {
        private PresenterCameraBubble layer;

        public BubbleAutomationPeer(BubbleControl owner, PresenterCameraBubble layer) : base(owner) => this.layer = layer;
        /// <summary>
        /// Read-only whenever the bubble is hidden or interaction is off, the same conditions under
        /// which pointer gestures are refused.
        /// </summary>
        public bool IsReadOnly => !layer._showing || !layer._interactive;
        public double LargeChange => 0.03;
        public double SmallChange => 0.03;
        public double Maximum => 0.5;
        public double Minimum => 0.18;
        /// <summary>
        /// Read live from the recorder, so it reflects changes made through any input path.
        /// </summary>
        public double Value => layer._recorder.Bubble.Diameter;

        public void SetValue(double value)
        {
            // Throws while read-only; non-finite or out-of-range values throw before the recorder
            // is touched. For example, 0.6 throws, while 0.3 goes with the current bubble to
            // CameraBubbleGeometry.Resized and is stored through SetBubble.
            if (IsReadOnly) throw new InvalidOperationException("The camera is not available.");
            if (!double.IsFinite(value) || value < Minimum || value > Maximum) throw new ArgumentOutOfRangeException(nameof(value));
            layer.SetBubble(CameraBubbleGeometry.Resized(layer._recorder.Bubble, value));
        }

        /// <summary>
        /// Only the RangeValue pattern is answered by this peer itself; every other pattern falls
        /// back to the base peer.
        /// </summary>
        protected override object GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.RangeValue ? this : base.GetPatternCore(patternInterface);

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;
        protected override string GetClassNameCore() => nameof(PresenterCameraBubble);
        protected override string GetNameCore() => "Your camera";
        /// <summary>
        /// No children are reported, so the ring, disc and grip are not exposed as separate
        /// automation elements.
        /// </summary>
        protected override IList<AutomationPeer> GetChildrenCore() => [];
    }

    /// <summary>
    /// Frames are rendered into a square preview this many pixels per side; the pixel array holds
    /// four bytes per pixel, 256 × 256 × 4 = 262,144 bytes.
    /// </summary>
    private const int PreviewSize = 256;
    /// <summary>
    /// Length of the opacity fade; after a hide, RefreshVisibility collapses the layer only once
    /// this much time has passed.
    /// </summary>
    private const int FadeMilliseconds = 180;
    /// <summary>
    /// Minimum interval between re-reads of system colours in UpdateColors, which LayoutBubble
    /// calls on every layout.
    /// </summary>
    private const int PaletteCheckMilliseconds = 250;
    private readonly IRecorder _recorder;
    private readonly DispatcherQueue _queue;
    private readonly UISettings _ui = new();
    private readonly AccessibilitySettings _accessibility = new();
    private readonly BubbleControl _bubble;
    private readonly Canvas _content = new();
    private readonly Ellipse _ring = new();
    private readonly Ellipse _disc = new();
    private readonly Grid _grip = new() { Width = 24, Height = 24, Visibility = Visibility.Collapsed };
    private readonly Ellipse _gripDisc = new();
    private readonly FontIcon _gripGlyph = new() { Glyph = "\uE744", FontSize = 10, FontWeight = FontWeights.Bold };
    private readonly Canvas _farShadowHost = new() { IsHitTestVisible = false };
    private readonly Canvas _nearShadowHost = new() { IsHitTestVisible = false };
    private readonly Canvas _gripShadowHost = new() { Width = 24, Height = 24, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
    private readonly ImageBrush _image = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
    private readonly WriteableBitmap _bitmap = new(PreviewSize, PreviewSize);
    /// <summary>
    /// Filled by OnCameraFrame and copied into the bitmap by ShowPreview; _previewBusy keeps a new
    /// render from starting until the previous copy is done.
    /// </summary>
    private readonly byte[] _pixels = new byte[PreviewSize * PreviewSize * 4];
    private readonly BubblePicture _picture = new();
    /// <summary>
    /// Opened on first use over the bitmap's pixel buffer, reused for later frames and disposed in
    /// Dispose.
    /// </summary>
    private System.IO.Stream? _bitmapStream;
    private SpriteVisual? _farShadowVisual, _nearShadowVisual, _gripShadowVisual;
    private DropShadow? _farShadow, _nearShadow, _gripShadow;
    /// <summary>
    /// Bubble value captured when a touch manipulation starts; cumulative deltas are applied to it.
    /// </summary>
    private CameraBubbleValue? _manipulationStart;
    private PointerGesture? _pointerGesture;
    /// <summary>
    /// ShowPreview drops frames stamped before this tick count, so a frame queued before the camera
    /// went off cannot mark a preview as present again.
    /// </summary>
    private long _discardBefore;
    private long _fadeStarted;
    private long _lastPaletteCheck;
    /// <summary>
    /// 1 while a frame is being rendered or is waiting in the queue, 0 otherwise; it is changed
    /// only through Interlocked.
    /// </summary>
    private int _previewBusy;
    private bool _imageAttached, _hasPreview, _showing, _interactive = true, _hovering, _disposed;
    /// <summary>
    /// Bubble value and stage size used by the last layout; LayoutBubble returns early when all
    /// three still match and the colours are unchanged.
    /// </summary>
    private CameraBubbleValue? _laidOutBubble;
    private double _laidOutWidth, _laidOutHeight;
    /// <summary>
    /// Last high-contrast flag and system colours read; brushes are rebuilt only when this tuple
    /// changes.
    /// </summary>
    private (bool HighContrast, Windows.UI.Color Foreground, Windows.UI.Color Background)? _lastPalette;

    public PresenterCameraBubble(IRecorder recorder)
    {
        ArgumentNullException.ThrowIfNull(recorder);
        _recorder = recorder;
        // ShowPreview is posted to this creating thread's queue, so the bitmap and brush are
        // updated on that thread.
        _queue = DispatcherQueue.GetForCurrentThread();
        // The stage is 1280 by 720 until SetStageSize is called, and the layer starts collapsed
        // until a preview frame arrives.
        Width = 1_280;
        Height = 720;
        Visibility = Visibility.Collapsed;

        _content.Children.Add(_ring);
        _content.Children.Add(_disc);
        _content.Children.Add(_gripShadowHost);
        _content.Children.Add(_grip);
        // Being a tab stop lets the bubble take focus, so arrow keys reach OnAdjustKey.
        _bubble = new BubbleControl(this) { IsTabStop = true, UseSystemFocusVisuals = true, Content = _content };
        AutomationProperties.SetName(_bubble, "Your camera");
        AutomationProperties.SetHelpText(_bubble, "Drag to move it. Use the adjust gesture to change its size.");
        // The raw view keeps the grip out of the control and content automation views; resizing is
        // offered through the bubble's range value instead.
        AutomationProperties.SetAccessibilityView(_grip, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        _gripGlyph.FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SymbolThemeFontFamily"];
        _disc.Fill = _image;
        _grip.Children.Add(_gripDisc);
        _grip.Children.Add(_gripGlyph);
        Children.Add(_farShadowHost);
        Children.Add(_nearShadowHost);
        Children.Add(_bubble);

        // Hovering shows the resize grip; leaving hides it unless a grip resize is in progress
        // (see UpdateGrip).
        _bubble.PointerEntered += (_, _) => { _hovering = true; UpdateGrip(); };
        _bubble.PointerExited += (_, _) => { _hovering = false; UpdateGrip(); };
        _bubble.PointerPressed += OnPointerPressed;
        _bubble.PointerMoved += OnPointerMoved;
        _bubble.PointerReleased += OnPointerReleased;
        _bubble.PointerCaptureLost += OnPointerCaptureLost;
        _bubble.PointerWheelChanged += OnPointerWheelChanged;
        _bubble.KeyDown += OnAdjustKey;
        // The grip shares the move, release and capture-lost handlers with the bubble; only its
        // press handler differs, starting a resize instead of a drag.
        _grip.PointerPressed += OnGripPressed;
        _grip.PointerMoved += OnPointerMoved;
        _grip.PointerReleased += OnPointerReleased;
        _grip.PointerCaptureLost += OnPointerCaptureLost;
        // Touch input goes through manipulations (pan plus pinch scale), since OnPointerPressed
        // ignores touch pointers on the bubble.
        _bubble.ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.TranslateY | ManipulationModes.Scale;
        _bubble.ManipulationStarted += (_, _) => _manipulationStart = _recorder.Bubble;
        _bubble.ManipulationDelta += OnManipulationDelta;
        _bubble.ManipulationCompleted += (_, _) => _manipulationStart = null;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        _recorder.CameraFrameArrived += OnCameraFrame;
        // Runs before any shadows exist, so UpdateShadows does nothing until OnLoaded has created
        // them.
        LayoutBubble();
    }

    /// <summary>
    /// Sets the stage the bubble is positioned within and re-lays it out; zero, negative, NaN or
    /// infinite sizes throw.
    /// </summary>
    public void SetStageSize(double width, double height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // NaN and infinity get past the checks above, so they are rejected here.
        if (!double.IsFinite(width) || !double.IsFinite(height))
            throw new ArgumentOutOfRangeException(nameof(width));
        Width = width;
        Height = height;
        LayoutBubble();
    }

    /// <summary>
    /// True only for arrow keys while the bubble is shown, interactive and holds focus in any form.
    /// </summary>
    public bool OwnsKey(VirtualKey key) => _showing && _interactive && _bubble.FocusState != FocusState.Unfocused &&
        key is VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down;

    /// <summary>
    /// Turning interaction off disables the control and cancels any gesture in progress; hit
    /// testing and tab stop stay off while the bubble is hidden, even when interaction is on.
    /// </summary>
    public void SetInteractive(bool enabled)
    {
        _interactive = enabled;
        _bubble.IsEnabled = enabled;
        _bubble.IsHitTestVisible = _showing && enabled;
        _bubble.IsTabStop = _showing && enabled;
        if (!enabled) CancelGesture();
    }

    /// <summary>
    /// Brings visibility in line with recorder state. The bubble shows only when it is wanted, the
    /// camera is live and at least one preview frame has been drawn; it is also called from
    /// ShowPreview after each frame.
    /// </summary>
    public void RefreshVisibility()
    {
        if (_disposed) return;
        var camera = _recorder.BubbleVisible && _recorder.CameraIsLive;
        // When the camera is off, the preview flag is cleared and a cutoff is set, so frames
        // already queued are discarded and the next show waits for a fresh frame.
        if (!camera)
        {
            _hasPreview = false;
            _discardBefore = Environment.TickCount64;
        }
        var show = camera && _hasPreview;
        if (_showing != show)
        {
            _showing = show;
            _fadeStarted = Environment.TickCount64;
            _bubble.IsHitTestVisible = show && _interactive;
            _bubble.IsTabStop = show && _interactive;
            // The layer becomes visible before fading in so the fade can be seen; when hiding, it
            // stays visible until the fade-out ends.
            if (show) Visibility = Visibility.Visible; else CancelGesture();
            StartFade(show);
        }
        // The layer is collapsed and the image detached only once the fade has had time to finish,
        // or at once when animations are off. A call within 180 ms of a hide leaves the layer
        // visible, so the collapse happens on a later call.
        if (!show && (!_ui.AnimationsEnabled || Environment.TickCount64 - _fadeStarted >= FadeMilliseconds))
        {
            Visibility = Visibility.Collapsed;
            _image.ImageSource = null;
            _imageAttached = false;
        }
        if (show) LayoutBubble();
    }

    /// <summary>
    /// Fades the whole layer's composition opacity. Any running fade is stopped first, and the new
    /// one starts from its first keyframe value (0 or 1), not from the current opacity.
    /// </summary>
    private void StartFade(bool showing)
    {
        var visual = ElementCompositionPreview.GetElementVisual(this);
        visual.StopAnimation(nameof(Visual.Opacity));
        // Without animations, opacity jumps straight to the end value.
        if (!_ui.AnimationsEnabled)
        {
            visual.Opacity = showing ? 1 : 0;
            return;
        }
        // Ease-out curve over 180 ms; the local easing and animation objects are disposed when the
        // method returns, after the animation has been started.
        using var easing = visual.Compositor.CreateCubicBezierEasingFunction(new Vector2(0f, 0f), new Vector2(0.58f, 1f));
        using var animation = visual.Compositor.CreateScalarKeyFrameAnimation();
        animation.InsertKeyFrame(0f, showing ? 0f : 1f);
        animation.InsertKeyFrame(1f, showing ? 1f : 0f, easing);
        animation.Duration = TimeSpan.FromMilliseconds(FadeMilliseconds);
        visual.StartAnimation(nameof(Visual.Opacity), animation);
    }

    /// <summary>
    /// Positions every part of the bubble from the recorder's value and the stage size. The disc
    /// rectangle comes from the clamped bubble, and the control, ring and content are larger by a
    /// gap on each side, so the ring shows as a border around the image disc.
    /// </summary>
    private void LayoutBubble()
    {
        var bubble = _recorder.Bubble;
        var colorsChanged = UpdateColors();
        // Skipped when nothing changed; because UpdateColors is rate limited, a colour change may
        // take effect only on a later layout.
        if (!colorsChanged && bubble == _laidOutBubble && Width == _laidOutWidth && Height == _laidOutHeight) return;
        _laidOutBubble = bubble; _laidOutWidth = Width; _laidOutHeight = Height;
        var disc = CameraBubbleGeometry.Disc(CameraBubbleGeometry.Clamped(bubble), Width, Height);
        // The gap scales with stage height: it is 5 at a height of 720 and 7.5 at 1080.
        var gap = 0.006944444444444444 * Height;
        // Example: a 200-wide disc at height 720 gives a diameter of 210, and the control sits 5
        // up and 5 left of the disc.
        var diameter = disc.Width + 2 * gap;
        Place(_bubble, disc.X - gap, disc.Y - gap, diameter);
        _content.Width = diameter;
        _content.Height = diameter;
        Place(_ring, 0, 0, diameter);
        Place(_disc, gap, gap, disc.Width);
        // Per-axis distance from the centre to the ring edge at 45 degrees, which puts the grip
        // centre on the ring's upper-left point; subtracting 12 centres the 24-wide grip there.
        // Example: diameter 210 gives inward ≈ 74.25 and a grip left of ≈ 18.75.
        var inward = ((disc.Width / 2) + gap) / Math.Sqrt(2);
        Place(_grip, diameter / 2 - inward - 12,
            diameter / 2 - inward - 12, 24);
        Place(_gripShadowHost, diameter / 2 - inward - 12,
            diameter / 2 - inward - 12, 24);
        // Shadow hosts sit on the stage canvas rather than inside the bubble, and they are aligned
        // with the image disc, not the ring.
        Place(_farShadowHost, disc.X, disc.Y, disc.Width);
        Place(_nearShadowHost, disc.X, disc.Y, disc.Width);
        // Shadow blur and offset scale with stage height relative to 720.
        UpdateShadows(disc.Width, Height / 720);
    }

    private static void Place(FrameworkElement element, double x, double y, double size)
    {
        element.Width = size;
        element.Height = size;
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
    }

    /// <summary>
    /// Re-reads high contrast and system colours at most once per 250 ms, rebuilds brushes only
    /// when the reading differs, and returns true only when brushes were replaced. In high
    /// contrast, the ring and grip use the system foreground colour and the glyph uses the
    /// background colour.
    /// </summary>
    private bool UpdateColors()
    {
        var now = Environment.TickCount64;
        // A value of 0 means no check has run yet, so the first call always reads the settings.
        if (_lastPaletteCheck != 0 && now - _lastPaletteCheck < PaletteCheckMilliseconds) return false;
        _lastPaletteCheck = now;
        var highContrast = _accessibility.HighContrast;
        var systemForeground = _ui.GetColorValue(UIColorType.Foreground);
        var systemBackground = _ui.GetColorValue(UIColorType.Background);
        var current = (highContrast, systemForeground, systemBackground);
        if (_lastPalette == current) return false;
        _lastPalette = current;
        _ring.Fill = new SolidColorBrush(highContrast ? systemForeground : ColorHelper.FromArgb(0xF2, 0xFF, 0xFF, 0xFF));
        _gripDisc.Fill = new SolidColorBrush(highContrast ? systemForeground : Colors.White);
        _gripGlyph.Foreground = new SolidColorBrush(highContrast ? systemBackground : ColorHelper.FromArgb(0xFF, 0x1B, 0x1B, 0x1D));
        return true;
    }

    /// <summary>
    /// Creates the composition shadows, which need the element's compositor and the alpha masks of
    /// the disc and grip disc. Clearing _laidOutBubble forces the layout at the end to run, so the
    /// new shadows get sized.
    /// </summary>
    private void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_disposed) return;
        var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
        _farShadow = compositor.CreateDropShadow();
        _nearShadow = compositor.CreateDropShadow();
        _gripShadow = compositor.CreateDropShadow();
        _farShadow.Mask = _disc.GetAlphaMask();
        _nearShadow.Mask = _disc.GetAlphaMask();
        _gripShadow.Mask = _gripDisc.GetAlphaMask();
        _laidOutBubble = null;
        _farShadowVisual = compositor.CreateSpriteVisual();
        _nearShadowVisual = compositor.CreateSpriteVisual();
        _gripShadowVisual = compositor.CreateSpriteVisual();
        _farShadowVisual.Shadow = _farShadow;
        _nearShadowVisual.Shadow = _nearShadow;
        _gripShadowVisual.Shadow = _gripShadow;
        ElementCompositionPreview.SetElementChildVisual(_farShadowHost, _farShadowVisual);
        ElementCompositionPreview.SetElementChildVisual(_nearShadowHost, _nearShadowVisual);
        ElementCompositionPreview.SetElementChildVisual(_gripShadowHost, _gripShadowVisual);
        LayoutBubble();
    }

    /// <summary>
    /// Puts two black drop shadows under the disc, a wide distant one and a tight close one, and
    /// makes every shadow fully transparent in high contrast. Nothing changes until OnLoaded has
    /// created the shadows.
    /// </summary>
    private void UpdateShadows(double diameter, double scale)
    {
        if (_farShadow is null || _nearShadow is null || _farShadowVisual is null || _nearShadowVisual is null) return;
        _farShadowVisual.Size = new Vector2((float)diameter);
        _nearShadowVisual.Size = new Vector2((float)diameter);
        _farShadow.Color = Colors.Black;
        _nearShadow.Color = Colors.Black;
        _farShadow.Opacity = _accessibility.HighContrast ? 0f : 0.45f;
        _nearShadow.Opacity = _accessibility.HighContrast ? 0f : 0.3f;
        _farShadow.BlurRadius = (float)(22 * scale);
        _nearShadow.BlurRadius = (float)(6 * scale);
        _farShadow.Offset = new Vector3(0f, (float)(18 * scale), 0f);
        _nearShadow.Offset = new Vector3(0f, (float)(4 * scale), 0f);
        // The grip shadow keeps a fixed 24-unit size and offset, not scaled by stage size.
        if (_gripShadow is not null && _gripShadowVisual is not null)
        {
            _gripShadowVisual.Size = new Vector2(24f);
            _gripShadow.Color = Colors.Black;
            _gripShadow.Opacity = _accessibility.HighContrast ? 0f : 0.4f;
            _gripShadow.BlurRadius = 3;
            _gripShadow.Offset = new Vector3(0, 1, 0);
        }
    }

    /// <summary>
    /// Shadows are released on unload, and the next Loaded recreates them.
    /// </summary>
    private void OnUnloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e) => ReleaseShadows();

    /// <summary>
    /// Detaches the shadow visuals from their hosts before disposing them, then clears the fields
    /// so UpdateShadows does nothing until they are recreated.
    /// </summary>
    private void ReleaseShadows()
    {
        ElementCompositionPreview.SetElementChildVisual(_farShadowHost, null);
        ElementCompositionPreview.SetElementChildVisual(_nearShadowHost, null);
        ElementCompositionPreview.SetElementChildVisual(_gripShadowHost, null);
        _farShadowVisual?.Dispose();
        _nearShadowVisual?.Dispose();
        _gripShadowVisual?.Dispose();
        _farShadow?.Dispose();
        _nearShadow?.Dispose();
        _gripShadow?.Dispose();
        _farShadowVisual = null;
        _nearShadowVisual = null;
        _gripShadowVisual = null;
        _farShadow = null;
        _nearShadow = null;
        _gripShadow = null;
    }

    /// <summary>
    /// If a frame is already being rendered or waiting to be shown, this one is dropped. Otherwise
    /// it is rendered into the shared array and ShowPreview is queued. The busy flag stays set
    /// until ShowPreview finishes, and is cleared here only if rendering threw or enqueueing
    /// failed.
    /// </summary>
    private void OnCameraFrame(CameraFrame frame)
    {
        if (_disposed || Interlocked.CompareExchange(ref _previewBusy, 1, 0) != 0) return;
        // The frame is stamped before rendering, so ShowPreview can compare the stamp with the
        // hide cutoff.
        var timestamp = Environment.TickCount64;
        var queued = false;
        try
        {
            _picture.Render(frame, PreviewSize, _pixels);
            queued = _queue.TryEnqueue(() => ShowPreview(timestamp));
        }
        finally { if (!queued) Interlocked.Exchange(ref _previewBusy, 0); }
    }

    /// <summary>
    /// Copies the pixel array into the bitmap, attaches the bitmap to the disc brush on first use
    /// and marks that a preview exists, which lets RefreshVisibility show the bubble. Frames from
    /// before the last hide, or arriving while the camera or bubble is off, are dropped.
    /// </summary>
    private void ShowPreview(long timestamp)
    {
        // COM and invalid-operation errors drop the frame without a trace, and the finally block
        // clears the busy flag in every case so the next frame can be accepted.
        try
        {
            if (_disposed || timestamp < _discardBefore || !_recorder.BubbleVisible || !_recorder.CameraIsLive) return;
            if (_bitmapStream is null)
                _bitmapStream = _bitmap.PixelBuffer.AsStream();
            // Rewinding lets each frame overwrite the whole buffer from the start, and Invalidate
            // then redraws the bitmap.
            _bitmapStream.Position = 0;
            _bitmapStream.Write(_pixels);
            _bitmap.Invalidate();
            if (!_imageAttached)
            {
                _image.ImageSource = _bitmap;
                _imageAttached = true;
            }
            _hasPreview = true;
            RefreshVisibility();
        }
        catch (Exception exception) when (exception is COMException or InvalidOperationException) { }
        finally { Interlocked.Exchange(ref _previewBusy, 0); }
    }

    /// <summary>
    /// Touch on the bubble is left to the manipulation handlers, so mouse and pen start a drag
    /// here.
    /// </summary>
    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touch) return;
        BeginPointerGesture(_bubble, e, false);
    }

    private void OnGripPressed(object sender, PointerRoutedEventArgs e) => BeginPointerGesture(_grip, e, true);

    /// <summary>
    /// Starts a drag or a grip resize. Mouse input needs the left button, while other devices start
    /// regardless of buttons. Focus moves to the bubble so arrow keys work afterwards, and the
    /// pressed element captures the pointer so moves outside it still arrive.
    /// </summary>
    private void BeginPointerGesture(UIElement owner, PointerRoutedEventArgs e, bool resize)
    {
        if (!_showing || !_interactive || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse) return;
        var point = e.GetCurrentPoint(this).Position;
        _pointerGesture = new(point.X, point.Y, _recorder.Bubble, resize);
        _bubble.Focus(FocusState.Programmatic);
        owner.CapturePointer(e.Pointer);
        UpdateGrip();
        e.Handled = true;
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        var gesture = _pointerGesture;
        if (gesture is null) return;
        var point = e.GetCurrentPoint(this).Position;
        var deltaX = point.X - gesture.X;
        var deltaY = point.Y - gesture.Y;
        // Drags ignore moves within 2 units of the press point (squared distance below 4), so a
        // click doesn't nudge the bubble; grip resizes respond at once. Example: a delta of (1,1)
        // gives 2 and is ignored, while (2,0) gives 4 and moves the bubble.
        if (!gesture.Resize && deltaX * deltaX + deltaY * deltaY < 4)
            return;
        SetBubble(gesture.Resize
            ? CameraBubbleInteraction.ResizeFromGrip(gesture.Start, deltaX, deltaY, Height)
            : CameraBubbleInteraction.Drag(gesture.Start, deltaX, deltaY, Width, Height));
        e.Handled = true;
    }

    /// <summary>
    /// Ends either kind of gesture; the sender is whichever of the bubble or grip captured the
    /// pointer.
    /// </summary>
    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        _pointerGesture = null;
        ((UIElement)sender).ReleasePointerCapture(e.Pointer);
        UpdateGrip();
        e.Handled = true;
    }

    /// <summary>
    /// A lost capture drops the gesture but keeps the bubble value from the last move.
    /// </summary>
    private void OnPointerCaptureLost(object sender, PointerRoutedEventArgs e) { _pointerGesture = null; UpdateGrip(); }

    /// <summary>
    /// Touch path: the cumulative translation and pinch scale are applied to the value captured at
    /// manipulation start, dragging first and then resizing to the start diameter times the scale.
    /// Example: a start diameter of 0.3 with scale 1.2 requests 0.36. Skipped while a pointer
    /// gesture is running.
    /// </summary>
    private void OnManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
    {
        if (!_showing || !_interactive || _pointerGesture is not null || _manipulationStart is not { } start) return;
        var moved = CameraBubbleInteraction.Drag(start, e.Cumulative.Translation.X, e.Cumulative.Translation.Y, Width, Height);
        SetBubble(CameraBubbleGeometry.Resized(moved, start.Diameter * e.Cumulative.Scale));
        e.Handled = true;
    }

    /// <summary>
    /// Each wheel event, whatever its delta size, makes one Adjust step, passing true for a
    /// positive delta.
    /// </summary>
    private void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var delta = e.GetCurrentPoint(_bubble).Properties.MouseWheelDelta;
        if (delta == 0) return;
        SetBubble(CameraBubbleInteraction.Adjust(_recorder.Bubble, delta > 0));
        e.Handled = true;
    }

    private void OnAdjustKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key is VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down)
        {
            // Up and Right pass true to Adjust, while Left and Down pass false.
            SetBubble(CameraBubbleInteraction.Adjust(_recorder.Bubble, e.Key is VirtualKey.Up or VirtualKey.Right));
            e.Handled = true;
        }
    }

    /// <summary>
    /// Stores the bubble value and re-lays out the bubble. The automation value-changed event is
    /// raised only when the diameter read back from the recorder differs from the earlier one, so
    /// pure moves raise nothing.
    /// </summary>
    private void SetBubble(CameraBubbleValue bubble)
    {
        var before = _recorder.Bubble.Diameter;
        _recorder.Bubble = bubble;
        LayoutBubble();
        if (before != _recorder.Bubble.Diameter)
            FrameworkElementAutomationPeer.FromElement(_bubble)?.RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, before, _recorder.Bubble.Diameter);
    }

    private void UpdateGrip()
    {
        // The grip stays visible during a grip resize even after the pointer leaves the bubble.
        var visibility = _hovering || _pointerGesture?.Resize == true ? Visibility.Visible : Visibility.Collapsed;
        _grip.Visibility = visibility;
        _gripShadowHost.Visibility = visibility;
    }

    /// <summary>
    /// Abandons any pointer or touch gesture and the hover state, and releases captures on both
    /// elements; the bubble keeps its last value.
    /// </summary>
    private void CancelGesture()
    {
        _pointerGesture = null;
        _manipulationStart = null;
        _hovering = false;
        _bubble.ReleasePointerCaptures();
        _grip.ReleasePointerCaptures();
        UpdateGrip();
    }

    /// <summary>
    /// Repeat calls do nothing. The frame event is unhooked first so no new previews are queued; a
    /// ShowPreview already queued returns early once _disposed is set. Gestures, shadows, the fade
    /// animation and the image are then cleared, and the layer collapses.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _recorder.CameraFrameArrived -= OnCameraFrame;
        Loaded -= OnLoaded;
        Unloaded -= OnUnloaded;
        CancelGesture();
        ReleaseShadows();
        ElementCompositionPreview.GetElementVisual(this).StopAnimation(nameof(Visual.Opacity));
        _image.ImageSource = null;
        _imageAttached = false;
        _bitmapStream?.Dispose();
        _bitmapStream = null;
        Visibility = Visibility.Collapsed;
    }
}
