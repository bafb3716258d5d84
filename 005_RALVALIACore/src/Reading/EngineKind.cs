namespace RALVALIA.Core.Reading;

/// <summary>
/// Which recognition engine is in use.
/// </summary>
public enum EngineKind
{
    Native,
    StandIn,
    Missing,
}
