/*
 * Warm-up states; the zero default is Warming, not Ready.
 */
namespace RALVALIA.Core.Reading;

public enum WarmUpState
{
    Warming,
    Ready,
    Failed,
}
