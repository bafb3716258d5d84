/*
 * Three kinds of responsiveness event: stall, hang and hitch.
 */
namespace RALVALIA.Core.Diagnostics;

public enum HangEventKind
{
    Stall,
    Hang,
    Hitch,
}
