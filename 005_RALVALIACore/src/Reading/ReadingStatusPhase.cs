/*
 * Seven status phases; unlike ReadingPhase, this adds Scrolling and Stopping and ends with
 * Finished.
 */
namespace RALVALIA.Core.Reading;

public enum ReadingStatusPhase
{
    Idle,
    Starting,
    Reading,
    Scrolling,
    Paused,
    Finished,
    Stopping,
}
