/*
 * Watchdog actions: none, step down, or prefer light next talk.
 */
namespace RALVALIA.Core.Reading;

public enum TierWatchdogAction
{
    None,
    StepDown,
    PreferLightNextTalk,
}
