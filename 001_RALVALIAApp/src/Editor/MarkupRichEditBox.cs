/*
 * Keeps the script in a string with '\n' line breaks as the one source of truth and mirrors it
 * into the RichEdit document with '\r' paragraph marks. User typing arrives through OnTextChanged,
 * which diffs the document against that string, records one history entry and restyles. Changes
 * the box makes itself go through SetText, whose _applying flag makes OnTextChanged ignore the
 * echo. Restyle asks the services for each paragraph's markup ranges and sets bold, italic, gray
 * and hidden formatting; it runs again whenever the selection moves, so markers near it show.
 * Menu, shortcut and paste edits come from the services as MarkupEdit values and are applied as
 * separate undo steps.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Core.Library;
using RALVALIA.Core.Markup;
using RALVALIA.Presentation;
using Windows.System;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace RALVALIA.App.Editor;

/// <summary>The seam the markup controllers share: the markup ranges of a paragraph and the edits that
/// add emphasis, a note or an aside.</summary>
public interface IMarkupEditorServices
{
    /// <summary>
    /// Returns null for a paragraph the styling should leave alone; Restyle also skips ranges
    /// marked Plain.
    /// </summary>
    MarkupRanges? Ranges(string paragraph);
    /// <summary>
    /// Each edit method gets the whole script text and a UTF-16 selection start and length; Apply
    /// reads the returned edit's Range against that same text.
    /// </summary>
    MarkupEdit Emphasis(string text, int start, int length);
    MarkupEdit Note(string text, int start, int length);
    MarkupEdit Aside(string text, int start, int length);
    /// <summary>
    /// Maps clipboard text to the text that is actually inserted on paste.
    /// </summary>
    string Paste(string text);
}

/// <summary>
/// The script's text box: plain script text with its markup styled in place (bold, emphasis, notes),
/// the markers hidden unless the selection touches them, and one undo history for typing and
/// coarse moves.
/// </summary>
public sealed class MarkupRichEditBox : RichEditBox
{
    /// <summary>
    /// Holds text diffs and registered actions, and is the only undo the box has because the
    /// document's own limit is zero.
    /// </summary>
    private readonly ScriptEditorUndoHistory _history = new();
    /// <summary>
    /// The script as stored: '\n' line breaks and no trailing paragraph mark, so each offset in it
    /// equals a document position.
    /// </summary>
    private string _text = string.Empty;
    /// <summary>
    /// Set while the box itself changes the document or its formatting, so OnTextChanged and a
    /// nested Restyle return at once.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// True between composition start and end; it feeds only the RestylesDuringComposition count.
    /// </summary>
    private bool _composing;

    public MarkupRichEditBox()
    {
        // The box keeps its own history: restyling must never land on the user's undo stack.
        Document.UndoLimit = 0;
        TextChanged += OnTextChanged;
        // Restyling on every selection move reveals the markers the caret touches and hides them
        // again once it leaves.
        SelectionChanged += (_, _) => Restyle();
        TextCompositionStarted += (_, _) => _composing = true;
        // When composition ends the text has settled, so it is restyled once more.
        TextCompositionEnded += (_, _) => { _composing = false; Restyle(); };
        Paste += OnPaste;
        ContextFlyout = Menu();
    }

    /// <summary>Raised with the whole script text after each user edit.</summary>
    public event Action<string>? TextEdited;

    public IMarkupEditorServices? Services { get; set; }

    /// <summary>Whether markers outside the selection are hidden.</summary>
    public bool HidesMarkers { get; set; } = true;

    /// <summary>Line spacing as a multiple of single spacing.</summary>
    public double LineHeight { get; set; } = 1.4;

    /// <summary>
    /// Read from the stored string, not the document, so it never includes the document's final
    /// paragraph mark.
    /// </summary>
    public string ScriptText => _text;
    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;

    /// <summary>How often, and for how long in total (ticks), the text was restyled.</summary>
    public int RestyleCount { get; private set; }
    public long RestyleTicks { get; private set; }

    /// <summary>Restyles that ran while an input method was composing.</summary>
    public int RestylesDuringComposition { get; private set; }

    /// <summary>
    /// Converts the document's start and end positions to a start and length; these match offsets
    /// in _text because each line break is one character on both sides.
    /// </summary>
    public Utf16Range Selection
    {
        get
        {
            var selection = Document.Selection;
            return new Utf16Range(selection.StartPosition, selection.EndPosition - selection.StartPosition);
        }
    }

    /// <summary>Shows a script: its text replaces the box's, and the history starts afresh.</summary>
    public void LoadScript(string text)
    {
        SetText(text);
        // Clearing after SetText keeps a script load from ever being undone.
        _history.Clear();
    }

    /// <summary>Replaces the whole text as one undoable edit.</summary>
    public void ReplaceAll(string text)
    {
        var before = _text;
        // The whole text counts as removed and inserted at offset 0, and merge is off so this
        // never folds into nearby typing.
        _history.Push(new ScriptEditorUndoEntry(0, before, text, Environment.TickCount64), merge: false);
        SetText(text);
        TextEdited?.Invoke(_text);
    }

    public void SelectRange(Utf16Range range)
    {
        Focus(FocusState.Programmatic);
        Document.Selection.SetRange(range.Start, range.End);
        Document.Selection.ScrollIntoView(PointOptions.None);
    }

    /// <summary>A coarse move (such as a title change) joins the same history as typing.</summary>
    public void RegisterUndo(Action undo, Action redo) => _history.RegisterAction(undo, redo);

    protected override void OnKeyDown(KeyRoutedEventArgs e)
    {
        var control = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
        // Ctrl+B adds emphasis through the services; when the box is read-only or has no services,
        // the key falls through to the base box.
        if (control && e.Key == VirtualKey.B && !IsReadOnly && Services is not null)
        {
            e.Handled = true;
            Mark((services, text, range) => services.Emphasis(text, range.Start, range.Length));
            return;
        }
        // Ctrl+Z and Ctrl+Y are always handled here, even when read-only, so the document's own
        // undo never runs.
        if (control && e.Key is VirtualKey.Z or VirtualKey.Y)
        {
            e.Handled = true;
            if (e.Key == VirtualKey.Z) Undo(); else Redo();
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>The box's own menu: the clipboard and the three markers.</summary>
    private MenuFlyout Menu()
    {
        var menu = new MenuFlyout();
        MenuFlyoutItem Item(string text, Action act)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += (_, _) => act();
            return item;
        }
        menu.Items.Add(Item("Cut", () => { if (!IsReadOnly) Document.Selection.Cut(); }));
        menu.Items.Add(Item("Copy", () => Document.Selection.Copy()));
        menu.Items.Add(Item("Paste", () =>
        {
            var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            // Only plain text is pasted, and only when services exist to clean it; otherwise the
            // item does nothing.
            if (!IsReadOnly && Services is { } services && content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                _ = PastePlainAsync(content, services);
        }));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Item("Emphasis", () => Mark((services, text, range) => services.Emphasis(text, range.Start, range.Length))));
        menu.Items.Add(Item("Note", () => Mark((services, text, range) => services.Note(text, range.Start, range.Length))));
        menu.Items.Add(Item("Aside", () => Mark((services, text, range) => services.Aside(text, range.Start, range.Length))));
        return menu;
    }

    private void Mark(Func<IMarkupEditorServices, string, Utf16Range, MarkupEdit> edit)
    {
        if (IsReadOnly || Services is not { } services) return;
        // The chosen edit gets the stored text and the current selection; a null result changes
        // nothing.
        if (edit(services, _text, Selection) is { } change) Apply(change);
    }

    private void Undo()
    {
        if (IsReadOnly || !_history.TryUndo(out var entry)) return;
        // A registered coarse move runs its own action instead of a text change.
        if (entry.UndoAction is { } action) { action(); return; }
        // Swaps Inserted back for Removed. Example: an entry at 2 with Removed "" and Inserted "X"
        // turns "abXc" back into "abc" and leaves the caret at 2.
        SetText(_text.Remove(entry.Start, entry.Inserted.Length).Insert(entry.Start, entry.Removed));
        Document.Selection.SetRange(entry.Start + entry.Removed.Length, entry.Start + entry.Removed.Length);
        TextEdited?.Invoke(_text);
    }

    private void Redo()
    {
        if (IsReadOnly || !_history.TryRedo(out var entry)) return;
        if (entry.RedoAction is { } action) { action(); return; }
        // Takes Removed out and puts Inserted back, leaving the caret after the inserted text.
        SetText(_text.Remove(entry.Start, entry.Removed.Length).Insert(entry.Start, entry.Inserted));
        Document.Selection.SetRange(entry.Start + entry.Inserted.Length, entry.Start + entry.Inserted.Length);
        TextEdited?.Invoke(_text);
    }

    private void Apply(MarkupEdit edit)
    {
        // Read before the change, so undo can restore what the edit overwrote.
        var removed = _text.Substring(edit.Range.Start, edit.Range.Length);
        _history.Push(new ScriptEditorUndoEntry(edit.Range.Start, removed, edit.Replacement, Environment.TickCount64), merge: false);
        SetText(_text.Remove(edit.Range.Start, edit.Range.Length).Insert(edit.Range.Start, edit.Replacement));
        // Set after SetText, which replaces the whole document.
        Document.Selection.SetRange(edit.SelectionAfter.Start, edit.SelectionAfter.End);
        TextEdited?.Invoke(_text);
    }

    private void OnPaste(object sender, TextControlPasteEventArgs e)
    {
        // Returns unhandled, leaving the paste to the base box.
        if (Services is not { } services || IsReadOnly) return;
        var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        if (!content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return;
        // Only plain text goes in, cleaned by the services.
        e.Handled = true;
        _ = PastePlainAsync(content, services);
    }

    private async Task PastePlainAsync(Windows.ApplicationModel.DataTransfer.DataPackageView content, IMarkupEditorServices services)
    {
        var text = services.Paste(await content.GetTextAsync());
        // Inserting through the selection raises TextChanged, so the history entry and TextEdited
        // come from OnTextChanged, as they do for typing.
        Document.Selection.SetText(TextSetOptions.None, text);
        // Puts the caret after the pasted text.
        Document.Selection.Collapse(false);
    }

    private void OnTextChanged(object sender, RoutedEventArgs e)
    {
        // Changes the box makes itself are not user edits.
        if (_applying) return;
        // UseCrlf gives each break as "\r\n", which Normalize folds back to "\n".
        Document.GetText(TextGetOptions.UseCrlf, out var raw);
        var now = Normalize(raw);
        // A formatting-only change leaves the text equal and ends here.
        if (string.Equals(now, _text, StringComparison.Ordinal)) return;
        // The changed span: the common head and tail of the old and the new text stay.
        var head = 0;
        while (head < now.Length && head < _text.Length && now[head] == _text[head]) head++;
        var tail = 0;
        while (tail < now.Length - head && tail < _text.Length - head && now[^(tail + 1)] == _text[^(tail + 1)]) tail++;
        // merge: true offers this entry to the history for joining with the previous one.
        _history.Push(new ScriptEditorUndoEntry(head, _text[head..^tail], now[head..^tail], Environment.TickCount64), merge: true);
        _text = now;
        Restyle();
        TextEdited?.Invoke(_text);
    }

    /// <summary>Line breaks as the script stores them; RichEditBox keeps one trailing paragraph mark.</summary>
    private static string Normalize(string raw)
    {
        // Example: "ab\r\ncd\r" becomes "ab\ncd\n" and then "ab\ncd"; only one trailing break is
        // dropped.
        var text = raw.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        return text.EndsWith('\n') ? text[..^1] : text;
    }

    private void SetText(string text)
    {
        _applying = true;
        try
        {
            _text = text;
            // Each '\n' becomes the single '\r' paragraph mark, keeping document positions equal
            // to string offsets.
            Document.SetText(TextSetOptions.None, text.Replace('\n', '\r'));
        }
        finally
        {
            _applying = false;
        }
        // Runs after the flag is cleared, because Restyle returns while _applying is set.
        Restyle();
    }

    /// <summary>Styles every paragraph from its markup ranges.</summary>
    private void Restyle()
    {
        // Returns while a text set or another restyle is under way, and when there are no services
        // to ask.
        if (_applying || Services is not { } services) return;
        var started = Environment.TickCount64;
        _applying = true;
        try
        {
            var selection = Selection;
            var whole = Document.GetRange(0, _text.Length);
            // Every style is cleared first, so markup removed since the last pass leaves no
            // formatting behind.
            whole.CharacterFormat.Bold = FormatEffect.Off;
            whole.CharacterFormat.Italic = FormatEffect.Off;
            whole.CharacterFormat.Hidden = FormatEffect.Off;
            // Uses the box's foreground color when it is a solid brush, and black otherwise.
            whole.CharacterFormat.ForegroundColor = Foreground is SolidColorBrush brush ? brush.Color : Colors.Black;
            whole.ParagraphFormat.SetLineSpacing(LineSpacingRule.Multiple, (float)LineHeight);
            var offset = 0;
            // offset is the paragraph's start in _text. Example: paragraphs "ab" and "cde" start
            // at 0 and 3.
            foreach (var paragraph in _text.Split('\n'))
            {
                if (services.Ranges(paragraph) is { Plain: false } ranges)
                {
                    foreach (var range in ranges.BoldInner) Range(offset, range).CharacterFormat.Bold = FormatEffect.On;
                    foreach (var range in ranges.EmphasisWhole) Range(offset, range).CharacterFormat.Italic = FormatEffect.On;
                    foreach (var range in ranges.NoteWhole) Range(offset, range).CharacterFormat.ForegroundColor = Colors.Gray;
                    if (HidesMarkers)
                    {
                        // The selection moved into the paragraph's own coordinates; for a
                        // selection elsewhere its start is negative or past the paragraph's end.
                        var local = new Utf16Range(selection.Start - offset, selection.Length);
                        foreach (var marker in ranges.HiddenMarkers)
                        {
                            // A marker stays visible when Reveals says the selection touches its
                            // span.
                            if (!MarkupRanges.Reveals(marker.Span, local)) Range(offset, marker.Range).CharacterFormat.Hidden = FormatEffect.On;
                        }
                    }
                }
                offset += paragraph.Length + 1;
            }
        }
        finally
        {
            _applying = false;
        }
        // Counted only for restyles that got past the early return.
        RestyleCount++;
        RestyleTicks += Environment.TickCount64 - started;
        if (_composing) RestylesDuringComposition++;
    }

    /// <summary>
    /// Maps a paragraph-local range to document positions.
    /// </summary>
    private Microsoft.UI.Text.ITextRange Range(int offset, Utf16Range range) =>
        Document.GetRange(offset + range.Start, offset + range.End);
}
