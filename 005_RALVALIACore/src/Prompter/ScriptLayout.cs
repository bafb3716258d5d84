using Engine = RALVALIA.Engine;

namespace RALVALIA.Core.Prompter;

public readonly record struct Segment(
    SegmentKind Kind,
    string Text,
    /// <summary>Token index within the cue, only meaningful for SegmentKind.Word.</summary>
    int Word = -1);

public sealed record Paragraph(
    IReadOnlyList<Segment> Segments,
    int FirstWord,
    int LastWord);

/// <summary>
/// Pure layout over the token stream: whitespace between two tokens that contains two or
/// more line breaks is a paragraph break; a single newline is a line break; anything else
/// is a space.  Tokens themselves are never sliced — the "…" substitute for an unplaced
/// marker is a segment, not a token.
/// </summary>
public static class ScriptLayout
{
    private const string Unplaced = "…";

    public static IReadOnlyList<Paragraph> Build(string script, IReadOnlyList<Engine.ScriptToken> tokens)
    {
        var paragraphs = new List<Paragraph>();
        var segments = new List<Segment>();
        var firstWord = 0;
        var position = 0;

        for (var t = 0; t < tokens.Count; t++)
        {
            var token = tokens[t];
            // A token that starts before the previous token's end or runs past the script is
            // treated as unplaced at the current position; the long sum avoids int overflow.
            var valid = token.Start >= position && token.Length >= 0
                && (long)token.Start + token.Length <= script.Length;
            var start = valid ? token.Start : position;
            var end = valid ? token.Start + token.Length : position;
            // Token text wins over the script slice; empty text becomes the ellipsis so every word
            // segment stays visible.
            var text = token.Text ?? (valid ? script[start..end] : string.Empty);
            if (text.Length == 0)
            {
                text = Unplaced;
            }

            if (t > 0)
            {
                // Only the script between the previous token's end and this token's start decides
                // the break.
                var lineBreaks = LineBreaks(script.AsSpan(position, start - position));
                if (lineBreaks >= 2)
                {
                    // A paragraph break adds no separator segment; the paragraph simply closes at
                    // the previous token.
                    paragraphs.Add(new Paragraph(segments, firstWord, t - 1));
                    segments = [];
                    firstWord = t;
                }
                else
                {
                    segments.Add(lineBreaks == 1
                        ? new Segment(SegmentKind.LineBreak, "\n")
                        : new Segment(SegmentKind.Space, " "));
                }
            }

            segments.Add(new Segment(SegmentKind.Word, text, t));
            position = end;
        }

        // No tokens means no paragraphs.
        if (segments.Count > 0)
        {
            paragraphs.Add(new Paragraph(segments, firstWord, tokens.Count - 1));
        }

        return paragraphs;
    }

    private static int LineBreaks(ReadOnlySpan<char> gap)
    {
        var count = 0;
        for (var i = 0; i < gap.Length; i++)
        {
            // CRLF counts once through its LF, and a lone CR counts as one break.
            if (gap[i] == '\n' || (gap[i] == '\r' && (i + 1 == gap.Length || gap[i + 1] != '\n')))
            {
                count++;
            }
        }

        return count;
    }
}
