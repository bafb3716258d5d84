/*
 * Battery is either fine or low; Fine is the default.
 */
namespace RALVALIA.Core.Readiness;

public enum BatteryState
{
    Fine,
    Low,
}
