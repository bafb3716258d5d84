namespace RALVALIA.Presentation.Slides;

/// The canvas' zoom: fitted, or pinned to a fixed scale, with its step and pinch arithmetic.
public readonly record struct SlidesCanvasZoomState
{
    public const double MaxScale = 8;
    /// <summary>A zoom step skips stops closer than this ratio to the current scale.</summary>
    public const double StepRatio = 1.05;
    /// <summary>A scale within this factor of fit counts as fit.</summary>
    public const double FitSnap = 1.02;

    /// <summary>The stops the zoom steps walk through.</summary>
    private static readonly double[] StepScales =
        { 0.25, 0.33, 0.50, 0.67, 0.75, 1.0, 1.25, 1.50, 2.0, 3.0, 4.0, 6.0, 8.0 };

    public static IReadOnlyList<double> Steps => StepScales;

    /// <summary>The stops offered in the zoom menu.</summary>
    private static readonly double[] MenuStops = { 0.50, 1.0, 2.0, 4.0, 8.0 };

    /// <summary>The zoom menu's stops.</summary>
    public static IReadOnlyList<double> MenuScales => MenuStops;

    /// The pinned scale, or <c>null</c> while fitted.
    public double? FixedScale { get; init; }

    public static SlidesCanvasZoomState Fit => default;
    public static SlidesCanvasZoomState ActualSize => At(1.0);
    public static SlidesCanvasZoomState At(double scale) => new() { FixedScale = scale };

    public bool IsFit => FixedScale is null;

    /// Effective scale given the current fit; never below fit nor above <see cref="MaxScale"/>, and a
    /// pinned value inside fit's snap band reads as fit.
    public double EffectiveScale(double fit)
    {
        if (FixedScale is not { } pinned)
        {
            return fit;
        }
        // A pinned scale is clamped into [fit, 8]. When fit exceeds 8, fit wins.
        var scale = Math.Max(fit, Math.Min(pinned, MaxScale));
        // With a fit of 0.5, a pin of 0.51 or less reads as 0.5, since 0.5 × 1.02 = 0.51.
        return scale <= fit * FitSnap ? fit : scale;
    }

    /// Zoom in or out one step. Zooming out back to fit returns to the fit state rather than to a
    /// fixed scale that merely equals it.
    public SlidesCanvasZoomState ZoomedIn(double fit)
    {
        var scale = EffectiveScale(fit);
        // Negated so that a NaN scale also stops here.
        if (!(scale < MaxScale))
        {
            return this;
        }
        foreach (var step in StepScales)
        {
            // The ratio skips stops almost equal to the current scale. From 0.97, 1.0 is skipped
            // because 0.97 × 1.05 ≈ 1.02, so the next stop is 1.25.
            if (step > scale * StepRatio)
            {
                return At(step);
            }
        }
        // Reached when no stop is above scale × 1.05, for example from 7.9.
        return At(MaxScale);
    }

    public SlidesCanvasZoomState ZoomedOut(double fit)
    {
        var scale = EffectiveScale(fit);
        if (!(scale > fit * FitSnap))
        {
            return Fit;
        }
        double? lower = null;
        // Keeps the last and therefore highest stop below scale / 1.05, because the stops are
        // ascending.
        foreach (var step in StepScales)
        {
            if (step < scale / StepRatio)
            {
                lower = step;
            }
        }
        // A stop inside fit's snap band would read as fit anyway, so the state returns to Fit.
        return lower is { } next && next > fit * FitSnap ? At(next) : Fit;
    }

    /// Multiply the current scale, clamped between fit and <see cref="MaxScale"/>, and fall into the
    /// fit state when the result reaches it.
    public SlidesCanvasZoomState Pinched(double factor, double fit)
    {
        if (!double.IsFinite(factor) || factor <= 0)
        {
            return this;
        }
        // The outer Max keeps the range non-empty when fit is above 8.
        var scale = Math.Min(Math.Max(EffectiveScale(fit) * factor, fit), Math.Max(fit, MaxScale));
        return scale <= fit * FitSnap ? Fit : At(scale);
    }

    /// The part of <paramref name="factor"/> the scale bounds allow at <paramref name="current"/>
    /// (see <see cref="Pinched"/>).
    public static double ClampedPinchFactor(double factor, double current, double fit)
    {
        if (!double.IsFinite(factor) || factor <= 0 || !(current > 0))
        {
            return 1;
        }
        // Returns the factor actually applied. At current 4 with fit 0.5, the factor falls within
        // [0.125, 2].
        return Math.Min(Math.Max(factor, fit / current), Math.Max(fit, MaxScale) / current);
    }

    public bool CanZoomIn(double fit) => EffectiveScale(fit) < MaxScale;
    public bool CanZoomOut(double fit) => EffectiveScale(fit) > fit * FitSnap;

    /// Whole percent of the effective scale, or 0 when that scale is not finite.
    public int Percent(double fit)
    {
        var scale = EffectiveScale(fit);
        return double.IsFinite(scale) ? (int)Math.Round(scale * 100, MidpointRounding.AwayFromZero) : 0;
    }

    public string PercentText(double fit)
        => Percent(fit).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// The same reading as spoken text.
    public string SpokenPercent(double fit)
        => Percent(fit).ToString(System.Globalization.CultureInfo.InvariantCulture) + " percent";

    /// The action's result state; any other action returns to fit.
    public SlidesCanvasZoomState After(SlidesCanvasZoomAction action, double fit) => action switch
    {
        SlidesCanvasZoomAction.ZoomIn => ZoomedIn(fit),
        SlidesCanvasZoomAction.ZoomOut => ZoomedOut(fit),
        SlidesCanvasZoomAction.ActualSize => ActualSize,
        _ => Fit,
    };
}
