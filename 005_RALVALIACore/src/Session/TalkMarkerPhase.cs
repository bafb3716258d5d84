/*
 * Three marker phases; Launching is the zero default.
 */
namespace RALVALIA.Core.Session;

public enum TalkMarkerPhase
{
    Launching,
    Up,
    Talk,
}
