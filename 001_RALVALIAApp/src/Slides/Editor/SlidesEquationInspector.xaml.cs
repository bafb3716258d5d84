/*
 * Edits the selected equation's source text, font size and color in a WinUI inspector, staging
 * each edit as a draft on the editor view model and committing it when a field loses focus, Enter
 * is pressed in the size box, Apply is clicked or the color flyout closes. Attach subscribes to
 * the view model once the control is loaded with a SlidesEditorViewModel as DataContext, and
 * Detach undoes that and resets all state. RefreshAsync projects either the pending draft's
 * snapshot or a freshly read snapshot into the fields, with _updating raised so that change
 * handlers ignore those programmatic writes. While a draft is pending, only its field is editable,
 * and focus moves elsewhere are cancelled and replayed after the editor resolves the draft.
 * _viewLifetime and the linked _readLifetime let every async continuation detect that it has been
 * detached or superseded.
 */
#pragma warning disable IDE0130
namespace RALVALIA.App.Slides.Editor;
#pragma warning restore IDE0130

using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Platform;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using VirtualKey = Windows.System.VirtualKey;

/// <summary>
/// Inspector for editing the selected equation's source, size and color.
/// </summary>
public sealed partial class SlidesEquationInspector : UserControl
{
    /// <summary>
    /// Fields whose next LostFocus must not commit, because focus is moving to Cancel or an example
    /// button; filled by OnFieldLosingFocus and consumed by OnFieldLostFocus.
    /// </summary>
    private readonly HashSet<Control> _cancelFocusLoss = new();
    private SlidesEditorViewModel? _editor;
    private SlidesEquationSnapshot? _snapshot;
    /// <summary>
    /// _color is the serialized ColorValue currently staged. _originalColor and
    /// _originalNativeColor keep the snapshot's text and picker color, so picking the original
    /// color again stages the exact original text rather than a re-serialized value whose opacity
    /// came from a byte (0.5 would come back as 128/255 ≈ 0.50196).
    /// </summary>
    private string _color = "";
    private string _originalColor = "";
    private Windows.UI.Color _originalNativeColor;

    // One cancellation tree spans the asynchronous requests of this instance;
    // DataContext reassignment and unloading cancel it.
    private CancellationTokenSource? _viewLifetime;
    /// <summary>
    /// Token for the latest RefreshAsync, linked to _viewLifetime; each refresh replaces it, so
    /// only the newest read applies its result or posts focus.
    /// </summary>
    private CancellationTokenSource? _readLifetime;
    /// <summary>
    /// The NumberBox's templated "InputBox" TextBox, whose TextChanged drives size staging.
    /// </summary>
    private TextBox? _numberInput;
    /// <summary>
    /// The in-flight commit, shared by overlapping CommitAsync callers.
    /// </summary>
    private Task<bool>? _commitTask;
    /// <summary>
    /// Raised while code writes to controls, so Stage and OnColorChanged ignore those changes
    /// instead of staging them.
    /// </summary>
    private bool _updating;
    private bool _committing;
    /// <summary>
    /// True when the last refresh showed a pending draft; it suppresses the commit on lost focus
    /// and on flyout close, and triggers a refresh once the draft clears.
    /// </summary>
    private bool _recovering;
    /// <summary>
    /// Set when a write ends with no draft left; the refresh then waits until IsBusy turns false.
    /// </summary>
    private bool _needsRefresh;
    /// <summary>
    /// Prevents queuing a second focus recovery while one is running.
    /// </summary>
    private bool _preparingFocus;
    /// <summary>
    /// The field to refocus after the next refresh, keyed by element id so it applies only when the
    /// same equation is still shown.
    /// </summary>
    private (string ElementId, SlidesEquationProperty Property)? _focusAfterRefresh;

    public SlidesEquationInspector()
    {
        InitializeComponent();
        // Invalid entries are replaced by the NumberBox with its last valid value.
        SizeField.ValidationMode = NumberBoxValidationMode.InvalidInputOverwritten;
        SizeField.Loaded += OnNumberLoaded;
        SizeField.Unloaded += OnNumberUnloaded;
        // Registered with handledEventsToo so Enter still reaches OnFieldKeyDown when the inner
        // text box has already handled it.
        SizeField.AddHandler(KeyDownEvent, new KeyEventHandler(OnFieldKeyDown), true);
        SourceField.AddHandler(KeyDownEvent, new KeyEventHandler(OnFieldKeyDown), true);
        SourceField.LosingFocus += OnFieldLosingFocus;
        SizeField.LosingFocus += OnFieldLosingFocus;
        // Handled on the whole control, so a focus move into any child can be intercepted.
        GettingFocus += OnGettingEquationFocus;
    }

    private void OnLoaded(object sender, RoutedEventArgs args) => Attach();

    private void OnUnloaded(object sender, RoutedEventArgs args) => Detach();

    /// <summary>
    /// Reassigning DataContext drops the old subscription and tokens. It reattaches only when
    /// already loaded; otherwise Loaded attaches.
    /// </summary>
    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        Detach();
        if (IsLoaded)
        {
            Attach();
        }
    }

    private void Attach()
    {
        // Guard makes Attach idempotent: a Loaded after a DataContext change does not subscribe
        // twice, and a non-editor DataContext leaves the control detached and collapsed.
        if (this._editor is not null ||
            this.DataContext is not SlidesEditorViewModel editor)
        {
            return;
        }

        this._editor = editor;
        this._viewLifetime = new();
        editor.PropertyChanged += this.OnEditorChanged;
        _ = this.RefreshAsync();
    }

    private void Detach()
    {
        // Every flag and pending focus request is cleared here, so a reattached editor starts
        // clean.
        if (this._editor is not null) this._editor.PropertyChanged -= this.OnEditorChanged;
        this._editor = null;
        this._snapshot = null;
        this._commitTask = null;
        this._committing = false;
        this._recovering = false;
        this._needsRefresh = false;
        this._preparingFocus = false;
        this._focusAfterRefresh = null;
        this._cancelFocusLoss.Clear();

        // Cancelling both tokens makes every pending continuation see IsCancellationRequested or a
        // changed reference and stop before touching the UI.
        this._readLifetime?.Cancel();
        this._readLifetime?.Dispose();
        this._readLifetime = null;
        this._viewLifetime?.Cancel();
        this._viewLifetime?.Dispose();
        this._viewLifetime = null;
        this.DetachNumberInput();
        // Stays hidden until a refresh finds a snapshot.
        this.Visibility = Visibility.Collapsed;
    }

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The banner follows the draft. When recovering and the draft is gone with no write in
        // progress, refresh so that all fields are re-enabled.
        if (args.PropertyName == nameof(SlidesEditorViewModel.HasPendingEquationDraft))
        {
            this.PendingChanges.Visibility = this._editor?.HasPendingEquationDraft == true
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (this._recovering &&
                this._editor?.HasPendingEquationDraft != true &&
                this._editor?.IsEquationWritePending != true)
            {
                _ = this.RefreshAsync();
            }
            return;
        }

        if (args.PropertyName == nameof(SlidesEditorViewModel.IsEquationWritePending))
        {
            var writing = this._editor?.IsEquationWritePending == true;
            // The focused field is remembered before the fields are disabled, so the refresh after
            // the write can restore it.
            if (writing) this.RememberFocusedField();
            this._updating = true;
            this.FieldsHost.IsEnabled = !writing && !this._committing && this._snapshot is not null;
            this.CancelChanges.IsEnabled = !writing;
            this._updating = false;
            // A finished write with no draft left drops the snapshot; the refresh is deferred to
            // the IsBusy branch below.
            if (!writing && this._editor?.HasPendingEquationDraft != true)
            {
                this._snapshot = null;
                this._needsRefresh = true;
                this.FieldsHost.IsEnabled = false;
                return;
            }
            // A draft is still pending after the write, so refresh now, unless a commit is running
            // whose finally block refreshes.
            if (!writing && !this._committing) _ = this.RefreshAsync();
            return;
        }
        if (args.PropertyName == nameof(SlidesEditorViewModel.IsBusy))
        {
            if (this._editor?.IsBusy == false && !this._committing && this._needsRefresh)
            {
                _ = this.RefreshAsync();
            }
            return;
        }

        // Selection and format changes re-read the equation, but not during a commit or while a
        // draft is pending, so draft text is never overwritten by a snapshot.
        if ((args.PropertyName == nameof(SlidesEditorViewModel.Summary) ||
             args.PropertyName == nameof(SlidesEditorViewModel.IsFormatOpen)) &&
            !this._committing &&
            this._editor?.HasPendingEquationDraft != true)
        {
            _ = this.RefreshAsync();
        }
    }

    /// <summary>
    /// Read a fresh snapshot and project it into the native fields.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (this._editor is not { } editor || this._viewLifetime is null)
        {
            return;
        }

        // Cancels the previous read; its continuation fails the reference check below.
        this._readLifetime?.Cancel();
        this._readLifetime?.Dispose();
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(this._viewLifetime.Token);
        this._readLifetime = lifetime;
        this._needsRefresh = false;
        this._updating = true;
        this.FieldsHost.IsEnabled = false;
        this._updating = false;

        var pending = editor.PendingEquationDraft;
        // A pending draft's own snapshot wins. Otherwise a read happens only with the format pane
        // open and a primary selection; null collapses the inspector.
        var snapshot = pending?.Snapshot ??
            (editor.IsFormatOpen && editor.Summary.Selection.PrimaryId is not null
                ? await editor.ReadEquationSnapshotAsync(quietIfUnavailable: true, lifetime.Token)
                : null);
        // Drops the result if cancelled, if the editor was swapped, or if a newer refresh started
        // during the await.
        if (lifetime.IsCancellationRequested ||
            !ReferenceEquals(this._editor, editor) ||
            this._readLifetime != lifetime)
        {
            return;
        }

        this._snapshot = snapshot;
        this._updating = true;
        try
        {
            this.Visibility = snapshot is null ? Visibility.Collapsed : Visibility.Visible;
            this.FieldsHost.IsEnabled = snapshot is not null && !this._committing;
            this._recovering = pending is not null;
            this.PendingChanges.Visibility = pending is null ? Visibility.Collapsed : Visibility.Visible;
            this.PendingMessage.Text = pending is null
                ? "Changes are waiting to be applied."
                : "Fix this field or cancel changes to continue.";
            if (snapshot is null) return;

            this.SourceField.IsEnabled = this.SizeField.IsEnabled =
                this.ExampleFields.IsHitTestVisible = this.ColorField.IsEnabled = true;
            // Keeps the caret across the text swap, clamped to the new length. Start 10 and length
            // 5 on 12 characters gives Select(10, 2); start 20 and length 8 gives Select(12, 0).
            var selectionStart = this.SourceField.SelectionStart;
            var selectionLength = this.SourceField.SelectionLength;
            this.SourceField.Text = snapshot.SourceText;
            this.SourceField.Select(
                Math.Min(selectionStart, this.SourceField.Text.Length),
                Math.Min(selectionLength, Math.Max(0, this.SourceField.Text.Length - selectionStart)));
            this.SizeField.Value = snapshot.FontSize;
            // The text is set in current-culture round-trip form and copied into the inner box,
            // which holds its own text.
            this.SizeField.Text = snapshot.FontSize.ToString("R", CultureInfo.CurrentCulture);
            if (this._numberInput is not null) this._numberInput.Text = this.SizeField.Text;
            this._originalColor = this._color = JsonSerializer.Serialize(snapshot.Color, SlidesJsonContext.Default.ColorValue);
            this.ColorPicker.Color = this._originalNativeColor = ToColor(snapshot.Color);
            // With a draft pending, only the drafted field stays enabled, example buttons are
            // disabled, and the draft value replaces the snapshot value.
            if (pending is not null)
            {
                this.ExampleFields.IsHitTestVisible = false;
                foreach (var button in this.ExampleFields.Children.OfType<Button>()) button.IsEnabled = false;
                this.SourceField.IsEnabled = pending.Property == SlidesEquationProperty.Source;
                this.SizeField.IsEnabled = pending.Property == SlidesEquationProperty.Size;
                this.ColorField.IsEnabled = pending.Property == SlidesEquationProperty.Color;
                if (pending.Property == SlidesEquationProperty.Source)
                {
                    this.SourceField.Text = pending.Value;
                }
                else if (pending.Property == SlidesEquationProperty.Size)
                {
                    // Drafts store invariant numbers, so "12.5" shows as "12,5" under a
                    // comma-decimal culture. Unparseable text is shown as drafted so the user can
                    // fix it.
                    var size = double.TryParse(pending.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var drafted)
                        ? drafted.ToString("R", CultureInfo.CurrentCulture)
                        : pending.Value;
                    this.SizeField.Text = size;
                    if (this._numberInput is not null)
                    {
                        this._numberInput.Text = size;
                    }
                }
                else
                {
                    this._color = pending.Value;
                    try
                    {
                        // The picker shows a drafted color only when it parses to six hex digits
                        // and a finite opacity in [0, 1]; otherwise it keeps the snapshot color
                        // while _color keeps the draft text.
                        if (JsonSerializer.Deserialize(pending.Value, SlidesJsonContext.Default.ColorValue) is { } color &&
                            color.Hex?.Length == 6 && color.Hex.All(Uri.IsHexDigit) && double.IsFinite(color.Opacity) &&
                            color.Opacity is >= 0 and <= 1)
                        {
                            this.ColorPicker.Color = ToColor(color);
                        }
                    }
                    catch (JsonException) { }
                }
                this.FocusField(pending.Property);
            }
            else
            {
                foreach (var button in this.ExampleFields.Children.OfType<Button>()) button.IsEnabled = true;
                // Restores the field that was focused before a write or commit, but only if the
                // same element is still selected.
                if (this._focusAfterRefresh is { } focus)
                {
                    this._focusAfterRefresh = null;
                    if (focus.ElementId == snapshot.ElementId)
                    {
                        this.FocusField(focus.Property);
                    }
                }
            }
        }
        finally
        {
            this._updating = false;
        }
    }

    private void OnGettingEquationFocus(UIElement sender, GettingFocusEventArgs args)
    {
        // Moves to Cancel, Apply color or the example buttons are never intercepted.
        if (this._editor is not { } editor ||
            this._viewLifetime is not { } lifetime ||
            args.NewFocusedElement is not Control requested ||
            requested == this.CancelChanges ||
            requested == this.ApplyColorButton ||
            IsWithin(requested, this.ExampleFields))
        {
            return;
        }

        // Intercepts when the editor has other unsaved edits, or when a draft is pending and the
        // target is not the draft's field. If TryCancel fails, focus moves normally.
        var needsCommit = editor.HasPendingEditorEdits && !editor.HasPendingEquationDraft;
        var pendingEquation = editor.PendingEquationDraft;
        var needsRecovery = pendingEquation is not null && !this.IsEquationField(requested, pendingEquation.Property);
        if ((!needsCommit && !needsRecovery) || !args.TryCancel()) return;
        args.Handled = true;
        // A second attempt during recovery is cancelled but not queued.
        if (this._preparingFocus) return;
        this._preparingFocus = true;
        this._focusAfterRefresh = null;
        // WinUI cannot restore focus synchronously while the current pointer is
        // still being routed.
        var focusState = args.FocusState;
        // The replay is posted because focus cannot be restored while the pointer event is still
        // routing. If the post is not accepted, the flag is reset at once.
        if (!UiDispatch.Post(this.DispatcherQueue, async () =>
        {
            try
            {
                // When PrepareToCloseAsync declines, focus stays where it was. Otherwise refresh,
                // then focus the originally requested control with its original focus state.
                if (!await editor.PrepareToCloseAsync() ||
                    lifetime.IsCancellationRequested ||
                    !ReferenceEquals(this._editor, editor))
                {
                    return;
                }
                await this.RefreshAsync();
                if (requested.IsLoaded &&
                    requested.IsEnabled &&
                    !lifetime.IsCancellationRequested)
                {
                    requested.Focus(focusState);
                    if (requested == this.ColorField)
                    {
                        this.ColorFlyout.ShowAt(this.ColorField);
                    }
                }
            }
            finally
            {
                // Cleared only for this attachment; Detach has already reset the flag for a newer
                // one.
                if (ReferenceEquals(this._viewLifetime, lifetime))
                {
                    this._preparingFocus = false;
                }
            }
        }))
        {
            this._preparingFocus = false;
        }
    }

    /// <summary>
    /// Color also matches the picker, so interacting with it counts as editing the color draft.
    /// </summary>
    private bool IsEquationField(DependencyObject target, SlidesEquationProperty property) => property switch
    {
        SlidesEquationProperty.Source => IsWithin(target, this.SourceField),
        SlidesEquationProperty.Size => IsWithin(target, this.SizeField),
        _ => IsWithin(target, this.ColorField) || IsWithin(target, this.ColorPicker),
    };

    /// <summary>
    /// Walks visual parents starting from the child itself, so the ancestor counts as within
    /// itself.
    /// </summary>
    private static bool IsWithin(DependencyObject child, DependencyObject ancestor)
    {
        for (var current = child; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }
        return false;
    }

    // NumberBox does not expose its generated InputBox. Wire the template child
    // once and remove that handler on teardown.
    private void OnNumberLoaded(object sender, RoutedEventArgs args)
    {
        // ApplyTemplate ensures the template children exist before searching them.
        this.SizeField.ApplyTemplate();
        var input = Descendants(this.SizeField).OfType<TextBox>().FirstOrDefault(field => field.Name == "InputBox");
        // Loaded can fire again after an unload; the same box is not rewired twice.
        if (input is null || input == this._numberInput) return;
        this.DetachNumberInput();
        this._numberInput = input;
        // The previous _updating value is restored rather than cleared. The handler is attached
        // only after the text is seeded, so seeding never stages.
        var updating = this._updating;
        this._updating = true;
        try
        {
            input.Text = this._editor?.PendingEquationDraft is { Property: SlidesEquationProperty.Size } pending
                ? double.TryParse(pending.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var drafted)
                    ? drafted.ToString("R", CultureInfo.CurrentCulture)
                    : pending.Value
                : this.SizeField.Text;
        }
        finally { this._updating = updating; }
        input.TextChanged += this.OnSizeChanged;
    }

    private void OnNumberUnloaded(object sender, RoutedEventArgs args) => this.DetachNumberInput();

    private void DetachNumberInput()
    {
        if (this._numberInput is not null) this._numberInput.TextChanged -= this.OnSizeChanged;
        this._numberInput = null;
    }

    /// <summary>
    /// Depth-first, pre-order enumeration of the visual tree.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    private void OnSourceChanged(object sender, TextChangedEventArgs args)
        => this.Stage(SlidesEquationProperty.Source);

    private void OnSizeChanged(object sender, TextChangedEventArgs args)
        => this.Stage(SlidesEquationProperty.Size);

    /// <summary>
    /// Returns false without staging during programmatic updates, commits, or with no snapshot;
    /// otherwise it returns the editor's result.
    /// </summary>
    private bool Stage(SlidesEquationProperty property)
    {
        if (this._updating || this._committing || this._editor is not { } editor || this._snapshot is not { } snapshot)
            return false;
        var text = property == SlidesEquationProperty.Source ? this.SourceField.Text :
            property == SlidesEquationProperty.Size ? this._numberInput?.Text ?? this.SizeField.Text : this._color;
        // Parses in the current culture and stores invariant text, so "1,234.5" under en-US is
        // staged as "1234.5". Unparseable text is staged raw.
        if (property == SlidesEquationProperty.Size &&
            double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var size))
        {
            // Drafts store invariant numbers; the current culture only selects
            // the input syntax.
            text = size.ToString("R", CultureInfo.InvariantCulture);
        }
        return editor.StageEquationDraft(snapshot, property, text);
    }

    private void OnFieldLosingFocus(UIElement sender, LosingFocusEventArgs args)
    {
        // Marks the field only when focus heads to Cancel or an example button, whose handlers
        // must run without a commit first.
        if (sender is not Control changed || args.NewFocusedElement is not DependencyObject focused ||
            (focused != this.CancelChanges && !Descendants(this.ExampleFields).Contains(focused))) return;
        this._cancelFocusLoss.Add(changed);
    }

    private async void OnFieldLostFocus(object sender, RoutedEventArgs args)
    {
        // Skips the commit when marked, when recovering, or when Cancel took focus.
        if ((sender as Control is { } changed && this._cancelFocusLoss.Remove(changed)) ||
            this._recovering || FocusManager.GetFocusedElement(this.XamlRoot) == this.CancelChanges)
            return;
        // Focus moving between the NumberBox's own parts is not a loss.
        if (sender is NumberBox && FocusManager.GetFocusedElement(this.XamlRoot) is DependencyObject focused &&
            Descendants(this.SizeField).Contains(focused)) return;
        await this.CommitAsync();
    }
    private async void OnFieldKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Only Enter in the size box commits; marking it handled stops further processing.
        if (args.Key != VirtualKey.Enter || sender != this.SizeField) return;
        args.Handled = true;
        await this.CommitAsync();
    }

    private Task<bool> CommitAsync()
    {
        // This check and assignment run synchronously on the dispatcher before
        // any await, so concurrent commits share one task.
        var active = this._commitTask;
        return active is { IsCompleted: false } ? active : this._commitTask = this.CommitCoreAsync();
    }

    private async Task<bool> CommitCoreAsync()
    {
        // Returns true when there is nothing to commit, so callers such as OnApplyColor and
        // OnExampleClick proceed; false comes only from the editor.
        if (this._updating || this._committing ||
            this._editor is not { } editor ||
            this._viewLifetime is not { } lifetime ||
            !editor.HasPendingEquationDraft)
            return true;
        // The focus is captured before FieldsHost is disabled, so the closing refresh can restore
        // it.
        this.RememberFocusedField();
        this._committing = true;
        this._updating = true;
        this.FieldsHost.IsEnabled = false;
        this._updating = false;
        try
        {
            return await editor.CommitEquationDraftAsync(lifetime.Token);
        }
        finally
        {
            // Only the same attachment clears the flag and refreshes, which re-enables the fields.
            if (ReferenceEquals(this._viewLifetime, lifetime))
            {
                this._committing = false;
                if (!lifetime.IsCancellationRequested) await this.RefreshAsync();
            }
        }
    }

    /// <summary>
    /// Example buttons replace the equation source with the template text in their tag.
    /// </summary>
    private async void OnExampleClick(object sender, RoutedEventArgs args)
    {
        // Any existing draft is committed first. A fresh snapshot is then read (not quietly) and
        // the tag text applied directly, bypassing the draft.
        if (this._committing ||
            sender is not Button { Tag: string source } ||
            this._editor is not { } editor ||
            this._viewLifetime is not { } lifetime)
            return;
        if (!await this.CommitAsync() || lifetime.IsCancellationRequested) return;
        var snapshot = await editor.ReadEquationSnapshotAsync(cancellationToken: lifetime.Token);
        if (snapshot is not null && !lifetime.IsCancellationRequested && ReferenceEquals(this._editor, editor))
            await editor.ApplyEquationAsync(snapshot, SlidesEquationProperty.Source, source, lifetime.Token);
        if (!lifetime.IsCancellationRequested) await this.RefreshAsync();
    }

    private void OnColorChanged(ColorPicker sender, ColorChangedEventArgs args)
    {
        if (this._updating) return;
        var color = args.NewColor;
        // Picker colors are serialized as hex and opacity. R=255, G=128, B=0, A=128 becomes Hex
        // "FF8000" and Opacity ≈ 0.50196.
        this._color = color == this._originalNativeColor ? this._originalColor : JsonSerializer.Serialize(new ColorValue
        {
            Hex = $"{color.R:X2}{color.G:X2}{color.B:X2}",
            Opacity = color.A / 255.0,
        }, SlidesJsonContext.Default.ColorValue);
        this.Stage(SlidesEquationProperty.Color);
    }
    private async void OnApplyColor(object sender, RoutedEventArgs args)
    {
        // The flyout hides only after a successful commit; on failure it stays open on the draft.
        if (await this.CommitAsync()) this.ColorFlyout.Hide();
    }
    private async void OnColorClosed(object? sender, object args)
    {
        // Closing the flyout commits, except during recovery, when leaving the draft is the aim.
        if (!this._recovering) await this.CommitAsync();
    }

    private async void OnCancelChanges(object sender, RoutedEventArgs args)
    {
        // Refreshes only when the editor accepts the cancel, restoring the snapshot values.
        if (this._editor?.PendingEquationDraft is { } draft && this._editor.CancelEquationDraft(draft.Snapshot))
        {
            await this.RefreshAsync();
        }
    }

    /// <summary>
    /// Records which of the three fields holds focus, if any. It is skipped during focus recovery,
    /// which restores focus itself.
    /// </summary>
    private void RememberFocusedField()
    {
        if (this._preparingFocus ||
            this._snapshot is not { } snapshot ||
            FocusManager.GetFocusedElement(this.XamlRoot) is not DependencyObject focused)
        {
            return;
        }

        foreach (var property in Enum.GetValues<SlidesEquationProperty>())
        {
            if (this.IsEquationField(focused, property))
            {
                this._focusAfterRefresh = (snapshot.ElementId, property);
                return;
            }
        }
    }

    private void FocusField(SlidesEquationProperty property)
    {
        // The posted focus is dropped if the control was detached or another refresh started
        // before it ran.
        var lifetime = this._viewLifetime;
        var readLifetime = this._readLifetime;
        UiDispatch.Post(this.DispatcherQueue, () =>
        {
            if (!ReferenceEquals(lifetime, this._viewLifetime) ||
                !ReferenceEquals(readLifetime, this._readLifetime) ||
                lifetime?.IsCancellationRequested != false) return;
            // Size targets the inner text box when found, so the caret lands in the text.
            var target = property == SlidesEquationProperty.Source ? this.SourceField
                : property == SlidesEquationProperty.Size ? this._numberInput ?? (Control)this.SizeField
                : this.ColorField;
            if (target.IsLoaded && target.IsEnabled)
            {
                target.StartBringIntoView();
                target.Focus(FocusState.Programmatic);
            }
        });
    }

    /// <summary>
    /// Opacity 0.5 gives alpha Math.Round(127.5) = 128, and Hex "FF8000" gives R=255, G=128, B=0.
    /// </summary>
    private static Windows.UI.Color ToColor(ColorValue color) => Windows.UI.Color.FromArgb(
        (byte)Math.Round(color.Opacity * 255),
        byte.Parse(color.Hex.AsSpan()[0..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
        byte.Parse(color.Hex.AsSpan()[2..4], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
        byte.Parse(color.Hex.AsSpan()[4..6], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
}
