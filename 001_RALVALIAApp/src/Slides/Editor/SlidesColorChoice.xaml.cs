/*
 * A color picker control with two layouts. The grid layout shows theme swatches plus a flyout that
 * holds a custom ColorPicker. The row layout shows palette tiles followed by remembered recent
 * colors. Either layout fills _swatches with button tiles, which ShowSelection restyles to mark
 * the current value. Tile clicks and committed custom colors go through Choose, which stores the
 * value, may record it as recent, and raises ColorChosen. An automation peer exposes the value as
 * text for reading and setting.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using Windows.UI;

namespace RALVALIA.App.Slides.Editor;

public sealed partial class SlidesColorChoice : UserControl
{
    /// <summary>
    /// Grid rows are derived from this width: 14 swatches give (14 + 5) / 6 = 3 rows.
    /// </summary>
    private const int Columns = 6;
    /// <summary>
    /// Holds the tiles of whichever layout is current. ClearTiles detaches them only from RowPanel,
    /// because grid tiles are removed by Palette.Children.Clear.
    /// </summary>
    private readonly List<(Button Button, SlidesColorSwatch Swatch)> _swatches = new();
    private readonly SlidesGestureCommit<ColorValue> _custom;
    private ColorValue? _value;
    /// <summary>
    /// Set while OnMoreOpened seeds the picker, so that the ColorChanged event raised by seeding is
    /// not staged as a user edit.
    /// </summary>
    private bool _opening;
    private bool _row;
    private SlidesRecentColors? _recents;

    public event EventHandler<ColorValue>? ColorChosen;
    public SlidesColorChoice()
    {
        InitializeComponent();
        // Custom commits pass remember as true, so in the row layout a custom color also lands in
        // recents.
        _custom = new SlidesGestureCommit<ColorValue>(color => { Choose(color, true); return Task.FromResult(true); }, SlidesColorComparer.Instance);
        AddColorButton.Style = (Style)Resources["SwatchStyle"];
        // Starts in the grid layout with no none entry and no alpha.
        Configure(null, false, false);
    }

    /// <summary>
    /// Setting Value only restyles tiles and never raises ColorChosen.
    /// </summary>
    public ColorValue? Value { get => _value; set { _value = value; ShowSelection(); } }
    public void Configure(ThemeDefaults? theme, bool allowNone = false, bool allowAlpha = false)
    {
        ShowAs(false); CustomPicker.IsAlphaEnabled = allowAlpha; Palette.Children.Clear(); Palette.ColumnDefinitions.Clear(); Palette.RowDefinitions.Clear(); ClearTiles();
        for (var i = 0; i < Columns; i++) Palette.ColumnDefinitions.Add(new ColumnDefinition());
        var swatches = SlidesColorPalette.For(theme, allowNone);
        for (var row = 0; row < (swatches.Count + Columns - 1) / Columns; row++) Palette.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < swatches.Count; i++)
        {
            var swatch = swatches[i];
            var button = new Button { Style = (Style)Resources["SwatchStyle"], Content = SwatchFace(swatch) };
            AutomationProperties.SetName(button, swatch.Name); ToolTipService.SetToolTip(button, swatch.Name);
            // Grid clicks leave remember false, so they never update recents.
            button.Click += (_, _) => Choose(swatch.Color);
            Grid.SetRow(button, i / Columns); Grid.SetColumn(button, i % Columns);
            Palette.Children.Add(button); _swatches.Add((button, swatch));
        }
        ShowSelection();
    }

    public void ConfigureRow(IReadOnlyList<SlidesColorSwatch> palette, SlidesRecentColors recents)
    {
        ArgumentNullException.ThrowIfNull(palette); ArgumentNullException.ThrowIfNull(recents); _recents = recents;
        ShowAs(true);  CustomPicker.IsAlphaEnabled = false; CustomPicker.IsHexInputVisible = true; CustomPicker.IsColorChannelTextInputVisible = false;
        ClearTiles();
        var column = 0;
        foreach (var swatch in palette) AddTile(column++, swatch, false);
        // Recent colors that SlidesDeckPalette.Same matches to a palette tile are skipped to avoid
        // duplicate tiles. Recent tiles continue the column count after the palette.
        foreach (var color in recents.Colors.Where(color => !palette.Any(tile => SlidesDeckPalette.Same(tile.Color, color))))
            AddTile(column++, new SlidesColorSwatch("Recent color " + SlidesRecentColors.NameOf(color), color), true);
        ShowSelection();
    }

    private void ShowAs(bool row) { _row = row; Palette.Visibility = MoreButton.Visibility = row ? Visibility.Collapsed : Visibility.Visible; RowPanel.Visibility = row ? Visibility.Visible : Visibility.Collapsed; }
    private void ClearTiles() { foreach (var tile in _swatches) RowPanel.Children.Remove(tile.Button); _swatches.Clear(); }
    private void AddTile(int index, SlidesColorSwatch swatch, bool remember)
    {
        var button = new Button { Style = (Style)Resources["SwatchStyle"], Content = SwatchFace(swatch), Width = 32, Height = 32, Margin = new Thickness(2) };
        AutomationProperties.SetName(button, swatch.Name); ToolTipService.SetToolTip(button, swatch.Name);
        button.Click += (_, _) => Choose(swatch.Color, remember);
        // Inserting by index keeps the order palette first, then recents, ahead of any children
        // RowPanel already has.
        RowPanel.Children.Insert(index, button); _swatches.Add((button, swatch));
    }
    private void OnAddColorClick(object sender, RoutedEventArgs args) => MoreFlyout.ShowAt(AddColorButton);
    /// <summary>
    /// Swatches with opacity at or below zero show a font icon instead of a fill.
    /// </summary>
    private static UIElement SwatchFace(SlidesColorSwatch swatch) => !(swatch.Color.Opacity <= 0)
        ? new Microsoft.UI.Xaml.Controls.Border { Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Native(swatch.Color)), CornerRadius = new CornerRadius(3) }
        : new FontIcon { Glyph = "\uE711", FontSize = 14 };

    private void ShowSelection()
    {
        var highlighted = false;
        foreach (var tile in _swatches)
        {
            // Only the first matching tile is highlighted. A transparent tile matches any value
            // with non-positive opacity, whatever its hex.
            var selected = !highlighted && _value is ColorValue value && (tile.Swatch.Color.Opacity <= 0
                ? value.Opacity <= 0 : SlidesColorComparer.Instance.Equals(value, tile.Swatch.Color));
            highlighted |= selected;
            tile.Button.Style = (Style)Resources[selected ? "SelectedSwatchStyle" : "SwatchStyle"];
            AutomationProperties.SetItemStatus(tile.Button, selected ? "Selected" : "");
        }
    }

    private void Choose(ColorValue color, bool remember = false)
    {
        _value = color; ShowSelection();
        // Recents change only in the row layout, after ConfigureRow supplied them, and only when
        // the caller asked to remember.
        if (remember && _row && _recents is { } recents) { recents.Remember(color); recents.Save(); }
        ColorChosen?.Invoke(this, color);
    }
    private void OnMoreOpened(object sender, object args)
    {
        // With no value, the picker is seeded with white.
        var color = _value ?? new ColorValue { Hex = "FFFFFF" };
        _opening = true;
        try { CustomPicker.Color = Native(color); } finally { _opening = false; }
        _custom.Begin(color);
    }
    private void OnCustomChanged(ColorPicker sender, ColorChangedEventArgs args)
    {
        if (_opening) return;
        // Builds hex from the RGB bytes. Alpha counts only when enabled: A = 128 gives 128 / 255 ≈
        // 0.502; otherwise opacity is 1.
        _custom.Stage(new ColorValue { Hex = $"{args.NewColor.R:X2}{args.NewColor.G:X2}{args.NewColor.B:X2}", Opacity = CustomPicker.IsAlphaEnabled ? args.NewColor.A / (double)byte.MaxValue : 1 });
    }
    /// <summary>
    /// The gesture is ended only if OnMoreOpened began one.
    /// </summary>
    private async void OnMoreClosed(object sender, object args) { if (_custom.IsOpen) await _custom.EndAsync(); }
    private void OnMoreDone(object sender, RoutedEventArgs args) => MoreFlyout.Hide();
    private static Color Native(ColorValue color)
    {
        // Unparsable hex falls back to black. "FF8000" gives R 255, G 128, B 0; opacity 0.5 gives
        // alpha Math.Round(127.5) = 128.
        if (!uint.TryParse(color.Hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)) rgb = 0;
        return Color.FromArgb((byte)Math.Round(Math.Clamp(color.Opacity, 0, 1) * byte.MaxValue), (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
    }
    internal string AutomationText => _value is null ? "" : SlidesColorText.Format(_value);
    internal void ChooseFromAutomation(string text)
    {
        // Invalid text throws, and SetValue passes the exception on to the automation client.
        if (!SlidesColorText.TryParse(text, out var color) || color is null)
            throw new ArgumentException("Enter a color as #RRGGBB or #RRGGBBAA.", nameof(text));
        Choose(color);
    }
    protected override AutomationPeer OnCreateAutomationPeer() => new SlidesColorChoiceAutomationPeer(this);
}

/// <summary>
/// Exposes the control as a Group with the Value pattern, so that screen readers can read or type a
/// color.
/// </summary>
public sealed class SlidesColorChoiceAutomationPeer : FrameworkElementAutomationPeer, IValueProvider
{
    private readonly SlidesColorChoice _choice;
    public SlidesColorChoiceAutomationPeer(SlidesColorChoice owner) : base(owner) => _choice = owner;
    public bool IsReadOnly => false;
    public string Value => _choice.AutomationText;
    public void SetValue(string value) => _choice.ChooseFromAutomation(value);
    /// <summary>
    /// Only the Value pattern is answered here; other patterns fall back to the base peer.
    /// </summary>
    protected override object? GetPatternCore(PatternInterface patternInterface)
        => patternInterface == PatternInterface.Value ? this : base.GetPatternCore(patternInterface);
    protected override string GetClassNameCore() => nameof(SlidesColorChoice);
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
}
