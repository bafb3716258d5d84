/*
 * Segment kinds of word, space or line break; Word is zero.
 */
namespace RALVALIA.Core.Prompter;

public enum SegmentKind
{
    Word,
    Space,
    LineBreak,
}
