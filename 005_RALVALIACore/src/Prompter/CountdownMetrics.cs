namespace RALVALIA.Core.Prompter;

/// <summary>
/// Countdown view constants, all doubles compiled into their callers: opacities between 0 and 1,
/// spacings of 16 and 4 (twice and half the 8-unit BaseGrid), and durations in seconds.
/// </summary>
public static class CountdownMetrics
{
    public const double RevealVeilOpacity = 0.45;

    public const double HintTextOpacity = 0.66;

    public const double LabelTextOpacity = 0.66;

    public const double BaseGrid = 8d;

    public const double ContentSpacing = 16d;

    public const double LabelSpacing = 4d;

    public const double LabelFontSize = 14d;

    public const double HintFontSize = 11d;

    public const double WickHeight = 2d;

    public const double WickSeconds = 1d;

    public const double RevealSeconds = 0.3;

    public const double TickSeconds = 1d;
}
