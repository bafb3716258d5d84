/*
 * Supplies the licensing screens' wording and formats remaining trial time and free time. The
 * language-aware members use Latvian when the given language, or else the current UI culture's
 * two-letter name, is "lv", and English otherwise. The plain constants and the duration lines are
 * English only. Durations are shown as whole days or as hours and minutes, never as a clock.
 */
using System.Globalization;

namespace RALVALIA.Core.Licensing;

/// <summary>The free-time clock's user-facing wording.</summary>
public static class FreeTimeCopy
{
    public const string NeedsConnection =
        "Connect to confirm this PC's trial, then choose Start Prompter.";

    public const string SetupTitle = "Your trial needs an online check.";

    /// <summary>
    /// A passed language overrides the UI culture, and the match with "lv" is exact and
    /// case-sensitive.
    /// </summary>
    public static string NewTrialsLimitedTitle(string? language = null) =>
        (language ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) == "lv"
            ? "Šajā tīklā šodien sākts pārāk daudz jaunu bezmaksas izmēģinājumu."
            : "Too many new free trials started on this network today.";

    public static string NewTrialsLimitedLine(string? language = null) =>
        (language ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) == "lv"
            ? "Mēģiniet vēlreiz rīt vai ievadiet licences atslēgu."
            : "Try again tomorrow, or enter a licence key.";

    public static string TrialLine(TimeSpan left, string? language = null)
    {
        var lv = (language ?? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) == "lv";
        // Zero or negative time reads as ended, and the English text reuses UsedUpLine so it
        // matches the tray line.
        if (left <= TimeSpan.Zero)
        {
            return lv ? "Izmēģinājums ir beidzies" : UsedUpLine;
        }

        // Exactly one day left still counts as "today".
        if (left <= TimeSpan.FromDays(1))
        {
            return lv ? "Izmēģinājums beidzas šodien" : "Trial ends today";
        }

        // Here left is more than a day, so the ceiling is at least 2 and the plural wording always
        // fits. For example, 1 day 1 hour becomes 2.
        var days = (int)Math.Ceiling(left.TotalDays);
        return lv ? $"Izmēģinājums: atlikušas {days} dienas" : $"Trial: {days} days left";
    }

    /// <summary>Button wording; translated because it renders the same way.</summary>
    public static string GetLicence =>
        (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) == "lv"
            ? "Iegādāties licenci"
            : "Get a licence";

    private const string LeftPrefix = "Free time left: ";
    public const string UsedUpTitle = "Your 7-day trial has ended.";
    public const string UsedUpText = "Enter your license key or buy RALVALIA.";
    public const string EnterKey = "Enter License Key";
    public const string Buy = "Buy RALVALIA";
    public const string NotNow = "Not Now";
    public const string UsedUpLine = "Trial ended";

    /// <summary>A human duration, never a clock: "1 h 30 min", "45 min", "under 1 min".</summary>
    /// <remarks>Ticks, not <see cref="TimeSpan.TotalSeconds"/>: a floating total can round a
    /// ragged timer up across the hour and show "2 h 0 min" five seconds early.</remarks>
    public static string Duration(TimeSpan span)
    {
        // Anything under a minute, including zero or negative, gives this fixed text.
        if (span < TimeSpan.FromMinutes(1))
        {
            return "under 1 min";
        }

        // Integer division truncates, so 1 h 59 min 59 s becomes 119 minutes, shown as "1 h 59
        // min".
        var minutes = span.Ticks / TimeSpan.TicksPerMinute;
        var hours = minutes / 60;
        minutes %= 60;
        // For example, 90 minutes gives "1 h 30 min" and 120 gives "2 h". The invariant culture
        // keeps the digits the same in every locale.
        return hours == 0 ? string.Create(CultureInfo.InvariantCulture, $"{minutes} min")
            : minutes == 0 ? string.Create(CultureInfo.InvariantCulture, $"{hours} h")
            : string.Create(CultureInfo.InvariantCulture, $"{hours} h {minutes} min");
    }

    /// <summary>The tray's countdown line.</summary>
    public static string LeftLine(TimeSpan left) =>
        left > TimeSpan.Zero ? LeftPrefix + Duration(left) : UsedUpLine;

    /// <summary>The low-time notice's one line.</summary>
    public static string LowLine(TimeSpan left) => Duration(left) + " of free time left.";
}
