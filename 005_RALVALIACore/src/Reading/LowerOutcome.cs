/*
 * Lowered is zero, so an unset outcome reads as success.
 */
namespace RALVALIA.Core.Reading;

public enum LowerOutcome
{
    Lowered,
    AtFloor,
    NoSettableVolume,
    Failed,
}
