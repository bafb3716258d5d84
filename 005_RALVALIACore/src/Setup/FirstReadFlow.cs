namespace RALVALIA.Core.Setup;

/// <summary>
/// What the first read can be told, and no more than that. The flow is pure, so
/// it is checked without a window, a microphone, or a trial that has to run out.
///
/// <see cref="Leave"/> is honoured from every step.
/// </summary>
public abstract record FirstReadEvent
{
    /// <summary>The window opened, with the microphone's grant and whether the
    /// voice following is ready to launch.</summary>
    public sealed record Start(FirstReadMicrophone Microphone, bool LaunchReady)
        : FirstReadEvent;

    /// <summary>Came back from Settings, or asked on its own. The grant is the one
    /// sent to the microphone, never a flag left set.</summary>
    public sealed record MicrophoneChanged(FirstReadMicrophone Microphone, bool LaunchReady)
        : FirstReadEvent;

    /// <summary>Voice following became ready for the first read.</summary>
    public sealed record Ready : FirstReadEvent;

    /// <summary>The read finished. <paramref name="LicencePresent"/> is read at
    /// the click, never remembered: a licence dropped while the session was open
    /// must weigh on that click.</summary>
    public sealed record ReadFinished(FirstReadVoice Voice, bool LicencePresent) : FirstReadEvent;

    /// <summary>Leave what is not finished until later.</summary>
    public sealed record DoThisLater(bool LicencePresent) : FirstReadEvent;

    /// <summary>Close the window. Honoured from every step.</summary>
    public sealed record Leave : FirstReadEvent;
}

/// <summary>
/// The functional core of the first read: a fold, given a state and an event,
/// no I/O.
/// </summary>
public static class FirstReadFlow
{
    /// <summary>
    /// A Start is taken only at ReadThisAloud and a MicrophoneChanged only at Microphone; a second
    /// Start, or a change that arrives at any other step, falls through to the final arm and leaves
    /// the state as it was. Leave is placed after the specific arms, but no earlier arm matches
    /// Leave, so it wins from every step.
    /// </summary>
    public static FirstReadState Next(FirstReadState state, FirstReadEvent e) => (state.Step, e) switch
    {
        (FirstReadStep.ReadThisAloud, FirstReadEvent.Start s)
            => AfterMicrophone(s.Microphone, s.LaunchReady),

        (FirstReadStep.Microphone, FirstReadEvent.MicrophoneChanged m)
            => AfterMicrophone(m.Microphone, m.LaunchReady),

        (FirstReadStep.GettingReady, FirstReadEvent.Ready)
            => FirstReadState.Reading,

        // Finish and Do This Later are honoured only from a live read; from
        // elsewhere there is no voice to have been kept.
        (FirstReadStep.Reading, FirstReadEvent.ReadFinished f)
            => FirstReadState.NowYours(f.Voice, !f.LicencePresent),

        (FirstReadStep.Reading, FirstReadEvent.DoThisLater d)
            => FirstReadState.NowYours(FirstReadVoice.None, !d.LicencePresent),

        (_, FirstReadEvent.Leave)
            => FirstReadState.Left,

        // Everything else is ignored and the state is returned unchanged: an
        // event that does not fit the step (a ready that arrives after a denial)
        // has nothing to move.
        _ => state,
    };

    /// <summary>
    /// Any grant other than Granted, whether denied, managed or missing, stays at the microphone
    /// step with that grant, so the screen can say which of them it is.
    /// </summary>
    static FirstReadState AfterMicrophone(FirstReadMicrophone microphone, bool ready)
    {
        if (microphone != FirstReadMicrophone.Granted)
            return FirstReadState.AtMicrophone(microphone);
        // Only once the grant is in does readiness matter: ready goes straight to Reading, and not
        // ready waits at GettingReady for a Ready event.
        return ready ? FirstReadState.Reading : FirstReadState.GettingReady;
    }

    /// <summary>The only step the microphone is listened to in.</summary>
    public static bool Listens(FirstReadState state) => state.Step == FirstReadStep.Reading;

    /// <summary>What was kept, named the way <see cref="FirstReadVoice"/> speaks of
    /// it. No enrolment state at all means nothing was attempted.</summary>
    public static FirstReadVoice Voice(string? enrolmentState, string? reason) => enrolmentState switch
    {
        null => FirstReadVoice.None,
        "guided-enrolled" => FirstReadVoice.Kept,
        "guided-skipped" when reason == "template-exists" => FirstReadVoice.AlreadyKept,
        _ => FirstReadVoice.NotKept,
    };
}

/// <summary>
/// The one command the first read hands on to the library: import, write, or
/// use the sample. It is recorded by the read window before it closes and taken
/// once by the library.
/// </summary>
public sealed class FirstReadHandOff
{
    /// <summary>
    /// Holds at most one command. A second Leave before a Take replaces the first rather than
    /// queueing it.
    /// </summary>
    public LibraryHandOffCommand? Pending { get; private set; }

    /// <summary>Record the command the read is leaving with. Null leaves the
    /// library exactly as the close found it.</summary>
    public void Leave(LibraryHandOffCommand? command) => Pending = command;

    /// <summary>Hand the command to the library and forget it: the second call
    /// finds nothing.</summary>
    public LibraryHandOffCommand? Take()
    {
        // Read, then clear, so each recorded command reaches the library once; after a Take,
        // Pending is null until the next Leave.
        var command = Pending;
        Pending = null;
        return command;
    }
}
