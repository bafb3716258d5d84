/*
 * Reads a table snapshot from the editor view model and copies the focused cell's and the
 * selection's formatting into the inspector's fields. It sends edits back as TableApplyRequest
 * objects. A full read restarts whenever the editor reports Summary or DisplayList changes. A
 * token source for each read and a lifecycle generation counter let late async results from an
 * earlier read, editor or load be dropped. Field edits collect in four dirty sets (cell, text,
 * border, style) that decide which Apply buttons show and which values a request carries, while
 * structural commands, alignment toggles and style tiles go through ApplyAsync at once and then
 * trigger a fresh read.
 */
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlidesTableInspector : UserControl
{
    /// <summary>
    /// Names of cell-format controls edited since the last load or successful apply. While this set
    /// is non-empty, LoadAuthoredFields leaves those fields alone and ApplyCellFormat stays
    /// visible.
    /// </summary>
    private readonly HashSet<string> _cellDirty = [];
    /// <summary>
    /// Names of controls starting with "Text", as routed by MarkFormatDirty.
    /// </summary>
    private readonly HashSet<string> _textDirty = [];
    /// <summary>
    /// Names of controls starting with "Border", as routed by MarkFormatDirty.
    /// </summary>
    private readonly HashSet<string> _borderDirty = [];
    /// <summary>
    /// CheckBox names added by OnStyleToggle. SelectedStyle sends only these members, and the
    /// preview is drawn from them.
    /// </summary>
    private readonly HashSet<string> _styleDirty = [];
    private SlidesEditorViewModel? _editor;
    /// <summary>
    /// Latest snapshot accepted by ReadAsync or SelectRangeAsync. It is null while a read is
    /// pending, which makes most handlers return early.
    /// </summary>
    private SlidesTableSnapshot? _snapshot;
    /// <summary>
    /// Colours derived from the theme in ConfigureColours and reused whenever the table colour row
    /// is redrawn.
    /// </summary>
    private IReadOnlyList<SlidesColorSwatch> _deckPalette = [];
    /// <summary>
    /// Token source of the current read. Each RestartRead replaces it, and unload cancels it, so a
    /// result arriving for a replaced source is discarded.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// True while UpdateSelection writes into controls, so the change events those writes raise
    /// neither mark fields dirty nor change the selection.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Lets only one ApplyAsync or SelectRangeAsync run at a time. A second call returns at once,
    /// and the style preview is skipped meanwhile.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Incremented for each preview request, so only the newest response is drawn.
    /// </summary>
    private long _previewGeneration;
    /// <summary>
    /// Bumped on editor swap and on unload. Async operations capture it before awaiting and abort
    /// if it changed.
    /// </summary>
    private long _lifecycleGeneration;
    /// <summary>
    /// Element ID that the dirty sets belong to. A read returning a different table resets them.
    /// </summary>
    private string? _fieldElementId;
    /// <summary>
    /// Joined theme hex values. The colour pickers are reconfigured only when this key changes.
    /// </summary>
    private string? _paletteKey;

    public SlidesTableInspector()
    {
        InitializeComponent();
        // The three field pickers share one handler that marks a dirty set by sender name, while
        // the table colour picker applies at once.
        FillChoice.ColorChosen += OnColorChosen;
        BorderColorChoice.ColorChosen += OnColorChosen;
        TextColorChoice.ColorChosen += OnColorChosen;
        TableColorChoice.ColorChosen += OnTableColorChosen;
    }

    public bool ShowDetails
    {
        get => TableDetails.Visibility == Visibility.Visible;
        set => TableDetails.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public SlidesEditorViewModel? Editor
    {
        get => _editor;
        // Swapping editors bumps the generation so in-flight operations for the old editor give
        // up, and it drops every unsent edit. It subscribes only when already loaded, because
        // OnLoaded subscribes otherwise.
        set
        {
            if (ReferenceEquals(value, _editor)) return;
            _lifecycleGeneration++;
            if (_editor is not null) _editor.PropertyChanged -= OnEditorChanged;
            _editor = value;
            _snapshot = null;
            _fieldElementId = null;
            _cellDirty.Clear();
            _textDirty.Clear();
            _borderDirty.Clear();
            _styleDirty.Clear();
            if (_editor is not null && IsLoaded)
                _editor.PropertyChanged += OnEditorChanged;
            RestartRead();
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        if (_editor is not null)
        {
            // Removing before adding keeps exactly one subscription even if Loaded fires again or
            // the Editor setter already subscribed.
            _editor.PropertyChanged -= OnEditorChanged;
            _editor.PropertyChanged += OnEditorChanged;            
        }
        RestartRead();
    }

    private void OnUnloaded(object sender, RoutedEventArgs args)
    {
        // Bumping the generation and cancelling the read keep pending awaits from touching
        // controls after unload. _editor is kept, so OnLoaded can resubscribe.
        _lifecycleGeneration++;
        if (_editor is not null) _editor.PropertyChanged -= OnEditorChanged;
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
    }

    private void OnEditorChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Summary and DisplayList changes may alter the table itself, so a full reread is needed.
        // A TableSelection change only recomputes fields from the current snapshot.
        if (args.PropertyName is "Summary" or "DisplayList") RestartRead();
        else if (args.PropertyName == "TableSelection") UpdateSelection();
    }

    private void RestartRead()
    {
        // The previous read is cancelled first. When not loaded, a fresh source is still created
        // so later commands have a live token, but no read starts until OnLoaded calls this again.
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = new CancellationTokenSource();
        if (!IsLoaded) return;
        _snapshot = null;
        // The control stays disabled until ReadAsync accepts a snapshot of an unlocked table.
        IsEnabled = false;
        if (_editor is not { } editor) { Visibility = Visibility.Collapsed; return; }
        // Fire-and-forget. ReadAsync checks for itself whether its result is still wanted.
        _ = ReadAsync(editor, _lifetime);
    }

    private async Task ReadAsync(SlidesEditorViewModel editor, CancellationTokenSource lifetime)
    {
        SlidesTableSnapshot? snapshot = await editor.ReadTableSnapshotAsync(lifetime.Token);
        // The result is stale if its token was cancelled, the editor was swapped, or a newer
        // RestartRead replaced the source.
        if (lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor) || !ReferenceEquals(_lifetime, lifetime)) return;
        _snapshot = snapshot;
        Visibility = snapshot is null ? Visibility.Collapsed : Visibility.Visible;
        // Dirty sets reset only when the element changes. Rereading the same table after, say, a
        // border apply keeps pending text edits.
        if (snapshot is not null && _fieldElementId != snapshot.ElementId)
        {
            _fieldElementId = snapshot.ElementId;
            _cellDirty.Clear();
            _textDirty.Clear();
            _borderDirty.Clear();
            _styleDirty.Clear();
            StylePreview.Children.Clear();
            TableStatus.Text = "";
        }
        // Without a table, the editor's recovery error is shown if there is one, otherwise a
        // prompt. Apply buttons are still refreshed from the dirty sets.
        if (snapshot is null) { TableStatus.Text = editor.RecoveryError ?? "Select one table to edit its cells."; RefreshApplyButtons(); return; }
        if (snapshot.Locked) TableStatus.Text = "Unlock the table to edit it.";
        else if (TableStatus.Text == "Unlock the table to edit it.") TableStatus.Text = "";
        // A locked table stays visible, but the whole control is disabled.
        IsEnabled = !snapshot.Locked;
        ConfigureColours(snapshot.Theme);
        UpdateSelection();
    }

    private void ConfigureColours(ThemeDefaults theme)
    {
        // Rereading with the same theme gives the same key, so the pickers keep their state. The
        // palette must be built before ShowTableColourRow uses it.
        string key = string.Join('|', theme.Foreground.Hex, theme.Background.Hex, theme.Accent.Hex);
        if (key == _paletteKey) return;
        _paletteKey = key;
        FillChoice.Configure(theme, true, true);
        _deckPalette = SlidesDeckPalette.For(theme.Background, theme.Foreground, theme.Accent);
        ShowTableColourRow();
        BorderColorChoice.Configure(theme);
        TextColorChoice.Configure(theme);
    }

    private void UpdateSelection()
    {
        // Both the snapshot and the editor are required, so this does nothing while a read is
        // pending.
        if (_snapshot is not { } snapshot || _editor is not { } editor) return;
        SlidesTableRange range = editor.TableSelectionFor(snapshot);
        _updating = true;
        try
        {
            // Number fields are 1-based over 0-based addresses: a focus at row 0, column 2 shows
            // as row 1, column 3. Maximums are set first, from the current table's size.
            RowField.Maximum = snapshot.RowCount;
            ColumnField.Maximum = snapshot.ColumnCount;
            RowField.Value = range.Focus.Row + 1;
            ColumnField.Value = range.Focus.Column + 1;
            RowsCount.Text = snapshot.RowCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
            ColumnsCount.Text = snapshot.ColumnCount.ToString(System.Globalization.CultureInfo.CurrentCulture);
            RowsLess.IsEnabled = snapshot.RowCount > 1;
            // The upper bound comes from SlidesTableFormatRules for the current count. The lower
            // bound keeps at least one row or column.
            RowsMore.IsEnabled = snapshot.RowCount < SlidesTableFormatRules.RowLimit(snapshot.RowCount);
            ColumnsLess.IsEnabled = snapshot.ColumnCount > 1;
            ColumnsMore.IsEnabled = snapshot.ColumnCount < SlidesTableFormatRules.ColumnLimit(snapshot.ColumnCount);
            string caption = SlidesTableFormatRules.Caption(range);
            SelectionLabel.Text = caption;
            AutomationProperties.SetName(SelectionLabel, caption + " selected");
            MergeButton.Visibility = SlidesTableFormatRules.CanMerge(snapshot.Display, range)
                ? Visibility.Visible : Visibility.Collapsed;
            SplitButton.Visibility = SlidesTableFormatRules.CanSplit(snapshot.Display, range)
                ? Visibility.Visible : Visibility.Collapsed;
            bool cannotDeleteRows = !SlidesTableFormatRules.CanDeleteRows(snapshot.RowCount, range);
            bool cannotDeleteColumns = !SlidesTableFormatRules.CanDeleteColumns(snapshot.ColumnCount, range);
            // Labels are singular when the selection spans one row or column, e.g. rows 2 to 2
            // gives "Delete row".
            DeleteRowsButton.Content = range.LastRow == range.FirstRow ? "Delete row" : "Delete rows";
            DeleteColumnsButton.Content = range.LastColumn == range.FirstColumn ? "Delete column" : "Delete columns";
            DeleteRowsButton.IsEnabled = !cannotDeleteRows;
            DeleteColumnsButton.IsEnabled = !cannotDeleteColumns;
            // Runs inside the _updating window so its field writes don't register as edits.
            LoadAuthoredFields(snapshot, range);
        }
        finally { _updating = false; }
        // Called after _updating is reset, from the dirty sets left by LoadAuthoredFields.
        RefreshApplyButtons();
    }

    private void RefreshApplyButtons()
    {
        ApplyStyle.Visibility = _styleDirty.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyCellFormat.Visibility = _cellDirty.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyBorders.Visibility = _borderDirty.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ApplyTextStyle.Visibility = _textDirty.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // With no pending style edits, the preview is cleared so an old preview doesn't linger
        // after an apply or an element change.
        if (_styleDirty.Count == 0)
        {
            StylePreview.Children.Clear();
            StylePreview.Visibility = Visibility.Collapsed;
        }
    }

    private async void OnSizeStep(object sender, RoutedEventArgs args)
    {
        // The tag holds "<axis>:<step>" with the step parsed in invariant culture. For example,
        // "rows:-1" on a 4-row table gives Resize(true, 4, 3).
        if (_updating || _snapshot is not { } snapshot || sender is not Button { Tag: string tag }) return;
        var parts = tag.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int step)) return;
        // The flag is true only for the "rows" prefix and selects RowCount; any other prefix uses
        // ColumnCount.
        bool column = parts[0] == "rows";
        int current = column ? snapshot.RowCount : snapshot.ColumnCount;
        TableApplyRequest? request = SlidesTableFormatRules.Resize(column, current, current + step);
        // A null request or a failed apply resets counts and button states through
        // UpdateSelection.
        if (request is null || !await ApplyAsync(request)) UpdateSelection();
    }

    private async void OnTableColorChosen(object? sender, ColorValue color)
    {
        if (_snapshot is not { } clearSnapshot) return;
        // The range spans the whole table, from (0,0) to (RowCount-1, ColumnCount-1). A 3x4 table
        // covers rows 0–2 and columns 0–3.
        SlidesTableRange wholeTable = new(new SlidesTableAddress(0, 0),
            new SlidesTableAddress(clearSnapshot.RowCount - 1, clearSnapshot.ColumnCount - 1));
        bool applied = await ApplyAsync(new TableApplyRequest
        {
            Operation = "format",
            Range = Range(wholeTable),
            Format = new TableCellFormatValue { Fill = color, Manual = true }
        });
        // Redrawing the row reloads the recent colours after the pick, whether or not the apply
        // succeeded.
        ShowTableColourRow();
        if (!applied) UpdateSelection();
    }

    private void ShowTableColourRow()
        => TableColorChoice.ConfigureRow(_deckPalette, SlidesRecentColors.Load());

    private void OnColorChosen(object? sender, ColorValue color)
    {
        // The sender's element name decides which dirty set records the pick.
        if (sender is not null) MarkFormatDirty(sender);
    }

    private async void OnCellAddressChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // A cleared NumberBox holds NaN, so non-finite values are ignored instead of selecting a
        // bogus cell.
        if (_updating || _snapshot is not { } snapshot || _editor is not { } editor
            || !double.IsFinite(RowField.Value) || !double.IsFinite(ColumnField.Value)) return;
        // Converts the 1-based fields back to a 0-based address and collapses the selection to
        // that single cell.
        SlidesTableAddress address = new((int)RowField.Value - 1, (int)ColumnField.Value - 1);
        await SelectRangeAsync(editor, snapshot, new SlidesTableRange(address, address));
    }

    // One handler for every row/column/selection command; the tag names the operation.
    private async void OnCommand(object sender, RoutedEventArgs args)
    {
        if (sender is not Button { Tag: string tag } || _snapshot is not { } snapshot || _editor is not { } editor) return;
        SlidesTableRange range = editor.TableSelectionFor(snapshot);
        // "select_row" and "select_column" span the focus's row or column across the table. Any
        // other select_ tag selects the whole table.
        if (tag.StartsWith("select_", StringComparison.Ordinal))
        {
            SlidesTableRange target = tag switch
            {
                "select_row" => new SlidesTableRange(
                    new SlidesTableAddress(range.Focus.Row, 0),
                    new SlidesTableAddress(range.Focus.Row, snapshot.ColumnCount - 1)),
                "select_column" => new SlidesTableRange(
                    new SlidesTableAddress(0, range.Focus.Column),
                    new SlidesTableAddress(snapshot.RowCount - 1, range.Focus.Column)),
                _ => new SlidesTableRange(new SlidesTableAddress(0, 0), new SlidesTableAddress(snapshot.RowCount - 1, snapshot.ColumnCount - 1)),
            };
            await SelectRangeAsync(editor, snapshot, target);
            return;
        }
        // Inserts above or left use the range's first index, and inserts below or right use last +
        // 1. Delete counts are inclusive, so rows 2..4 give Index 2, Count 3. Any other tag is
        // sent as the operation with the current range.
        TableApplyRequest request = tag switch
        {
            "row_above" => new TableApplyRequest { Operation = "insert_rows", Index = range.FirstRow, Count = 1 },
            "row_below" => new TableApplyRequest { Operation = "insert_rows", Index = range.LastRow + 1, Count = 1 },
            "column_left" => new TableApplyRequest { Operation = "insert_columns", Index = range.FirstColumn, Count = 1 },
            "column_right" => new TableApplyRequest { Operation = "insert_columns", Index = range.LastColumn + 1, Count = 1 },
            "delete_rows" => new TableApplyRequest { Operation = "delete_rows", Index = range.FirstRow, Count = range.LastRow - range.FirstRow + 1 },
            "delete_columns" => new TableApplyRequest { Operation = "delete_columns", Index = range.FirstColumn, Count = range.LastColumn - range.FirstColumn + 1 },
            _ => new TableApplyRequest { Operation = tag, Range = Range(range) },
        };
        await ApplyAsync(request);
    }

    private async Task<bool> ApplyAsync(TableApplyRequest request)
    {
        // Returns false without applying if another operation is running or no editor or snapshot
        // is set. With no token source, a pre-cancelled token makes the scope check fail fast.
        if (_busy || _editor is not { } editor || _snapshot is not { } intent) return false;
        CancellationToken token = _lifetime?.Token ?? new CancellationToken(true);
        long generation = _lifecycleGeneration;
        _busy = true;
        try
        {
            // After each await, the editor, load state and generation are checked again. A swap or
            // unload during the await abandons the request.
            if (!await editor.ValidateTableScopeAsync(intent, token) || !ReferenceEquals(editor, _editor) || generation != _lifecycleGeneration) return false;
            if (!await editor.PrepareToCloseAsync()) return false;
            if (!ReferenceEquals(editor, _editor) || !IsLoaded || generation != _lifecycleGeneration) return false;
            // The snapshot is reread after PrepareToCloseAsync and must be the same element on the
            // same slide, so the request goes against the latest state rather than the one the
            // user saw.
            SlidesTableSnapshot? snapshot = await editor.ReadTableSnapshotAsync();
            if (snapshot is null || snapshot.ElementId != intent.ElementId || snapshot.SlideId != intent.SlideId
                || !ReferenceEquals(editor, _editor) || !IsLoaded || generation != _lifecycleGeneration) return false;
            bool applied = await editor.ApplyTableAsync(snapshot, request);
            // Success clears the status. Failure shows the editor's recovery error or a generic
            // message.
            TableStatus.Text = applied ? "" : editor.RecoveryError ?? "The table could not be updated.";
            // A reread follows every attempted apply, successful or not, so fields reflect the
            // table as it now is.
            RestartRead();
            return applied;
        }
        finally { _busy = false; }
    }

    private async Task SelectRangeAsync(SlidesEditorViewModel editor, SlidesTableSnapshot intent, SlidesTableRange range)
    {
        // Same guard chain as ApplyAsync but silent on failure. The checked snapshot is stored
        // directly so the selection updates without waiting for a full read.
        if (_busy) return;
        _busy = true;
        long generation = _lifecycleGeneration;
        CancellationToken token = _lifetime?.Token ?? new CancellationToken(true);
        try
        {
            if (!await editor.ValidateTableScopeAsync(intent, token) || !ReferenceEquals(editor, _editor) || generation != _lifecycleGeneration) return;
            if (!await editor.PrepareToCloseAsync()) return;
            if (!ReferenceEquals(editor, _editor) || !IsLoaded || generation != _lifecycleGeneration) return;
            SlidesTableSnapshot? snapshot = await editor.ReadTableSnapshotAsync();
            if (snapshot is null || snapshot.ElementId != intent.ElementId || snapshot.SlideId != intent.SlideId
                || !ReferenceEquals(editor, _editor) || !IsLoaded || generation != _lifecycleGeneration) return;
            _snapshot = snapshot;
            editor.SetTableSelection(snapshot, range);
            UpdateSelection();
        }
        finally { _busy = false; }
    }

    private async void OnApplyCellFormat(object sender, RoutedEventArgs args)
    {
        if (_snapshot is not { } snapshot || _editor is not { } editor || _cellDirty.Count == 0) return;
        // Padding is validated only when it was edited, so a blank padding field doesn't block a
        // fill-only apply.
        if (_cellDirty.Contains("PaddingField") && !double.IsFinite(PaddingField.Value))
        {
            TableStatus.Text = "Enter a finite cell padding.";
            return;
        }
        ColorValue? fill = _cellDirty.Contains("FillChoice") ? FillChoice.Value : null;
        // One value is applied to all four sides, clamped to 0–100: 140 becomes 100.
        double number = double.IsFinite(PaddingField.Value) ? Math.Clamp(PaddingField.Value, 0, 100) : 0;
        TableCellFormatValue format = new()
        {
            Fill = fill,
            Padding = _cellDirty.Contains("PaddingField") ? new InsetsValue { Top = number, Bottom = number, Left = number, Right = number } : null,
            Manual = true
        };
        // The range is recomputed from the editor's current selection. Dirty entries clear only on
        // success, so a failed apply keeps the edits pending.
        if (await ApplyAsync(new TableApplyRequest { Operation = "format", Range = Range(editor.TableSelectionFor(snapshot)), Format = format }))
        { _cellDirty.Clear(); RefreshApplyButtons(); }
    }

    private async void OnApplyBorders(object sender, RoutedEventArgs args)
    {
        if (_snapshot is not { } snapshot || _editor is not { } editor || _borderDirty.Count == 0) return;
        if (_borderDirty.Contains("BorderWidthField") && !double.IsFinite(BorderWidthField.Value))
        {
            TableStatus.Text = "Enter a finite border width.";
            return;
        }
        ColorValue? border = _borderDirty.Contains("BorderColorChoice") ? BorderColorChoice.Value : null;
        // Choice returns "" when nothing is selected. The preset is sent even if only width,
        // colour or dash was edited.
        string edge = Choice(BorderPresetField);
        TableCellFormatValue format = new()
        {
            BorderPreset = edge is "top" or "right" or "bottom" or "left" ? "edges" : edge,
            Edges = edge is "top" or "right" or "bottom" or "left" ? [edge] : null,
            BorderWidth = _borderDirty.Contains("BorderWidthField") ? Math.Clamp(BorderWidthField.Value, 0, 20) : null,
            BorderColor = border,
            BorderDash = _borderDirty.Contains("BorderDashField") ? Choice(BorderDashField) : null,
            Manual = true
        };
        if (await ApplyAsync(new TableApplyRequest { Operation = "format", Range = Range(editor.TableSelectionFor(snapshot)), Format = format }))
        { _borderDirty.Clear(); RefreshApplyButtons(); }
    }

    private async void OnApplyTextStyle(object sender, RoutedEventArgs args)
    {
        if (_snapshot is not { } snapshot || _editor is not { } editor || _textDirty.Count == 0) return;
        string? fontFamily = _textDirty.Contains("TextFontField") ? TextFontField.Text.Trim() : null;
        // The trimmed font name must be 1 to 512 characters long.
        if (fontFamily is not null && (fontFamily.Length == 0 || fontFamily.Length > 512))
        {
            TableStatus.Text = "Enter a font name.";
            return;
        }
        // The size must lie in (0, 1000]. Unedited text properties go out as null.
        if (_textDirty.Contains("TextSizeField")
            && (!double.IsFinite(TextSizeField.Value) || TextSizeField.Value <= 0 || TextSizeField.Value > 1000))
        {
            TableStatus.Text = "Enter a text size between 1 and 1,000 points.";
            return;
        }
        ColorValue? color = _textDirty.Contains("TextColorChoice") ? TextColorChoice.Value : null;
        TableCellFormatValue format = new()
        {
            TextStyle = new TableTextStyleValue
            {
                FontFamily = fontFamily,
                FontSize = _textDirty.Contains("TextSizeField") ? TextSizeField.Value : null,
                Bold = _textDirty.Contains("TextBoldField") ? TextBoldField.IsChecked : null,
                Italic = _textDirty.Contains("TextItalicField") ? TextItalicField.IsChecked : null,
                Underline = _textDirty.Contains("TextUnderlineField") ? TextUnderlineField.IsChecked : null,
                Color = color
            },
            Manual = true
        };
        if (await ApplyAsync(new TableApplyRequest { Operation = "format", Range = Range(editor.TableSelectionFor(snapshot)), Format = format }))
        { _textDirty.Clear(); RefreshApplyButtons(); }
    }

    private void OnTextStyleToggle(object sender, RoutedEventArgs args)
        => MarkFormatDirty(sender);

    // Alignment and anchor toggles are single commands, so they ride the same exclusive-row pattern as style presets.
    private async void OnCellAlignmentClick(object sender, RoutedEventArgs args)
    {
        // The sender's parent StackPanel is the option row. Only the clicked toggle stays checked.
        if (sender is not ToggleButton button || button.Parent is not StackPanel row || button.Tag is not string value
            || _snapshot is not { } snapshot || _editor is not { } editor) return;
        foreach (ToggleButton option in row.Children.OfType<ToggleButton>()) option.IsChecked = option == button;
        // The AlignmentField row sets horizontal alignment; any other row sets vertical.
        bool horizontal = row == AlignmentField;
        if (!await ApplyAsync(new TableApplyRequest { Operation = "format", Range = Range(editor.TableSelectionFor(snapshot)), Format = new TableCellFormatValue
        {
            Alignment = horizontal ? value : null,
            VerticalAlignment = horizontal ? null : value,
            Manual = true
        } })) UpdateSelection();
    }

    private async void OnApplyStyle(object sender, RoutedEventArgs args)
    {
        // Nothing is sent without pending style edits, and the dirty set clears only after a
        // successful apply.
        bool applied = _styleDirty.Count > 0;
        if (applied) applied = await ApplyAsync(new TableApplyRequest { Operation = "style", Style = SelectedStyle() });
        if (applied) { _styleDirty.Clear(); RefreshApplyButtons(); }
    }

    /// <summary>
    /// Shared by apply and preview, so the preview shows exactly what would be sent; unedited
    /// checkboxes are null.
    /// </summary>
    private TableStyleValue SelectedStyle() => new()
    {
        HeaderRow = _styleDirty.Contains("HeaderRowField") ? HeaderRowField.IsChecked : null,
        FirstColumn = _styleDirty.Contains("FirstColumnField") ? FirstColumnField.IsChecked : null,
        BandedRows = _styleDirty.Contains("BandedRowsField") ? BandedRowsField.IsChecked : null,
        BandedColumns = _styleDirty.Contains("BandedColumnsField") ? BandedColumnsField.IsChecked : null,
        TotalRow = _styleDirty.Contains("TotalRowField") ? TotalRowField.IsChecked : null
    };

    private async void OnStyleTileClick(object sender, RoutedEventArgs args)
    {
        if (_snapshot is null || sender is not ToggleButton button || button.Parent is not StackPanel row || button.Tag is not string preset) return;
        // Preset tiles apply at once, outside the style dirty set.
        foreach (ToggleButton tile in row.Children.OfType<ToggleButton>()) tile.IsChecked = tile == button;
        if (!await ApplyAsync(new TableApplyRequest { Operation = "style", Style = new TableStyleValue { Preset = preset } }))
            UpdateSelection();
    }

    private async void OnStyleToggle(object sender, RoutedEventArgs args)
    {
        if (_updating || _snapshot is null || sender is not CheckBox box) return;
        // The checkbox name must match a name tested in SelectedStyle to have any effect.
        _styleDirty.Add(box.Name);
        RefreshApplyButtons();
        await RefreshStylePreviewAsync();
    }

    private void MarkFormatDirty(object sender)
    {
        // Routing is by name prefix: "BorderWidthField" goes to borders, "TextSizeField" to text,
        // and anything else, like "FillChoice" or "PaddingField", to cell format.
        if (_updating || _snapshot is null || sender is not FrameworkElement element) return;
        (element.Name.StartsWith("Border", StringComparison.Ordinal) ? _borderDirty
            : element.Name.StartsWith("Text", StringComparison.Ordinal) ? _textDirty : _cellDirty).Add(element.Name);
        RefreshApplyButtons();
    }

    private void OnFormatChoiceChanged(object sender, SelectionChangedEventArgs args)
        => MarkFormatDirty(sender);

    private void OnFormatNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
        => MarkFormatDirty(sender);

    private void OnFormatTextChanged(object sender, TextChangedEventArgs args)
        => MarkFormatDirty(sender);

    private void LoadAuthoredFields(SlidesTableSnapshot snapshot, SlidesTableRange range)
    {
        JsonElement authored = snapshot.AuthoredTable;
        DisplayTable display = snapshot.Display;
        // The focus is mapped to its owning cell from the laid-out geometry, and that cell
        // supplies the single-cell values.
        IReadOnlyList<SlidesTableCellGeometry> cells = SlidesTableInteraction.Cells(display, snapshot.Frame.Width, snapshot.Frame.Height);
        SlidesTableAddress owner = SlidesTableInteraction.OwnerOf(cells, range.Focus);
        TableTextValue cell = snapshot.Cell(owner);
        JsonElement overrideValue = default;
        // An authored cellFormats entry whose row and column match the owner overrides the cell's
        // own alignment.
        if (authored.TryGetProperty("cellFormats", out JsonElement formats) && formats.ValueKind == JsonValueKind.Array)
            overrideValue = formats.EnumerateArray().FirstOrDefault(item => item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("row", out JsonElement itemRow) && itemRow.TryGetInt32(out int rowValue) && rowValue == owner.Row
                && item.TryGetProperty("column", out JsonElement itemColumn) && itemColumn.TryGetInt32(out int columnValue) && columnValue == owner.Column);
        DisplayTableCell? displayCell = display.Cells.FirstOrDefault(item => item.Row == owner.Row && item.Column == owner.Column);
        // Selections of more than one cell clear both alignment rows.
        SelectChoice(AlignmentField, range.CellCount > 1 ? null : StringMember(overrideValue, "horizontalAlignment") ?? cell.Alignment);
        SelectChoice(VerticalField, range.CellCount > 1 ? null : StringMember(overrideValue, "verticalAlignment") ?? cell.VerticalAlignment);
        if (_cellDirty.Count == 0)
        {
            InsetsValue? insets = displayCell?.Insets;
            // Padding shows only for one cell whose four insets are equal. Otherwise NaN leaves
            // the field blank.
            PaddingField.Value = range.CellCount == 1 && insets is not null && insets.Left == insets.Right
                && insets.Left == insets.Top && insets.Left == insets.Bottom ? insets.Left : double.NaN;
            FillChoice.Value = range.CellCount == 1 ? displayCell?.Fill?.Color : null;
        }
        if (_textDirty.Count == 0)
        {
            // Text fields pool runs from every cell in the range. A value shows only when every
            // run agrees: sizes 20, 20, 24 give NaN.
            EditTextRun[] runs = [.. cells.Where(item => range.Contains(item.Address.Row, item.Address.Column))
                .SelectMany(item => snapshot.Cell(item.Address).Runs)];
            ThemeDefaults theme = snapshot.Theme;
            // Missing run values fall back to the theme font, size 20 and theme foreground before
            // comparison.
            string? family = Common(runs.Select(run => run.FontFamily ?? theme.FontFamily));
            double? size = CommonNumber(runs.Select(run => run.FontSize ?? 20));
            TextFontField.Text = family ?? "";
            TextSizeField.Value = size ?? double.NaN;
            TextBoldField.IsChecked = CommonFlag(runs.Select(run => run.Bold == true));
            TextItalicField.IsChecked = CommonFlag(runs.Select(run => run.Italic == true));
            TextUnderlineField.IsChecked = CommonFlag(runs.Select(run => run.Underline == true));
            // Colours are compared as formatted text and parsed back, so a shared colour refills
            // the picker and mixed colours leave it null.
            string? textHex = Common(runs.Select(run => SlidesColorText.Format(run.Color ?? theme.Foreground)));
            TextColorChoice.Value = textHex is not null && SlidesColorText.TryParse(textHex, out ColorValue textColor)
                ? textColor : null;
        }
        // Without a style object, the element stays default, so every member read below uses its
        // fallback.
        JsonElement style = authored.TryGetProperty("style", out JsonElement styleReference) && styleReference.ValueKind == JsonValueKind.Object
            ? styleReference : default;
        SelectChoice(StyleField, StringMember(style, "preset") ?? "automatic");
        if (_styleDirty.Count == 0)
        {
            // Header row defaults to on and the other options default to off when not authored.
            HeaderRowField.IsChecked = BoolMember(style, "headerRow", true);
            FirstColumnField.IsChecked = BoolMember(style, "firstColumn", false);
            BandedRowsField.IsChecked = BoolMember(style, "bandedRows", false);
            BandedColumnsField.IsChecked = BoolMember(style, "bandedColumns", false);
            TotalRowField.IsChecked = BoolMember(style, "totalRow", false);
        }
        if (_borderDirty.Count == 0)
        {
            // Authored border names map to combo tags: "Outside" becomes "outer", "Rows" becomes
            // "horizontal", and anything unknown or missing becomes "all".
            string? value = StringMember(style, "borders") ?? "All";
            SelectChoice(BorderPresetField, value switch
            {
                "Outside" => "outer",
                "Inside" => "inner",
                "Rows" => "horizontal",
                "None" => "none",
                _ => "all"
            });
            // An authored borderWidth wins over the display's width. The dash choice always resets
            // to "solid".
            BorderWidthField.Value = style.ValueKind == JsonValueKind.Object && style.TryGetProperty("borderWidth", out JsonElement widthValue)
                && widthValue.TryGetDouble(out double width) ? width : snapshot.Display.BorderWidth;
            BorderColorChoice.Value = snapshot.Display.BorderColor;
            SelectChoice(BorderDashField, "solid");
        }
    }

    private static string? Common(IEnumerable<string> values)
    {
        // Two distinct values are enough to decide. One means a common value, while none (an empty
        // selection) or two give null.
        string[] distinct = [.. values.Distinct(StringComparer.Ordinal).Take(2)];
        return distinct.Length == 1 ? distinct[0] : null;
    }

    private static double? CommonNumber(IEnumerable<double> values)
    {
        // Same rule as Common, using default double equality.
        double[] distinct = [.. values.Distinct().Take(2)];
        return distinct.Length == 1 ? distinct[0] : null;
    }

    private static bool? CommonFlag(IEnumerable<bool> values)
    {
        // Same rule as Common. Null leaves a checkbox indeterminate.
        bool[] distinct = [.. values.Distinct().Take(2)];
        return distinct.Length == 1 ? distinct[0] : null;
    }

    /// <summary>
    /// Checking ValueKind first keeps TryGetProperty from being called on non-objects, including
    /// default elements, which would throw.
    /// </summary>
    private static string? StringMember(JsonElement item, string name)
        => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out JsonElement value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Only JSON true or false count. A string like "true" falls back.
    /// </summary>
    private static bool BoolMember(JsonElement item, string name, bool fallback)
        => item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out JsonElement value)
            && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : fallback;

    /// <summary>
    /// A null value unchecks every toggle in the row.
    /// </summary>
    private static void SelectChoice(StackPanel row, string? value)
    {
        foreach (ToggleButton button in row.Children.OfType<ToggleButton>())
            button.IsChecked = button.Tag is string tag && value is not null && string.Equals(tag, value, StringComparison.Ordinal);
    }

    private static void SelectChoice(ComboBox box, string? value)
    {
        // Resetting first means an unmatched value leaves nothing selected, so Choice later
        // returns "".
        box.SelectedIndex = -1;
        for (int index = 0; index < box.Items.Count; index++)
        {
            if (box.Items[index] is ComboBoxItem item
                && string.Equals(item.Tag as string, value, StringComparison.Ordinal))
            {
                box.SelectedIndex = index;
                return;
            }
        }
    }

    private async Task RefreshStylePreviewAsync()
    {
        // Skipped while an apply or selection is running or fields are being loaded.
        if (_updating || _busy || _snapshot is not { } snapshot || _editor is not { } editor || !IsLoaded) return;
        long generation = ++_previewGeneration;
        CancellationToken token = _lifetime?.Token ?? new CancellationToken(true);
        DisplayTable? preview = await editor.ReadTableStylePreviewAsync(snapshot, SelectedStyle(), token);
        // Only the newest request, still on the same editor and uncancelled, is drawn.
        if (preview is null || generation != _previewGeneration || token.IsCancellationRequested || !ReferenceEquals(editor, _editor)) return;
        StylePreview.Children.Clear();
        StylePreview.Visibility = Visibility.Visible;
        // The preview is laid out in a fixed 260 by 100 area and capped at 200 cells.
        IReadOnlyList<SlidesTableCellGeometry> cells = SlidesTableInteraction.Cells(preview, 260, 100);
        bool highContrast = new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast;
        foreach (SlidesTableCellGeometry geometry in cells.Take(200))
        {
            Microsoft.UI.Xaml.Controls.TextBlock text = new()
            {
                Text = string.Concat(geometry.Cell.Text.Paragraphs.SelectMany(paragraph => paragraph.Runs).Select(run => run.Text)),
                FontSize = 10,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(3)
            };
            Border border = new()
            {
                Width = Math.Max(1, geometry.Frame.Width), Height = Math.Max(1, geometry.Frame.Height),
                Child = text, BorderThickness = new Thickness(Math.Min(1, preview.BorderWidth)),
                BorderBrush = PreviewBrush(preview.BorderColor, highContrast)
            };
            DisplayFill? fill = geometry.Cell.Fill;
            if (fill?.Kind == "solid" && fill.Color is { } background)
                border.Background = PreviewBrush(background, highContrast, background: true);
            // Text colour comes from the cell's first run only.
            if (geometry.Cell.Text.Paragraphs
                    .SelectMany(paragraph => paragraph.Runs)
                    .FirstOrDefault()?.Color is { } foreground)
                text.Foreground = PreviewBrush(foreground, highContrast);
            Canvas.SetLeft(border, geometry.Frame.X); Canvas.SetTop(border, geometry.Frame.Y);
            StylePreview.Children.Add(border);
        }
    }

    private static Brush PreviewBrush(ColorValue color, bool highContrast, bool background = false)
    {
        // High contrast ignores authored colours and uses the theme's page background or primary
        // text brush.
        if (highContrast)
            return (Brush)Application.Current.Resources[background
                ? "ApplicationPageBackgroundThemeBrush" : "TextFillColorPrimaryBrush"];
        // Needs exactly six hex digits after '#'. Any other form gives a transparent brush.
        string text = color.Hex.TrimStart('#');
        if (text.Length != 6 || !uint.TryParse(text, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint rgb))
            return new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        // Opacity is clamped to 0–1 and scaled: 0.5 gives alpha 128. "FF8000" splits into red 255,
        // green 128, blue 0.
        return new SolidColorBrush(Windows.UI.Color.FromArgb((byte)Math.Round(Math.Clamp(color.Opacity, 0, 1) * 255), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
    }

    private static string Choice(ComboBox box)
        => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// Maps the selection's inclusive first and last indices onto the request range.
    /// </summary>
    private static TableRangeValue Range(SlidesTableRange range) => new()
    {
        StartRow = range.FirstRow, StartColumn = range.FirstColumn,
        EndRow = range.LastRow, EndColumn = range.LastColumn
    };
}
