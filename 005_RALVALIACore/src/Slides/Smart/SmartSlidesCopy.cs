/*
 * Keeps the fixed user-facing text for Smart slides: labels, the consent prompt and privacy
 * detail, and help lines. It also holds the message shown when slides were made on this PC
 * instead. That message is chosen by a switch on the fallback reason, and each message builds in
 * the Quick label.
 */
namespace RALVALIA.Core.Slides.Smart
{
    public static class SmartSlidesCopy
    {
        public const string Title = "Smart slides";
        public const string ConsentTitle = "Turn on Smart slides?";
        /// <summary>
        /// Quick is built into every Fallback message, so renaming it rewords them all.
        /// </summary>
        public const string Quick = "Quick slides";
        public const string Smart = "Smart slides (needs internet)";
        public const string TurnOn = "Turn on";
        public const string NotNow = "Not now";
        public const string PrivacyDetails = "Privacy details";
        public const string Consent = "Send each paragraph to write a slide online? Quick slides are also available on this PC.";
        public const string Detail = "RALVALIA sends the paragraph for each slide to Anthropic's Claude API. Anthropic uses global infrastructure. Anthropic normally deletes API inputs and outputs within 30 days, with exceptions for legal or policy enforcement. RALVALIA does not store this text or send your audio. You can turn Smart slides off in Settings.";
        /// <summary>
        /// PickerHelp names Quick slides as the way to stop, while Help says it can be turned off
        /// at any time.
        /// </summary>
        public const string PickerHelp = "How RALVALIA writes your slides. Smart slides send one paragraph at a time to make each slide; choose Quick slides to stop.";
        public const string Help = "Smart slides send one paragraph at a time to make each slide. You can turn this off at any time.";

        /// <summary>What the person is told for the first noteworthy reason Smart slides were not used.</summary>
        public static string Fallback(SmartSlidesFallback reason) => reason switch
        {
            SmartSlidesFallback.MissingLicense => $"Smart slides need your RALVALIA licence, so {Quick} made these slides on this PC.",
            SmartSlidesFallback.PlanNotIncluded => $"Your plan does not include Smart slides, so {Quick} made these slides on this PC.",
            SmartSlidesFallback.LimitReached => $"You have used today’s Smart slides, so {Quick} made these slides on this PC.",
            SmartSlidesFallback.MonthlyLimitReached => $"You have used this month’s Smart slides, so {Quick} made these slides on this PC.",
            SmartSlidesFallback.UpdateNeeded => $"Update RALVALIA to use Smart slides again. {Quick} made these slides on this PC.",
            SmartSlidesFallback.Offline => $"You are offline, so {Quick} made these slides on this PC.",
            SmartSlidesFallback.RetryAfter => $"Smart slides are busy just now, so {Quick} made these slides on this PC. Try again in a few minutes.",
            SmartSlidesFallback.TimedOut => $"Smart slides took too long, so {Quick} made some of these slides on this PC.",
            SmartSlidesFallback.InvalidOutput => $"Smart slides could not write every slide, so {Quick} made the rest on this PC.",
            SmartSlidesFallback.Unavailable => $"Smart slides are not available just now, so {Quick} made these slides on this PC.",
            _ => $"Smart slides could not be used, so {Quick} made these slides on this PC.",
        };
    }

    /// <summary>
    /// Fallback has its own text for ten of these. None, FeatureOff, ConsentRequired, TalkRunning,
    /// Cooldown and Cancelled get the general message, and so does any new member until a case is
    /// added.
    /// </summary>
    public enum SmartSlidesFallback
    {
        None,
        FeatureOff,
        ConsentRequired,
        TalkRunning,
        MissingLicense,
        Cooldown,
        /// <summary>
        /// RetryAfter's message is the only one that tells the person to try again in a few
        /// minutes.
        /// </summary>
        RetryAfter,
        Unavailable,
        InvalidOutput,
        Cancelled,
        Offline,
        /// <summary>
        /// TimedOut and InvalidOutput are worded as partial: Quick slides made some slides or the
        /// rest, not all.
        /// </summary>
        TimedOut,
        PlanNotIncluded,
        LimitReached,
        MonthlyLimitReached,
        UpdateNeeded,
    }
}
