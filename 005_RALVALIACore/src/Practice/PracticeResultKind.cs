/*
 * Three practice results; Finished is the zero default.
 */
namespace RALVALIA.Core.Practice;

public enum PracticeResultKind
{
    Finished,
    Ready,
    CheckLines,
}
