using System;
using System.Globalization;

namespace RALVALIA.Core.Slides;

/// <summary>
/// How a deck's running time is said: a plain duration such as "45 s",
/// "2 min 5 s" or "3 h 05 min", with Turkish or English units.
/// </summary>
public static class SlidesDurationText
{
    /// <summary>99 hours.</summary>
    public const double SpokenLimitSeconds = 99.0 * 3600.0;

    /// <summary>
    /// Rounds to whole seconds, capped at <see cref="SpokenLimitSeconds"/>;
    /// a non-finite or non-positive value gives 0.
    /// </summary>
    public static int WholeSeconds(double seconds)
    {
        // NaN, infinities, zero and negatives all give 0, so the spoken form shows "0 s" rather
        // than throwing.
        if (!double.IsFinite(seconds) || seconds <= 0) return 0;
        // Capping before the cast keeps the result inside int; 99 h is 356,400 s.
        return (int)Math.Round(
            Math.Min(seconds, SpokenLimitSeconds),
            MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Under a minute, seconds only; under an hour, minutes and any
    /// remaining seconds; from an hour on, hours and rounded minutes, the
    /// minutes padded to two digits.
    /// </summary>
    public static string Spoken(double seconds, CultureInfo? culture = null)
    {
        var unit = UnitsFor(culture ?? CultureInfo.CurrentUICulture);
        var whole = WholeSeconds(seconds);
        if (whole < 60) return $"{Number(whole)} {unit.Second}";
        if (whole < 3600)
        {
            var m = whole / 60;
            var s = whole % 60;
            return s == 0
                ? $"{Number(m)} {unit.Minute}"
                : $"{Number(m)} {unit.Minute} {Number(s)} {unit.Second}";
        }

        // From an hour on, seconds are rounded into minutes: 3,930 s is 65.5 min, which rounds
        // away from zero to 66 and reads "1 h 06 min".
        var totalMinutes =
            (int)Math.Round(whole / 60.0, MidpointRounding.AwayFromZero);
        var hours = totalMinutes / 60;
        // Rounding can carry a whole hour: 7,170 s is 119.5 min, which rounds to 120 and reads "2
        // h" with no minutes.
        var minutes = totalMinutes % 60;
        return minutes == 0
            ? $"{Number(hours)} {unit.Hour}"
            : $"{Number(hours)} {unit.Hour} {(minutes < 10 ? "0" : "")}{Number(minutes)} {unit.Minute}";
    }

    /// <summary>
    /// The spoken duration prefixed with "≈".
    /// </summary>
    public static string Approximately(double seconds, CultureInfo? culture = null) =>
        $"≈ {Spoken(seconds, culture)}";

    private static (string Hour, string Minute, string Second) UnitsFor(
        CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "tr" ? ("sa", "dk", "sn") : ("h", "min", "s");

    /// <summary>
    /// Digits are always invariant, so the number form never changes with the culture and only the
    /// unit words do.
    /// </summary>
    private static string Number(int value) =>
        value.ToString(CultureInfo.InvariantCulture);
}
