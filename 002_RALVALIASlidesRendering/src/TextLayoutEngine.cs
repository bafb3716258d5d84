using System.Globalization;
using System.Text;
using RALVALIA.Core.Slides.Contracts;
using SkiaSharp;

namespace RALVALIA.Slides.Rendering;

/// <summary>
/// The measured layout of one text frame: every paragraph broken into lines that fit
/// the frame's columns, carrying bidirectional visual order.
/// </summary>
internal static class TextLayoutEngine
{
    /// <summary>Scales a lower-case glyph for true small capitals.</summary>
    private const double SmallCapsFactor = 0.8;
    /// <summary>Absorbs floating-point accumulation so a line that exactly fits is not pushed to the next column.</summary>
    private const double FitSlack = 1e-3;

    /// <summary>
    /// Lays one text frame out into the rectangle <paramref name="width"/> ×
    /// <paramref name="height"/>, broken into newspaper columns. Wrapped text is carried
    /// into the next column; with wrapping off a line simply runs past the column edge.
    /// </summary>
    public static TextLayoutResult Layout(DisplayText text, double width, double height, TextStyleCache styles)
    {
        var fontScale = string.Equals(text.Autofit, "shrink", StringComparison.OrdinalIgnoreCase)
            ? Math.Clamp(text.FontScale, 0.01, 1.0)
            : 1.0;

        var columns = Math.Clamp(text.Columns, 1, 16);
        var spacing = Math.Max(0.0, text.ColumnSpacing);
        // Column width is never below 1, e.g. width 300, three columns, spacing 12 gives (300 -
        // 24) / 3 = 92.
        var columnWidth = Math.Max(1.0, (width - (spacing * (columns - 1))) / columns);

        var result = new TextLayoutResult(columns, columnWidth, spacing);
        var fallback = FallbackStyle(text, fontScale, styles);
        var casing = TextCasing.CultureFor(text);

        double fill = 0.0;         // height consumed in the current column
        int column = 0;

        for (var index = 0; index < text.Paragraphs.Count; index++)
        {
            var paragraph = text.Paragraphs[index];
            var (lines, previousStyle) = LayoutParagraph(
                paragraph, index, text.Wrap, text.LineSpacingReduction, columnWidth,
                fontScale, styles, fallback, casing);
            fallback = previousStyle;

            // Space before a paragraph is left out at the top of a column.
            if (index > 0 && fill > 0.0)
            {
                // The first paragraph never gets space before, even when it lies lower in a
                // column.
                fill += Math.Max(0.0, paragraph.SpaceBefore);
            }

            foreach (var line in lines)
            {
                // A line that will not fit in what is left of this column starts the next
                // one, unless it is the first line of a column, which must be taken as
                // is no matter how tall it turns out to be.
                if (column < columns - 1 && fill > 0.0 && fill + line.Height > height + FitSlack)
                {
                    column++;
                    fill = 0.0;
                }

                line.Column = column;
                line.Top = fill;
                fill += line.Height;
                // The used height of a column is its fill after its last line, so trailing space
                // after a paragraph is not counted unless another line follows.
                result.UsedHeight[column] = fill;

                // Wrapping has already confined a wrapping frame to its width, so a line
                // that still escapes it did so because it is an unbreakable run or was
                // deliberately left unwrapped.
                if (line.Left + line.Width > columnWidth + FitSlack)
                {
                    result.Overflows = true;
                }

                result.Lines.Add(line);
            }

            // Space after is added even to the last paragraph of a column; the next column resets
            // the fill to zero anyway.
            fill += Math.Max(0.0, paragraph.SpaceAfter);
        }

        // Text that still runs past the bottom of the last column overflows.
        if (result.UsedHeight[columns - 1] > height + FitSlack)
        {
            result.Overflows = true;
        }

        return result;
    }

    /// <summary>
    /// The style of the frame's first run, or a default style when the frame holds no runs.
    /// </summary>
    private static TextRunStyle FallbackStyle(DisplayText text, double fontScale, TextStyleCache styles)
    {
        foreach (var paragraph in text.Paragraphs)
        {
            foreach (var run in paragraph.Runs)
            {
                // Only the first run of the first paragraph with any runs is used, even when that
                // run's text is empty.
                return StyleOf(run, run.FontSize, fontScale, styles);
            }
        }

        return new TextRunStyle(
            styles.Get("Helvetica Neue", 18.0 * fontScale, 400.0, false),
            SKColors.Black, false, 0.0, 0.0);
    }

    private static TextRunStyle StyleOf(DisplayRun run, double sizeBeforeScale, double fontScale, TextStyleCache styles)
    {
        var weight = SlideFontMap.EffectiveWeight(run.FontWeight, run.Bold);
        return new TextRunStyle(
            styles.Get(run.FontFamily, sizeBeforeScale * fontScale, weight, run.Italic),
            ColorMath.ToSkia(run.Color),
            run.Underline,
            (run.LetterSpacing ?? 0.0) * fontScale,
            (run.BaselineShift ?? 0.0) * run.FontSize * fontScale);
    }

    /// <summary>Turns a paragraph's runs into flat text plus a style at every character.</summary>
    private static List<Piece> BuildPieces(
        DisplayParagraph paragraph,
        double fontScale,
        TextStyleCache styles,
        CultureInfo casing)
    {
        var pieces = new List<Piece>();

        foreach (var run in paragraph.Runs)
        {
            if (run.Text.Length == 0)
            {
                continue;
            }

            // A run's explicit line breaks become line-separator characters, which break
            // the line without closing the paragraph.
            var raw = run.Text
                .Replace('\n', '\u2028')
                .Replace('\r', '\u2028')
                .Replace('\u000B', '\u2028')
                .Replace('\t', ' ');

            var capitalization = run.Capitalization;

            if (string.Equals(capitalization, "smallCaps", StringComparison.OrdinalIgnoreCase))
            {
                var capital = StyleOf(run, run.FontSize, fontScale, styles);
                var small = StyleOf(run, run.FontSize * SmallCapsFactor, fontScale, styles);

                var letters = new StringBuilder();
                var isLower = false;
                foreach (var character in raw)
                {
                    // Each change between lower and other characters closes a piece, so "iPhone"
                    // yields "I" small, "P" capital, "HONE" small; non-letters count as capitals
                    // and keep full size.
                    var lower = char.IsLower(character);
                    if (letters.Length > 0 && lower != isLower)
                    {
                        pieces.Add(new Piece(letters.ToString(), isLower ? small : capital, 0));
                        letters.Clear();
                    }

                    isLower = lower;
                    // Upper-casing uses the frame's culture, so a culture such as Turkish maps
                    // dotted and dotless i its own way.
                    letters.Append(lower ? TextCasing.Upper(character, casing) : character);
                }

                if (letters.Length > 0)
                {
                    pieces.Add(new Piece(letters.ToString(), isLower ? small : capital, 0));
                }

                continue;
            }

            var style = StyleOf(run, run.FontSize, fontScale, styles);
            pieces.Add(new Piece(
                string.Equals(capitalization, "allCaps", StringComparison.OrdinalIgnoreCase)
                    ? TextCasing.Upper(raw, casing) : raw,
                style));
        }

        return pieces;
    }

    private static (List<LaidOutLine> Lines, TextRunStyle LastStyle) LayoutParagraph(
        DisplayParagraph paragraph,
        int paragraphIndex,
        bool wrap,
        double lineSpacingReduction,
        double columnWidth,
        double fontScale,
        TextStyleCache styles,
        TextRunStyle previous,
        CultureInfo casing)
    {
        var pieces = BuildPieces(paragraph, fontScale, styles, casing);
        // The paragraph's last style carries forward as the fallback for the next paragraph, so an
        // empty paragraph is measured in the style that preceded it.
        var last = pieces.Count > 0 ? pieces[^1].Style : previous;

        var headIndent = Math.Max(0.0, paragraph.MarginLeft);
        var firstIndent = Math.Max(0.0, paragraph.MarginLeft + paragraph.Indent);
        var rightMargin = Math.Max(0.0, paragraph.MarginRight);
        var limit = columnWidth - rightMargin;

        // A bullet or number sits at the first line's indent. The text of the first line
        // starts after it, at the left margin when that lies further right, and wrapped
        // lines start where the first line's text does.
        TextFragment? marker = null;
        var contentLeft = firstIndent;
        // The marker takes its colour, kerning and baseline shift from the paragraph's first run,
        // and its size too unless a bullet font is given.
        var first = pieces.Count > 0 ? pieces[0].Style : last;
        var markerText = MarkerText(paragraph);
        if (!string.IsNullOrEmpty(markerText))
        {
            var markerStyle = string.IsNullOrEmpty(paragraph.BulletFont)
                ? new TextRunStyle(first.Font, first.Color, false, first.Kern, first.Raise)
                : new TextRunStyle(
                    styles.Get(paragraph.BulletFont, first.Font.Size, 400.0, false),
                    first.Color, false, first.Kern, first.Raise);

            var markerWidth = markerStyle.Measure(markerText, false);
            // Without a marker gap the text starts a quarter of the marker's font size after the
            // marker, e.g. a 20 px marker on 24 px type puts the text 26 px past the first indent;
            // a left margin further right than the first indent wins instead, even if the marker
            // reaches past it.
            var textLeft = headIndent > firstIndent ? headIndent : firstIndent + markerWidth + markerStyle.Font.Size / 4;

            // A start of -1 marks the fragment as belonging to no character of the text, so bidi
            // reordering leaves it where it is.
            marker = new TextFragment(markerText, markerStyle, firstIndent, markerWidth, start: -1, rightToLeft: false);
            contentLeft = textLeft;
            // Wrapped lines of a marked paragraph hang under the first line's text, so the head
            // indent is replaced by the text's start.
            headIndent = textLeft;
        }

        var lines = new List<LaidOutLine>();

        if (pieces.Count == 0)
        {
            // An empty paragraph still occupies a line.
            var empty = new LaidOutLine { ParagraphIndex = paragraphIndex, Left = firstIndent };
            if (marker is not null)
            {
                empty.Fragments.Add(marker);
            }

            ApplyMetrics(empty, new[] { marker?.Style ?? last }, paragraph, lineSpacingReduction);
            lines.Add(empty);
            return (lines, last);
        }

        var wholeText = string.Concat(pieces.Select(piece => piece.Text));
        // A null level array means no reordering is needed; every right-to-left test then answers
        // false.
        byte[]? levels = Bidi.ResolveLevels(wholeText, paragraph.RightToLeft);
        var atoms = Atomize(wholeText, pieces, levels);

        // ── The line under construction ────────────────────────────────────────
        var line = new LaidOutLine { ParagraphIndex = paragraphIndex };
        var lineStyles = new List<TextRunStyle>();
        double x = contentLeft;
        double lineStart = contentLeft;
        var lineIsFirst = true;
        var lineHasContent = false;
        var contentEnd = x;                  // right edge of the text, excluding trailing spaces
        var lineStartChar = 0;
        var lineEndChar = 0;                 // one past the last character of the line, trailing spaces included
        var lineSpaces = 0;
        var lineTrailSpaces = 0;             // spaces after the line's last visible character

        void Finish(bool hard)
        {
            line.Start = lineStartChar;
            line.Length = Math.Max(0, lineEndChar - lineStartChar);

            // The first line of a marked paragraph starts at its marker; every other line
            // starts where its text does.
            if (line.Fragments.Count > 0 && marker is not null && lineIsFirst)
            {
                line.Left = marker.X;
                line.Width = Math.Max(0.0, contentEnd - marker.X);
            }
            else
            {
                line.Left = lineStart;
                line.Width = Math.Max(0.0, contentEnd - lineStart);
            }

            // A line without any styled text is measured with the paragraph's last style.
            if (lineStyles.Count == 0)
            {
                lineStyles.Add(last);
            }

            if (levels is not null)
            {
                ApplyBidi(line, levels, marker, lineStart);
            }

            ApplyMetrics(line, lineStyles, paragraph, lineSpacingReduction);

            // A line that ends the paragraph or is ended by a forced break is not justified.
            Align(line, paragraph.Alignment, lineStart, limit, lineSpaces - lineTrailSpaces, hard,
                hasMarker: marker is not null && lineIsFirst);
            lines.Add(line);
        }

        void StartNewLine(int startChar)
        {
            line = new LaidOutLine { ParagraphIndex = paragraphIndex };
            lineStyles = new List<TextRunStyle>();
            x = headIndent;
            lineStart = headIndent;
            contentEnd = x;
            lineIsFirst = false;
            lineHasContent = false;
            lineStartChar = startChar;
            lineEndChar = startChar;
            lineSpaces = 0;
            lineTrailSpaces = 0;
        }

        // Appends pieces to the current line and advances the pen by their advance.
        void Place(IEnumerable<Piece> parts, double advance, double trail, int spaces, int endChar)
        {
            double dx = x;
            foreach (var part in parts)
            {
                var isRightToLeft = IsRightToLeft(levels, part.Start);
                var width = part.Style.Measure(part.Text, isRightToLeft);
                line.Fragments.Add(new TextFragment(part.Text, part.Style, dx, width, part.Start, isRightToLeft));
                if (!lineStyles.Contains(part.Style))
                {
                    lineStyles.Add(part.Style);
                }

                dx += width;
            }

            x += advance;
            contentEnd = x - trail;
            lineEndChar = endChar;
            lineSpaces += spaces;
            lineTrailSpaces = spaces;
            lineHasContent = true;
        }

        if (marker is not null)
        {
            line.Fragments.Add(marker);
            lineStyles.Add(marker.Style);
            line.Left = marker.X;
        }

        foreach (var atom in atoms)
        {
            var visible = atom.Width - atom.TrailWidth;

            // Newspaper columns wrap: a line that would cross the column edge starts the
            // next one — unless the frame does not wrap, in which case a line runs past it.
            if (wrap && lineHasContent && x + visible > limit + FitSlack)
            {
                Finish(hard: false);
                StartNewLine(atom.Start);
            }

            // This runs after the wrap above, so the atom is alone on a fresh line here; an atom
            // of only spaces has no visible width and is never split.
            if (wrap && !lineHasContent && visible > 0 && x + visible > limit + FitSlack)
            {
                // An unbreakable atom that cannot fit even on a fresh line is broken
                // between glyphs rather than allowed to escape the column, so a long URL
                // or one narrow column does not run the text off the right edge.
                var charStart = atom.Start;
                var pending = new List<Piece>();
                double pendingWidth = 0.0;
                var pendingChars = 0;
                foreach (var part in atom.Parts)
                {
                    var elements = StringInfo.GetTextElementEnumerator(part.Text);
                    while (elements.MoveNext())
                    {
                        var element = elements.GetTextElement();
                        var globalIndex = part.Start + elements.ElementIndex;
                        var width = part.Style.Measure(element, IsRightToLeft(levels, globalIndex));
                        // At least one glyph is always placed per line, so a glyph wider than the
                        // whole column still advances rather than looping.
                        if (pending.Count > 0 && x + pendingWidth + width > limit + FitSlack)
                        {
                            // The pending glyphs finish this line, and what follows
                            // starts the next.
                            Place(pending, pendingWidth, 0, 0, charStart + pendingChars);
                            Finish(hard: false);
                            StartNewLine(charStart + pendingChars);
                            charStart += pendingChars;
                            pendingChars = 0;
                            pending = new List<Piece>();
                            pendingWidth = 0.0;
                        }

                        if (pending.Count > 0
                            && ReferenceEquals(pending[^1].Style, part.Style))
                        {
                            // Consecutive glyphs of one style are merged into a single fragment so
                            // the line is not built from one fragment per character.
                            pending[^1] = pending[^1] with { Text = pending[^1].Text + element };
                        }
                        else
                        {
                            pending.Add(new Piece(element, part.Style, globalIndex));
                        }

                        pendingWidth += width;
                        pendingChars += element.Length;
                    }
                }

                if (pending.Count > 0)
                {
                    Place(pending, pendingWidth, atom.TrailWidth, atom.SpaceCount, atom.Start + atom.Length);
                }

                if (atom.ForcedBreak)
                {
                    Finish(hard: true);
                    // The +1 skips the U+2028 itself, which belongs to no line.
                    StartNewLine(atom.Start + atom.Length + 1);
                }

                continue;
            }

            if (atom.Parts.Count > 0)
            {
                if (!lineHasContent)
                {
                    // A line opened by StartNewLine already has its start; this catches the
                    // paragraph's first line and a line left empty by a forced break, where the
                    // stored start can lag behind the atom.
                    lineStartChar = atom.Start;
                }

                Place(atom.Parts, atom.Width, atom.TrailWidth, atom.SpaceCount, atom.Start + atom.Length);
            }

            if (atom.ForcedBreak)
            {
                Finish(hard: true);
                StartNewLine(atom.Start + atom.Length + 1);
            }
        }

        // The paragraph's last line is closed as a hard break, so it is never justified.
        Finish(hard: true);
        return (lines, last);
    }

    // ── Breaking ───────────────────────────────────────────────────────────

    private static bool IsSpace(char c) =>
        c is ' ' or '\u2002' or '\u2003' or '\u2009' or '\u3000';

    private static bool IsCjk(char c) =>
        (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF) ||
        (c >= 0xAC00 && c <= 0xD7AF) || (c >= 0xFF00 && c <= 0xFFEF);

    /// <summary>
    /// A break between two characters: is one permitted after <paramref name="text"/>[<paramref name="index"/>]?
    /// Closing punctuation after an ideograph is kept with what precedes it.
    /// </summary>
    private static bool BreakAfter(string text, int index)
    {
        // No break is offered after the last character; the end of the text closes the atom on its
        // own.
        if (index + 1 >= text.Length) return false;
        var here = text[index];
        var next = text[index + 1];

        // A hyphen is an opportunity only between letters or digits.
        if (here == '-')
            return index > 0 && char.IsLetterOrDigit(text[index - 1]) && char.IsLetterOrDigit(next);

        // An en or em dash may be followed by a break unless a space follows it.
        if (here is '–' or '—') return !IsSpace(next);

        // CJK ideographs break anywhere, except that closing marks and the ideographic
        // comma bind to what precedes them.
        if (IsCjk(here) && next is not ('、' or '。' or '」' or '』' or '！' or '）' or '，' or '．' or '？'))
            return true;

        return false;
    }

    /// <summary>
    /// A single un-breakable unit: a word with any punctuation that closes onto it,
    /// together with the spaces that follow it. Its width includes those trailing spaces
    /// so a line break after it can discount them.
    /// </summary>
    private sealed class Atom
    {
        public List<Piece> Parts { get; } = new();
        public double Width { get; set; }
        /// <summary>Width of the trailing-space run included in Width.</summary>
        public double TrailWidth { get; set; }
        /// <summary>A U+2028 ended this atom: the line must close here, not just wrap.</summary>
        public bool ForcedBreak { get; set; }
        /// <summary>Character offset of this atom within the paragraph text.</summary>
        public int Start { get; set; }
        /// <summary>Length of this atom's text and trailing spaces.</summary>
        public int Length { get; set; }
        public int SpaceCount { get; set; }
    }

    private readonly record struct Piece(string Text, TextRunStyle Style, int Start = 0);

    private static List<Atom> Atomize(string text, List<Piece> pieces, byte[]? levels)
    {
        var atoms = new List<Atom>();
        var i = 0;

        while (i < text.Length)
        {
            var atom = new Atom { Start = i };

            // The word: characters until a break opportunity. U+2028 and spaces end the
            // word instead.
            var wordEnd = i;
            while (wordEnd < text.Length)
            {
                var character = text[wordEnd];
                if (character == '\u2028' || IsSpace(character)) break;
                wordEnd++;
                // The break test runs after the character is taken, so a break opportunity falls
                // after it and the atom keeps the hyphen or ideograph.
                if (BreakAfter(text, wordEnd - 1)) break;
            }

            // Trailing spaces.
            var spaceEnd = wordEnd;
            while (spaceEnd < text.Length && IsSpace(text[spaceEnd])) spaceEnd++;
            var spaceCount = spaceEnd - wordEnd;

            var next = spaceEnd;
            // Only a separator directly after the spaces forces a break; it is consumed and lies
            // outside the atom's length.
            if (spaceEnd < text.Length && text[spaceEnd] == '\u2028')
            {
                atom.ForcedBreak = true;
                next = spaceEnd + 1;
            }

            atom.Length = spaceEnd - i;
            atom.SpaceCount = spaceCount;
            foreach (var part in Slice(text, pieces, i, spaceEnd))
            {
                atom.Parts.Add(part);
            }

            // Width covers the word and its trailing spaces; TrailWidth the spaces alone.
            atom.Width = atom.Parts.Sum(part => part.Style.Measure(part.Text, IsRightToLeft(levels, part.Start)));
            // Trailing spaces are measured apart from the word so a line ending on this atom can
            // drop their width from its visible edge.
            atom.TrailWidth = spaceCount == 0 ? 0
                : Slice(text, pieces, wordEnd, spaceEnd).Sum(part => part.Style.Measure(part.Text, IsRightToLeft(levels, part.Start)));

            atoms.Add(atom);
            i = next;
        }

        return atoms;
    }

    private static List<Piece> Slice(string text, List<Piece> pieces, int from, int to)
    {
        var result = new List<Piece>();
        var offset = 0;
        foreach (var piece in pieces)
        {
            var start = offset;
            var end = offset + piece.Text.Length;
            offset = end;

            var a = Math.Max(from, start);
            var b = Math.Min(to, end);
            if (a >= b)
            {
                // Pieces are in text order, so once one starts past the slice's end no later piece
                // can overlap.
                if (start >= to) break;
                continue;
            }

            result.Add(piece with { Text = text.Substring(a, b - a), Start = a });
        }

        return result;
    }

    private static bool IsRightToLeft(byte[]? levels, int index)
        => levels is not null && index >= 0 && index < levels.Length && (levels[index] & 1) == 1;

    // ── Bidi on measured fragments ─────────────────────────────────────────

    /// <summary>
    /// Reorders the line's fragments to visual order using the paragraph's resolved
    /// bidi levels. Each fragment is split into runs of a single level, which are then
    /// reordered and laid out again from the line start.
    /// </summary>
    private static void ApplyBidi(LaidOutLine line, byte[] levels, TextFragment? marker, double startX)
    {
        var items = new List<(TextFragment Fragment, int Level)>();

        foreach (var fragment in line.Fragments)
        {
            if (ReferenceEquals(fragment, marker) || fragment.Start < 0)
            {
                continue;
            }

            // A fragment can span several levels ("2023年5月"); they are resolved at
            // character granularity.
            var start = fragment.Start;
            for (var at = 0; at < fragment.Text.Length;)
            {
                var index = start + at;
                // Characters past the level array are treated as level 0, left to right.
                var level = index < levels.Length ? levels[index] : (byte)0;
                var end = at + 1;
                while (end < fragment.Text.Length && start + end < levels.Length && levels[start + end] == level)
                {
                    end++;
                }

                var piece = fragment.Text.Substring(at, end - at);
                var rightToLeft = (level & 1) == 1;
                items.Add((new TextFragment(piece, fragment.Style, 0, fragment.Style.Measure(piece, rightToLeft),
                    fragment.Start + at, rightToLeft), level));
                at = end;
            }
        }

        Bidi.Reorder(items);

        line.Fragments.Clear();
        if (marker is not null)
        {
            line.Fragments.Add(marker);
        }

        // Fragments are laid out again one after another from the line start, so any gap the
        // marker leaves is kept only through startX.
        var dx = startX;
        foreach (var (fragment, _) in items)
        {
            fragment.X = dx;
            dx += fragment.Width;
            line.Fragments.Add(fragment);
        }
    }

    // ── Vertical metrics ───────────────────────────────────────────────────

    private static void ApplyMetrics(
        LaidOutLine line,
        IReadOnlyList<TextRunStyle> styles,
        DisplayParagraph paragraph,
        double reduction)
    {
        double ascent = 0, descent = 0, leading = 0, emTop = 0;
        foreach (var style in styles)
        {
            var font = style.Font;
            ascent = Math.Max(ascent, font.Ascent);
            descent = Math.Max(descent, font.Descent);
            leading = Math.Max(leading, font.Leading);
            // The largest ascent plus leading of any style on the line.
            emTop = Math.Max(emTop, font.Ascent + font.Leading);
        }

        var natural = ascent + descent + leading;

        if (paragraph.LineSpacing is { } spacing)
        {
            if (!paragraph.LineSpacingIsMultiple)
            {
                // Exact spacing is at least one unit tall, and glyphs may overflow a line set
                // shorter than its text.
                line.Height = Math.Max(1.0, spacing);
                // An exact spacing puts the baseline below the largest ascent plus leading.
                line.Baseline = Math.Max(0.0, emTop);
            }
            else
            {
                // A multiple of the natural height, less the frame's line-spacing
                // reduction; the extra height goes above the text.
                var multiple = Math.Max(0.1, spacing - reduction);
                line.Height = natural * multiple;
                // At 1.5 times a natural height of 20 the line is 30 and the baseline drops by the
                // extra 10.
                line.Baseline = ascent + (line.Height - natural);
            }
        }
        else
        {
            line.Height = natural;
            line.Baseline = ascent;
        }
    }

    // ── Alignment ──────────────────────────────────────────────────────────

    private static void Align(
        LaidOutLine line,
        string alignment,
        double lineStart,
        double limit,
        int spaces,
        bool hardBreak,
        bool hasMarker)
    {
        // A first line with a marker is never centred, right-aligned or justified, and keeps its
        // marker where the indent put it.
        if (hasMarker || line.Fragments.Count == 0)
        {
            return;
        }

        // Excess is measured from the text's start to the limit; a line as wide as or wider than
        // that is left as placed.
        var excess = limit - lineStart - line.Width;
        if (excess <= 0)
        {
            return;
        }

        if (string.Equals(alignment, "center", StringComparison.OrdinalIgnoreCase))
        {
            // Shifting moves fragments and the line's left edge together, so its width and
            // hit-testing stay consistent.
            Shift(line, excess / 2.0);
        }
        else if (string.Equals(alignment, "right", StringComparison.OrdinalIgnoreCase))
        {
            Shift(line, excess);
        }
        else if (string.Equals(alignment, "justify", StringComparison.OrdinalIgnoreCase) && !hardBreak && spaces > 0
                 && !line.Fragments.Any(fragment => fragment.RightToLeft))
        {
            // Lines holding right-to-left text are not justified.
            Justify(line, excess / spaces);
        }
    }

    private static void Shift(LaidOutLine line, double dx)
    {
        foreach (var fragment in line.Fragments)
        {
            fragment.X += dx;
        }

        line.Left += dx;
    }

    /// <summary>
    /// Distributes the line's slack across its spaces by re-measuring the line with a
    /// wider space advance. Words themselves are unchanged, so their glyphs keep the
    /// same advances and the justified line still reads naturally.
    /// </summary>
    private static void Justify(LaidOutLine line, double extraPerSpace)
    {
        var rebuilt = new List<TextFragment>();
        double added = 0;

        // Spaces after the line's last visible character keep their natural width.
        var allText = string.Concat(line.Fragments.Select(fragment => fragment.Text));
        var interior = allText.Count(IsSpace);
        for (var end = allText.Length - 1; end >= 0 && IsSpace(allText[end]); end--)
        {
            interior--;
        }

        foreach (var fragment in line.Fragments)
        {
            double cursor = fragment.X + added;

            // Words are kept whole; spaces grow.
            var word = new StringBuilder();
            double wordStart = cursor;

            void FlushWord()
            {
                if (word.Length == 0)
                {
                    return;
                }

                var text = word.ToString();
                var width = fragment.Style.Measure(text, rightToLeft: false);
                // Rebuilt word fragments lose their character offset and direction; that is only
                // acceptable because right-to-left lines are never justified.
                rebuilt.Add(new TextFragment(text, fragment.Style, wordStart, width, start: -1, rightToLeft: false));
                cursor = wordStart + width;
                word.Clear();
            }

            foreach (var character in fragment.Text)
            {
                if (IsSpace(character))
                {
                    FlushWord();
                    var grow = interior-- > 0 ? extraPerSpace : 0.0;
                    cursor += fragment.Style.Measure(character.ToString(), false) + grow;
                    added += grow;
                    wordStart = cursor;
                }
                else
                {
                    if (word.Length == 0)
                    {
                        wordStart = cursor;
                    }

                    word.Append(character);
                }
            }

            FlushWord();
        }

        line.Fragments.Clear();
        line.Fragments.AddRange(rebuilt);
        // The width grows by the total added space, so a justified line reaches the limit.
        line.Width += added;
    }

    // ── Markers and numbering ──────────────────────────────────────────────

    private static string? MarkerText(DisplayParagraph paragraph)
    {
        if (!string.IsNullOrEmpty(paragraph.Numbering))
        {
            return NumberMarker(paragraph.Numbering, paragraph.NumberStart);
        }

        return string.IsNullOrEmpty(paragraph.Bullet) ? null : paragraph.Bullet;
    }

    private static string NumberMarker(string type, int index)
    {
        // Numbering starts at 1 at least; letters wrap after Z, so 27 gives "A" again, not "AA".
        var i = Math.Max(1, index);
        var numeral = type.StartsWith("alpha", StringComparison.Ordinal)
            ? ((char)('A' + (i - 1) % 26)).ToString()
            : type.StartsWith("roman", StringComparison.Ordinal)
                ? Roman(Math.Min(3999, i))
                : i.ToString(CultureInfo.InvariantCulture);

        // Lower case is chosen by "Lc" in the type name, so the same rule covers letters and Roman
        // numerals.
        var core = type.Contains("Lc", StringComparison.Ordinal) ? numeral.ToLowerInvariant() : numeral;

        // "ParenBoth" is tested before "ParenR" so a name holding both is not read as a closing
        // parenthesis only.
        if (type.Contains("ParenBoth", StringComparison.Ordinal)) return "(" + core + ")";
        if (type.Contains("ParenR", StringComparison.Ordinal)) return core + ")";
        if (type.Contains("Plain", StringComparison.Ordinal)) return core;
        // Any type with no recognised punctuation gets a trailing full stop.
        return core + ".";
    }

    private static readonly (int Value, string Glyph)[] RomanTokens =
    {
        (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
        (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
    };

    private static string Roman(int number)
    {
        var remaining = number;
        var builder = new StringBuilder();
        // The tokens run from largest to smallest and include the subtractive pairs, so 1994 gives
        // M, CM, XC, IV.
        foreach (var (value, glyph) in RomanTokens)
        {
            while (remaining >= value)
            {
                builder.Append(glyph);
                remaining -= value;
            }
        }

        return builder.ToString();
    }
}
