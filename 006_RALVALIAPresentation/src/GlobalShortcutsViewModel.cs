/*
 * Keeps the settings Shortcuts card's rows in step with a shortcut set that is read and written
 * through delegates. Each edit reads the current set, records the change using the supplied free
 * and types-a-character checks, writes the result, and refreshes every row. A refresh updates each
 * row's label, clash line and recording flag. One row at most is marked recording, and the host
 * hears recording(true) or recording(false) as that changes. Key presses on a focused row are
 * interpreted into start, cancel, clear, record or defer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RALVALIA.Core.Settings;

namespace RALVALIA.Presentation;

/// <summary>One recorder row of the settings Shortcuts card.</summary>
public sealed class ShortcutRow(GlobalShortcutAction action) : ObservableObject
{
    private string _label = "None";
    private string _line = "";
    private bool _isRecording;

    public GlobalShortcutAction Action { get; } = action;
    public string Title => GlobalShortcutSet.Title(Action);
    public string Help => Action == GlobalShortcutAction.PauseResume
        ? "RALVALIA listens for it only while you’re reading."
        : "Press it twice to stop.";
    /// <summary>
    /// RecorderText shows this label when the row is not recording, so a label change also raises
    /// RecorderText.
    /// </summary>
    public string Label { get => _label; internal set { if (SetProperty(ref _label, value)) OnPropertyChanged(nameof(RecorderText)); } }
    public string Line { get => _line; internal set => SetProperty(ref _line, value); }
    public bool IsRecording { get => _isRecording; internal set { if (SetProperty(ref _isRecording, value)) OnPropertyChanged(nameof(RecorderText)); } }

    public string RecorderText => IsRecording ? "Type a shortcut" : Label;
}

/// <summary>
/// The settings Shortcuts card's state: one recorder row per available action.
/// </summary>
public sealed partial class GlobalShortcutsViewModel(
    Func<GlobalShortcutSet> read,
    Action<GlobalShortcutSet> write,
    Func<GlobalShortcut, bool> isFree,
    Func<GlobalShortcut, bool> typesCharacter,
    Action<bool> recording)
{
    /// <summary>
    /// The rows are built once, in the order of Available, and are only updated afterwards.
    /// </summary>
    public IReadOnlyList<ShortcutRow> Rows { get; } =
        GlobalShortcutSet.Available.Select(action => new ShortcutRow(action)).ToArray();

    /// <summary>
    /// Null when no row is recording; Refresh marks the row with this action.
    /// </summary>
    private GlobalShortcutAction? _recordingAction;

    public void Refresh()
    {
        var set = read();
        foreach (var row in Rows)
        {
            row.Label = set.LabelOf(row.Action);
            row.Line = GlobalShortcutCopy.Line(set.ClashOf(row.Action));
            row.IsRecording = _recordingAction == row.Action;
        }
    }

    /// <summary>A click on a row ("Click, then type a shortcut") starts its recording; the host hears recording(true).</summary>
    public void BeginRecording(GlobalShortcutAction action)
    {
        // Starting on another row moves recording there, with no recording(false) in between.
        _recordingAction = action;
        recording(true);
        Refresh();
    }

    /// <summary>Idempotent.</summary>
    public void EndRecording()
    {
        // Returning early keeps recording(false) from firing when nothing was recording.
        if (_recordingAction is null) return;
        _recordingAction = null;
        recording(false);
        Refresh();
    }

    public void Clear(GlobalShortcutAction action)
    {
        // Applying null removes the binding before recording ends, so the card refreshes twice.
        Apply(action, null);
        EndRecording();
    }

    /// <returns>False = the host should defer to its generic keyboard navigation.</returns>
    public bool Key(GlobalShortcutAction focused, uint virtualKey, uint modifiers, string? character)
    {
        var interpretation = GlobalShortcutRecorderKey.Interpret(
            virtualKey, modifiers, character, _recordingAction == focused);
        switch (interpretation.Action)
        {
            case GlobalShortcutRecorderAction.StartRecording:
                BeginRecording(focused); return true;
            case GlobalShortcutRecorderAction.Cancel:
                EndRecording(); return true;
            case GlobalShortcutRecorderAction.Clear:
                Clear(focused); return true;
            case GlobalShortcutRecorderAction.Record:
                Apply(focused, interpretation.Shortcut); EndRecording(); return true;
            case GlobalShortcutRecorderAction.DeferToFocusTraversal:
                return false;
            // Any other interpretation is consumed without effect, so the host does no navigation.
            default:
                return true;
        }
    }

    private void Apply(GlobalShortcutAction action, GlobalShortcut? shortcut)
    {
        // Only the new set is kept; the second result of Record is discarded.
        var (next, _) = read().Record(shortcut, action, isFree, typesCharacter);
        write(next);
        Refresh();
    }
}
