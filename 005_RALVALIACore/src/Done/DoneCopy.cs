/*
 * Holds the fixed English text for Done, where the texts with {0} or {1} are format templates
 * filled through Fill. DoneFactsSource builds one DoneFacts snapshot on each Read by calling the
 * delegates it was given and asking the talk clock for elapsed times.
 */
using System.Globalization;
namespace RALVALIA.Core.Done;
/// <summary>
/// Fixed English for Done.
/// </summary>
public static class DoneCopy {
	public const string Done = "Done", Headline = "Done.", ShowDetails = "Show Details",
		HideDetails = "Hide Details", DetailsExpanded = "Expanded", DetailsCollapsed = "Collapsed";
	/// <summary>
	/// Entries with {0} or {1} are templates and must go through Fill. Several Review entries share
	/// the same wording, so callers can't tell them apart by text.
	/// </summary>
	public const string TileTime = "Time", TileTarget = "Target {0}",
		TileWordsPerMinute = "Words per minute", TileEstimated = "Estimated",
		TileWordsRead = "Words read", TileAllOfScript = "All of the script",
		LongPauses = "Long pauses", TileLongPausesOver = "Over {0} seconds",
		DurationSeconds = "{0} s", DurationMinutes = "{0} min", DurationMinutesSeconds = "{0} min {1} s",
		TimeWithTarget = "{0} · target {1}",
		FollowedSkipsOne = "RALVALIA followed you through 1 skip",
		FollowedSkipsMany = "RALVALIA followed you through {0} skips",
		QuietProLine = "Pace and talk review come with RALVALIA Pro.",
		QuietProLearnMore = "Learn More", CheckMySetup = "Check My Setup…",
		Score = "Score", CalculationTitle = "How was it calculated?",
		ScoreScope = "This score comes from this talk’s measurements. It is not a judgment of you, or a forecast of your next talk.",
		Completion = "Script completion", Continuity = "Following continuity",
		VerbalFlow = "Verbal flow", Pace = "Pace (last 15 s)",
		EstimatedRecognizedWords = "Words heard (estimate)", FillerWords = "Filler words",
		Duration = "Duration", WordsPerMinuteUnit = "words/min",
		ReviewPreparing = "Preparing your summary…", ScoreInsufficient = "No score this time: RALVALIA couldn’t measure this talk.",
		ReviewCaptureIncomplete = "No score this time: RALVALIA couldn’t measure this talk.",
		ReviewRecordUnavailable = "No score this time: RALVALIA couldn’t measure this talk.",
		ReviewScriptUnavailable = "No score this time: RALVALIA couldn’t measure this talk.",
		ReviewTimingUnavailable = "No score this time: RALVALIA couldn’t measure this talk.",
		ReviewSpeechUnavailable = "No score this time: not enough speech was measured.",
		LearnedPace = "RALVALIA remembers your pace from {0} complete {1}; the next duration estimate uses it.",
		TalkOne = "talk", TalkMany = "talks",
		LearningPace = "RALVALIA is learning your pace: {0} of {1} complete talks so far.";
	/// <summary>
	/// Formats with the invariant culture, so Fill(TileLongPausesOver, 2.5) gives "Over 2.5
	/// seconds" whatever the user's locale. Passing fewer values than the template's placeholders
	/// makes string.Format throw a FormatException.
	/// </summary>
	internal static string Fill(string template, params object?[] values) =>
		string.Format(CultureInfo.InvariantCulture, template, values);
}
/// <summary>Shared read-only Done facts; unavailable values stay null.</summary>
public sealed class DoneFactsSource(Func<string> scriptTitle, Func<int> followedSkips,
		Prompter.TalkClock clock, Func<Licensing.LicenseClaims> claims,
		Func<double>? uptime = null, Func<double?>? targetSeconds = null) {
	public DoneFacts Read() {
		// Uptime is read once, so the scroll time and the talk time are both measured at the same
		// instant.
		double now = _uptime();
		return new DoneFacts {
			ScriptTitle = scriptTitle(),
			FollowedSkips = followedSkips(),
			TimedScrollSeconds = clock.ScrollElapsed(now),
			TalkSeconds = clock.DoneElapsed(now),
			Claims = claims(),
			TargetSeconds = targetSeconds?.Invoke()
		};
	}
	/// <summary>
	/// Falls back to TalkClock.Uptime when no uptime delegate is given. A missing targetSeconds
	/// delegate leaves TargetSeconds null.
	/// </summary>
	private readonly Func<double> _uptime = uptime ?? Prompter.TalkClock.Uptime;
}
