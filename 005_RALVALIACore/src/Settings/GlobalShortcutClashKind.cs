/*
 * Six clash kinds; None is the zero default.
 */
namespace RALVALIA.Core.Settings;

public enum GlobalShortcutClashKind
{
    None,
    AnotherApp,
    SameAs,
    StandardWindows,
    RalvaliaMenu,
    TypesCharacter,
}
