namespace RALVALIA.Core.Reading;

/// <summary>
/// One sentence, exactly two readers: the reading stage owns it during
/// start/read/hold/pause/finish/unable, the home window while it is visible.
///
/// These rules answer the coexisting-owner cases before any UI exists, so the
/// app cannot reintroduce competing banners.
/// </summary>
public static class ReadingStatusOwnership
{
    /// <summary>Which host renders the sentence right now, or null when none does.</summary>
    /// <param name="stageVisible">The reading stage window exists on screen.</param>
    /// <param name="homeVisible">The home window exists on screen.</param>
    public static ReadingStatusHost? Owner(ReadingStatus status, bool stageVisible, bool homeVisible)
    {
        // Rule order matters: Starting on the stage yields null even if the home window is
        // visible.
        ArgumentNullException.ThrowIfNull(status);

        // The stage's first frame is not a resting place for either banner.
        if (stageVisible && status.Kind == ReadingStatusKind.Starting) return null;
        // Reading in progress, holding, paused, finishing, blocked: the stage.
        if (stageVisible && status.StageOwnsStatus) return ReadingStatusHost.Stage;
        // Everything else while the home window shows.
        if (homeVisible) return ReadingStatusHost.Home;
        // A refused start still shows on the stage.
        if (stageVisible && status.Kind == ReadingStatusKind.UnableToStart) return ReadingStatusHost.Stage;
        // Reached when no window shows, or the stage shows a status it does not own and the home
        // window is hidden.
        return null;
    }

    /// <summary>
    /// The menu bar mirrors the sentence only when no window shows it, so a
    /// listener who moved on still sees the reading state.
    /// </summary>
    public static bool MenuCarriesStatus(ReadingStatus status, bool hostShowsIt)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Only live statuses are mirrored, so ended or idle states never linger in the menu bar.
        return status.IsLive && !hostShowsIt;
    }
}

/// <summary>
/// Spoken feedback only for transitions and serious states — never every echo
/// or progress step.
/// </summary>
public static class ReadingStatusAnnouncements
{
    /// <summary>
    /// Used by the away paths; differs from the local list in Announcement, which has DisplayIssue
    /// instead of VoiceRevoked.
    /// </summary>
    public static IReadOnlyList<ReadingStatusKind> UrgentWhileAway { get; } =
    [
        ReadingStatusKind.Interrupted,
        ReadingStatusKind.MicrophoneOff,
        ReadingStatusKind.UnableToStart,
        ReadingStatusKind.VoiceRevoked
    ];

    /// <summary>
    /// The line to speak for <paramref name="next"/>, or null to stay silent.
    /// Ambient lines are spoken only while the app is active (<paramref name="appActive"/>).
    /// </summary>
    /// <param name="voiceOver">A screen reader is running: urgent states speak even when the app is not active.</param>
    public static string? Announcement(ReadingStatus previous, ReadingStatus next, bool toggle,
                                       bool appActive, bool voiceOver = false)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(next);

        // Kinds whose wording can change in place; a same-kind update to these speaks again when
        // its spoken words differ.
        ReadingStatusKind[] urgentWhileAway =
        [
            ReadingStatusKind.UnableToStart,
            ReadingStatusKind.Interrupted,
            ReadingStatusKind.MicrophoneOff,
            ReadingStatusKind.DisplayIssue
        ];
        if (previous.Kind == next.Kind
            && !(Array.Exists(urgentWhileAway, kind => kind == next.Kind)
                 && previous.Spoken != next.Spoken))
        {
            return null; // silent on a repeat; words that updated in place repeat on purpose
        }

        // Checked after the repeat rule, so even a toggle is silent when the kind and words are
        // unchanged.
        if (toggle) return next.Spoken; // explicit user action: always heard
        if (IsUrgentForVoiceOver(next.Kind, voiceOver))
            return next.Spoken;
        // Urgent states already returned above when a screen reader runs; everything else needs
        // both Announces and an active app.
        return (next.Announces && appActive) ? next.Spoken : null; // ambient lines only while the app is active
    }

    /// <summary>
    /// Away from the app, only a session-blocking state may interrupt, and
    /// only for screen-reader users.
    /// </summary>
    public static bool IsUrgentForVoiceOver(ReadingStatusKind kind, bool voiceOver) =>
        voiceOver && UrgentWhileAway.Contains(kind);

    /// <summary>
    /// The line to speak while the app is not active, or null when the screen
    /// reader is off or the state is not urgent.
    /// </summary>
    public static string? AwayAnnouncement(ReadingStatus previous, ReadingStatus next, bool voiceOver)
    {
        ArgumentNullException.ThrowIfNull(next);
        // Screen reader off or a non-urgent kind stays silent away from the app.
        if (!voiceOver || !UrgentWhileAway.Contains(next.Kind)) return null;
        // Passing appActive true lets the repeat and Announces rules decide; voiceOver false keeps
        // the urgency check from short-cutting the repeat rule.
        return Announcement(previous, next, toggle: false, appActive: true, voiceOver: false);
    }
}
