namespace RALVALIA.Core.Voice;

/// <summary>
///     The outcome of one guided-reading scripted sentence, as the claim's on-time evidence.
///     <see cref="WordsTotal"/> is the words the learner had to read, <see cref="WordsOnTime"/>
///     the ones lit in time and spoken clearly, <see cref="MedianOnsetMs"/> the median gap, in
///     milliseconds, between a word lighting and the learner saying it (absent when nothing was
///     lit to measure), and <see cref="Passed"/> whether the whole sentence was read on time
///     with nothing stumbled on. Produced by <see cref="GuidedScorer"/> from the same
///     observations the overlay's lights show.
/// </summary>
/// <param name="WordsTotal">The words the learner had to read.</param>
/// <param name="WordsOnTime">How many of them were lit in time and spoken clearly.</param>
/// <param name="MedianOnsetMs">The median light-to-speech gap in milliseconds, or absent when nothing was lit.</param>
/// <param name="Passed">Whether the whole sentence was read on time with nothing stumbled on.</param>
public sealed record GuidedReadingResult(int WordsTotal, int WordsOnTime, double? MedianOnsetMs, bool Passed)
{
    /// <summary>The empty result: nothing heard, so nothing on time and no evidence at all.</summary>
    public static GuidedReadingResult Empty { get; } = new(0, 0, null, false);

    /// <summary>A result with the proof by measurement: it passes exactly when there was at
    /// least one word to read and every counted word was on time.</summary>
    /// <param name="wordsTotal">The words the learner had to read.</param>
    /// <param name="wordsOnTime">How many of them were lit in time and spoken clearly.</param>
    /// <param name="medianOnsetMs">The median light-to-speech gap in milliseconds, or absent when nothing was lit.</param>
    public static GuidedReadingResult Measured(int wordsTotal, int wordsOnTime, double? medianOnsetMs)
    {
        // A negative total is treated as no words to read.
        int total = Math.Max(0, wordsTotal);
        // The on-time count is clamped into the range from zero to the total, so it can never
        // exceed the words there were.
        int onTime = Math.Min(Math.Max(0, wordsOnTime), total);
        // Passing is judged on the clamped counts. For example, 5 total with 7 on time clamps to 5
        // on time and passes. Zero or negative totals never pass, because there is nothing to
        // prove.
        bool passed = total > 0 && total - onTime == 0;
        // The record keeps the caller's raw counts, not the clamped ones. HasEvidence and
        // OnTimeFraction clamp them again when they are read.
        return new GuidedReadingResult(wordsTotal, wordsOnTime, medianOnsetMs, passed);
    }

    /// <summary>The words the learner had to read, clamped at zero.</summary>
    int Total => Math.Max(0, WordsTotal);

    /// <summary>How many words were lit in time and spoken clearly, clamped to
    /// <see cref="Total"/>.</summary>
    int OnTime => Math.Min(Math.Max(0, WordsOnTime), Total);

    /// <summary>Whether there was anything to measure: at least one word had to be read.</summary>
    public bool HasEvidence => Total > 0;

    /// <summary>The fraction of the readable words lit in time and spoken clearly, in
    /// [0, 1]. Nothing readable is zero, not "perfect".</summary>
    public double OnTimeFraction => HasEvidence ? (double)OnTime / Total : 0.0;
}

/// <summary>
///     How one observed word stacked up against the lit-reading rules:
///     <see cref="GuidedVerdictKind.OnTime"/> (lit, and spoken clearly within the deadline),
///     <see cref="GuidedVerdictKind.Late"/> (lit and spoken, but past the deadline),
///     <see cref="GuidedVerdictKind.Premature"/> (lit too long before its speech started),
///     <see cref="GuidedVerdictKind.NotLit"/> (not lit), or
///     <see cref="GuidedVerdictKind.LitUnheard"/> (lit, but its speech could not be measured).
///     Only <see cref="GuidedVerdictKind.OnTime"/> counts toward a sentence's on-time words.
/// </summary>
/// <param name="Kind">How the word ended up: on time, late, premature, not lit, or unsure.</param>
/// <param name="LatencySeconds">The light-to-speech gap in seconds, filled only for the measured kinds.</param>
public readonly record struct GuidedVerdict(GuidedVerdictKind Kind, double LatencySeconds = 0.0);

/// <summary>
///     Classifies observed words by the timing rule above: one <see cref="GuidedScorer"/> is
///     the single reading judge for the whole guided flow, so the overlay's evidence (see
///     <see cref="GuidedWordLit"/>) and the recorded <see cref="GuidedReadingResult"/> always
///     agree on the same run.
/// </summary>
public sealed class GuidedScorer
{
    /// <summary>Seconds after a word's light that its clear speech may start and still count as
    /// on time: the reading demand the grown learners showed was held, the same window the
    /// overlay's lights come off after.</summary>
    public const double OnTimeDeadlineSeconds = 1.2;

    /// <summary>How many seconds before its own light a word's speech may start and still count,
    /// absorbing the gap between the wall clock the lamp is stamped with and the audio clock the
    /// speech prefixes carry.</summary>
    public const double PrematureToleranceSeconds = 0.1;

    /// <summary>Float comparison slack for the rule boundaries above, absorbing the rounding
    /// noise of the summed per-frame offsets.</summary>
    public const double Tolerance = 1e-9;

    /// <summary>
    ///     Creates the scorer. On Apple the platform holds no per-word timestamps and counts a
    ///     lit word as spoken when the flow matches it (see <see cref="GuidedWordLit"/>), so
    ///     lit counts on time there; Windows measures the speech offsets and the window rule.
    /// </summary>
    /// <param name="litCountsAsOnTime">True when a lit word counts as spoken without the offsets to measure.</param>
    public GuidedScorer(bool litCountsAsOnTime)
    {
        // This is fixed per scorer, so every sentence judged by one scorer follows the same
        // platform rule.
        LitCountsAsOnTime = litCountsAsOnTime;
    }

    /// <summary>Whether a lit word counts as spoken when this platform holds no clear speech
    /// offsets (Apple counts the sentence's own match of the wanted text).</summary>
    public bool LitCountsAsOnTime { get; }

    /// <summary>
    ///     Classifies one observed word against the lit-reading rules above: <c>null</c> or a non-finite
    ///     <see cref="GuidedWordLight.LitAt"/> is <see cref="GuidedVerdictKind.NotLit"/>; a lit word
    ///     without a finite <see cref="GuidedWordLight.SpokenEnd"/> counts
    ///     <see cref="GuidedVerdictKind.OnTime"/> where <see cref="LitCountsAsOnTime"/>, otherwise
    ///     <see cref="GuidedVerdictKind.LitUnheard"/>; <see cref="GuidedVerdictKind.Premature"/> when its
    ///     <see cref="GuidedWordLight.SpokenStart"/> follows its <see cref="GuidedWordLight.LitAt"/>
    ///     by more than <see cref="PrematureToleranceSeconds"/>; otherwise the latency
    ///     <c>max(0, LitAt − SpokenEnd)</c> classifies it against
    ///     <see cref="OnTimeDeadlineSeconds"/>.
    /// </summary>
    /// <param name="light">The word's light, or <c>null</c> when the shown word was never lit.</param>
    public GuidedVerdict Verdict(GuidedWordLight light)
    {
        // An absent light and a NaN or infinite light time are treated alike as never lit. They
        // contribute no latency.
        if (light is null || !double.IsFinite(light.LitAt))
            return new GuidedVerdict(GuidedVerdictKind.NotLit);
        // Without a measured speech end the word is taken as spoken only where the platform allows it.
        if (light.SpokenEnd is not { } end || !double.IsFinite(end))
            return new GuidedVerdict(LitCountsAsOnTime ? GuidedVerdictKind.OnTime : GuidedVerdictKind.LitUnheard);
        // This check runs only when a finite speech start is known. For example, a light at 2.0 s
        // with a start at 2.15 s differs by 0.15, which is more than 0.1 plus the tolerance, so
        // the word is Premature. A start at 2.1 s stays within the tolerance, so it falls through
        // to the latency rule.
        if (light.SpokenStart is { } start && double.IsFinite(start) &&
            start - light.LitAt > PrematureToleranceSeconds + Tolerance)
            return new GuidedVerdict(GuidedVerdictKind.Premature);
        // The latency is the light time minus the speech end, floored at zero. For example, a
        // light at 3.4 s with speech ending at 2.5 s gives 0.9 s, which is on time. A speech end
        // after the light gives 0, which is also on time.
        double latency = Math.Max(0, light.LitAt - end);
        // The tolerance lets a latency that lands on 1.2 s through float summing noise still count
        // as on time.
        return latency <= OnTimeDeadlineSeconds + Tolerance
            ? new GuidedVerdict(GuidedVerdictKind.OnTime, latency)
            : new GuidedVerdict(GuidedVerdictKind.Late, latency);
    }

    /// <summary>
    ///     Builds the <see cref="GuidedReadingResult"/> for one sentence: every w in
    ///     <paramref name="countedWords"/> counts; w is on time when its
    ///     <see cref="Verdict"/> is <see cref="GuidedVerdictKind.OnTime"/>; the latencies of the
    ///     OnTime verdicts with a speech end and of the Late verdicts give, through
    ///     <see cref="Median"/>, the sentence's <see cref="GuidedReadingResult.MedianOnsetMs"/>,
    ///     converted to milliseconds.
    /// </summary>
    /// <param name="countedWords">The words the learner had to read, each next to its <c>lit</c> entry.</param>
    /// <param name="lit">The words that were lit, keyed by word index.</param>
    public GuidedReadingResult Result(IReadOnlyList<int> countedWords,
        IReadOnlyDictionary<int, GuidedWordLight> lit)
    {
        // Both inputs are checked before any word is judged, so a null argument throws before any
        // counting.
        ArgumentNullException.ThrowIfNull(countedWords);
        ArgumentNullException.ThrowIfNull(lit);
        // Only OnTime verdicts increase this count. Late verdicts add a latency but no on-time
        // word.
        int onTime = 0;
        var latencies = new List<double>();
        foreach (int i in countedWords)
        {
            // A counted index missing from the dictionary leaves light null, which Verdict turns
            // into NotLit.
            lit.TryGetValue(i, out GuidedWordLight? light);
            GuidedVerdict verdict = Verdict(light);
            switch (verdict.Kind)
            {
                case GuidedVerdictKind.OnTime:
                    onTime++;
                    // An OnTime verdict with no speech end comes from the lit-counts-as-on-time
                    // path and carries a latency of 0. It is left out so that unmeasured words do
                    // not pull the median toward zero.
                    if (light?.SpokenEnd is not null)
                        latencies.Add(verdict.LatencySeconds);
                    break;
                // Late words do feed the median, so a sentence that fails can still report how
                // slow it was.
                case GuidedVerdictKind.Late:
                    latencies.Add(verdict.LatencySeconds);
                    break;
                // Premature, NotLit and Unsure count toward neither the latency nor the claim.
            }
        }

        // The median is in seconds here and becomes milliseconds below. For example, latencies of
        // 0.4, 0.9 and 1.5 s give 900 ms. No measured latency gives null, not zero.
        double? median = Median(latencies);
        // The total counts every entry in countedWords, duplicates included, because each entry is
        // looked up and judged on its own. Premature, NotLit and Unsure words still count in the
        // total, so they lower the on-time fraction.
        return GuidedReadingResult.Measured(countedWords.Count, onTime, median is { } s ? s * 1000.0 : null);
    }

    /// <summary>
    ///     The median of the latencies, or <c>null</c> for an empty sequence: the sorted
    ///     sequence's middle element for an odd count, the mean of the two middle elements for
    ///     an even one.
    /// </summary>
    /// <param name="values">The latencies in seconds; need not arrive sorted.</param>
    public static double? Median(IReadOnlyList<double> values)
    {
        // A null list throws rather than being read as an empty one.
        ArgumentNullException.ThrowIfNull(values);
        // An empty sequence has no middle element, so it yields null rather than throwing or
        // returning 0.
        if (values.Count == 0)
            return null;
        // The median sorts a copy, so the caller's list keeps its order. For example, 1.5, 0.4,
        // 0.9 and 0.6 sort to 0.4, 0.6, 0.9 and 1.5, and the two middle values average to 0.75.
        var sorted = values.Order().ToArray();
        int middle = sorted.Length / 2;
        return sorted.Length % 2 == 1
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) / 2.0;
    }
}

/// <summary>
///     The enrolment gate on a guided reading: a sentence's voice print is record-eligible
///     only with at least <c>0.8</c> of its counted words on time. A sentence that cannot
///     prove that is never recorded as read on time, so nothing holds on nothing.
/// </summary>
public static class GuidedEnrolmentRule
{
    /// <summary>The fraction of on-time counted words a sentence needs before it is
    /// record-eligible.</summary>
    public const double MinimumOnTimeFraction = 0.8;

    /// <summary>
    ///     Whether <paramref name="result"/> is record-eligible: it carries the proof by
    ///     measurement (<see cref="GuidedReadingResult.HasEvidence"/>) and its on-time
    ///     fraction, <see cref="GuidedReadingResult.OnTimeFraction"/>, meets
    ///     <see cref="MinimumOnTimeFraction"/>.
    /// </summary>
    /// <param name="result">The scored sentence.</param>
    public static bool Accepts(GuidedReadingResult result)
    {
        // A null result throws instead of being rejected quietly.
        ArgumentNullException.ThrowIfNull(result);
        // HasEvidence is tested first, so an empty sentence, whose fraction is 0, is rejected on
        // evidence. For example, 4 on time of 5 is exactly 0.8 and is accepted, while 3 of 4 is
        // 0.75 and is rejected.
        return result.HasEvidence && result.OnTimeFraction >= MinimumOnTimeFraction;
    }
}

/// <summary>
///     One event of the guided feed: the word each speech pass currently sounds lights, a
///     lit word goes dark its one last time, the scripted sentence reached its end and the
///     feed stopped — <see cref="GuidedReadingEnded"/>, an end detected by the platform's own
///     recogniser (Apple's) rather than by the learner's speech — or the feed broke apart (the
///     learner's guided attempt ended without finishing, sound service or microphone permission gone). The feed stops
///     emitting after <see cref="GuidedReadingEnded"/> or an interruption.
/// </summary>
public abstract record GuidedFeedEvent;

/// <summary>A word's light just came on: its verdict on the next clear speech (see
/// <see cref="GuidedScorer.Verdict"/>) is written into the sight-words encounter as it
/// happens, exactly once per light.</summary>
/// <param name="Light">The word's light: its timing and, only once known, the speech offsets.</param>
public sealed record GuidedWordLit(GuidedWordLight Light) : GuidedFeedEvent;

/// <summary>A lit word's light goes off its one last time; no word is lit now.</summary>
/// <param name="Index">The displayed word's index the light belonged to.</param>
public sealed record GuidedWordDark(int Index) : GuidedFeedEvent;

/// <summary>The scripted sentence was read all the way to its end, detected by the platform's own
/// recogniser (Apple's), so the flow ends as the sentence ends rather than when the learner stops
/// speaking.</summary>
public sealed record GuidedReadingEnded : GuidedFeedEvent;

/// <summary>The feed broke apart while the reading was still going (the learner's guided attempt ended without finishing, sound service pressure, the other recogniser giving up, the feed idling
/// past its limit): whatever is lit goes dark and the reading produces no enrolment;
/// <paramref name="Reason"/> says why, for the log.</summary>
/// <param name="Reason">Why the feed stopped, for the log.</param>
public sealed record GuidedInterrupted(string Reason) : GuidedFeedEvent;

/// <summary>The learner's microphone or speech-recognition grant was withdrawn while the
/// reading was going: whatever is lit goes dark and the reading produces no enrolment for it.</summary>
public sealed record GuidedPermissionLost() : GuidedFeedEvent;

/// <summary>How a guided learner's feed balanced its starting: <see cref="StartedOk"/> for the feed
/// carrying on, or <see cref="Refused"/> with the platform's reason for why nothing was read,
/// recorded, and nothing starts.</summary>
/// <param name="Started">Whether the feed started.</param>
/// <param name="Reason">The platform's refusal reason, to the learner and the log.</param>
public sealed record GuidedFeedStart(bool Started, string? Reason = null)
{
    /// <summary>The feed carrying on.</summary>
    public static GuidedFeedStart StartedOk { get; } = new(true);

    /// <summary>The platform refusing, with its reason.</summary>
    /// <param name="reason">The platform's refusal reason, to the learner and the log.</param>
    public static GuidedFeedStart Refused(string reason) => new(false, reason);
}

/// <summary>
///     The voice-print replacement wired onto a guided learner's feed: while the sentence is
///     being sounded it arms the reading (see <see cref="VoiceReplacementStep"/>), disarms it
///     once the start has settled, and reports the reading's opening, ending or cancellation
///     through the learner's voice control.
/// </summary>
public sealed class VoiceControlEnrolmentSink : IGuidedEnrolmentSink
{
    /// <summary>Creates the sink over the learner's voice control.</summary>
    /// <param name="control">The learner's voice control, getting the reading's protocol reported.</param>
    public VoiceControlEnrolmentSink(IVoiceControl control)
    {
        _control = control;
    }

    /// <summary>Arms the reading for the sounding window (see
    /// <see cref="IGuidedEnrolmentSink.ReadingWillBegin"/>).</summary>
    public void ReadingWillBegin()
    {
        // This arms the reading before the sentence is sounded, and ReadingBeginSettled disarms it
        // again.
        _control.Replacement(VoiceReplacementStep.ArmReading);
    }

    /// <summary>Releases the sounding window (see
    /// <see cref="IGuidedEnrolmentSink.ReadingBeginSettled"/>).</summary>
    public void ReadingBeginSettled()
    {
        // This undoes the step armed in ReadingWillBegin.
        _control.Replacement(VoiceReplacementStep.DisarmReading);
    }

    /// <summary>Reports the reading's opening (<see cref="IGuidedEnrolmentSink.ReadingStarted"/>).</summary>
    public void ReadingStarted()
    {
        // The opening carries no decision, so false is passed as a placeholder flag.
        _control.GuidedRead(GuidedReadAction.Begin, false);
    }

    /// <summary>Reports the reading's ending, with its decision
    /// (<see cref="IGuidedEnrolmentSink.ReadingFinished"/>).</summary>
    /// <param name="accept">Whether the guided grader accepted the reading.</param>
    public void ReadingFinished(bool accept)
    {
        // The grader's decision is passed through unchanged.
        _control.GuidedRead(GuidedReadAction.Finish, accept);
    }

    /// <summary>Reports the attempt's end without finishing it
    /// (<see cref="IGuidedEnrolmentSink.ReadingCancelled"/>).</summary>
    public void ReadingCancelled()
    {
        // A cancellation always reports false, so the attempt is never accepted.
        _control.GuidedRead(GuidedReadAction.Cancel, false);
    }

    /// <summary>
    /// The sink holds this control for its whole life and reports every step through it.
    /// </summary>
    readonly IVoiceControl _control;
}
