using System;
using RALVALIA.Core.Licensing;

namespace RALVALIA.Presentation;

/// <summary>
/// The freeware implementation of the pro-work gate: no licence, no trial, no lock. Every
/// write-capable command and view in the presentation layer asks IProWorkGate before doing
/// work, so this "everything allowed" answer keeps the open build fully capable.
/// </summary>
public sealed class OpenProWorkGate : IProWorkGate
{
    /// <summary>The one instance the open build uses.</summary>
    public static readonly OpenProWorkGate Instance = new();

    /// <summary>
    /// The private constructor keeps the shared instance the only one.
    /// </summary>
    private OpenProWorkGate()
    {
    }

    /// <summary>Always false: the open build has no trial and nothing to lose.</summary>
    public bool IsLocked => false;

    /// <summary>Always true.</summary>
    public bool Admits(ProWorkDoor door, ProWorkPlace place = ProWorkPlace.Home) => true;

    /// <summary>
    /// The open build never changes its answer, so handlers are accepted and dropped and never
    /// fire.
    /// </summary>
    public event Action? Changed
    {
        add { }
        remove { }
    }
}
