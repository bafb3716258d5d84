/*
 * Keeps the script editor's undo and redo stacks. Push clears redo, then either folds the entry
 * into the newest undo entry (when merge is asked and TryMerge accepts) or appends it. TryUndo and
 * TryRedo only move entries between the stacks; the caller applies the text or runs the actions.
 */
namespace RALVALIA.Presentation;

/// <summary>One typing or deletion burst inside the script editor, or one coarse action with its own undo and redo.</summary>
public readonly record struct ScriptEditorUndoEntry(int Start, string Removed, string Inserted, long Time, Action? UndoAction = null, Action? RedoAction = null);

/// <summary>Small bounded, coalescing undo history for the script editor.</summary>
public sealed class ScriptEditorUndoHistory
{
    private const int MaximumEntries = 200;
    private const long CoalesceMilliseconds = 1500;
    private readonly List<ScriptEditorUndoEntry> _undo = [];
    private readonly List<ScriptEditorUndoEntry> _redo = [];

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
    }

    /// <summary>Registers one coarse script move with the passed undo and redo actions, sharing the same history as character edits.</summary>
    public void RegisterAction(Action undo, Action redo)
    {
        ArgumentNullException.ThrowIfNull(undo);
        ArgumentNullException.ThrowIfNull(redo);
        // Empty texts with delegates mark a coarse action. TryMerge refuses any entry that carries
        // an UndoAction, so it always stays its own step.
        Push(new ScriptEditorUndoEntry(0, string.Empty, string.Empty, Environment.TickCount64, undo, redo), false);
    }

    public void Push(ScriptEditorUndoEntry entry, bool merge)
    {
        // Any new edit makes the redo stack stale, so it is cleared even when the entry merges.
        _redo.Clear();
        if (merge && _undo.Count > 0 && TryMerge(_undo[^1], entry, out var merged))
        {
            _undo[^1] = merged;
            return;
        }
        _undo.Add(entry);
        // Past 200 entries the oldest is dropped, so the list never exceeds MaximumEntries.
        if (_undo.Count > MaximumEntries) _undo.RemoveAt(0);
    }

    public bool TryUndo(out ScriptEditorUndoEntry entry)
    {
        entry = default;
        if (_undo.Count == 0) return false;
        entry = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(entry);
        return true;
    }

    public bool TryRedo(out ScriptEditorUndoEntry entry)
    {
        entry = default;
        if (_redo.Count == 0) return false;
        entry = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(entry);
        return true;
    }

    private static bool TryMerge(ScriptEditorUndoEntry last, ScriptEditorUndoEntry next, out ScriptEditorUndoEntry merged)
    {
        merged = last;
        // Refuses to merge actions, gaps over 1500 ms, and insertions holding a newline, so each
        // typed line ends a burst.
        if (last.UndoAction is not null || next.UndoAction is not null || next.Time - last.Time > CoalesceMilliseconds || next.Inserted.Contains('\n', StringComparison.Ordinal) || last.Inserted.Contains('\n', StringComparison.Ordinal))
            return false;
        // Typing that continues at the end of the last insert: last Start 10 "ab", next Start 12
        // "c" gives Start 10 "abc".
        if (next.Removed.Length == 0 && next.Inserted.Length > 0 && last.Inserted.Length > 0 && next.Start == last.Start + last.Inserted.Length)
        {
            // The newer Time is kept, so the 1500 ms window counts from the latest keystroke.
            merged = new ScriptEditorUndoEntry(last.Start, last.Removed, last.Inserted + next.Inserted, next.Time);
            return true;
        }
        if (last.Inserted.Length == 0 && next.Inserted.Length == 0 && next.Removed.Length > 0)
        {
            // Backspace run: last Start 5 removed "x", next Start 4 removed "w" gives Start 4
            // "wx".
            if (next.Start + next.Removed.Length == last.Start)
            {
                merged = new ScriptEditorUndoEntry(next.Start, next.Removed + last.Removed, string.Empty, next.Time);
                return true;
            }
            // Forward delete at the same position appends the removed text.
            if (next.Start == last.Start)
            {
                merged = new ScriptEditorUndoEntry(last.Start, last.Removed + next.Removed, string.Empty, next.Time);
                return true;
            }
        }
        return false;
    }

}
