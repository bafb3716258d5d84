// What a Record window is doing at a moment, and what a finished recording left.
using RALVALIA.Engine;

namespace RALVALIA.Presentation.Slides
{
    /// <summary>
    /// A recording that was put together: where the movie is, how long it
    /// runs, and what was noted on the way.
    /// </summary>
    public sealed record RecordSaved(string MoviePath, double Seconds, RecordNote? Note);

    /// <summary>
    /// The state a Record window is in, and what the status surface may say
    /// about it. Assigned by reference and never mutated.
    /// </summary>
    public sealed record RecordPhase
    {
        /// <summary>
        /// Shared instances with default fields, so the plain phases can be compared by reference
        /// as well as by value.
        /// </summary>
        public static RecordPhase Idle { get; } = new(RecordPhaseKind.Idle);
        public static RecordPhase Preparing { get; } = new(RecordPhaseKind.Preparing);
        public static RecordPhase Starting { get; } = new(RecordPhaseKind.Starting);
        public static RecordPhase Recording { get; } = new(RecordPhaseKind.Recording);
        public static RecordPhase Saving { get; } = new(RecordPhaseKind.Saving);

        /// <summary>
        /// Parameters are named like the properties so calls such as Saved: saved read as the
        /// fields they set.
        /// </summary>
        public RecordPhase(
            RecordPhaseKind Kind,
            int CountdownLeft = 0,
            RecordSaved Saved = null,
            RecordProblem? Problem = null,
            string Revealing = null)
        {
            // Fields are set one to one, with no checks, so a kind and fields that do not belong
            // to it can still be built here.
            this.Kind = Kind;
            this.CountdownLeft = CountdownLeft;
            this.Saved = Saved;
            this.Problem = Problem;
            this.Revealing = Revealing;
        }

        /// <summary>
        /// Saving is busy but does not hold the window; Preparing is busy too, while Saved and
        /// Failed are neither.
        /// </summary>
        public RecordPhaseKind Kind { get; init; }

        /// <summary>
        /// What the countdown has left reading (<c>3</c>, <c>2</c>, <c>1</c>)
        /// while <see cref="Kind"/> is <see cref="RecordPhaseKind.Countdown"/>. Unset
        /// otherwise.
        /// </summary>
        public int CountdownLeft { get; init; }

        /// <summary>
        /// The recording that was put together, or <c>null</c> for none.
        /// </summary>
        public RecordSaved Saved { get; init; }

        /// <summary>
        /// The condition this state ended with, or <c>null</c> for none.
        /// </summary>
        public RecordProblem? Problem { get; init; }

        /// <summary>
        /// What is about to reveal this state on the window, or <c>null</c>.
        /// </summary>
        public string Revealing { get; init; }

        /// <summary>
        /// Whether a recording in this state holds the window.
        /// </summary>
        public bool OccupiesWindow => Kind is RecordPhaseKind.Countdown
            or RecordPhaseKind.Starting or RecordPhaseKind.Recording;

        /// <summary>
        /// Whether a recording is on its way, rather than idle or ended.
        /// </summary>
        public bool IsBusy => Kind is not (RecordPhaseKind.Idle
            or RecordPhaseKind.Saved or RecordPhaseKind.Failed);

        /// <summary>
        /// Only Countdown carries a count; every other kind leaves CountdownLeft at zero.
        /// </summary>
        public static RecordPhase InCountdown(int left)
            => new(RecordPhaseKind.Countdown, left);

        /// <summary>
        /// The saved recording rides on the Saved kind; Problem stays null, so a saved result and a
        /// failure are never held together.
        /// </summary>
        public static RecordPhase Done(RecordSaved saved)
            => new(RecordPhaseKind.Saved, Saved: saved);

        /// <summary>
        /// Revealing is carried only with a failure, and may be null.
        /// </summary>
        public static RecordPhase Fail(RecordProblem problem, string revealing = null)
            => new(RecordPhaseKind.Failed, Problem: problem, Revealing: revealing);

        /// <summary>
        /// Gives positional deconstruction in the same order as the constructor.
        /// </summary>
        public void Deconstruct(
            out RecordPhaseKind Kind,
            out int CountdownLeft,
            out RecordSaved Saved,
            out RecordProblem? Problem,
            out string Revealing)
        {
            Kind = this.Kind;
            CountdownLeft = this.CountdownLeft;
            Saved = this.Saved;
            Problem = this.Problem;
            Revealing = this.Revealing;
        }
    }

}
