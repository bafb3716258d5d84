using System.Globalization;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Platform;
using RALVALIA.App.Slides;
using RALVALIA.App.Slides.Annotation;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Presentation.Slides.Annotation;
using RALVALIA.Presentation.Slides.Record;

namespace RALVALIA.App.Slides.Present;

/// <summary>Annotating during a presentation: the pen draws over the surfaces the audience sees.</summary>
/// <remarks>
/// One object owns the whole feature so PresentSurface gains a single delegation point instead of
/// grouping logic. It owns the <see cref="AnnotationWorkspaceBinding"/> for the duration of the show,
/// wraps each audience surface in a native <see cref="AnnotationInputSurface"/>, and relays boundary
/// resets on the stage thread. The slide under the canvas is untouched — ink is overlaid at display and
/// recording time.
/// </remarks>
internal sealed class PresentAnnotateMode : IDisposable
{
    private readonly Func<ISlidesDocument?> _document;
    private readonly Func<PresentState> _state;
    /// <summary>
    /// Two slots are typical, but any number of audience surfaces may register; each wraps its own
    /// ink surface over the same binding.
    /// </summary>
    private readonly List<Slot> _slots = new(2);
    private readonly List<RecordInkFrameSource> _recordings = new();
    /// <summary>
    /// Keyed by recording so a decorator is created at most once per output and can be released to
    /// the binding that made it.
    /// </summary>
    private readonly Dictionary<RecordInkFrameSource, AnnotatedSlideFrameDecorator> _inkFrames = new();
    private AnnotationWorkspaceBinding? _binding;
    private double _deckWidth;
    private double _deckHeight;
    /// <summary>
    /// Empty means no slide is bound; OnState compares against this ordinally to detect a real
    /// position change.
    /// </summary>
    private string _slideId = "";
    private bool _disposed;

    public PresentAnnotateMode(Func<ISlidesDocument?> document, Func<PresentState> state)
    {
        _document = document;
        _state = state;
    }

    /// <summary>True while the show is being annotated; <see cref="ActiveChanged"/> reports each change.</summary>
    public bool IsActive { get; private set; }

    public event Action? ActiveChanged;

    /// <summary>True when native annotation wiring is intentionally off.</summary>
    public static bool WiringDisabled => false;

    /// <summary>Hands an audience surface to the mode for wrapping.</summary>
    public void Register(Viewbox stage, UIElement slide, bool overlayFirst = false)
    {
        // The presenter's and the recording's surfaces take ink first; the audience's only show it.
        var interactive = overlayFirst;
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(slide);
        var slot = new Slot(stage, slide, interactive);
        // The Slot constructor reparents the slide into a holder grid at once, so the visual tree
        // changes even when the mode is inactive.
        _slots.Add(slot);
        // A surface registered while a show is already being annotated joins it.
        if (IsActive && _binding is { } binding)
            slot.Wrap(binding, this);
    }

    public void Unregister(Viewbox stage)
    {
        // Walks backwards so RemoveAt does not skip entries; every slot for the same stage is
        // removed, not just the first.
        for (int i = _slots.Count - 1; i >= 0; i--)
            if (ReferenceEquals(_slots[i].Stage, stage))
            {
                _slots[i].Unwrap();
                _slots.RemoveAt(i);
            }
    }

    public void Toggle()
    {
        if (AnnotateTrace.On)
            AnnotateTrace.Write(string.Create(CultureInfo.InvariantCulture, $"toggle: active={IsActive}"));
        using var region = AnnotateTrace.Region("Toggle", 0d);
        if (IsActive)
        {
            Exit("toggle");
            return;
        }
        Enter();
    }

    /// <summary>Builds the native session over the active slide and wraps the surfaces.</summary>
    public void Enter()
    {
        if (AnnotateTrace.On)
            AnnotateTrace.Write(string.Create(CultureInfo.InvariantCulture,
                $"enter: active={IsActive} disposed={_disposed} slots={_slots.Count}"));
        // Re-entering while active would build a second binding and leak the first; after Dispose
        // the mode never starts again.
        if (IsActive || _disposed) return;
        using var region = AnnotateTrace.Region("Enter", 0d);
        if (AnnotateTrace.On && DispatcherQueue.GetForCurrentThread() is { } queue)
            AnnotateTrace.WatchUiThread(queue);
        var state = _state();
        // An empty slide id or a missing or disposed document leaves nothing to annotate, so the
        // mode stays off rather than half-entering.
        if (!state.IsPresenting || state.SlideId.Length == 0 ||
            _document() is not { IsDisposed: false } document)
        {
            AnnotateTrace.Write(string.Create(CultureInfo.InvariantCulture,
                $"enter refused: presenting={state.IsPresenting} slide='{state.SlideId}' document={_document() is not null} disposed={_document()?.IsDisposed}"));
            return;
        }
        if (!TryDeckSize(out var width, out var height))
        {
            // A mode that enters onto a zero-size surface would draw nothing.
            AnnotateTrace.Write("enter refused: no slot has a finite slide size ("
                + string.Join(", ", _slots.Select(s => s.Slide is FrameworkElement f
                    ? string.Create(CultureInfo.InvariantCulture,
                        $"{f.GetType().Name} {f.Width}x{f.Height} actual {f.ActualWidth}x{f.ActualHeight}")
                    : s.Slide.GetType().Name))
                + ")");
            return;
        }
        try
        {
            long t = AnnotateTrace.Start();
            var binding = new AnnotationWorkspaceBinding(document);
            AnnotateTrace.Span("enter: binding + session made", t, 0d, "");
            // Fields are set before any wrap so a failure below still lets Exit find and dispose
            // this binding.
            _binding = binding;
            _deckWidth = width;
            _deckHeight = height;
            _slideId = state.SlideId;
            // The pen is selected so drawing works as soon as the mode is on.
            t = AnnotateTrace.Start();
            // The first EnterSlide uses ViewResized because the session has no prior surface;
            // later changes go through Boundary with their own reason.
            binding.Session.EnterSlide(state.SlideId, width, height, AnnotationChangeReason.ViewResized);
            binding.Session.Input.SelectTool(AnnotationTool.Pen);
            AnnotateTrace.Span("enter: EnterSlide + pen selected", t, 0d, "");
            // Set before wrapping so surfaces registered from callbacks during wrap also join the
            // active show.
            IsActive = true;
            foreach (var slot in _slots)
            {
                t = AnnotateTrace.Start();
                slot.Wrap(binding, this);
                AnnotateTrace.Span("enter: slot wrapped", t, 0d, "");
            }
            foreach (var recording in _recordings)
                BeginRecording(recording, binding);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            AnnotateTrace.Write("enter failed: " + error);
            // Exit undoes whatever part of the entry completed: wrapped slots, started recordings
            // and the binding.
            Exit("enter failed");
            return;
        }
        if (AnnotateTrace.On)
            AnnotateTrace.Write(string.Create(CultureInfo.InvariantCulture,
                $"enter ok: {width}x{height} slide={_slideId} wrapped={_slots.Count}"));
        // Raised only after a full successful entry; the failure path raises it through Exit
        // instead.
        ActiveChanged?.Invoke();
    }

    /// <summary>Releases the mode's binding and restores the raw surfaces.</summary>
    public void Exit(string reason = "exit")
    {
        bool wasActive = IsActive;
        if (AnnotateTrace.On)
            AnnotateTrace.Write("exit: reason='" + reason + "' wasActive=" + wasActive);
        using var region = AnnotateTrace.Region("Exit", 0d);
        // Cleared first so re-entrant calls from unwrapping (focus loss, dismissal) see the mode
        // as off and return early.
        IsActive = false;
        foreach (var slot in _slots)
        {
            long t = AnnotateTrace.Start();
            slot.Unwrap();
            AnnotateTrace.Span("exit: slot unwrapped", t, 0d, "");
        }
        var binding = _binding;
        _binding = null;
        _slideId = "";
        // Recordings are ended while the binding is still alive so decorators go back through
        // ReleaseFrames before the binding is disposed.
        foreach (var recording in _recordings)
            EndRecording(recording, binding);
        long u = AnnotateTrace.Start();
        binding?.Dispose();
        AnnotateTrace.Span("exit: binding disposed", u, 0d, "");
        // Listeners hear only real transitions; repeated Exit calls stay silent.
        if (wasActive) ActiveChanged?.Invoke();
    }

    /// <summary>React to a position change.</summary>
    /// <remarks>
    /// Deliberately identity-based, not revision-based: a deck position change really is a different
    /// surface and every boundary needs the identity, while some state changes (the toolbar) reuse one.
    /// </remarks>
    public void OnState(PresentState state)
    {
        if (!IsActive) return;
        if (!state.IsPresenting || state.SlideId.Length == 0)
        {
            Exit("the show ended or has no slide");
            return;
        }
        // Same slide id means the same surface, so toolbar or other state updates do not reset the
        // ink.
        if (string.Equals(state.SlideId, _slideId, StringComparison.Ordinal)) return;
        using var region = AnnotateTrace.Region("OnState (slide changed)", 2d);
        _slideId = state.SlideId;
        Boundary(AnnotationChangeReason.SlideChanged);
    }

    /// <summary>Tells the session the shown surface has changed identity.</summary>
    public void Boundary(AnnotationChangeReason reason)
    {
        if (!IsActive || _binding is not { } binding) return;
        using var region = AnnotateTrace.Region("Boundary", 2d);
        try
        {
            // Reuses the deck size captured at entry; the size is not re-measured on slide
            // changes.
            binding.Session.EnterSlide(_slideId, _deckWidth, _deckHeight, reason);
        }
        catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException or ArgumentException)
        {
            if (AnnotateTrace.On)
                AnnotateTrace.Write("boundary failed (" + reason + "): " + error);
            // A boundary that fails leaves the session out of step with the shown slide, so the
            // mode is shut down rather than kept inconsistent.
            Exit("boundary failure: " + error.GetType().Name);
        }
    }

    /// <summary>Hands a recording an ink-aware clean frame source to decorate.</summary>
    internal void AttachRecording(RecordInkFrameSource output)
    {
        ArgumentNullException.ThrowIfNull(output);
        // Duplicate attaches are ignored so one recording never gets two decorators.
        if (_disposed || _recordings.Contains(output)) return;
        _recordings.Add(output);
        if (IsActive && _binding is { } binding)
            BeginRecording(output, binding);
    }

    internal void DetachRecording(RecordInkFrameSource output)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (_recordings.Remove(output))
            EndRecording(output, _binding);
    }

    private void BeginRecording(RecordInkFrameSource output, AnnotationWorkspaceBinding binding)
    {
        // Guards against a second decorator when a recording is both attached and started by
        // Enter.
        if (_inkFrames.ContainsKey(output)) return;
        try
        {
            var (width, height) = output.FrameSize;
            var frame = binding.DecorateFrames(output.Clean, width, height);
            _inkFrames[output] = frame;
            output.UseInk(frame);
            if (AnnotateTrace.On)
                AnnotateTrace.Write(string.Create(CultureInfo.InvariantCulture, $"recording ink on: {width}x{height}"));
        }
        catch (Exception error) when (error is InvalidOperationException or ArgumentException)
        {
            // A recording that cannot take ink keeps recording its clean frames; annotating itself
            // continues.
            AnnotateTrace.Write("recording ink failed: " + error);
        }
    }

    private void EndRecording(RecordInkFrameSource output, AnnotationWorkspaceBinding? binding)
    {
        // The recording is switched back to clean frames before the decorator is released, so it
        // never reads a disposed one.
        output.UseInk(null);
        if (!_inkFrames.Remove(output, out var frame)) return;
        // Without a live binding the decorator is disposed directly.
        if (binding is { } live) live.ReleaseFrames(frame);
        else frame.Dispose();
    }


    /// <summary>Hands a presented scene to the session before that scene is composed.</summary>
    public void Shown(DisplayList list)
    {
        if (!IsActive || list is null || _binding is not { } binding) return;
        using var region = AnnotateTrace.Region("Shown", 2d);
        binding.SceneShown(list);
    }

    /// <summary>Discards the in-flight gesture without changing the deck.</summary>
    public void CancelInput()
    {
        if (!IsActive) return;
        foreach (var slot in _slots) slot.CancelInput();
    }

    /// <summary>Toolbar dismissal (Esc) — exits annotating and keeps the presentation.</summary>
    internal void Dismissed() => Exit("tool dismissed (Esc)");

    internal void Faulted(Exception error) => Exit("render fault: " + error.GetType().Name);

    private bool TryDeckSize(out double width, out double height)
    {
        width = height = 0;
        foreach (var slot in _slots)
            if (slot.Slide is FrameworkElement { Width: var w, Height: var h } &&
                double.IsFinite(w) && double.IsFinite(h) && w > 1 && h > 1)
            {
                width = w;
                height = h;
                return true;
            }
        return false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Exit("dispose");
        // Cleared after Exit so Exit can still unwrap slots and end recordings.
        _recordings.Clear();
        _slots.Clear();
    }

    /// <summary>One audience surface with its ink surface over it.</summary>
    private sealed class Slot
    {
        private readonly bool _interactive;
        private readonly Grid _holder = new();
        private AnnotationInputSurface? _ink;
        private PresentAnnotateMode? _owner;

        public Slot(Viewbox stage, UIElement slide, bool interactive)
        {
            Stage = stage;
            Slide = slide;
            _interactive = interactive;
            // Must reparent. Adding a child that already has a parent throws.
            stage.Child = null;
            _holder.Children.Add(slide);
            stage.Child = _holder;
        }

        public Viewbox Stage { get; }
        public UIElement Slide { get; }

        public void Wrap(AnnotationWorkspaceBinding binding, PresentAnnotateMode owner)
        {
            // Wrapping twice is a no-op so Register and Enter can both reach the same slot.
            if (_ink is not null) return;
            using var region = AnnotateTrace.Region("Slot.Wrap", 0d);
            long t = AnnotateTrace.Start();
            var ink = new AnnotationInputSurface(Slide, binding.Session, _interactive, false, false, false);
            AnnotateTrace.Span("wrap: ink surface constructed", t, 0d, "");
            try
            {
                _ink = ink;
                _owner = owner;
                binding.AttachInput(ink);
                ink.ToolsDismissed += OnDismissed;
                ink.RenderFaulted += OnRenderFaulted;
                // Only interactive surfaces take keyboard focus; others show the ink alone.
                if (_interactive) ink.Loaded += FocusOnce;
                t = AnnotateTrace.Start();
                _holder.Children.Add(ink);
                AnnotateTrace.Span("wrap: ink surface added over the slide", t, 0d, "");
            }
            catch
            {
                // A half-done wrap is undone before the failure is passed on.
                _ink = null;
                _owner = null;
                ink.ToolsDismissed -= OnDismissed;
                ink.RenderFaulted -= OnRenderFaulted;
                // Removing a handler never added is harmless, so cleanup does not track how far
                // the wrap got.
                ink.Loaded -= FocusOnce;
                _holder.Children.Remove(ink);
                ink.Dispose();
                throw;
            }
        }

        private static void FocusOnce(object sender, RoutedEventArgs args)
        {
            var ink = (AnnotationInputSurface)sender;
            // Detached first so later reloads of the same surface do not steal focus again.
            ink.Loaded -= FocusOnce;
            // Without focus the surface draws but receives no keys.
            ink.Focus(FocusState.Programmatic);
        }

        public void Unwrap()
        {
            var ink = _ink;
            if (ink is null) return;
            using var region = AnnotateTrace.Region("Slot.Unwrap", 0d);
            // State is cleared before disposal so relayed events that arrive afterwards find no
            // owner.
            _ink = null;
            _owner = null;
            ink.ToolsDismissed -= OnDismissed;
            ink.RenderFaulted -= OnRenderFaulted;
            ink.Loaded -= FocusOnce;
            long t = AnnotateTrace.Start();
            _holder.Children.Remove(ink);
            AnnotateTrace.Span("unwrap: ink surface removed (unloaded)", t, 0d, "");
            t = AnnotateTrace.Start();
            ink.Dispose();
            AnnotateTrace.Span("unwrap: ink surface disposed", t, 0d, "");
        }

        public void CancelInput() => _ink?.CancelInput();

        /// <summary>Tool dismissal (Esc) is relayed to the mode on the stage's UI thread.</summary>
        private void OnDismissed()
        {
            // The owner is captured now because Unwrap may clear it before the posted callback
            // runs.
            var owner = _owner;
            UiDispatch.Post(Stage.DispatcherQueue, () => owner?.Dismissed());
        }

        /// <summary>Render faults are relayed on the stage's UI thread, like the dismissal event.</summary>
        private void OnRenderFaulted(Exception error)
        {
            var owner = _owner;
            // Posting keeps Exit off the render path that raised the fault, avoiding teardown of
            // the surface inside its own callback.
            UiDispatch.Post(Stage.DispatcherQueue, () => owner?.Faulted(error));
        }
    }
}
