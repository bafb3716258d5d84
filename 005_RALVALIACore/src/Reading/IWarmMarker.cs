/*
 * Records keys as warm and reports whether a given key is warm.
 */
namespace RALVALIA.Core.Reading;

public interface IWarmMarker
{
    bool IsWarm(string key);

    void NoteWarm(string key);
}
