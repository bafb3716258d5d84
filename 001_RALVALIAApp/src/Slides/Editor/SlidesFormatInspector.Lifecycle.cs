/*
 * Keeps the format inspector's fields in step with a SlidesEditorViewModel taken from DataContext,
 * and turns field input into format drafts and commits. Attach and Detach bind and unbind the
 * editor, its change events and a view lifetime token source whose cancellation stops every
 * pending async step. RefreshAsync reads a snapshot and fills the fields with _updating set, then
 * records each shown value in _displayedValues as the baseline for telling typed input from
 * echoes. StageField stages a draft on each edit, and CommitFieldAsync stages and commits it, with
 * _committing and _commitTask keeping commits one at a time. OnEditorChanged re-reads or disables
 * the fields as writes finish, drafts clear and the panel opens or closes.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using RALVALIA.App.Platform;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlidesFormatInspector
{
    /// <summary>
    /// Cancels a focus move into the inspector while the editor holds unfinished edits, finishes
    /// those edits on a later dispatcher pass, and then gives focus to the requested control
    /// itself. Moves into the equation, table, appearance or slide appearance panels are never
    /// intercepted.
    /// </summary>
    private void OnGettingFormatFocus(UIElement sender, GettingFocusEventArgs args)
    {
        if (_editor is not { } editor
            || _viewLifetime is not { } lifetime
            || args.NewFocusedElement is not Control requested
            || IsWithin(requested, EquationPanel)
            || IsWithin(requested, TablePanel)
            || IsWithin(requested, AppearancePanel)
            || IsWithin(requested, SlideAppearancePanel))
            return;
        // True only when a staged draft exists outside recovery and focus goes to a different
        // format field. For example, with a draft on one field, clicking another field counts,
        // while clicking back into the draft's own field does not, so that field stays freely
        // editable.
        var draft = !_recoveringDraft && editor.PendingFormatDraft is { } pendingDraft
            && IsWithin(requested, FormatFields) &&
            FocusedFormatProperty(requested) != pendingDraft.Property;
        // Pending editor edits that are not a format draft.
        var chart = editor.HasPendingEditorEdits && !editor.HasPendingFormatDraft;
        // Focus proceeds normally when nothing is pending, or when the move cannot be cancelled.
        if (!(draft || chart || editor.HasPendingCanvasNudge
            || editor.HasPendingCanvasText || editor.HasPendingChartDraft
            || editor.HasPendingEquationDraft || editor.HasPendingTableDraft
            || editor.HasPendingAppearanceDraft || editor.HasPendingSlideAppearanceDraft)
            || !args.TryCancel()) return;
        args.Handled = true;
        // Only one deferred finish runs at a time; a further move while one is pending stays
        // cancelled and is dropped.
        if (_finishingNudgeFocus) return;
        _finishingNudgeFocus = true;
        // Captured so the later Focus call uses the same focus state as the cancelled move.
        var state = args.FocusState;
        // Finish the pending edits in a later dispatcher pass, then move focus.
        if (!UiDispatch.Post(DispatcherQueue, async () =>
        {
            try
            {
                // The move goes ahead only if the view is still live, the editor is the same, and
                // PrepareToCloseAsync reports success; otherwise focus stays where it was.
                var accepted = !(lifetime.IsCancellationRequested
                    || !ReferenceEquals(_editor, editor)
                    || !await editor.PrepareToCloseAsync());
                if (!accepted) return;
                // Re-read first so the target field shows the finished values when it receives
                // focus.
                await RefreshAsync();
                // The target is focused only if it is still loaded and enabled and a snapshot
                // exists.
                if (lifetime.IsCancellationRequested
                    || !ReferenceEquals(_editor, editor)
                    || _snapshot is null
                    || !requested.IsLoaded
                    || !requested.IsEnabled) return;
                requested.StartBringIntoView(new BringIntoViewOptions
                {
                    AnimationDesired = false
                });
                requested.Focus(state);
            }
            finally
            {
                // Detach already clears the flag, so only the lifetime that set it may clear it; a
                // stale callback then cannot reset the flag for a newer view.
                if (ReferenceEquals(_viewLifetime, lifetime)) _finishingNudgeFocus = false;
            }
        }))
            _finishingNudgeFocus = false;
    }

    /// <summary>
    /// Walks visual parents starting from child itself, returning true on reaching ancestor and
    /// false at the tree root.
    /// </summary>
    private static bool IsWithin(DependencyObject child, DependencyObject ancestor)
    {
        for (DependencyObject? current = child; current is not null;
            current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current))
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }

    /// <summary>
    /// Returns the property named by the nearest Tag that parses as SlidesFormatProperty, so a
    /// template part inside a tagged field resolves to that field's property. The walk stops at
    /// this inspector and returns null if no such tag is found.
    /// </summary>
    private SlidesFormatProperty? FocusedFormatProperty(DependencyObject child)
    {
        for (DependencyObject? current = child; current is not null && !ReferenceEquals(current, this);
            current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current))
            if (current is FrameworkElement { Tag: string tag }
                && Enum.TryParse<SlidesFormatProperty>(tag, out var value))
                return value;
        return null;
    }
    /// <summary>
    /// Attach is paired with Loaded and Detach with Unloaded, so subscriptions live only while the
    /// control is in the tree.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs args) => Attach();
    private void OnUnloaded(object sender, RoutedEventArgs args) => Detach();

    /// <summary>
    /// A new data context always drops the old editor; reattaching happens now only while loaded,
    /// otherwise OnLoaded does it.
    /// </summary>
    private void OnDataContextChanged(
        FrameworkElement sender, DataContextChangedEventArgs args)
    {
        Detach();
        if (IsLoaded) Attach();
    }

    /// <summary>
    /// Binds only when nothing is bound yet and DataContext is a SlidesEditorViewModel.
    /// </summary>
    private void Attach()
    {
        if (_editor is not null || DataContext is not SlidesEditorViewModel editor) return;
        _editor = editor;
        TablePanel.Editor = editor;
        // Reveal writes go through the editor's canvas edit path; Detach sets this back to null.
        editor.Builds.Reveal.Write = (slideId, command, token) =>
            editor.ApplyCanvasEditAsync(slideId, command, token);
        AttachLiveStory(editor);
        // Created before RefreshAsync runs, because RefreshAsync returns at once without a view
        // lifetime.
        _viewLifetime = new CancellationTokenSource();
        editor.PropertyChanged += OnEditorChanged;
        editor.Inspector.PropertyChanged += OnAuxInspectorChanged;
        // Started without awaiting; its results land in fields, not in a return value.
        _ = RefreshAsync();
    }

    /// <summary>
    /// Also runs with nothing attached, in which case it only resets state. Cancelling
    /// _viewLifetime stops in-flight reads, commits, dialogs and deferred focus, and callbacks that
    /// compare lifetimes then leave the next view's state alone.
    /// </summary>
    private void Detach()
    {
        if (_editor is not null)
        {
            _editor.PropertyChanged -= OnEditorChanged;
            _editor.Inspector.PropertyChanged -= OnAuxInspectorChanged;
            _editor.Builds.Reveal.Write = null;
        }

        _editor = null;
        TablePanel.Editor = null;
        _snapshot = null;
        _displayedPrimary = null;
        _committing = false;
        DetachLiveStory();
        _displayedValues.Clear();
        _commitTask = null;
        _needsRefresh = false;
        _recoveringDraft = false;
        _finishingNudgeFocus = false;
        _previewOpening = false;
        _readLifetime?.Cancel();
        _readLifetime?.Dispose();
        _readLifetime = null;
        _viewLifetime?.Cancel();
        _viewLifetime?.Dispose();
        _viewLifetime = null;
        // _updating brackets the change so no field handler reads this as user input.
        _updating = true;
        FormatFields.IsEnabled = false;
        _updating = false;
    }
    private void OnAuxInspectorChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A null or empty property name stands for all properties, so the header is redrawn then
        // as well.
        if (args.PropertyName is null or "" or "Kind"
            or "KindTitle"
            or "SelectedCount")
            UpdateHeader();
    }

    /// <summary>
    /// The kind comes from the inspector kind, whether a primary object exists and whether the
    /// snapshot carries text alignment. The count is 0 with no primary object and falls back to 1
    /// when no editor is bound.
    /// </summary>
    private void UpdateHeader()
    {
        var hasPrimary = _snapshot?.PrimaryId is not null;
        var kind = SlidesFormatPanelPlan.KindFor(_editor?.Inspector.Kind
            ?? SlidesInspectorKind.Empty, hasPrimary, _snapshot?.Alignment is not null);
        var selected = hasPrimary ? _editor?.Inspector.SelectedCount ?? 1 : 0;
        HeaderTitle.Text = SlidesFormatPanelPlan.Title(kind, selected);
        // The icon is rebuilt only when the kind changes; _headerKind starts null, so the first
        // call always sets one.
        if (_headerKind == kind) return;
        _headerKind = kind;
        HeaderIcon.Content = HeaderGlyph(kind);
    }

    /// <summary>
    /// Each listed kind gets a font glyph or a drawn path, and any other kind gets the default
    /// outlined path.
    /// </summary>
    private static IconElement HeaderGlyph(SlidesInspectorKind kind) => kind switch
    {
        SlidesInspectorKind.Text => new FontIcon { Glyph = "\uE8D2", FontSize = 18 },
        SlidesInspectorKind.Image => new FontIcon { Glyph = "\uE91B", FontSize = 18 },
        SlidesInspectorKind.Line => new FontIcon { Glyph = "\uF0E2", FontSize = 18 },
        SlidesInspectorKind.Equation => new FontIcon { Glyph = "∑", FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cambria Math"), FontSize = 18 },
        SlidesInspectorKind.Chart => DrawnGlyph("M2,9 H5 V14 H2 Z M6.5,5 H9.5 V14 H6.5 Z M11,2 H14 V14 H11 Z"),
        SlidesInspectorKind.Shape => DrawnGlyph(
            "M1,1 H9 V9 H1 Z M10.5,6 A4.5,4.5 0 1 1 10.49,6 Z"),
        SlidesInspectorKind.Empty => DrawnGlyph(
            "F0 M1,3 H15 V13 H1 Z M2.5,4.5 V11.5 H13.5 V4.5 Z"),
        _ => DrawnGlyph(
            "F0 M2,2 H14 V14 H2 Z M3.5,3.5 V12.5 H12.5 V3.5 Z")
    };

    /// <summary>
    /// Parses path markup into a Geometry through XAML value conversion and sizes the icon to 18 by
    /// 18. A parse failure of the caught kinds yields a fallback font icon, so the header is never
    /// left without an icon.
    /// </summary>
    private static IconElement DrawnGlyph(string data)
    {
        try
        {
            return new PathIcon
            {
                Data = (Microsoft.UI.Xaml.Media.Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Microsoft.UI.Xaml.Media.Geometry), data),
                Width = 18,
                Height = 18
            };
        }
        // An icon that fails to build is cosmetic; a missing header is not.
        catch (Exception ex) when (ex is ArgumentException or InvalidCastException
            or FormatException or System.Runtime.InteropServices.COMException)
        { return new FontIcon { Glyph = "\uE7C3", FontSize = 18 }; }
    }

    /// <summary>
    /// The button Tag holds a signed step parsed with invariant culture. Shift returns null when
    /// the levels cannot move, in which case nothing changes; otherwise the result is written to
    /// ListLevelsField and committed like typed input.
    /// </summary>
    private async void OnLevelClick(object sender, RoutedEventArgs args)
    {
        if (sender is not Button { Tag: string text }
            || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var step)
            || _snapshot is not { } snapshot) return;
        var shifted = SlidesFormatLevels.Shift(snapshot.ParagraphLevels, step);
        if (shifted is null) return;
        ListLevelsField.Text = shifted;
        await CommitFieldAsync(ListLevelsField);
    }

    /// <summary>
    /// Reads the format snapshot again and fills the fields from it. A draft still staged after
    /// the read is put back, and its field is the only one left open until it is fixed or
    /// cancelled. Nothing changes for a detached or swapped editor or a closed panel.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_editor is not { } editor || _viewLifetime is not { } lifetime) return;
        // Cleared before the open check, so a read deferred while the panel was closed is dropped
        // rather than kept.
        _needsRefresh = false;
        if (!editor.IsFormatOpen) return;
        // A newer read replaces an older one, and closing the panel cancels it.
        _readLifetime?.Cancel();
        _readLifetime?.Dispose();
        // Linked to the view lifetime, so Detach also cancels the read.
        var read = _readLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        SlidesFormatSnapshot? snapshot;
        // Only a cancellation of this read is swallowed; any other exception propagates.
        try { snapshot = await editor.ReadFormatSnapshotAsync(read.Token); }
        catch (OperationCanceledException) when (read.IsCancellationRequested) { return; }
        // Results are discarded while a commit runs, because the commit's finally block refreshes
        // again once the write is done.
        if (read.IsCancellationRequested || !ReferenceEquals(_editor, editor) || _committing) return;
        _snapshot = snapshot;
        _updating = true;
        try
        {
            // Fields stay off with no snapshot or while a write is pending.
            FormatFields.IsEnabled = snapshot is not null && !editor.IsFormatWritePending;
            PendingChanges.Visibility = editor.HasPendingFormatDraft ? Visibility.Visible : Visibility.Collapsed;
            if (snapshot is null) return;
            _displayedSlideId = snapshot.SlideId;
            _displayedPrimary = snapshot.PrimaryId;
            SlideTitleField.Text = snapshot.SlideTitle;
            SlideHiddenField.IsChecked = snapshot.SlideHidden;
            // A slide without a time target cannot take one here, so its field stays empty and off.
            SetNumberValue(SlideTargetField, snapshot.SlideTargetSeconds ?? double.NaN);
            SlideTargetField.IsEnabled = snapshot.SlideTargetSeconds is not null;
            // Minutes and seconds, truncated: 95 seconds shows "1:35" and 59.9 shows "0:59".
            SlideTimeText.Text = snapshot.SlideTargetSeconds is { } seconds
                ? $"{(int)(seconds / 60)}:{(int)(seconds % 60):00}" : "";
            SlideTimeChip.Visibility = snapshot.SlideTargetSeconds is null ? Visibility.Collapsed : Visibility.Visible;
            var hasObject = snapshot.PrimaryId is not null;
            ObjectRows.Visibility = MoreObject.Visibility = RevealBlock.Visibility =
                hasObject ? Visibility.Visible : Visibility.Collapsed;
            NameField.IsEnabled = RotationField.IsEnabled = LockedField.IsEnabled = AlternativeField.IsEnabled =
                HyperlinkField.IsEnabled = snapshot.CanEditObject;
            ObjectStatus.Text = hasObject && !snapshot.CanEditObject ? "This object can't be edited." : "";
            NameField.Text = snapshot.Name ?? "";
            AlternativeField.Text = snapshot.AlternativeText ?? "";
            HyperlinkField.Text = snapshot.Hyperlink ?? "";
            // A null Locked shows as unchecked.
            LockedField.IsChecked = snapshot.Locked == true;
            var frame = snapshot.Frame;
            SetNumberValue(XField, frame?.X ?? double.NaN);
            SetNumberValue(YField, frame?.Y ?? double.NaN);
            SetNumberValue(WidthField, frame?.Width ?? double.NaN);
            SetNumberValue(HeightField, frame?.Height ?? double.NaN);
            SetNumberValue(RotationField, snapshot.Rotation ?? double.NaN);
            foreach (var field in new[] { XField, YField, WidthField, HeightField })
                field.IsEnabled = snapshot.CanPosition;
            // The message appears only when the object itself can be edited but not moved.
            PositionStatus.Text = snapshot.CanEditObject && !snapshot.CanPosition
                ? "This object's position can't be changed here." : "";
            TextFields.Visibility = snapshot.Alignment is null ? Visibility.Collapsed : Visibility.Visible;
            SelectChoice(AlignmentField, snapshot.Alignment);
            SelectChoice(VerticalField, snapshot.VerticalAlignment);
            SelectChoice(ListStyleField, snapshot.ListStyle);
            SetChoiceEnabled(snapshot.CanEditText, AlignmentField, VerticalField, ListStyleField);
            // Level buttons also need paragraph levels, since OnLevelClick shifts
            // snapshot.ParagraphLevels.
            LevelOutButton.IsEnabled = LevelInButton.IsEnabled = snapshot.CanEditText && snapshot.ParagraphLevels is not null;
            ListLevelsField.IsEnabled = snapshot.CanEditText;
            // Joined with invariant digits: levels 1 and 2 become "1,2".
            ListLevelsField.Text = snapshot.ListLevels is null ? ""
                : string.Join(',', snapshot.ListLevels.Select(level => level.ToString(CultureInfo.InvariantCulture)));
            // The chart data button appears only if a display-list element with this source id
            // carries a chart; the == true comparison turns a missing display list into false.
            _nativeChartEditable = snapshot.CanEditObject && editor.DisplayList?.Elements.Any(
                element => element.SourceId == snapshot.PrimaryId && element.Chart is not null) == true;
            ChartDataButton.Visibility = _nativeChartEditable ? Visibility.Visible : Visibility.Collapsed;
            // Recorded after filling, so these values are the baseline that echo checks compare
            // input against.
            RememberFields(SlideTitleField, SlideHiddenField, SlideTargetField, NameField, XField, YField, WidthField,
                HeightField, RotationField, AlignmentField, VerticalField, ListStyleField, LockedField,
                AlternativeField, HyperlinkField, ListLevelsField);
            // A draft that survived the read is shown again and becomes the only open field.
            // _recoveringDraft stays set until OnEditorChanged sees the draft gone and no write
            // pending; meanwhile lost focus commits nothing and focus moves ignore the draft.
            if (editor.PendingFormatDraft is { } draft)
            {
                _recoveringDraft = true;
                RestoreDraft(draft);
                RestrictRecoveredDraft(draft);
            }
        }
        finally { _updating = false; }
        // The reveal refresh uses the read token, so a newer read cancels it too.
        UpdateHeader();
        await RefreshRevealAsync(editor, read.Token);
    }

    /// <summary>
    /// Refreshes reveal state and shows it only if neither cancelled nor swapped to another editor.
    /// </summary>
    private async Task RefreshRevealAsync(SlidesEditorViewModel editor,
        CancellationToken token)
    {
        try { await editor.Builds.Reveal.RefreshAsync(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        if (token.IsCancellationRequested || !ReferenceEquals(_editor, editor)) return;
        ShowReveal();
    }

    /// <summary>
    /// With no reveal state, the toggle is unchecked and every option is disabled. The options are
    /// enabled only for a changeable object, and one is checked only while reveal is on and its Tag
    /// equals the current effect.
    /// </summary>
    private void ShowReveal()
    {
        var state = _editor?.Builds.Reveal.State;
        var enabled = state is { HasObject: true, CanChange: true };
        RevealToggleButton.IsChecked = state?.IsOn ?? false;
        RevealToggleButton.IsEnabled = enabled;
        RevealHand.Visibility = state is { IsOn: true, NeedsClick: true }
            ? Visibility.Visible : Visibility.Collapsed;
        foreach (var option in RevealEffects.Children.OfType<ToggleButton>())
        {
            option.IsEnabled = enabled;
            option.IsChecked = state is { IsOn: true }
                && option.Tag as string == state.Effect;
        }
    }

    /// <summary>
    /// Reads the toggle's already flipped IsChecked as the requested state. Only view-lifetime
    /// cancellation is swallowed.
    /// </summary>
    private async void OnRevealClick(object sender, RoutedEventArgs args)
    {
        if (_editor is not { } editor
            || _viewLifetime is not { } lifetime) return;
        var on = RevealToggleButton.IsChecked == true;
        try
        {
            await editor.Builds.Reveal.SetOnAsync(on, lifetime.Token);
            if (ReferenceEquals(_editor, editor)) await RefreshRevealAsync(editor, lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    private async void OnRevealEffectClick(object sender, RoutedEventArgs args)
    {
        if (_editor is not { } editor || _viewLifetime is not { } lifetime
            || sender is not ToggleButton { Tag: string effect }) return;
        // Selects the clicked effect at once, before the async write; the refresh afterwards shows
        // the stored state.
        foreach (var option in RevealEffects.Children.OfType<ToggleButton>())
            option.IsChecked = ReferenceEquals(option, sender);
        try
        {
            await editor.Builds.Reveal.SetEffectAsync(effect, lifetime.Token);
            if (ReferenceEquals(_editor, editor)) await RefreshRevealAsync(editor, lifetime.Token);
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
    }

    private void OnMoreClick(object sender, RoutedEventArgs args)
        => SetMore(MoreButton.IsChecked == true);

    /// <summary>
    /// Keeps the toggle, the section and the child panels' detail views in step; ShowMore opens
    /// them from outside.
    /// </summary>
    private void SetMore(bool open)
    {
        MoreButton.IsChecked = open;
        MoreSection.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        AuxElement.ShowDetails = open;
        TablePanel.ShowDetails = open;
        SlideAppearancePanel.SetDetailsOpen(open);
    }

    public void ShowMore() => SetMore(true);
    private void OnEditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SlidesEditorViewModel.HasPendingFormatDraft))
        {
            PendingChanges.Visibility = _editor?.HasPendingFormatDraft == true
                ? Visibility.Visible : Visibility.Collapsed;
            // Recovery ends only when the draft is gone and no write is pending; a fresh read then
            // re-enables every field.
            if (_recoveringDraft && _editor?.HasPendingFormatDraft != true
                && _editor?.IsFormatWritePending != true)
            {
                _recoveringDraft = false;
                _ = RefreshAsync();
            }
            return;
        }
        else if (args.PropertyName == nameof(SlidesEditorViewModel.IsFormatWritePending))
        {
            // Fields stay off while a write or a commit runs, or while there is no snapshot;
            // _updating keeps the change from being read as input.
            var writing = _editor?.IsFormatWritePending == true;
            _updating = true;
            FormatFields.IsEnabled = !writing && !_committing && _snapshot is not null;
            CancelChanges.IsEnabled = !writing;
            _updating = false;
            // A finished write with no draft left waits for the editor to go idle
            // before the fields are read again.
            if (!writing && (_editor?.HasPendingFormatDraft != true))
            {
                // With no snapshot, staging and committing do nothing until the deferred read runs
                // on the next IsBusy change to false.
                _snapshot = null;
                _needsRefresh = true;
                FormatFields.IsEnabled = false;
                return;
            }
            // A draft still present after the write means it was kept, so reading now restores it
            // to its field.
            if (!writing && !_committing)
                _ = RefreshAsync();
            return;
        }
        else if (args.PropertyName == nameof(SlidesEditorViewModel.IsBusy))
        {
            // Runs the read deferred after a finished write, once the editor is idle and no commit
            // runs.
            if (_editor?.IsBusy == false && !_committing && _needsRefresh)
                _ = RefreshAsync();
            return;
        }
        else if (args.PropertyName != nameof(SlidesEditorViewModel.Summary)
            && args.PropertyName != nameof(SlidesEditorViewModel.IsFormatOpen))
            return;
        // A closed panel cancels its read and disables the fields; an open one re-reads unless a
        // commit runs or a draft is staged.
        if (_editor?.IsFormatOpen != true)
        {
            _readLifetime?.Cancel();
            _snapshot = null;
            _updating = true;
            FormatFields.IsEnabled = false;
            _updating = false;
        }
        else if (!_committing && _editor?.HasPendingFormatDraft != true)
            _ = RefreshAsync();
    }

    /// <summary>
    /// Sets Value and then Text, formatted round-trip in the current culture; for example, 12.5
    /// shows as "12,5" in a culture with comma decimals.
    /// </summary>
    private static void SetNumberValue(NumberBox field, double value)
    {
        field.Value = value;
        field.Text = double.IsNaN(value) ? "" : value.ToString("R", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// A null value unchecks every option, which is how a mixed selection is shown.
    /// </summary>
    private static void SelectChoice(StackPanel row, string? value)
    {
        foreach (var option in row.Children.OfType<ToggleButton>())
            option.IsChecked = value is not null && option.Tag as string == value;
    }

    /// <summary>The one highlighted flag of a behavior row, or null when mixed.</summary>
    private static string? ChoiceValue(StackPanel row) =>
        row.Children.OfType<ToggleButton>()
            .FirstOrDefault(icon => icon.IsChecked == true)?.Tag as string;

    private static void SetChoiceEnabled(bool enabled, params StackPanel[] rows)
    {
        foreach (var row in rows)
            foreach (var option in row.Children.OfType<ToggleButton>())
                option.IsEnabled = enabled;
    }

    /// <summary>
    /// Finds the displayed control whose Tag equals the draft's property name. For a number field,
    /// an invariant-parsable value sets Value and anything else keeps the raw text visible; a
    /// non-boolean value leaves a check box unchanged.
    /// </summary>
    private void RestoreDraft(SlidesFormatDraft draft)
    {
        if (draft is null) return;
        var control = _displayedValues.Keys.FirstOrDefault(
            control => control.Tag as string == draft.Property.ToString());
        if (control is TextBox text) text.Text = draft.Value;
        else if (control is NumberBox number)
        {
            if (double.TryParse(draft.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                number.Value = value;
            else number.Text = draft.Value;
        }
        else if (control is CheckBox check)
        {
            if (bool.TryParse(draft.Value, out var value)) check.IsChecked = value;
        }
        else if (control is StackPanel row) SelectChoice(row, draft.Value);
    }

    /// <summary>
    /// Disables every remembered control and toggle row except the draft's own, and never enables
    /// one that was already off.
    /// </summary>
    private void RestrictRecoveredDraft(SlidesFormatDraft draft)
    {
        if (draft is null) return;
        foreach (var control in _displayedValues.Keys.OfType<Control>())
            control.IsEnabled = control.IsEnabled && control.Tag as string == draft.Property.ToString();
        foreach (var row in _displayedValues.Keys.OfType<StackPanel>())
            foreach (var child in row.Children.OfType<ToggleButton>())
                child.IsEnabled = child.IsEnabled && row.Tag as string == draft.Property.ToString();
        // Only a Control can be found here, so a draft on a toggle row, which is a StackPanel,
        // gets no focus.
        var rejected = _displayedValues.Keys.OfType<Control>().FirstOrDefault(
            control => control.Tag as string == draft.Property.ToString());
        // Bring the remaining field into view and focus it on a later dispatcher pass.
        UiDispatch.Post(DispatcherQueue, () =>
        {
            // Focuses only if the same draft is still pending and the field is still loaded and
            // enabled.
            if (!ReferenceEquals(_editor?.PendingFormatDraft, draft)
                || rejected is not { } field
                || !field.IsLoaded || !field.IsEnabled) return;
            // A number field is focused through its inner input box when one has been found.
            UIElement target = field is NumberBox number && _numberInputs.TryGetValue(number, out var input)
                ? input : field;
            target.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
            target.Focus(FocusState.Programmatic);
        });
    }
    private void OnTextChanged(object sender, TextChangedEventArgs args) => StageField(sender);
    private void OnNumberTextChanged(DependencyObject sender, DependencyProperty property) => StageField(sender);

    /// <summary>
    /// Hooks each number box once: ApplyTemplate builds its template so the inner input box can be
    /// found, and that box's keystrokes then stage drafts too.
    /// </summary>
    private void OnNumberLoaded(object sender, RoutedEventArgs args)
    {
        if (sender is not NumberBox number || _numberInputs.ContainsKey(number)) return;
        number.ApplyTemplate();
        if (FindNumberInput(number) is not { } input) return;
        _numberInputs[number] = input;
        input.TextChanged += OnNumberInputChanged;
    }

    /// <summary>
    /// Forgets the inner box on unload; the next load finds and hooks it again.
    /// </summary>
    private void OnNumberUnloaded(object sender, RoutedEventArgs args)
    {
        if (sender is NumberBox number && _numberInputs.Remove(number, out var input))
            input.TextChanged -= OnNumberInputChanged;
    }

    private void OnNumberInputChanged(object sender, TextChangedEventArgs args)
    {
        // Reverse lookup from the inner box to its NumberBox, scanning every pair.
        if (_numberInputs.FirstOrDefault(pair => pair.Value == sender).Key is { } number)
            StageField(number);
    }

    /// <summary>
    /// Depth-first search for the first TextBox named "InputBox" under root.
    /// </summary>
    private static TextBox? FindNumberInput(DependencyObject root)
    {
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBox { Name: "InputBox" } input) return input;
            if (FindNumberInput(child) is { } nested) return nested;
        }
        return null;
    }
    /// <summary>
    /// Returns false when the input is ignored; otherwise returns what StageFormatDraft returns.
    /// </summary>
    private bool StageField(object sender)
    {
        // Ignores programmatic fills, running commits, a missing snapshot, a closed panel and tags
        // that do not parse as SlidesFormatProperty.
        if (_updating || _committing || _snapshot is not { } snapshot || _editor is not { IsFormatOpen: true }
            || sender is not FrameworkElement control || control.Tag is not string tag
            || !Enum.TryParse<SlidesFormatProperty>(tag, out var property)) return false;
        var value = FieldValue(control);
        if (value is null) return false;
        // Only real input stages a draft; an echo of the displayed value does not.
        if (!_editor.HasPendingFormatDraft
            && _displayedValues.TryGetValue(control, out var shown)
            && SlidesFormatEcho.IsEcho(value, shown, IsSingleLine(control))) return false;
        return _editor.StageFormatDraft(snapshot, property, value);
    }

    /// <summary>
    /// Number boxes and text boxes that do not accept returns count as single line for echo checks.
    /// </summary>
    private static bool IsSingleLine(FrameworkElement control) =>
        control is NumberBox or TextBox { AcceptsReturn: false };
    /// <summary>
    /// Refreshes only if the editor accepts cancelling the draft's snapshot.
    /// </summary>
    private async void OnCancelChanges(object sender, RoutedEventArgs args)
    {
        if (_editor?.PendingFormatDraft is not { } draft
            || !_editor.CancelFormatDraft(draft.Snapshot)) return;
        await RefreshAsync();
    }

    private async void OnFieldLostFocus(object sender, RoutedEventArgs args)
    {
        // No commit during recovery, nor when focus moved to the chart data button.
        if (_recoveringDraft
            || ReferenceEquals(FocusManager.GetFocusedElement(XamlRoot), ChartDataButton))
            return;
        await CommitFieldAsync(sender);
    }

    private async void OnFieldKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != Windows.System.VirtualKey.Enter) return;
        // Enter is consumed here, and the commit refocuses the same field after its refresh.
        args.Handled = true;
        await CommitFieldAsync(sender, refocus: true);
    }

    /// <summary>Switches take effect at once, without waiting for the field to blur.</summary>
    private async void OnFlagClick(object sender, RoutedEventArgs args) => await CommitFieldAsync(sender);

    /// <summary>
    /// Checks only the picked option in its row, then commits the row, whose Tag names the
    /// property.
    /// </summary>
    private async void OnChoiceClick(object sender, RoutedEventArgs args)
    {
        if (sender is not ToggleButton { } picked
            || picked.Parent is not StackPanel row) return;
        foreach (var flag in row.Children.OfType<ToggleButton>())
            flag.IsChecked = ReferenceEquals(flag, picked);
        await CommitFieldAsync(row);
    }

    private void RememberFields(params FrameworkElement[] controls)
    {
        foreach (var control in controls) _displayedValues[control] = FieldValue(control);
    }

    /// <summary>
    /// Number fields read their inner input box when known and normalize the text; check boxes give
    /// "True" or "False"; rows give the checked option's Tag; any other control gives null and is
    /// not committed.
    /// </summary>
    private string? FieldValue(FrameworkElement control) => control switch
    {
        NumberBox number =>
            NormalizeNumberText(_numberInputs.TryGetValue(number, out var input) ? input.Text : number.Text),
        TextBox text => text.Text,
        CheckBox check => check.IsChecked.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
        StackPanel row => ChoiceValue(row),
        _ => null
    };

    /// <summary>Returns a double-parseable number to the canonical invariant form.</summary>
    private static string NormalizeNumberText(string text)
    {
        // Parses in the current culture and reformats invariantly: "1,234.5" in a culture using
        // period decimals becomes "1234.5". Unparseable text such as "abc" is returned unchanged.
        const NumberStyles style = NumberStyles.Float | NumberStyles.AllowThousands;
        return double.TryParse(text, style, CultureInfo.CurrentCulture, out var value)
            ? value.ToString("R", CultureInfo.InvariantCulture) : text;
    }
    /// <summary>
    /// Reports false as soon as either child panel fails to flush, a running commit fails or the
    /// final draft commit fails. Without a view lifetime the commit gets an already cancelled
    /// token.
    /// </summary>
    public async Task<bool> FinishActiveFieldAsync()
    {
        if (!await AuxSlide.FlushPendingAsync() || !await AuxElement.FlushPendingAsync())
            return false;
        if (_commitTask is { IsCompleted: false } active && !await active) return false;
        // Commit whatever draft is still staged.
        return _editor?.HasPendingFormatDraft != true
            || await _editor.CommitFormatDraftAsync(
                _viewLifetime?.Token ?? new CancellationToken(true));
    }

    /// <summary>
    /// While a commit is unfinished, every call returns that same task, even for another field, so
    /// only one commit runs at a time.
    /// </summary>
    private Task<bool> CommitFieldAsync(object sender, bool refocus = false)
    {
        if (_commitTask is { IsCompleted: false } active) return active;
        var task = CommitFieldCoreAsync(sender, refocus);
        _commitTask = task;
        return task;
    }

    /// <summary>
    /// Returns true when there is nothing to commit, and false only when staging or the commit
    /// itself is refused.
    /// </summary>
    private async Task<bool> CommitFieldCoreAsync(object sender, bool refocus)
    {
        if (_updating || _committing || _snapshot is not { } snapshot
            || _editor is not { IsFormatOpen: true } editor || _viewLifetime is not { } lifetime
            || sender is not FrameworkElement control
            || control.Tag is not string tag
            || !Enum.TryParse<SlidesFormatProperty>(tag, out var property)) return true;
        var value = FieldValue(control);
        if (value is null) return true;
        // Same policy as staging: only typed input commits a value.
        if (_displayedValues.TryGetValue(control, out var shown)
            && SlidesFormatEcho.IsEcho(value, shown, IsSingleLine(control))
            && !editor.HasPendingFormatDraft) return true;
        // The draft is staged before committing, so CommitFormatDraftAsync always finds this
        // value.
        if (!editor.StageFormatDraft(snapshot, property, value)) return false;
        // Captured so the finally block can tell whether Detach replaced the lifetime meanwhile.
        var commitLifetime = _viewLifetime;
        var token = commitLifetime.Token;
        // _committing blocks staging, refreshes and echo-free commits of other fields until the
        // write returns.
        _committing = true;
        FormatFields.IsEnabled = false;
        try
        {
            return await editor.CommitFormatDraftAsync(token);
        }
        finally
        {
            // After a Detach, the flags are already reset, so they are not touched here.
            if (ReferenceEquals(_viewLifetime, commitLifetime))
            {
                _committing = false;
                if (!token.IsCancellationRequested && ReferenceEquals(_editor, editor))
                {
                    // Refocus happens only after the refresh, so the field receives focus with its
                    // committed value shown.
                    await RefreshAsync();
                    if (refocus && !token.IsCancellationRequested
                        && control is Control editable
                        && control.IsLoaded)
                        editable.Focus(FocusState.Programmatic);
                }
            }
        }
    }
}
