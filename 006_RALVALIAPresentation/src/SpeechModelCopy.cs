using System;
using System.Collections.Generic;
using System.Globalization;
using RALVALIA.Core.Setup;

namespace RALVALIA.Presentation;

/// <summary>
/// The speech model's copy in one place, so the settings page shows exactly these strings.
/// </summary>
public static class SpeechModelCopy
{
    /// <summary>The field's label text.</summary>
    public const string Title = "Speech model";

    /// <summary>The field's help text.</summary>
    public const string Help = "Automatic picks the model this computer can follow you with.";

    /// <summary>The model choices and the measure button.</summary>
    public const string Automatic = "Automatic (recommended)";
    public const string Standard = "Standard";
    public const string Light = "Light (for slower computers)";
    public const string MeasureAgain = "Measure Again";

    /// <summary>What the page says before the first measure exists, and the computer's warnings.</summary>
    public const string NotMeasured = "Not measured yet.";
    public const string Tight = "This computer is close to its limit. Close busy apps for the best following.";
    public const string TooSlow = "This computer may be too slow for RALVALIA to follow every word.";

    /// <summary>The warning's sentence, or null when there is no warning.</summary>
    public static string? Warning(ModelTierWarning warning) => warning switch
    {
        ModelTierWarning.Tight => Tight,
        ModelTierWarning.TooSlow => TooSlow,
        _ => null,
    };

    /// <summary>
    /// One line of what the page knows: the speeds the measure found, and the date it was measured on.
    /// </summary>
    public static string Measured(ModelTierRecord? record, IFormatProvider? culture = null)
    {
        // Null culture falls back to the current culture, so formatting always has one.
        culture ??= CultureInfo.CurrentCulture;
        // Returns the not-measured line when the record is null or has neither speed; past this
        // point the record is non-null.
        if (record?.StandardBenchSpeed is null && record?.LightBenchSpeed is null) return NotMeasured;

        var parts = new List<string>();
        if (record.StandardBenchSpeed is double standard)
            parts.Add(string.Format(culture, "standard model {0:0.0}x real time", standard));
        if (record.LightBenchSpeed is double light)
            parts.Add(string.Format(culture, "light model {0:0.0}x real time", light));

        // The date is the short date pattern in local time, left out when unknown.
        string measuredOn = record.MeasuredAt is DateTimeOffset at
            ? " on " + at.LocalDateTime.ToString("d", culture) : "";

        // With both speeds, e.g. "Measured on this computer: standard model 2.3x real time; light
        // model 4.1x real time".
        return "Measured on this computer" + measuredOn + ": " + string.Join("; ", parts);
    }
}
