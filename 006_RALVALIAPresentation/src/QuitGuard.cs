using RALVALIA.Core;

namespace RALVALIA.Presentation;

/// <summary>
/// FF-0596: ending the program mid-reading asks first, because ending ends the talk.
/// </summary>
public static class QuitGuard
{
    /// <summary>Only the opening, a reading, or a paused reading needs the question.</summary>
    public static bool NeedsConfirmation(TalkStage stage) =>
        stage is TalkStage.Opening or TalkStage.Reading or TalkStage.Paused;
}

/// <summary>
/// FF-0597: the reason an end-of-session exit is named by, read from the end-session flags.
/// </summary>
public static class SystemQuit
{
    /// <summary>ENDSESSION_CLOSEAPP.</summary>
    public const uint EndSessionCloseApp = 0x00000001u;

    /// <summary>ENDSESSION_CRITICAL.</summary>
    public const uint EndSessionCritical = 0x40000000u;

    /// <summary>ENDSESSION_LOGOFF.</summary>
    public const uint EndSessionLogoff = 0x80000000u;

    /// <summary>
    /// A logoff is named first; otherwise, with CLOSEAPP clear it is a shutdown, and with it
    /// set the application was asked to close.
    /// </summary>
    public static string ReasonFor(uint endSessionFlags)
    {
        // A logoff wins over CLOSEAPP: flags 0x80000001 give "logout"; 0x1 gives "close_app"; 0 or
        // 0x40000000 alone give "shutdown".
        if ((endSessionFlags & EndSessionLogoff) != 0)
        {
            return "logout";
        }
        return (endSessionFlags & EndSessionCloseApp) == 0
            ? "shutdown"
            : "close_app";
    }
}

/// <summary>
/// FF-0870/FF-0871/FF-0872: window-reveal protocol.
///
///   Show  → WaitingForFrame (a Show while not Hidden is ignored).
///   FirstTick hold: the first tick → Drawn + Uncloak.
///   Otherwise the second tick → WaitingForCommit + RequestCommit.
///   First commit → back to WaitingForFrame for one more tick.
///   Second commit OR 3 s deadline → Drawn + Uncloak.
///   Hide after Drawn → Hidden + Cloak.
/// </summary>
public sealed class WindowRevealRule
{
    /// <summary>The cap on the wait: a hung commit still ends in Drawn.</summary>
    public static readonly TimeSpan Deadline = TimeSpan.FromSeconds(3);

    /// <summary>Display ticks before the commit is requested.</summary>
    public const int TicksBeforeCommit = 2;

    /// <summary>Commits before the reveal (FF-0872).</summary>
    public const int CommitsBeforeReveal = 2;

    private int _ticks;
    private int _commits;
    private double _deadline;
    private RevealHold _hold;

    /// <summary>Settable only while Hidden.</summary>
    public RevealHold Hold
    {
        get => _hold;
        // A value assigned while a reveal is in progress is dropped silently, so the hold cannot
        // change partway through.
        set { if (Stage == RevealStage.Hidden) { _hold = value; } }
    }

    public RevealStage Stage { get; private set; }

    /// <summary>Veiled is everything before Drawn, including Hidden.</summary>
    public bool Veiled => Stage != RevealStage.Drawn;

    public int DeadlineReveals { get; private set; }

    public RevealStep OnShown(double now)
    {
        if (Stage != RevealStage.Hidden)
        {
            return RevealStep.None;
        }

        Stage = RevealStage.WaitingForFrame;
        _ticks = 0;
        _commits = 0;
        // The deadline is absolute seconds on the caller's clock: Show at now = 10.0 reveals by
        // 13.0 whatever the ticks or commits do.
        _deadline = now + Deadline.TotalSeconds;
        return RevealStep.None;
    }

    public RevealStep OnHidden()
    {
        // Cloak is asked for only when the window had been uncloaked; hiding during the wait just
        // resets the stage.
        bool wasDrawn = Stage == RevealStage.Drawn;
        Stage = RevealStage.Hidden;
        return wasDrawn ? RevealStep.Cloak : RevealStep.None;
    }

    public RevealStep OnTick(double now)
    {
        switch (Stage)
        {
            case RevealStage.WaitingForFrame:
                // The deadline is checked before the hold, so a late first tick still counts as a
                // deadline reveal.
                if (now >= _deadline)
                {
                    return ElapseDeadline();
                }

                if (_hold == RevealHold.FirstTick)
                {
                    // One tick is the proxy for one composed frame.
                    Stage = RevealStage.Drawn;
                    return RevealStep.Uncloak;
                }

                // With TicksBeforeCommit = 2 the first tick returns None and the second requests
                // the commit.
                if (++_ticks < TicksBeforeCommit)
                {
                    return RevealStep.None;
                }

                Stage = RevealStage.WaitingForCommit;
                return RevealStep.RequestCommit;

            case RevealStage.WaitingForCommit:
                return now >= _deadline ? ElapseDeadline() : RevealStep.None;

            default:
                return RevealStep.None;
        }
    }

    public RevealStep OnCommitted()
    {
        if (Stage != RevealStage.WaitingForCommit)
        {
            return RevealStep.None;
        }

        if (++_commits < CommitsBeforeReveal)
        {
            // FF-0872: ride one more frame before revealing.
            Stage = RevealStage.WaitingForFrame;
            // Set to 1, not 0, so a single further tick reaches TicksBeforeCommit and requests the
            // second commit.
            _ticks = 1;
            return RevealStep.None;
        }

        Stage = RevealStage.Drawn;
        return RevealStep.Uncloak;
    }

    /// <summary>
    /// The deadline is also checked from a clock, so a reveal still happens when no ticks arrive.
    /// </summary>
    public RevealStep OnClock(double now)
        => Stage is RevealStage.WaitingForFrame or RevealStage.WaitingForCommit && now >= _deadline
            ? ElapseDeadline()
            : RevealStep.None;

    /// <summary>
    /// The ground colour to ship before Uncloak, as 0x00BBGGRR; <c>null</c> under high contrast.
    /// </summary>
    public static uint? GroundRgb(Core.Settings.ThemeChoice theme, bool systemDark, bool highContrast)
    {
        if (highContrast)
        {
            return null;
        }

        bool dark = theme == Core.Settings.ThemeChoice.Dark
            || (theme == Core.Settings.ThemeChoice.System && systemDark);
        // Mica is passed as unsupported so a solid colour is always returned; 0xFF202020 becomes
        // 0x202020.
        return WindowsBuildRules.MicaFallbackArgb(micaSupported: false, dark, highContrast: false) is { } argb
            ? argb & 0xFFFFFFu   // strip the alpha byte
            : null;
    }

    private RevealStep ElapseDeadline()
    {
        Stage = RevealStage.Drawn;
        DeadlineReveals++;
        return RevealStep.Uncloak;
    }
}

/// <summary>FF-0635 floor and the capture-affinity values the host applies. Presentation imports
/// no native code, so these are the rules the Win32 calls accept rather than the calls themselves.</summary>
public static class WindowsBuildRules
{
    public const int Floor = 17763;

    public const int FirstExcludeFromCaptureBuild = 19041;
    public const int FirstWindows11Build = 22000;

    // WDA_NONE / WDA_MONITOR / WDA_EXCLUDEFROMCAPTURE.
    public const uint AffinityNone = 0;
    public const uint AffinityMonitor = 1;
    public const uint AffinityExcludeFromCapture = 17;

    /// <summary>
    /// Visible or in a remote session: WDA_NONE. Hidden: WDA_MONITOR before the first build
    /// that knows WDA_EXCLUDEFROMCAPTURE, WDA_EXCLUDEFROMCAPTURE from it on.
    /// </summary>
    public static uint CaptureAffinity(int build, bool hidden, bool remoteSession)
    {
        // Non-short-circuit OR; both operands are plain bools, so the result is the same as ||.
        if (!hidden | remoteSession)
        {
            return AffinityNone;
        }

        // Unlike the rim rule, a hidden window on an older build still gets WDA_MONITOR.
        return build < FirstExcludeFromCaptureBuild
            ? AffinityMonitor
            : AffinityExcludeFromCapture;
    }

    /// <summary>
    /// The rim's capture affinity: WDA_EXCLUDEFROMCAPTURE only when hidden, not in a remote
    /// session, and on a build that knows it; WDA_NONE otherwise.
    /// </summary>
    public static uint RimCaptureAffinity(int build, bool hidden, bool remoteSession)
        => hidden && !remoteSession && build >= FirstExcludeFromCaptureBuild
            ? AffinityExcludeFromCapture
            : AffinityNone;

    /// <summary>
    /// The solid fallback ground where Mica is not supported: #FFF3F3F3 light, #FF202020 dark.
    /// <c>null</c> where Mica is supported or under high contrast.
    /// </summary>
    public static uint? MicaFallbackArgb(bool micaSupported, bool dark, bool highContrast)
        => micaSupported || highContrast
            ? null
            : (dark ? 0xFF202020u : 0xFFF3F3F3u);
}
