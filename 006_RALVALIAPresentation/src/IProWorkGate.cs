/*
 * Reports whether Pro work is locked, raises Changed, and says whether a door admits work.
 */
using RALVALIA.Core;
using RALVALIA.Core.Licensing;

namespace RALVALIA.Presentation;

public interface IProWorkGate
{
    bool IsLocked { get; }

    event Action? Changed;

    bool Admits(ProWorkDoor door, ProWorkPlace place = ProWorkPlace.Home);
}
