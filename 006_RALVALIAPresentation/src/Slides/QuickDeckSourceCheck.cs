// Checks the two inputs of building a Quick deck: the script and, when a
// presentation is open, the open one.
using System;
using System.Linq;

namespace RALVALIA.Presentation.Slides
{
    /// <summary>
    /// What the build has to look at, gathered the moment another one is
    /// allowed to start.
    /// </summary>
    public readonly record struct QuickDeckSourceFacts : IEquatable<QuickDeckSourceFacts>
    {
        /// <summary>Still the script that was asked for.</summary>
        public bool ScriptUnchanged { get; init; }

        /// <summary>A talk is on the screen, so its script is the one already running.</summary>
        public bool TalkRunning { get; init; }

        /// <summary>Nothing has claimed the slides.</summary>
        public bool SlidesFree { get; init; }

        /// <summary>Nothing has been shown and nothing has been said since the Presentation was read.</summary>
        public bool NoShowOrTake { get; init; }

        /// <summary>The files are being rewritten.</summary>
        public bool Updating { get; init; }

        /// <summary>The Presentation is still the one the target was read from.</summary>
        public bool SamePresentationOpen { get; init; }

        /// <summary>The revision that was read has moved on.</summary>
        public bool RevisionMoved { get; init; }
    }

    /// <summary>
    /// Decides whether a solution reached before may still be built, from facts
    /// taken at one moment.
    /// </summary>
    public static class QuickDeckSourceCheck
    {
        /// <summary>
        /// What stops the start now, or <see cref="QuickDeckStop.None"/> when
        /// the solution reached before may still be built.
        /// </summary>
        public static QuickDeckStop Check(QuickDeckSourceFacts facts)
        {
            // A talk is on the screen, so its script is the one running already
            // and starting another would throw it away.
            if (facts.TalkRunning) return QuickDeckStop.OperationRunning;
            // A talk that is running wins over a changed script, so both being true reports
            // OperationRunning.
            if (!facts.ScriptUnchanged) return QuickDeckStop.ScriptChanged;

            // While files are rewritten, claimed slides are allowed through only when the revision
            // has moved on and nothing was shown or said since the Presentation was read.
            if (facts.Updating)
            {
                // A different open Presentation stops the start before the slides are looked at.
                if (!facts.SamePresentationOpen) return QuickDeckStop.PresentationClosed;

                if (!facts.SlidesFree)
                {
                    if (!facts.RevisionMoved || !facts.NoShowOrTake)
                        return QuickDeckStop.OperationRunning;
                }
                return QuickDeckStop.None;
            }

            // With no rewrite under way, any claim on the slides stops the start.
            return facts.SlidesFree ? QuickDeckStop.None : QuickDeckStop.OperationRunning;
        }
    }
}
