/*
 * Edits one slide chart's title, kind, legend, series names and colors, category names and cell
 * values, all backed by the SlidesEditorViewModel in DataContext. Each refresh reads a snapshot
 * (or reuses a pending draft's snapshot) and rebuilds a grid of controls, each tagged with a
 * FieldKey and registered in _fields. Typing stages a single draft in the view model. Losing
 * focus, pressing Enter, changing a choice or closing a color flyout commits that draft and
 * refreshes. While a draft is open, moving focus to another field is cancelled and replayed after
 * the draft is committed. Async work is tied to _viewLifetime (one attach) and _readLifetime (one
 * refresh), so results that finish late for a replaced view or read are dropped.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using Windows.UI;
using GettingFocusEventArgs = Microsoft.UI.Xaml.Input.GettingFocusEventArgs;

namespace RALVALIA.App.Slides.Editor
{
    public sealed partial class SlidesChartDataEditor : UserControl
    {
        /// <summary>
        /// Names one editable value by chart property plus category and series index, with -1
        /// meaning the property uses no such index. Record equality lets separately built keys
        /// match in the dictionaries: (Value, 2, 0) is the cell in the third category row and the
        /// first series column.
        /// </summary>
        private sealed record FieldKey(SlidesChartProperty Property, int Category = -1, int Series = -1);

        /// <summary>
        /// The attached view model. Async continuations compare against it to detect that a Detach
        /// or re-Attach happened while they awaited.
        /// </summary>
        private SlidesEditorViewModel? _editor;
        /// <summary>
        /// Snapshot the grid was built from. It is null while a read is running or after a write
        /// that needs a reload, and Stage and commits refuse to act while it is null.
        /// </summary>
        private SlidesChartSnapshot? _snapshot;
        /// <summary>
        /// _viewLifetime spans one Attach to Detach. _readLifetime is linked to it and replaced by
        /// every RefreshAsync, so only the newest read may apply its result.
        /// </summary>
        private CancellationTokenSource? _viewLifetime, _readLifetime;
        /// <summary>
        /// Latest commit. While it is unfinished, CommitFieldAsync hands it back so overlapping
        /// triggers share one write, such as LostFocus and Enter, or Apply and flyout close.
        /// </summary>
        private Task<bool>? _commitTask;
        /// <summary>
        /// Completes with whether a deferred focus move succeeded. PrepareToCloseAsync and
        /// structure clicks wait for it.
        /// </summary>
        private Task<bool>? _focusTask;
        /// <summary>
        /// _updating marks writes made by this code to controls, so change handlers don't stage
        /// them. _committing blocks new edits during a write. _needsRefresh defers a reload until
        /// IsBusy turns false. _recovering marks a grid rebuilt around a pending draft.
        /// _preparingFocus covers a cancelled focus move that is being replayed.
        /// </summary>
        private bool _updating, _committing, _needsRefresh, _recovering, _preparingFocus;
        /// <summary>
        /// Field to refocus after the next refresh, paired with the chart element id so the request
        /// is ignored if another chart loads.
        /// </summary>
        private (string ElementId, FieldKey Key)? _focusAfterRefresh;
        /// <summary>
        /// A Kind or Legend change made while a focus move was being prepared, applied once the
        /// draft is closed.
        /// </summary>
        private (FieldKey Key, string Value)? _choiceAfterFocus;
        /// <summary>
        /// Last focused category and series indexes, used as the position for structure buttons.
        /// Every refresh clamps them into range.
        /// </summary>
        private int _category, _series;
        /// <summary>
        /// Maps each key to the control now showing it. Handlers compare the sender with this entry
        /// to ignore controls left over from a replaced grid.
        /// </summary>
        private readonly Dictionary<FieldKey, Control> _fields = [];
        /// <summary>
        /// Serialized ColorValue JSON per series color key. This is the value a color button
        /// reports.
        /// </summary>
        private readonly Dictionary<FieldKey, string> _colors = [];
        /// <summary>
        /// Each field's value right after refresh, in invariant form. Stage uses it to skip
        /// creating a draft when nothing changed.
        /// </summary>
        private readonly Dictionary<FieldKey, string> _displayedValues = [];
        /// <summary>
        /// Per series color key, lets FieldForTarget map focus inside a color flyout back to the
        /// color field.
        /// </summary>
        private readonly Dictionary<FieldKey, ColorPicker> _colorPickers = [];
        /// <summary>
        /// The template TextBox of each NumberBox. Its text is read directly because
        /// NumberBox.Value only updates after the box's own commit.
        /// </summary>
        private readonly Dictionary<NumberBox, TextBox> _numberInputs = [];
        /// <summary>
        /// Fields losing focus to Cancel or a structure button. Their next LostFocus skips the
        /// commit.
        /// </summary>
        private readonly HashSet<Control> _cancelFocusLoss = [];

        /// <summary>
        /// The title, kind and legend fields come from the markup and are wired once here; grid
        /// fields are wired each time they are rebuilt. GettingFocus on the whole control sees
        /// focus moving into any field.
        /// </summary>
        public SlidesChartDataEditor()
        {
            InitializeComponent();
            WireText(TitleField, new FieldKey(SlidesChartProperty.Title));
            KindField.Tag = new FieldKey(SlidesChartProperty.Kind);
            LegendField.Tag = new FieldKey(SlidesChartProperty.ShowsLegend);
            KindField.SelectionChanged += OnChoiceChanged;
            LegendField.Click += OnFlagClick;
            GettingFocus += OnGettingChartFocus;
        }

        private void OnLoaded(object sender, RoutedEventArgs args) => Attach();
        private void OnUnloaded(object sender, RoutedEventArgs args) => Detach();
        /// <summary>
        /// Detaching first drops all state tied to the old view model. Attaching only while loaded
        /// leaves the work to OnLoaded otherwise.
        /// </summary>
        private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
        {
            Detach();
            if (IsLoaded) Attach();
        }

        private void Attach()
        {
            // Does nothing when already attached or when DataContext is not the view model, so
            // repeated Loaded events are harmless.
            if (_editor is not null || DataContext is not SlidesEditorViewModel editor) return;
            _editor = editor;
            _viewLifetime = new();
            editor.PropertyChanged += OnEditorChanged;
            // The refresh is not awaited; it checks its own lifetime and returns quietly if
            // cancelled.
            RefreshAsync();
        }

        private void Detach()
        {
            if (_editor is not null) _editor.PropertyChanged -= OnEditorChanged;
            _editor = null;
            _snapshot = null;
            // Flags are reset even though awaited work may still be running. Those tasks' finally
            // blocks compare _viewLifetime and leave the new state alone.
            _commitTask = _focusTask = null;
            _committing = _needsRefresh = _recovering = _preparingFocus = false;
            _focusAfterRefresh = null;
            _choiceAfterFocus = null;
            _readLifetime?.Cancel();
            _readLifetime?.Dispose();
            _readLifetime = null;
            _viewLifetime?.Cancel();
            _viewLifetime?.Dispose();
            _viewLifetime = null;
            ClearNumberInputs();
            _fields.Clear();
            _colors.Clear();
            _displayedValues.Clear();
            _colorPickers.Clear();
            _cancelFocusLoss.Clear();
            // Disabling the host is wrapped in _updating so no handler treats the change as an
            // edit.
            _updating = true;
            FieldsHost.IsEnabled = false;
            _updating = false;
        }

        private void OnEditorChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(SlidesEditorViewModel.HasPendingChartDraft))
            {
                PendingChanges.Visibility = _editor?.HasPendingChartDraft == true ? Visibility.Visible : Visibility.Collapsed;
                // While a recovered draft is shown, the real chart is reloaded once the draft is
                // gone and no write is running.
                if (_recovering
                    && _editor?.HasPendingChartDraft != true
                    && _editor?.IsChartWritePending != true) RefreshAsync();
                return;
            }
            if (args.PropertyName == nameof(SlidesEditorViewModel.IsChartWritePending))
            {
                bool pending = _editor?.IsChartWritePending == true;
                // When a write starts with focus in a field, that field is remembered for refocus
                // after the reload. This is skipped during focus preparation, which focuses its
                // own target.
                if (pending && !_preparingFocus
                    && _snapshot is { } snapshot
                    && FocusManager.GetFocusedElement(XamlRoot) is DependencyObject focused
                    && FieldForTarget(focused) is { } completedField)
                {
                    _focusAfterRefresh = (snapshot.ElementId, completedField);
                }
                _updating = true;
                // Fields stay disabled during any chart write, during this control's own commit,
                // and until a snapshot exists.
                FieldsHost.IsEnabled = !pending && !_committing && _snapshot is not null;
                CancelChanges.IsEnabled = !pending;
                _updating = false;
                // A finished write with no draft left marks the snapshot stale. The reload waits
                // for the IsBusy branch below, once the view model reports it is no longer busy.
                if (!pending
                    && _editor?.HasPendingChartDraft != true)
                {
                    _snapshot = null;
                    _needsRefresh = true;
                    FieldsHost.IsEnabled = false;
                    return;
                }
                // A finished write that left a draft in place is reloaded now, unless this control
                // is committing, since its finally block refreshes.
                if (!pending && !_committing) RefreshAsync();
                return;
            }
            if (args.PropertyName == nameof(SlidesEditorViewModel.IsBusy)
                && _editor?.IsBusy == false && _needsRefresh && !_committing) RefreshAsync();
            else if (args.PropertyName == nameof(SlidesEditorViewModel.Summary) && !_committing
                && _editor?.HasPendingChartDraft != true) RefreshAsync();
        }

        /// <summary>
        /// Every call cancels the previous read and installs its own linked lifetime. After the
        /// await, the result is applied only if this call is still the newest read for the same
        /// editor.
        /// </summary>
        private async Task RefreshAsync()
        {
            if (_editor is not { } editor || _viewLifetime is null) return;
            _readLifetime?.Cancel();
            _readLifetime?.Dispose();
            var lifetime = CancellationTokenSource.CreateLinkedTokenSource(_viewLifetime.Token);
            _readLifetime = lifetime;
            var token = lifetime.Token;
            _needsRefresh = false;
            _snapshot = null;
            _updating = true;
            FieldsHost.IsEnabled = false;
            _updating = false;
            var pending = editor.PendingChartDraft;
            SlidesChartSnapshot? snapshot;
            // A pending draft supplies its own snapshot, so the grid shows the chart the draft was
            // made against instead of a fresh read.
            snapshot = pending?.Snapshot ?? await editor.ReadChartSnapshotAsync(token);
            if (token.IsCancellationRequested || _editor != editor || !ReferenceEquals(_readLifetime, lifetime)) return;
            _snapshot = snapshot;
            _updating = true;
            try
            {
                FieldsHost.IsEnabled = snapshot is not null && !_committing;
                // A draft being present at load time means recovery mode: only the draft's field
                // is enabled and focus loss does not commit.
                _recovering = pending is not null;
                PendingChanges.Visibility = pending is null ? Visibility.Collapsed : Visibility.Visible;
                PendingMessage.Text = pending is null
                    ? "Changes are waiting to be applied."
                    : "Fix this field or cancel changes to continue.";
                if (snapshot is null) return;
                var chart = snapshot.Chart;
                // Clamps the remembered position: with 3 categories, a stored 5 becomes 2; with no
                // categories the range is 0..0.
                _category = Math.Clamp(_category, 0, Math.Max(0, chart.Categories.Count - 1));
                _series = Math.Clamp(_series, 0, Math.Max(0, chart.Series.Count - 1));
                TitleField.Text = chart.Title;
                KindField.SelectedItem = KindField.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string?)item.Tag == chart.Kind);
                LegendField.IsChecked = chart.ShowsLegend;
                BuildGrid(chart);
                // Records what each field shows after building. Number cells read NumberBox.Text
                // here, because their inner TextBox isn't known until OnNumberLoaded, which
                // records its own value.
                foreach (var field in _fields.Values)
                {
                    if (Value(field) is { } displayedValue) _displayedValues[(FieldKey)field.Tag] = displayedValue;
                }
                // The grid is limited to 100 categories and 20 series, and keeps at least one of
                // each.
                AddCategory.IsEnabled = chart.Categories.Count < 100;
                AddSeries.IsEnabled = chart.Series.Count < 20;
                RemoveCategory.IsEnabled = chart.Categories.Count > 1;
                RemoveSeries.IsEnabled = chart.Series.Count > 1;
                ChartHint.Text = chart.Kind == "pie"
                    ? "A pie chart displays the first series. Negative values are shown as zero."
                    : "Edit values directly. Each completed edit can be undone.";
                // Draft restoration returns before any focus request, so focus goes to the draft's
                // field.
                if (pending is not null)
                {
                    RestoreDraft(pending);
                    return;
                }
                if (_focusAfterRefresh is { } focusRequest)
                {
                    _focusAfterRefresh = null;
                    // The remembered field is refocused only if the same chart element was
                    // reloaded and the key still exists.
                    if (focusRequest.ElementId == snapshot.ElementId
                        && _fields.TryGetValue(focusRequest.Key, out var focusField))
                        BringDraftIntoView(focusField);
                }
            }
            finally
            {
                _updating = false;
            }
        }

        /// <summary>
        /// Intercepts focus moving into a field when leaving is not allowed yet: the editor has
        /// unsaved edits elsewhere and no chart draft, or a chart draft is open on a different
        /// field. The move is cancelled, then replayed on the dispatcher after PrepareToCloseAsync,
        /// a refresh and any queued choice.
        /// </summary>
        private void OnGettingChartFocus(UIElement sender, GettingFocusEventArgs args)
        {
            if (_editor is not { } editor || _viewLifetime is not { } lifetime
                || args.NewFocusedElement is not DependencyObject target
                || FieldForTarget(target) is not { } targetKey) return;
            bool hasEditorEdit = editor.HasPendingEditorEdits && !editor.HasPendingChartDraft;
            bool leavesDraft = editor.PendingChartDraft is { } focusDraft
                && !Matches(targetKey, focusDraft);
            // If the move can't be cancelled it proceeds normally and nothing is scheduled.
            if ((!hasEditorEdit && !leavesDraft) || !args.TryCancel()) return;
            args.Handled = true;
            // A second intercepted move during preparation is cancelled but not replayed; the
            // first target wins.
            if (_preparingFocus) return;
            _preparingFocus = true;
            _focusAfterRefresh = null;
            var focusState = args.FocusState;
            // Continuations run asynchronously, so code awaiting _focusTask doesn't run inline
            // inside the finally below.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _focusTask = completion.Task;
            if (!DispatcherQueue.TryEnqueue(async () =>
                {
                    var succeeded = false;
                    try
                    {
                    if (lifetime.IsCancellationRequested || _editor != editor) return;
                    var prepared = await editor.PrepareToCloseAsync();
                    if (lifetime.IsCancellationRequested || _editor != editor) return;
                    await RefreshAsync();
                    if (lifetime.IsCancellationRequested || _editor != editor) return;
                    // A Kind or Legend change queued during preparation is applied only if the
                    // draft was closed successfully, against the freshly read snapshot.
                    var requestedChart = _choiceAfterFocus;
                    _choiceAfterFocus = null;
                    if (prepared && requestedChart is { } choice && _snapshot is { } snapshot
                        && !lifetime.IsCancellationRequested && _editor == editor)
                    {
                        _committing = true;
                        try
                        {
                            prepared = await editor.ApplyChartAsync(snapshot, choice.Key.Property,
                                choice.Value, choice.Key.Category, choice.Key.Series, lifetime.Token);
                        }
                        finally
                        {
                            // State is touched only if this view is still attached; otherwise a
                            // newer attach owns the flags.
                            if (ReferenceEquals(_viewLifetime, lifetime))
                            {
                                _committing = false;
                                if (!lifetime.IsCancellationRequested) await RefreshAsync();
                            }
                        }
                    }
                    // Success means closing the draft, and any queued choice, succeeded for the
                    // same editor.
                    succeeded = prepared && !lifetime.IsCancellationRequested && _editor == editor;
                    if (!succeeded || lifetime.IsCancellationRequested || _editor != editor
                        || !_fields.TryGetValue(targetKey, out var requested) || !requested.IsLoaded || !requested.IsEnabled) return;
                    // Focus for a number cell goes to its inner TextBox so typing lands in the
                    // editable text.
                    var target = (requested as NumberBox is { } number
                        && _numberInputs.TryGetValue(number, out var numberInput))
                        ? (UIElement)numberInput : requested;
                    target.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = false });
                    target.Focus(focusState);
                    // For a color key, focus may have been headed into the picker, so the button's
                    // flyout is reopened.
                    if (requested is Button { Flyout: { } flyout })
                        flyout.ShowAt(requested);
                    }
                    finally
                    {
                        // Clears the flag only for the same attach; the result is always published
                        // so waiters never hang.
                        if (ReferenceEquals(_viewLifetime, lifetime)) _preparingFocus = false;
                        completion.TrySetResult(succeeded);
                    }
                }))
            {
                // If the work can't be queued, the flag is cleared at once and waiters get false.
                _preparingFocus = false;
                completion.TrySetResult(false);
            }
        }

        /// <summary>
        /// Walks each field's subtree test in dictionary order and returns the first key that
        /// contains the target. Color pickers are checked separately because they sit in flyout
        /// content rather than under their button.
        /// </summary>
        private FieldKey? FieldForTarget(DependencyObject target)
        {
            foreach (var (key, field) in _fields)
                if (IsWithin(target, field)) return key;
            foreach (var (key, field) in _colorPickers)
                if (IsWithin(target, field)) return key;
            return null;
        }

        /// <summary>
        /// Climbs visual parents from child. A control counts as within itself.
        /// </summary>
        private static bool IsWithin(DependencyObject child, DependencyObject ancestor)
        {
            for (DependencyObject? current = child; current is not null;
                 current = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(current))
                if (current == ancestor) return true;
            return false;
        }

        /// <summary>
        /// Layout: column 0 (170 wide) holds category names, and each series gets a 150-wide
        /// column. Row 0 holds series names and colors, and category c is row c+1. The fixed fields
        /// are re-registered and re-enabled because RestoreDraft may have disabled them.
        /// </summary>
        private void BuildGrid(ChartDataValue chart)
        {
            ClearNumberInputs();
            _fields.Clear();
            _colors.Clear();
            _displayedValues.Clear();
            _colorPickers.Clear();
            _cancelFocusLoss.Clear();
            TitleField.IsEnabled = KindField.IsEnabled = LegendField.IsEnabled = true;
            _fields[(FieldKey)TitleField.Tag] = TitleField;
            _fields[(FieldKey)KindField.Tag] = KindField;
            _fields[(FieldKey)LegendField.Tag] = LegendField;
            DataGrid.Children.Clear();
            DataGrid.RowDefinitions.Clear();
            DataGrid.ColumnDefinitions.Clear();
            DataGrid.ColumnDefinitions.Add(new() { Width = new(170) });
            DataGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            DataGrid.Children.Add(new TextBlock { Text = "Category", VerticalAlignment = VerticalAlignment.Bottom });
            for (var series = 0; series < chart.Series.Count; series++)
            {
                DataGrid.ColumnDefinitions.Add(new() { Width = new(150) });
                var seriesPanel = new StackPanel { Spacing = 6 };
                TextBox seriesName = new() { Text = chart.Series[series].Name };
                var nameKey = new FieldKey(SlidesChartProperty.SeriesName, Series: series);
                WireText(seriesName, nameKey);
                Identify(seriesName, $"Series {series + 1} name", $"SlidesChartSeriesName{series}");
                _fields[nameKey] = seriesName;
                seriesPanel.Children.Add(seriesName);
                seriesPanel.Children.Add(BuildColorField(chart.Series[series].Color, series));
                Grid.SetColumn(seriesPanel, series + 1);
                DataGrid.Children.Add(seriesPanel);
            }
            for (var category = 0; category < chart.Categories.Count; category++)
            {
                DataGrid.RowDefinitions.Add(new() { Height = GridLength.Auto });
                TextBox name = new() { Text = chart.Categories[category] };
                var key = new FieldKey(SlidesChartProperty.CategoryName, Category: category);
                WireText(name, key);
                Identify(name, $"Category {category + 1}", $"SlidesChartCategory{category}");
                _fields[key] = name;
                Grid.SetRow(name, category + 1);
                DataGrid.Children.Add(name);
                for (var series = 0; series < chart.Series.Count; series++)
                {
                    NumberBox value = new()
                    {
                        Value = category < chart.Series[series].Values.Count ? chart.Series[series].Values[category] : 0,
                        ValidationMode = NumberBoxValidationMode.Disabled,
                        SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
                        Tag = new FieldKey(SlidesChartProperty.Value, category, series)
                    };
                    Identify(value, $"{chart.Series[series].Name}, {chart.Categories[category]}", $"SlidesChartCell{category}_{series}");
                    WireField(value);
                    // The inner TextBox exists only after the template loads, so it is looked up
                    // on Loaded.
                    value.Loaded += OnNumberLoaded;
                    value.Unloaded += OnNumberUnloaded;
                    _fields[(FieldKey)value.Tag] = value;
                    Grid.SetRow(value, category + 1);
                    Grid.SetColumn(value, series + 1);
                    DataGrid.Children.Add(value);
                }
            }
        }

        /// <summary>
        /// Builds a button whose flyout holds a picker and an Apply button. Picker changes stage
        /// the new JSON, and both Apply and closing the flyout commit.
        /// </summary>
        private Button BuildColorField(ColorValue value, int column)
        {
            var key = new FieldKey(SlidesChartProperty.Color, Series: column);
            _colors[key] = JsonSerializer.Serialize(value, SlidesJsonContext.Default.ColorValue);
            Button button = new() { Content = "Series color", Tag = key, HorizontalAlignment = HorizontalAlignment.Stretch };
            Identify(button, $"Series {column + 1} color", $"SlidesChartSeriesColor{column}");
            // The original native color and the original JSON are kept so that returning to the
            // starting color restores the exact source text. For example, opacity 0.5 becomes
            // alpha 128, which would serialize as about 0.50196 and look like a change.
            var originalNativeColor = ToColor(value);
            ColorPicker picker = new() { IsAlphaEnabled = true, Color = originalNativeColor };
            _colorPickers[key] = picker;
            var originalSourceColor = _colors[key];
            Identify(picker, $"Series {column + 1} color and opacity", $"SlidesChartSeriesColorPicker{column}");
            Button apply = new() { Content = "Apply color" };
            Identify(apply, $"Apply series {column + 1} color", $"SlidesChartApplySeriesColor{column}");
            StackPanel panel = new() { Spacing = 8 };
            panel.Children.Add(picker);
            panel.Children.Add(apply);
            Flyout flyout = new() { Content = panel };
            picker.ColorChanged += (_, args) =>
            {
                // Ignores picker updates made by this code and pickers belonging to a replaced
                // grid.
                if (_updating || !_fields.TryGetValue(key, out var current) || current != button) return;
                _colors[key] = args.NewColor == originalNativeColor
                    ? originalSourceColor
                    : JsonSerializer.Serialize(new ColorValue
                    {
                        Hex = $"{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}",
                        Opacity = args.NewColor.A / 255.0
                    }, SlidesJsonContext.Default.ColorValue);
                Stage(button);
            };
            // Apply closes the flyout only when the commit succeeds. Closing triggers another
            // commit request, which joins the running one while it is unfinished.
            apply.Click += async (_, _) => { if (await CommitFieldAsync(button)) flyout.Hide(); };
            flyout.Closed += async (_, _) => await CommitFieldAsync(button);
            button.Flyout = flyout;
            button.GotFocus += OnFieldGotFocus;
            _fields[key] = button;
            return button;
        }

        /// <summary>
        /// Opacity 0..1 is scaled and rounded to a byte, for example 0.5 gives 127.5, which rounds
        /// to 128. Hex is read as three two-digit pairs, so it needs at least six hex digits.
        /// </summary>
        private static Color ToColor(ColorValue color) => Color.FromArgb(
            (byte)Math.Round(color.Opacity * 255),
            byte.Parse(color.Hex.AsSpan(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(color.Hex.AsSpan(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(color.Hex.AsSpan(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));

        private static void Identify(DependencyObject control, string name, string id)
        {
            AutomationProperties.SetName(control, name);
            AutomationProperties.SetAutomationId(control, id);
        }

        private void WireText(TextBox field, FieldKey key)
        {
            field.Tag = key;
            field.TextChanged += OnTextChanged;
            WireField(field);
        }

        private void WireField(Control field)
        {
            field.GotFocus += OnFieldGotFocus;
            field.LosingFocus += OnFieldLosingFocus;
            field.LostFocus += OnFieldLostFocus;
            // Registered with handledEventsToo so Enter arrives even when the TextBox or NumberBox
            // has already handled the key.
            field.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnFieldKeyDown), true);
        }

        private void OnNumberLoaded(object sender, RoutedEventArgs args)
        {
            // Acts only for the NumberBox currently registered under its key, not for one from a
            // discarded grid.
            if (sender is not NumberBox number || number.Tag is not FieldKey key
                || !_fields.TryGetValue(key, out var current) || !ReferenceEquals(current, number)) return;
            number.ApplyTemplate();
            if (Descendants(number).OfType<TextBox>().FirstOrDefault(field => field.Name == "InputBox") is not { } input)
                return;
            // A box that loads again after unloading is not subscribed twice.
            if (_numberInputs.ContainsKey(number)) return;
            _numberInputs[number] = input;
            // The previous _updating value is saved because this can run during a refresh that
            // already set it.
            var reentrant = _updating;
            _updating = true;
            try
            {
                // Shows the value in current-culture round-trip form and records its invariant
                // form, matching what Value will later normalize to.
                input.Text = number.Value.ToString("R", CultureInfo.CurrentCulture);
                _displayedValues[key] = number.Value.ToString("R", CultureInfo.InvariantCulture);
            }
            finally { _updating = reentrant; }
            input.TextChanged += OnNumberInputChanged;
            // If the pending draft targets this cell, the draft text replaces the stored value and
            // gets focus.
            if (_editor?.PendingChartDraft is { } draft
                && number.Tag is FieldKey draftKey
                && Matches(draftKey, draft))
            {
                _updating = true;
                try { input.Text = DisplayNumberDraft(draft.Value); }
                finally { _updating = reentrant; }
                BringDraftIntoView(number);
            }
        }

        private void OnNumberUnloaded(object sender, RoutedEventArgs args)
        {
            if (sender is NumberBox { } number && _numberInputs.Remove(number, out var input))
                input.TextChanged -= OnNumberInputChanged;
        }

        private void ClearNumberInputs()
        {
            foreach (var input in _numberInputs.Values) input.TextChanged -= OnNumberInputChanged;
            _numberInputs.Clear();
        }

        /// <summary>
        /// Depth-first, parent before children, over the visual tree.
        /// </summary>
        private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            for (var index = 0; index < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); index++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, index);
                yield return child;
                foreach (var descendant in Descendants(child)) yield return descendant;
            }
        }

        private void OnTextChanged(object sender, TextChangedEventArgs args)
        {
            if (sender is Control field) Stage(field);
        }

        private void OnNumberInputChanged(object sender, TextChangedEventArgs args)
        {
            // Linear reverse lookup from the inner TextBox back to its NumberBox.
            var number = _numberInputs.FirstOrDefault(pair => pair.Value == sender).Key;
            if (number is not null) Stage(number);
        }

        /// <summary>
        /// Each control kind reports its value as text. Booleans come out as "True" or "False". A
        /// combo with no tagged selection, or an unknown control, gives null.
        /// </summary>
        private string? Value(Control field) => field switch
        {
            TextBox text => text.Text,
            NumberBox number => NormalizeNumber(
                _numberInputs.TryGetValue(number, out var editableValue) ? editableValue.Text : number.Text),
            ComboBox { SelectedItem: ComboBoxItem { Tag: string text } } => text,
            CheckBox flag => flag.IsChecked.GetValueOrDefault().ToString(CultureInfo.InvariantCulture),
            Button { Tag: FieldKey key } => _colors.GetValueOrDefault(key),
            _ => null
        };

        /// <summary>
        /// Parses in the current culture and outputs invariant round-trip text. In de-DE, "1.234,5"
        /// becomes "1234.5". Text that doesn't parse is passed through unchanged, so the draft
        /// keeps what was typed.
        /// </summary>
        private static string NormalizeNumber(string value) =>
            double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands,
                CultureInfo.CurrentCulture, out var number)
                ? number.ToString("R", CultureInfo.InvariantCulture)
                : value;

        /// <summary>
        /// The reverse direction: invariant draft text is shown in the current culture, and
        /// unparsable text is shown as is.
        /// </summary>
        private static string DisplayNumberDraft(string value) =>
            double.TryParse(value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var number)
                ? number.ToString("R", CultureInfo.CurrentCulture)
                : value;

        /// <summary>
        /// Returns false when guarded out. Returns true when the value equals what was displayed
        /// and no draft exists. Otherwise returns the view model's staging result.
        /// </summary>
        private bool Stage(Control field)
        {
            if (_updating || _committing || _snapshot is not { } snapshot || _editor is not { } editor
                || field.Tag is not FieldKey key || !_fields.TryGetValue(key, out var current)
                || !ReferenceEquals(current, field) || Value(field) is not { } value) return false;
            // Once a draft exists every change is passed on, so typing back the original value
            // still updates the draft.
            if (!editor.HasPendingChartDraft && _displayedValues.GetValueOrDefault(key) == value) return true;
            return editor.StageChartDraft(snapshot, key.Property, value, key.Category, key.Series);
        }

        private void OnFieldGotFocus(object sender, RoutedEventArgs args)
        {
            if (sender is not Control { Tag: FieldKey key }) return;
            // Only keys with an index move the remembered position; the title, kind and legend
            // leave it as is.
            if (key.Category >= 0) _category = key.Category;
            if (key.Series >= 0) _series = key.Series;
        }

        private void OnFieldLosingFocus(UIElement sender, LosingFocusEventArgs args)
        {
            // Focus heading to Cancel or a structure button must not commit first, because those
            // buttons act on the draft or run their own commit.
            if (sender is Control field
                && (ReferenceEquals(args.NewFocusedElement, CancelChanges)
                    || ReferenceEquals(args.NewFocusedElement, AddCategory)
                    || ReferenceEquals(args.NewFocusedElement, AddSeries)
                    || ReferenceEquals(args.NewFocusedElement, RemoveCategory)
                    || ReferenceEquals(args.NewFocusedElement, RemoveSeries)))
                _cancelFocusLoss.Add(field);
        }

        private async void OnFieldLostFocus(object sender, RoutedEventArgs args)
        {
            // In recovery mode focus loss never commits; the user must fix the field, press Enter,
            // or cancel.
            if (sender is not Control field || _cancelFocusLoss.Remove(field) || _recovering) return;
            // A NumberBox's LostFocus also fires when focus moves into its own parts; no commit
            // then.
            if (field is NumberBox)
            {
                DependencyObject? focused = FocusManager.GetFocusedElement(XamlRoot) as DependencyObject;
                if (focused is not null && Descendants(field).Contains(focused)) return;
            }
            await CommitFieldAsync(field);
        }

        private async void OnFieldKeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (args.Key != VirtualKey.Enter || sender is not Control field) return;
            args.Handled = true;
            // Enter commits and then returns focus to the same key in the rebuilt grid.
            await CommitFieldAsync(field, refocus: true);
        }

        private async void OnChoiceChanged(object sender, SelectionChangedEventArgs args) =>
            await CommitChoiceAsync(KindField);

        private async void OnFlagClick(object sender, RoutedEventArgs args) => await CommitChoiceAsync(LegendField);

        /// <summary>
        /// Kind and Legend commit immediately. During focus preparation the choice is queued
        /// instead. If a draft is open on another field, it is closed first and the choice applied
        /// afterwards.
        /// </summary>
        private Task<bool> CommitChoiceAsync(Control field)
        {
            // Returns true when there's nothing to do, so callers don't treat it as a failure.
            if (_updating || _committing || _editor is not { } editor || field.Tag is not FieldKey key
                || Value(field) is not { } value) return Task.FromResult(true);
            if (_preparingFocus)
            {
                _choiceAfterFocus = (key, value);
                return Task.FromResult(true);
            }
            var draft = editor.PendingChartDraft;
            return draft is null || Matches(key, draft)
                ? CommitFieldAsync(field)
                : _commitTask = CommitChoiceCoreAsync(key, value);
        }

        /// <summary>
        /// Closes the other field's draft, reads a new snapshot because that commit changed the
        /// chart, then applies the choice.
        /// </summary>
        private async Task<bool> CommitChoiceCoreAsync(FieldKey key, string value)
        {
            if (_editor is not { } editor || _viewLifetime is not { } lifetime) return false;
            _committing = true;
            _updating = true;
            FieldsHost.IsEnabled = false;
            _updating = false;
            try
            {
                if (!await editor.PrepareToCloseAsync() || lifetime.IsCancellationRequested
                    || _editor != editor) return false;
                var snapshot = await editor.ReadChartSnapshotAsync(lifetime.Token);
                return snapshot is not null && !lifetime.IsCancellationRequested && _editor == editor
                    && await editor.ApplyChartAsync(snapshot, key.Property, value,
                        key.Category, key.Series, lifetime.Token);
            }
            finally
            {
                if (ReferenceEquals(_viewLifetime, lifetime))
                {
                    _committing = false;
                    if (!lifetime.IsCancellationRequested) await RefreshAsync();
                }
            }
        }

        /// <summary>
        /// A second request, even for another field, gets the unfinished commit's task rather than
        /// starting its own.
        /// </summary>
        private Task<bool> CommitFieldAsync(Control field, bool refocus = false)
        {
            var activeCommit = _commitTask;
            if (activeCommit is not null && !activeCommit.IsCompleted) return activeCommit;
            var commit = CommitFieldCoreAsync(field, refocus);
            _commitTask = commit;
            return commit;
        }

        /// <summary>
        /// Returns true for a no-op, false if staging fails, and otherwise the commit result. After
        /// the write it reloads and, with refocus, focuses the same key in the new grid.
        /// </summary>
        private async Task<bool> CommitFieldCoreAsync(Control field, bool refocus)
        {
            if (_updating || _committing || _editor is not { } editor || _viewLifetime is not { } lifetime
                || field.Tag is not FieldKey key || _snapshot is null || !_fields.TryGetValue(key, out var current)
                || !ReferenceEquals(current, field)) return true;
            if (!Stage(field)) return false;
            // Nothing was staged because the value is unchanged, so there is nothing to write.
            if (!editor.HasPendingChartDraft) return true;
            _committing = true;
            _updating = true;
            FieldsHost.IsEnabled = false;
            _updating = false;
            try { return await editor.CommitChartDraftAsync(lifetime.Token); }
            finally
            {
                if (ReferenceEquals(_viewLifetime, lifetime))
                {
                    _committing = false;
                    if (!lifetime.IsCancellationRequested && _editor == editor)
                    {
                        await RefreshAsync();
                        if (refocus && _fields.TryGetValue(key, out var retained))
                            BringDraftIntoView(retained);
                    }
                }
            }
        }

        /// <summary>
        /// Waits for any focus replay and then any commit, and fails if either failed or if the
        /// view was re-attached meanwhile. Then any remaining draft is committed. Without a
        /// lifetime an already-cancelled token is passed.
        /// </summary>
        public async Task<bool> PrepareToCloseAsync()
        {
            var editor = _editor;
            var lifetime = _viewLifetime;
            if (_focusTask is { IsCompleted: false } activeFocus && !await activeFocus) return false;
            if (_commitTask is { IsCompleted: false } activeCommit && !await activeCommit) return false;
            if (!ReferenceEquals(editor, _editor) || !ReferenceEquals(lifetime, _viewLifetime)) return false;
            return editor is null || await editor.CommitChartDraftAsync(lifetime?.Token ?? new(true));
        }

        /// <summary>
        /// The button's string Tag names the SlidesChartProperty to apply at the last focused
        /// category and series, with an empty value. The draft is closed and a fresh snapshot read
        /// first.
        /// </summary>
        private async void OnStructureClick(object sender, RoutedEventArgs args)
        {
            if (_focusTask is { IsCompleted: false } activeFocus && !await activeFocus) return;
            if (_committing || _editor is not { } editor || _viewLifetime is not { } lifetime
                || sender is not Button { Tag: string text }
                || !Enum.TryParse<SlidesChartProperty>(text, out var property)) return;
            _committing = true;
            _updating = true;
            FieldsHost.IsEnabled = false;
            _updating = false;
            try
            {
                if (!await PrepareToCloseAsync() || lifetime.IsCancellationRequested) return;
                var snapshot = await editor.ReadChartSnapshotAsync(lifetime.Token);
                if (snapshot is null || lifetime.IsCancellationRequested || _editor != editor) return;
                // The result is not checked; the refresh in finally shows whatever state the chart
                // ended in.
                await editor.ApplyChartAsync(snapshot, property, "", _category, _series, lifetime.Token);
            }
            finally
            {
                if (ReferenceEquals(_viewLifetime, lifetime))
                {
                    _committing = false;
                    await RefreshAsync();
                }
            }
        }

        private async void OnCancelChanges(object sender, RoutedEventArgs args)
        {
            // Refreshes only if the view model accepted cancelling this draft.
            if (_editor?.PendingChartDraft is not { } draft
                || !_editor.CancelChartDraft(draft.Snapshot)) return;
            await RefreshAsync();
        }

        private static bool Matches(FieldKey key, SlidesChartDraft draft) =>
            key.Property == draft.Property && key.Category == draft.CategoryIndex && key.Series == draft.SeriesIndex;

        /// <summary>
        /// Disables every field except the draft's, writes the draft value into that one and
        /// focuses it, and disables the structure buttons, so the user can only fix or cancel the
        /// draft.
        /// </summary>
        private void RestoreDraft(SlidesChartDraft draft)
        {
            foreach (var (key, field) in _fields)
            {
                var matches = Matches(key, draft);
                field.IsEnabled = matches;
                if (!matches) continue;
                switch (field)
                {
                    case TextBox { } text:
                        text.Text = draft.Value;
                        break;
                    case NumberBox { } number:
                        number.Text = DisplayNumberDraft(draft.Value);
                        break;
                    case ComboBox { } choice:
                        choice.SelectedItem = choice.Items.OfType<ComboBoxItem>()
                            .FirstOrDefault(item => (string?)item.Tag == draft.Value);
                        break;
                    case CheckBox { } flag:
                        if (bool.TryParse(draft.Value, out var checkedState))
                            flag.IsChecked = checkedState;
                        break;
                    case Button:
                        _colors[key] = draft.Value;
                        if (_colorPickers.TryGetValue(key, out var picker))
                        {
                            try
                            {
                                var color = JsonSerializer.Deserialize(draft.Value, SlidesJsonContext.Default.ColorValue);
                                // The picker is updated only for six hex digits and a finite
                                // opacity in 0..1, which ToColor can convert. Malformed JSON
                                // leaves the picker as it was.
                                if (color?.Hex is { Length: 6 } hex
                                    && hex.All(Uri.IsHexDigit) && double.IsFinite(color.Opacity)
                                    && color.Opacity is >= 0 and <= 1)
                                {
                                    picker.Color = ToColor(color);
                                }
                            }
                            catch (JsonException) { }
                        }
                        break;
                }
                BringDraftIntoView(field);
            }
            (AddCategory.IsEnabled, AddSeries.IsEnabled, RemoveCategory.IsEnabled, RemoveSeries.IsEnabled) = (false, false, false, false);
        }

        /// <summary>
        /// Deferred to the dispatcher. Dropped if the view or the read changed in the meantime, or
        /// if the field is unloaded or disabled. Number cells focus their inner TextBox.
        /// </summary>
        private void BringDraftIntoView(Control field)
        {
            var lifetime = _viewLifetime;
            var readLifetime = _readLifetime;
            DispatcherQueue.TryEnqueue(() =>
            {
                if (!ReferenceEquals(lifetime, _viewLifetime) || !ReferenceEquals(readLifetime, _readLifetime)
                    || lifetime?.IsCancellationRequested != false
                    || !field.IsLoaded || !field.IsEnabled) return;
                var target = field is NumberBox number && _numberInputs.TryGetValue(number, out var numberInput)
                    ? (UIElement)numberInput : field;
                target.Focus(FocusState.Programmatic);
                target.StartBringIntoView();
            });
        }
    }
}
