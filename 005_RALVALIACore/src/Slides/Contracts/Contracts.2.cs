/*
 * Defines two plain serializable data shapes with no logic: a request naming a slide, an
 * all-slides flag and rehearsal values, and a facts object of counts, figures, nullable
 * collections and preformatted text lines.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RALVALIA.Core.Slides.Contracts
{
    public sealed class DetailsFacts
    {
        public uint Seconds { get; set; }
        public int TargetSeconds { get; set; }
        public double Pace { get; set; }
        public bool PaceFromRehearsal { get; set; }
        public int Words { get; set; }
        public int VisibleSlides { get; set; }
        public int SlidesWithWords { get; set; }
        public int ChangingSlides { get; set; }
        /// <summary>
        /// These collections and the slide fields have no initializer, so they stay null until
        /// assigned.
        /// </summary>
        public List<SlideNeedingClick>? SlidesNeedingClick { get; set; }
        public int AnimationsFollowingWords { get; set; }
        public List<CueValue>? Prompts { get; set; }
        public Dictionary<string, string>? StartsWith { get; set; }
        public bool FitsTarget { get; set; }
        /// <summary>
        /// The six text lines start empty rather than null, so readers can use them unset.
        /// </summary>
        public string LengthLine { get; set; } = "";
        public string TargetLine { get; set; } = "";
        public string PaceLine { get; set; } = "";
        public string VoiceLine { get; set; } = "";
        public string WordsLine { get; set; } = "";
        public string AnimationsLine { get; set; } = "";
        public SlideFacts? Slide { get; set; }
        public List<SlideFacts>? Slides { get; set; }
        public double TargetMinutes { get; set; }
        public string? WaitingHeading { get; set; }
    }

    public sealed class DetailsRequest
    {
        public string? SlideId { get; set; }
        /// <summary>
        /// A false value is left out of written JSON; reading omits it back as false.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public bool AllSlides { get; set; }
        /// <summary>
        /// Starts empty, so it is null only if assigned null.
        /// </summary>
        public List<RehearsalValue> Rehearsals { get; set; } = new();
    }
}
