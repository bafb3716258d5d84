// Stands in for the native engine's reading of a script (behind ralvalia_text_call): which characters are
// markup, which are the spoken words, the editor's styled ranges and marker edits, tricky spots and parts.
using System.Text;
using System.Text.RegularExpressions;

namespace RALVALIA.TextStandIn;

/// <summary>One spoken word: its UTF-16 range in the text (markers inside it included) and its letters.</summary>
internal readonly record struct Word(int Start, int End, string Text);

/// <summary>An edit: the range replaced, its replacement and the selection to land on.</summary>
internal sealed record MarkupChange((int Start, int Length) Range, string Replacement, (int Start, int Length) SelectionAfter);

/// <summary>
/// The script markup the editor writes and the prompter reads, each inside one line: <c>**words**</c> (or
/// <c>__words__</c>) is emphasis, shown bold; <c>*words*</c> (or <c>_words_</c>) is emphasis shown slanted;
/// <c>[words]</c> is a note and a short <c>(words)</c> an aside. Notes and asides are not read aloud, emphasis
/// markers and a heading's <c>#</c> marks are not words; a longer parenthesis is read.
/// </summary>
internal static partial class ScriptMarkup
{
    /// <summary>The most words the prompter follows at once (the editor's StageWordLimit).</summary>
    internal const int StageWordLimit = 15000;

    [GeneratedRegex(@"\[[^\]\n]*\]", RegexOptions.CultureInvariant)]
    private static partial Regex NotePattern();

    // An aside is a delivery cue: up to 40 characters in parentheses, followed by a space, the end or
    // punctuation. The same rule as Core's DesignedSlideWriter.ParenCuePattern (QuickDeck's spoken text),
    // mirrored here because that one is private to Core.
    [GeneratedRegex(@"\((?:[^()\n]{0,40})\)(?=\s|$|[.,;:!?])", RegexOptions.CultureInvariant)]
    private static partial Regex AsidePattern();

    [GeneratedRegex(@"(\*\*|__)(?=\S)([^\n]+?)(?<=\S)\1", RegexOptions.CultureInvariant)]
    private static partial Regex BoldPattern();

    // A lone * or _ is emphasis only where it does not touch a letter or digit outside, so snake_case and 2*3 stay.
    [GeneratedRegex(@"(?<![\p{L}\p{N}*_])([*_])(?=[^\s*_])[^*_\n]*?(?<=[^\s*_])\1(?![\p{L}\p{N}*_])", RegexOptions.CultureInvariant)]
    private static partial Regex EmphasisPattern();

    [GeneratedRegex(@"^[ ]{0,3}#{1,6}(?=[ \t])", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex HeadingMarks();

    [GeneratedRegex(@"^[ ]{0,3}#{1,6}[ \t]+(.+?)[ \t#]*$", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex HeadingLine();

    [GeneratedRegex(@"\n[ \t\r]*\n", RegexOptions.CultureInvariant)]
    private static partial Regex ParagraphBreak();

    [GeneratedRegex(@"^\s*(?:[-*+•]|\d+[.)])\s", RegexOptions.CultureInvariant)]
    private static partial Regex ListItem();

    internal enum Kind : byte { Text, Marker, Silent }

    /// <summary>What the markup of one text is: per character whether it is text, a hidden marker or silent.</summary>
    internal sealed class Reading
    {
        private readonly Kind[] _kinds;

        internal Reading(int length) => _kinds = new Kind[length];

        internal List<(int Start, int Length)> Bold { get; } = [];
        internal List<(int Start, int Length)> Emphasis { get; } = [];
        internal List<(int Start, int Length)> Notes { get; } = [];
        internal List<((int Start, int Length) Marker, (int Start, int Length) Span)> Markers { get; } = [];

        internal bool IsSilent(int index) => _kinds[index] == Kind.Silent;
        internal bool IsMarker(int index) => _kinds[index] == Kind.Marker;
        internal bool IsText(int index) => _kinds[index] == Kind.Text;

        internal void Set(int start, int length, Kind kind) => Array.Fill(_kinds, kind, start, length);
    }

    internal static Reading Read(string text)
    {
        var reading = new Reading(text.Length);
        foreach (Match note in NotePattern().Matches(text))
        {
            reading.Notes.Add((note.Index, note.Length));
            reading.Set(note.Index, note.Length, Kind.Silent);
        }
        // Notes go first, as in DesignedSlideWriter.Spoken: a parenthesis inside a note is silent with it, and a
        // note just after a cue counts as the space that ends the cue.
        foreach (Match aside in AsidePattern().Matches(NotePattern().Replace(text, note => new string(' ', note.Length))))
        {
            reading.Notes.Add((aside.Index, aside.Length));
            reading.Set(aside.Index, aside.Length, Kind.Silent);
        }
        reading.Notes.Sort();
        foreach (Match marks in HeadingMarks().Matches(text)) reading.Set(marks.Index, marks.Length, Kind.Silent);
        foreach (Match bold in BoldPattern().Matches(text))
        {
            if (!reading.IsText(bold.Index)) continue;
            var marker = bold.Groups[1].Length;
            var inner = bold.Groups[2];
            reading.Bold.Add((inner.Index, inner.Length));
            Hide(reading, (bold.Index, marker), (bold.Index, bold.Length));
            Hide(reading, (inner.Index + inner.Length, marker), (bold.Index, bold.Length));
        }
        foreach (Match emphasis in EmphasisPattern().Matches(text))
        {
            if (!reading.IsText(emphasis.Index) || !reading.IsText(emphasis.Index + emphasis.Length - 1)) continue;
            reading.Emphasis.Add((emphasis.Index, emphasis.Length));
            Hide(reading, (emphasis.Index, 1), (emphasis.Index, emphasis.Length));
            Hide(reading, (emphasis.Index + emphasis.Length - 1, 1), (emphasis.Index, emphasis.Length));
        }
        return reading;
    }

    private static void Hide(Reading reading, (int Start, int Length) marker, (int Start, int Length) span)
    {
        reading.Markers.Add((marker, span));
        reading.Set(marker.Start, marker.Length, Kind.Marker);
    }

    /// <summary>
    /// The spoken words: runs of text between whitespace, notes and asides; markers inside a run are
    /// skipped, and a run with no letter or digit is not a word.
    /// </summary>
    internal static List<Word> Words(string text, Reading reading)
    {
        var words = new List<Word>();
        var letters = new StringBuilder();
        int start = -1, end = -1;
        for (var i = 0; i <= text.Length; i++)
        {
            if (i == text.Length || char.IsWhiteSpace(text[i]) || reading.IsSilent(i))
            {
                var word = letters.ToString();
                if (word.EnumerateRunes().Any(Rune.IsLetterOrDigit)) words.Add(new Word(start, end, word));
                letters.Clear();
                start = -1;
                continue;
            }
            if (reading.IsMarker(i)) continue;
            if (start < 0) start = i;
            end = i + 1;
            letters.Append(text[i]);
        }
        return words;
    }

    internal static List<Word> Words(string text) => Words(text, Read(text));

    /// <summary>
    /// The words the prompter reads: a first line that only repeats the typed title is the title, not
    /// part of the talk.
    /// </summary>
    internal static List<Word> StageWords(string content, string? typedTitle)
    {
        var words = Words(content);
        if (typedTitle is null || words.Count == 0) return words;
        var lineEnd = content.IndexOf('\n', words[0].Start);
        if (lineEnd < 0) lineEnd = content.Length;
        var count = words.TakeWhile(word => word.Start < lineEnd).Count();
        var line = string.Join(' ', words.Take(count).Select(word => word.Text));
        return TextRules.Fold(TextRules.TrimEndPunctuation(line)) == TextRules.Fold(TextRules.TrimEndPunctuation(typedTitle))
            ? words.Skip(count).ToList()
            : words;
    }

    /// <summary>
    /// Wraps the selection in the markers, or takes them away when they already enclose it (just outside
    /// or at its ends). Whitespace at the selection's ends stays outside; an empty selection, or one that
    /// crosses a line, makes no edit.
    /// </summary>
    internal static MarkupChange? Toggle(string text, int start, int length, string open, string close)
    {
        if (start < 0 || length <= 0 || start + length > text.Length) return null;
        int from = start, to = start + length;
        while (from < to && char.IsWhiteSpace(text[from])) from++;
        while (to > from && char.IsWhiteSpace(text[to - 1])) to--;
        if (from == to || text.AsSpan(from, to - from).IndexOfAny('\n', '\r') >= 0) return null;

        var selected = text[from..to];
        if (from >= open.Length && to + close.Length <= text.Length
            && text.AsSpan(from - open.Length, open.Length).SequenceEqual(open)
            && text.AsSpan(to, close.Length).SequenceEqual(close))
        {
            var outer = from - open.Length;
            return new MarkupChange((outer, to + close.Length - outer), selected, (outer, selected.Length));
        }
        if (selected.Length > open.Length + close.Length && selected.StartsWith(open, StringComparison.Ordinal)
            && selected.EndsWith(close, StringComparison.Ordinal))
        {
            var inner = selected[open.Length..^close.Length];
            return new MarkupChange((from, selected.Length), inner, (from, inner.Length));
        }
        return new MarkupChange((from, selected.Length), open + selected + close, (from + open.Length, selected.Length));
    }

    /// <summary>
    /// Toggles an aside; a wrap is made only where it reads as one, so a selection the aside rule would read
    /// aloud (too long, or touching a letter after it) makes no edit.
    /// </summary>
    internal static MarkupChange? ToggleAside(string text, int start, int length)
    {
        var change = Toggle(text, start, length, "(", ")");
        if (change is null || change.Replacement.Length < change.Range.Length) return change;
        var marked = text.Remove(change.Range.Start, change.Range.Length).Insert(change.Range.Start, change.Replacement);
        return Read(marked).Notes.Contains((change.Range.Start, change.Replacement.Length)) ? change : null;
    }

    /// <summary>Words inside emphasis, bold or slanted.</summary>
    internal static int Emphasized(IEnumerable<Word> words, Reading reading) =>
        words.Count(word => reading.Bold.Concat(reading.Emphasis)
            .Any(range => word.Start >= range.Start && word.Start < range.Start + range.Length));

    /// <summary>Markdown headings (<c># Heading</c>) in order, with where their words start among the stage words.</summary>
    internal static List<(string Text, int Ordinal, int TokenIndex, int TokenCount, (int Start, int Length) Range)> Outline(
        string content, IReadOnlyList<Word> stageWords)
    {
        var outline = new List<(string, int, int, int, (int, int))>();
        foreach (Match heading in HeadingLine().Matches(content))
        {
            var text = heading.Groups[1];
            var first = stageWords.Count(word => word.Start < text.Index);
            var count = stageWords.Count(word => word.Start >= text.Index && word.Start < text.Index + text.Length);
            outline.Add((text.Value, outline.Count + 1, first, count, (text.Index, text.Length)));
        }
        return outline;
    }

    internal static bool LooksLikeMarkdown(string content) =>
        HeadingLine().IsMatch(content) || TextRules.HasMarkdownLink(content)
        || content.Split('\n').Count(line => ListItem().IsMatch(line) && !char.IsDigit(line.TrimStart()[0])) >= 2;

    /// <summary>
    /// Places where sentences (or list items) open with the same three words, which a reader's eye can
    /// jump between: one mark per opening, with the opening words at each place.
    /// </summary>
    internal static List<(string Id, string Kind, List<(int Start, int Length)> Places)> TrickySpots(string content)
    {
        var words = Words(content);
        var openings = new Dictionary<(string Kind, string Key), List<(int Start, int Length)>>();
        for (var i = 0; i + 2 < words.Count; i++)
        {
            if (i > 0 && !EndsSentence(content, words[i - 1], words[i])) continue;
            if (EndsSentence(content, words[i], words[i + 1]) || EndsSentence(content, words[i + 1], words[i + 2])) continue;
            var lineStart = content.LastIndexOf('\n', Math.Max(0, words[i].Start - 1)) + 1;
            var kind = ListItem().IsMatch(content.AsSpan(lineStart, words[i].End - lineStart).ToString())
                ? "similarListItems" : "repeatedOpening";
            var key = TextRules.Fold(string.Join(' ', words.Skip(i).Take(3).Select(word => TextRules.TrimEndPunctuation(word.Text))));
            if (!openings.TryGetValue((kind, key), out var places)) openings[(kind, key)] = places = [];
            places.Add((words[i].Start, words[i + 2].End - words[i].Start));
        }
        return openings.Where(group => group.Value.Count > 1)
            .Select(group => ($"{group.Key.Kind}:{group.Value[0].Start}", group.Key.Kind, group.Value))
            .OrderBy(mark => mark.Value[0].Start)
            .ToList();
    }

    // A sentence ends after . ! ? (before closing quotes and brackets) or at a line break.
    private static bool EndsSentence(string content, Word before, Word after) =>
        content.AsSpan(before.End, after.Start - before.End).IndexOfAny('\n', '\r') >= 0
        || before.Text.TrimEnd('"', '\'', '”', '’', ')', ']') is [.., '.' or '!' or '?' or '…'];

    /// <summary>
    /// Parts short enough to follow: whole paragraphs gathered while they fit under the stage limit, a
    /// paragraph longer than the limit cut between words. No parts when the script already fits.
    /// </summary>
    internal static List<(string Title, string Content)> SplitParts(string title, string content, string? typedTitle)
    {
        var stage = StageWords(content, typedTitle);
        if (stage.Count <= StageWordLimit) return [];

        var pieces = new List<(string Text, int Words)>();
        foreach (var paragraph in ParagraphBreak().Split(content).Select(p => p.Trim()).Where(p => p.Length > 0))
        {
            var words = Words(paragraph);
            var cut = 0;
            for (var next = StageWordLimit; next < words.Count; next += StageWordLimit)
            {
                pieces.Add((paragraph[cut..words[next].Start].TrimEnd(), StageWordLimit));
                cut = words[next].Start;
            }
            pieces.Add((paragraph[cut..], words.Count - (words.Count - 1) / StageWordLimit * StageWordLimit));
        }
        // The title line the stage does not read is not counted against the first part.
        pieces[0] = (pieces[0].Text, Math.Max(0, pieces[0].Words - (Words(content).Count - stage.Count)));

        var parts = new List<StringBuilder>();
        var size = StageWordLimit + 1;
        foreach (var (text, words) in pieces)
        {
            if (size + words > StageWordLimit)
            {
                parts.Add(new StringBuilder());
                size = 0;
            }
            if (parts[^1].Length > 0) parts[^1].Append("\n\n");
            parts[^1].Append(text);
            size += words;
        }
        return parts.Select((part, index) => (TextRules.PartTitle(title, index + 1), part.ToString())).ToList();
    }
}
