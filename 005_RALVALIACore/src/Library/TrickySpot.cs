#nullable disable
using System;
using System.Collections.Generic;

namespace RALVALIA.Core.Library
{
    /// <summary>
    /// One place where the same words turn up more than once in a script.
    /// </summary>
    /// <param name="Id">Identity of one spot within one analysis.</param>
    /// <param name="Kind">What kind of repetition was found.</param>
    /// <param name="Places">Content-local UTF-16 ranges, one per occurrence.</param>
    /// <param name="Texts">The text at each place, in the same order.</param>
    public sealed record TrickySpot(string Id, TrickySpotKind Kind, IReadOnlyList<Utf16Range> Places, IReadOnlyList<string> Texts)
    {
        /// <summary>The first place.</summary>
        public Utf16Range FirstWords => Places[0];

        /// <summary>
        /// True only while every place still holds the text the analysis saw, in both length and content.
        /// </summary>
        public bool IsCurrent(string text)
        {
            // Only as many places as have matching texts are checked; any surplus on either side
            // is ignored.
            var count = Math.Min(Places.Count, Texts.Count);
            for (var i = 0; i < count; i++)
            {
                var range = Places[i];
                // A range running past the end of the edited text means the text has changed, so
                // the spot is stale rather than an error.
                if (range.Start < 0 || range.End > text.Length) return false;
                if (!text.AsSpan(range.Start, range.Length).SequenceEqual(Texts[i].AsSpan())) return false;
            }
            return true;
        }
    }
}
