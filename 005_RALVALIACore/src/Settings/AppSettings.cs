using System.Text.Json.Serialization;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Setup;

namespace RALVALIA.Core.Settings;

/// <summary>The app's saved settings. Each property is one stored setting.</summary>
public sealed record AppSettings
{
    public const double MinTextSize = 14;
    public const double MaxTextSize = 72;
    public const double DefaultTextSize = 26;
    public const int MinLines = 2;
    public const int MaxLines = 6;

    /// <summary>How wide the sidebar may be.</summary>
    public const double MinSidebarWidth = 240;
    public const double MaxSidebarWidth = 320;
    public const double DefaultSidebarWidth = 264;

    /// <summary>
    /// The sidebar width starts at 264 here rather than in an initializer; Normalized still clamps
    /// whatever is loaded into the 240-320 range.
    /// </summary>
    public AppSettings() => SidebarWidth = DefaultSidebarWidth;

    /// <summary>The smallest width and height stored window bounds may have.</summary>
    private const int SmallestWindowSide = 200;

    public double TextSize { get; set; } = DefaultTextSize;
    /// <summary>
    /// Normalized keeps Lines between 2 and 6, so a stored 0 or 10 is read back as 2 or 6.
    /// </summary>
    public int Lines { get; set; } = 3;
    public PrompterStyle Style { get; set; } = PrompterStyle.FullScreen;
    public bool Mirror { get; set; }
    public ThemeChoice Theme { get; set; } = ThemeChoice.System;
    public bool HideFromScreenSharing { get; set; } = true; // RALVALIA: prompter windows are capture-protected by default.
    public bool ShowInNotificationArea { get; set; } = true; // RALVALIA: the notification area icon is on by default.

    public string? MicrophoneId { get; set; }

    /// <summary>Whether the first-launch walkthrough has been completed.</summary>
    public bool WelcomeDone { get; set; }

    /// <summary>Whether the one-time coaching for the first prompter line has been shown.</summary>
    public bool FirstPrompterLineDone { get; set; }

    /// <summary>The version and date of the one-time consent to the Smart Slides feature.</summary>
    public string? SmartSlidesConsentVersion { get; set; }
    public DateTimeOffset? SmartSlidesConsentDate { get; set; }

    /// <summary>Whether the one-time update consent has been shown, whether updates install
    /// automatically, and when updates were last checked.</summary>
    public bool UpdateConsentShown { get; set; }
    public bool AutomaticUpdates { get; set; } = true;
    public DateTimeOffset? LastUpdateCheck { get; set; }

    /// <summary>The exact update version that was skipped.</summary>
    public string? SkippedUpdateVersion { get; set; }
    public string? UpdateOfferedVersion { get; set; } // The version already offered.
    public string? InstallOnQuitVersion { get; set; } // Install this update when RALVALIA quits.

    /// <summary>Whether RALVALIA may learn from practice runs.</summary>
    public bool LearnsFromPracticeRuns { get; set; } = true;

    /// <summary>The global shortcuts RALVALIA registers.</summary>
    public GlobalShortcutSet GlobalShortcuts { get; set; } = new();

    /// <summary>How long the countdown is before the practice run begins.</summary>
    public int CountdownSeconds { get; set; }

    /// <summary>
    /// Derived from CountdownSeconds on each read, so it is left out of settings.json and only the
    /// seconds are stored.
    /// </summary>
    [JsonIgnore]
    public CountdownChoice CountdownChoice => CountdownChoices.Stored(CountdownSeconds);

    /// <summary>The window's last position and size.</summary>
    public WindowBounds? WindowBounds { get; set; }

    /// <summary>Whether the window was maximized.</summary>
    public bool WindowMaximized { get; set; }

    /// <summary>How wide the sidebar is, clamped to 240-320 px by <see cref="Normalized"/>.</summary>
    public double SidebarWidth { get; set; }

    /// <summary>The page settings shows, by name so settings.json survives the enum changing.</summary>
    public string? SettingsPage { get; set; }

    /// <summary>Whether the app uses a dyslexia-friendly typeface.</summary>
    public bool DyslexiaFriendlyText { get; set; }
    public bool PrompterIncreaseContrast { get; set; }
    public bool RalvaliaCameraEnabled { get; set; }
    public bool SaveReadingLogs { get; set; }

    public bool AutomaticCrashReports { get; set; }

    /// <summary>
    /// Settings files that lack this value load as Light, the compact model.
    /// </summary>
    public ModelTierPreference SpeechModel { get; set; } = ModelTierPreference.Light;

    /// <summary>Returns a copy with every size pulled into its allowed range and window bounds
    /// that are too small dropped.</summary>
    public AppSettings Normalized()
    {
        // The with-expression copies every other setting unchanged, so settings added later are
        // kept; only the listed ones are pulled into range. A text size of 80.4 becomes 72, and
        // 13.6 rounds to 14.
        var copy = this with
        {
            TextSize = Math.Clamp(Math.Round(TextSize), MinTextSize, MaxTextSize),
            Lines = Math.Clamp(Lines, MinLines, MaxLines),
            CountdownSeconds = CountdownChoices.Seconds(CountdownChoices.Stored(CountdownSeconds)),
            SidebarWidth = Math.Clamp(Math.Round(SidebarWidth), MinSidebarWidth, MaxSidebarWidth),
        };
        // Bounds are kept only when both sides are at least 200, so a stored window of 150 by 600
        // is dropped and the window falls back to its default placement.
        copy.WindowBounds = WindowBounds is { } bounds && bounds.Width >= SmallestWindowSide && bounds.Height >= SmallestWindowSide
            ? WindowBounds
            : null;
        // The original record is left unchanged; callers must use the returned copy.
        return copy;
    }

    /// <summary>Mirroring affects only the full-screen display.</summary>
    [JsonIgnore]
    public bool MirrorActive => Mirror && Style == PrompterStyle.FullScreen;
}

/// <summary>
/// The home window's restored position and size in pixels, with the monitor scale they were
/// saved at; a Scale of 0 means the scale is unknown.
/// </summary>
public sealed record WindowBounds(int X, int Y, int Width, int Height)
{
    public double Scale { get; init; }
}
