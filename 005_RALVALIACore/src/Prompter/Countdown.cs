/*
 * Decides whether a talk starts at once or after a counted pre-roll, then runs and presents that
 * pre-roll. StartCountdown folds the ready-start flag, the rowsA flag, the countdown choice and a
 * stored count into a StartDecision. CountdownRun counts that decision's seconds down through Tick
 * and calls its handoff once. Its Remaining and Total feed CountdownPresentation.ForRemaining,
 * which CountdownSpoken turns into screen-reader words. CountdownKeys routes keys by the run's
 * Stage, and CountdownComposition sizes the number and mark from the strip height.
 */
namespace RALVALIA.Core.Prompter;

using System.Globalization;

public readonly record struct StartDecision(bool ReadyStart, int Seconds);

public static class StartCountdown
{
    public const bool CustomerReadyStart = true;
    public const bool CustomerRowsA = true;

    /// <summary>
    /// Without rowsA the flag passes through, and only a run without ready-start counts the stored
    /// seconds. With rowsA, ready-start survives only when the choice is Off; any other choice
    /// forces a counted start. For example, ForCustomer(Off) gives (true, 0), and a non-Off choice
    /// gives (false, that choice's seconds).
    /// </summary>
    public static StartDecision Decide(
        bool readyStart,
        bool rowsA,
        CountdownChoice choice,
        int storedSeconds
        ) => !rowsA
            ? new(readyStart, readyStart ? 0 : storedSeconds)
            : readyStart && choice == CountdownChoice.Off
                ? new(true, 0)
                : new(
                    false,
                    choice == CountdownChoice.Off ? storedSeconds : CountdownChoices.Seconds(choice)
                    );

    public static StartDecision ForCustomer(CountdownChoice choice) =>
        Decide(CustomerReadyStart, CustomerRowsA, choice, 0);

    /// <summary>
    /// Only ReadyStart is read, so the zero stored seconds cannot change the answer.
    /// </summary>
    public static bool ReadyStartForHelp(bool readyStart, bool rowsA, CountdownChoice choice) =>
        Decide(readyStart, rowsA, choice, 0).ReadyStart;

    public static bool ReadyStartForHelp(CountdownChoice choice) => ForCustomer(choice).ReadyStart;
}

public static class CountdownCopy
{
    // Customer words for the pre-roll.
    public const string GetReady = "Get ready";
    public const string CancelHint = "Press Esc to cancel";
    public const string Preparing = "Getting ready…";
    public const string MarkLabel = "RALVALIA";

    public static string Seconds(int seconds) =>
        string.Create(CultureInfo.InvariantCulture, $"{seconds} s");

    public static string SecondsSpoken(int seconds) =>
        string.Create(CultureInfo.InvariantCulture, $"{seconds} seconds");

    // The preferences row.
    public const string SectionTitle = "Start";
    public const string RowTitle = "Countdown";
    public const string RowHelp = "A short count before RALVALIA starts listening.";
    public const string Off = "Off";
}

// The pre-roll's state: it counts down and then hands off once.
public sealed class CountdownRun
{
    private Action? _handoff;

    public CountdownStage Stage { get; private set; } = CountdownStage.Idle;
    public int Remaining { get; private set; }
    public int Total { get; private set; } = 1;

    /// <summary>
    /// Starts only from Idle, so a run still in Preparing must get EndPreparing or Reset before it
    /// can start again. Zero or negative seconds run the handoff synchronously inside this call.
    /// </summary>
    public bool Start(int seconds, Action handoff)
    {
        ArgumentNullException.ThrowIfNull(handoff);
        if (Stage != CountdownStage.Idle)
        {
            return false;
        }
        _handoff = handoff;
        // At least one, even for a run that does not count.
        Total = Math.Max(1, seconds);
        if (seconds <= 0)
        {
            // Off: nothing counts down, the handoff runs at once.
            Finish();
            return true;
        }
        Remaining = seconds;
        Stage = CountdownStage.Counting;
        return true;
    }

    /// <summary>
    /// Finishes on the tick that finds one second left. Start(3) shows 3, then 2, then 1, and the
    /// third Tick calls the handoff.
    /// </summary>
    public void Tick()
    {
        if (Stage != CountdownStage.Counting)
        {
            return;
        }
        if (Remaining <= 1)
        {
            Finish();
            return;
        }
        Remaining--;
    }

    /// <summary>
    /// Cancelling drops the handoff so it never runs. In Preparing the handoff has already run, so
    /// this does nothing.
    /// </summary>
    public void Cancel()
    {
        if (Stage != CountdownStage.Counting)
        {
            return;
        }
        _handoff = null;
        Stage = CountdownStage.Idle;
    }

    /// <summary>
    /// Closes the Preparing stage that Finish leaves, which lets Start be called again.
    /// </summary>
    public void EndPreparing()
    {
        if (Stage == CountdownStage.Preparing)
        {
            Stage = CountdownStage.Idle;
        }
    }

    public void Reset()
    {
        _handoff = null;
        Stage = CountdownStage.Idle;
    }

    /// <summary>
    /// The handoff is cleared and the stage set before the call. That way a handoff that calls
    /// Tick, Cancel or Start sees Preparing, and it cannot run twice.
    /// </summary>
    private void Finish()
    {
        var handoff = _handoff;
        _handoff = null;
        Stage = CountdownStage.Preparing;
        handoff?.Invoke();
    }
}

// What the pre-roll shows.
public readonly record struct CountdownPresentation(
    CountdownPresentationKind Kind,
    int Number = 0,
    double Progress = 0
)
{
    public static CountdownPresentation Preparing =>
        new(
            CountdownPresentationKind.Preparing,
            0
        );

    public static CountdownPresentation Finished =>
        new(CountdownPresentationKind.Finished, 0);

    public static CountdownPresentation Counting(int number, double progress) =>
        new(CountdownPresentationKind.Counting, number, progress);

    // The caller passes the plain remaining/total pair; both are
    // clamped here, and the total is at least 1.
    public static CountdownPresentation ForRemaining(int remaining, int total)
    {
        // Remaining 2 of total 5 gives number 2 and progress 0.6. Remaining 7 of 5 is clamped to 5
        // with progress 0, and a total of 0 counts as 1.
        var safeTotal = Math.Max(1, total);
        var safeRemaining = Math.Min(Math.Max(remaining, 0), safeTotal);
        var fraction = Math.Min(Math.Max((safeTotal - safeRemaining) / (double)safeTotal, 0), 1);
        return Counting(safeRemaining, fraction);
    }

    /// <summary>
    /// Finished, like any kind not listed, has a fully transparent backdrop.
    /// </summary>
    public double BackdropOpacity =>
        Kind switch
        {
            CountdownPresentationKind.Counting => 1,
            CountdownPresentationKind.Preparing => 0.45,
            _ => 0,
        };
}

public readonly record struct CountdownComposition(double NumberSize, double MarkSize)
{
    // The number follows the strip's height, within 24–76 px.
    public const double MaximumNumberSize = 76;
    public const double MinimumNumberSize = 24;
    public const double LineBoxFactor = 1.2;
    public const double VerticalBreathing = 12;

    /// <summary>
    /// A height of 100 gives (100 − 12) / 1.2 = 73.3, floored to 73, with a mark of round(27.01) =
    /// 27. A non-finite or tiny height falls to 24, whose mark of 9 is raised to 16. At 200 the
    /// number caps at 76 and the mark at 28.
    /// </summary>
    public static CountdownComposition Make(double stripHeight)
    {
        var componentMaximum = ((double.IsFinite(stripHeight) ? Math.Max(0, stripHeight) : 0)
            - VerticalBreathing) / LineBoxFactor;
        var number = Math.Min(
            MaximumNumberSize,
            Math.Max(MinimumNumberSize, Math.Floor(componentMaximum))
        );
        // The mark holds a 0.37 ratio to the number, within 16–28 px.
        const double markRatio = 0.37;
        const double minimumMark = 16;
        return new(number, Math.Min(28, Math.Max(minimumMark, Math.Round(number * markRatio, MidpointRounding.AwayFromZero))));
    }
}

public enum CountdownKey
{
    Space,
    Escape,
    Other,
}

public static class CountdownKeys
{
    /// <summary>
    /// Outside Idle, Space is swallowed and Escape asks for a cancel, both while counting and while
    /// preparing.
    /// </summary>
    public static CountdownKeyAction Route(CountdownStage stage, CountdownKey key) =>
        stage == CountdownStage.Idle
            ? CountdownKeyAction.PassThrough
            : key switch
            {
                CountdownKey.Space => CountdownKeyAction.Swallow,
                CountdownKey.Escape => CountdownKeyAction.Cancel,
                _ => CountdownKeyAction.PassThrough,
            };
}

// The pre-roll's words for a screen reader; a finished pre-roll
// says nothing.
public static class CountdownSpoken
{
    public const string Preparing = "Getting ready…";

    /// <summary>
    /// For 3 this reads "RALVALIA, 3, Get ready, Press Esc to cancel".
    /// </summary>
    public static string Counting(int number) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{CountdownCopy.MarkLabel}, {number}, "
                + $"{CountdownCopy.GetReady}, {CountdownCopy.CancelHint}");

    public static string For(CountdownPresentation presentation) =>
        presentation.Kind switch
        {
            CountdownPresentationKind.Counting => Counting(presentation.Number),
            CountdownPresentationKind.Preparing => Preparing,
            _ => "",
        };
}
