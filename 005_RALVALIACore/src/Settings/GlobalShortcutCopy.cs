namespace RALVALIA.Core.Settings;

/// <summary>What RALVALIA says about its shortcuts, so the menu item, its tooltip and the
/// text above it say the same thing.</summary>
public static class GlobalShortcutCopy
{
    /// <summary>The displayed name of the function, used in the shortcut section and the tooltips.</summary>
    public const string PauseOrResume = "Pause or resume";
    public const string StopReading = "Stop reading";

    /// <summary>What the stop-reading shortcut does, said where it's chosen.</summary>
    public const string StopReadingHelp = "Press it twice to stop.";

    /// <summary>What the pause-or-resume shortcut does, said where it's chosen.</summary>
    public const string PauseOrResumeHelp = "RALVALIA listens for it only while you’re reading.";

    public const string None = "None";

    /// <summary>The greyed text inside the box waiting for a shortcut.</summary>
    public const string RecordPrompt = "Type a shortcut";

    /// <summary>
    /// These four messages all end with the same request to choose another shortcut, so whichever
    /// clash is reported reads alike.
    /// </summary>
    public const string AnotherApp = "Another app uses this shortcut. Choose another one.";
    public const string SameAs = "RALVALIA already uses this shortcut. Choose another one.";
    public const string StandardWindows = "This is a standard Windows shortcut. Choose another one.";
    public const string TypesCharacter = "This shortcut types a character on your keyboard. Choose another one.";

    /// <summary>
    /// A clash with RALVALIA's own menu is shown with the same wording as a clash with another RALVALIA
    /// shortcut. Any other kind returns an empty string, so there is no line to show.
    /// </summary>
    public static string Line(GlobalShortcutClashKind kind) => kind switch
    {
        GlobalShortcutClashKind.AnotherApp => AnotherApp,
        GlobalShortcutClashKind.SameAs or GlobalShortcutClashKind.RalvaliaMenu => SameAs,
        GlobalShortcutClashKind.StandardWindows => StandardWindows,
        GlobalShortcutClashKind.TypesCharacter => TypesCharacter,
        _ => "",
    };

    /// <summary>
    /// The keys text is inserted as given, normally a shortcut label such as "Ctrl+Alt+Esc".
    /// </summary>
    public static string StopPressAgain(string keys) => $"Press {keys} again to stop";

    /// <summary>
    /// The keys text is inserted as given; the sentence tells the reader that Space still works
    /// inside RALVALIA when another app holds the shortcut.
    /// </summary>
    public static string ReadinessKeyTaken(string keys) =>
        $"Another app uses {keys}; Space works in RALVALIA.";
}
