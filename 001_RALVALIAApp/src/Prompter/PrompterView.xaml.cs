using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RALVALIA.App.Platform;
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;
using RALVALIA.Engine;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using Windows.UI.ViewManagement;

namespace RALVALIA.App.Prompter
{
    /// <summary>
    /// The rendering of one reading session: the script as running text, each word
    /// coloured by its reading state, a wash behind the word being heard, and a column
    /// that glides to keep the cursor on the reading line.
    /// </summary>
    public sealed partial class PrompterView : UserControl
    {
        private const double SideInset = 24.0;
        private static readonly TimeSpan Glide = TimeSpan.FromMilliseconds(250);
        internal static readonly FontFamily StageFont = new("Segoe UI Variable Display, Segoe UI");
        private static readonly Color FallbackGray = Color.FromArgb(255, 128, 128, 128);

        // The span's state, as the view last showed it.
        private const byte ShownRead = 1, ShownCursor = 2, ShownUpcoming = 3, ShownOwn = 4, ShownSkipped = 5;

        // A veil fade's phase. Kept as bytes rather than an enum: the fade tables are
        // per-word arrays and the kind is compared on every frame.
        private const byte FadeNone = 0, FadeIn = 1, FadeOut = 2;

        private readonly SolidColorBrush _read = new();
        private readonly SolidColorBrush _cursor = new();
        private readonly SolidColorBrush _upcoming = new();
        private readonly SolidColorBrush _backdrop = new();
        private readonly SolidColorBrush _washBrush = new();
        private readonly SolidColorBrush _skipped = new();

        private readonly Canvas _washLayer = new()
        {
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
        };
        private readonly Canvas _tickLayer = new()
        {
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        private readonly SolidColorBrush _tickBrush = new();
        private Rectangle[] _ticks = Array.Empty<Rectangle>();
        private StagePalette _palette = StagePalette.Night;

        // The viewport's scale and clip, applied in full-screen use.
        private readonly ScaleTransform _viewportScale = new();
        private readonly RectangleGeometry _viewportClip = new();
        // The inset wash. IsHitTestVisible is false so it never blocks clicks.
        private readonly Rectangle _wash = new() { IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        private readonly bool _animations = new UISettings().AnimationsEnabled;

        // The frame callback runs only while something is in motion: a glide, or a
        // heard-veil fade. It is subscribed for the motion's lifetime rather than for
        // the view's.
        private readonly List<int> _fading = new();
        private readonly UISettings _colorSettings = new();
        private Color _grayText = FallbackGray;
        private double[] _level = Array.Empty<double>();
        private double[] _levelFrom = Array.Empty<double>();
        private double[] _levelTo = Array.Empty<double>();
        private long[] _fadeStart = Array.Empty<long>();
        private byte[] _fade = Array.Empty<byte>();
        private byte[] _shown = Array.Empty<byte>();
        // One brush per word that has ever shown the heard veil, reused by exact colour; no
        // brush object is allocated per render. Allocated alongside _shown because the two
        // are parallel: a span whose cached kind is ShownOwn always has a brush here.
        private SolidColorBrush[] _veilBrush = Array.Empty<SolidColorBrush>();
        // The word the inset wash is currently aligned to, and whether its rectangle reflects the
        // current layout. UpdateWash measures only when the cue moves or the wash is invalidated
        // by a layout, and otherwise just settles visibility against the scroll offset.
        private int _washWord = -1;
        private bool _washValid;
        private Rect _washRect;

        private bool _framesOn;
        private TextBlock[] _blocks = Array.Empty<TextBlock>();
        private Run[] _runs = Array.Empty<Run>();
        private ReadingSession? _session;
        private bool _dyslexia;
        private double _textSize = 26;
        private int _lines = 3;
        private double _lead;
        private double _scale = 1;

        private bool _fullScreen;
        private double _viewportTop;
        private double _drawHeight;
        private double _regionHeight;
        private ulong _layoutEpoch;
        private bool _relayingOut;

        // The line centres last sent to the engine.
        private float[] _sentCentres = Array.Empty<float>();
        private double _followedRowTop = double.NaN;

        private bool _layoutQueued;
        private bool _engineScrolls;
        private StripConfiguration? _sentStrip;
        private double _sentContentHeight = double.NaN;
        private StripGeometry? _strip;

        // Set when strip geometry could not be sent while reading; the next phase change lays out again.
        private bool _heldBack;

        // The drawn offset, held separately from the column's transform so the glide
        // can restart from wherever it is, without reading the transform back.
        private double _offset;
        private double _glideFrom, _glideTo;
        private long _glideStart;
        private bool _gliding;

        public PrompterView()
        {
            InitializeComponent();
            Stage.Background = _backdrop;
            _wash.Fill = _washBrush;
            _washLayer.Children.Add(_wash);
            Viewport.Children.Insert(0, _washLayer);
            Viewport.Children.Insert(1, _tickLayer);
            Viewport.RenderTransform = _viewportScale;
            Viewport.Clip = _viewportClip;
            Palette = StagePalette.Night;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // The phase handler is removed when unloaded; Show subscribes it again for the next
            // session.
            Unloaded += (_, _) =>
            {
                if (_session is not null)
                {
                    _session.PhaseChanged -= OnSessionPhaseChanged;
                }
            };
        }

        /// <summary>
        /// The colours the stage draws with. Assigning a palette repaints every word.
        /// </summary>
        internal StagePalette Palette
        {
            set
            {
                _palette = value;
                _backdrop.Color = value.Backdrop;
                _read.Color = value.Read;
                _cursor.Color = value.Cursor;
                _upcoming.Color = value.Upcoming;
                _washBrush.Color = value.Wash;
                // The persistent skipped run is the written colour blended toward the backdrop.
                _skipped.Color = value.Blend(value.Text, FarPaint.SkippedAlpha(value.Theme, value.IncreasedContrast));
                UpdateTickColour();
                _backdropRgb = StagePalette.ToRgb(value.Backdrop);
                _textRgb = StagePalette.ToRgb(value.Text);
                _heardAlpha = value.HeardAlpha;
                _upcomingAlpha = value.UpcomingAlpha;
                RefreshHighContrast();
                RepaintAll();
            }
        }

        private bool _highContrast;
        // The accessibility settings are consulted without rethrowing: a fault is
        // answered with High Contrast off.
        private AccessibilitySettings? _accessibility;
        private uint _backdropRgb, _textRgb;
        private double _heardAlpha, _upcomingAlpha;
        private int _skipFirst, _skipEnd;

        /// <summary>
        /// The type size, in epx.
        /// </summary>
        public double TextSize
        {
            get => _textSize;
            set
            {
                if (_textSize == value)
                {
                    return;
                }

                _textSize = value;
                ApplyTypography();
            }
        }

        /// <summary>
        /// Dyslexia-friendly weight and spacing.
        /// </summary>
        public bool DyslexiaFriendly
        {
            get => _dyslexia;
            set
            {
                if (_dyslexia == value)
                {
                    return;
                }

                _dyslexia = value;
                ApplyTypography();
            }
        }

        /// <summary>
        /// Mirrors the script for a rear-projecting teleprompter.
        /// </summary>
        public bool Mirrored
        {
            set => Flip.RenderTransform = new ScaleTransform { ScaleX = value ? -1 : 1 };
        }

        /// <summary>
        /// Sets the strip's lines per screen, whether the view is in full-screen use,
        /// and the text size.
        /// </summary>
        internal void Configure(int lines, bool fullScreen, double textSize)
        {
            lines = StripMetrics.ClampLines(lines);
            if (lines == _lines && fullScreen == _fullScreen && textSize == _textSize)
            {
                return;
            }

            _lines = lines;
            _fullScreen = fullScreen;
            _textSize = textSize;
            ApplyTypography();
        }

        /// <summary>The clamped strip height, in lines.</summary>
        internal int Lines => _lines;

        // The line pitch for the current text size.
        public double Pitch => StageTypeMetrics.Pitch(_textSize);

        public double TopInset => StripMetrics.TopInset(_textSize);
        public double ViewportHeight => StripMetrics.ViewportHeight(_lines, Pitch);

        /// <summary>
        /// The block's preferred height.
        /// </summary>
        public double StripHeight => StripMetrics.StripHeight(_lines, Pitch, _textSize);

        /// <summary>
        /// The width the column would fill with nothing clipping it, plus its lateral padding.
        /// </summary>
        public double PreferredWidth => MeasureColumn() + 48;

        /// <summary>
        /// The leading blank's height once the strip is laid out.
        /// </summary>
        internal double Lead => _lead;

        /// <summary>
        /// The writing column's width as the layout gave it, before the viewport adds
        /// back its 48 epx of lateral padding.
        /// </summary>
        internal double ColumnWidth => Column.Width;

        private double ReaderWidth =>
            _fullScreen && Math.Max(XamlRoot?.Size.Width ?? 0, Stage.ActualWidth) is { } root && root > Stage.ActualWidth
                ? root : Stage.ActualWidth;

        /// <summary>
        /// The full-screen viewport's total width: the accepted writing column plus its 48 epx
        /// of lateral padding.
        /// </summary>
        internal double StripWidth => Column.Width + 48;

        /// <summary>
        /// The drawing region's concrete height. Setting it re-places the viewport in
        /// full-screen use.
        /// </summary>
        internal double RegionHeight
        {
            get => _regionHeight;
            set
            {
                if (_regionHeight == value)
                {
                    return;
                }

                _regionHeight = value;
                if (_fullScreen && Stage.ActualWidth > 0 && Stage.ActualHeight > 0)
                {
                    PlaceViewport();
                }
            }
        }

        /// <summary>
        /// The full-screen block the viewport was last placed in, if any.
        /// </summary>
        internal FullScreenBlockLayout? Block { get; private set; }

        /// <summary>Raised after a layout pass, for the presenter's controls.</summary>
        internal event Action? LayoutChanged;

        /// <summary>
        /// Marks the run as skipped and repaints the words whose state changed.
        /// </summary>
        internal void SetSkippedRun(WordRun? run)
        {
            var first = _skipFirst;
            var end = _skipEnd;
            // A null run clears the skip. Both the old and new spans are repainted so words
            // leaving the span get their normal colour back.
            _skipFirst = run?.Start ?? 0;
            _skipEnd = run?.End ?? 0;

            if (_session is null || (first == _skipFirst && end == _skipEnd))
            {
                return;
            }

            RepaintRange(first, end);
            RepaintRange(_skipFirst, _skipEnd);
        }

        private void RepaintRange(int first, int end)
        {
            // Bounds are clamped, so a span past the word count or starting below zero is safe to
            // repaint.
            for (var word = Math.Max(first, 0); word < Math.Min(end, _runs.Length); word++)
            {
                PaintWord(word, animate: false);
            }
        }

        /// <summary>Lays a session out, starting at its cursor.</summary>
        public void Show(ReadingSession session)
        {
            if (_session is not null)
            {
                _session.PhaseChanged -= OnSessionPhaseChanged;
            }

            // The previous session's handler is removed first so phase changes from it no longer
            // reach this view.
            _session = session;
            _session.PhaseChanged += OnSessionPhaseChanged;

            // A fresh session: no engine layout and no estimate yet.
            _sentCentres = Array.Empty<float>();
            _sentStrip = null;
            _strip = null;
            _sentContentHeight = double.NaN;
            _heldBack = false;

            StopGlide();
            _offset = 0;
            Column.Translation = System.Numerics.Vector3.Zero;

            foreach (var block in _blocks)
            {
                block.SizeChanged -= OnBlockSizeChanged;
            }

            Column.Children.Clear();
            _blocks = new TextBlock[session.Paragraphs.Count];
            _runs = new Run[session.Progress.WordCount];
            ResetPaint(_runs.Length);

            for (var p = 0; p < _blocks.Length; p++)
            {
                var block = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                    FontFamily = StageFont,
                    FontWeight = FontWeights.Medium,
                    Foreground = _upcoming,
                    // The size is laid out as real pixels; system text scaling would
                    // change the pitch the strip is measured against.
                    IsTextScaleFactorEnabled = false,
                };
                block.SizeChanged += OnBlockSizeChanged;

                foreach (var segment in session.Paragraphs[p].Segments)
                {
                    switch (segment.Kind)
                    {
                        case SegmentKind.Word:
                            var run = new Run { Text = segment.Text };
                            // Runs are indexed by word number, not by position in the paragraph;
                            // spaces and breaks get no slot.
                            _runs[segment.Word] = run;
                            block.Inlines.Add(run);
                            break;
                        case SegmentKind.Space:
                            block.Inlines.Add(new Run { Text = " " });
                            break;
                        case SegmentKind.LineBreak:
                            block.Inlines.Add(new LineBreak());
                            break;
                    }
                }

                _blocks[p] = block;
                Column.Children.Add(block);
            }

            // A tick per paragraph division. They are not laid out with the text:
            // they are placed against the reported line centres.
            _tickLayer.Children.Clear();
            // One tick per boundary between paragraphs, so one fewer than paragraphs and none for
            // zero or one.
            _ticks = new Rectangle[Math.Max(0, _blocks.Length - 1)];
            for (var i = 0; i < _ticks.Length; i++)
            {
                _ticks[i] = new Rectangle { Width = StripMetrics.ParagraphTickWidth, Height = StripMetrics.ParagraphTickHeight, RadiusX = 1, RadiusY = 1, Fill = _tickBrush };
                _tickLayer.Children.Add(_ticks[i]);
            }

            RefreshHighContrast();

            for (var w = 0; w < _runs.Length; w++)
            {
                PaintWord(w, animate: false);
            }

            _engineScrolls = false;
            ApplyTypography();
        }

        /// <summary>
        /// Repaints the words whose state just moved, fading the heard veil where
        /// animations are on.
        /// </summary>
        public void UpdateWords(int first, int last)
        {
            if (_session is null)
            {
                return;
            }

            first = Math.Max(first, 0);
            last = Math.Min(last, _runs.Length - 1);

            for (var w = first; w <= last; w++)
            {
                PaintWord(w, animate: true);
            }

            UpdateWash();
            if (!_engineScrolls)
            {
                FollowCursor(animate: true);
                return;
            }

            if (_runs.Length != 0 && Stage.ActualHeight > 0)
            {
                RelayoutIfStale(Math.Min(_session.Progress.Cursor, _runs.Length - 1));
            }
        }

        /// <summary>
        /// Moves the column to the engine's offset at once.
        /// </summary>
        public void ScrollTo(double offset)
        {
            _engineScrolls = true;
            StopGlide();
            var target = Math.Max(0, offset);
            var moved = target != _offset;
            Present(target);
            // Only a real move while paused is reported; a move to the same offset raises nothing.
            if (moved && _session is { Phase: ReadingPhase.Paused })
            {
                ReadingLineMoved?.Invoke();
            }
        }

        /// <summary>Raised when an engine scroll moves the script while paused.</summary>
        internal event Action? ReadingLineMoved;

        /// <summary>
        /// The reading row's drawn top and height, after the viewport's scale.
        /// </summary>
        internal (double Top, double Height) ReadingBand
            => (_viewportTop + ReadingSlot * Pitch * _scale, Pitch * _scale);

        /// <summary>The reading line's row within the strip.</summary>
        internal int ReadingSlot => _strip?.Slot ?? StripMetrics.ReadingSlot(_lines);

        /// <summary>
        /// Reports the current viewport to the session.
        /// </summary>
        public void ReportPresented() => ReportViewport();

        private void ApplyTypography()
        {
            var pitch = Pitch;
            var weight = new FontWeight { Weight = DyslexiaText.WeightFor(_dyslexia) };
            var spacing = DyslexiaText.CharacterSpacingFor(_dyslexia);

            foreach (var block in _blocks)
            {
                block.FontSize = _textSize;
                block.LineHeight = pitch;
                block.FontWeight = weight;
                block.CharacterSpacing = spacing;
            }

            // The non-zero spacing is kept as it stands; paragraphs otherwise sit flush, with each
            // row on the pitch.
            Column.Spacing = StripMetrics.ParagraphHairline;

            Layout();
        }

        private void OnStageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            Stage.Clip = new RectangleGeometry
            {
                Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height),
            };

            Layout();
        }

        private void OnBlockSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The re-measure never runs inside its own notification; it queues once.
            if (_layoutQueued)
            {
                return;
            }

            _layoutQueued = true;
            if (!UiDispatch.Post(DispatcherQueue, () =>
            {
                _layoutQueued = false;
                Layout();
            }))
            {
                _layoutQueued = false;
            }
        }

        private void OnSessionPhaseChanged()
        {
            // Only a held-back layout is redone here; otherwise a phase change only re-places the
            // full-screen viewport, whose continuation area depends on the phase.
            if (_heldBack && _session is { Phase: not ReadingPhase.Reading })
            {
                _heldBack = false;
                Layout();
                return;
            }

            if (_fullScreen && Stage.ActualWidth > 0 && Stage.ActualHeight > 0)
            {
                PlaceViewport();
            }
        }

        private void ConfigureStrip()
        {
            if (_session is null)
            {
                return;
            }

            var configuration = StripMetrics.Configuration(_lines, Pitch);
            if (_sentStrip == configuration)
            {
                return;
            }

            // The strip configuration is not changed mid-reading; it is sent on the next phase
            // change out of Reading.
            if (_session.Phase == ReadingPhase.Reading)
            {
                _heldBack = true;
                return;
            }

            _strip = _session.ConfigureStrip(configuration);
            _sentStrip = configuration;
        }

        private void Layout()
        {
            if (_session is null || Stage.ActualWidth <= 0 || Stage.ActualHeight <= 0)
            {
                return;
            }

            var natural = MeasureColumn();
            // Outside full screen the column is its natural width, narrowed to keep SideInset on
            // both sides and never negative.
            Column.Width = _fullScreen
                ? FullScreenReading.ColumnWidth(ReaderWidth, natural)
                : Math.Max(0, Math.Min(natural, Stage.ActualWidth - 2 * SideInset));

            ConfigureStrip();
            _lead = _strip?.LeadHeight ?? StripMetrics.LeadHeight(_lines, Pitch, Pitch);
            // Leading and trailing blanks: the first and last lines can each reach the
            // reading line.
            Column.Padding = new Thickness(0, _lead, 0, ViewportHeight);

            PlaceViewport();

            // Forced so the run character rects read below reflect the new width and padding.
            Column.UpdateLayout();
            _washLayer.Width = Column.Width;
            // At least 1 so the canvas keeps a size before the column has measured.
            _washLayer.Height = Math.Max(1, Column.ActualHeight);
            _washValid = false;

            var centres = new float[_runs.Length];
            for (var w = 0; w < _runs.Length; w++)
            {
                centres[w] = (float)(RowTop(w) + Pitch / 2);
            }

            PlaceTicks(centres);

            // Centres are compared with a half-epx tolerance so sub-pixel jitter does not bump the
            // epoch and resend geometry.
            var changed = centres.Length != _sentCentres.Length;
            for (var w = 0; !changed && w < centres.Length; w++)
            {
                // Written as a negated <= so a NaN centre counts as changed.
                changed = !(Math.Abs(centres[w] - _sentCentres[w]) <= 0.5f);
            }

            // Content height is the last word's row centre plus half a pitch, which is that row's
            // bottom.
            if (_strip is not null && centres.Length != 0 && float.IsFinite(centres[^1]))
            {
                var height = centres[^1] + Pitch / 2;
                if (!(Math.Abs(height - _sentContentHeight) <= 0.5))
                {
                    // While reading, the engine's content height is not changed under it;
                    // _heldBack makes the next phase change lay out and send it.
                    if (_session.Phase == ReadingPhase.Reading)
                    {
                        _heldBack = true;
                    }
                    else
                    {
                        _session.ReportContentHeight(height);
                        _sentContentHeight = height;
                    }
                }
            }

            if (changed)
            {
                // The epoch advances only once geometry has been sent, so viewport reports always
                // name the geometry the engine holds.
                var epoch = _layoutEpoch + 1;
                _session.ReportGeometry(centres, epoch);
                _layoutEpoch = epoch;
                _sentCentres = centres;
            }

            // Clearing the followed row forces FollowCursor to place the column again after any
            // layout.
            _followedRowTop = double.NaN;
            if (_strip is not null)
            {
                // A strip-driven script stays where the engine put it through a
                // relayout of its own making.
                _engineScrolls = true;
            }

            if (_engineScrolls)
            {
                // Re-presents the current offset without animation so the engine hears the
                // viewport against the new epoch.
                GlideTo(_offset, animate: false);
            }
            else
            {
                FollowCursor(animate: false);
            }

            UpdateWash();
            LayoutChanged?.Invoke();
        }

        /// <summary>
        /// Places the viewport at its top inset and clips it to its drawn height; in
        /// full-screen use the block layout supplies its top, scale, and height.
        /// </summary>
        private void PlaceViewport()
        {
            var top = TopInset;
            var width = Column.Width + 48;
            var offsetX = 0.0;
            var scale = 1.0;
            var height = ViewportHeight;
            FullScreenBlockLayout? block = null;
            if (_fullScreen)
            {
                var fit = FullScreenBlock.Place(
                    ReaderWidth,
                    Stage.ActualHeight,
                    0,
                    readingWidth: width,
                    _textSize,
                    StripHeight,
                    Pitch,
                    TopInset,
                    ReadingSlot,
                    _regionHeight);
                if (fit is { } presented)
                {
                    block = presented;
                    var reading = presented.Reading;
                    scale = reading.Scale;
                    // The top inset is scaled with the viewport, since the render transform scales
                    // everything under it.
                    top = reading.StageTop + TopInset * scale;
                    height = reading.ViewportHeight;
                    // The continuation area is added only in Paused, Catchup and Ending, so the
                    // drawn height grows with those phases.
                    if (presented.ShowsContinuation && (_session is { Phase: ReadingPhase.Paused or ReadingPhase.Ended } || _session?.Status.Kind == ReadingStatusKind.CatchingUp))
                    {
                        height += reading.ContinuationHeight;
                    }
                }
            }
            Block = block;

            _viewportTop = top;
            _scale = scale;
            _drawHeight = height;
            Viewport.Margin = new Thickness(offsetX, top, 0, 0);
            Viewport.Width = width;
            Viewport.Height = height;
            _viewportClip.Rect = new Rect(0, 0, width, height);
            _viewportScale.ScaleX = scale;
            _viewportScale.ScaleY = scale;
            ApplyWashVisibility();
        }

        private void PlaceTicks(float[] centres)
        {
            _tickLayer.Width = Viewport.Width;
            _tickLayer.Height = Math.Max(1, Column.ActualHeight);
            var paragraphs = _session!.Paragraphs;
            for (var i = 0; i < _ticks.Length && i + 1 < paragraphs.Count; i++)
            {
                var first = paragraphs[i + 1].FirstWord;
                // A paragraph beginning past the measured words, or whose centre is not finite,
                // keeps its tick where it last was.
                if (first >= centres.Length || !float.IsFinite(centres[first]))
                {
                    continue;
                }

                Canvas.SetLeft(_ticks[i], StripMetrics.ParagraphTickInset);
                // The tick is 2 epx high, so an offset of 1 centres it on the line centre.
                Canvas.SetTop(_ticks[i], centres[first] - 1);
            }
        }

        private void UpdateTickColour()
        {
            _tickBrush.Color = _highContrast ? _grayText : _palette.BlendText(StripMetrics.ParagraphTickOpacity);
        }

        private double ReadingLineTop() => ReadingSlot * Pitch;

        private double MeasureColumn() => StageTypeMetrics.ColumnWidth(_textSize);

        /// <summary>
        /// Puts the cursor's row on the reading line.
        /// </summary>
        private void FollowCursor(bool animate)
        {
            if (_session is null || _runs.Length == 0 || Stage.ActualHeight <= 0)
            {
                return;
            }

            var cursor = Math.Min(_session.Progress.Cursor, _runs.Length - 1);

            // Relayout from the live row box before choosing the presentation offset,
            // rather than following stale centres.
            if (RelayoutIfStale(cursor))
            {
                return;
            }

            var rowTop = RowTop(cursor);

            // No row movement since the last answer.
            if (Math.Abs(rowTop - _followedRowTop) < 0.5)
            {
                return;
            }

            _followedRowTop = rowTop;
            GlideTo(rowTop - ReadingLineTop(), animate);
        }

        private bool RelayoutIfStale(int word)
        {
            var current = (float)(RowTop(word) + Pitch / 2);
            // No relayout when the word has no sent centre, when it is within half an epx of what
            // the engine has, or while a relayout is already running.
            if (word >= _sentCentres.Length || Math.Abs(current - _sentCentres[word]) <= 0.5f || _relayingOut)
            {
                return false;
            }

            // The relayout is synchronous, and guarded against re-entry.
            _relayingOut = true;
            try
            {
                Layout();
            }
            finally
            {
                _relayingOut = false;
            }

            return true;
        }

        /// <summary>
        /// The word's row top in column space: its own paragraph's row, plus the
        /// paragraph's offset within the shared column.
        /// </summary>
        private double RowTop(int word)
        {
            var block = _blocks[ParagraphOf(word)];
            var inner = _runs[word].ContentStart.GetCharacterRect(LogicalDirection.Forward);
            // The row is taken from the character's vertical centre divided by the pitch and
            // floored. With pitch 40 and a box at Y=85, height 30, the centre is 100 and the row
            // is 2, so the row top is 80 whatever the glyph's own ascent.
            var row = Math.Floor((inner.Y + inner.Height / 2) / Pitch);
            // Each paragraph's offset is measured against the first block, so all rows share one
            // column space; adding _lead puts them below the leading blank.
            var innerTop = block.TransformToVisual(_blocks[0]).TransformPoint(default).Y;
            return _lead + innerTop + row * Pitch;
        }

        private int ParagraphOf(int word)
        {
            // Binary search for the last paragraph whose FirstWord is at or below the word. The
            // midpoint rounds up so low = mid always makes progress. Paragraph starts must be
            // ascending.
            var paragraphs = _session!.Paragraphs;
            var low = 0;
            var high = paragraphs.Count - 1;
            while (low < high)
            {
                var mid = (low + high + 1) / 2;
                if (paragraphs[mid].FirstWord <= word)
                {
                    low = mid;
                }
                else
                {
                    high = mid - 1;
                }
            }

            return low;
        }

        private void GlideTo(double target, bool animate)
        {
            // Offsets are never negative; the column cannot scroll above its leading blank.
            target = Math.Max(0, target);
            if (!animate || !_animations)
            {
                StopGlide();
                Present(target);
                return;
            }

            // Moves under half an epx are skipped to avoid restarting a glide for nothing.
            if (Math.Abs(target - _offset) < 0.5)
            {
                return; // already there
            }

            _glideFrom = _offset;
            _glideTo = target;
            _glideStart = Stopwatch.GetTimestamp();

            // A running glide just takes the new endpoints; frames are already on.
            if (_gliding)
            {
                return;
            }

            _gliding = true;
            StartFrames();
        }

        private void OnFrame(object? sender, object e)
        {
            if (_gliding)
            {
                // Progress over the fixed 250 ms glide, capped at 1. A retarget restarts the clock
                // from the current offset.
                var t = Math.Min(1, Stopwatch.GetElapsedTime(_glideStart) / Glide);
                // Cubic ease-out: quick at first, settling at the end; at t=0.5 the column has
                // covered 87.5 % of the way.
                var eased = 1 - Math.Pow(1 - t, 3);
                Present(_glideFrom + (_glideTo - _glideFrom) * eased);
                if (t >= 1)
                {
                    StopGlide();
                }
            }

            if (_fading.Count > 0)
            {
                StepFades(Stopwatch.GetTimestamp());
            }

            StopFramesIfIdle();
        }

        private void StartFrames()
        {
            if (_framesOn)
            {
                return;
            }

            _framesOn = true;
            CompositionTarget.Rendering += OnFrame;
        }

        private void StopFramesIfIdle()
        {
            // Frames stop only when no glide and no fade remain, so either kind of motion keeps
            // the callback alive.
            if (!_framesOn || _gliding || _fading.Count > 0)
            {
                return;
            }

            _framesOn = false;
            CompositionTarget.Rendering -= OnFrame;
        }

        private void StopGlide()
        {
            if (!_gliding)
            {
                return;
            }

            _gliding = false;
            StopFramesIfIdle();
        }

        /// <summary>
        /// Moves the column and its layers by the offset and tells the engine what is
        /// on screen.
        /// </summary>
        private void Present(double offset)
        {
            _offset = offset;
            // Translation rather than layout, so scrolling never triggers a re-measure; the wash
            // and tick layers move with the column so their column-space positions stay aligned.
            Column.Translation = new System.Numerics.Vector3(0, (float)-offset, 0);
            _washLayer.Translation = new System.Numerics.Vector3(0, (float)-offset, 0);
            _tickLayer.Translation = new System.Numerics.Vector3(0, (float)-offset, 0);
            ApplyWashVisibility();
            ReportViewport();
        }

        private void ReportViewport()
        {
            // Epoch 0 means no geometry has been sent yet, so there is nothing for a viewport
            // report to refer to.
            if (_session is null || _layoutEpoch == 0)
            {
                return;
            }

            _session.ReportViewport(_offset, ViewportHeight, _layoutEpoch);
        }

        private void ResetPaint(int words)
        {
            _fading.Clear();
            _level = new double[words];
            _levelFrom = new double[words];
            _levelTo = new double[words];
            _fadeStart = new long[words];
            _fade = new byte[words];
            _shown = new byte[words];
            _veilBrush = new SolidColorBrush[words];
            // A fresh session has no inset wash until it lays out.
            _washWord = -1;
            _washValid = false;
            _wash.Visibility = Visibility.Collapsed;
            // A fresh session starts with no skipped span.
            _skipFirst = 0;
            _skipEnd = 0;
            StopFramesIfIdle();
        }

        private void RepaintAll()
        {
            if (_session is null)
            {
                return;
            }

            for (var w = 0; w < _runs.Length; w++)
            {
                PaintWord(w, animate: false);
            }

            _washValid = false;
            UpdateWash();
        }

        private void PaintWord(int word, bool animate)
        {
            var progress = _session!.Progress;

            // The skipped span is painted as skipped regardless of its heard level.
            if (word >= _skipFirst && word < _skipEnd)
            {
                EndFade(word);
                _level[word] = 0;
                SetBrush(word, ShownSkipped, _skipped);
                return;
            }

            if (progress.StateOf(word) == WordState.Read)
            {
                EndFade(word);
                _level[word] = 0;
                SetBrush(word, ShownRead, _read);
                return;
            }

            var target = progress.VeilStrengthOf(word);
            // In high contrast the level is still recorded without fading, so leaving high
            // contrast repaints from the right level.
            if (_highContrast)
            {
                // High contrast: the heard state paints with the system GrayText colour,
                // without fading.
                EndFade(word);
                _level[word] = target;
                if (target > 0)
                {
                    SetOwnColour(word, _grayText);
                    return;
                }

                SetRoleBrush(word);
                return;
            }

            if (!animate || !_animations)
            {
                EndFade(word);
                _level[word] = target;
            }
            else if (_fade[word] != FadeNone ? target != _levelTo[word] : target != _level[word])
            {
                var from = _level[word];
                // The new fade starts from the current, possibly mid-fade, level, so reversing
                // direction has no jump.
                StartFade(word, from, target, target > from ? FadeIn : FadeOut);
            }

            ApplyLevel(word);
        }

        /// <summary>
        /// Paints one span at its current heard level. An unveiled word uses the shared
        /// role brush; any mixture reuses the word's own solid-colour brush.
        /// </summary>
        private void ApplyLevel(int word)
        {
            // A word at level zero with no fade in flight goes back to the shared role brush;
            // during a fade-out that reaches zero the own brush is kept until the fade ends.
            if (_level[word] <= 0 && _fade[word] == FadeNone)
            {
                SetRoleBrush(word);
                return;
            }

            // The cursor word mixes from full opacity and other words from the upcoming alpha, so
            // the veil fades toward each word's own role colour.
            var alpha = HeardVeil.EffectiveAlpha(word == _session!.Progress.Cursor ? 1 : _upcomingAlpha, _heardAlpha, _level[word]);
            SetOwnColour(word, StagePalette.FromRgb(
                HeardVeil.Blend(_backdropRgb, _textRgb, alpha)));
        }

        private void SetRoleBrush(int word)
        {
            if (word == _session!.Progress.Cursor)
            {
                SetBrush(word, ShownCursor, _cursor);
                return;
            }

            SetBrush(word, ShownUpcoming, _upcoming);
        }

        private void SetOwnColour(int word, Color colour)
        {
            // Allocated once per word on first need and then recoloured; the equality check avoids
            // a property change when the colour is unchanged.
            var brush = _veilBrush[word] ??= new SolidColorBrush(colour);

            if (brush.Color != colour)
            {
                brush.Color = colour;
            }

            SetBrush(word, ShownOwn, brush);
        }

        /// <summary>
        /// The cached kind stops Foreground being reassigned every frame. ShownOwn always maps to
        /// the word's own brush, whose colour is changed in place, so the early return is still
        /// correct for it.
        /// </summary>
        private void SetBrush(int word, byte kind, SolidColorBrush brush)
        {
            if (_shown[word] == kind)
            {
                return;
            }

            _shown[word] = kind;
            _runs[word].Foreground = brush;
        }

        private void StartFade(int word, double from, double to, byte kind)
        {
            _levelFrom[word] = from;
            _levelTo[word] = to;
            _fadeStart[word] = Stopwatch.GetTimestamp();
            if (_fade[word] == FadeNone)
            {
                _fading.Add(word);
            }

            _fade[word] = kind;
            StartFrames();
        }

        private void EndFade(int word)
        {
            if (_fade[word] == FadeNone)
            {
                return;
            }

            _fade[word] = FadeNone;
            _fading.Remove(word);
        }

        /// <summary>
        /// Walks the fading list backwards so RemoveAt on a finished fade does not shift the words
        /// still to be stepped in this pass.
        /// </summary>
        private void StepFades(long now)
        {
            for (var i = _fading.Count - 1; i >= 0; i--)
            {
                var word = _fading[i];
                var elapsed = Stopwatch.GetElapsedTime(_fadeStart[word], now).TotalSeconds;
                var rising = _fade[word] == FadeIn;
                var level = rising
                    ? HeardVeil.FadeInLevel(_levelFrom[word], _levelTo[word], elapsed)
                    : HeardVeil.FadeOutLevel(_levelFrom[word], _levelTo[word], elapsed);

                // Once the fade's time is up it lands exactly on its target.
                if (elapsed >= (rising ? HeardVeil.FadeInSeconds : HeardVeil.FadeOutSeconds))
                {
                    level = _levelTo[word];
                    _fade[word] = FadeNone;
                    _fading.RemoveAt(i);
                }

                _level[word] = level;
                ApplyLevel(word);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            RefreshHighContrast();
            RepaintAll();
            _colorSettings.ColorValuesChanged += OnColorValuesChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) => _colorSettings.ColorValuesChanged -= OnColorValuesChanged;

        private void OnColorValuesChanged(UISettings sender, object? args)
        {
            // Colour changes are posted to the dispatcher before repainting, since brush updates
            // happen on the UI thread.
            UiDispatch.Post(DispatcherQueue, () =>
            {
                RefreshHighContrast();
                RepaintAll();
            });
        }

        private void RefreshHighContrast()
        {
            try
            {
                _accessibility ??= new AccessibilitySettings();
                _highContrast = _accessibility.HighContrast;
                // Outside high contrast the fixed gray is kept, so the resource lookup runs only
                // when it is used.
                _grayText = _highContrast ? GrayText() : FallbackGray;
                UpdateTickColour();
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException or ArgumentException or InvalidCastException)
            {
                _highContrast = false;
            }
        }

        /// <summary>
        /// The system GrayText colour, read from the application resources; only if that
        /// lookup yields nothing usable does it ask the UI settings object, and only if
        /// that also faults is it answered with the fallback gray.
        /// </summary>
        private static Color GrayText()
        {
            try
            {
                var resources = Application.Current.Resources;
                if (resources.ContainsKey("SystemColorGrayTextColor") &&
                    resources["SystemColorGrayTextColor"] is Color colour)
                {
                    return colour;
                }

                return new UISettings().UIElementColor(UIElementType.GrayText);
            }
            catch (Exception ex) when (ex is COMException or InvalidOperationException or UnauthorizedAccessException or ArgumentException or InvalidCastException)
            {
                return FallbackGray;
            }
        }

        /// <summary>
        /// Keeps one low-opacity wash behind the word being heard. The rectangle is
        /// measured only when the cue moves or a layout invalidated it.
        /// </summary>
        private void UpdateWash()
        {
            var cue = _session?.Progress.HearingCueWord;
            // No cue, or a cue past the laid-out words, hides the wash and forces a measure the
            // next time it appears.
            if (cue is null || cue.Value >= _runs.Length)
            {
                _washWord = -1;
                _washValid = false;
                ApplyWashVisibility();
                return;
            }

            var word = cue.Value;
            if (!_washValid || word != _washWord)
            {
                _washWord = word;
                _washValid = TryMeasureWash(word, out var rect);
                if (_washValid)
                {
                    _washRect = rect;
                    Canvas.SetLeft(_wash, rect.X);
                    Canvas.SetTop(_wash, rect.Y);
                    _wash.Width = rect.Width;
                    _wash.Height = rect.Height;
                    // Corners are at most 6 epx and never more than half the height, so a short
                    // band becomes a pill.
                    _wash.RadiusX = Math.Min(rect.Height / 2, 6);
                    _wash.RadiusY = _wash.RadiusX;
                }
            }

            ApplyWashVisibility();
        }

        private void ApplyWashVisibility()
        {
            // Shown only when the measured band overlaps the visible window from the offset down
            // the drawn height.
            var visible = _washValid &&
                _washRect.Y + _washRect.Height > _offset &&
                _washRect.Y < _offset + _drawHeight;

            var state = visible ? Visibility.Visible : Visibility.Collapsed;
            if (_wash.Visibility != state)
            {
                _wash.Visibility = state;
            }
        }

        /// <summary>
        /// Measures the word's same-line band, not the first character of a
        /// wrapped word. The result is in _washLayer space, which is why the layer is
        /// translated by the same amount as the script column.
        /// </summary>
        private bool TryMeasureWash(int word, out Rect rect)
        {
            rect = default;
            try
            {
                var run = _runs[word];
                var first = run.ContentStart.GetCharacterRect(LogicalDirection.Forward);
                var last = run.ContentEnd.GetCharacterRect(LogicalDirection.Backward);
                var right = first.X + first.Width;
                // The end is used only when the word's first and last characters share a line; a
                // wrapped word's wash covers just its first character.
                if (Math.Abs(last.Y - first.Y) < 1)
                {
                    right = Math.Max(right, last.X + last.Width);
                }

                var innerTop = _blocks[ParagraphOf(word)].TransformToVisual(_blocks[0]).TransformPoint(default);
                (double x, double y, double width, double height, _) =
                    HeardVeil.WashRect(innerTop.X + first.X, _lead + innerTop.Y + first.Y,
                        right - first.X, first.Height);
                // Non-finite or empty rectangles count as unmeasured, and the wash stays hidden.
                if (!double.IsFinite(x) || !double.IsFinite(y) || width <= 0 || height <= 0)
                {
                    return false;
                }

                rect = new Rect(x, y, width, height);
                return true;
            }
            catch (Exception ex) when (ex is COMException or ArgumentException or InvalidOperationException)
            {
                return false;
            }
        }
    }
}
