using System.Text;
using RALVALIA.Core.Prompter;
using RALVALIA.Engine;

namespace RALVALIA.Core.Practice;

/// <summary>One script line offered for practice: its text, its word range, and its words.</summary>
public sealed record PracticeLine(string Text, int From, int To, IReadOnlyList<string> Words);

/// <summary>The outcome of a practice run, and the lines to check again.</summary>
public sealed record PracticeResult(PracticeResultKind Kind, IReadOnlyList<PracticeLine> Lines)
{
    /// <summary>
    /// Finished and any other kind share the plain closing title.
    /// </summary>
    public string Title => Kind switch
    {
        PracticeResultKind.Ready => "Ready",
        PracticeResultKind.CheckLines => "Check these lines",
        _ => "Practice finished.",
    };
}

/// <summary>The rules of a practice run: when it may start, how the room and microphone are judged, and what it reports.</summary>
public static class PracticeRunRules
{
    /// <summary>The most lines a practice result lists.</summary>
    public const int MaximumLines = 5;

    /// <summary>How long the room is listened to before its noise floor is judged, in seconds.</summary>
    public const double RoomListeningSeconds = 2;

    /// <summary>A noise floor above this marks the room as noisy.</summary>
    public const double NoisyFloorDecibels = -50;

    public static bool EntryEnabled(bool idle, bool hasScript, bool available = true) => available && idle && hasScript;

    /// <summary>Whether a reading that reached just before <paramref name="exclusiveWord"/> covered the whole span.</summary>
    public static bool SpanCompleted(int exclusiveWord, int spanEnd) => spanEnd > 0 && exclusiveWord >= spanEnd;

    /// <summary>
    /// The result of a run: nothing measured is a plain finish; a run with no flagged spans is ready once it reached the end;
    /// otherwise the lines that overlap a flagged span are listed, up to <see cref="MaximumLines"/>.
    /// </summary>
    public static PracticeResult Result(PracticeSummaryEvent? summary, IReadOnlyList<PracticeLine> lines, int spanEnd)
    {
        if (summary is null || !summary.Measured)
        {
            return new PracticeResult(PracticeResultKind.Finished, Array.Empty<PracticeLine>());
        }

        if (summary.Spans.Count == 0)
        {
            // The last reached index is inclusive, hence the plus one. Example: last word 9 and
            // span end 10 are complete.
            var kind = SpanCompleted(summary.LastReachedWordIndex + 1, spanEnd) ? PracticeResultKind.Ready : PracticeResultKind.Finished;
            return new PracticeResult(kind, Array.Empty<PracticeLine>());
        }

        // Ranges are half-open, so a span that only touches a line at its end does not flag it.
        // Lines keep script order and stop at five.
        var flagged = lines
            .Where(line => summary.Spans.Any(span => span.From < line.To && line.From < span.To))
            .Take(MaximumLines)
            .ToArray();
        // Flagged spans overlapping no listed line still give a plain finish.
        return new PracticeResult(flagged.Length == 0 ? PracticeResultKind.Finished : PracticeResultKind.CheckLines, flagged);
    }

    /// <summary>Splits the paragraphs into lines at each line break; a line without words is skipped.</summary>
    public static IReadOnlyList<PracticeLine> Lines(IReadOnlyList<Paragraph> paragraphs)
    {
        var result = new List<PracticeLine>();
        foreach (var paragraph in paragraphs)
        {
            var text = new StringBuilder();
            var words = new List<string>();
            var first = -1;
            var last = -1;

            void Flush()
            {
                if (first >= 0)
                {
                    // The To value is exclusive, one past the last word index.
                    result.Add(new PracticeLine(text.ToString().Trim(), first, last + 1, words.ToArray()));
                }

                text.Clear();
                words.Clear();
                first = -1;
                last = -1;
            }

            foreach (var segment in paragraph.Segments)
            {
                if (segment.Kind == SegmentKind.LineBreak)
                {
                    Flush();
                    continue;
                }

                // Every non-break segment adds its text, so the line keeps spacing and
                // punctuation; Trim removes it only at the ends.
                text.Append(segment.Text);
                if (segment.Kind == SegmentKind.Word)
                {
                    if (first < 0)
                    {
                        first = segment.Word;
                    }

                    last = segment.Word;
                    words.Add(segment.Text);
                }
            }

            // The paragraph's closing line is flushed here, and each paragraph starts a new line.
            Flush();
        }

        return result;
    }

    /// <summary>Judges the room once it has been listened to long enough and a noise floor is known.</summary>
    public static PracticeRoom Room(double? floorDb, double seconds)
    {
        if (seconds < RoomListeningSeconds || floorDb is not double floor)
        {
            return PracticeRoom.Listening;
        }

        // A floor of exactly -50 dB counts as quiet.
        return floor > NoisyFloorDecibels ? PracticeRoom.Noisy : PracticeRoom.Quiet;
    }

    public static bool CanContinue(PracticeMicrophone microphone, PracticeRoom room) =>
        microphone == PracticeMicrophone.Allowed && room != PracticeRoom.Listening;

    /// <summary>
    /// The room state a silence leads to: listening that heard nothing long enough is not measured, and a reading after
    /// that goes back to listening; <c>null</c> when nothing changes.
    /// </summary>
    public static PracticeRoom? Silence(PracticeRoom room, bool hasReading, double seconds)
    {
        switch (room)
        {
            case PracticeRoom.Listening:
                if (!hasReading && seconds >= RoomListeningSeconds)
                {
                    return PracticeRoom.NotMeasured;
                }

                break;
            case PracticeRoom.NotMeasured:
                if (hasReading)
                {
                    // Sound heard after a failed measurement restarts listening.
                    return PracticeRoom.Listening;
                }

                break;
        }

        return null;
    }

    /// <summary>The microphone state after activation: a denial wins, and a previous denial that is no longer reported is lifted.</summary>
    public static PracticeMicrophone MicrophoneOnActivation(PracticeMicrophone current, bool denied)
    {
        if (denied)
        {
            return PracticeMicrophone.Denied;
        }

        // Only a denial is lifted by activation; any other state is kept as it was.
        return current == PracticeMicrophone.Denied ? PracticeMicrophone.Allowed : current;
    }
}
