/*
 * Five phases with Idle first, so Idle is the zero default.
 */
namespace RALVALIA.Core.Done;

public enum DonePhase
{
    Idle,
    Starting,
    Reading,
    Paused,
    Finished,
}
