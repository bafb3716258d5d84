namespace RALVALIA.Presentation;

/// <summary>
/// Stop takes two presses: the first asks, the answer to that question decides. A question nobody answers
/// lapses after <see cref="TimeoutSeconds"/>.
/// </summary>
public sealed class StopConfirmModel
{
    /// <summary>
    /// How long the question stands, in seconds.
    /// </summary>
    public const double TimeoutSeconds = 6;

    private double? _askedAt;

    /// <summary>Whether a question stands.</summary>
    public bool IsAsking => _askedAt is not null;

    /// <summary>
    /// A press: the question stands, and the clock starts then. A question already standing keeps its time.
    /// </summary>
    public void Ask(double now) => _askedAt ??= now;

    /// <summary>
    /// The answer: true when a question stood and the answer is to stop. Either way the question is gone.
    /// </summary>
    public bool Answer(bool stop)
    {
        if (_askedAt is null) return false;   // nothing was asked, nothing to confirm
        // The question is cleared whether or not the answer is to stop.
        _askedAt = null;
        return stop;
    }

    /// <summary>Whether an unanswered question lapses: not while assistive technology is on.</summary>
    public static bool Lapses(bool assistiveTechnologyOn) => !assistiveTechnologyOn;

    /// <summary>True exactly once, when a standing question has lapsed.</summary>
    public bool Tick(double now)
    {
        // A lapse clears the question, so later ticks return false until the next press; at
        // exactly six seconds it lapses.
        if (_askedAt is not { } asked || now - asked < TimeoutSeconds) return false;
        _askedAt = null;
        return true;
    }
}
