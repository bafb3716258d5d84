/*
 * Two shortcut actions: pause or resume, and stop reading.
 */
namespace RALVALIA.Core.Settings;

public enum GlobalShortcutAction
{
    PauseResume,
    StopReading,
}
