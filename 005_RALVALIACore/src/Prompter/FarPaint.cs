namespace RALVALIA.Core.Prompter;

/// <summary>A contiguous run of word indices, [Start, End).</summary>
public readonly record struct WordRun(int Start, int End)
{
    /// <summary>
    /// End is exclusive, so a run with Start equal to End contains nothing.
    /// </summary>
    public bool Contains(int word) => word >= Start && word < End;
}

/// <summary>
/// The far surface's paint taxonomy — the words' roles, paragraph paints and
/// shades as data, so native consumers stay thin.
/// </summary>
public static class FarPaint
{
    /// <summary>
    /// The first word the paint paints: the chain's start (or the band when
    /// there is no chain), never past the band and never before the take's start.
    /// </summary>
    public static int StartWord(int? chainStart, int band, int takeStart) =>
        Math.Max(takeStart, Math.Min(chainStart ?? band, band));

    /// <summary>
    /// Every word's paint role: words before the start prefix and inside the
    /// jump skip are Skipped, words before the painted cursor are Past, the
    /// bright window from the cursor is Cursor, and the rest is Upcoming.
    /// </summary>
    public static PaintRole RoleOf(
        int word,
        int paintedCursor,
        int startPrefixWords = 0,
        WordRun? jumpSkip = null,
        int brightWindowSize = 1)
    {
        // The prefix test runs first, so a prefix word counts as Skipped even under the cursor.
        if (word < startPrefixWords)
        {
            return PaintRole.Skipped;
        }

        if (jumpSkip is { } skip && skip.Contains(word))
        {
            return PaintRole.Skipped;
        }

        if (word < paintedCursor)
        {
            return PaintRole.Past;
        }

        // A window size below 1 is raised to 1, so the cursor word is always Cursor.
        return word >= paintedCursor + Math.Max(brightWindowSize, 1)
            ? PaintRole.Upcoming
            : PaintRole.Cursor;
    }

    /// <summary>
    /// A paragraph's paint: Mixed when it has a veil or when a role boundary
    /// (the start word, the band, the word after the band) falls inside it;
    /// otherwise the paint of its first word's role.
    /// </summary>
    public static ParagraphPaint ParagraphOf(
        int first,
        int last,
        int band,
        int startWord,
        bool hasVeil)
    {
        // A boundary cuts only when it lies strictly inside the paragraph and the roles actually
        // differ across it.
        bool Cuts(int boundary)
        {
            if (boundary <= first || boundary > last)
            {
                return false;
            }

            // The band serves as the painted cursor and the start word as the skipped prefix, with
            // a one-word bright window.
            return RoleOf(boundary - 1, band, startWord) != RoleOf(boundary, band, startWord);
        }

        // band + 1 is where the one-word Cursor window ends.
        if (hasVeil || Cuts(startWord) || Cuts(band) || Cuts(band + 1))
        {
            return ParagraphPaint.Mixed;
        }

        // With no cut inside, every word shares the first word's role.
        return RoleOf(first, band, startWord) switch
        {
            PaintRole.Skipped => ParagraphPaint.Skipped,
            PaintRole.Past => ParagraphPaint.Past,
            PaintRole.Cursor => ParagraphPaint.Cursor,
            _ => ParagraphPaint.Upcoming
        };
    }

    /// <summary>
    /// Skipped alpha per theme, raised under increased contrast.
    /// </summary>
    public static double SkippedAlpha(StageTheme theme, bool increasedContrast = false) =>
        theme == StageTheme.Night
            ? (increasedContrast ? 0.26 : 0.16)
            : (increasedContrast ? 0.30 : 0.20);

    /// <summary>
    /// The veil strength of a far word: 0 before the band, otherwise read
    /// from the reading progress.
    /// </summary>
    public static double VeilStrength(ReadingProgress progress, int word, int band)
    {
        ArgumentNullException.ThrowIfNull(progress);
        // Words before the band never take a veil, whatever the progress says.
        return word < band ? 0 : progress.VeilStrengthOf(word);
    }
}
