/*
 * Builds a dark floating card of annotation controls stacked in rows: tool tiles with Undo and
 * Clear, colour swatches with Save, More and close, a hidden panel of playful tools and stamps,
 * and a hint line. Tool, colour, stamp and action clicks only raise events. Highlighting changes
 * only when SetActiveTool or SetColor is called, so the owner's handlers decide what shows as
 * selected. The fields _active and _colour hold that state, and RefreshSwatches reads both. The
 * card starts collapsed with the Pen tile highlighted, and SetVisible or ReportFailure shows it.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Presentation.Slides.Annotation;

namespace RALVALIA.App.Slides.Annotation;

/// <summary>The floating drawing tools over the running slide.</summary>
public sealed class AnnotationHud : UserControl
{
    /// <summary>
    /// Static brushes are shared by every instance. ActiveFill and Ring mark the selected tool
    /// tile, and Ring also marks the chosen swatch.
    /// </summary>
    private static readonly SolidColorBrush ActiveFill = new(ColorHelper.FromArgb(255, 0, 103, 192));
    private static readonly SolidColorBrush ActiveInk = new(Colors.White);
    private static readonly SolidColorBrush Ring = new(Colors.White);
    private static readonly SolidColorBrush SwatchEdge = new(ColorHelper.FromArgb(255, 96, 96, 96));
    private static readonly SolidColorBrush CardGround = new(ColorHelper.FromArgb(255, 32, 32, 30));
    private static readonly SolidColorBrush CardEdge = new(ColorHelper.FromArgb(255, 74, 74, 70));
    private static readonly SolidColorBrush NoFill = new(Colors.Transparent);

    /// <summary>
    /// Holds the palette tool tiles, a divider, Undo and Clear. Tile adds to this row when no row
    /// is passed.
    /// </summary>
    private readonly StackPanel _row = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    private readonly StackPanel _colourRow = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>
    /// Stays collapsed until the More tile toggles it.
    /// </summary>
    private readonly StackPanel _more = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        Visibility = Visibility.Collapsed,
    };

    private readonly ToggleButton _playful = new() { Content = "Playful tools", Height = 32 };

    private readonly TextBlock _hint = new()
    {
        Text = "Hold P to draw · L laser · E eraser · C clear · Esc puts the tools away",
        FontSize = 11,
        Opacity = 0.8,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>
    /// _drawn stays false until the first SetActiveTool call, so the early returns in SetActiveTool
    /// and SetColor cannot skip the first paint, even when _active's default value equals the
    /// requested tool.
    /// </summary>
    private AnnotationTool _active;
    private bool _drawn;

    /// <summary>
    /// Maps each palette tool to its tile for highlighting. If a tool repeated in
    /// AnnotationPalette.Tools, both tiles would stay in the row but only the last would be
    /// tracked.
    /// </summary>
    private readonly Dictionary<AnnotationTool, Button> _tools = [];
    /// <summary>
    /// Keeps each swatch's button and dot so RefreshSwatches can restyle the border and dim the dot
    /// without searching the visual tree.
    /// </summary>
    private readonly List<(AnnotationPalette.Swatch Swatch, Button Button, Ellipse Dot)> _swatches = [];
    private AnnotationColor _colour = AnnotationPalette.Colours[0].Color;

    /// <param name="revealTools">Offer the tear, scratch-off, crumple and peel tools.</param>
    /// <param name="stamps">Offer stamps in the panel.</param>
    public AnnotationHud(bool revealTools = true, bool stamps = true)
    {
        AutomationProperties.SetName(this, "Annotation tools");
        AutomationProperties.SetAutomationId(this, "AnnotationHud");

        var panel = new StackPanel { Spacing = 6, Children = { _row, _colourRow, _more, _hint } };

        var card = new Border
        {
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(10),
            Child = panel,
        };
        // The style is applied first, and then Background, BorderBrush and BorderThickness are set
        // as local values, which take precedence over style setters, so the card keeps these
        // colours.
        card.Style = (Style)Application.Current.Resources["SlidesCardSurfaceStyle"];
        card.Background = CardGround;
        card.BorderBrush = CardEdge;
        card.BorderThickness = new Thickness(1);

        // The dark theme makes theme-resolved text and icons light against the dark card ground.
        RequestedTheme = ElementTheme.Dark;
        Content = card;

        foreach (var tile in AnnotationPalette.Tools)
        {
            var tool = tile.Tool;
            // Each tile's click raises ToolSelected with its own tool. It does not highlight the
            // tile itself.
            var button = Tile(tile.Glyph, tile.Word, tile.Name, tile.Help, () => ToolSelected?.Invoke(tool));
            _tools[tool] = button;
        }

        _row.Children.Add(Gap());
        // The returned buttons for Undo and Clear are discarded because these tiles are never
        // highlighted.
        Tile("\uE7A7", "Undo", "Undo Annotation", "Undo the last mark · Ctrl+Z",
            () => UndoRequested?.Invoke());
        Tile("\uE74D", "Clear", "Clear annotations", "Clear every mark · C",
            () => ClearRequested?.Invoke());

        foreach (var swatch in AnnotationPalette.Colours)
        {
            var dot = new Ellipse
            {
                Width = 20,
                Height = 20,
                Fill = new SolidColorBrush(ColorHelper.FromArgb(255, swatch.Color.R, swatch.Color.G, swatch.Color.B)),
                Stroke = SwatchEdge,
                StrokeThickness = 1,
            };
            // A 2-pixel transparent border is reserved up front, so showing the Ring brush on the
            // chosen swatch does not shift the layout.
            var button = new Button
            {
                Content = dot,
                Width = 34,
                Height = 48,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(2),
                Background = NoFill,
                BorderBrush = NoFill,
                AllowFocusOnInteraction = true,
            };
            AutomationProperties.SetName(button, swatch.Name + " ink");
            var chosen = swatch;
            button.Click += (_, _) => ColorSelected?.Invoke(chosen.Color);
            _swatches.Add((swatch, button, dot));
            _colourRow.Children.Add(button);
        }

        _colourRow.Children.Add(Gap());
        Tile("\uE74E", "Save", "Save to Slide", "Save the marks to the slide · Ctrl+Shift+S",
            () => SaveRequested?.Invoke(), _colourRow);

        // The variable is declared as null! first so the lambda can refer to the button it belongs
        // to. Tile assigns it before any click can run.
        Button more = null!;
        more = Tile("\uE712", "More", "More annotation tools", "More tools: playful tools and stamps", () =>
        {
            _more.Visibility = _more.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            // The item status tells screen readers whether the extra panel is open. An empty
            // string clears it.
            AutomationProperties.SetItemStatus(more, _more.Visibility == Visibility.Visible ? "Open" : "");
        }, _colourRow);
        Tile("\uE711", "", "Put the tools away", "Put the tools away · Esc",
            () => CloseRequested?.Invoke(), _colourRow);

        AutomationProperties.SetName(_playful, "Enable playful tools");
        _more.Children.Add(_playful);
        // Collects every button that the Playful toggle enables or disables, stamps included.
        var playfulItems = new List<Button>();
        _playful.Click += (_, _) =>
        {
            foreach (var item in playfulItems)
            {
                // IsChecked is a nullable bool, and comparing with true treats null the same as
                // unchecked.
                item.IsEnabled = _playful.IsChecked == true;
            }

            PlayfulChanged?.Invoke(_playful.IsChecked == true);
        };
        foreach (var (name, tool) in new[]
        {
            ("Tear", AnnotationTool.Tear),
            ("Scratch-off", AnnotationTool.ScratchOff),
            ("Crumple", AnnotationTool.Crumple),
            ("Peel corner", AnnotationTool.PeelCorner),
            ("Sticky note", AnnotationTool.StickyNote),
        })
        {
            // The or patterns bind tighter than the && operator. With revealTools false, Tear,
            // ScratchOff, Crumple and PeelCorner are skipped, and only Sticky note is added.
            if (!revealTools && tool is AnnotationTool.Tear or AnnotationTool.ScratchOff
                or AnnotationTool.Crumple or AnnotationTool.PeelCorner)
            {
                continue;
            }

            // The button starts disabled to match the unchecked toggle. Its click also checks the
            // toggle again before raising ToolSelected.
            var button = new Button { Content = name, Height = 32, IsEnabled = false };
            AutomationProperties.SetName(button, name);
            button.Click += (_, _) =>
            {
                if (_playful.IsChecked == true)
                {
                    ToolSelected?.Invoke(tool);
                }
            };
            _more.Children.Add(button);
            playfulItems.Add(button);
        }

        if (stamps)
        {
            foreach (var (name, stamp) in new[]
            {
                ("Check", "check"),
                ("Cross", "cross"),
                ("Star", "star"),
                ("Key Point", "keyPoint"),
            })
            {
                var button = new Button { Content = "Stamp: " + name, Height = 32, IsEnabled = false };
                AutomationProperties.SetName(button, "Stamp " + name);
                button.Click += (_, _) =>
                {
                    // StampSelected is raised before ToolSelected(Stamp), so the stamp name is
                    // sent ahead of the tool change.
                    StampSelected?.Invoke(stamp);
                    ToolSelected?.Invoke(AnnotationTool.Stamp);
                };
                _more.Children.Add(button);
                playfulItems.Add(button);
            }
        }

        ToolTipService.SetToolTip(_hint,
            "Hold P to draw, L for laser, C to clear. Shift pins until the slide changes. Hold the tip to keep a raw stroke. F10 opens tools.");
        // Paints Pen as active and sets _drawn, then hides the whole control until it is asked to
        // show.
        SetActiveTool(AnnotationTool.Pen);
        Visibility = Visibility.Collapsed;
    }

    public event Action<AnnotationTool>? ToolSelected;
    public event Action? ClearRequested;
    public event Action? UndoRequested;
    public event Action? SaveRequested;
    public event Action<bool>? PlayfulChanged;
    public event Action<string>? StampSelected;
    public event Action<AnnotationColor>? ColorSelected;
    public event Action? CloseRequested;

    public void SetVisible(bool visible)
    {
        Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void ReportFailure()
    {
        // Replaces the hint text and forces the card visible so the failure is seen. ClearError
        // restores the default text.
        _hint.Text = "Annotations are unavailable. Press C to try again.";
        SetVisible(true);
    }

    public void ClearError()
    {
        _hint.Text = "Hold P to draw · L laser · E eraser · C clear · Esc puts the tools away";
    }

    public void SetActiveTool(AnnotationTool tool)
    {
        // Skips the repaint when this tool is already shown. The first call always passes because
        // _drawn is still false.
        if (_drawn && tool == _active)
        {
            return;
        }

        _drawn = true;
        _active = tool;
        foreach (var (itemTool, button) in _tools)
        {
            var selected = itemTool == tool;
            button.Background = selected ? ActiveFill : NoFill;
            if (selected)
            {
                button.Foreground = ActiveInk;
            }
            else
            {
                // Clearing the local Foreground lets a deselected tile fall back to its style or
                // theme colour instead of staying white.
                button.ClearValue(Control.ForegroundProperty);
            }
            button.BorderBrush = selected ? Ring : NoFill;
            AutomationProperties.SetItemStatus(button, selected ? "Selected" : "");
        }

        // Swatch usability and tooltips depend on the active tool, so they are recomputed after
        // every tool change.
        RefreshSwatches();
    }

    /// <summary>Marks the swatch that matches this colour.</summary>
    public void SetColor(AnnotationColor colour)
    {
        // Compares with AnnotationPalette.SameInk rather than plain equality. Setting the colour
        // already chosen returns without restyling.
        if (_drawn && AnnotationPalette.SameInk(colour, _colour))
        {
            return;
        }

        _colour = colour;
        RefreshSwatches();
    }

    /// <summary>The swatches apply only to the pen and to tools that use a colour.</summary>
    private void RefreshSwatches()
    {
        // The Pen always enables the swatches, and any other tool defers to
        // AnnotationPalette.UsesColour. When they are disabled, dots drop to 35% opacity but the
        // chosen ring still shows.
        var usable = _active == AnnotationTool.Pen || AnnotationPalette.UsesColour(_active);
        foreach (var (swatch, button, dot) in _swatches)
        {
            var chosen = AnnotationPalette.SameInk(swatch.Color, _colour);
            button.IsEnabled = usable;
            button.BorderBrush = chosen ? Ring : NoFill;
            dot.Opacity = usable ? 1 : 0.35;
            ToolTipService.SetToolTip(button, AnnotationPalette.SwatchHelp(swatch, _active));
            AutomationProperties.SetItemStatus(button, chosen ? "Chosen" : "");
        }
    }

    public void FocusFirst()
    {
        // The first child is normally the first tool tile. If the palette has no tools, the first
        // child is the Gap Border, which is not a Control, so nothing gets focus.
        if (_row.Children.Count > 0 && _row.Children[0] is Control first)
        {
            first.Focus(FocusState.Programmatic);
        }
    }

    /// <summary>
    /// Builds an icon tile with an optional caption, wires press to Click and appends it to the
    /// given row, or to _row when row is null.
    /// </summary>
    private Button Tile(string glyph, string word, string name, string help, Action press, StackPanel? row = null)
    {
        var content = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new FontIcon { Glyph = glyph, FontSize = 16 },
            },
        };
        // An empty word gives an icon-only tile with MinWidth 36 instead of 54, as the close tile
        // uses.
        if (word.Length > 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = word,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }

        var button = new Button
        {
            Content = content,
            MinWidth = word.Length > 0 ? 54 : 36,
            Height = 48,
            Padding = new Thickness(4, 2, 4, 2),
            BorderThickness = new Thickness(1),
            Background = NoFill,
            BorderBrush = NoFill,
        };
        AutomationProperties.SetName(button, name);
        ToolTipService.SetToolTip(button, help);
        button.Click += (_, _) => press();
        (row ?? _row).Children.Add(button);
        return button;
    }

    /// <summary>
    /// Draws a 1-pixel vertical divider in the swatch edge colour between groups of tiles.
    /// </summary>
    private static Border Gap()
    {
        return new Border
        {
            Width = 1,
            Height = 32,
            Margin = new Thickness(4, 0, 4, 0),
            Background = SwatchEdge,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }
}
