/*
 * Builds read-only views of slide state for the Format and Background panes, and holds helpers for
 * selection bounds, blank text boxes, echoed text, outline levels, pane titles and value commits.
 * The snapshot and draft types never hand out their stored state directly. Record values are
 * copied with `with { }`, and nested data is kept as JSON that is deserialized again on each read.
 * SlidesGestureCommit is driven in order: Begin records the live value, Stage replaces the pending
 * value, CommitAsync writes it, and EndAsync or Abandon closes the gesture. SlidesColorComparer
 * can be given to it as the comparer for ColorValue gestures.
 */
namespace RALVALIA.Presentation.Slides;

using System.Buffers;
using System.Globalization;
using System.Text.Json;
using RALVALIA.Core.Slides;
using RALVALIA.Core.Slides.Contracts;

public sealed record SlidesBuildTarget(string Id, string Name);

/// <summary>A frozen Background pane state.</summary>
public sealed class SlidesSlideAppearanceSnapshot
{
    private readonly ColorValue _background;
    private readonly ColorValue _themeBackground;
    private readonly ColorValue? _themeText;
    private readonly ColorValue? _themeAccent;
    private readonly string _builds;

    internal SlidesSlideAppearanceSnapshot(object owner, CurrentSlideSnapshot source, ColorValue background,
        ColorValue themeBackground, bool solid, string kind, double duration, double? advanceAfter,
        List<BuildValue> builds, List<SlidesBuildTarget> targets, int importedBuilds, bool importedAnimation,
        ColorValue? themeText = null, ColorValue? themeAccent = null)
    {
        Owner = owner;
        Source = source;
        // Copies the record here and again in each getter, so changes the caller makes to its own
        // instance never reach the snapshot, and changes to a returned instance never reach it
        // either.
        _background = background with { };
        _themeBackground = themeBackground with { };
        _themeText = themeText is null ? null : themeText with { };
        _themeAccent = themeAccent is null ? null : themeAccent with { };
        SupportsSolidBackground = solid;
        TransitionKind = kind;
        TransitionDuration = duration;
        AdvanceAfter = advanceAfter;
        // The builds are wrapped in an EditCommand and kept as JSON, so each read of Builds
        // deserializes a fresh list that callers cannot use to change the snapshot.
        _builds = JsonSerializer.Serialize(new EditCommand { Builds = builds }, SlidesJsonContext.Default.EditCommand);
        // AsReadOnly wraps the passed list without copying it.
        Targets = targets.AsReadOnly();
        ImportedBuildCount = importedBuilds;
        HasImportedAnimation = importedAnimation;
    }

    internal object Owner { get; }
    internal CurrentSlideSnapshot Source { get; }
    public string SlideId => Source.SlideId;
    public long Revision => Source.Revision;
    public ColorValue Background => _background with { };
    public ColorValue ThemeBackground => _themeBackground with { };
    public ColorValue? ThemeText => _themeText is null ? null : _themeText with { };
    public ColorValue? ThemeAccent => _themeAccent is null ? null : _themeAccent with { };
    /// <summary>
    /// The palette is computed again on every read from the stored theme and background colours.
    /// </summary>
    public IReadOnlyList<SlidesColorSwatch> DeckPalette =>
        SlidesDeckPalette.For(_themeBackground, _themeText, _themeAccent, _background);
    public bool SupportsSolidBackground { get; }
    public string TransitionKind { get; }
    public double TransitionDuration { get; }
    public double? AdvanceAfter { get; }
    public IReadOnlyList<BuildValue> Builds =>
        JsonSerializer.Deserialize(_builds, SlidesJsonContext.Default.EditCommand)!.Builds.AsReadOnly();
    public IReadOnlyList<SlidesBuildTarget> Targets { get; }
    public int ImportedBuildCount { get; }
    public bool HasImportedAnimation { get; }
}

public sealed class SlidesSlideAppearanceDraft
{
    internal SlidesSlideAppearanceDraft(SlidesSlideAppearanceSnapshot snapshot,
        SlidesSlideAppearanceProperty property, string value)
    {
        Snapshot = snapshot;
        Property = property;
        Value = value;
    }

    public SlidesSlideAppearanceSnapshot Snapshot { get; }
    public SlidesSlideAppearanceProperty Property { get; }
    public string Value { get; }
}

public sealed class SlidesTableSnapshot
{
    private readonly string _cellsJson;
    private readonly string _displayJson;
    private readonly RectValue _frame;
    private readonly string[][] _cellJson;
    private readonly string _themeJson;
    private readonly JsonElement _authoredTable;

    internal SlidesTableSnapshot(object owner, CurrentSlideSnapshot source, TableClipboardValue cells,
        DisplayTable display, RectValue frame, double rotation, bool locked, ThemeDefaults theme,
        JsonElement authoredTable)
    {
        Owner = owner;
        Source = source;
        _frame = frame with { };
        Rotation = rotation;
        Locked = locked;
        // Clone gives the element its own backing data, so it stays valid after the JsonDocument
        // it came from is disposed. AuthoredTable clones again on each read.
        _authoredTable = authoredTable.Clone();
        // RowCount comes from the outer list and ColumnCount from the first row. An empty table
        // throws at index 0, and every row is taken to be as wide as the first.
        RowCount = cells.Cells.Count;
        ColumnCount = cells.Cells[0].Count;
        // Each cell is stored as its own JSON string, so Cell(address) deserializes only one cell
        // instead of the whole table.
        _cellJson = cells.Cells
            .Select(row => row.Select(cell => JsonSerializer.Serialize(cell, TableJsonContext.Default.TableTextValue)).ToArray())
            .ToArray();
        _themeJson = JsonSerializer.Serialize(theme, SlidesJsonContext.Default.ThemeDefaults);
        _cellsJson = JsonSerializer.Serialize(cells, TableJsonContext.Default.TableClipboardValue);
        _displayJson = JsonSerializer.Serialize(display, SlidesJsonContext.Default.DisplayTable);
    }

    internal object Owner { get; }
    internal CurrentSlideSnapshot Source { get; }
    public string ElementId => Source.PrimaryId;
    public string SlideId => Source.SlideId;
    public long Revision => Source.Revision;
    public RectValue Frame => _frame with { };
    public double Rotation { get; }
    public bool Locked { get; }
    public JsonElement AuthoredTable => _authoredTable.Clone();
    public ThemeDefaults Theme => JsonSerializer.Deserialize(_themeJson, SlidesJsonContext.Default.ThemeDefaults)!;
    public TableClipboardValue Contents =>
        JsonSerializer.Deserialize(_cellsJson, TableJsonContext.Default.TableClipboardValue)!;
    public DisplayTable Display =>
        JsonSerializer.Deserialize(_displayJson, SlidesJsonContext.Default.DisplayTable)!;
    public int RowCount { get; }
    public int ColumnCount { get; }
    /// <summary>
    /// The address is not checked. A negative row or column, or one past the end, throws
    /// IndexOutOfRangeException from the jagged array.
    /// </summary>
    public TableTextValue Cell(SlidesTableAddress address) =>
        JsonSerializer.Deserialize(_cellJson[address.Row][address.Column], TableJsonContext.Default.TableTextValue)!;
}

public sealed class SlidesTableCellDraft
{
    internal SlidesTableCellDraft(SlidesTableSnapshot snapshot, SlidesTableAddress address, TableTextValue value)
    {
        Snapshot = snapshot;
        Address = address;
        // The value is serialized when the draft is created, so later changes to the caller's
        // object do not change the draft.
        Json = JsonSerializer.Serialize(value, TableJsonContext.Default.TableTextValue);
    }

    internal string Json { get; }
    public SlidesTableSnapshot Snapshot { get; }
    public SlidesTableAddress Address { get; }
    public TableTextValue Value => JsonSerializer.Deserialize(Json, TableJsonContext.Default.TableTextValue)!;
}

public static class SlidesElementBounds
{
    /// <summary>Computes display-space bounds per source id from the rotated frames of its elements.</summary>
    public static Dictionary<string, RectValue> Compute(DisplayList list)
    {
        ArgumentNullException.ThrowIfNull(list);
        // Ids that differ only by case are merged into one box. Each element seen for an id widens
        // that id's running left, top, right and bottom.
        var bounds = new Dictionary<string, (double Left, double Top, double Right, double Bottom)>(list.Elements.Count, StringComparer.OrdinalIgnoreCase);
        foreach (DisplayElement item in list.Elements)
        {
            // Elements with no source id have no key to group under, so they add to no bounds.
            if (string.IsNullOrEmpty(item.SourceId))
            {
                continue;
            }
            RectValue frame = item.Frame;
            double centreX = frame.X + frame.Width / 2d;
            double centreY = frame.Y + frame.Height / 2d;
            double radians = item.Rotation * Math.PI / 180d;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            // The first element for an id starts from MaxValue and MinValue, so its first corner
            // replaces all four edges.
            var accumulated = bounds.TryGetValue(item.SourceId, out var current)
                ? current
                : (Left: double.MaxValue, Top: double.MaxValue, Right: double.MinValue, Bottom: double.MinValue);
            for (int corner = 0; corner < 4; corner++)
            {
                // The four corners, in order, are (+w/2, −h/2), (−w/2, −h/2), (−w/2, +h/2) and
                // (+w/2, +h/2) relative to the centre.
                double signX = corner is 0 or 3 ? 1 : -1, signY = corner < 2 ? -1 : 1;
                double dx = signX * frame.Width / 2d, dy = signY * frame.Height / 2d;
                // Rotates each corner about the frame centre. For example, a frame of 0,0,10,20 at
                // 90° gives x from −5 to 15 and y from 5 to 15, so the bounds are X −5, Y 5, W 20,
                // H 10, up to floating-point error.
                double x = centreX + dx * cos - dy * sin, y = centreY + dx * sin + dy * cos;
                accumulated.Left = Math.Min(accumulated.Left, x);
                accumulated.Right = Math.Max(accumulated.Right, x);
                accumulated.Top = Math.Min(accumulated.Top, y);
                accumulated.Bottom = Math.Max(accumulated.Bottom, y);
            }
            // The tuple is a value copy, so the widened box must be written back to the
            // dictionary.
            bounds[item.SourceId] = accumulated;
        }
        var result = new Dictionary<string, RectValue>(bounds.Count, StringComparer.OrdinalIgnoreCase);
        foreach ((var id, var box) in bounds)
        {
            result[id] = new RectValue
            {
                X = box.Left,
                Y = box.Top,
                Width = box.Right - box.Left,
                Height = box.Bottom - box.Top
            };
        }
        return result;
    }
}

/// <summary>
/// A null element or model gives false. Placeholders are never removed, because both the element
/// and the model must have a null or empty placeholder role, and whitespace-only text counts as
/// blank.
/// </summary>
public static class SlidesEmptiedTextBox
{
    /// <summary>True only for an editable text box inserted this session whose text is entirely blank.</summary>
    public static bool ShouldRemove(SlideFrameElement? element, TextModel? model, bool insertedThisSession)
        => insertedThisSession
        && element is { Kind: "text", Locked: false, Editable: true, SupportsInlineText: true, PlaceholderRole: null or "" }
        && model is { Editable: true, PlaceholderRole: null or "", Text: var text }
        && string.IsNullOrWhiteSpace(text);
}

/// <summary>Whether a field's committed text is the projection's own rendering rather than the author's input.</summary>
/// <remarks>
/// A text box holds its text as paragraphs, so a refused edit or an unrelated refresh returns
/// exactly what was displayed. A single-line field receives only its first line; accepting such
/// an echo as the author's input would reserialize and rewrite the live value.
/// </remarks>
public static class SlidesFormatEcho
{
    // The characters that break paragraphs.
    private static readonly SearchValues<char> LineBreaks =
        SearchValues.Create("\r\n\u000B\u000C\u0085\u2028\u2029".AsSpan());

    /// <summary>True when the committed text unmistakably originated from the projection rendering.</summary>
    public static bool IsEcho(string value, string? displayed, bool singleLine)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Without displayed text there is nothing to echo, so the committed value is always
        // treated as the author's input.
        if (displayed is null)
        {
            return false;
        }
        // Both sides are normalized, so a "\r\n" pasted into one and a "\n" typed into the other
        // still compare equal.
        var text = Unified(displayed);
        var committed = Unified(value);
        // For example, a displayed "Title\nSub" and a committed "Title" is an echo only for a
        // single-line field. Any other text counts as the author's input.
        return committed == text || (singleLine && committed == FirstLine(text));
    }

    /// <summary>The text up to, and excluding, the first paragraph break.</summary>
    public static string FirstLine(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var span = text.AsSpan();
        // With no break found, the same string instance is returned. For "a\r\nb", the result is
        // "a".
        var index = span.IndexOfAny(LineBreaks);
        return index < 0 ? text : text[..index];
    }

    // Spell every editor's line break the one way: a paste arrives as '\r', typed text as '\n'.
    private static string Unified(string text) => text
        .Replace("\r\n", "\n", StringComparison.Ordinal)
        .Replace('\r', '\n')
        .Replace('\u000B', '\n')
        .Replace('\u000C', '\n')
        .Replace('\u0085', '\n')
        .Replace('\u2028', '\n')
        .Replace('\u2029', '\n');
}

public static class SlidesFormatLevels
{
    /// <summary>
    /// Levels are clamped into the inclusive range 0 to 8.
    /// </summary>
    public const int MaximumLevel = 8;

    /// <summary>Shifts every outline level by delta within 0 to MaximumLevel; null when nothing changes.</summary>
    public static string? Shift(IReadOnlyList<int>? levels, int delta)
    {
        // Null, empty or zero-delta input cannot change anything, so it returns null, the same as
        // a shift that clamps back to the original levels.
        if (levels is null || levels.Count == 0 || delta == 0)
        {
            return null;
        }
        // For example, levels [0,3,8] with delta +1 become [1,4,8]. Levels [0,0] with delta −1
        // stay [0,0], and the result is null.
        int[] shifted = levels.Select(level => Math.Clamp(level + delta, 0, MaximumLevel)).ToArray();
        // Joins the levels with commas using invariant digits, for example "1,4,8".
        return shifted.SequenceEqual(levels) ? null : string.Join(',', shifted.Select(level => level.ToString(CultureInfo.InvariantCulture)));
    }
}

/// <summary>Resolves the Format pane's kind and title from the selection.</summary>
public static class SlidesFormatPanelPlan
{
    /// <summary>
    /// With no selection the kind is None. A selection whose inspector kind is None falls back to
    /// Text when it has text, and otherwise to Other. Any other kind is kept as is.
    /// </summary>
    public static SlidesInspectorKind KindFor(SlidesInspectorKind inspectorKind, bool selected, bool hasText)
        => !selected ? SlidesInspectorKind.None
        : inspectorKind is SlidesInspectorKind.None ? hasText ? SlidesInspectorKind.Text : SlidesInspectorKind.Other
        : inspectorKind;

    /// <summary>
    /// More than one selected object always gives a count title, such as "3 objects", whatever the
    /// kind. Other, and any kind not listed, give "Item".
    /// </summary>
    public static string Title(SlidesInspectorKind kind, int selectedCount)
        => selectedCount > 1 ? string.Create(CultureInfo.InvariantCulture, $"{selectedCount} objects") : kind switch
        {
            SlidesInspectorKind.None => "Slide",
            SlidesInspectorKind.Text => "Text",
            SlidesInspectorKind.Shape => "Shape",
            SlidesInspectorKind.Line => "Line",
            SlidesInspectorKind.Image => "Image",
            SlidesInspectorKind.Media => "Media",
            SlidesInspectorKind.Equation => "Equation",
            SlidesInspectorKind.Chart => "Chart",
            SlidesInspectorKind.Table => "Table",
            _ => "Item"
        };
}

/// <summary>Serializes one changing value; concurrent changes keep only the newest pending value.</summary>
public sealed class SlidesGestureCommit<T>
{
    /// <summary>
    /// Writes one value and returns true when it was written. It is always awaited outside the
    /// lock.
    /// </summary>
    private readonly Func<T, Task<bool>> _commit;
    private readonly object _gate = new();
    private readonly IEqualityComparer<T> _same;
    /// <summary>
    /// The last value known to be live. The _has flags are kept apart from the values because
    /// default or null can be a real value of T.
    /// </summary>
    private T? _applied;
    private T? _latest;
    private bool _hasApplied;
    private bool _hasLatest;
    /// <summary>
    /// Only reported through IsOpen. Stage and the commit methods do not check it.
    /// </summary>
    private bool _open;
    /// <summary>
    /// The task of the write in flight. Other callers await it instead of starting a second write
    /// at the same time.
    /// </summary>
    private Task<bool>? _running;

    public SlidesGestureCommit(Func<T, Task<bool>> commit, IEqualityComparer<T>? comparer = null)
    {
        _commit = commit;
        _same = comparer ?? EqualityComparer<T>.Default;
    }

    public bool IsOpen { get { lock (_gate) return _open; } }
    public bool HasPending { get { lock (_gate) return PendingLocked(); } }

    /// <summary>
    /// Sets the live baseline and drops anything staged, so a later Stage of the same value is not
    /// treated as pending.
    /// </summary>
    public void Begin(T applied)
    {
        lock (_gate)
        {
            _applied = applied;
            _hasApplied = true;
            _latest = default;
            _hasLatest = false;
            _open = true;
        }
    }

    /// <summary>
    /// Overwrites any earlier staged value, so only the newest is kept.
    /// </summary>
    public void Stage(T value)
    {
        lock (_gate)
        {
            _latest = value;
            _hasLatest = true;
        }
    }

    public async Task<bool> CommitAsync()
    {
        for (;;)
        {
            T? value = default;
            TaskCompletionSource<bool>? mine = null;
            Task<bool> wait;
            lock (_gate)
            {
                // While another write runs, this caller waits for it and then loops to check
                // whether something newer was staged meanwhile.
                if (_running is { IsCompleted: false } running)
                {
                    wait = running;
                }
                else if (!PendingLocked())
                {
                    // Returns true when nothing is staged, or when the staged value equals the
                    // live value under the comparer.
                    return true;
                }
                else
                {
                    value = _latest!;
                    _hasLatest = false;
                    _latest = default;
                    // RunContinuationsAsynchronously keeps SetResult from running the waiting
                    // callers inline inside the finally block.
                    mine = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    wait = _running = mine.Task;
                }
            }
            if (mine is not null)
            {
                bool written = false;
                try
                {
                    written = await _commit(value!);
                }
                finally
                {
                    // On success the written value becomes the baseline. On failure or an
                    // exception it is restored as pending, unless a newer value was staged during
                    // the write.
                    lock (_gate)
                    {
                        if (written)
                        {
                            _applied = value;
                            _hasApplied = true;
                        }
                        else if (!_hasLatest)
                        {
                            _latest = value;
                            _hasLatest = true;
                        }
                    }
                    // Always completes the shared task. If the write threw, waiting callers see
                    // false and the exception still leaves this call after the finally block.
                    mine.SetResult(written);
                }
            }
            // A failed write ends every caller waiting on it with false. After a success the loop
            // runs again. For example, if A is being written and B is staged, the second caller
            // waits for A and then writes B.
            if (!await wait)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Closes the gesture and then flushes whatever is still pending, returning the result of that
    /// flush.
    /// </summary>
    public Task<bool> EndAsync()
    {
        lock (_gate)
        {
            _open = false;
        }
        return CommitAsync();
    }

    /// <summary>
    /// Drops the pending value and closes the gesture. It does not stop a write already in flight,
    /// and the baseline stays unchanged.
    /// </summary>
    public void Abandon()
    {
        lock (_gate)
        {
            _open = false;
            _latest = default;
            _hasLatest = false;
        }
    }

    /// <summary>
    /// Must be called while holding _gate. A staged value is pending when there is no baseline or
    /// when it differs from the baseline.
    /// </summary>
    private bool PendingLocked() => _hasLatest && (!_hasApplied || !_same.Equals(_latest!, _applied!));
}

/// <summary>Compares colours by hex, ignoring case, and by opacity rounded to a byte.</summary>
public sealed class SlidesColorComparer : IEqualityComparer<ColorValue>
{
    public static SlidesColorComparer Instance { get; } = new();

    public bool Equals(ColorValue? x, ColorValue? y)
    {
        // Two nulls, or the same instance, are equal. A single null is not.
        if (ReferenceEquals(x, y))
        {
            return true;
        }
        return x is not null
            && y is not null
            && string.Equals(x.Hex, y.Hex, StringComparison.OrdinalIgnoreCase)
            && Alpha(x) == Alpha(y);
    }

    public int GetHashCode(ColorValue obj)
    {
        ArgumentNullException.ThrowIfNull(obj);
        // Hashes the same case-insensitive hex and rounded alpha that Equals compares, so equal
        // colours produce equal hashes.
        return HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Hex), Alpha(obj));
    }

    private static int Alpha(ColorValue color)
        => (int)Math.Round(Math.Clamp(double.IsFinite(color.Opacity) ? color.Opacity : 1.0, 0d, 1d) * 255.0);
}
