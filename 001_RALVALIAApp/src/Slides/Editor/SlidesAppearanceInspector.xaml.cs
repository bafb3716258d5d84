/*
 * Builds and runs an inspector panel that edits the selected slide element's appearance through
 * the SlidesEditorViewModel found in DataContext: shape preset, fill and line colours and line
 * width, or media trim, playback flags and volume. Attach subscribes to the view model and starts
 * RefreshAsync, which reads a snapshot (or reuses a pending draft's) and rebuilds every field from
 * scratch; Detach cancels outstanding work and clears everything. An edited control goes to Stage,
 * which turns its value into a raw string and hands it to the view model as a draft; CommitAsync
 * or CommitDiscreteAsync then asks the view model to write it and refreshes afterwards. The flags
 * _updating, _committing, _recovering and _preparingFocus keep programmatic changes and
 * overlapping operations from staging or committing again. A per-attach lifetime token and a
 * per-read token let late async results be dropped, and focus is remembered before writes and
 * restored by a dispatcher post after the rebuild.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.UI;
using RALVALIA.App.Platform;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using Windows.System;
using UiColor = Windows.UI.Color;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlidesAppearanceInspector : UserControl
{
    /// <summary>
    /// Maps preset keys to a tooltip name and path data drawn by ShowShape in a 28 by 28 icon; a
    /// key not in the table gets a fallback outline and an "Imported:" tooltip.
    /// </summary>
    private static readonly Dictionary<string, (string Name, string Data)> ShapeFaces = new()
    {
        ["rect"] = ("Rectangle", "M4,6 L24,6 L24,22 L4,22 Z"),
        ["roundRect"] = ("Rounded rectangle", "M9,6 L19,6 A5,5 0 0 1 24,11 L24,17 A5,5 0 0 1 19,22 L9,22 A5,5 0 0 1 4,17 L4,11 A5,5 0 0 1 9,6 Z"),
        ["ellipse"] = ("Ellipse", "M4,14 A10,8 0 1 0 24,14 A10,8 0 1 0 4,14 Z"),
        ["triangle"] = ("Triangle", "M14,4 L25,23 L3,23 Z"),
        ["diamond"] = ("Diamond", "M14,3 L25,14 L14,25 L3,14 Z"),
        ["line"] = ("Line", "M3.3,22.3 L23.3,4.3 L24.7,5.7 L4.7,23.7 Z"),
        ["rightArrow"] = ("Arrow", "M3,11 L15,11 L15,5 L25,14 L15,23 L15,17 L3,17 Z")
    };

    /// <summary>
    /// The view model currently attached, null while detached; async continuations compare against
    /// it to notice that a DataContext change replaced it.
    /// </summary>
    private SlidesEditorViewModel? _editor;
    /// <summary>
    /// Snapshot the current fields were built from; Stage refuses to stage while it is null.
    /// </summary>
    private SlidesAppearanceSnapshot? _snapshot;
    /// <summary>
    /// Cancelled by Detach; each async operation captures it and only resets state or refreshes if
    /// the same instance is still current.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    /// <summary>
    /// Token of the latest RefreshAsync; a new refresh cancels the previous one, and FocusField
    /// checks it so a focus request made before a newer rebuild is dropped.
    /// </summary>
    private CancellationTokenSource? _read;
    /// <summary>
    /// The in-flight commit; CommitAsync hands it back instead of starting a second one, and the
    /// preview and replace actions wait for it first.
    /// </summary>
    private Task<bool>? _commit;
    /// <summary>
    /// One control per property, rebuilt on each refresh; handlers ignore a sender that is not the
    /// current entry for its Tag, which filters events from controls of an earlier rebuild.
    /// </summary>
    private readonly Dictionary<SlidesAppearanceProperty, Control> _fields = [];
    /// <summary>
    /// Raw value of Button-based fields: serialized ColorValue JSON for colours and the preset key
    /// for the shape button; Raw reads Button values from here.
    /// </summary>
    private readonly Dictionary<SlidesAppearanceProperty, string> _colors = [];
    /// <summary>
    /// Raw string each field showed when built, so Stage can skip staging an unchanged value when
    /// no draft is pending.
    /// </summary>
    private readonly Dictionary<SlidesAppearanceProperty, string> _displayed = [];
    /// <summary>
    /// Inner TextBox of each NumberBox template; its TextChanged stages every keystroke, and Raw
    /// reads its text rather than the box's Value.
    /// </summary>
    private readonly Dictionary<NumberBox, TextBox> _inputs = [];
    private readonly Dictionary<SlidesAppearanceProperty, ColorPicker> _pickers = [];
    /// <summary>
    /// Fields whose focus is moving to one of the action buttons; OnLostFocus skips committing each
    /// of them once.
    /// </summary>
    private readonly HashSet<Control> _skipBlur = [];
    /// <summary>
    /// True while code changes controls, so ColorChanged, Stage and CommitDiscreteAsync ignore the
    /// events this raises.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// True during a write or another action; keeps fields disabled and stops change notifications
    /// from starting refreshes mid-operation.
    /// </summary>
    private bool _committing;
    /// <summary>
    /// True when the last refresh showed a pending draft; blur and flyout-close commits are
    /// suppressed, and the draft going away triggers a refresh.
    /// </summary>
    private bool _recovering;
    /// <summary>
    /// Set when a write finishes with no draft left; the rebuild waits until IsBusy turns false.
    /// </summary>
    private bool _needsRefresh;
    /// <summary>
    /// True while a cancelled focus move waits for PrepareToCloseAsync; blocks blur commits and a
    /// second preparation.
    /// </summary>
    private bool _preparingFocus;
    /// <summary>
    /// Element id and property to focus after the next rebuild; used only if the rebuilt snapshot
    /// is for the same element.
    /// </summary>
    private (string ElementId, SlidesAppearanceProperty Property)? _focusAfterRefresh;

    public SlidesAppearanceInspector()
    {
        InitializeComponent();
        // Handled on the whole control so focus entering a field can be cancelled while other
        // edits, or a draft for a different property, are pending.
        GettingFocus += OnGettingAppearanceFocus;
    }

    private void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => Attach();

    private void OnUnloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => Detach();

    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        // Detach first so the old view model loses its subscription and all fields go; reattach
        // only when loaded, because OnLoaded attaches otherwise.
        Detach();
        if (IsLoaded) Attach();
    }

    private void Attach()
    {
        // Does nothing if already attached or if DataContext is not the editor view model, leaving
        // the inspector detached.
        if (_editor is not null || DataContext is not SlidesEditorViewModel editor) return;
        _editor = editor;
        _lifetime = new();
        editor.PropertyChanged += OnEditorChanged;
        // Not awaited; RefreshAsync drops its own result if a later refresh or a detach overtakes
        // it.
        _ = RefreshAsync();
    }

    private void Detach()
    {
        if (_editor is not null) _editor.PropertyChanged -= OnEditorChanged;
        _editor = null;
        _snapshot = null;
        _commit = null;
        // Cancelling _lifetime makes running commits and actions skip their finally-block resets
        // and refresh, since they compare against _lifetime, which is null from here; that is why
        // the flags are reset directly below.
        _read?.Cancel(); _read?.Dispose(); _read = null;
        _lifetime?.Cancel(); _lifetime?.Dispose(); _lifetime = null;
        _committing = _recovering = _needsRefresh = _preparingFocus = false;
        _focusAfterRefresh = null;
        ClearFields();
        Visibility = Visibility.Collapsed;
    }

    private void ClearFields()
    {
        // Only the number inputs carry handlers that must be removed by hand; the other controls
        // are discarded with Body's children.
        foreach (var input in _inputs.Values) input.TextChanged -= OnNumberChanged;
        _inputs.Clear();
        _fields.Clear();
        _colors.Clear();
        _displayed.Clear();
        _pickers.Clear();
        _skipBlur.Clear();
        Body.Children.Clear();
    }

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(SlidesEditorViewModel.HasPendingAppearanceDraft))
        {
            // A draft that disappears while recovering, with no write running, triggers a rebuild
            // out of the layout where only the drafted field is enabled.
            PendingChanges.Visibility = _editor?.HasPendingAppearanceDraft == true ? Visibility.Visible : Visibility.Collapsed;
            if (_recovering && _editor?.HasPendingAppearanceDraft != true && _editor?.IsAppearanceWritePending != true && !_committing)
                _ = RefreshAsync();
            return;
        }
        if (args.PropertyName == nameof(SlidesEditorViewModel.IsAppearanceWritePending))
        {
            var pending = _editor?.IsAppearanceWritePending == true;
            // Focus is remembered before the fields are disabled, since disabling the focused
            // control moves focus away.
            if (pending) RememberFocusedField();
            _updating = true;
            FieldsHost.IsEnabled = !pending && !_committing && _snapshot is not null;
            CancelChanges.IsEnabled = !pending;
            _updating = false;
            // A write that ended with no draft left makes the snapshot stale; fields stay disabled
            // and the IsBusy branch rebuilds once the view model is no longer busy.
            if (!pending && _editor?.HasPendingAppearanceDraft != true)
            {
                _snapshot = null;
                _needsRefresh = true;
                FieldsHost.IsEnabled = false;
                return;
            }
            // A write that ended with a draft still pending rebuilds into the recovery layout.
            if (!pending && !_committing) _ = RefreshAsync();
            return;
        }
        if (args.PropertyName == nameof(SlidesEditorViewModel.IsBusy))
        {
            if (_editor?.IsBusy == false && _needsRefresh && !_committing) _ = RefreshAsync();
            return;
        }
        // Selection and Format pane changes are ignored while a draft is pending or a write runs,
        // so the current layout stays in place.
        if (args.PropertyName is nameof(SlidesEditorViewModel.Summary) or nameof(SlidesEditorViewModel.IsFormatOpen)
            && !_committing && _editor?.HasPendingAppearanceDraft != true)
            _ = RefreshAsync();
    }

    /// <summary>
    /// Read a fresh snapshot (or keep the pending draft's) and rebuild the fields for it: the
    /// shape's preset, fill, line and width, or the media's trim, playback and volume.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_editor is not { } editor || _lifetime is null) return;
        // Cancelling the previous read makes its continuation bail out; the new source is linked
        // to _lifetime so Detach cancels it as well.
        _read?.Cancel();
        _read?.Dispose();
        var read = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _read = read;
        _needsRefresh = false;
        _updating = true;
        // Fields stay disabled while the read runs; _updating wraps the change as elsewhere.
        FieldsHost.IsEnabled = false;
        _updating = false;

        var pending = editor.PendingAppearanceDraft;
        // A pending draft's own snapshot is reused so the layout is built from what the draft was
        // staged against; a read happens only with the Format pane open and something selected,
        // and otherwise the inspector collapses.
        SlidesAppearanceSnapshot? snapshot = pending?.Snapshot;
        if (snapshot is null && editor.IsFormatOpen && editor.Summary.Selection.PrimaryId is not null)
        {
            try { snapshot = await editor.ReadAppearanceSnapshotAsync(read.Token); }
            catch (OperationCanceledException) { return; }
        }
        // A read that a newer refresh, a DataContext change or unloading overtook is dropped.
        if (read.IsCancellationRequested || !ReferenceEquals(_editor, editor) || !ReferenceEquals(_read, read)) return;

        _snapshot = snapshot;
        _updating = true;
        try
        {
            // Every field is rebuilt while _updating is true, so the initial values set on new
            // controls are not staged.
            ClearFields();
            Visibility = snapshot is null ? Visibility.Collapsed : Visibility.Visible;
            FieldsHost.IsEnabled = snapshot is not null && !_committing && !editor.IsAppearanceWritePending;
            // Recovery mode follows whether this rebuild shows a draft.
            _recovering = pending is not null;
            PendingChanges.Visibility = pending is null ? Visibility.Collapsed : Visibility.Visible;
            PendingMessage.Text = pending is null ? "Changes are waiting to be applied." : "Fix this field or cancel changes to continue.";
            PreviewMedia.Visibility = ChoosePoster.Visibility = snapshot?.IsMedia == true ? Visibility.Visible : Visibility.Collapsed;
            ReplaceAsset.Visibility = snapshot?.CanReplace == true ? Visibility.Visible : Visibility.Collapsed;
            ClearPoster.Visibility = snapshot is { IsMedia: true, Media.PosterAssetID: not null } ? Visibility.Visible : Visibility.Collapsed;
            if (snapshot is null) return;

            if (snapshot.CanEditShape)
            {
                AddShapeChoice(snapshot.ShapePreset!);
                _displayed[SlidesAppearanceProperty.Preset] = snapshot.ShapePreset!;
                // A missing fill or line is shown as a ColorValue with opacity zero.
                AddColor(SlidesAppearanceProperty.Fill, "Fill", snapshot.Fill ?? new ColorValue { Opacity = 0 });
                AddColor(SlidesAppearanceProperty.Stroke, "Line", snapshot.Stroke ?? new ColorValue { Opacity = 0 });
                // The JSON AddColor stored is copied, so an untouched colour compares equal in
                // Stage.
                _displayed[SlidesAppearanceProperty.Fill] = _colors[SlidesAppearanceProperty.Fill];
                _displayed[SlidesAppearanceProperty.Stroke] = _colors[SlidesAppearanceProperty.Stroke];
                Number(SlidesAppearanceProperty.StrokeWidth, "Line width", snapshot.StrokeWidth, 0, 100);
            }
            if (snapshot.IsMedia)
            {
                var media = snapshot.Media;
                // Trim times are seconds, up to a day; volume runs from 0 to 1.
                Number(SlidesAppearanceProperty.TrimStart, "Start at (seconds)", media.TrimStart, 0, 24 * 60 * 60);
                Flag(SlidesAppearanceProperty.HasTrimEnd, "End early", media.TrimEnd is not null);
                if (media.TrimEnd is { } end) Number(SlidesAppearanceProperty.TrimEnd, "End at (seconds)", end, 0, 24 * 60 * 60);
                Flag(SlidesAppearanceProperty.Autoplay, "Play automatically", media.Autoplay);
                Flag(SlidesAppearanceProperty.Loop, "Loop", media.Loop);
                Number(SlidesAppearanceProperty.Volume, "Volume", media.Volume, 0, 1);
            }

            if (pending is not null)
            {
                // While a draft is pending only its own field can be changed: fix it or cancel.
                foreach (var field in _fields) field.Value.IsEnabled = field.Key == pending.Property;
                // Check boxes and buttons get the draft's value back here; a NumberBox gets it in
                // OnNumberLoaded, because its inner TextBox exists only after its template is
                // applied.
                if (_fields.TryGetValue(pending.Property, out var drafted))
                {
                    if (drafted is CheckBox check) check.IsChecked = bool.TryParse(pending.Value, out var on) && on;
                    else if (drafted is Button) _colors[pending.Property] = pending.Value;
                }
                // FocusField posts to the dispatcher, so focus lands after the new fields are laid
                // out.
                FocusField(pending.Property);
            }
            else if (_focusAfterRefresh is { } focus)
            {
                _focusAfterRefresh = null;
                // Focus goes back only when the refresh shows the same element.
                if (focus.ElementId == snapshot.ElementId) FocusField(focus.Property);
            }
        }
        finally { _updating = false; }

        // Recording the value as invariant "R" text matches what NormalizeNumber makes of the
        // box's text: in a culture with a decimal comma, 2.5 shows as "2,5" and normalizes back to
        // "2.5", so an untouched box stages nothing.
        void Number(SlidesAppearanceProperty property, string name, double value, double minimum, double maximum)
        {
            AddNumber(property, name, value, minimum, maximum);
            _displayed[property] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Invariant "True"/"False" is the same form Raw produces for a check box.
        void Flag(SlidesAppearanceProperty property, string name, bool value)
        {
            AddFlag(property, name, value);
            _displayed[property] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    private void AddField(Control field, SlidesAppearanceProperty property, string name)
    {
        // Tag carries the property for every handler and for Raw.
        field.Tag = property;
        _fields[property] = field;
        Body.Children.Add(field);
        AutomationProperties.SetName(field, name);
        AutomationProperties.SetAutomationId(field, "SlidesAppearance" + property);
        // Registered with handledEventsToo so Enter reaches OnFieldKeyDown even when the inner
        // control marks the key handled.
        field.AddHandler(KeyDownEvent, new KeyEventHandler(OnFieldKeyDown), true);
        field.LosingFocus += OnLosingFocus;
        field.LostFocus += OnLostFocus;
    }

    private void AddNumber(SlidesAppearanceProperty property, string name, double value, double minimum, double maximum)
    {
        // With validation disabled the box does not rewrite what was typed, so the text from its
        // inner TextBox is what gets staged.
        var box = new NumberBox
        {
            Header = name,
            Minimum = minimum,
            Maximum = maximum,
            Value = value,
            ValidationMode = NumberBoxValidationMode.Disabled,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden
        };
        AddField(box, property, name);
        // The inner TextBox can only be found once the template exists, hence the Loaded hook.
        box.Loaded += OnNumberLoaded;
    }

    private void AddFlag(SlidesAppearanceProperty property, string name, bool value)
    {
        var box = new CheckBox { Content = name, IsChecked = value };
        AddField(box, property, name);
        box.Click += OnFlagClick;
    }

    private void AddShapeChoice(string preset)
    {
        var button = new Button {HorizontalAlignment = HorizontalAlignment.Left, Width = 48, Height = 40, Padding = new Thickness(0)};
        // The preset key is kept in _colors because Raw reads every Button field from there.
        _colors[SlidesAppearanceProperty.Preset] = preset;
        ShowShape(button, preset);
        var grid = new SlidesShapeGrid();
        var flyout = new Flyout {Content = grid};
        button.Flyout = flyout;
        AddField(button, SlidesAppearanceProperty.Preset, "Shape preset");
        grid.ShapeChosen += async (_, chosen) =>
        {
            // A choice from a grid whose button an earlier rebuild replaced is ignored.
            if (!_fields.TryGetValue(SlidesAppearanceProperty.Preset, out var current) || current != button) return;
            _colors[SlidesAppearanceProperty.Preset] = chosen;
            ShowShape(button, chosen);
            flyout.Hide();
            // Picking a shape is a single action, so it commits at once rather than waiting for a
            // blur.
            await CommitDiscreteAsync(button);
        };
    }

    private static void ShowShape(Button button, string preset)
    {
        var known = ShapeFaces.TryGetValue(preset, out var face);
        // An unknown preset gets a generic outline instead of its own shape.
        var data = known ? face.Data : "F0 M4,6 H24 V22 H4 Z M6,8 V20 H22 V8 Z";
        try
        {
            button.Content = new PathIcon
            {
                Data = (Microsoft.UI.Xaml.Media.Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Microsoft.UI.Xaml.Media.Geometry), data),
                Width = 28, Height = 28
            };
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidCastException or FormatException or System.Runtime.InteropServices.COMException)
        {
            button.Content = new FontIcon {Glyph = "\uE7C3", FontSize = 20};
        }
        ToolTipService.SetToolTip(button, known ? face.Name : "Imported: " + preset);
    }

    private void AddColor(SlidesAppearanceProperty property, string name, ColorValue source)
    {
        var color = ToColor(source);
        var summary = ColorTile(property, color);
        var button = new Button {Content = summary, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 48, Height = 36};
        ToolTipService.SetToolTip(button, name);
        var original = JsonSerializer.Serialize(source, SlidesJsonContext.Default.ColorValue);
        _colors[property] = original; // The control reports canonical twenty-four bit colour; an opacity-only adjustment must retain the original palette hex.
        // The picker sits in a flyout, outside the visual tree under the button, which is why
        // RememberFocusedField checks _pickers separately.
        var picker = new ColorPicker {IsAlphaEnabled = true, Color = color};
        _pickers[property] = picker;
        AutomationProperties.SetName(picker, name + " color and opacity");
        var apply = new Button {Content = "Apply color"};
        AutomationProperties.SetName(apply, "Apply " + name.ToLowerInvariant() + " color");
        var panel = new StackPanel {Spacing = 8};
        panel.Children.Add(picker);
        panel.Children.Add(apply);
        var flyout = new Flyout {Content = panel};
        button.Flyout = flyout;
        AddField(button, property, name);
        picker.ColorChanged += (_, args) =>
        {
            // Ignores changes made while controls are being set up and events from a picker whose
            // button was replaced.
            if (_updating || !_fields.TryGetValue(property, out var current) || current != button) return;
            var selected = args.NewColor;
            // Returning to the starting colour restores the original JSON, so nothing new is
            // staged; any other colour becomes a six-digit hex plus opacity A/255, e.g. R 255, G
            // 0, B 128, A 128 gives Hex "FF0080" and opacity about 0.502.
            _colors[property] = selected == color
                ? original
                : JsonSerializer.Serialize(new ColorValue {Hex = $"{selected.R:X2}{selected.G:X2}{selected.B:X2}", Opacity = selected.A / 255.0}, SlidesJsonContext.Default.ColorValue);
            button.Content = ColorTile(property, selected);
            // Every picker change stages a draft; the write happens on Apply or when the flyout
            // closes.
            Stage(button);
        };
        // The flyout closes only when the commit succeeded, leaving the picker open otherwise.
        apply.Click += async (_, _) => { if (await CommitAsync(button)) flyout.Hide(); };
        // Closing the flyout also commits, except in recovery mode; after Apply's commit the
        // refresh has replaced the button, so this call fails Stage's current-field check and does
        // nothing.
        flyout.Closed += async (_, _) => { if (!_recovering) await CommitAsync(button); };
    }

    private static Border ColorTile(SlidesAppearanceProperty property, UiColor color)
    {
        var brush = new Microsoft.UI.Xaml.Media.SolidColorBrush(color);
        var tile = new Border {Width = 30, Height = 20, CornerRadius = new CornerRadius(4)};
        // Shadow colour is drawn as a thick border over a faint grey fill; every other colour
        // fills the tile with a thin grey edge.
        if (property == SlidesAppearanceProperty.ShadowColor)
        {
            tile.BorderBrush = brush;
            tile.BorderThickness = new Thickness(4);
            tile.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(UiColor.FromArgb(34, 128, 128, 128));
        }
        else
        {
            tile.Background = brush;
            tile.BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(UiColor.FromArgb(153, 128, 128, 128));
            tile.BorderThickness = new Thickness(1);
        }
        return tile;
    }

    private void OnNumberLoaded(object? sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // Events from a box that a newer rebuild replaced are ignored.
        if (sender is not NumberBox box || box.Tag is not SlidesAppearanceProperty property || !_fields.TryGetValue(property, out var current) || current != box) return;
        // Forces the template so its parts can be searched right away.
        box.ApplyTemplate();
        // TryAdd keeps a second Loaded on the same box from attaching the TextChanged handler
        // twice.
        if (Descendants(box).OfType<TextBox>().FirstOrDefault(value => value.Name == "InputBox") is not { } input || !_inputs.TryAdd(box, input)) return;
        var was = _updating;
        // The previous _updating value is restored rather than cleared, because Loaded may run
        // while a rebuild already holds it.
        _updating = true;
        // A draft for this property is shown as its invariant text converted to the current
        // culture; otherwise the box's Value is shown.
        try { input.Text = _editor?.PendingAppearanceDraft is { } draft && draft.Property == property ? DisplayNumber(draft.Value) : box.Value.ToString("R", System.Globalization.CultureInfo.CurrentCulture); } finally { _updating = was; }
        input.TextChanged += OnNumberChanged;
        // The drafted field is focused once its input exists.
        if (_editor?.PendingAppearanceDraft is { } pendingFocus && pendingFocus.Property == property) FocusField(property);
    }

    private void OnNumberChanged(object? sender, TextChangedEventArgs args)
    {
        // Finds the NumberBox by its inner TextBox; each keystroke stages the text.
        var field = _inputs.FirstOrDefault(pair => pair.Value == sender).Key;
        if (field is not null) Stage(field);
    }

    /// <summary>
    /// Produces the string a field would stage; a NumberBox gives normalized text, buttons give
    /// their _colors entry, and any other control gives null, which Stage rejects.
    /// </summary>
    private string? Raw(Control field) => field switch
    {
        NumberBox box => NormalizeNumber(_inputs.TryGetValue(box, out var input) ? input.Text : box.Text),
        CheckBox check => (check.IsChecked == true).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Slider slider => slider.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
        Button button and { Tag: SlidesAppearanceProperty property } => _colors.GetValueOrDefault(property),
        _ => null
    };

    /// <summary>
    /// Parses in the current culture, allowing thousands separators, and writes invariant
    /// round-trip text: in en-US, "1,000.5" becomes "1000.5"; text that does not parse is staged as
    /// typed.
    /// </summary>
    private static string NormalizeNumber(string raw) =>
        double.TryParse(raw, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out var value)
            ? value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            : raw;

    /// <summary>
    /// Reverse of NormalizeNumber for display: invariant "1000.5" shows as "1000,5" in a culture
    /// with a decimal comma.
    /// </summary>
    private static string DisplayNumber(string raw) =>
        double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value.ToString("R", System.Globalization.CultureInfo.CurrentCulture)
            : raw;

    private bool Stage(Control field)
    {
        // Rejects staging while controls are being set up or a write runs, and for fields that are
        // not the current control for their property.
        if (_updating || _committing || _editor is not { } editor || _snapshot is not { } snapshot
            || field.Tag is not SlidesAppearanceProperty property || !_fields.TryGetValue(property, out var current) || !ReferenceEquals(current, field)
            || Raw(field) is not { } raw) return false;
        // True means nothing blocks a commit: either the value is unchanged with no draft pending,
        // or the view model accepted the draft; with a draft pending even an unchanged value is
        // staged.
        return (!editor.HasPendingAppearanceDraft && _displayed.GetValueOrDefault(property) == raw)
               || editor.StageAppearanceDraft(snapshot, property, raw);
    }

    private void OnLosingFocus(UIElement sender, LosingFocusEventArgs args)
    {
        if (sender is not Control field || args.NewFocusedElement is not DependencyObject target) return;
        // Moving to an action button skips the blur commit, because those buttons deal with any
        // draft themselves.
        if (ReferenceEquals(target, CancelChanges) || ReferenceEquals(target, ReplaceAsset)
            || ReferenceEquals(target, ChoosePoster) || ReferenceEquals(target, ClearPoster) || ReferenceEquals(target, PreviewMedia)) _skipBlur.Add(field);
    }

    private async void OnLostFocus(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        if (sender is not Control field || _skipBlur.Remove(field) || _recovering || _preparingFocus) return;
        // Focus moving inside the field, e.g. into a NumberBox's inner TextBox, is not treated as
        // leaving it.
        if (FocusManager.GetFocusedElement(XamlRoot) is DependencyObject focused && IsWithin(focused, field)) return;
        await CommitAsync(field);
    }

    private async void OnFieldKeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Key != VirtualKey.Enter || sender is not Control field) return;
        // Enter commits and asks for focus to come back after the rebuild, so editing can go on.
        args.Handled = true;
        await CommitAsync(field, true);
    }

    private async void OnSliderReleased(object sender, PointerRoutedEventArgs args)
    {
        // Commits once the pointer is released rather than on every value change.
        if (sender is Control field) await CommitAsync(field, true);
    }

    private async void OnSliderKeyUp(object sender, KeyRoutedEventArgs args)
    {
        if (sender is Control field && args.Key is VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down
            or VirtualKey.Home or VirtualKey.End or VirtualKey.PageUp or VirtualKey.PageDown)
            await CommitAsync(field, true);
    }

    private async void OnFlagClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // A check box toggle is a single action and commits at once.
        if (sender is Control field) await CommitDiscreteAsync(field);
    }

    /// <summary>
    /// Later calls share a running commit, so Enter followed by the blur it causes writes only
    /// once.
    /// </summary>
    private Task<bool> CommitAsync(Control field, bool refocus = false) =>
        _commit is { IsCompleted: false } ? _commit : _commit = CommitCoreAsync(field, refocus);

    private async Task<bool> CommitCoreAsync(Control field, bool refocus)
    {
        // A field that cannot be staged reports failure without writing.
        if (!Stage(field) || _editor is not { } editor || _lifetime is not { } lifetime
            || field.Tag is not SlidesAppearanceProperty property) return false;
        // No draft after staging means the value equals what was shown, so there is nothing to
        // write.
        if (!editor.HasPendingAppearanceDraft) return true;
        RememberFocusedField();
        _committing = true;
        _updating = true;
        FieldsHost.IsEnabled = false;
        _updating = false;
        try { return await editor.CommitAppearanceDraftAsync(lifetime.Token); }
        finally
        {
            // Skipped after Detach or a reattach, which reset the state themselves.
            if (ReferenceEquals(_lifetime, lifetime))
            {
                _committing = false;
                if (!lifetime.IsCancellationRequested)
                {
                    // The rebuild shows what was written before focus is restored.
                    await RefreshAsync();
                    if (refocus) FocusField(property);
                }
            }
        }
    }

    private async Task CommitDiscreteAsync(Control field)
    {
        if (_updating || _committing || _editor is not { } editor || _lifetime is not { } lifetime
            || field.Tag is not SlidesAppearanceProperty property || Raw(field) is not { } raw
            || !_fields.TryGetValue(property, out var current) || !ReferenceEquals(current, field)) return;
        // With no draft, or a draft for this same property, the ordinary draft commit is used.
        if (editor.PendingAppearanceDraft is not { } draft || draft.Property == property)
        {
            await CommitAsync(field, true);
            return;
        }
        // Another property's draft is pending: the view model settles it through
        // PrepareToCloseAsync, a fresh snapshot is read, and this value is applied directly
        // without a draft; a false result or a detach abandons the change.
        _committing = true;
        _updating = true;
        FieldsHost.IsEnabled = false;
        _updating = false;
        try
        {
            if (!await editor.PrepareToCloseAsync() || lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor)) return;
            var latest = await editor.ReadAppearanceSnapshotAsync(lifetime.Token);
            if (latest is null || lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor)) return;
            await editor.ApplyAppearanceAsync(latest, property, raw, lifetime.Token);
        }
        finally
        {
            if (ReferenceEquals(_lifetime, lifetime))
            {
                _committing = false;
                if (!lifetime.IsCancellationRequested) await RefreshAsync();
            }
        }
    }

    private void OnGettingAppearanceFocus(UIElement sender, GettingFocusEventArgs args)
    {
        if (_editor is not { } editor || _lifetime is not { } lifetime || args.NewFocusedElement is not DependencyObject target) return;
        SlidesAppearanceProperty? destination = null;
        // Finds which field, if any, the focus is entering.
        foreach (var field in _fields)
            if (IsWithin(target, field.Value))
            {
                destination = field.Key;
                break;
            }
        if (destination is not { } key) return;
        // Focus is held back only when the view model has unsaved edits other than an appearance
        // draft, or a draft exists for a different property.
        var hasOtherEdits = editor.HasPendingEditorEdits && !editor.HasPendingAppearanceDraft;
        var switchingProperty = editor.PendingAppearanceDraft is { } pendingDraft && pendingDraft.Property != key;
        // If the focus move cannot be cancelled it proceeds unchanged.
        if ((!hasOtherEdits && !switchingProperty) || !args.TryCancel()) return;
        args.Handled = true;
        // One preparation at a time; further focus attempts are cancelled but start nothing new.
        if (_preparingFocus) return;
        _preparingFocus = true;
        _focusAfterRefresh = null;
        // After the view model settles, a rebuild runs and the requested field is focused; if
        // posting fails, the flag is cleared at once.
        if (!UiDispatch.Post(DispatcherQueue, async () =>
            {
                try
                {
                    if (!await editor.PrepareToCloseAsync() || lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor)) return;
                    await RefreshAsync();
                    if (!lifetime.IsCancellationRequested) FocusField(key);
                }
                finally
                {
                    // A detach or reattach has already reset the flag for a new lifetime.
                    if (ReferenceEquals(_lifetime, lifetime)) _preparingFocus = false;
                }
            })) _preparingFocus = false;
    }

    private async void OnPreviewMedia(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        if (_committing || _editor is not { } editor || _lifetime is not { } lifetime || XamlRoot is not { } root) return;
        _committing = true;
        // _committing stays set while the dialog is open, so editor notifications do not rebuild
        // the fields underneath it.
        FieldsHost.IsEnabled = false;
        try
        {
            // A running commit is waited for first, and a failed one cancels the preview.
            if (_commit is { IsCompleted: false } commit && !await commit) return;
            if (!await editor.PrepareToCloseAsync() || lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor)) return;
            var latest = await editor.ReadAppearanceSnapshotAsync(lifetime.Token);
            if (latest is not { IsMedia: true } || lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor) || XamlRoot != root) return;
            // The size follows the window within fixed bounds: a 1000 by 600 window gives 760 by
            // 440, and a 500-wide window gives width 400.
            var content = new SlidesAppearanceMediaPreview(editor, latest)
            {
                Width = Math.Min(760, Math.Max(320, root.Size.Width - 100)),
                Height = Math.Min(540, Math.Max(320, root.Size.Height - 160))
            };
            var preview = new ContentDialog
            {
                XamlRoot = root,
                Title = "Preview and Trim Media",
                CloseButtonText = "Done",
                Content = content,
                RequestedTheme = ActualTheme
            };
            preview.Resources["ContentDialogMaxWidth"] = Math.Max(320, Math.Min(850, root.Size.Width - 48));
            AutomationProperties.SetAutomationId(preview, "SlidesMediaPreviewDialog");
            // The dialog stays open while its content reports it cannot close yet; the deferral
            // holds the close until that check finishes.
            preview.Closing += async (_, closing) =>
            {
                var deferral = closing.GetDeferral();
                try { if (!await content.PrepareToCloseAsync()) closing.Cancel = true; }
                finally { deferral.Complete(); }
            };
            await DialogFit.ShowFittedAsync(preview);
        }
        finally
        {
            if (ReferenceEquals(_lifetime, lifetime))
            {
                _committing = false;
                if (!lifetime.IsCancellationRequested) await RefreshAsync();
            }
        }
    }

    private async void OnReplaceAsset(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => await ReplaceAsync(false);

    private async void OnChoosePoster(object sender, Microsoft.UI.Xaml.RoutedEventArgs args) => await ReplaceAsync(true);

    private async Task ReplaceAsync(bool poster)
    {
        if (_committing || _editor is not { } editor || _lifetime is not { } lifetime) return;
        _committing = true;
        FieldsHost.IsEnabled = false;
        try
        {
            // Like the preview: wait for a running commit, let the view model settle, then act on
            // a freshly read snapshot.
            if (_commit is { IsCompleted: false } commit && !await commit) return;
            if (!await editor.PrepareToCloseAsync() || lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor)) return;
            var latest = await editor.ReadAppearanceSnapshotAsync(lifetime.Token);
            if (latest is null || lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor)) return;
            await editor.ReplaceAppearanceAssetAsync(latest, poster, lifetime.Token);
        }
        finally
        {
            if (ReferenceEquals(_lifetime, lifetime))
            {
                _committing = false;
                if (!lifetime.IsCancellationRequested) await RefreshAsync();
            }
        }
    }

    private async void OnClearPoster(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        if (_committing || _editor is not { } editor || _lifetime is not { } lifetime) return;
        _committing = true;
        FieldsHost.IsEnabled = false;
        try
        {
            if (!await editor.PrepareToCloseAsync() || lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor)) return;
            var latest = await editor.ReadAppearanceSnapshotAsync(lifetime.Token);
            if (latest is null || lifetime.IsCancellationRequested || !ReferenceEquals(_editor, editor)) return;
            // Writes the poster property directly through ApplyAppearanceAsync, with no draft,
            // after the same settle-and-read steps.
            await editor.ApplyAppearanceAsync(latest, SlidesAppearanceProperty.MediaPoster, "", lifetime.Token);
        }
        finally
        {
            if (ReferenceEquals(_lifetime, lifetime))
            {
                _committing = false;
                if (!lifetime.IsCancellationRequested) await RefreshAsync();
            }
        }
    }

    private async void OnCancelChanges(object sender, Microsoft.UI.Xaml.RoutedEventArgs args)
    {
        // The draft's own snapshot goes back to the view model; the fields are rebuilt only if the
        // cancel succeeded.
        if (_editor?.PendingAppearanceDraft is { } draft && _editor.CancelAppearanceDraft(draft.Snapshot))
            await RefreshAsync();
    }

    private void RememberFocusedField()
    {
        // Skipped while a focus preparation runs, since that path sets focus itself.
        if (_preparingFocus || _snapshot is not { } snapshot
            || FocusManager.GetFocusedElement(XamlRoot) is not DependencyObject focused) return;
        foreach (var field in _fields)
            if (IsWithin(focused, field.Value) || (_pickers.TryGetValue(field.Key, out var picker) && IsWithin(focused, picker)))
            {
                _focusAfterRefresh = (snapshot.ElementId, field.Key);
                return;
            }
    }

    private void FocusField(SlidesAppearanceProperty property)
    {
        // The lifetime and read current at the request are captured; the posted action drops the
        // request if either has been replaced, or if the field is missing, not loaded or disabled.
        var lifetime = _lifetime;
        var read = _read;
        UiDispatch.Post(DispatcherQueue, () =>
        {
            if (!ReferenceEquals(_lifetime, lifetime) || !ReferenceEquals(_read, read)
                || lifetime?.IsCancellationRequested != false || !_fields.TryGetValue(property, out var field)
                || !field.IsLoaded || !field.IsEnabled) return;
            // A NumberBox is focused through its inner TextBox so typing goes straight into it.
            var target = field is NumberBox box && _inputs.TryGetValue(box, out var input) ? (UIElement)input : field;
            target.StartBringIntoView(new Microsoft.UI.Xaml.BringIntoViewOptions {AnimationDesired = false});
            target.Focus(FocusState.Programmatic);
        });
    }

    private static bool IsWithin(DependencyObject child, DependencyObject ancestor)
    {
        // Walks visual parents from the child, which includes the element itself.
        for (DependencyObject? current = child; current is not null;
             current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current))
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        // Depth-first, each child before its own descendants.
        for (var i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var descendant in Descendants(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Opacity is scaled to a byte and rounded, e.g. 0.5 gives 127.5, which Math.Round's
    /// round-half-to-even turns into 128; the first six Hex characters are read as red, green and
    /// blue pairs.
    /// </summary>
    private static UiColor ToColor(ColorValue color) => UiColor.FromArgb(
        (byte)Math.Round(color.Opacity * 255),
        byte.Parse(color.Hex.AsSpan(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
        byte.Parse(color.Hex.AsSpan(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture),
        byte.Parse(color.Hex.AsSpan(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture));
}
