/*
 * Edits one slide's background, transition, auto-advance and ordered list of builds through the
 * editor view model taken from DataContext, attaching on load or context change and detaching on
 * unload. RefreshAsync reads a snapshot, or the pending draft's snapshot, and fills the controls
 * while _updating is set so those writes don't stage edits. Each user edit goes through Stage,
 * which serializes a JSON payload, tags it with the owning control and hands it to the view model
 * as the single pending draft. Choice edits commit at once; typed text stays pending until Enter,
 * focus loss or Apply. CanChangeField and the focus interceptor make sure that only one control
 * owns the draft.
 */
using RALVALIA.App.Platform;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlidesSlideAppearanceInspector : UserControl
{
    /// <summary>
    /// View model taken from DataContext while attached; null means detached, and handlers return
    /// early on it.
    /// </summary>
    private SlidesEditorViewModel? _editor;
    /// <summary>
    /// Snapshot the controls were last filled from; Stage and cancel pass it back to the view
    /// model, so edits are refused until a refresh has set it.
    /// </summary>
    private SlidesSlideAppearanceSnapshot? _snapshot;
    /// <summary>
    /// Cancelled on Detach; commits and deferred focus work compare against it so that results
    /// arriving after a detach or reattach are dropped.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Per-read source linked to _lifetime; each refresh replaces it, so an older read that
    /// finishes late sees it is no longer current and discards its result.
    /// </summary>
    private CancellationTokenSource? _readLifetime;
    /// <summary>
    /// Selection is kept by build id rather than index, so it survives reordering, adding and
    /// removing; ids are matched case-insensitively.
    /// </summary>
    private string? _selectedBuildId;
    /// <summary>
    /// Control that owns the pending draft; edits from any other control are refused until the
    /// draft is applied or cancelled.
    /// </summary>
    private Control? _draftField;
    /// <summary>
    /// Raised while code writes into controls, so the change events those writes fire don't stage
    /// drafts.
    /// </summary>
    private bool _updating;
    private bool _committing;
    /// <summary>
    /// Set while a focus move is held back until the editor's pending edits are resolved;
    /// focus-loss commits and repeat requests are ignored meanwhile.
    /// </summary>
    private bool _preparingFocus;
    /// <summary>
    /// Working copy of the slide's builds; edits mutate it in place and roll it back when staging
    /// is refused.
    /// </summary>
    private readonly List<BuildValue> _builds = [];

    public SlidesSlideAppearanceInspector()
    {
        InitializeComponent();
        // Handled on the whole control, so focus moving into any descendant can be intercepted.
        GettingFocus += OnGettingAppearanceFocus;
        foreach (var field in new[] { TransitionDurationField, AdvanceAfterField, BuildDurationField, BuildDelayField, BuildPhraseField })
        {
            // handledEventsToo lets Enter and Escape reach the handler even if the text box has
            // already marked the key handled.
            field.AddHandler(KeyDownEvent, new KeyEventHandler(OnFieldKeyDown), handledEventsToo: true);
        }
        BackgroundChoice.ColorChosen += OnBackgroundChosen;
    }

    private void OnLoaded(object sender, RoutedEventArgs args) => Attach();
    private void OnUnloaded(object sender, RoutedEventArgs args) => Detach();
    /// <summary>
    /// A new DataContext means a possibly different editor, so the old one is dropped; reattachment
    /// waits for Loaded if the control is not yet loaded.
    /// </summary>
    private void OnDataContextChanged(FrameworkElement sender,
        DataContextChangedEventArgs args)
    {
        Detach();
        if (IsLoaded) Attach();
    }

    private void Attach()
    {
        // Guard keeps a Loaded after an earlier attach from subscribing to the same editor twice.
        if (_editor is not null || DataContext is not SlidesEditorViewModel editor) return;
        _editor = editor;
        _lifetime = new();
        editor.PropertyChanged += OnEditorChanged;
        // Not awaited; RefreshAsync checks its own tokens and discards stale results.
        _ = RefreshAsync();
    }

    private void Detach()
    {
        if (_editor is not null) _editor.PropertyChanged -= OnEditorChanged;
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
        _readLifetime?.Cancel();
        _readLifetime?.Dispose();
        _readLifetime = null;
        _editor = null;
        _snapshot = null;
        _draftField = null;
        _builds.Clear();
        // Cleared here because an in-flight commit's finally block only resets state when it is
        // still attached to the same editor and lifetime.
        _committing = false;
        _preparingFocus = false;
        // Stays hidden until a refresh finds a snapshot.
        Visibility = Visibility.Collapsed;
    }

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SlidesEditorViewModel.HasPendingSlideAppearanceDraft))
            UpdatePending();
        if (args.PropertyName == nameof(SlidesEditorViewModel.IsSlideAppearanceWritePending))
        {
            // Fields stay disabled while the view model is writing or this control is committing.
            FieldsHost.IsEnabled = _editor?.IsSlideAppearanceWritePending != true && !_committing;
            UpdatePending();
        }
        // A summary or format-panel change re-reads the slide; skipped during a commit because
        // CommitAsync refreshes afterwards itself.
        if (!_committing && args.PropertyName is nameof(SlidesEditorViewModel.Summary)
            or nameof(SlidesEditorViewModel.IsFormatOpen)) _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (_editor is not { } editor || _lifetime is not { } owner) return;
        // Cancelling the previous read first means only the newest refresh may apply its result.
        _readLifetime?.Cancel();
        _readLifetime?.Dispose();
        var read = CancellationTokenSource.CreateLinkedTokenSource(owner.Token);
        _readLifetime = read;
        _updating = true;
        FieldsHost.IsEnabled = false;
        _updating = false;
        // A pending draft's own snapshot wins over a fresh read, so a restored draft is shown
        // against the state it was staged on; with no draft, a read happens only when the format
        // panel is open and a slide is selected, otherwise null hides the control.
        var pending = editor.PendingSlideAppearanceDraft;
        var snapshot = pending?.Snapshot ?? (editor.IsFormatOpen && editor.HasSelectedSlide
            ? await editor.ReadSlideAppearanceSnapshotAsync(read.Token) : null);
        // Result is dropped if this read was cancelled, the editor changed during the await, or a
        // newer refresh replaced this read source.
        if (read.IsCancellationRequested || !ReferenceEquals(editor, _editor)
            || !ReferenceEquals(read, _readLifetime)) return;
        _snapshot = snapshot;
        _updating = true;
        try
        {
            // The control hides itself entirely when there is nothing to edit.
            Visibility = snapshot is null ? Visibility.Collapsed : Visibility.Visible;
            FieldsHost.IsEnabled = snapshot is not null && !_committing
                && !editor.IsSlideAppearanceWritePending;
            if (snapshot is null) return;
            BackgroundChoice.ConfigureRow(snapshot.DeckPalette, SlidesRecentColors.Load());
            BackgroundChoice.Value = snapshot.Background;
            BackgroundChoice.IsEnabled = snapshot.SupportsSolidBackground;
            BackgroundStatus.Text = snapshot.SupportsSolidBackground ? ""
                : "This slide has an imported background fill. It is retained; editing it is unavailable in this version.";
            Select(TransitionKindField, snapshot.TransitionKind);
            ShowTransitionTile(snapshot.TransitionKind);
            TransitionDurationField.Text = Number(snapshot.TransitionDuration);
            AdvanceField.IsChecked = snapshot.AdvanceAfter is not null;
            // When auto-advance is off, the box still shows 10 as a starting value but is
            // disabled.
            AdvanceAfterField.Text = Number(snapshot.AdvanceAfter ?? 10);
            AdvanceAfterField.IsEnabled = snapshot.AdvanceAfter is not null;
            _builds.Clear();
            _builds.AddRange(snapshot.Builds);
            // A pending builds draft replaces the snapshot list, so uncommitted additions,
            // removals and reorders stay visible.
            if (pending?.Property == SlidesSlideAppearanceProperty.Builds)
                RestoreBuildList(pending.Value);
            FillBuildChoices(snapshot);
            // Example: ImportedBuildCount 3 with no builds of its own shows "3 imported builds are
            // retained…"; once any own build exists, only the general imported-animation note can
            // appear.
            ImportedStatus.Text = snapshot.ImportedBuildCount > 0 && snapshot.Builds.Count == 0
                ? $"{snapshot.ImportedBuildCount} imported builds are retained. Adding a RALVALIA build replaces their playback sequence; the source remains in the document."
                : snapshot.HasImportedAnimation
                    ? "Imported animation instructions are retained separately. These controls author RALVALIA effects."
                    : "";
            // Without a draft, no control owns one, so any earlier owner is forgotten.
            if (pending is not null) RestorePending(pending);
            else _draftField = null;
            UpdatePending();
        }
        finally { _updating = false; }
    }

    private void UpdatePending()
    {
        var pending = _editor?.HasPendingSlideAppearanceDraft ?? false;
        PendingChanges.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
        // A recovery error from the view model replaces the default waiting message.
        PendingMessage.Text = _editor?.RecoveryError ?? "Changes are waiting to be applied.";
        // Cancel is blocked while a write is in flight.
        CancelChanges.IsEnabled = _editor?.IsSlideAppearanceWritePending != true;
    }

    /// <summary>
    /// Rebuilds both combo boxes from the snapshot targets and the working build list, then
    /// re-selects and reloads the field editors.
    /// </summary>
    private void FillBuildChoices(SlidesSlideAppearanceSnapshot snapshot)
    {
        BuildList.Items.Clear();
        BuildTargetField.Items.Clear();
        foreach (var target in snapshot.Targets)
            BuildTargetField.Items.Add(new ComboBoxItem { Content = target.Name, Tag = target.Id });
        for (var index = 0; index < _builds.Count; index++)
        {
            var build = _builds[index];
            // Builds whose element id matches no target are labelled "Object"; for example, the
            // second such build reads "2. Object · " followed by its effect.
            var name = snapshot.Targets.FirstOrDefault(target =>
                string.Equals(target.Id, build.ElementID, StringComparison.OrdinalIgnoreCase))?.Name ?? "Object";
            BuildList.Items.Add(new ComboBoxItem { Content = $"{index + 1}. {name} · {build.Effect}", Tag = build.Id });
        }
        // If the remembered build no longer exists, selection falls back to the first build, or
        // null when the list is empty.
        if (!_builds.Any(build => string.Equals(build.Id, _selectedBuildId, StringComparison.OrdinalIgnoreCase)))
            _selectedBuildId = _builds.FirstOrDefault()?.Id;
        Select(BuildList, _selectedBuildId);
        // Defaults the target box for new builds; LoadBuildFields then switches it to the selected
        // build's target, if there is one.
        if (BuildTargetField.Items.Count > 0) BuildTargetField.SelectedIndex = 0;
        // Adding needs at least one target and is capped at 10000 builds, the same limit
        // OnAddBuild checks.
        AddBuildButton.IsEnabled = snapshot.Targets.Count > 0 && _builds.Count < 10000;
        BuildSummary.Text = $"{_builds.Count} builds on this slide";
        LoadBuildFields();
    }

    /// <summary>
    /// -1 when nothing is selected or the remembered id is gone.
    /// </summary>
    private int SelectedBuildIndex => _builds.FindIndex(build =>
        string.Equals(build.Id, _selectedBuildId, StringComparison.OrdinalIgnoreCase));

    private void LoadBuildFields()
    {
        var selected = SelectedBuildIndex;
        // All build editors, and Remove, are disabled when no build is selected.
        BuildFields.IsEnabled = RemoveBuildButton.IsEnabled = selected >= 0;
        EarlierButton.IsEnabled = selected > 0;
        // Example: with 3 builds and index 2 selected, Earlier is enabled and Later is not,
        // because 3 < 3 fails.
        LaterButton.IsEnabled = selected >= 0 && selected + 1 < _builds.Count;
        if (selected < 0) return;
        var build = _builds[selected];
        Select(BuildTargetField, build.ElementID);
        Select(BuildEffectField, build.Effect);
        Select(BuildTriggerField, build.Trigger);
        BuildDurationField.Text = Number(build.Duration);
        BuildDelayField.Text = Number(build.Delay);
        BuildPhraseField.Text = build.BeatPhrase;
        // The phrase can only be typed when the trigger is "onWords".
        BuildPhraseField.IsEnabled = build.Trigger == "onWords";
        // BeatWordOffset counts from zero, so an offset of 4 is shown as "word 5".
        BuildBindingStatus.Text = build.Trigger != "onWords" ? ""
            : build.BeatWordOffset is { } offset
                ? $"Existing phrase binding ends at word {offset + 1}. Editing the phrase clears its binding."
                : "This build waits for a click. Binding new trigger phrases is unavailable in this version.";
    }

    /// <summary>
    /// Gate for every edit: it refuses while the control is filling itself, committing, detached or
    /// without a snapshot, and explains a refusal caused by another pending draft.
    /// </summary>
    private bool CanChangeField(Control field)
    {
        if (_updating || _committing || _editor is not { } editor || _snapshot is null) return false;
        // Another editor has unsaved edits while this control holds none.
        if (editor.HasPendingEditorEdits && !editor.HasPendingSlideAppearanceDraft)
        {
            PendingMessage.Text = "Finish the changes in the other editor before changing this setting.";
            PendingChanges.Visibility = Visibility.Visible;
            return false;
        }
        // A draft already owned by a different control blocks this one; the owning control may
        // keep editing its own draft.
        if (editor.HasPendingSlideAppearanceDraft && _draftField is not null && !ReferenceEquals(field, _draftField))
        {
            PendingMessage.Text = "Apply or cancel the pending edit before changing another setting.";
            PendingChanges.Visibility = Visibility.Visible;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns true only if the view model accepted the staged payload; callers roll back their
    /// local change on false.
    /// </summary>
    private bool Stage(SlidesSlideAppearanceProperty property, string payload, Control field)
    {
        if (!CanChangeField(field) || _editor is not { } editor || _snapshot is not { } snapshot
        ) return false;
        // Non-object payloads pass through unchanged; objects gain the owning control's name, and
        // for builds the selected id, so RestorePending can rebuild both after a refresh.
        if (JsonNode.Parse(payload) is JsonObject object_)
        {
            object_["draftField"] = field.Name;
            if (property == SlidesSlideAppearanceProperty.Builds)
                object_["draftBuildId"] = _selectedBuildId;
            payload = object_.ToJsonString();
        }
        if (editor.StageSlideAppearanceDraft(snapshot, property, payload))
        {
            // The view model may accept an edit without leaving a draft, in which case no control
            // owns one.
            _draftField = editor.HasPendingSlideAppearanceDraft ? field : null;
            UpdatePending();
            return true;
        }
        PendingMessage.Text = "Apply or cancel the pending edit before changing another setting.";
        PendingChanges.Visibility = Visibility.Visible;
        return false;
    }

    /// <summary>
    /// A chosen colour is a discrete choice, so it is staged and committed immediately.
    /// </summary>
    private async void OnBackgroundChosen(object? sender, ColorValue color)
    {
        if (_updating || _committing) return;
        if (Stage(SlidesSlideAppearanceProperty.Background,
            JsonSerializer.Serialize(color, SlidesJsonContext.Default.ColorValue), BackgroundChoice))
            await CommitAsync();
    }

    private async void OnTransitionKindChanged(object sender, SelectionChangedEventArgs args)
    {
        if (_updating || _committing) return;
        if (Stage(SlidesSlideAppearanceProperty.Transition,
            new JsonObject { ["transitionKind"] = Choice(TransitionKindField) }.ToJsonString(),
            TransitionKindField))
            await CommitAsync();
    }

    private async void OnTransitionTile(object sender, RoutedEventArgs args)
    {
        // Tiles carry the transition kind in Tag and stage against TransitionKindField, so the
        // tiles and the combo box share draft ownership.
        if (_updating || _committing || sender is not Button { Tag: string kind }) return;
        if (Stage(SlidesSlideAppearanceProperty.Transition,
            new JsonObject { ["transitionKind"] = kind }.ToJsonString(), TransitionKindField))
            await CommitAsync();
    }

    private void ShowTransitionTile(string kind)
    {
        // The tile whose Tag matches the kind case-insensitively gets the selected style and a
        // "Selected" item status for assistive technology; every other tile is cleared.
        foreach (var tile in new[] { TileNone, TileFade, TilePush, TileWipe, TileDissolve, TileMorph })
        {
            var selected = string.Equals(tile.Tag as string, kind, StringComparison.OrdinalIgnoreCase);
            tile.Style = (Style)Resources[selected ? "SelectedTransitionTileStyle" : "TransitionTileStyle"];
            AutomationProperties.SetItemStatus(tile, selected ? "Selected" : "");
        }
    }

    private void OnMoreOptions(object sender, RoutedEventArgs args) =>
        MoreOptions.Visibility = MoreOptions.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Hides the toggle and lets the caller decide whether the extra options show.
    /// </summary>
    public void SetDetailsOpen(bool open)
    {
        MoreOptionsButton.Visibility = Visibility.Collapsed;
        MoreOptions.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Typed text is staged on every change but not committed; Enter, focus loss or Apply commits
    /// it.
    /// </summary>
    private void OnTransitionDurationChanged(object sender, TextChangedEventArgs args) =>
        Stage(SlidesSlideAppearanceProperty.Transition,
            NumericPayload("transitionDuration", TransitionDurationField.Text), TransitionDurationField);

    private async void OnAdvanceChanged(object sender, RoutedEventArgs args)
    {
        if (_updating) return;
        // The delay box follows the checkbox at once, whether or not staging succeeds.
        AdvanceAfterField.IsEnabled = AdvanceField.IsChecked == true;
        if (Stage(SlidesSlideAppearanceProperty.Transition,
            new JsonObject { ["advance"] = AdvanceField.IsChecked == true }.ToJsonString(),
            AdvanceField))
            await CommitAsync();
    }

    private void OnAdvanceAfterChanged(object sender, TextChangedEventArgs args) =>
        Stage(SlidesSlideAppearanceProperty.Transition,
            NumericPayload("advanceAfter", AdvanceAfterField.Text), AdvanceAfterField);

    /// <summary>
    /// A parsed value is stored as a JSON number; anything else is kept as a string. For example,
    /// "2,5" in a comma-decimal culture becomes 2.5, while "abc" stays "abc", which RawNumber can
    /// show back as typed.
    /// </summary>
    private static string NumericPayload(string key, string text)
    {
        var object_ = new JsonObject();
        if (TryNumber(text, out var number)) object_[key] = number;
        else object_[key] = text;
        return object_.ToJsonString();
    }

    private async void OnBuildEffectChanged(object sender, SelectionChangedEventArgs args)
    {
        // Choice changes to the selected build commit immediately once staged.
        if (_updating || _committing || SelectedBuildIndex < 0) return;
        if (ChangeBuild(BuildEffectField, build => build.Effect = Choice(BuildEffectField)))
            await CommitAsync();
    }

    private async void OnBuildTriggerChanged(object sender, SelectionChangedEventArgs args)
    {
        if (_updating || _committing || SelectedBuildIndex < 0) return;
        if (ChangeBuild(BuildTriggerField, build => build.Trigger = Choice(BuildTriggerField)))
            await CommitAsync();
    }

    private async void OnBuildTargetChanged(object sender, SelectionChangedEventArgs args)
    {
        if (_updating || _committing || SelectedBuildIndex < 0) return;
        if (ChangeBuild(BuildTargetField, build => build.ElementID = Choice(BuildTargetField)))
            await CommitAsync();
    }

    /// <summary>
    /// Editing the phrase drops any existing word-offset binding, as the status text in
    /// LoadBuildFields warns.
    /// </summary>
    private void OnBuildPhraseChanged(object sender, TextChangedEventArgs args) =>
        ChangeBuild(BuildPhraseField, build =>
        {
            build.BeatPhrase = BuildPhraseField.Text;
            build.BeatWordOffset = null;
        });

    /// <summary>
    /// Applies the change to the selected build in place, then stages the whole list; a copy taken
    /// with `with` is put back if staging is refused.
    /// </summary>
    private bool ChangeBuild(Control field, Action<BuildValue> change)
    {
        if (!CanChangeField(field) || SelectedBuildIndex < 0) return false;
        var old = _builds[SelectedBuildIndex] with { };
        change(_builds[SelectedBuildIndex]);
        if (Stage(SlidesSlideAppearanceProperty.Builds, BuildsPayload(), field)) return true;
        _builds[SelectedBuildIndex] = old;
        return false;
    }

    private void OnBuildDurationChanged(object sender, TextChangedEventArgs args) =>
        StageBuildNumber(BuildDurationField, "duration", 60);

    private void OnBuildDelayChanged(object sender, TextChangedEventArgs args) =>
        StageBuildNumber(BuildDelayField, "delay", 3600);

    /// <summary>
    /// Edits the serialized list rather than _builds, so the working copy keeps its last value
    /// until a refresh; numbers are clamped to 0..maximum, e.g. a duration of 90 becomes 60 and -5
    /// becomes 0, and unparsable text is stored as a string under that key.
    /// </summary>
    private void StageBuildNumber(TextBox field, string key, double maximum)
    {
        if (_updating || _committing || SelectedBuildIndex < 0) return;
        var object_ = JsonNode.Parse(BuildsPayload())!;
        var build = object_["builds"]![SelectedBuildIndex]!;
        if (TryNumber(field.Text, out var number)) build[key] = Math.Clamp(number, 0, maximum);
        else build[key] = field.Text;
        Stage(SlidesSlideAppearanceProperty.Builds, object_.ToJsonString(), field);
    }

    /// <summary>
    /// The whole working list is sent each time; builds are always staged as a complete list.
    /// </summary>
    private string BuildsPayload() =>
        JsonSerializer.Serialize(new EditCommand { Builds = [.. _builds] }, SlidesJsonContext.Default.EditCommand);

    /// <summary>
    /// Switching builds first commits any pending draft; if that commit fails, the selection change
    /// is abandoned.
    /// </summary>
    private async void OnBuildSelected(object sender, SelectionChangedEventArgs args)
    {
        if (_updating) return;
        var requested = (BuildList.SelectedItem as ComboBoxItem)?.Tag as string;
        if (_editor?.HasPendingSlideAppearanceDraft == true
            && !await CommitAsync()) return;
        // Set after the commit, whose refresh may have reset the selection, so the requested build
        // wins.
        _selectedBuildId = requested;
        _updating = true;
        try
        {
            Select(BuildList, _selectedBuildId);
            LoadBuildFields();
        }
        finally { _updating = false; }
    }

    private async void OnAddBuild(object sender, RoutedEventArgs args)
    {
        // An empty Choice means no target is chosen, so nothing can be added.
        if (!CanChangeField(AddBuildButton) || _builds.Count >= 10000
            || Choice(BuildTargetField).Length == 0) return;
        var previous = _selectedBuildId;
        // Each new build gets a fresh GUID id and is selected at once, so the refresh after the
        // commit shows it.
        var build = new BuildValue { Id = Guid.NewGuid().ToString("D"), ElementID = Choice(BuildTargetField) };
        _builds.Add(build);
        _selectedBuildId = build.Id;
        if (Stage(SlidesSlideAppearanceProperty.Builds, BuildsPayload(), AddBuildButton))
            await CommitAsync();
        else { _builds.Remove(build); _selectedBuildId = previous; }
    }

    private async void OnRemoveBuild(object sender, RoutedEventArgs args)
    {
        if (!CanChangeField(RemoveBuildButton) || SelectedBuildIndex < 0) return;
        var index = SelectedBuildIndex;
        var build = _builds[index];
        // Remove is undone by reinserting at the same index if staging is refused.
        _builds.RemoveAt(index);
        if (Stage(SlidesSlideAppearanceProperty.Builds, BuildsPayload(), RemoveBuildButton)) await CommitAsync();
        else _builds.Insert(index, build);
    }

    private async void OnMoveEarlier(object sender, RoutedEventArgs args) => await MoveBuildAsync(-1);
    private async void OnMoveLater(object sender, RoutedEventArgs args) => await MoveBuildAsync(1);

    /// <summary>
    /// Swaps the selected build with its neighbour; e.g. index 1 with delta -1 swaps with index 0.
    /// Moves past either end are ignored, and the swap is reversed if staging is refused.
    /// </summary>
    private async Task MoveBuildAsync(int delta)
    {
        var index = SelectedBuildIndex;
        var target = index + delta;
        var field = delta < 0 ? EarlierButton : LaterButton;
        if (!CanChangeField(field) || index < 0 || target < 0 || target >= _builds.Count) return;
        (_builds[index], _builds[target]) = (_builds[target], _builds[index]);
        if (Stage(SlidesSlideAppearanceProperty.Builds, BuildsPayload(), field)) await CommitAsync();
        else (_builds[index], _builds[target]) = (_builds[target], _builds[index]);
    }

    /// <summary>
    /// Applies the pending draft and re-reads the slide; returns false when a commit is already
    /// running, the control is detached, the lifetime ended, or the view model reports failure.
    /// </summary>
    private async Task<bool> CommitAsync()
    {
        if (_committing || _editor is not { } editor || _lifetime is not { } owner) return false;
        _committing = true;
        FieldsHost.IsEnabled = false;
        try
        {
            var success = await editor.CommitSlideAppearanceDraftAsync(owner.Token);
            // The control was detached or reattached during the await, so its current state must
            // not be touched.
            if (owner.IsCancellationRequested || !ReferenceEquals(editor, _editor)) return false;
            await RefreshAsync();
            return success;
        }
        finally
        {
            // State is reset only for the same attachment; Detach has already cleared it
            // otherwise.
            if (ReferenceEquals(editor, _editor) && ReferenceEquals(owner, _lifetime))
            {
                _committing = false;
                FieldsHost.IsEnabled = _snapshot is not null
                    && !editor.IsSlideAppearanceWritePending;
            }
        }
    }

    private async void OnApplyChanges(object sender, RoutedEventArgs args) => await CommitAsync();

    /// <summary>
    /// Discards the draft against the current snapshot and re-reads the slide when the view model
    /// confirms it.
    /// </summary>
    private async void OnCancelChanges(object sender, RoutedEventArgs args)
    {
        if (_editor is not { } editor || _snapshot is not { } snapshot) return;
        if (editor.CancelSlideAppearanceDraft(snapshot)) await RefreshAsync();
    }

    /// <summary>
    /// Leaving a field commits its draft unless focus went to Cancel, Apply or the owning control
    /// itself.
    /// </summary>
    private async void OnFieldLostFocus(object sender, RoutedEventArgs args)
    {
        if (_updating || _preparingFocus || _committing
            || _editor?.HasPendingSlideAppearanceDraft != true) return;
        var focus = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
        if (IsWithin(focus, CancelChanges) || IsWithin(focus, ApplyChanges)
            || IsWithin(focus, _draftField)) return;
        await CommitAsync();
    }

    /// <summary>
    /// Enter commits the draft and Escape cancels it; both mark the key handled.
    /// </summary>
    private async void OnFieldKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key == VirtualKey.Enter)
        {
            args.Handled = true;
            await CommitAsync();
        }
        else if (args.Key == VirtualKey.Escape && _editor is { } editor
            && _snapshot is { } snapshot)
        {
            args.Handled = true;
            if (editor.CancelSlideAppearanceDraft(snapshot)) await RefreshAsync();
        }
    }

    /// <summary>
    /// Cancels a focus move into a control that cannot be edited yet, while another editor or
    /// another control of this one holds a draft, then replays it on the dispatcher once
    /// PrepareToCloseAsync resolves the edits.
    /// </summary>
    private void OnGettingAppearanceFocus(UIElement sender, GettingFocusEventArgs args)
    {
        if (_updating || _editor is not { } editor || _lifetime is not { } owner
            || args.NewFocusedElement is not Control requested
            || IsWithin(requested, CancelChanges) || IsWithin(requested, ApplyChanges)) return;
        // Another editor has pending edits and this control has none.
        var editorDraft = editor.HasPendingEditorEdits && !editor.HasPendingSlideAppearanceDraft;
        // This control's draft belongs to a different control than the one requested.
        var separateDraft = editor.HasPendingSlideAppearanceDraft && _draftField is not null
            && !IsWithin(requested, _draftField);
        if ((!editorDraft && !separateDraft) || !args.TryCancel()) return;
        args.Handled = true;
        // A request arriving while one is already deferred is swallowed.
        if (_preparingFocus) return;
        _preparingFocus = true;
        // Saved so the replayed focus uses the original keyboard or pointer state.
        var focusState = args.FocusState;
        // If Post reports that nothing was queued, the flag is cleared so later focus requests are
        // not blocked.
        if (!UiDispatch.Post(DispatcherQueue, async () =>
        {
            try
            {
                // Stops if the edits could not be resolved or the control detached meanwhile.
                if (!await editor.PrepareToCloseAsync()
                    || owner.IsCancellationRequested || !ReferenceEquals(editor, _editor)) return;
                await RefreshAsync();
                // Focus is only replayed if the target is still loaded and enabled after the
                // refresh.
                if (requested.IsLoaded && requested.IsEnabled && !owner.IsCancellationRequested)
                    requested.Focus(focusState);
            }
            finally
            {
                if (ReferenceEquals(editor, _editor) && ReferenceEquals(owner, _lifetime))
                    _preparingFocus = false;
            }
        })) _preparingFocus = false;
    }

    /// <summary>
    /// Restores the selected build from draftBuildId first, then replaces the working list with the
    /// draft's builds; a JsonException leaves the list as taken from the snapshot.
    /// </summary>
    private void RestoreBuildList(string value)
    {
        try
        {
            using var document = JsonDocument.Parse(value);
            if (document.RootElement.TryGetProperty("draftBuildId", out var draftId)
                && draftId.ValueKind == JsonValueKind.String) _selectedBuildId = draftId.GetString();
            var edit = JsonSerializer.Deserialize(value, SlidesJsonContext.Default.EditCommand);
            if (edit?.Builds is { } builds) { _builds.Clear(); _builds.AddRange(builds); }
        }
        catch (JsonException) { }
    }

    /// <summary>
    /// Writes a pending draft's values back into its controls and re-establishes which control owns
    /// it; any failure to read the payload leaves a prompt to correct or cancel instead of
    /// throwing.
    /// </summary>
    private void RestorePending(SlidesSlideAppearanceDraft pending)
    {
        try
        {
            using var document = JsonDocument.Parse(pending.Value);
            var payload = document.RootElement;
            // A stored owner name is accepted only if it resolves to a control inside FieldsHost.
            if (payload.TryGetProperty("draftField", out var fieldName)
                && fieldName.ValueKind == JsonValueKind.String
                && FindName(fieldName.GetString() ?? "") is Control field
                && IsWithin(field, FieldsHost)) _draftField = field;

            if (pending.Property == SlidesSlideAppearanceProperty.Background)
            {
                var hex = payload.GetProperty("hex").GetString() ?? "";
                // A missing opacity defaults to 1; a value outside 0..1 leaves the picker
                // unchanged, though it still owns the draft.
                var opacity = payload.TryGetProperty("opacity", out var value)
                    && value.TryGetDouble(out var parsedOpacity) ? parsedOpacity : 1;
                if (opacity is >= 0 and <= 1) BackgroundChoice.Value = new() { Hex = hex, Opacity = opacity };
                _draftField = BackgroundChoice;
            }
            else if (pending.Property == SlidesSlideAppearanceProperty.Transition)
            {
                // Transition payloads carry a single key; the first found in this order decides
                // which control owns the draft.
                if (payload.TryGetProperty("transitionKind", out var kind))
                {
                    Select(TransitionKindField, kind.GetString());
                    ShowTransitionTile(kind.GetString());
                    _draftField = TransitionKindField;
                }
                else if (payload.TryGetProperty("transitionDuration", out var duration))
                {
                    TransitionDurationField.Text = RawNumber(duration); _draftField = TransitionDurationField;
                }
                else if (payload.TryGetProperty("advanceAfter", out var advanceAfter))
                {
                    AdvanceAfterField.Text = RawNumber(advanceAfter); _draftField = AdvanceAfterField;
                }
                else if (payload.TryGetProperty("advance", out var advance))
                {
                    AdvanceField.IsChecked = advance.GetBoolean(); _draftField = AdvanceField;
                }
            }
            else if (pending.Property == SlidesSlideAppearanceProperty.Builds && SelectedBuildIndex >= 0)
            {
                // A string duration or delay means the typed text did not parse, so it is written
                // back verbatim and that box owns the draft; otherwise any existing owner is kept,
                // falling back to BuildList.
                var build = payload.GetProperty("builds")[SelectedBuildIndex];
                if (build.TryGetProperty("duration", out var duration)
                    && duration.ValueKind == JsonValueKind.String)
                { BuildDurationField.Text = duration.GetString() ?? ""; _draftField = BuildDurationField; }
                else if (build.TryGetProperty("delay", out var delay)
                    && delay.ValueKind == JsonValueKind.String)
                { BuildDelayField.Text = delay.GetString() ?? ""; _draftField = BuildDelayField; }
                else _draftField ??= BuildList;
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException
            or KeyNotFoundException or IndexOutOfRangeException)
        { PendingMessage.Text = "Correct this field or cancel changes."; }
    }

    /// <summary>
    /// Walks visual parents from node; true when ancestor is node itself or any parent of it, false
    /// if either is null.
    /// </summary>
    private static bool IsWithin(DependencyObject? node, DependencyObject? ancestor)
    {
        while (ancestor is not null && node is not null)
        {
            if (ReferenceEquals(node, ancestor)) return true;
            node = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// Empty when nothing is selected or the selected item has no string Tag.
    /// </summary>
    private static string Choice(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// Clears the selection first, so a value with no match leaves nothing selected; the first
    /// case-insensitive Tag match wins.
    /// </summary>
    private static void Select(ComboBox box, string value)
    {
        box.SelectedIndex = -1;
        for (var index = 0; index < box.Items.Count; index++)
            if (box.Items[index] is ComboBoxItem item
                && string.Equals(item.Tag as string, value, StringComparison.OrdinalIgnoreCase))
            { box.SelectedIndex = index; return; }
    }

    /// <summary>
    /// Round-trip format in the current culture, e.g. 0.5 shows as "0,5" in comma-decimal cultures.
    /// </summary>
    private static string Number(double value) => value.ToString("R", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Tries the current culture first, then invariant, so "2.5" still parses in a comma-decimal
    /// culture; NaN and infinities are rejected.
    /// </summary>
    private static bool TryNumber(string text, out double value) =>
        (double.TryParse(text, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.CurrentCulture, out value)
            || double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value))
        && double.IsFinite(value);

    /// <summary>
    /// String values are returned exactly as typed; numbers are formatted like the other fields.
    /// </summary>
    private static string RawNumber(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : Number(value.GetDouble());
}
