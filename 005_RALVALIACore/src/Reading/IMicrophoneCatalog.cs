/*
 * Lists the available microphones as a read-only list.
 */
namespace RALVALIA.Core.Reading;

public interface IMicrophoneCatalog
{
    IReadOnlyList<Microphone> List();
}
