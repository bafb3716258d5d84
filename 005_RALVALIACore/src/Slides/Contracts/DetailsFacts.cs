/*
 * A mutable sealed record with no logic of its own, grouping duration, pace, word and slide
 * counts, per-slide data and preformatted text lines; callers set each property directly.
 */
using System.Text.Json;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Contracts
{
    public sealed record DetailsFacts
    {
        public double Seconds { get; set; }
        public double TargetSeconds { get; set; }
        public double Pace { get; set; }
        public bool PaceFromRehearsal { get; set; }
        public int Words { get; set; }
        public int VisibleSlides { get; set; }
        public int SlidesWithWords { get; set; }
        public int ChangingSlides { get; set; }
        /// <summary>
        /// Record equality compares these collections by reference, so two instances with matching
        /// list contents are still unequal.
        /// </summary>
        public List<SlideNeedingClick> SlidesNeedingClick { get; set; } = new();
        public int AnimationsFollowingWords { get; set; }
        public List<CueValue> Prompts { get; set; } = new();
        public Dictionary<string,string> StartsWith { get; set; } = new();
        public bool FitsTarget { get; set; }
        public string LengthLine { get; set; } = "";
        public string TargetLine { get; set; } = "";
        public string PaceLine { get; set; } = "";
        public string VoiceLine { get; set; } = "";
        public string WordsLine { get; set; } = "";
        /// <summary>
        /// Unlike the other text lines, this one starts as null rather than empty.
        /// </summary>
        public string? AnimationsLine { get; set; }
        public SlideFacts? Slide { get; set; }
        public List<SlideFacts> Slides { get; set; } = new();
        /// <summary>
        /// Starts at 50 while TargetSeconds starts at 0; nothing here keeps the two consistent.
        /// </summary>
        public double TargetMinutes { get; set; } = 50.0;
        public string WaitingHeading { get; set; } = "";
    }
}
