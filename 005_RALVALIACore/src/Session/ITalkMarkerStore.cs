/*
 * Store for a talk marker with read, write, delete, a timed flush returning a bool, and a count of
 * failed writes.
 */
namespace RALVALIA.Core.Session;

public interface ITalkMarkerStore
{
    TalkMarkerRecord ReadPreviousRun(DateTimeOffset now);

    void Write(TalkMarkerRecord record);

    void Delete();

    bool Flush(TimeSpan timeout);

    int FailedWrites { get; }
}
