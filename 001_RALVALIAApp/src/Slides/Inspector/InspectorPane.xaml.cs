/*
 * Builds the inspector's controls in code from a SlidesInspectorViewModel. Each model
 * PropertyChanged runs Render, which derives a structural key from the selection and the model's
 * feature flags and rebuilds the panel only when that key changes; otherwise it just re-reads
 * values through the registered refresh callbacks. Builder helpers each create one control and
 * register a value refresh, a busy-state enablement rule and, for text, number and colour fields,
 * a pending commit that FlushPendingAsync runs before a command. A render generation counter
 * captured by every handler turns events from controls of an earlier build into no-ops. The pane
 * runs either in full with its tab strip, or as a supplemental view pinned to one tab and part
 * whose Details section follows ShowDetails.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;
using Windows.System;
using Windows.UI.Core;
using WinColor = Windows.UI.Color;

namespace RALVALIA.App.Slides.Inspector;

public sealed partial class InspectorPane : UserControl
{
    /// <summary>Settle period after a pointer release, installed as the auxiliary panes' default.</summary>
    private static readonly TimeSpan FormatOpenSettle = TimeSpan.FromMilliseconds(350);

    /// <summary>
    /// Callbacks that copy model values into the controls of the current build; run at the end of
    /// every Render and cleared whenever the tree is rebuilt.
    /// </summary>
    private readonly List<Action> _refreshControls = [];
    /// <summary>
    /// Callbacks that set enabled or read-only state from IsBusy and the edit flags; run on every
    /// Render and on their own when only IsBusy changes.
    /// </summary>
    private readonly List<Action> _refreshAvailability = [];

    /// <summary>Each pausable field as (control, commit), for focus-moving command flushes.
    /// Entries leave on render, so a departed control can never commit into an unrelated
    /// selection.</summary>
    private readonly List<(Control Control, Func<Task<bool>> Commit)> _scalarCommits = [];

    /// <summary>Colour gestures whose flyout is open.</summary>
    private readonly HashSet<object> _openColorGestures = [];
    /// <summary>
    /// Model currently subscribed to; only Connect changes it, so the PropertyChanged subscription
    /// always follows this field.
    /// </summary>
    private SlidesInspectorViewModel? _model;
    /// <summary>
    /// Structural key of the last build; null forces the next Render to rebuild even if the model's
    /// state is unchanged.
    /// </summary>
    private string? _renderKey;
    /// <summary>
    /// True only while Render runs. IsCurrent reports false then, so SelectionChanged, ValueChanged
    /// and ColorChanged events raised by Render's own writes into controls are not sent back to the
    /// model.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Incremented on each rebuild and when the model goes away; every handler captures it at build
    /// time and acts only while it still matches.
    /// </summary>
    private long _renderGeneration;

    /// <summary>
    /// Caller-supplied content placed in the panel when the Builds tab is shown.
    /// </summary>
    private FrameworkElement? _buildsContent;

    /// <summary>Host's View menu shows or hides the Details section.</summary>
    private bool _showDetails = true;

    /// <summary>
    /// Details panel of the last supplemental Element build. It is replaced on that kind of rebuild
    /// and cleared only when the model is lost, so ApplyDetails may still reach a panel from an
    /// earlier build.
    /// </summary>
    private StackPanel? _details;
    /// <summary>
    /// Whether the supplemental Element build put any rows directly in Controls, outside the
    /// details panel.
    /// </summary>
    private bool _hasDefaultRows;

    public InspectorPane()
    {
        InitializeComponent();
        // The item order must match the SlidesInspectorTab values, because Render and OnTabChanged
        // cast between the index and the enum directly.
        InspectorTabs.ItemsSource = new[] { "Slide", "Element", "Builds" };
        DataContextChanged += OnDataContextChanged;
        Unloaded += OnUnloaded;
        // Unloaded disconnects and Loaded reconnects, so a pane that is removed and re-added
        // rebuilds against the model it then has.
        Loaded += OnLoaded;
        // The pane's pointer probe and settle period apply unless the host installed its own.
        SlidesAuxiliaryPanesViewModel.DefaultPointerIsDown ??= MouseButtonIsDown;
        // A zero settle period counts as unset; any nonzero value already installed stays.
        if (SlidesAuxiliaryPanesViewModel.DefaultSettleAfterRelease == TimeSpan.Zero)
            SlidesAuxiliaryPanesViewModel.DefaultSettleAfterRelease = FormatOpenSettle;
    }

    /// <summary>
    /// When true, the tab strip is hidden, SupplementalTab and SupplementalPart choose the content,
    /// model.Tab is never written, and Loaded does not call BeginPresentation.
    /// </summary>
    public bool SupplementalOnly { get; set; }
    public SlidesInspectorTab SupplementalTab { get; set; }
    public InspectorPart SupplementalPart { get; set; }

    /// <summary>
    /// Host's View menu shows or hides the Details section.
    /// </summary>
    public bool ShowDetails
    {
        get => _showDetails;
        set
        {
            // Skipping an unchanged value avoids re-applying visibility to the details panel and
            // the pane.
            if (_showDetails == value) return;
            _showDetails = value;
            ApplyDetails();
        }
    }
    /// <summary>
    /// Content shown in the Builds tab.
    /// </summary>
    public FrameworkElement? BuildsContent
    {
        get => _buildsContent;
        // Clearing the key forces a rebuild, so new content replaces the old even when nothing in
        // the model has changed.
        set { _buildsContent = value; _renderKey = null; Render(); }
    }

    /// <summary>
    /// Commits every pending field before a command is applied. Focus inside a pane field
    /// is moved to the tabs first; false from any commit aborts the command.
    /// </summary>
    public async Task<bool> FlushPendingAsync()
    {
        // Works on a snapshot: a commit can change the model and run Render, which clears
        // _scalarCommits while the loop is still going.
        var pending = _scalarCommits.ToArray();
        // Moving focus out of a field first starts that field's LostFocus commit. The commit
        // delegates return a still-running pending task instead of starting another, so the field
        // is not written twice at once.
        if (pending.Any(entry => ContainsFocus(entry.Control)))
            InspectorTabs.Focus(FocusState.Programmatic);
        // Commits run one at a time in build order. The first false result stops the loop, leaves
        // the remaining fields unflushed, and tells the caller not to apply its command.
        foreach (var (_, commit) in pending)
            if (!await commit()) return false;
        return true;
    }


    private void OnLoaded(object sender, RoutedEventArgs args)
    {
        // Only the full pane starts presentation on the model; supplemental instances just
        // connect.
        if (!SupplementalOnly && DataContext is SlidesInspectorViewModel model)
            model.BeginPresentation();
        Connect(DataContext as SlidesInspectorViewModel);
    }

    /// <summary>True while the left or right mouse button is down.</summary>
    private static bool MouseButtonIsDown() =>
        InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.LeftButton).HasFlag(CoreVirtualKeyStates.Down)
        || InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.RightButton).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Connecting null unsubscribes and empties the panel through Render's no-model branch.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs args) => Connect(null);

    private void OnDataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
        => Connect(args.NewValue as SlidesInspectorViewModel);

    /// <summary>
    /// Unsubscribes from the previous model first, so a replaced model can no longer run Render on
    /// this pane. The key is reset so that even reconnecting the same model rebuilds the tree.
    /// </summary>
    private void Connect(SlidesInspectorViewModel? model)
    {
        if (_model is not null) _model.PropertyChanged -= OnModelChanged;
        _model = model;
        if (_model is not null) _model.PropertyChanged += OnModelChanged;
        _renderKey = null;
        Render();
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A busy flip changes only enablement. It skips the key computation and the value refresh,
        // so focused edits are left alone.
        if (args.PropertyName == nameof(SlidesInspectorViewModel.IsBusy))
        {
            foreach (var refresh in _refreshAvailability) refresh();
            return;
        }
        // Any other change may alter structure or values; Render decides which from the key.
        Render();
    }

    private void OnTabChanged(object sender, SelectionChangedEventArgs args)
    {
        // Render's own SelectedIndex assignment raises this event while _updating is set, and
        // supplemental panes never drive the tab.
        if (SupplementalOnly || _updating) return;
        // Index -1, which means no selection, is ignored, as is anything past the three tabs.
        if (_model is { } model && InspectorTabs.SelectedIndex is >= 0 and < 3)
            model.Tab = (SlidesInspectorTab)InspectorTabs.SelectedIndex;
    }

    /// <summary>
    /// Rebuilds the control tree when the structural key differs from the last one; otherwise it
    /// only refreshes values. Availability is refreshed in both cases.
    /// </summary>
    private void Render()
    {
        if (_model is not { } model)
        {
            // Bumping the generation makes handlers of the discarded controls, including ones
            // still awaiting, stop acting.
            _renderGeneration++;
            Controls.Children.Clear();
            _details = null;
            _hasDefaultRows = false;
            _refreshControls.Clear();
            _refreshAvailability.Clear();
            _scalarCommits.Clear();
            _openColorGestures.Clear();
            return;
        }
        _updating = true;
        try
        {
            // A supplemental pane shows its fixed tab whatever tab the model is on.
            var visibleTab = SupplementalOnly ? SupplementalTab : model.Tab;
            InspectorTabs.Visibility = SupplementalOnly ? Visibility.Collapsed : Visibility.Visible;
            InspectorTabs.SelectedIndex = (int)visibleTab;
            // For example, slide "s1" with element "e7" on the Element tab with one selected
            // object gives a key starting "s1:e7:Element:1:True:…". Editing a value such as X
            // leaves the key intact, so only the refresh callbacks run.
            var key = $"{model.Slide?.Id}:{model.Element?.SourceId}:{visibleTab}:{model.SelectedCount}:{model.HasText}:{model.HasEquation}:{model.HasChart}:{model.HasShape}:{model.HasTable}:{model.HasMedia}";
            key += $":{model.CanEditPosition}:{model.CanUngroup}:{model.HasPicture}:{model.CanReplaceAsset}:{model.Kind}";
            // On the Slide tab, each object's id and lock flag are appended, so adding, removing,
            // reordering or locking an object rebuilds the list, including its lock icons.
            if (visibleTab == SlidesInspectorTab.Slide)
                key += string.Join(";", model.Objects.Select(element => $"{element.SourceId}:{element.Locked}"));
            // The whole tree is rebuilt here, and every callback and commit list is reset with it,
            // so no entry outlives its control.
            if (_renderKey != key)
            {
                _renderGeneration++;
                Controls.Children.Clear();
                _refreshControls.Clear();
                _refreshAvailability.Clear();
                _scalarCommits.Clear();
                _openColorGestures.Clear();
                _renderKey = key;
                switch (visibleTab)
                {
                    case SlidesInspectorTab.Slide:
                        // The supplemental Slide view is just the object list, without the slide
                        // settings.
                        if (SupplementalOnly) AddObjectList(model); else AddSlideControls(model);
                        break;
                    case SlidesInspectorTab.Element:
                        if (SupplementalOnly)
                        {
                            var details = new StackPanel { Spacing = 16 };
                            // Text controls are built unless only the Arrange part was requested.
                            if (model.HasText && SupplementalPart != InspectorPart.Arrange)
                            {
                                // Tables and shapes get the whole text set inside a collapsible
                                // Text section within details. Other kinds keep the toolbar and
                                // size row directly in Controls as default rows, and put family,
                                // weight, editor and links in details.
                                if (model.Kind is SlidesInspectorKind.Table or SlidesInspectorKind.Shape)
                                    AddTextControls(model, Disclosure("Text", details));
                                else
                                    AddTextControls(model, Controls, details);
                            }
                            // Arrange controls need a single element and are skipped when only the
                            // Text part was requested.
                            if (model.Element is not null && SupplementalPart != InspectorPart.Text)
                                AddArrangeControls(model, Disclosure("Arrange", details));
                            // Counted before details is added, so this reflects only rows placed
                            // directly in Controls.
                            _hasDefaultRows = Controls.Children.Count > 0;
                            _details = details;
                            // An empty details panel is not added, so it adds no space to the
                            // panel.
                            if (details.Children.Count > 0) Controls.Children.Add(details);
                        }
                        else AddElementControls(model);
                        break;
                    case SlidesInspectorTab.Builds:
                        // The same content instance is reused on every Builds render.
                        if (_buildsContent is not null) Controls.Children.Add(_buildsContent); break;
                }
                // The host's View menu tracks _details once per structural render — ApplyDetails
                // is cheap, so it runs whether or not the section flipped this time.
                if (SupplementalOnly && visibleTab == SlidesInspectorTab.Element) ApplyDetails();
            }
            // Availability changes more often than our key. Refreshing enablement cannot move
            // keyboard focus, so an in-progress number/text edit keeps its cursor.
            foreach (var refresh in _refreshControls) refresh();
            foreach (var refresh in _refreshAvailability) refresh();
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// Applies ShowDetails to the supplemental details panel and sets the whole pane's visibility.
    /// For example, with no default rows and Details off, the pane collapses; with Details on and a
    /// non-empty panel, it is shown.
    /// </summary>
    private void ApplyDetails()
    {
        var details = _details;
        if (details is null) return;
        details.Visibility = _showDetails ? Visibility.Visible : Visibility.Collapsed;
        // Default-visible rows keep the pane shown even with Details off.
        Visibility = _hasDefaultRows || (_showDetails && details.Children.Count > 0)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Builds the Slide tab: title, background, time target, visibility toggle and the object list.
    /// </summary>
    private void AddSlideControls(SlidesInspectorViewModel model)
    {
        // With no slide, only the prompt is shown.
        if (!model.HasSlide)
        {
            Copy(Controls, "Add a slide to begin.");
            return;
        }
        var heading = Heading(Controls, model.Heading);
        // The heading is refreshed in place, because the slide's heading can change without
        // changing the key.
        _refreshControls.Add(() => heading.Text = model.Heading);
        Copy(Controls, "Title");
        Field(Controls, "Slide title", () => model.Slide?.Title ?? "", model.RenameSlideAsync);
        // The background source picker is shown disabled; only the observed background colour
        // is editable.
        Copy(Controls, "Background");
        Choice(Controls, "Background source", new[] { "Theme", "Colour", "Image" }, null, null).IsEnabled = false;
        // A colour picker appears only when the model reports a background colour. The getter
        // falls back to the colour captured at build time if the model later reports none.
        if (model.BackgroundColor is { } background)
            Color(Controls, "Slide background colour", () => model.BackgroundColor ?? background, model.SetBackgroundAsync);
        else Action(Controls, "Choose background image…", null);
        // The time target runs from 1 to 28800 seconds, which is eight hours, and its header shows
        // the "s" suffix.
        Number(Controls, "Time target", () => model.TargetSeconds, model.SetTargetSecondsAsync, 1, 28800, suffix: "s");
        Toggle(Controls, "Skip during presentation", () => model.Slide?.Hidden == true, model.SetHiddenAsync);
        Action(Controls, "Masters and layouts…", null);
        AddObjectList(model);
    }

    private void AddObjectList(SlidesInspectorViewModel model)
    {
        // The count is part of the heading text, which is not refreshed; a change in the number of
        // objects changes the key and rebuilds this list instead.
        Heading(Controls, $"Objects · {model.Objects.Count}");
        var list = new StackPanel { Spacing = 4 };
        Controls.Children.Add(list);
        foreach (var element in model.Objects)
        {
            var name = model.ObjectName(element);
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var label = new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap, MaxLines = 2 };
            content.Children.Add(label);
            // Locked objects get an icon after their name.
            if (element.Locked) content.Children.Add(new FontIcon { Glyph = "\uE72E" });
            var button = new ToggleButton { Content = content, IsChecked = model.IsSelected(element), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetName(button, $"Select {name}");
            // A press captured just before a re-render retires here, so it cannot select
            // through a stale list.
            var generation = _renderGeneration;
            button.Click += async (_, _) => { if (IsCurrent(generation)) await model.SelectObjectAsync(element.SourceId); };
            // Selection buttons are disabled while the model is busy.
            _refreshAvailability.Add(() => button.IsEnabled = !model.IsBusy);
            _refreshControls.Add(() =>
            {
                // Looks the object up again by SourceId, ignoring case, so a rename updates the
                // label and accessible name without a rebuild. The checked state is re-read from
                // the model on each refresh.
                var current = model.Objects.FirstOrDefault(candidate => string.Equals(candidate.SourceId, element.SourceId, StringComparison.OrdinalIgnoreCase));
                if (current is not null)
                {
                    label.Text = model.ObjectName(current);
                    AutomationProperties.SetName(button, $"Select {label.Text}");
                }
                button.IsChecked = model.IsSelected(element);
            });
            list.Children.Add(button);
        }
        Copy(Controls, "Objects are listed from front to back. Shift-click the canvas to select several.", true);
    }

    /// <summary>
    /// Builds the Element tab. Sections are chosen from the model's Has* flags, and each flag is
    /// part of the render key.
    /// </summary>
    private void AddElementControls(SlidesInspectorViewModel model)
    {
        var element = model.Element;
        // With nothing selected, only the hint is shown.
        if (element is null) { Copy(Controls, "Select an object on the canvas, or choose one in the Slide tab.", true); return; }
        var heading = Heading(Controls, model.ElementHeading);
        _refreshControls.Add(() => heading.Text = model.ElementHeading);
        Field(Controls, "Object name", () => model.Element?.Name ?? "", model.RenameObjectAsync);
        // An equation takes precedence over text. An element that carries text but is not editable
        // as text gets an empty, disabled box in its place.
        if (model.HasEquation) AddEquationControls(model);
        else if (model.HasText) AddTextControls(model, Controls);
        else if (element.Text is not null)
        {
            var editor = new TextBox { IsEnabled = false, AcceptsReturn = true, MinHeight = 150 };
            AutomationProperties.SetName(editor, "Selected element rich text");
            Controls.Children.Add(editor);
        }
        if (model.HasChart)
        {
            // Chart editing is not a model mutation here, so its controls are shown disabled.
            Action(Controls, "Edit chart data…", null);
            Choice(Controls, "Chart", new[] { "Bar", "Line", "Pie" }, null, null).IsEnabled = false;
            Toggle(Controls, "Show legend", () => model.Element?.Chart?.ShowsLegend == true, null);
        }
        if (model.HasTable)
        {
            Action(Controls, "Edit table…", null);
            // Shows the table's row and column counts from its row heights and column widths;
            // Table is taken as non-null whenever HasTable is set.
            Copy(Controls, $"{element.Table!.RowHeights.Count} rows × {element.Table.ColumnWidths.Count} columns", true);
        }
        if (model.HasShape) AddShapeControls(model);
        if (model.HasMedia) AddMediaControls(model);
        // Replace is enabled only when CanReplaceAsset holds, and the button label says media or
        // picture to match the element. Placeholders get a disabled Replace button.
        if (model.HasPicture) Action(Controls, model.HasMedia ? "Replace media…" : "Replace picture…", model.CanReplaceAsset ? () => model.ReplaceAsync(false) : null);
        else if (element.Kind == "placeholder") Action(Controls, "Replace…", null);
        // PDF pages get an explanation and a text-extraction button that is shown disabled.
        if (element.PdfPage is not null)
        {
            Copy(Controls, "The PDF page is one vector picture. Extract its text as editable overlays; drawings stay in the page.", true);
            Action(Controls, "Make text editable", null);
        }

        // Position and size are frame mutations gated by CanEditPosition, in a collapsible
        // section so they do not crowd the rest of the element options.
        var position = Disclosure("Position and size");
        // X and Y may be from -100000 to 100000, while W and H have a minimum of 1 and fall back
        // to 1 when the element is gone. The enabled state is read once at build time, and
        // CanEditPosition is in the key, so a change to it rebuilds the section.
        Number(position, "X", () => model.Element?.Frame.X ?? 0, value => model.SetCoordinateAsync("X", value), -100000, 100000, model.CanEditPosition);
        Number(position, "Y", () => model.Element?.Frame.Y ?? 0, value => model.SetCoordinateAsync("Y", value), -100000, 100000, model.CanEditPosition);
        Number(position, "W", () => model.Element?.Frame.Width ?? 1, value => model.SetCoordinateAsync("W", value), 1, 100000, model.CanEditPosition);
        Number(position, "H", () => model.Element?.Frame.Height ?? 1, value => model.SetCoordinateAsync("H", value), 1, 100000, model.CanEditPosition);
        // Rotation has no range limit.
        Number(position, "Rotation", () => model.Element?.Rotation ?? 0, model.SetRotationAsync, double.MinValue, double.MaxValue, model.CanEditPosition);
        AddArrangeControls(model, Disclosure("Arrange"));
        var accessibility = Disclosure("Accessibility and links");
        // Alternative text uses a multi-line field with its own placeholder instead of the title.
        Field(accessibility, "Alternative text", () => model.Element?.AltText ?? "", model.SetAltTextAsync, multiline: true, placeholder: "Alt text: describe this object");
        Field(accessibility, "Hyperlink", () => model.Element?.Hyperlink ?? "", model.SetHyperlinkAsync);
        Copy(accessibility, "Alt text is read by VoiceOver when this object is selected.", true);
        // The lock toggle sits outside every collapsible section, so it stays visible.
        Toggle(Controls, "Lock position", () => model.Element?.Locked == true, model.SetLockedAsync);
    }

    /// <summary>
    /// Builds the LaTeX source field, preset buttons, size and colour for an equation element.
    /// </summary>
    private void AddEquationControls(SlidesInspectorViewModel model)
    {
        Heading(Controls, "LaTeX equation");
        Field(Controls, "LaTeX equation source", () => model.Element?.Math?.Latex ?? "", model.SetEquationAsync, multiline: true);
        Copy(Controls, "Use superscripts, subscripts, Greek letters and fractions. Unsupported commands remain visible in the preview.", true);
        var row = Row(Controls);
        // Each preset replaces the whole equation source and does not insert at the caret.
        Action(row, "α + β", () => model.SetEquationAsync("\\alpha + \\beta"));
        Action(row, "Fraction", () => model.SetEquationAsync("\\frac{a}{b}"));
        Action(row, "Sum", () => model.SetEquationAsync("\\sum_{i=1}^{n} x_i"));
        // Size is limited to 6 through 300 and shows 42 when the element has no math.
        Number(Controls, "Size", () => model.Element?.Math?.FontSize ?? 42, model.SetEquationSizeAsync, 6, 300);
        // The colour picker appears only when the equation has a colour.
        if (model.Element?.Math?.Color is { } color)
            Color(Controls, "Equation color", () => model.Element?.Math?.Color ?? color, model.SetEquationColorAsync);
    }

    /// <summary>
    /// Shape kind is shown disabled; fill and border each get a picker when the model has a colour,
    /// or a disabled button otherwise.
    /// </summary>
    private void AddShapeControls(SlidesInspectorViewModel model)
    {
        // The shape kind picker is shown disabled: the model does not swap shape kinds.
        Choice(Controls, "Shape", new[] { "Rectangle", "Rounded rectangle", "Ellipse", "Triangle", "Arrow", "Line" }, null, null).IsEnabled = false;
        if (model.FillColor is { } fill)
            Color(Controls, "Fill", () => model.FillColor ?? fill, model.SetShapeFillAsync);
        else Action(Controls, "Fill", null);
        if (model.BorderColor is { } border)
            Color(Controls, "Border", () => model.BorderColor ?? border, model.SetShapeBorderAsync);
        else Action(Controls, "Border", null);
        // Border width is limited to 0 through 100.
        Number(Controls, "Border width", () => model.BorderWidth, model.SetBorderWidthAsync, 0, 100);
    }

    /// <summary>
    /// Media playback rows are placeholders, and every one except the poster button is disabled.
    /// </summary>
    private void AddMediaControls(SlidesInspectorViewModel model)
    {
        Heading(Controls, "Media playback");
        Action(Controls, "Preview and trim…", null);
        // Media facts the model does not project yet are shown as disabled placeholders rather
        // than defaults a command would silently apply.
        Number(Controls, "Start (seconds)", () => double.NaN, null, 0, 86400, false);
        Toggle(Controls, "Set end time", () => false, null);
        Toggle(Controls, "Autoplay", () => false, null);
        Toggle(Controls, "Loop", () => false, null);
        // Volume from 0 to 1, disabled.
        var volume = new Slider { Header = "Volume" };
        volume.Minimum = 0; volume.Maximum = 1;
        volume.IsEnabled = false;
        AutomationProperties.SetName(volume, "Volume");
        Controls.Children.Add(volume);
        // The poster button is enabled only when CanSetPoster held at build time.
        Action(Controls, "Choose poster image…", model.CanSetPoster ? () => model.ReplaceAsync(true) : null);
        Copy(Controls, "Preview and trim plays this media locally. Playback in presentation is not yet available.", true);
    }

    /// <summary>
    /// Builds the alignment grid, distribute, group, order and duplicate controls into the given
    /// panel.
    /// </summary>
    private void AddArrangeControls(SlidesInspectorViewModel model, StackPanel parent)
    {
        var grid = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        for (var index = 0; index < 3; index++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        var names = new[] { "Left", "Center", "Right", "Top", "Middle", "Bottom" };
        // Buttons fill a 2×3 grid with the row at index / 3 and the column at index % 3; for
        // example "Top" at index 3 lands in row 1, column 0. The lowercased title becomes the
        // alignment value, so "Middle" sends "middle".
        for (var index = 0; index < names.Length; index++)
        {
            var title = names[index];
            // A null parent leaves the button unattached, so it can be placed in the grid cell
            // here.
            var button = Action(null, title, () => model.AlignAsync(title.ToLowerInvariant()));
            Grid.SetRow(button, index / 3); Grid.SetColumn(button, index % 3); grid.Children.Add(button);
        }
        parent.Children.Add(grid);
        Copy(parent, model.AlignHelp, true);
        var distribution = Row(parent);
        // Distribute and group buttons are enabled only when the model allowed them at build time,
        // and they are also disabled while busy.
        Action(distribution, "Distribute ↔", model.CanDistribute ? () => model.DistributeAsync("horizontal") : null);
        Action(distribution, "Distribute ↕", model.CanDistribute ? () => model.DistributeAsync("vertical") : null);
        var grouping = Row(parent);
        Action(grouping, "Group", model.CanGroup ? model.GroupAsync : null);
        Action(grouping, "Ungroup", model.CanUngroup ? model.UngroupAsync : null);
        // The Order menu is built by hand, not through Action, so its busy enablement is
        // registered separately.
        var order = new DropDownButton { Content = "Order" };
        _refreshAvailability.Add(() => order.IsEnabled = !model.IsBusy);
        AutomationProperties.SetName(order, "Order");
        var flyout = new MenuFlyout();
        var orderNames = new[] { "Bring to front", "Bring forward", "Send backward", "Send to back" };
        // Parallel to orderNames: the label at an index is sent as the value at the same index.
        var values = new[] { "front", "forward", "backward", "back" };
        for (var index = 0; index < orderNames.Length; index++)
        {
            var value = values[index];
            var item = new MenuFlyoutItem { Text = orderNames[index] };
            AutomationProperties.SetName(item, orderNames[index]);
            var generation = _renderGeneration;
            // Each menu item captures the generation, so a click on a menu from a replaced build
            // does nothing.
            item.Click += async (_, _) => { if (IsCurrent(generation)) await model.OrderAsync(value); };
            flyout.Items.Add(item);
        }
        order.Flyout = flyout;
        var transform = Row(parent);
        transform.Children.Add(order);
        Action(transform, "Duplicate", model.DuplicateAsync);
    }

    private TextBlock Heading(StackPanel parent, string text)
    {
        // Section headings take the SlidesSectionStyle resource from the pane's own resources.
        var block = new TextBlock { Text = text, Style = (Style)Resources["SlidesSectionStyle"] };
        parent.Children.Add(block);
        return block;
    }
    private void Copy(StackPanel parent, string text, bool secondary = false)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // Secondary copy switches to the SlidesSecondaryTextStyle resource.
        if (secondary) block.Style = (Style)Resources["SlidesSecondaryTextStyle"];
        parent.Children.Add(block);
    }
    private static StackPanel Row(StackPanel parent)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        parent.Children.Add(row);
        return row;
    }
    /// <summary>
    /// Adds a collapsible section to the parent (or the pane) and returns its content panel.
    /// </summary>
    private StackPanel Disclosure(string title, StackPanel? parent = null)
    {
        var content = new StackPanel { Spacing = 8, Padding = new Thickness(0, 7, 0, 0) };
        var expander = new Expander { Header = title, Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(expander, title);
        (parent ?? Controls).Children.Add(expander);
        return content;
    }
    /// <summary>
    /// Creates a stretched button, optionally adds it to a panel, and returns it. A null action
    /// leaves it disabled for good; otherwise it is enabled only while the model is not busy.
    /// </summary>
    private Button Action(StackPanel? parent, string title, Func<Task<bool>>? act)
    {
        var button = new Button { Content = title, IsEnabled = act is not null, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(button, title);
        var generation = _renderGeneration;
        // Clicks from a stale build are ignored, and the action's bool result is discarded.
        if (act is not null) button.Click += async (_, _) => { if (IsCurrent(generation)) await act(); };
        _refreshAvailability.Add(() => button.IsEnabled = act is not null && _model?.IsBusy != true);
        parent?.Children.Add(button);
        return button;
    }
    /// <summary>
    /// Text field that commits on focus loss or on a flush, and only when its text differs from the
    /// model's.
    /// </summary>
    private void Field(StackPanel parent, string title, Func<string> get, Func<string, Task<bool>> set, bool multiline = false, string? placeholder = null)
    {
        var box = new TextBox { Text = get(), PlaceholderText = placeholder ?? title, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 80 : 0 };
        AutomationProperties.SetName(box, title);
        var generation = _renderGeneration;
        Task<bool>? pending = null;
        // If an earlier commit is still running, that same task is returned. Otherwise set runs
        // only for a current build with changed text, and an unchanged or stale field counts as a
        // successful commit. The result is stored in pending either way.
        _scalarCommits.Add((box, () => pending is not null && !pending.IsCompleted ? pending : pending = IsCurrent(generation) && box.Text != get() ? set(box.Text) : Task.FromResult(true)));
        box.LostFocus += async (_, _) => await (pending is not null && !pending.IsCompleted ? pending : pending = IsCurrent(generation) && box.Text != get() ? set(box.Text) : Task.FromResult(true));
        // A focused field keeps the user's typing instead of being overwritten by the model.
        _refreshControls.Add(() => { if (!ContainsFocus(box)) box.Text = get(); });
        // A focused field stays enabled while busy, so disabling it cannot pull focus away
        // mid-edit.
        _refreshAvailability.Add(() => box.IsEnabled = _model?.IsBusy != true || ContainsFocus(box));
        parent.Children.Add(box);
    }
    /// <summary>
    /// Number field with the same commit and refresh scheme as Field. It is disabled when there is
    /// no setter or when enabled is false.
    /// </summary>
    private void Number(StackPanel parent, string title, Func<double> get, Func<double, Task<bool>>? set, double minimum, double maximum, bool enabled = true, string? suffix = null)
    {
        var box = new NumberBox { Header = suffix is null ? title : $"{title} · {suffix}", Value = get(), Minimum = minimum, Maximum = maximum, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact, IsEnabled = enabled && set is not null };
        // The time target's accessible name spells out its unit.
        AutomationProperties.SetName(box, title == "Time target" ? "Seconds" : title);
        var generation = _renderGeneration;
        Task<bool>? pending = null;
        // Compares with double.Equals, under which NaN equals NaN, so a blank box against a NaN
        // model value counts as unchanged and sends nothing.
        _scalarCommits.Add((box, () => pending is not null && !pending.IsCompleted ? pending : pending = IsCurrent(generation) && set is not null && !box.Value.Equals(get()) ? set(box.Value) : Task.FromResult(true)));
        box.LostFocus += async (_, _) => await (pending is not null && !pending.IsCompleted ? pending : pending = IsCurrent(generation) && set is not null && !box.Value.Equals(get()) ? set(box.Value) : Task.FromResult(true));
        _refreshControls.Add(() => { if (!ContainsFocus(box)) box.Value = get(); });
        _refreshAvailability.Add(() => box.IsEnabled = enabled && set is not null && (_model?.IsBusy != true || ContainsFocus(box)));
        parent.Children.Add(box);
    }
    /// <summary>
    /// Checkbox that sends each click to the model at once, with no pending commit.
    /// </summary>
    private void Toggle(StackPanel parent, string title, Func<bool> get, Func<bool, Task<bool>>? set)
    {
        var box = new CheckBox { Content = title, IsChecked = get(), IsEnabled = set is not null };
        AutomationProperties.SetName(box, title);
        var generation = _renderGeneration;
        box.Click += async (_, _) => { if (IsCurrent(generation) && set is not null) await set(box.IsChecked == true); };
        // The checked state is re-read unconditionally on every refresh, so it always shows the
        // model's value, not the last click.
        _refreshControls.Add(() => box.IsChecked = get());
        _refreshAvailability.Add(() => box.IsEnabled = set is not null && _model?.IsBusy != true);
        parent.Children.Add(box);
    }
    /// <summary>
    /// Combo box without a value refresh of its own; callers that need one set SelectedItem in
    /// their own refresh, and during Render those selection events are blocked by IsCurrent.
    /// </summary>
    private ComboBox Choice(StackPanel parent, string title, string[] items, string? selected, Func<string, Task<bool>>? set)
    {
        var box = new ComboBox { Header = title, ItemsSource = items, SelectedItem = selected, HorizontalAlignment = HorizontalAlignment.Stretch, IsEnabled = set is not null };
        AutomationProperties.SetName(box, title);
        var generation = _renderGeneration;
        box.SelectionChanged += async (_, _) => { if (IsCurrent(generation) && set is not null && box.SelectedItem is string value) await set(value); };
        _refreshAvailability.Add(() => box.IsEnabled = set is not null && _model?.IsBusy != true);
        parent.Children.Add(box);
        return box;
    }
    /// <summary>
    /// Colour picker in a flyout. An open flyout is one gesture that commits its final colour
    /// on close; the colour comparer drops a no-change commit.
    /// </summary>
    private void Color(StackPanel parent, string title, Func<ColorValue> get, Func<ColorValue, Task<bool>> set)
    {
        var picker = new ColorPicker { Color = NativeColor(get()), IsAlphaEnabled = true, IsMoreButtonVisible = false };
        AutomationProperties.SetName(picker, title);
        var flyout = new Flyout { Content = picker };
        var button = new Button { Content = new FontIcon { Glyph = "\uE790", FontSize = 16 }, Flyout = flyout };
        ToolTipService.SetToolTip(button, title);
        AutomationProperties.SetName(button, title);
        var generation = _renderGeneration;
        var gesture = new SlidesGestureCommit<ColorValue>(set, SlidesColorComparer.Instance);
        // Starts the gesture from the model's current colour, ignoring a second Opened and any
        // flyout from an earlier build.
        flyout.Opened += (_, _) =>
        {
            if (gesture.IsOpen || !IsCurrent(generation)) return;
            gesture.Begin(get());
            _openColorGestures.Add(gesture);
        };
        // Only an open gesture is ended. After a rebuild, the staged colour is abandoned rather
        // than written to the new selection.
        flyout.Closed += async (_, _) =>
        {
            if (!gesture.IsOpen) return;
            _openColorGestures.Remove(gesture);
            if (IsCurrent(generation)) await gesture.EndAsync();
            else gesture.Abandon(); // a new document/selection owns this question now
        };
        // Changes made while the flyout is open are staged; outside a gesture they commit at once.
        picker.ColorChanged += async (_, args) =>
        {
            if (!IsCurrent(generation)) return;
            gesture.Stage(new ColorValue { Hex = $"{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}", Opacity = args.NewColor.A / 255d });
            if (!gesture.IsOpen) await gesture.CommitAsync();
        };
        // A flush commits whatever is staged, and a stale picker reports success without writing.
        _scalarCommits.Add((picker, () => IsCurrent(generation) ? gesture.CommitAsync() : Task.FromResult(true)));
        _refreshAvailability.Add(() => button.IsEnabled = _model?.IsBusy != true);
        // An untouched, closed picker follows the model; an open one keeps the in-progress edit.
        _refreshControls.Add(() => { if (!gesture.IsOpen && !ContainsFocus(picker)) picker.Color = NativeColor(get()); });
        parent.Children.Add(button);
    }
    /// <summary>
    /// False during Render and for any generation other than the latest build.
    /// </summary>
    private bool IsCurrent(long generation) => !_updating && generation == _renderGeneration;

    /// <summary>Whether keyboard focus is inside the control's visual tree.</summary>
    private static bool ContainsFocus(FrameworkElement control)
    {
        if (control.XamlRoot is null) return false;
        for (DependencyObject? element = FocusManager.GetFocusedElement(control.XamlRoot) as DependencyObject; element is not null; element = VisualTreeHelper.GetParent(element))
            if (ReferenceEquals(element, control)) return true;
        return false;
    }

    /// <summary>
    /// Parses hex as RGB; unparsable text gives black at the requested opacity. For example,
    /// "FF8000" at opacity 0.5 gives A=128, R=255, G=128, B=0. Opacity is clamped to the range 0 to
    /// 1, and the byte casts keep only the low 24 bits for the colour.
    /// </summary>
    private static WinColor NativeColor(ColorValue value)
    {
        if (!uint.TryParse(value.Hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)) rgb = 0;
        return WinColor.FromArgb((byte)Math.Round(Math.Clamp(value.Opacity, 0, 1) * 255),
            (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }

    private async void OnPreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Only Ctrl shortcuts are handled, and only while a model is connected.
        if (_model is not { } model || !InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down)) return;
        // Undo/redo first flush the pane's pending fields, so the command sees the last edit.
        var shift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
        if (args.Key is VirtualKey.Z or VirtualKey.Y)
        {
            // Marked handled before the await, so the key does not route on while the flush runs.
            args.Handled = true;
            if (!await FlushPendingAsync()) return; // the failed settle surfaced a model error
            // Ctrl+Y and Ctrl+Shift+Z redo; Ctrl+Z undoes.
            if (args.Key is VirtualKey.Y || (args.Key == VirtualKey.Z && shift)) await model.RedoAsync();
            else await model.UndoAsync();
        }
    }

    /// <summary>
    /// Builds the rich-text editor and its formatting controls. Toolbar and size go in host;
    /// family, weight, editor and links go in details, which defaults to host. The full pane also
    /// gets paragraph choices in host. Locals below are shared by the nested functions and
    /// callbacks of this one build.
    /// </summary>
    private void AddTextControls(SlidesInspectorViewModel model, StackPanel host, StackPanel? details = null)
    {
        details ??= host;
        var generation = _renderGeneration;
        var words = new RichEditBox { AcceptsReturn = true, MinHeight = 150, MaxHeight = 240, IsReadOnly = !model.CanEditText, IsSpellCheckEnabled = false, IsTextPredictionEnabled = false, TextWrapping = TextWrapping.Wrap };
        AutomationProperties.SetName(words, "Selected element rich text");
        // Last editor selection, recorded by SelectionChanged and used as the range for toolbar
        // formatting.
        var selectionStart = 0;
        var selectionLength = 0;
        // TextModel whose run formatting was last painted into the editor; the same instance is
        // not painted again.
        TextModel? lastModel = null;
        // Last text known to match between editor and model, so TextChanged events caused by
        // SetText are not staged back.
        var synced = "";
        words.PreviewKeyDown += OnEditorKeyDown;
        var toolbar = Row(host);
        toolbar.Spacing = 4;
        // The button content is replaced by a styled letter, while the accessible name keeps the
        // full word set by Action.
        var bold = Action(toolbar, "Bold", () => FormatTextAsync(SlidesInspectorTextFormat.Bold)); bold.Content = new TextBlock { Text = "B", FontWeight = FontWeights.Bold };
        var italic = Action(toolbar, "Italic", () => FormatTextAsync(SlidesInspectorTextFormat.Italic)); italic.Content = new TextBlock { Text = "I", FontStyle = Windows.UI.Text.FontStyle.Italic };
        var underline = Action(toolbar, "Underline", () => FormatTextAsync(SlidesInspectorTextFormat.Underline)); underline.Content = new TextBlock { Text = "U", TextDecorations = Windows.UI.Text.TextDecorations.Underline };
        foreach (var button in new[] { bold, italic, underline }) { button.MinWidth = 40; button.Padding = new Thickness(8, 5, 8, 6); }
        // Initial family and size come from the first run, or from the typing run when the text
        // has no runs.
        var run = model.TextModel?.Runs.FirstOrDefault() ?? model.TextModel?.TypingRun;
        // The colour getter falls back from the first run's colour, to the theme foreground, to a
        // default ColorValue.
        Color(toolbar, "Text color", () => model.TextModel?.Runs.FirstOrDefault()?.Color ?? model.TextModel?.Theme.Foreground ?? new ColorValue(),
            color => FormatTextAsync(SlidesInspectorTextFormat.Color, color: color));
        var family = new TextBox { Text = run?.FontFamily ?? model.TextModel?.Theme.FontFamily ?? "", PlaceholderText = "Font family", HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(family, "Font family");
        // Last family sent to the model; a commit is sent only when the text box differs from it.
        var appliedFamily = family.Text;
        family.KeyDown += async (_, key) =>
        {
            if (key.Key != VirtualKey.Enter) return;
            key.Handled = true;
            await FlushFamilyAsync(true);
        };
        // Enter and focus loss both apply a changed family; an unchanged one returns at the guard.
        family.LostFocus += async (_, _) => await FlushFamilyAsync(false);
        // Font size is limited to 1 through 1000 and defaults to 28.
        var size = new NumberBox { Value = run?.FontSize ?? 28, Minimum = 1, Maximum = 1000, Width = 124, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline };
        AutomationProperties.SetName(size, "Font size in points");
        size.ValueChanged += async (_, args) =>
        {
            // Ignores Render's own assignments, a cleared box (NaN) and no-op changes; refocus is
            // off, so the number box keeps focus.
            if (!IsCurrent(generation) || !double.IsFinite(args.NewValue) || args.NewValue == args.OldValue) return;
            await FormatTextAsync(SlidesInspectorTextFormat.Size, size: args.NewValue, refocus: false);
        };
        var weight = new ComboBox { ItemsSource = SlidesTextWeights.All.Select(item => item.Title).ToArray(), SelectedItem = ProjectedWeight(), MinWidth = 108 };
        AutomationProperties.SetName(weight, "Font weight");
        weight.SelectionChanged += async (_, _) =>
        {
            // A selection equal to the projected weight is skipped, which also covers refresh
            // setting SelectedItem.
            if (!IsCurrent(generation) || weight.SelectedItem is not string title || title == ProjectedWeight()) return;
            await FormatTextAsync(SlidesInspectorTextFormat.Weight, weight: SlidesTextWeights.All.First(item => item.Title == title).Value, refocus: false);
        };
        details.Children.Add(family);
        Row(details).Children.Add(weight);
        Row(host).Children.Add(size);
        _refreshAvailability.Add(() =>
        {
            // Family, size and the editor stay usable while busy if they hold focus; weight is
            // disabled while busy regardless.
            family.IsEnabled = model.CanEditText && (!model.IsBusy || ContainsFocus(family));
            weight.IsEnabled = model.CanEditText && !model.IsBusy;
            size.IsEnabled = model.CanEditText && (!model.IsBusy || ContainsFocus(size));
            words.IsReadOnly = !model.CanEditText || (model.IsBusy && !ContainsFocus(words));
        });
        details.Children.Add(words);
        Copy(details, "Select words to format a range. With no selection, formatting applies to the whole text box.", true);
        var links = Disclosure("Link selected text", details);
        var link = new TextBox { PlaceholderText = "https://…" };
        AutomationProperties.SetName(link, link.PlaceholderText);
        links.Children.Add(link);
        // An empty link value clears the hyperlink.
        Action(links, "Apply", () => FormatTextAsync(SlidesInspectorTextFormat.Link, link.Text));
        Action(links, "Remove link", () => FormatTextAsync(SlidesInspectorTextFormat.Link, string.Empty));
        // Paragraph rows appear only in the full inspector.
        ComboBox? align = null; ComboBox? list = null; ComboBox? vertical = null;
        // Paragraph choices map display names to model values, for example "Middle" to "center"
        // and "Numbers" to "numbered"; Capitalize turns "left" into "Left".
        if (!SupplementalOnly) align = Choice(host, "Align", new[] { "Left", "Center", "Right", "Justify" }, Capitalize(model.TextModel?.Alignment ?? "left"), value => model.SetAlignmentAsync(value.ToLowerInvariant()));
        if (!SupplementalOnly) list = Choice(host, "List", new[] { "None", "Bullets", "Numbers" }, model.TextModel?.ListStyle == "bullet" ? "Bullets" : model.TextModel?.ListStyle == "numbered" ? "Numbers" : "None", value => model.SetListAsync(value == "Bullets" ? "bullet" : value == "Numbers" ? "numbered" : "none"));
        if (!SupplementalOnly) vertical = Choice(host, "Vertical", new[] { "Top", "Middle", "Bottom" }, model.TextModel?.VerticalAlignment == "center" ? "Middle" : model.TextModel?.VerticalAlignment == "bottom" ? "Bottom" : "Top", value => model.SetVerticalAlignmentAsync(value == "Middle" ? "center" : value == "Bottom" ? "bottom" : "top"));
        _refreshAvailability.Add(() =>
        {
            if (align is not null) align.IsEnabled = model.CanEditText && !model.IsBusy;
            if (list is not null) list.IsEnabled = model.CanEditText && !model.IsBusy;
            if (vertical is not null) vertical.IsEnabled = model.CanEditText && !model.IsBusy;
            // Registered after each Action's own rule, so this one runs later and wins: toolbar
            // and link buttons, including the colour button, also follow CanEditText.
            foreach (var control in toolbar.Children.OfType<Control>()) control.IsEnabled = model.CanEditText && !model.IsBusy;
            foreach (var control in links.Children.OfType<Control>()) control.IsEnabled = model.CanEditText && !model.IsBusy;
        });
        _refreshControls.Add(() =>
        {
            weight.SelectedItem = ProjectedWeight();
            // Size follows the first run, or the typing run, falling back to 28.
            size.Value = (model.TextModel?.Runs.FirstOrDefault() ?? model.TextModel?.TypingRun)?.FontSize ?? 28;
            if (align is not null) align.SelectedItem = Capitalize(model.TextModel?.Alignment ?? "left");
            if (list is not null) list.SelectedItem = model.TextModel?.ListStyle == "bullet" ? "Bullets" : model.TextModel?.ListStyle == "numbered" ? "Numbers" : "None";
            if (vertical is not null) vertical.SelectedItem = model.TextModel?.VerticalAlignment == "center" ? "Middle" : model.TextModel?.VerticalAlignment == "bottom" ? "Bottom" : "Top";
            var value = model.Text;
            var originalReadOnly = words.IsReadOnly;
            // The editor is made writable while its document is replaced and formatted, and the
            // original flag is restored in finally.
            words.IsReadOnly = false;
            try
            {
                if (EditorText() != value)
                {
                    // The caret position is clamped to the new text length before the text is
                    // replaced.
                    var start = Math.Min(words.Document.Selection.StartPosition, value.Length);
                    words.Document.SetText(TextSetOptions.None, SlidesRichEditText.ToEditor(value));
                    words.Document.Selection.SetRange(start, start);
                }
                synced = value;
                var textModel = model.TextModel;
                // Runs are painted only when the model's text matches what was just set and the
                // TextModel instance is new since the last paint.
                if (textModel is null || textModel.Text != value || ReferenceEquals(lastModel, textModel)) return;
                lastModel = textModel;
                var rangeStart = words.Document.Selection.StartPosition;
                var rangeEnd = words.Document.Selection.EndPosition;
                var position = 0;
                // Run offsets accumulate, so runs "Hi " and "there" format ranges 0–3 and 3–8.
                foreach (var textRun in textModel.Runs)
                {
                    var format = words.Document.GetRange(position, position + textRun.Text.Length).CharacterFormat;
                    format.Bold = textRun.Bold == true ? FormatEffect.On : FormatEffect.Off;
                    format.Italic = textRun.Italic == true ? FormatEffect.On : FormatEffect.Off;
                    format.Underline = textRun.Underline == true ? UnderlineType.Single : UnderlineType.None;
                    // The display family comes from the font map, using weight 700 for bold runs
                    // and 400 otherwise, and 28 when the run has no size.
                    if (textRun.FontFamily is { Length: > 0 } runFamily) format.Name = SlideFontMap.Default.DisplayFamily(runFamily, textRun.FontSize ?? 28, textRun.Bold == true ? 700 : 400, textRun.Italic == true);
                    if (textRun.FontSize is { } fontSize && double.IsFinite(fontSize)) format.Size = (float)Math.Clamp(fontSize, 1, 1000);
                    if (textRun.Color is { } runColor)
                        format.ForegroundColor = NativeColor(runColor);
                    position += textRun.Text.Length;
                }
                // The user's selection is restored after the per-run ranges are painted.
                words.Document.Selection.SetRange(rangeStart, rangeEnd);
            }
            finally { words.IsReadOnly = originalReadOnly; }
        });
        words.SelectionChanged += (_, _) =>
        {
            if (!IsCurrent(generation)) return;
            selectionStart = words.Document.Selection.StartPosition;
            selectionLength = words.Document.Selection.EndPosition - selectionStart;
        };
        // Typed text is staged on the model and not committed; the commit happens on focus loss.
        words.TextChanged += (_, _) =>
        {
            if (!IsCurrent(generation)) return;
            var text = EditorText();
            if (text is null || text == synced) return;
            synced = text;
            model.StageText(text);
        };
        words.LostFocus += async (_, _) =>
        {
            // Leaving the editor commits the staged text immediately.
            if (IsCurrent(generation)) await model.CommitTextNowAsync();
        };

        // Reads the whole story through SlidesRichEditText, handing it a callback that extracts
        // any sub-range.
        string EditorText()
        {
            var document = words.Document;
            return SlidesRichEditText.FromStoryRange(document.GetRange(0, 0).StoryLength, (start, end) =>
            {
                document.GetRange(start, end).GetText(TextGetOptions.None, out var text);
                return text;
            });
        }

        async Task<bool> FormatTextAsync(
            SlidesInspectorTextFormat format, string? value = null, double? size = null,
            ColorValue? color = null, bool refocus = true, double? weight = null)
        {
            // Stale builds format nothing and report failure.
            if (!IsCurrent(generation)) return false;
            var start = selectionStart;
            var length = selectionLength;
            // A no-selection format applies to the whole text box; its state is read from the first character.
            var first = length > 0 ? start : 0;
            // For example, a selection starting at 5 reads character 5 to 6. Empty text reads an
            // empty range at 0.
            var selected = words.Document.GetRange(first, Math.Min(first + 1, model.Text.Length)).CharacterFormat;
            bool? textValue = format switch
            {
                SlidesInspectorTextFormat.Bold => selected.Bold == FormatEffect.On,
                SlidesInspectorTextFormat.Italic => selected.Italic == FormatEffect.On,
                SlidesInspectorTextFormat.Underline => selected.Underline != UnderlineType.None,
                _ => null,
            };
            // Bold, italic and underline send their current state with the request; other formats
            // send null.
            var completed = await model.FormatTextAsync(format, start, length, value, size, color, textValue, weight);
            // After the await, a rebuild may have replaced this editor, so the result is returned
            // without touching it.
            if (!IsCurrent(generation)) return completed;
            // An open colour flyout keeps focus; callers from popups pass refocus=false.
            if (format == SlidesInspectorTextFormat.Color && _openColorGestures.Count > 0) return completed;
            if (!refocus) return completed;
            // Keyboard focus returns to the edited range so undo and typing continue there.
            words.Focus(FocusState.Programmatic);
            // The restored selection is clamped to the text as it is after formatting.
            var restored = Math.Min(start, model.Text.Length);
            words.Document.Selection.SetRange(restored, Math.Min(restored + length, model.Text.Length));
            return completed;
        }

        /// Ctrl+B/I/U inside the editor format its selection.
        async void OnEditorKeyDown(object sender, KeyRoutedEventArgs args)
        {
            var control = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
            var alt = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Menu).HasFlag(CoreVirtualKeyStates.Down);
            if (!control || alt) return;
            SlidesInspectorTextFormat? format = args.Key switch
            {
                VirtualKey.B => SlidesInspectorTextFormat.Bold,
                VirtualKey.I => SlidesInspectorTextFormat.Italic,
                VirtualKey.U => SlidesInspectorTextFormat.Underline,
                _ => null,
            };
            if (format is not { } textFormat) return;
            // Marked handled even when formatting is not allowed, so the editor's built-in
            // shortcut never runs.
            args.Handled = true;
            if (model.CanEditText && !model.IsBusy) await FormatTextAsync(textFormat);
        }

        async Task FlushFamilyAsync(bool refocus)
        {
            if (!IsCurrent(generation) || family.Text == appliedFamily) return;
            // Recorded before the await, so Enter followed quickly by focus loss sends the family
            // once.
            appliedFamily = family.Text;
            await FormatTextAsync(SlidesInspectorTextFormat.Family, family.Text, refocus: refocus);
        }

        // The discrete weight title nearest the first run's effective weight.
        string ProjectedWeight()
        {
            // Uses weight 400 when there is no first run.
            var firstRun = model.TextModel?.Runs.FirstOrDefault();
            return SlidesTextWeights.Nearest(firstRun is null ? 400 : SlidesTextWeights.Effective(firstRun)).Title;
        }
    }

    /// <summary>
    /// Upper-cases only the first character, and returns empty text unchanged.
    /// </summary>
    private static string Capitalize(string text) => text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];
}
