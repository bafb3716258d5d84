/*
 * Builds a horizontal strip of numbered slide buttons, where clicking one calls the jump callback
 * with that slide's index, and fills their thumbnails from the display source one slide at a time.
 * BuildSlideList rebuilds the chips and the parallel chip and picture lists, then starts a
 * background load tagged with a generation number. Clear, or any later rebuild, bumps that number
 * so a load already running stops at its next check. LightChip highlights one chip and, on a later
 * low-priority dispatcher pass, scrolls it toward the centre of the viewport. Whenever a loaded
 * display list's width-to-height ratio differs from the current one by more than 0.01, every
 * thumbnail is resized to match.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using RALVALIA.App.Slides.Home;
using RALVALIA.Core.Slides.Contracts;
using RALVALIA.Presentation.Slides;
using RALVALIA.Slides.Rendering;

namespace RALVALIA.App.Slides.Present;

/// <summary>A horizontal row of numbered slide chips that jump the presentation
/// there. Pictures come from the shared per-slide rendering and are loaded one
/// after another; the chip on show is scrolled into view.</summary>
internal sealed class PresenterFilmstrip : UserControl, ISlidesPreviewOwner
{
    private const double PictureHeight = 63;
    private static readonly SolidColorBrush LitChip = new(ColorHelper.FromArgb(0x60, 0xFF, 0xFF, 0xFF));
    private static readonly SolidColorBrush Ring = new(Colors.White);
    private static readonly SolidColorBrush Muted = new(ColorHelper.FromArgb(0xFF, 0x8B, 0x87, 0x80));
    private static readonly SolidColorBrush PictureGround = new(ColorHelper.FromArgb(0xFF, 0x2A, 0x2A, 0x28));
    private static readonly SolidColorBrush NoFill = new(Colors.Transparent);

    private readonly ISlideDisplaySource _displays;
    private readonly Action<int> _jump;
    /// <summary>
    /// Rebuild counter; each load loop keeps the value current when it started and quits once this
    /// has moved on.
    /// </summary>
    private int _generation;

    private readonly StackPanel _timeline = new ()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
    };

    private readonly ScrollViewer _timelineScroll = new ()
    {
        HorizontalScrollMode = ScrollMode.Enabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollMode = ScrollMode.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(0, 4, 0, 10),
    };

    private readonly List<Button> _chips = [];
    /// <summary>
    /// Kept in the same order as _chips, pairing each picture host with its slide id so the loader
    /// can fetch that slide's display list.
    /// </summary>
    private readonly List<(string SlideId, SlidesPreviewHost Host)> _pictures = [];
    /// <summary>
    /// Thumbnail width-to-height ratio; it starts at 16:9, so at height 63 a thumbnail is 112 wide
    /// until a loaded list reports other geometry.
    /// </summary>
    private double _aspect = 16.0 / 9;

    public PresenterFilmstrip(ISlideDisplaySource displays, SlideRenderer renderer, Action<int> jump)
    {
        _displays = displays;
        Renderer = renderer;
        _jump = jump;

        _timelineScroll.Content = _timeline;
        Content = _timelineScroll;
        AutomationProperties.SetName(_timeline, "Slide timeline");
    }

    public SlideRenderer Renderer { get; }

    public IReadOnlyList<Button> Chips => _chips;

    public void BuildSlideList(IReadOnlyList<PresentSlide> slides)
    {
        ArgumentNullException.ThrowIfNull(slides);
        // Taken before clearing so the load started at the end of this method is tied to this
        // build.
        var generation = ++_generation;
        _timeline.Children.Clear();
        _chips.Clear();
        _pictures.Clear();

        for (var index = 0; index < slides.Count; index++)
        {
            var slide = slides[index];
            var picture = new SlidesPreviewHost
            {
                Height = PictureHeight,
                Width = PictureHeight * _aspect,
                IsHitTestVisible = false,
            };

            var number = new TextBlock
            {
                Text = (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 11,
                Foreground = Muted,
                HorizontalAlignment = HorizontalAlignment.Center,
                IsHitTestVisible = false,
            };

            var thumb = new Border
            {
                Child = picture,
                CornerRadius = new CornerRadius(3),
                Background = PictureGround,
                IsHitTestVisible = false,
            };

            var chip = new Button
            {
                Content = new StackPanel
                {
                    Spacing = 3,
                    Children = { thumb, number },
                    IsHitTestVisible = false,
                },
                Padding = new Thickness(3),
                BorderThickness = new Thickness(2),
                BorderBrush = null,
                Background = NoFill,
                AllowFocusOnInteraction = false,
            };
            ToolTipService.SetToolTip(chip, slide.Title);
            AutomationProperties.SetName(chip, $"Slide {index + 1}, {slide.Title}");

            // Copied into a local so each click handler captures its own slide's index, which need
            // not equal the chip's position in the list.
            var slideIndex = slide.SlideIndex;
            chip.Click += (_, _) => _jump(slideIndex);

            _chips.Add(chip);
            _pictures.Add((slide.SlideId, picture));
            _timeline.Children.Add(chip);
        }

        // Not awaited, so the build returns at once and the pictures fill in afterwards.
        _ = LoadPicturesAsync(generation);
    }

    public void Clear()
    {
        _generation++;
        _timeline.Children.Clear();
        _chips.Clear();
        _pictures.Clear();
    }

    private async Task LoadPicturesAsync(int generation)
    {
        // Iterates a snapshot, since Clear or a rebuild can empty _pictures while an await is
        // pending.
        foreach (var (slideId, picture) in _pictures.ToArray())
        {
            if (generation != _generation)
                return;

            DisplayList? list;
            try
            {
                list = await _displays.GetAsync(slideId).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (InvalidOperationException)
            {
                break;
            }

            // Checked again after the await, because a rebuild during the fetch would otherwise
            // put the list into a host that is no longer shown.
            if (generation != _generation)
                return;

            // A null list leaves only that thumbnail bare and the loop moves on; the cancellation
            // or invalid-operation exceptions above end the whole load instead.
            if (list is not null)
            {
                // Real deck geometry — size the chips so that nothing crops.
                if (list.Width > 0 && list.Height > 0 && Math.Abs(list.Width / list.Height - _aspect) > 0.01)
                {
                    _aspect = list.Width / list.Height;
                    foreach (var (_, host) in _pictures)
                        host.Width = PictureHeight * _aspect;
                }

                picture.DisplayList = list;
            }
        }
    }

    /// <summary>Mark the passed chip with a border and lit ground, and bring it
    /// into view.</summary>
    public void LightChip(int index)
    {
        for (var i = 0; i < _chips.Count; i++)
        {
            // An out-of-range index such as -1 unlights every chip and then returns before
            // scrolling.
            var lit = i == index;
            _chips[i].Background = lit ? LitChip : NoFill;
            _chips[i].BorderBrush = lit ? Ring : null;
            AutomationProperties.SetItemStatus(_chips[i], lit ? "On show" : "");
        }

        if (index < 0 || index >= _chips.Count)
            return;

        var chip = _chips[index];
        // Queued at low priority so that layout can run first; if the chip or viewport still has
        // no width, the scroll is skipped.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            try
            {
                // Nothing to centre until the chip and the viewport are measured.
                if (chip.ActualWidth <= 0 || _timelineScroll.ViewportWidth <= 0)
                    return;

                var point = chip.TransformToVisual(_timeline).TransformPoint(new Windows.Foundation.Point(0, 0));
                // Places the chip's centre at the viewport's centre, clamped between 0 and the
                // furthest scroll offset. For a chip at X 500 and 118 wide in a 400-wide viewport,
                // the target is 500 + 59 − 200 = 359.
                var target = Math.Clamp(
                    point.X + (chip.ActualWidth / 2) - (_timelineScroll.ViewportWidth / 2),
                    0,
                    Math.Max(0, _timelineScroll.ExtentWidth - _timelineScroll.ViewportWidth));
                _timelineScroll.ChangeView(target, null, null, disableAnimation: false);
            }
            catch (ArgumentException)
            {
                // The chip may have left the tree between probe and measure.
            }
            catch (InvalidOperationException)
            {
                // Control not loaded (state changed between probe and measure).
            }
        });
    }
}
