using System;
using System.Collections.Generic;
using RALVALIA.Engine;

namespace RALVALIA.Core.Prompter;

/// <summary>
/// What the window needs to say about a caption's words, per word: the cursor, and the veil
/// ranges that mark words heard ahead of it.
/// </summary>
public sealed class ReadingProgress
{
    readonly (int First, int Last)[][] _ranges;
    readonly double[] _strength;
    /// <summary>
    /// VeilStrengthOf and the other-channel loop in ChangedVeils count only the first VeilChannels
    /// of the five range lists.
    /// </summary>
    const int VeilChannels = 4;

    int _wordCount;

    public ReadingProgress(int wordCount)
    {
        _wordCount = wordCount;
        // One range list per channel, all empty, so no word starts veiled.
        _ranges = [[], [], [], [], []];
        _strength = [1, 1, 1, 0.5, 1];
    }

    public int WordCount => _wordCount;

    /// <summary>The first spoken word still carrying the cursor — everything before it is read.</summary>
    public int Cursor { get; private set; }

    /// <summary>The first word the current hearing cue reaches, or null when there is none at or after the cursor.</summary>
    public int? HearingCueWord => _ranges[(int)HeardChannel.HearingCue] is [{ } span, ..] && span.First >= Cursor && span.First < WordCount
        ? span.First : null;

    /// <summary>
    /// The caption's emphasis at <paramref name="word"/>. Words before the cursor are read, then
    /// heard where a veil covers them, then the cursor itself, then upcoming.
    /// </summary>
    public WordState StateOf(int word) => word < Cursor ? WordState.Read
        : VeilStrengthOf(word) > 0 ? WordState.Heard
        : word == Cursor ? WordState.Cursor
        : WordState.Upcoming;

    /// <summary>
    /// The strongest veil covering <paramref name="word"/>. It is zero outside the words or
    /// before the cursor.
    /// </summary>
    public double VeilStrengthOf(int word)
    {
        // The unsigned cast rejects negative words and words at or past WordCount in one test.
        if ((uint)word >= (uint)WordCount || word < Cursor) return 0;
        var strength = 0.0;
        for (var channel = 0; channel < VeilChannels; channel++)
        {
            if (!Contains(_ranges[channel], word)) continue;
            strength = Math.Max(strength, _strength[channel]);
        }
        return strength;
    }

    /// <summary>The half-open word ranges held under one veil channel, ascending and disjoint.</summary>
    public IReadOnlyList<(int First, int Last)> RangesOf(HeardChannel channel) => _ranges[(int)channel];

    /// <summary>
    /// Sets one channel's ranges and strength. The strength is clamped into [0, 1]. A strength
    /// that is not finite falls back to 0.5 for the unheard caption and 1 for every other channel.
    /// Returns the word span whose drawing changed, or (0, -1) when nothing did.
    /// </summary>
    public (int First, int Last) SetHeard(HeardChannel channel, IReadOnlyList<(int First, int Last)> ranges, double strength)
    {
        var index = (int)channel;
        var normalized = double.IsFinite(strength)
            ? Math.Clamp(strength, 0, 1)
            : channel == HeardChannel.UnheardCaption ? 0.5 : 1;
        var previous = _ranges[index];
        // The raw input is compared first, so an unchanged call allocates nothing.
        if (_strength[index] == normalized && SameRanges(previous, ranges)) return (0, -1);

        // Normalize always builds a new array, so the caller's list can change afterwards without
        // touching the stored ranges.
        var next = Normalize(ranges);
        // Catches input that differs raw but normalizes to the stored ranges, such as the same
        // ranges out of order.
        if (_strength[index] == normalized && previous.AsSpan().SequenceEqual(next.AsSpan())) return (0, -1);

        if (channel == HeardChannel.HearingCue)
        {
            // Only the cue's first word is drawn, so the old and the new first word redraw.
            var firstBefore = HearingCueWord;
            _ranges[index] = next;
            _strength[index] = normalized;
            var firstAfter = HearingCueWord;
            // A change of strength alone never moves the first word, so it redraws nothing.
            if (firstBefore == firstAfter) return (0, -1);
            var first = int.MaxValue;
            var last = -1;
            // The span runs from the lower word to the higher, so a cue moving from 3 to 10
            // redraws 3 through 10.
            if (firstBefore is { } before) (first, last) = (before, before);
            if (firstAfter is { } after)
            {
                first = Math.Min(first, after);
                last = Math.Max(last, after);
            }
            return (first, last);
        }

        // This must run before the fields are replaced, since it reads the old ranges and strength
        // from them.
        var changed = ChangedVeils(index, next, normalized);
        _ranges[index] = next;
        _strength[index] = normalized;
        return changed;
    }

    /// <summary>Advance to <paramref name="word"/>; returns the span whose state changes, so the repaint covers it.</summary>
    public (int First, int Last) MoveCursor(int word)
    {
        word = Math.Clamp(word, 0, WordCount);
        var moved = Cursor;
        Cursor = word;
        // Moving the cursor from 3 to 7 returns (3, 7): words 3 to 6 become read and 7 the cursor.
        // The last word is capped at WordCount − 1, so finishing again from WordCount returns the
        // empty (n, n − 1).
        return (Math.Min(moved, word), Math.Min(Math.Max(moved, word), WordCount - 1));
    }

    public (int First, int Last) Finish() => MoveCursor(WordCount);

    static bool Contains((int First, int Last)[] ranges, int word)
    {
        foreach (var (first, last) in ranges)
        {
            if (word >= first && word < last) return true;
        }

        return false;
    }

    static bool SameRanges((int First, int Last)[] previous, IReadOnlyList<(int First, int Last)> next)
    {
        if (previous.Length != next.Count) return false;
        for (var index = 0; index < previous.Length; index++)
        {
            var left = previous[index];
            var right = next[index];
            if (left.First != right.First || left.Last != right.Last) return false;
        }

        return true;
    }

    /// <summary>
    /// The words from the cursor on whose strongest veil differs once the changed channel takes
    /// its new ranges and strength. Returns (0, -1) when there are none.
    /// </summary>
    (int First, int Last) ChangedVeils(int changedChannel, (int First, int Last)[] next, double nextStrength)
    {
        var previous = _ranges[changedChannel];
        // Starts at the earlier first word of the old and new ranges, but never before the cursor,
        // since read words draw the same under any veil.
        var first = Math.Max(Cursor, Math.Min(previous.Length == 0 ? WordCount : previous[0].First, next.Length == 0 ? WordCount : next[0].First));
        var last = Math.Max(previous.Length == 0 ? 0 : previous[^1].Last, next.Length == 0 ? 0 : next[^1].Last);
        if (first >= last) return (0, -1);

        // One position per channel lets each range list be walked forward once across the whole
        // scan.
        Span<int> previousPosition = stackalloc int[VeilChannels], nextPosition = stackalloc int[VeilChannels];
        previousPosition.Clear();
        nextPosition.Clear();
        var changedFirst = int.MaxValue;
        var changedLast = -1;
        for (var word = first; word < last;)
        {
            var boundary = last;
            var beforeStrength = RangeStrengthAt(previous, _strength[changedChannel], word, ref previousPosition[changedChannel], ref boundary);
            var afterStrength = RangeStrengthAt(next, nextStrength, word, ref nextPosition[changedChannel], ref boundary);
            // A run where the changed channel reads the same cannot change any word, so the other
            // channels are not consulted.
            if (beforeStrength == afterStrength)
            {
                word = boundary;
                continue;
            }

            var before = 0.0;
            for (var channel = 0; channel < VeilChannels; channel++)
            {
                if (channel == changedChannel) continue;
                before = Math.Max(before, RangeStrengthAt(_ranges[channel], _strength[channel], word, ref previousPosition[channel], ref boundary));
            }

            // The strongest veil moves only when the changed channel was or becomes the strongest.
            // Another channel at 1 hides a change from 0.5 to 0.
            if (Math.Max(before, beforeStrength) != Math.Max(before, afterStrength))
            {
                changedFirst = Math.Min(changedFirst, word);
                // Runs ascend, so the last assignment is the furthest. The returned span also
                // covers unchanged runs between changed ones.
                changedLast = boundary - 1;
            }

            word = boundary;
        }

        return changedLast >= 0 ? (changedFirst, changedLast) : (0, -1);
    }

    /// <summary>
    /// One channel's strength at <paramref name="word"/>. It advances <paramref name="position"/>
    /// past the ranges already behind the word and pulls <paramref name="boundary"/> in to where
    /// the strength next changes. A channel of zero strength covers nothing.
    /// </summary>
    static double RangeStrengthAt((int First, int Last)[] ranges, double strength, int word, ref int position, ref int boundary)
    {
        // A zero-strength channel neither advances its position nor pulls in the boundary, so it
        // never splits a run.
        if (strength == 0) return 0;
        while (position < ranges.Length && ranges[position].Last <= word) position++;
        if (position == ranges.Length) return 0;
        var (first, last) = ranges[position];
        if (word < first)
        {
            boundary = Math.Min(boundary, first);
            return 0;
        }

        boundary = Math.Min(boundary, last);
        return strength;
    }

    /// <summary>
    /// One sorted, disjoint set of ranges, clipped to the words. Ranges that already are so are
    /// copied as they are.
    /// </summary>
    (int First, int Last)[] Normalize(IReadOnlyList<(int First, int Last)> ranges)
    {
        if (ranges.Count == 0) return [];
        var sorted = true;
        for (var index = 0; index < ranges.Count; index++)
        {
            var (first, last) = ranges[index];
            // Ranges must be in bounds, non-empty, and start after the previous Last. Touching
            // ranges such as (5, 8) and (8, 10) fail here and get merged.
            if (first < 0 || last > WordCount || last <= first || index > 0 && first <= ranges[index - 1].Last)
            {
                sorted = false;
                break;
            }
        }
        if (sorted)
        {
            var output = new (int First, int Last)[ranges.Count];
            for (var index = 0; index < output.Length; index++) output[index] = ranges[index];
            return output;
        }
        var pieces = new List<(int First, int Last)>(ranges.Count);
        foreach (var (first, last) in ranges)
        {
            var clippedFirst = Math.Max(first, 0);
            var clippedLast = Math.Min(last, WordCount);
            // Ranges that are empty or inverted after clipping are dropped.
            if (clippedLast > clippedFirst) pieces.Add((clippedFirst, clippedLast));
        }
        pieces.Sort();
        var normalized = new List<(int First, int Last)>(pieces.Count);
        foreach (var piece in pieces)
        {
            // Overlapping or touching pieces merge, so (2, 5), (4, 9) and (9, 12) become (2, 12).
            if (normalized.Count > 0 && piece.First <= normalized[^1].Last)
                normalized[^1] = (normalized[^1].First, Math.Max(normalized[^1].Last, piece.Last));
            else normalized.Add(piece);
        }

        return normalized.ToArray();
    }
}
