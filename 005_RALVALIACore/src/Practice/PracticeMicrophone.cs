/*
 * Microphone state for practice: allowed, denied or no device.
 */
namespace RALVALIA.Core.Practice;

public enum PracticeMicrophone
{
    Allowed,
    Denied,
    NoDevice,
}
