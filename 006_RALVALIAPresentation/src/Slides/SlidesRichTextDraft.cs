/*
 * Keeps a list of styled text runs in step with the plain editor text. ReplaceText compares the
 * old and new text by grapheme cluster and keeps the runs around the common prefix and suffix. It
 * styles the changed middle like the run where the change starts. ApplyStyle splits runs at a
 * selection and passes the selected pieces through a caller's change. Both build their output
 * through Append, which drops empty runs and merges neighbours that differ only in Text.
 */
using System.Globalization;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Presentation.Slides;

/// <summary>Keeps native newlines, spellcheck edits and formatting spans in editor-sized draft runs.</summary>
public static class SlidesRichTextDraft
{
    public static List<EditTextRun> ReplaceText(IReadOnlyList<EditTextRun> runs, string newText,
        EditTextRun typingRun)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(newText);
        ArgumentNullException.ThrowIfNull(typingRun);
        var oldText = string.Concat(runs.Select(run => run.Text));
        // When the text is unchanged, the method returns copies of the input runs. If there were
        // no runs, it returns one empty run styled like typingRun, so the caller still gets a run
        // to type into.
        if (string.Equals(oldText, newText, StringComparison.Ordinal))
        {
            return runs.Count == 0 ? [Clone(typingRun) with { Text = "" }] :
                runs.Select(Clone).ToList();
        }
        // Each array holds the char offsets where grapheme clusters start. Because the prefix and
        // suffix scans step by cluster, they never split a surrogate pair or a combining sequence.
        var oldBounds = StringInfo.ParseCombiningCharacters(oldText);
        var newBounds = StringInfo.ParseCombiningCharacters(newText);
        var prefix = 0;
        while (prefix < oldBounds.Length && prefix < newBounds.Length &&
               Grapheme(oldText, oldBounds, prefix).SequenceEqual(Grapheme(newText, newBounds, prefix)))
            prefix++;
        var suffix = 0;
        // The suffix is limited to what remains after the prefix, so the two never overlap. For
        // example, "cat" to "cart" gives a prefix of 2 and a suffix of 1, so the old middle is
        // empty at offset 2 and "r" fills new offsets 2 to 3.
        while (suffix < oldBounds.Length - prefix && suffix < newBounds.Length - prefix &&
               Grapheme(oldText, oldBounds, oldBounds.Length - suffix - 1).SequenceEqual(
                   Grapheme(newText, newBounds, newBounds.Length - suffix - 1)))
            suffix++;
        var oldStart = Boundary(oldText, oldBounds, prefix);
        var newStart = Boundary(newText, newBounds, prefix);
        var oldEnd = Boundary(oldText, oldBounds, oldBounds.Length - suffix);
        var newEnd = Boundary(newText, newBounds, newBounds.Length - suffix);
        var result = new List<EditTextRun>();
        AppendRange(result, runs, 0, oldStart);
        if (newEnd > newStart)
        {
            // Inserted text takes the style of the run at the edit point, or of the last non-empty
            // run when the edit is at the end of the text.
            var style = StyleAt(runs, oldStart, typingRun);
            Append(result, style with { Text = newText[newStart..newEnd] });
        }
        AppendRange(result, runs, oldEnd, oldText.Length);
        // Deleting all of the text still leaves one empty run that keeps the first run's style.
        if (result.Count == 0)
            result.Add(Clone(runs.Count == 0 ? typingRun : runs[0]) with { Text = "" });
        return result;
    }

    public static List<EditTextRun> ApplyStyle(IReadOnlyList<EditTextRun> runs, int start, int length,
        Func<EditTextRun, EditTextRun> change)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentNullException.ThrowIfNull(change);
        var total = runs.Sum(run => run.Text.Length);
        if (total == 0)
            return [Clone(change(Clone(runs.Count == 0 ? new EditTextRun() : runs[0]))) with { Text = "" }];
        // A length of zero or less styles the whole text. Otherwise start is clamped into the text
        // and the end is cut at the text's length. For example, runs "Hello" and " world" with
        // start 3 and length 4 select 3..7 and give "Hel", then a styled "lo w" merged across both
        // runs, then "orld".
        var target = length <= 0 ? 0 : Math.Clamp(start, 0, total);
        var targetEnd = length <= 0 ? total : target + Math.Min(length, total - target);
        var result = new List<EditTextRun>();
        var position = 0;
        foreach (var run in runs)
        {
            var runEnd = position + run.Text.Length;
            var selectedStart = Math.Max(position, target);
            var selectedEnd = Math.Min(runEnd, targetEnd);
            if (selectedStart >= selectedEnd)
                Append(result, run);
            else
            {
                Append(result, run with { Text = run.Text[..(selectedStart - position)] });
                var selected = run.Text[(selectedStart - position)..(selectedEnd - position)];
                var styled = change(Clone(run) with { Text = selected });
                // The text is set back after change runs, so the callback can alter the style but
                // never the characters.
                Append(result, styled with { Text = selected });
                Append(result, run with { Text = run.Text[(selectedEnd - position)..] });
            }
            position = runEnd;
        }
        return result;
    }

    private static int Boundary(string text, int[] starts, int index) =>
        index == starts.Length ? text.Length : starts[index];

    private static ReadOnlySpan<char> Grapheme(string text, int[] starts, int index) =>
        text.AsSpan(starts[index], Boundary(text, starts, index + 1) - starts[index]);

    /// <summary>
    /// Empty runs are skipped because they hold no position. If every run is empty, the result is
    /// the first run, or the fallback when the list is empty.
    /// </summary>
    private static EditTextRun StyleAt(IReadOnlyList<EditTextRun> runs, int position, EditTextRun fallback)
    {
        var at = 0;
        var last = runs.Count == 0 ? fallback : runs[0];
        foreach (var run in runs)
        {
            if (run.Text.Length == 0) continue;
            if (position < at + run.Text.Length) return run;
            last = run;
            at += run.Text.Length;
        }
        return last;
    }

    private static void AppendRange(List<EditTextRun> result, IReadOnlyList<EditTextRun> runs, int start, int end)
    {
        var at = 0;
        foreach (var run in runs)
        {
            var runStart = Math.Max(start, at);
            var runEnd = Math.Min(end, at + run.Text.Length);
            if (runEnd > runStart)
                Append(result, run with { Text = run.Text[(runStart - at)..(runEnd - at)] });
            at += run.Text.Length;
            // Runs are walked in order, so once the running offset reaches end, no later run can
            // overlap the range.
            if (at >= end) return;
        }
    }

    /// <summary>
    /// The with-expression on Color gives the copy its own Color instance rather than sharing the
    /// input's.
    /// </summary>
    private static EditTextRun Clone(EditTextRun run) => run with { Color = run.Color is null ? null : run.Color with { } };

    private static void Append(List<EditTextRun> result, EditTextRun run)
    {
        if (run.Text.Length == 0) return;
        var candidate = Clone(run);
        // The runs are compared as records with Text blanked, so any difference other than the
        // text keeps them as separate runs.
        if (result.Count > 0 && result[^1] with { Text = "" } == candidate with { Text = "" })
            result[^1] = result[^1] with { Text = result[^1].Text + candidate.Text };
        else
            result.Add(candidate);
    }
}
