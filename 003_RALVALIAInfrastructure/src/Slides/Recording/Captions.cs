using System.Globalization;
using System.Text;

namespace RALVALIA.Infrastructure.Slides.Recording;

/// <summary>One caption: the text shown from <paramref name="Start"/> seconds until the next one.</summary>
internal sealed record ScriptSpan(string Script, double Start);

/// <summary>WebVTT for a take: each span is one cue that lasts until the next span or the movie's end.</summary>
internal static class CaptionWriter
{
    public static string Build(IReadOnlyList<ScriptSpan> spans, double durationSeconds)
    {
        var vtt = new StringBuilder("WEBVTT\n\n");
        for (int index = 0; index < spans.Count; index++)
        {
            string text = spans[index].Script.Trim();
            double start = spans[index].Start;
            double end = Math.Min(durationSeconds, index + 1 < spans.Count ? spans[index + 1].Start : durationSeconds);
            // A blank script or a span with no time on screen makes no cue; "-->" may not appear in a cue.
            if (text.Length == 0 || end <= start) continue;
            vtt.Append(Time(start)).Append(" --> ").Append(Time(end)).Append('\n')
               .Append(text.Replace("-->", "->", StringComparison.Ordinal).ReplaceLineEndings("\n")).Append("\n\n");
        }
        return vtt.ToString();
    }

    private static string Time(double seconds) =>
        TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
}

/// <summary>The committed transcript as it was heard: each committed line is a cue from its commit on.</summary>
internal sealed class CommittedCaptionTrack
{
    private readonly List<ScriptSpan> _spans = [];

    public void Append(string text, double seconds) => _spans.Add(new ScriptSpan(text, seconds));

    public string Build(double durationSeconds) => CaptionWriter.Build(_spans, durationSeconds);
}
