/*
 * Distinguishes a review of a talk from a review of a practice.
 */
namespace RALVALIA.Core.Done;

public enum ReviewKind
{
    Talk,
    Practice,
}
