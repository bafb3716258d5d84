/*
 * Four room readings; the zero default is Listening, not NotMeasured.
 */
namespace RALVALIA.Core.Practice;

public enum PracticeRoom
{
    Listening,
    Quiet,
    Noisy,
    NotMeasured,
}
