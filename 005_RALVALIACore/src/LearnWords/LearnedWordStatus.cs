/*
 * Four learned-word statuses; New is the zero default.
 */
namespace RALVALIA.Core.LearnWords;

public enum LearnedWordStatus
{
    New,
    Learned,
    Reteach,
    Variable,
}
