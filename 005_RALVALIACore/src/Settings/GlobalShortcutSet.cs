using System.Collections.Generic;
using System.Linq;

namespace RALVALIA.Core.Settings;

/// <summary>
/// The two global-shortcut choices and, for each, why it cannot be kept.
/// </summary>
public sealed record GlobalShortcutSet
{
    /// <summary>The combination bound to pausing or resuming, <c>null</c> if nothing.</summary>
    public GlobalShortcut? PauseResume { get; set; }

    /// <summary>The combination bound to stopping reading, <c>null</c> if nothing.</summary>
    public GlobalShortcut? StopReading { get; set; }

    /// <summary>Why the pause-or-resume combination cannot be kept.</summary>
    public GlobalShortcutClashKind PauseResumeClash { get; set; }

    /// <summary>Why the stop-reading combination cannot be kept.</summary>
    public GlobalShortcutClashKind StopReadingClash { get; set; }

    /// <summary>The actions a recorder is shown for, in page order.</summary>
    public static IReadOnlyList<GlobalShortcutAction> Available { get; } =
        [GlobalShortcutAction.PauseResume, GlobalShortcutAction.StopReading];

    /// <summary>
    /// Identifier of the registration behind <paramref name="action"/>; an
    /// action starts at one.
    /// </summary>
    public static int BindingId(GlobalShortcutAction action) => action switch
    {
        GlobalShortcutAction.PauseResume => 1,
        _ => 2
    };

    /// <summary>The action's name as Settings shows it.</summary>
    public static string Title(GlobalShortcutAction action) => action switch
    {
        GlobalShortcutAction.PauseResume => "Pause or resume",
        _ => "Stop reading"
    };

    /// <summary>What <paramref name="action"/> is bound to, <c>null</c> if nothing.</summary>
    public GlobalShortcut? this[GlobalShortcutAction action] => action switch
    {
        GlobalShortcutAction.PauseResume => PauseResume,
        _ => StopReading
    };

    /// <summary>Why <paramref name="action"/>'s combination cannot be kept.</summary>
    public GlobalShortcutClashKind ClashOf(GlobalShortcutAction action) => action switch
    {
        GlobalShortcutAction.PauseResume => PauseResumeClash,
        _ => StopReadingClash
    };

    /// <summary>The combination beside <paramref name="action"/>'s name.</summary>
    public string LabelOf(GlobalShortcutAction action) =>
        this[action]?.Label ?? "None";

    /// <summary>Replaces one action's choice and why it cannot be kept.</summary>
    public GlobalShortcutSet With(GlobalShortcutAction action, GlobalShortcut? shortcut,
        GlobalShortcutClashKind clash) => action switch
        {
            GlobalShortcutAction.PauseResume => this with
                { PauseResume = shortcut, PauseResumeClash = clash },
            _ => this with { StopReading = shortcut, StopReadingClash = clash }
        };

    /// <summary>The two installed bindings when nothing has been set.</summary>
    public static GlobalShortcutSet FirstRun(
        Func<GlobalShortcut, bool> typesCharacter)
    {
        // Both defaults are installed first and then dropped one by one, so a default that would
        // type a character on this keyboard starts empty and marked rather than bound.
        var set = new GlobalShortcutSet
        {
            PauseResume = GlobalShortcut.NewInstallPauseResume,
            StopReading = GlobalShortcut.ControlAltEscape
        };
        foreach (var action in Available)
        {
            var shortcut = set[action];
            // Only the typed-character check runs here; first-run defaults are never tested for
            // being free or for clashing with each other.
            if (shortcut is not null && typesCharacter(shortcut))
                set = set.With(action, null,
                    GlobalShortcutClashKind.TypesCharacter);
        }
        return set;
    }

    /// <summary>
    /// Applies a recorded combination: a combination RALVALIA itself uses, a
    /// Windows one and a character-producing one are refused and named;
    /// recording the combination the action already has clears any standing
    /// complaint and keeps the binding; a combination of the other action's
    /// keeps this action's binding and is marked; every other combination
    /// goes through the availability check. <c>null</c> clears the action and
    /// is always accepted.
    /// </summary>
    public (GlobalShortcutSet Set, GlobalShortcutClashKind Outcome) Record(
        GlobalShortcut? shortcut,
        GlobalShortcutAction action,
        Func<GlobalShortcut, bool> isFree,
        Func<GlobalShortcut, bool> typesCharacter)
    {
        // Clearing comes before every other check, so an empty choice is accepted even when the
        // current binding is marked.
        if (shortcut is null)
            return (With(action, null, GlobalShortcutClashKind.None),
                GlobalShortcutClashKind.None);
        // A combination that is not allowed leaves the whole set untouched and reports no clash,
        // including any complaint already standing.
        if (!shortcut.IsAllowed) return (this, GlobalShortcutClashKind.None);

        // Refusal is checked before sameness, so re-recording a refused combination stays refused
        // instead of clearing the mark.
        var refused = GlobalShortcutRules.Refusal(shortcut, typesCharacter);
        // On every refusal the action keeps its current binding; only the mark changes.
        if (refused != GlobalShortcutClashKind.None)
            return (With(action, this[action], refused), refused);

        // Re-recording the current binding skips the availability check, since the app's own
        // registration would otherwise make it look taken.
        if (this[action]?.Combination == shortcut.Combination)
            return (With(action, this[action], GlobalShortcutClashKind.None),
                GlobalShortcutClashKind.None);

        // Comparing with the other action comes before the availability check, so a duplicate is
        // named SameAs rather than AnotherApp.
        if (Available.Any(other => other != action
            && this[other]?.Combination == shortcut.Combination))
            return (With(action, this[action], GlobalShortcutClashKind.SameAs),
                GlobalShortcutClashKind.SameAs);

        if (!isFree(shortcut))
            return (With(action, this[action], GlobalShortcutClashKind.AnotherApp),
                GlobalShortcutClashKind.AnotherApp);

        // Only here does the action take the new combination.
        return (With(action, shortcut, GlobalShortcutClashKind.None),
            GlobalShortcutClashKind.None);
    }
}
