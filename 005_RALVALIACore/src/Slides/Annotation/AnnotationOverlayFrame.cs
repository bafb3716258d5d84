namespace RALVALIA.Core.Slides.Annotation;

/// <summary>Immutable composition frame.</summary>
public sealed record AnnotationOverlayFrame
{
    /// <summary>
    /// Set only through CreateLive's initializer; it decides whether SetLiveState and
    /// SetWetInkVisible may mutate this frame.
    /// </summary>
    private bool _isLive;

    /// <summary>Creates a complete composition frame.</summary>
    public AnnotationOverlayFrame(
        AnnotationRenderFrame ink,
        IReadOnlyList<AnnotationPoint> wetPoints,
        AnnotationColor wetColor,
        double wetWidth,
        AnnotationPointerEffect effect,
        AnnotationPoint? pointer,
        IReadOnlyList<AnnotationPoint> laserTrail,
        double timestamp,
        bool reduceMotion = false,
        bool highContrast = false,
        bool isVisible = true,
        long epoch = 0,
        AnnotationPoint? predictedTip = null,
        IReadOnlyList<AnnotationPlayfulEffect>? playfulEffects = null,
        bool wetInkVisible = true,
        AnnotationMarkKind wetKind = AnnotationMarkKind.Raw)
    {
        // The three required inputs are checked before any copy, so a null list fails with a clear
        // argument error instead of inside the spread.
        ArgumentNullException.ThrowIfNull(ink);
        ArgumentNullException.ThrowIfNull(wetPoints);
        ArgumentNullException.ThrowIfNull(laserTrail);
        Ink = ink;
        // The points are copied into a new array, so a caller that keeps adding to its own list
        // cannot change a frame it has already handed off.
        WetPoints = Array.AsReadOnly([.. wetPoints]);
        WetColor = wetColor;
        WetWidth = wetWidth;
        Effect = effect;
        Pointer = pointer;
        LaserTrail = Array.AsReadOnly([.. laserTrail]);
        Timestamp = timestamp;
        ReduceMotion = reduceMotion;
        HighContrast = highContrast;
        IsVisible = isVisible;
        Epoch = epoch;
        PredictedTip = predictedTip;
        WetInkVisible = wetInkVisible;
        WetKind = wetKind;
        // Each effect is re-created with copied Path and StrokeBreaks, so later changes to the
        // caller's effect lists do not reach this frame; a null list gives an empty list.
        PlayfulEffects = Array.AsReadOnly([.. playfulEffects?.Select(CloneEffect) ?? []]);
    }

    /// <summary>Creates a mutable frame owned by its engine and renderer.</summary>
    public static AnnotationOverlayFrame CreateLive(
        AnnotationRenderFrame ink,
        IReadOnlyList<AnnotationPoint> wetPoints,
        IReadOnlyList<AnnotationPoint> laserTrail,
        IReadOnlyList<AnnotationPlayfulEffect> playfulEffects)
    {
        ArgumentNullException.ThrowIfNull(wetPoints);
        ArgumentNullException.ThrowIfNull(laserTrail);
        ArgumentNullException.ThrowIfNull(playfulEffects);
        // The shared constructor is reused only to fill the fixed fields; its copies of the empty
        // lists are then replaced by the caller's lists, so later changes the engine makes to
        // those lists show up in this frame without a new allocation.
        return new AnnotationOverlayFrame(
            ink,
            [],
            default,
            3,
            AnnotationPointerEffect.None,
            null,
            [],
            0,
            isVisible: true,
            playfulEffects: null)
        {
            _isLive = true,
            WetPoints = wetPoints,
            LaserTrail = laserTrail,
            PlayfulEffects = playfulEffects
        };
    }

    /// <summary>Updates small presentation state in a borrowed frame without cloning geometry.</summary>
    public void SetLiveState(
        AnnotationRenderFrame ink,
        AnnotationColor color,
        double width,
        AnnotationPointerEffect effect,
        AnnotationPoint? pointer,
        double timestamp,
        bool reduceMotion,
        bool highContrast,
        bool isVisible,
        long epoch,
        AnnotationPoint? predictedTip)
    {
        // Only frames made by CreateLive may change; a frame built by the constructor keeps the
        // values it was given.
        if (!_isLive) throw new InvalidOperationException("Only a borrowed frame can be updated.");
        // Ink is not null-checked here, unlike in the constructor; the geometry lists are never
        // replaced, only the small state values.
        Ink = ink;
        WetColor = color;
        WetWidth = width;
        Effect = effect;
        Pointer = pointer;
        Timestamp = timestamp;
        ReduceMotion = reduceMotion;
        HighContrast = highContrast;
        IsVisible = isVisible;
        Epoch = epoch;
        PredictedTip = predictedTip;
    }

    /// <summary>Changes the base frame when a preview borrows its canvas.</summary>
    public void SetWetInkVisible(bool visible, AnnotationMarkKind kind = AnnotationMarkKind.Raw)
    {
        // Same rule as SetLiveState: this only flips flags on a borrowed frame and leaves its
        // geometry alone.
        if (!_isLive) throw new InvalidOperationException("Only a borrowed frame can be updated.");
        WetInkVisible = visible;
        WetKind = kind;
    }

    /// <summary>Committed-ink composition portion of the frame.</summary>
    public AnnotationRenderFrame Ink { get; private set; }
    /// <summary>Active wet stroke points.</summary>
    public IReadOnlyList<AnnotationPoint> WetPoints { get; private set; }
    /// <summary>Active wet-ink color.</summary>
    public AnnotationColor WetColor { get; private set; }
    /// <summary>Active wet-ink width.</summary>
    public double WetWidth { get; private set; }
    /// <summary>Pointer effect to render.</summary>
    public AnnotationPointerEffect Effect { get; private set; }
    /// <summary>Current pointer position.</summary>
    public AnnotationPoint? Pointer { get; private set; }
    /// <summary>Recent laser-trail points.</summary>
    public IReadOnlyList<AnnotationPoint> LaserTrail { get; private set; }
    /// <summary>Monotonic effect timestamp in seconds.</summary>
    public double Timestamp { get; private set; }
    /// <summary>Whether nonessential motion should be reduced.</summary>
    public bool ReduceMotion { get; private set; }
    /// <summary>Whether contrast should be increased.</summary>
    public bool HighContrast { get; private set; }
    /// <summary>Whether this frame should be rendered at all.</summary>
    public bool IsVisible { get; private set; }
    /// <summary>Monotonic frame epoch.</summary>
    public long Epoch { get; private set; }
    /// <summary>Predicted tip used for visual continuity.</summary>
    public AnnotationPoint? PredictedTip { get; private set; }
    /// <summary>Whether the base frame includes the active wet stroke.</summary>
    public bool WetInkVisible { get; private set; }
    /// <summary>Effect kind corresponding to the visible base frame.</summary>
    public AnnotationMarkKind WetKind { get; private set; }
    /// <summary>Persistent playful effects to composite.</summary>
    public IReadOnlyList<AnnotationPlayfulEffect> PlayfulEffects { get; private set; }

    /// <summary>
    /// A shallow "with" copy would still share Path and StrokeBreaks with the caller, so both lists
    /// are copied; a null StrokeBreaks stays null.
    /// </summary>
    private static AnnotationPlayfulEffect CloneEffect(AnnotationPlayfulEffect effect) => effect with
    {
        Path = Array.AsReadOnly([.. effect.Path]),
        StrokeBreaks = effect.StrokeBreaks is null ? null : Array.AsReadOnly([.. effect.StrokeBreaks])
    };

}
