/*
 * Names the slide layout hints as lowercase, hyphenated strings and lists the live effect kinds
 * and the reveal states.
 */
namespace RALVALIA.Core.Slides.Contracts
{
    public static class LayoutHints
    {
        public const string Title = "title";
        public const string Section = "section";
        public const string Points = "points";
        public const string BigNumber = "big-number";
        public const string Quote = "quote";
        public const string TwoColumn = "two-column";
        public const string ImageAndText = "image-and-text";
        public const string Chart = "chart";
    }

    public enum LiveEffectKind { HighlightCurrent, Callout, Zoom, CountUp, ChartBuild }

    public enum LiveRevealState { Hidden, Entering, Current, Past }
}
