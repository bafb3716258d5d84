/*
 * Matches DonePhase for the first four values; the last is Ended, not Finished.
 */
namespace RALVALIA.Core.Reading;

public enum ReadingPhase
{
    Idle,
    Starting,
    Reading,
    Paused,
    Ended,
}
