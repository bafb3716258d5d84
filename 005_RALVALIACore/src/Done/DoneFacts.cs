namespace RALVALIA.Core.Done;

/// <summary>
/// The plain facts about a finished run that the finish screen reads: the script title, the
/// right-side timing read-outs, the session and pace-learning state, the licence second check
/// and the activation claims. The finish window reads it as it stands and does no arithmetic
/// of its own, so the same object always means the same words.
/// </summary>
/// <remarks>
/// Immutable and built from plain data only. <see cref="PaceLearningKept"/> defaults to
/// <c>true</c> and <see cref="SecondCheck"/> defaults to
/// <see cref="RALVALIA.Core.Licensing.SecondCheck.Absent"/>.
/// </remarks>
public sealed record DoneFacts
{
    /// <summary>The script's own title, or <see langword="null"/> when none is known.</summary>
    public string? ScriptTitle { get; init; }

    // ----------------------------------------------------------------------------- the right side
    /// <summary>How many times the run followed a skip over.</summary>
    public int FollowedSkips { get; init; }
    /// <summary>The chosen talk time in seconds, or <see langword="null"/> when no time box was set.</summary>
    public double? TargetSeconds { get; init; }
    /// <summary>The time the auto-scroll actually spent on the script, or <see langword="null"/> when not measured.</summary>
    public double? TimedScrollSeconds { get; init; }
    /// <summary>The score behind the stars &#183; nothing when unmeasured.</summary>
    public ReviewMetrics? FinishMetrics { get; init; }

    // ------------------------------------------------------------------------------ the left side
    /// <summary>The session: how long the speaker actually talked &#183; nothing when unknown.</summary>
    public double? TalkSeconds { get; init; }
    /// <summary>How many pace observations this run contributed.</summary>
    public int PaceObservations { get; init; }
    /// <summary>Whether the pace learning has been personalized.</summary>
    public bool PacePersonalized { get; init; }
    /// <summary>Whether <b>Keep adjusting my pace</b> is on &#183; defaults to <c>true</c>.</summary>
    public bool PaceLearningKept { get; init; } = true;
    /// <summary>Whether the finish line offers to check the setup.</summary>
    public bool OffersSetupCheck { get; init; }
    /// <summary>The activation claims the final card reads &#183; null before activation.</summary>
    public RALVALIA.Core.Licensing.LicenseClaims? Claims { get; init; }
    /// <summary>The state of the licence second check.</summary>
    public RALVALIA.Core.Licensing.SecondCheck SecondCheck { get; init; } = RALVALIA.Core.Licensing.SecondCheck.Absent;
}
