/*
 * Draws a slide's annotation overlay on the composition layer: dry and wet ink strokes, the laser
 * trail, pointer effects (laser dot, magnifier lens, spotlight), note and stamp cards, and playful
 * reveal effects, with XAML text labels and filled shapes layered beside it. The caller stamps
 * work with an epoch and slide id through BeginSlide, Invalidate and ClearAnnotations, sets
 * capture sources with SetSources, lays out text and fills ahead of time with PrepareText, then
 * calls Apply for each frame. Frames whose epoch or slide differ are dropped. Almost every visual
 * comes from a lazily grown pool indexed by position; Apply reuses, reconfigures or hides slots
 * instead of removing them, and skips property writes whose value is unchanged. Three visual
 * surfaces capture _cleanSource, the authored underlay and the next slide, and each is bound only
 * in frames that draw from it.
 */
using System.Diagnostics;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using RALVALIA.Core.Slides.Annotation;
using RALVALIA.Slides.Rendering.Annotation;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace RALVALIA.App.Slides.Annotation;

/// <summary>
/// Owns composition visuals under the host element and, when the host is a Panel, four child
/// canvases. Apply must run on the host's UI thread because it writes XAML and composition objects
/// directly.
/// </summary>
public sealed class AnnotationCompositionRenderer : IDisposable
{
    /// <summary>
    /// Total line slots. Ink (dry plus wet) fills indices from zero, and the laser trail fills
    /// indices from InkSegmentCapacity upward, which leaves 64 trail slots.
    /// </summary>
    public const int SegmentCapacity = 69952;
    private const int InkSegmentCapacity = 69888;
    /// <summary>
    /// Upper bound on marks in one frame. Apply rejects larger frames outright rather than drawing
    /// part of them, and every per-mark array below is sized to it.
    /// </summary>
    private const int MaximumMarks = 256;
    /// <summary>
    /// Serves both as the number of horizontal dimmer strips and as the spotlight hole radius in
    /// deck units. The rings also start their radii from it.
    /// </summary>
    private const int SpotlightStrips = 96;
    private const int EffectCapacity = 136;
    /// <summary>
    /// Number of simultaneous Tear, Crumple and PeelCorner animations. FitsMotionBudget checks each
    /// frame against it before anything is drawn.
    /// </summary>
    private const int MotionCapacity = 8;
    /// <summary>
    /// Eight offsets for halo copies of label text: four axis directions and four diagonals, the
    /// diagonals normalised to unit length so every copy sits the same distance from the main text.
    /// </summary>
    private static readonly Vector2[] HaloDirections =
    [
        new(-1, 0), new(1, 0), new(0, -1), new(0, 1),
        new(-0.707107f, -0.707107f), new(0.707107f, -0.707107f), new(-0.707107f, 0.707107f), new(0.707107f, 0.707107f)
    ];
    private const int ScratchCapacity = 32768;
    /// <summary>
    /// Strips per tear, crumple or peel animation. Apply also uses it to cap the laser trail, so at
    /// most 63 trail lines are drawn.
    /// </summary>
    private const int PaperPieces = 64;
    private readonly FrameworkElement _host;
    private readonly Compositor _compositor;
    private readonly ContainerVisual _root;
    private readonly ContainerVisual _deck;
    private readonly ContainerVisual _pointerRoot;
    private readonly ContainerVisual _pointerDeck;
    private readonly ShapeVisual _ink;
    private readonly ShapeVisual _laserTrail;
    /// <summary>
    /// Pool of line slots, created on first use by MakeSegment. A slot keeps its shape in the ink
    /// or trail ShapeVisual permanently, and unused slots are hidden by setting opacity to zero.
    /// </summary>
    private readonly LineSlot[] _segments = new LineSlot[SegmentCapacity];
    /// <summary>
    /// Per-mark half-open range [start, end) of segment indices, filled when the dry frame is
    /// rebuilt. Apply uses it to restyle only the segments of one mark.
    /// </summary>
    private readonly int[] _markStarts = new int[MaximumMarks];
    private readonly int[] _markEnds = new int[MaximumMarks];
    /// <summary>
    /// Last opacity pushed to each mark's segments. NaN marks a range as stale, because NaN
    /// compares unequal to every value and forces the next write.
    /// </summary>
    private readonly double[] _markOpacities = new double[MaximumMarks];
    private readonly SpriteVisual[] _markCards = new SpriteVisual[MaximumMarks];
    private readonly CompositionColorBrush[] _markCardBrushes = new CompositionColorBrush[MaximumMarks];
    private readonly bool[] _markCardShown = new bool[MaximumMarks];
    /// <summary>
    /// Two strips per spotlight row: one left of the hole and one right of it.
    /// </summary>
    private readonly SpriteVisual[] _dimmer = new SpriteVisual[SpotlightStrips * 2];
    private readonly CompositionColorBrush _noteBrush;
    private readonly CompositionColorBrush _dimBrush;
    /// <summary>
    /// Sixteen soft-edge rings drawn around the spotlight hole. Their radii and alpha are fixed in
    /// the constructor; only their centre moves.
    /// </summary>
    private readonly CompositionEllipseGeometry[] _spotRings = new CompositionEllipseGeometry[16];
    private readonly CompositionColorBrush[] _spotBrushes = new CompositionColorBrush[16];
    private readonly CompositionEllipseGeometry _laserGeometry;
    private readonly CompositionColorBrush _laserBrush;
    private readonly ShapeVisual _laser;
    private readonly ContainerVisual _lens;
    private readonly SpriteVisual _lensImage;
    private readonly CompositionRectangleGeometry _lensClip;
    private readonly ShapeVisual _spotSoft;
    /// <summary>
    /// Capture surfaces for _cleanSource, the authored underlay and the next slide. Each one's
    /// SourceVisual is set in Apply only while something shown needs it, and cleared otherwise.
    /// </summary>
    private readonly CompositionVisualSurface _cleanSurface;
    private readonly CompositionVisualSurface _underlaySurface;
    private readonly CompositionVisualSurface _nextSurface;
    private readonly CompositionSurfaceBrush _cleanBrush;
    private readonly CompositionSurfaceBrush _underlayBrush;
    private readonly CompositionSurfaceBrush _nextBrush;
    /// <summary>
    /// Hidden holder for scratch visuals not yet attached to an aperture. A
    /// ScratchState.ParentIndex of -1 means the visual lives here.
    /// </summary>
    private readonly ContainerVisual _scratchParking;
    private readonly VisualCollection _scratchParkingChildren;
    private readonly ContainerVisual[] _scratchRoots = new ContainerVisual[EffectCapacity];
    private readonly InsetClip[] _scratchRegions = new InsetClip[EffectCapacity];
    private readonly VisualCollection[] _scratchChildren = new VisualCollection[EffectCapacity];
    /// <summary>
    /// Per effect index: whether an aperture was used this frame, whether its root is currently
    /// visible, and whether its retained-tear pieces are currently visible.
    /// </summary>
    private readonly bool[] _apertureUsed = new bool[EffectCapacity];
    private readonly bool[] _apertureShown = new bool[EffectCapacity];
    private readonly bool[] _apertureTearShown = new bool[EffectCapacity];
    /// <summary>
    /// Flattened per-aperture tear strips: strip i of aperture k is at k * PaperPieces + i. The
    /// clip, clip-bounds and edge arrays below use the same indexing.
    /// </summary>
    private readonly SpriteVisual[] _apertureTear = new SpriteVisual[EffectCapacity * PaperPieces];
    private readonly InsetClip[] _apertureTearClips = new InsetClip[EffectCapacity * PaperPieces];
    private readonly AnnotationBounds[] _apertureTearClipBounds = new AnnotationBounds[EffectCapacity * PaperPieces];
    private readonly IReadOnlyList<AnnotationPoint>[] _apertureTearPaths = new IReadOnlyList<AnnotationPoint>[EffectCapacity];
    private readonly AnnotationBounds[] _apertureTearBounds = new AnnotationBounds[EffectCapacity];
    private readonly double[] _apertureTearEdges = new double[EffectCapacity * PaperPieces];
    private readonly SpriteVisual[] _effectCards = new SpriteVisual[EffectCapacity];
    private readonly bool[] _effectCardShown = new bool[EffectCapacity];
    private readonly bool[] _effectCardKeep = new bool[EffectCapacity];
    private readonly ContainerVisual _layerApertures;
    private readonly ContainerVisual _layerEffectCards;
    private readonly ContainerVisual _layerMotion;
    private readonly ContainerVisual _layerMarkCards;
    private readonly ContainerVisual _layerDimmers;
    /// <summary>
    /// High-water marks, one past the largest index created in each pool. Hide loops iterate only
    /// up to these values instead of over the full capacity.
    /// </summary>
    private int _markCardsHigh;
    private int _effectCardsHigh;
    private int _aperturesHigh;
    private int _textsHigh;
    private int _fillsHigh;
    /// <summary>
    /// Motion slots for live tear, crumple and peel effects, with a hidden flag and last-used kind
    /// per slot. A kind change forces the slot to be reset.
    /// </summary>
    private readonly EffectSlot[] _effects = new EffectSlot[MotionCapacity];
    private readonly bool[] _effectHidden = new bool[MotionCapacity];
    private readonly AnnotationPlayfulKind[] _effectKinds = new AnnotationPlayfulKind[MotionCapacity];
    private readonly SpriteVisual[] _scratch = new SpriteVisual[ScratchCapacity];
    private readonly CompositionGeometricClip[] _scratchClips = new CompositionGeometricClip[ScratchCapacity];
    private readonly CompositionRoundedRectangleGeometry[] _scratchGeometry = new CompositionRoundedRectangleGeometry[ScratchCapacity];
    /// <summary>
    /// Last-applied geometry and parent per scratch slot, so DrawScratch writes composition
    /// properties only when a value changes.
    /// </summary>
    private readonly ScratchState[] _scratchStates = new ScratchState[ScratchCapacity];
    private readonly AnnotationAnswerSourceAuthority _answerAuthority = new();
    private int _inkSlotsMade;
    private int _trailSlotsMade;
    private int _scratchMade;
    private int _motionMade;
    private int _apertureTearPiecesMade;
    private int _textsMade;
    private int _fillsMade;
    private int _markCardsMade;
    private int _effectCardsMade;
    private int _aperturesMade;
    private bool _dimmersMade;
    private bool _dimmersShown;
    private bool _rootShown;
    /// <summary>
    /// Host size and deck size last laid out. Apply recomputes scale, offsets and clips only when
    /// one of these changes.
    /// </summary>
    private double _layoutHostWidth;
    private double _layoutHostHeight;
    private Vector2 _layoutSize;
    private Vector3 _deckOffset;
    public AnnotationPerformanceCounters Performance { get; } = new();
    /// <summary>
    /// The ink frame whose dry strokes currently occupy segments 0 to _drySegments. Apply compares
    /// by reference and rebuilds dry geometry only when a new frame object arrives.
    /// </summary>
    private AnnotationRenderFrame _dryFrame;
    private int _drySegments;
    private int _usedSegments;
    private int _usedTrail;
    private int _usedScratch;
    /// <summary>
    /// Monotonic generation. Work stamped with an older epoch is ignored, and frames must match it
    /// exactly to be drawn.
    /// </summary>
    private long _epoch;
    private string? _slideId;
    private bool _disposed;
    private Visual? _cleanSource;
    private Visual? _underlaySource;
    private string? _underlayKey;
    private AnnotationBounds? _underlayRegion;
    private Visual? _nextSource;
    private AnnotationColor? _wetColor;
    private AnnotationColor _wetHalo;
    private readonly Canvas? _visualHost;
    private readonly Canvas? _pointerHost;
    private readonly Canvas? _labels;
    private readonly Canvas? _fills;
    /// <summary>
    /// Pools for filled-shape XAML paths: a fill path and a halo path per slot, sharing one brush
    /// pair and one transform.
    /// </summary>
    private readonly Path[] _fillPaths = new Path[512], _fillHalos = new Path[512];
    private readonly SolidColorBrush[] _fillBrushes = new SolidColorBrush[512], _fillHaloBrushes = new SolidColorBrush[512];
    private readonly MatrixTransform[] _fillTransforms = new MatrixTransform[512];
    private readonly AnnotationPreparedMarkIndex _fillIndex = new();
    /// <summary>
    /// Double-buffered lists of fill slots shown this frame and last frame. Apply collapses any
    /// slot from the old list that the new frame did not stamp.
    /// </summary>
    private readonly int[] _activeFills = new int[MaximumMarks];
    private readonly int[] _nextActiveFills = new int[MaximumMarks];
    /// <summary>
    /// Per fill slot, the _labelSelection value of the last frame that showed it.
    /// </summary>
    private readonly long[] _fillSelections = new long[512];
    private readonly RectangleGeometry _fillViewportClip = new();
    private readonly Action<int, RALVALIA.Core.Slides.Annotation.AnnotationMark> _prepareFill;
    private readonly Action<int> _clearFill;
    private int _activeFillCount, _nextActiveFillCount;
    private double _preparingDeckWidth, _preparingDeckHeight;
    /// <summary>
    /// Pools for label containers, each holding eight halo TextBlocks beneath one main TextBlock,
    /// with brushes, a transform and a clip per slot.
    /// </summary>
    private readonly TextBlock[] _texts = new TextBlock[784];
    private readonly TextBlock[][] _textHalos = new TextBlock[784][];
    private readonly Canvas[] _textContainers = new Canvas[784];
    private readonly SolidColorBrush[] _textBrushes = new SolidColorBrush[784];
    private readonly SolidColorBrush[] _textHaloBrushes = new SolidColorBrush[784];
    private readonly MatrixTransform[] _textScales = new MatrixTransform[784];
    private readonly RectangleGeometry[] _textClips = new RectangleGeometry[784];
    private readonly RectangleGeometry _labelViewportClip = new();
    private readonly FontFamily _labelFont = new("Arial");
    private readonly AnnotationTextPreparationIndex _textIndex = new();
    /// <summary>
    /// Filled only for the duration of PrepareText, so that PrepareLabel, called back by the text
    /// index with just an id, can find the mark's font size, weight and key-point status.
    /// </summary>
    private readonly Dictionary<string, AnnotationMark> _preparingTextMarks = new(256, StringComparer.Ordinal);
    /// <summary>
    /// Vertical offset PrepareLabel computed for each slot's text. Label reuses it when placing the
    /// halo copies.
    /// </summary>
    private readonly double[] _preparedTextTop = new double[784];
    private readonly Action<int, string, string, RALVALIA.Core.Slides.Annotation.AnnotationBounds> _prepareLabel;
    private readonly Action<int> _clearLabel;
    /// <summary>
    /// Double-buffered lists of label slots shown in the last frame and the current one, swapped at
    /// the end of Apply.
    /// </summary>
    private readonly int[] _activeLabels = new int[392];
    private readonly int[] _nextActiveLabels = new int[392];
    private readonly long[] _labelSelections = new long[784];
    /// <summary>
    /// Per-frame generation counter. Each slot shown in a frame is stamped with it, and a slot is
    /// added to the next active list only the first time it is stamped in that frame.
    /// </summary>
    private long _labelSelection;
    private int _activeLabelCount, _nextActiveLabelCount;

    public AnnotationCompositionRenderer(FrameworkElement host)
    {
        ArgumentNullException.ThrowIfNull(host);
        _host = host;
        // The four callbacks are bound to delegates once here, so that each PrepareText and
        // HideAll call passes existing delegates instead of allocating new ones.
        _prepareLabel = PrepareLabel;
        _clearLabel = ClearLabel;
        _prepareFill = PrepareFill;
        _clearFill = ClearFill;
        _compositor = ElementCompositionPreview.GetElementVisual(host).Compositor;
        _root = _compositor.CreateContainerVisual();
        _deck = _compositor.CreateContainerVisual();
        _root.Children.InsertAtTop(_deck);
        _pointerRoot = _compositor.CreateContainerVisual();
        _pointerDeck = _compositor.CreateContainerVisual();
        _pointerRoot.Children.InsertAtTop(_pointerDeck);
        _root.Children.InsertAtTop(_pointerRoot);
        // Inset clips with zero insets clip each container to its own Size, which Apply sets to
        // the host size or the deck size. Ink and effects therefore never draw outside the
        // letterboxed deck.
        _root.Clip = _compositor.CreateInsetClip();
        _deck.Clip = _compositor.CreateInsetClip();
        _pointerRoot.Clip = _compositor.CreateInsetClip();
        _pointerDeck.Clip = _compositor.CreateInsetClip();

        _cleanSurface = _compositor.CreateVisualSurface();
        _underlaySurface = _compositor.CreateVisualSurface();
        _nextSurface = _compositor.CreateVisualSurface();
        _cleanBrush = _compositor.CreateSurfaceBrush();
        _underlayBrush = _compositor.CreateSurfaceBrush();
        _nextBrush = _compositor.CreateSurfaceBrush();
        // Fill stretch maps each captured surface, whose SourceSize is the deck size, onto the
        // deck-sized sprites that use these brushes.
        _cleanBrush.Stretch = _underlayBrush.Stretch = _nextBrush.Stretch = CompositionStretch.Fill;
        _noteBrush = _compositor.CreateColorBrush(Windows.UI.Color.FromArgb(255, 255, 234, 126));
        _scratchParking = _compositor.CreateContainerVisual();
        _scratchParking.IsVisible = false;
        _scratchParkingChildren = _scratchParking.Children;
        // Deck children are inserted bottom to top: scratch parking, scratch and tear apertures,
        // answer-note cards, motion effects, then ink, then mark cards on top.
        _deck.Children.InsertAtTop(_scratchParking);
        _layerApertures = _compositor.CreateContainerVisual();
        _layerEffectCards = _compositor.CreateContainerVisual();
        _layerMotion = _compositor.CreateContainerVisual();
        _layerMarkCards = _compositor.CreateContainerVisual();
        _deck.Children.InsertAtTop(_layerApertures);
        _deck.Children.InsertAtTop(_layerEffectCards);
        _deck.Children.InsertAtTop(_layerMotion);
        // Every scratch slot starts parked. DrawScratch relies on ParentIndex -1 to remove a
        // visual from the parking collection the first time it is attached to an aperture.
        for (var i = 0; i < ScratchCapacity; i++)
        {
            _scratchStates[i].ParentIndex = -1;
        }
        // Every motion slot starts marked hidden. HideEffect then returns before touching the
        // slot, so HideAll and Apply can call it for indices whose EffectSlot has not been created
        // yet.
        System.Array.Fill(_effectHidden, true);
        _ink = _compositor.CreateShapeVisual();
        _laserTrail = _compositor.CreateShapeVisual();
        _deck.Children.InsertAtTop(_ink);
        _deck.Children.InsertAtTop(_layerMarkCards);
        _pointerDeck.Children.InsertAtTop(_laserTrail);
        _dimBrush = _compositor.CreateColorBrush(Windows.UI.Color.FromArgb(164, 0, 0, 0));
        _layerDimmers = _compositor.CreateContainerVisual();
        _pointerDeck.Children.InsertAtTop(_layerDimmers);
        _spotSoft = _compositor.CreateShapeVisual();
        // Ring i has radius 96 - i and alpha (1 - i/16) * 164, giving alpha 164 at the hole edge
        // down to 10 for ring 15 at radius 81. This softens the edge inside the hole left by the
        // dimmer strips.
        for (var i = 0; i < _spotRings.Length; i++)
        {
            var geometry = _compositor.CreateEllipseGeometry();
            geometry.Radius = new Vector2(SpotlightStrips - i);
            var brush = _compositor.CreateColorBrush(Windows.UI.Color.FromArgb((byte)((1 - i / 16f) * 164), 0, 0, 0));
            var shape = _compositor.CreateSpriteShape(geometry);
            shape.StrokeBrush = brush;
            shape.StrokeThickness = 1.25f;
            _spotRings[i] = geometry;
            _spotBrushes[i] = brush;
            _spotSoft.Shapes.Add(shape);
        }
        _pointerDeck.Children.InsertAtTop(_spotSoft);

        // The magnifier is a deck-sized sprite showing the captured _cleanSource brush, scaled and
        // clipped to a rectangle around the pointer.
        _lens = _compositor.CreateContainerVisual();
        _lensClip = _compositor.CreateRectangleGeometry();
        _lens.Clip = _compositor.CreateGeometricClip(_lensClip);
        _lensImage = _compositor.CreateSpriteVisual();
        _lens.Children.InsertAtTop(_lensImage);
        _pointerDeck.Children.InsertAtTop(_lens);
        _laser = _compositor.CreateShapeVisual();
        _laserGeometry = _compositor.CreateEllipseGeometry();
        _laserBrush = _compositor.CreateColorBrush(Windows.UI.Color.FromArgb(255, 255, 60, 70));
        var laserShape = _compositor.CreateSpriteShape(_laserGeometry);
        laserShape.FillBrush = _laserBrush;
        _laser.Shapes.Add(laserShape);
        _pointerDeck.Children.InsertAtTop(_laser);

        // With a Panel host, the renderer adds canvases in z-order: a canvas carrying the
        // composition root, then fills, then labels, then a separate canvas carrying the pointer
        // layers. Pointer effects therefore draw above XAML text and fills.
        if (host is Panel panel)
        {
            _visualHost = new Canvas { IsHitTestVisible = false };
            _fills = new Canvas { IsHitTestVisible = false, Clip = _fillViewportClip };
            _labels = new Canvas { IsHitTestVisible = false, Clip = _labelViewportClip };
            panel.Children.Add(_visualHost);
            panel.Children.Add(_fills);
            panel.Children.Add(_labels);
            _pointerHost = new Canvas { IsHitTestVisible = false };
            panel.Children.Add(_pointerHost);
            // The pointer root is detached from _root so that it can be re-hosted on the topmost
            // canvas. Without a Panel host it stays the last child of _root, above the deck.
            _root.Children.Remove(_pointerRoot);
            ElementCompositionPreview.SetElementChildVisual(_pointerHost, _pointerRoot);
        }
        ElementCompositionPreview.SetElementChildVisual(_visualHost ?? host, _root);
        // Starts with everything hidden. The first valid Apply makes the roots visible again.
        HideAll();
        // The stamp was taken by the field initializer of _preparationStarted. That initializer
        // runs after the pool arrays declared above it and before this body, so the value times
        // the constructor body.
        PreparationMilliseconds =
            (Stopwatch.GetTimestamp() - _preparationStarted) * 1000.0 /
            Stopwatch.Frequency;
    }

    /// <summary>
    /// Incremented each time a frame, source set or preparation exceeds a budget, and each time a
    /// line is dropped because the segment pool is full.
    /// </summary>
    public long CapacityOverflows { get; private set; }

    /// <summary>
    /// Formats with the invariant culture, so the output is the same in every locale.
    /// </summary>
    public string DescribePools() =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"segments={_inkSlotsMade}+{_trailSlotsMade} scratch={_scratchMade} " +
            $"apertures={_aperturesMade} aperturePieces={_apertureTearPiecesMade} motionSlots={_motionMade} markCards={_markCardsMade} effectCards={_effectCardsMade} textSlots={_textsMade} fillSlots={_fillsMade} dimmers={(_dimmersMade ? _dimmer.Length : 0)} " +
            $"ctor={PreparationMilliseconds:F0} ms");

    public int AllocatedSegmentSlots => _inkSlotsMade + _trailSlotsMade;
    public int ActiveSegmentSlots => _usedSegments + _usedTrail;
    public int AllocatedScratchSlots => _scratchMade;
    public int ActiveScratchSlots => _usedScratch;
    public int AllocatedTextSlots => _textsMade;
    public int AllocatedApertureParents => _aperturesMade;
    public int AllocatedMotionSlots => _motionMade;
    public int AllocatedFilledGeometrySlots => _fillsMade;
    /// <summary>
    /// Counts capture surfaces that currently have a source visual bound, from 0 to 3. After
    /// disposal it reports 0 without touching the disposed surfaces.
    /// </summary>
    public int ActiveCaptureBindings =>
        _disposed
            ? 0
            : (_cleanSurface.SourceVisual is null ? 0 : 1) +
                (_underlaySurface.SourceVisual is null ? 0 : 1) +
                (_nextSurface.SourceVisual is null ? 0 : 1);

    public double PreparationMilliseconds { get; }
    private readonly long _preparationStarted = Stopwatch.GetTimestamp();

    /// <summary>
    /// Counts Label and Filled calls that found no prepared slot for a mark or effect, which means
    /// PrepareText was not run for that content.
    /// </summary>
    public long UnpreparedTextFrames { get; private set; }

    /// <summary>
    /// Lays out label text and fill geometry before Apply needs it. The text and fill indexes call
    /// back into PrepareLabel/ClearLabel and PrepareFill/ClearFill for the slots they assign.
    /// Without a Panel host no canvases exist, so nothing is prepared.
    /// </summary>
    public void PrepareText(AnnotationRenderFrame ink, IReadOnlyList<AnnotationPlayfulEffect>? effects = null)
    {
        ArgumentNullException.ThrowIfNull(ink);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_labels is null)
        {
            return;
        }
        // PrepareFill sizes its paths to the deck dimensions captured here, because the callback
        // receives only a slot index and a mark.
        _preparingDeckWidth = ink.Width;
        _preparingDeckHeight = ink.Height;
        _preparingTextMarks.Clear();
        // Only marks that need text go into the lookup. A later duplicate id overwrites an earlier
        // one.
        for (var i = 0; i < ink.Marks.Count; i++)
        {
            if (AnnotationTextPreparationIndex.NeedsText(ink.Marks[i]))
            {
                _preparingTextMarks[ink.Marks[i].Id] = ink.Marks[i];
            }
        }
        // A false return counts as an overflow, but preparation continues so that the fill index
        // is still prepared.
        if (!_textIndex.Prepare(ink, effects, _prepareLabel, _clearLabel))
        {
            CapacityOverflows++;
        }
        if (!_fillIndex.Prepare(ink, _prepareFill, _clearFill))
        {
            CapacityOverflows++;
        }
        // The lookup is emptied again so that it holds no marks between preparations.
        _preparingTextMarks.Clear();
    }

    /// <summary>
    /// Epoch-checked wrapper: it returns false, and prepares nothing, when disposed, when the epoch
    /// is not the current one, or when a slide is set and the frame belongs to a different slide id
    /// (compared ignoring case).
    /// </summary>
    public bool PrepareText(long epoch, AnnotationRenderFrame ink, IReadOnlyList<AnnotationPlayfulEffect>? effects = null)
    {
        if (_disposed || epoch != _epoch || (_slideId is not null && !string.Equals(_slideId, ink.SlideId, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        PrepareText(ink, effects);
        return true;
    }

    /// <summary>
    /// Creates label slot index on first use. The eight halo TextBlocks are added to the container
    /// before the main TextBlock, so they draw beneath it.
    /// </summary>
    private void EnsureText(int index)
    {
        if (_textContainers[index] is not null || _labels is null)
        {
            return;
        }
        _textBrushes[index] = new SolidColorBrush(Windows.UI.Color.FromArgb(
            255, 28, 26, 24));
        _textHaloBrushes[index] = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        _textScales[index] = new MatrixTransform();
        _textClips[index] = new RectangleGeometry();
        var container = new Canvas
        {
            Visibility = Visibility.Collapsed,
            RenderTransform = _textScales[index],
            Clip = _textClips[index],
        };
        // Each halo copy shares the slot's single halo brush, so Label recolours all eight copies
        // with one brush write.
        _textHalos[index] = new TextBlock[HaloDirections.Length];
        for (var j = 0; j < HaloDirections.Length; j++)
        {
            _textHalos[index][j] = NewLabel(_textHaloBrushes[index]);
            container.Children.Add(_textHalos[index][j]);
        }
        _texts[index] = NewLabel(_textBrushes[index]);
        container.Children.Add(_texts[index]);
        _textContainers[index] = container;
        _labels.Children.Add(container);
        // Raises the high-water mark that HideAll uses when collapsing labels.
        if (index >= _textsHigh)
        {
            _textsHigh = index + 1;
        }
        _textsMade++;
    }

    /// <summary>
    /// Creates fill slot index on first use. The halo path is added before the fill path, so the
    /// halo draws beneath it, and both share one MatrixTransform so Filled positions them together.
    /// </summary>
    private void EnsureFill(int index)
    {
        if (_fillPaths[index] is not null || _fills is null) return;
        _fillBrushes[index]=new(); _fillHaloBrushes[index]=new(); _fillTransforms[index]=new();
        _fillHalos[index]=new(){IsHitTestVisible=false,Stroke=_fillHaloBrushes[index],StrokeLineJoin=PenLineJoin.Round,RenderTransform=_fillTransforms[index],Visibility=Visibility.Collapsed};
        _fillPaths[index]=new(){IsHitTestVisible=false,Fill=_fillBrushes[index],RenderTransform=_fillTransforms[index],Visibility=Visibility.Collapsed};
        _fills.Children.Add(_fillHalos[index]);
        _fills.Children.Add(_fillPaths[index]);
        if(index>=_fillsHigh)_fillsHigh=index+1;
        _fillsMade++;
    }
    /// <summary>
    /// Text-index callback: lays out text for slot index at preparation time, so that Apply only
    /// positions, colours and shows it. The font size falls back to 22 when the mark is not in the
    /// preparing lookup or has no text geometry.
    /// </summary>
    private void PrepareLabel(int index,string id,string text,RALVALIA.Core.Slides.Annotation.AnnotationBounds bounds)
    {
        EnsureText(index);
        // Stays collapsed until Label shows the slot during Apply.
        _textContainers[index].Visibility = Visibility.Collapsed;
        _preparingTextMarks.TryGetValue(id, out var mark);
        var fontSize = mark?.TextGeometry?.FontSize ?? 22d;
        var keyPoint = mark is not null && AnnotationVisualMath.IsKeyPoint(mark);
        // Leaves 12 units of padding on each side. ConfigureLabel places the text at x = 12. For
        // bounds 200 wide the text wraps at 176; the width never drops below 1.
        var measuredWidth = Math.Max(1d, bounds.Width - 24d);
        // ConfigureLabel applies the default 22/26.4 size, and the lines that follow then override
        // it with the mark's own font size and 1.2 line height.
        ConfigureLabel(_texts[index], text, measuredWidth, 1f, 12d, 8d);
        _texts[index].FontSize = fontSize;
        _texts[index].LineHeight = fontSize * 1.2d;
        _texts[index].FontWeight = mark?.TextGeometry?.Bold == true
            ? Microsoft.UI.Text.FontWeights.Bold
            : Microsoft.UI.Text.FontWeights.Normal;
        _texts[index].TextAlignment = keyPoint ? TextAlignment.Center : TextAlignment.Left;
        _texts[index].Measure(new Windows.Foundation.Size(
            measuredWidth,
            Math.Max(1d, bounds.Height)));
        // Key-point text is centred vertically but never closer than 8 to the top. Example: bounds
        // height 200 and measured height 60 give top 70; measured height 190 gives max(8, 5) = 8.
        var top = keyPoint
            ? Math.Max(8d, (bounds.Height - _texts[index].DesiredSize.Height) / 2d)
            : 8d;
        _preparedTextTop[index] = top;
        Canvas.SetTop(_texts[index], top);
        // Halo copies get identical text, font and top, so they sit exactly under the main text
        // until Label shifts them by the halo direction times the halo width.
        for (var j = 0; j < _textHalos[index].Length; j++)
        {
            ConfigureLabel(_textHalos[index][j], text, measuredWidth, 1f, 12d, 8d);
            _textHalos[index][j].FontSize = fontSize;
            _textHalos[index][j].LineHeight = fontSize * 1.2d;
            _textHalos[index][j].FontWeight = _texts[index].FontWeight;
            _textHalos[index][j].TextAlignment = _texts[index].TextAlignment;
            Canvas.SetTop(_textHalos[index][j], top);
            _textHalos[index][j].Measure(new Windows.Foundation.Size(
                measuredWidth,
                Math.Max(1d, bounds.Height)));
        }
        // The container is measured with the full bounds, so its layout is done before Apply makes
        // it visible.
        _textContainers[index].Measure(new Windows.Foundation.Size(
            Math.Max(1d, bounds.Width), Math.Max(1d, bounds.Height)));
    }

    /// <summary>
    /// Text-index callback for a freed slot: empties all nine text blocks and collapses the
    /// container. The slot objects stay in the pool for reuse.
    /// </summary>
    private void ClearLabel(int index)
    {
        _texts[index].Text = string.Empty;
        for (var j = 0; j < _textHalos[index].Length; j++)
        {
            _textHalos[index][j].Text = string.Empty;
        }
        _textContainers[index].Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Fill-index callback: builds one closed polygon figure for each filled path with at least
    /// three points, using a Nonzero fill rule, and shares the geometry between the fill and its
    /// halo.
    /// </summary>
    private void PrepareFill(int index,RALVALIA.Core.Slides.Annotation.AnnotationMark mark)
    {
        EnsureFill(index);
        var geometry=new Microsoft.UI.Xaml.Media.PathGeometry{FillRule=Microsoft.UI.Xaml.Media.FillRule.Nonzero};
        for(var p=0;p<mark.Paths.Count;p++)
        {
            var source=mark.Paths[p];
            // Outline-only paths, and filled paths with fewer than three points, are skipped here.
            // Outline paths are drawn as ink segments by Apply.
            if(!source.Filled||source.Points.Count<3) continue;
            var figure=new Microsoft.UI.Xaml.Media.PathFigure{StartPoint=new(source.Points[0].X,source.Points[0].Y),IsClosed=true,IsFilled=true};
            var segment=new Microsoft.UI.Xaml.Media.PolyLineSegment();
            for(var j=1;j<source.Points.Count;j++) segment.Points.Add(new(source.Points[j].X,source.Points[j].Y));
            figure.Segments.Add(segment); geometry.Figures.Add(figure);
        }
        _fillPaths[index].Data=geometry;
        _fillHalos[index].Data=geometry;
        // The stroke is centred on the outline and the fill above covers its inner half, so a
        // stroke of twice HaloWidth leaves HaloWidth visible outside. Example: HaloWidth 3 gives a
        // stroke of 6, of which 3 shows.
        _fillHalos[index].StrokeThickness=Math.Max(0,mark.HaloWidth*2);
        // The paths are sized to the whole deck in deck units, because the geometry uses deck
        // coordinates. Filled's transform scales and offsets them into host space.
        _fillPaths[index].Width=Math.Max(1,_preparingDeckWidth);
        _fillPaths[index].Height=Math.Max(1,_preparingDeckHeight);
        _fillHalos[index].Width=_fillPaths[index].Width;
        _fillHalos[index].Height=_fillPaths[index].Height;
        _fillPaths[index].Visibility=_fillHalos[index].Visibility=Visibility.Collapsed;
        _fillPaths[index].Measure(new(_fillPaths[index].Width,_fillPaths[index].Height));
        _fillHalos[index].Measure(new(_fillPaths[index].Width,_fillPaths[index].Height));
    }
    /// <summary>
    /// Text-index callback for a freed fill slot: hides both paths and drops their geometry.
    /// </summary>
    private void ClearFill(int index)
    {
        _fillPaths[index].Visibility=_fillHalos[index].Visibility=Visibility.Collapsed;
        _fillPaths[index].Data=_fillHalos[index].Data=null;
    }

    /// <summary>
    /// Starts a slide. An older epoch is ignored. Invalidate clears all state and resets the slide
    /// id to null, so the new slide id must be assigned after it.
    /// </summary>
    public void BeginSlide(long epoch, string slideId)
    {
        ArgumentException.ThrowIfNullOrEmpty(slideId);
        if (epoch < _epoch)
        {
            return;
        }
        Invalidate(epoch);
        _slideId = slideId;
    }

    /// <summary>
    /// Sets the capture sources. A source that is the host's own visual, or one of its ancestors,
    /// would contain the annotation layers, so capturing it would render the overlay into itself;
    /// such sources are rejected.
    /// </summary>
    public void SetSources(Visual cleanSlide, Visual? authoredUnderlay = null,
        string? underlayKey = null, bool nextSlide = false,
        AnnotationBounds? authoredRegion = null,
        IReadOnlyList<AnnotationAuthoredUnderlayer>? authoredUnderlays = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Walks from the host's composition visual up through its parents to the tree root.
        for (var visual = ElementCompositionPreview.GetElementVisual(_host); visual is not null; visual = visual.Parent)
        {
            if (ReferenceEquals(cleanSlide, visual) || ReferenceEquals(authoredUnderlay, visual))
            {
                throw new ArgumentException("Capture sources must exclude the annotation subtree.");
            }
        }
        _cleanSource = cleanSlide;
        // No underlay clears the underlay, the next-slide source and the answer regions together.
        if (authoredUnderlay is null)
        {
            _underlaySource = _nextSource = null;
            _underlayKey = null;
            _underlayRegion = null;
            _answerAuthority.Clear();
        }
        else if (nextSlide)
        {
            // The next-slide source is set alone. The current underlay and its answer regions are
            // left untouched.
            _nextSource = authoredUnderlay;
        }
        else if (_answerAuthority.Prepare(underlayKey, authoredRegion, authoredUnderlays))
        {
            // The underlay is used only if the answer authority accepted the key, region and
            // authored underlays. Otherwise the call counts as an overflow and the underlay is
            // dropped.
            _underlaySource = authoredUnderlay;
            _underlayKey = underlayKey;
            _underlayRegion = authoredRegion;
        }
        else
        {
            CapacityOverflows++;
            _underlaySource = null;
            _answerAuthority.Clear();
        }
        // Unbinds every surface and brush. The next Apply rebinds only what that frame shows,
        // against the new sources.
        ReleaseTextures();
    }

    /// <summary>
    /// Epoch-checked wrapper. The epoch must equal the current one exactly, so a call made for an
    /// earlier slide after BeginSlide does nothing and returns false.
    /// </summary>
    public bool SetSources(long epoch, Visual cleanSlide, Visual? authoredUnderlay = null,
        string? underlayKey = null, bool nextSlide = false,
        AnnotationBounds? authoredRegion = null,
        IReadOnlyList<AnnotationAuthoredUnderlayer>? authoredUnderlays = null)
    {
        if (_disposed || epoch != _epoch)
        {
            return false;
        }
        SetSources(cleanSlide, authoredUnderlay, underlayKey, nextSlide,
            authoredRegion, authoredUnderlays);
        return true;
    }

    /// <summary>
    /// Moves to nextEpoch and drops all drawn and prepared annotation state, but keeps the slide id
    /// and capture sources. Frames or preparations stamped with the old epoch are ignored from then
    /// on.
    /// </summary>
    public void ClearAnnotations(long nextEpoch)
    {
        if (_disposed || nextEpoch < _epoch)
        {
            return;
        }
        _epoch = nextEpoch;
        Performance.CancelPendingInput();
        HideAll(releaseState: true);
    }

    /// <summary>
    /// Like ClearAnnotations, but it also releases textures, forgets every capture source, the
    /// answer regions and the slide id. Because smaller epochs return early, Math.Max here always
    /// yields nextEpoch.
    /// </summary>
    public void Invalidate(long nextEpoch)
    {
        if (_disposed || nextEpoch < _epoch)
        {
            return;
        }
        _epoch = Math.Max(_epoch, nextEpoch);
        Performance.CancelPendingInput();
        HideAll(releaseState: true);
        ReleaseTextures();
        _cleanSource = _underlaySource = _nextSource = null;
        _underlayKey = null;
        _underlayRegion = null;
        _answerAuthority.Clear();
        _slideId = null;
    }

    /// <summary>
    /// Draws one overlay frame scaled to fit the host. Order matters: dry ink fills the segment
    /// pool first, wet ink continues after it, trail lines use the upper range, pointer and effects
    /// come next, and any slots not reused this frame are hidden last.
    /// </summary>
    public void Apply(AnnotationOverlayFrame frame, double hostWidth, double hostHeight)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Stale frames, from another epoch or another slide, are dropped without hiding what is
        // already shown.
        if (frame.Epoch != _epoch || (_slideId is not null && !string.Equals(_slideId, frame.Ink.SlideId, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }
        // Frames over any budget are not drawn partially. The whole overlay is hidden and the
        // captures released, and the event is counted.
        if (frame.Ink.Marks.Count > MaximumMarks || frame.PlayfulEffects.Count > EffectCapacity ||
            !AnnotationVisualMath.FitsScratchPointBudget(frame.PlayfulEffects) ||
            !FitsMotionBudget(frame))
        {
            CapacityOverflows++;
            HideAll();
            ReleaseTextures();
            return;
        }
        // The resolved-point budget is checked only when the dry frame is new. An ink frame
        // already drawn was accepted when it arrived.
        if (frame.WetPoints.Count > 4096 ||
            (!ReferenceEquals(_dryFrame, frame.Ink) &&
             !AnnotationVisualMath.FitsResolvedPointBudget(frame.Ink)))
        {
            CapacityOverflows++;
            HideAll();
            ReleaseTextures();
            return;
        }
        // A hidden frame, or one with a zero, negative or non-finite size, hides the overlay
        // without counting an overflow.
        if (!frame.IsVisible || hostWidth <= 0 || hostHeight <= 0 ||
            frame.Ink.Width <= 0 || frame.Ink.Height <= 0 ||
            !double.IsFinite(hostWidth) || !double.IsFinite(hostHeight) ||
            !double.IsFinite(frame.Ink.Width) || !double.IsFinite(frame.Ink.Height))
        {
            HideAll();
            ReleaseTextures();
            return;
        }
        // Uniform fit scale. Example: host 1920×1200 and ink 1600×900 give factor min(1.2, 1.333)
        // = 1.2, a deck of 1920×1080 on screen, and an offset of (0, 60) that centres it
        // vertically.
        var factor = (float)Math.Min(hostWidth / frame.Ink.Width, hostHeight / frame.Ink.Height);
        var size = new Vector2((float)frame.Ink.Width, (float)frame.Ink.Height);
        // Roots are shown again here after HideAll, and only once per hide so that IsVisible is
        // not rewritten every frame.
        if (!_rootShown)
        {
            _root.IsVisible = _pointerRoot.IsVisible = true;
            _rootShown = true;
        }
        // Layout is reapplied only when the host size or the deck size changes. The ink, pointer
        // and capture sizes stay in deck units, and only the two decks are scaled and offset.
        if (_layoutHostWidth != hostWidth || _layoutHostHeight != hostHeight || _layoutSize != size)
        {
            _layoutHostWidth = hostWidth; _layoutHostHeight = hostHeight; _layoutSize = size;
            var host = new Vector2((float)hostWidth, (float)hostHeight);
            var scale = new Vector3(factor, factor, 1);
            _deckOffset = new((host.X - size.X * factor) / 2, (host.Y - size.Y * factor) / 2, 0);
            _root.Size = host; _deck.Size = size;
            _deck.Scale = scale; _deck.Offset = _deckOffset;
            _pointerRoot.Size = host; _pointerDeck.Size = size; _pointerDeck.Scale = scale; _pointerDeck.Offset = _deckOffset;
            // The XAML canvases are not scaled, so their clip is the deck rectangle in host units,
            // which keeps labels and fills inside the letterboxed area.
            var viewport = new Windows.Foundation.Rect(_deckOffset.X,_deckOffset.Y,size.X*factor,size.Y*factor);
            if(_labelViewportClip.Rect!=viewport)_labelViewportClip.Rect=viewport;
            if(_fillViewportClip.Rect!=viewport)_fillViewportClip.Rect=viewport;
            _ink.Size = _laserTrail.Size = _spotSoft.Size = size;
            _laser.Size = _lens.Size = _lensImage.Size = size;
            _cleanSurface.SourceSize = _underlaySurface.SourceSize = _nextSurface.SourceSize = size;
        }
        // New generation for this frame. Label and Filled stamp slots with it, and the sweep at
        // the end collapses slots that still carry an older stamp.
        _labelSelection++;
        _nextActiveLabelCount = 0;
        _nextActiveFillCount = 0;
        var segment = 0;
        // Dry strokes are regenerated only for a new ink frame object. Frames that reuse the same
        // object keep their segment geometry, and only opacity and transforms are refreshed below.
        if (!ReferenceEquals(_dryFrame, frame.Ink))
        {
            for (var mark = 0; mark < frame.Ink.Marks.Count && mark < MaximumMarks; mark++)
            {
                var source = frame.Ink.Marks[mark];
                _markStarts[mark] = segment;
                for (var p = 0; p < source.Paths.Count; p++)
                {
                    var path = source.Paths[p];
                    if (source.Kind == AnnotationMarkKind.Highlight &&
                        path.Closed && !path.Filled)
                    {
                        Highlight(path.Points, source.Color, source.Opacity, ref segment);
                        continue;
                    }
                    if (!path.Filled)
                    {
                        Lines(path.Points, path.Closed, source.Color, source.Width, source.Opacity, ref segment,
                            source.Halo, source.HaloWidth);
                    }
                }
                _markEnds[mark] = segment;
                // NaN forces the opacity loop below to push opacity to every segment of the
                // rebuilt mark.
                _markOpacities[mark] = double.NaN;
            }
            _drySegments = segment;
            _dryFrame = frame.Ink;
        }
        // Wet ink and the predicted tip are written after the dry range, so they reuse the slots
        // from the previous frame's wet stroke.
        segment = _drySegments;
        for (var mark = 0; mark < frame.Ink.Marks.Count; mark++)
        {
            var source = frame.Ink.Marks[mark];
            var opacity = AnnotationVisualMath.MarkOpacity(source, frame.Timestamp,
                frame.ReduceMotion);
            // Opacity is rewritten only for marks whose timed opacity changed since the last
            // frame.
            if (_markOpacities[mark] != opacity)
            {
                for (var i = _markStarts[mark]; i < _markEnds[mark]; i++)
                {
                    _segments[i].SetOpacity(opacity);
                }
                _markOpacities[mark] = opacity;
            }
                // Stamp marks are scaled about the centre of their bounds by the spring scale.
                // Line has already reset every other segment's scale to 1.
                if (source.Kind == AnnotationMarkKind.Stamp)
                {
                    var markScale = AnnotationVisualMath.MarkScale(
                        source, frame.Timestamp, frame.ReduceMotion);
                    var markCenter = new Vector2(
                        (float)(source.Bounds.X + source.Bounds.Width / 2),
                        (float)(source.Bounds.Y + source.Bounds.Height / 2));
                    for (var i = _markStarts[mark]; i < _markEnds[mark]; i++)
                    {
                        _segments[i].SetTransform(markScale, markCenter);
                    }
                }
                // Filled shapes go through the XAML fill pool rather than segments, and only while
                // the mark is visible. The mark's position in the list becomes its z-order.
                if (AnnotationPreparedMarkIndex.HasFilled(source) && opacity > 0)
                    Filled(source,opacity,factor,AnnotationVisualMath.MarkScale(source,frame.Timestamp,frame.ReduceMotion),mark);
            // Marks with filled paths never get a card. Other StickyNote marks, and key-point
            // marks, get a card behind their text.
            var keyPoint = !AnnotationPreparedMarkIndex.HasFilled(source) && (source.Kind == AnnotationMarkKind.StickyNote ||
                           AnnotationVisualMath.IsKeyPoint(source));
            if (!keyPoint || opacity <= 0)
            {
                HideMarkCard(mark);
            }
            // Note cards and mark text are handled only for StickyNote and Stamp marks. `is A or
            // B` binds before `&&`, so the opacity check applies to both kinds.
            if (source.Kind is AnnotationMarkKind.StickyNote or AnnotationMarkKind.Stamp && opacity > 0)
            {
                if (keyPoint)
                {
                    var card = MarkCard(mark);
                    var bounds = source.Bounds;
                    Rect(card, (float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height, true);
                    _markCardShown[mark] = true;
                    var backgroundColor = source.Color;
                    var backgroundArgb = Windows.UI.Color.FromArgb(
                        backgroundColor.A, backgroundColor.R, backgroundColor.G, backgroundColor.B);
                    if (_markCardBrushes[mark].Color != backgroundArgb)
                    {
                        _markCardBrushes[mark].Color = backgroundArgb;
                    }
                    card.Opacity = (float)opacity;
                }
                if (AnnotationTextPreparationIndex.NeedsText(source))
                {
                    Label(source.Id, AnnotationTextPreparationIndex.MarkText(source),
                        AnnotationTextPreparationIndex.MarkBounds(source), factor, opacity,
                        source.TextColor ?? AnnotationVisualMath.OpposingHalo(source.Color),
                        source.Halo,
                        source.HaloWidth,
                        AnnotationVisualMath.MarkScale(source, frame.Timestamp, frame.ReduceMotion),
                        source.TextGeometry,
                        AnnotationVisualMath.IsKeyPoint(source));
                }
            }
        }
        // Cards left over from longer earlier frames are hidden.
        for (var mark = frame.Ink.Marks.Count; mark < _markCardsHigh; mark++)
        {
            HideMarkCard(mark);
        }

        // The wet colour and its halo are cached, so the opposing halo is recomputed only when the
        // pen colour changes.
        if (frame.WetInkVisible)
        {
            if (_wetColor != frame.WetColor)
            {
                _wetColor = frame.WetColor;
                _wetHalo = AnnotationVisualMath.OpposingHalo(frame.WetColor);
            }
            // Wet highlighter strokes get no halo. Other wet strokes get a halo 1.5 wide.
            var wetHalo = frame.WetKind != AnnotationMarkKind.Highlight ? _wetHalo : (AnnotationColor?)null;
            Lines(frame.WetPoints, false, frame.WetColor, frame.WetWidth, 1, ref segment,
                wetHalo, wetHalo.HasValue ? 1.5d : 0d);
            if (frame.PredictedTip is { } tip && frame.WetPoints.Count > 0)
            {
                // The predicted segment from the last wet point to the tip uses the pen colour at
                // 55% alpha. Example: alpha 255 becomes 140.
                var stale = frame.WetColor with { A = (byte)(frame.WetColor.A * .55d) };
                Line(frame.WetPoints[^1], tip, stale, frame.WetWidth, 1, ref segment, wetHalo, wetHalo.HasValue ? 1.5d : 0d);
            }
        }

        // Trail lines start at InkSegmentCapacity, so they land in the slots whose shapes
        // MakeSegment put in the trail ShapeVisual.
        var trail = InkSegmentCapacity;
        _laserTrail.IsVisible = frame.Effect == AnnotationPointerEffect.Laser && !frame.ReduceMotion;
        if (_laserTrail.IsVisible)
        {
            for (var i = 1; i < frame.LaserTrail.Count && i < PaperPieces; i++)
            {
                var previous = frame.LaserTrail[i - 1] with { Pressure = 1d };
                var point = frame.LaserTrail[i] with { Pressure = 1d };
                // Each trail line fades over 0.25 timestamp units with its newer point's age. Age
                // 0.1 gives opacity 0.6; age 0.25 or more gives 0. Pressure is forced to 1 so the
                // width stays 4.
                Line(previous, point, new AnnotationColor(255, 60, 70, 255), 4,
                    Math.Clamp(1 - Math.Max(0, frame.Timestamp - point.Time) / .25, 0, 1),
                    ref trail);
            }
        }

        // Trail slots used last frame but not this one are hidden by opacity. The same is done for
        // ink just after, and both pools keep their shapes.
        for (var i = trail; i < InkSegmentCapacity + _usedTrail; i++)
        {
            _segments[i].SetOpacity(0);
        }
        _usedTrail = trail - InkSegmentCapacity;
        for (var i = segment; i < _usedSegments; i++)
        {
            _segments[i].SetOpacity(0);
        }
        _usedSegments = segment;
        // DrawPointer returns true only while the magnifier lens is shown, which is when the
        // _cleanSource capture is needed.
        var pointerVisible = DrawPointer(frame, size);
        var snapshotShown = false;
        var liveShown = false;
        var scratch = 0;
        var motion = 0;
        // Aperture and answer-card usage is rebuilt from scratch each frame. Anything not marked
        // again by the loop below is hidden after it.
        System.Array.Clear(_apertureUsed);
        System.Array.Clear(_effectCardKeep, 0, _effectCardsHigh);
        // Each effect's list index doubles as its aperture and answer-card slot index. Motion
        // effects instead take the next free motion slot in list order.
        for (var i = 0; i < frame.PlayfulEffects.Count; i++)
        {
            var effect = frame.PlayfulEffects[i];
            if (effect.Kind == AnnotationPlayfulKind.ScratchOff)
            {
                snapshotShown |= DrawScratch(i, effect, size, ref scratch);
                continue;
            }
            // A finished Tear revealing an authored underlay leaves its motion slot and is kept as
            // static strips in an aperture.
            if (effect.Kind is AnnotationPlayfulKind.Tear && effect.UnderlayKey is not null &&
                AnnotationVisualMath.EffectProgress(effect, frame.Timestamp, frame.ReduceMotion) >= 1)
            {
                snapshotShown |= DrawRetainedTear(i, effect, size);
                continue;
            }
            // MysteryCard and AnswerNote show prepared label text. AnswerNote also gets a yellow
            // card behind it, sized to its bounds.
            if (effect.Kind is AnnotationPlayfulKind.MysteryCard or AnnotationPlayfulKind.AnswerNote)
            {
                if (effect.Kind == AnnotationPlayfulKind.AnswerNote)
                {
                    var card = EffectCard(i);
                    var bounds = effect.Bounds;
                    Rect(card, (float)bounds.X, (float)bounds.Y, (float)bounds.Width, (float)bounds.Height, true);
                    _effectCardShown[i] = _effectCardKeep[i] = true;
                }
                Label(effect.Id, AnnotationTextPreparationIndex.EffectText(effect), effect.Bounds, factor);
                continue;
            }
            if (effect.Kind is AnnotationPlayfulKind.Tear or AnnotationPlayfulKind.Crumple or AnnotationPlayfulKind.PeelCorner)
            {
                // Live effects decide which capture to bind: those without an underlay key reveal
                // the next slide, and the others reveal the authored underlay.
                var live = DrawEffect(motion++, effect, frame, size);
                if (effect.UnderlayKey is null)
                {
                    liveShown |= live;
                }
                else
                {
                    snapshotShown |= live;
                }
                // Tear and Crumple draw their flap, folds or pieces with the _cleanSource brush,
                // so the clean capture stays bound while they run. Pattern `is A or B` binds
                // before `&&`.
                pointerVisible |= live &&
                    effect.Kind is AnnotationPlayfulKind.Tear or
                    AnnotationPlayfulKind.Crumple &&
                    AnnotationVisualMath.EffectProgress(effect, frame.Timestamp, frame.ReduceMotion) < 1;
            }
        }
        // Answer cards shown last frame but not kept this frame are hidden.
        for (var i = 0; i < _effectCardsHigh; i++)
        {
            if (_effectCardShown[i] && !_effectCardKeep[i])
            {
                _effectCards[i].IsVisible = false;
                _effectCardShown[i] = false;
            }
        }
        // Motion slots beyond those used this frame are hidden. HideEffect does nothing for slots
        // already hidden or never created.
        for (var i = motion; i < MotionCapacity; i++)
        {
            HideEffect(i);
        }
        for (var i = scratch; i < _usedScratch; i++)
        {
            _scratch[i].IsVisible = false;
            _scratchStates[i].Visible = false;
        }
        // Apertures not used this frame are hidden but keep their scratch visuals and tear strips
        // for reuse.
        for (var i = 0; i < _aperturesHigh; i++)
        {
            if (!_apertureUsed[i] && _apertureShown[i])
            {
                _scratchRoots[i].IsVisible = false;
                _apertureShown[i] = false;
            }
        }
        _usedScratch = scratch;
        // Collapses labels that were shown last frame but not stamped this frame, then makes this
        // frame's list the active one. Fills follow the same pattern below.
        if (_labels is not null)
        {
            for (var i = 0; i < _activeLabelCount; i++)
            {
                if (_labelSelections[_activeLabels[i]] != _labelSelection)
                {
                    _textContainers[_activeLabels[i]].Visibility = Visibility.Collapsed;
                }
            }
            Array.Copy(_nextActiveLabels, _activeLabels, _nextActiveLabelCount);
            _activeLabelCount = _nextActiveLabelCount;
        }
        if(_fills is not null)
        {
            for(var i=0;i<_activeFillCount;i++)
                if(_fillSelections[_activeFills[i]]!=_labelSelection)
                    _fillPaths[_activeFills[i]].Visibility=_fillHalos[_activeFills[i]].Visibility=Visibility.Collapsed;
            Array.Copy(_nextActiveFills,_activeFills,_nextActiveFillCount);
            _activeFillCount=_nextActiveFillCount;
        }
        // Each capture surface gets a source only when something on screen needs it, so idle
        // captures are released. A brush is given its surface only when the source exists.
        _cleanSurface.SourceVisual = pointerVisible ? _cleanSource : null;
        _underlaySurface.SourceVisual = snapshotShown ? _underlaySource : null;
        _nextSurface.SourceVisual = liveShown ? _nextSource : null;
        _cleanBrush.Surface = pointerVisible && _cleanSource is not null ? _cleanSurface : null;
        _underlayBrush.Surface = snapshotShown && _underlaySource is not null ? _underlaySurface : null;
        _nextBrush.Surface = liveShown && _nextSource is not null ? _nextSurface : null;
    }

    /// <summary>
    /// Counts effects that will take a motion slot in Apply. Tear with an underlay key and
    /// full progress is drawn as a retained tear and takes no slot.
    /// </summary>
    private static bool FitsMotionBudget(AnnotationOverlayFrame frame)
    {
        var motion = 0;
        for (var i = 0; i < frame.PlayfulEffects.Count; i++)
        {
            var effect = frame.PlayfulEffects[i];
            if (effect.Kind is AnnotationPlayfulKind.Crumple or AnnotationPlayfulKind.PeelCorner ||
                effect.Kind == AnnotationPlayfulKind.Tear &&
                (effect.UnderlayKey is null ||
                AnnotationVisualMath.EffectProgress(effect, frame.Timestamp, frame.ReduceMotion) < 1))
            {
                motion++;
            }
        }
        return motion <= MotionCapacity;
    }

    /// <summary>
    /// Emits one segment for each pair of neighbouring points, plus a closing segment for closed
    /// paths with more than two points. A single point becomes a zero-length segment, which the
    /// rounded caps draw as a dot.
    /// </summary>
    private void Lines(
        IReadOnlyList<AnnotationPoint> points, bool closed, AnnotationColor color, double width,
        double opacity, ref int count,
        AnnotationColor? halo=null, double haloWidth=0)
    {
        // An empty list draws nothing.
        if (points.Count == 1) Line(points[0],points[0],color,width,opacity,ref count,halo,haloWidth);
        for (var i = 1; i < points.Count && count < SegmentCapacity; i++)
        {
            Line(points[i - 1], points[i], color, width, opacity, ref count, halo, haloWidth);
        }
        if (closed && points.Count > 2)
        {
            Line(points[^1], points[0], color, width, opacity, ref count, halo, haloWidth);
        }
    }

    /// <summary>
    /// Draws a closed, unfilled highlighter box as one flat, uncapped segment running along edge
    /// p0→p1, shifted halfway towards p3 and as thick as the distance from p0 to p3. Example: p0
    /// (0,0), p1 (100,0), p3 (0,20) give a line from (0,10) to (100,10) of width 20, covering the
    /// box.
    /// </summary>
    private void Highlight(
        IReadOnlyList<AnnotationPoint> points, AnnotationColor color, double opacity, ref int count)
    {
        if (points.Count < 4)
        {
            return;
        }
        var first = points[0];
        var second = points[1];
        var length = points[3];
        // Paths with fewer than four points are skipped. Only points 0, 1 and 3 are read.
        double dx = length.X - first.X, dy = length.Y - first.Y;
        Line(new AnnotationPoint(
                first.X + dx / 2, first.Y + dy / 2, 1, 0),
            new AnnotationPoint(
                second.X + dx / 2, second.Y + dy / 2, 1, 0), color,
            Math.Sqrt(dx * dx + dy * dy), opacity, ref count,
            flat:true);
    }

    /// <summary>
    /// Writes one segment into slot count and advances count. The segment is a rounded rectangle
    /// whose length runs from start to end and whose height is the stroke width, rotated into
    /// place. Its outline stroke is the halo.
    /// </summary>
    private void Line(
        AnnotationPoint start, AnnotationPoint end, AnnotationColor color, double width,
        double opacity, ref int count, AnnotationColor? halo = null, double haloWidth = 0,
        bool flat = false)
    {
        // A full pool drops the line and counts an overflow. Non-finite points are dropped
        // silently and use no slot.
        if (count >= SegmentCapacity)
        {
            CapacityOverflows++;
            return;
        }
        if (!double.IsFinite(start.X) || !double.IsFinite(start.Y) ||
            !double.IsFinite(end.X) || !double.IsFinite(end.Y))
        {
            return;
        }
        var visual = _segments[count] ?? MakeSegment(count);
        count++;
        var first = new Vector2((float)start.X, (float)start.Y);
        var second = new Vector2((float)end.X, (float)end.Y);
        // Width is scaled by the mean pressure, clamped to [0.2, 1], and the result is clamped to
        // [0.25, 128], or to 1,000,000 for flat highlights. Example: width 4 with pressures 0.5
        // and 0.7 gives 4 × 0.6 = 2.4.
        var thickness = (float)Math.Clamp(width * Math.Clamp(
            (start.Pressure + end.Pressure) / 2, .2, 1), .25, flat ? 1000000 : 128);
        var haloThickness = halo is null ? 0f : (float)Math.Clamp(haloWidth, 0, 32);
        // Geometry and base transform are rebuilt only when an input that shapes the segment
        // changes. Colour, opacity and spring scale are refreshed every call.
        if (visual.Start != first || visual.End != second || visual.Thickness != thickness ||
            visual.HaloWidth != haloThickness || visual.Flat != flat)
        {
            visual.Start = first;
            visual.End = second;
            visual.Thickness = thickness;
            visual.HaloWidth = haloThickness;
            visual.Flat = flat;
            var delta = second - first;
            var length = delta.Length();
            var strokeAllowance = thickness + haloThickness;
            // Round segments extend half the stroke allowance past both ends and have corner
            // radius equal to half their height, forming a capsule. Flat segments start exactly at
            // the start point and have square ends.
            visual.Geometry.Offset = new Vector2(flat ? 0 : -strokeAllowance / 2, -strokeAllowance / 2);
            visual.Geometry.Size = new Vector2(
                Math.Max(.001f, length + (flat ? 0 : strokeAllowance)), strokeAllowance);
            visual.Geometry.CornerRadius = flat ? Vector2.Zero : new Vector2(strokeAllowance / 2);
            visual.Shape.StrokeThickness = haloThickness;
            // Rotates the horizontal rectangle to the segment's direction and moves its origin to
            // the start point, in deck coordinates.
            visual.BaseTransform = Matrix3x2.CreateRotation(MathF.Atan2(delta.Y, delta.X)) *
                Matrix3x2.CreateTranslation(first);
        }
        // Resets any spring scale from earlier frames. Apply then reapplies the scale for
        // Stamp marks.
        visual.SetTransform(1, Vector2.Zero);
        visual.InkColor = color;
        visual.HaloColor = halo ?? default;
        visual.SetOpacity(opacity);
    }

    /// <summary>
    /// Shows at most one pointer effect: a laser dot, a magnifier lens, or a spotlight. The
    /// spotlight is built from dimming strips with a circular gap plus soft rings. The return value
    /// tells Apply whether the _cleanSource capture must stay bound.
    /// </summary>
    private bool DrawPointer(AnnotationOverlayFrame frame, Vector2 size)
    {
        var point = frame.Pointer;
        var spotlight = point.HasValue && frame.Effect == AnnotationPointerEffect.Spotlight;
        _laser.IsVisible = point.HasValue && frame.Effect == AnnotationPointerEffect.Laser;
        _spotSoft.IsVisible = spotlight;
        // The lens is shown only when a _cleanSource exists to magnify.
        _lens.IsVisible = point.HasValue && frame.Effect == AnnotationPointerEffect.Magnifier && _cleanSource is not null;
        if (point is not null)
        {
            var current = point.Value;
            var center = new Vector2((float)current.X, (float)current.Y);
            if (frame.Effect == AnnotationPointerEffect.Laser)
            {
                _laserGeometry.Center = center;
                _laserGeometry.Radius = new Vector2(5);
            }
            else if (frame.Effect == AnnotationPointerEffect.Magnifier)
            {
                // A 164×116 window centred on the pointer shows the capture at 2× scale about the
                // pointer, so the spot under the pointer stays in place.
                _lensClip.Offset = center - new Vector2(82, 58);
                _lensClip.Size = new Vector2(164, 116);
                _lensImage.Brush = _cleanBrush;
                _lensImage.CenterPoint = new Vector3(center, 0);
                _lensImage.Scale = new Vector3(2, 2, 1);
            }
            else if (spotlight)
            {
                foreach (var ring in _spotRings)
                {
                    ring.Center = center;
                }
                MakeDimmers();
                _dimmersShown = true;
                // Each of the 96 rows is split into a left and a right strip, with a gap where the
                // row crosses a circle of radius 96 around the pointer. The 0.5 extra height
                // overlaps neighbouring rows to hide seams.
                for (var i = 0; i < SpotlightStrips; i++)
                {
                    var y = size.Y * i / SpotlightStrips;
                    var height = size.Y / SpotlightStrips + .5f;
                    var distance = y + height / 2 - center.Y;
                    // Half the gap is the circle's half-chord at the row's vertical centre.
                    // Example: a row centred 60 from the pointer gives sqrt(96² − 60²) ≈ 74.9.
                    // Rows 96 or more away get no gap: the two strips meet at the pointer's x and
                    // cover the whole row.
                    var halfHole = Math.Abs(distance) >= SpotlightStrips ? 0 : MathF.Sqrt(SpotlightStrips * SpotlightStrips - distance * distance);
                    var left = Math.Clamp(center.X - halfHole, 0, size.X);
                    var right = Math.Clamp(center.X + halfHole, 0, size.X);
                    Rect(_dimmer[i * 2], 0, y, left, height, true);
                    Rect(_dimmer[i * 2 + 1], right, y, size.X - right, height, true);
                }
            }
        }
        // Dimmers are hidden whenever the spotlight is not active, including when there is no
        // pointer.
        if (!spotlight)
        {
            HideDimmers();
        }
        return _lens.IsVisible;
    }

    /// <summary>
    /// Produces the part of an effect's bounds inside the region the answer authority holds for the
    /// effect's underlay key. It fails without an underlay source or key, without a region for the
    /// key, or when the intersection has no area.
    /// </summary>
    private bool TryAnswerBounds(AnnotationPlayfulEffect effect, out AnnotationBounds bounds)
    {
        bounds = default;
        return _underlaySource is not null && effect.UnderlayKey is { } key &&
            _answerAuthority.TryGetRegion(key, out var trusted) &&
            (bounds = AnnotationVisualMath.IntersectBounds(effect.Bounds, trusted)) is
                { Width: > 0, Height: > 0 };
    }

    /// <summary>
    /// Shows the aperture for effect index, clipped to bounds. When the retained-tear mode changes,
    /// it switches all strips on or off, creating them only the first time they are needed.
    /// </summary>
    private void ShowAperture(int index, AnnotationBounds bounds, Vector2 size, bool tear)
    {
        _apertureUsed[index] = true;
        var root = Aperture(index);
        root.Size = size;
        Clip(_scratchRegions[index], size, bounds.X, bounds.Y, bounds.X + bounds.Width, bounds.Y + bounds.Height);
        if (!_apertureShown[index])
        {
            root.IsVisible = true;
            _apertureShown[index] = true;
        }
        // Strip visibility is written only on a change of mode, not every frame.
        if (_apertureTearShown[index] != tear)
        {
            if (tear)
            {
                EnsureApertureTear(index);
            }
            for (var i = 0; i < PaperPieces; i++)
            {
                _apertureTear[index * PaperPieces + i].IsVisible = tear;
            }
            _apertureTearShown[index] = tear;
        }
    }

    /// <summary>
    /// Reveals the underlay along a scratch path. Each sample takes one scratch slot and draws a
    /// 32-wide rounded stroke from the previous sample in the same stroke. Slots are taken in
    /// global order across all scratch effects, so a slot may move between apertures from one frame
    /// to the next.
    /// </summary>
    private bool DrawScratch(int index, AnnotationPlayfulEffect effect, Vector2 size, ref int scratch)
    {
        if (!TryAnswerBounds(effect, out var bounds) || effect.Path.Count == 0)
        {
            return false;
        }
        ShowAperture(index, bounds, size, false);
        int strokeIndex = 0, sampleIndex = 0;
        // StrokeBreaks lists sample indices that begin a new stroke. The inner loop skips breaks
        // already passed. A null list means the whole path is one stroke, because comparing with a
        // null count is false.
        while (sampleIndex < effect.Path.Count)
        {
            while (strokeIndex < effect.StrokeBreaks?.Count && effect.StrokeBreaks[strokeIndex] < sampleIndex)
            {
                strokeIndex++;
            }
            // Example with StrokeBreaks [3] and five samples: samples 0 and 3 start strokes and
            // draw a dot at their own position; samples 1, 2 and 4 connect back to the sample
            // before them.
            var stroke = sampleIndex == 0 ||
                (strokeIndex < effect.StrokeBreaks?.Count && effect.StrokeBreaks[strokeIndex] == sampleIndex);
            var previous = effect.Path[stroke ? sampleIndex : sampleIndex - 1];
            var point = effect.Path[sampleIndex];
            var slotIndex = scratch++;
            var visual = ScratchVisual(slotIndex);
            ref var state = ref _scratchStates[slotIndex];
            // A slot claimed by a different effect than last frame is moved from the parking
            // holder, or from its former aperture, into this effect's aperture.
            if (state.ParentIndex != index)
            {
                (state.ParentIndex < 0 ? _scratchParkingChildren : _scratchChildren[state.ParentIndex]).Remove(visual);
                _scratchChildren[index].InsertAtTop(visual);
                state.ParentIndex = index;
            }
            if (!state.Initialized || state.Size != size)
            {
                visual.Size = size;
                state.Size = size;
            }
            var start = new Vector2((float)previous.X, (float)previous.Y);
            var end = new Vector2((float)point.X, (float)point.Y);
            if (!state.Initialized || state.Start != start || state.End != end)
            {
                var delta = end - start;
                // The clip geometry has corner radius 16 and an offset of (−16, −16), so a size of
                // (length + 32, 32) gives a capsule extending 16 past each end and 16 to each side
                // of the segment after rotation.
                _scratchGeometry[slotIndex].Size = new Vector2(delta.Length() + 32, 32);
                _scratchClips[slotIndex].TransformMatrix =
                    Matrix3x2.CreateRotation(MathF.Atan2(delta.Y, delta.X)) *
                    Matrix3x2.CreateTranslation(start);
                state.Start = start;
                state.End = end;
            }
            if (!state.Visible)
            {
                visual.IsVisible = true;
            }
            state.Initialized = state.Visible = true;
            sampleIndex++;
        }
        return true;
    }

    /// <summary>
    /// Keeps a finished tear as 64 vertical strips of underlay, each revealed from its torn edge
    /// down to the bottom of bounds. Strip edges are recomputed only when the path object or the
    /// bounds change.
    /// </summary>
    private bool DrawRetainedTear(int index, AnnotationPlayfulEffect effect, Vector2 size)
    {
        if (!TryAnswerBounds(effect, out var bounds))
        {
            return false;
        }
        ShowAperture(index, bounds, size, true);
        // The cache is keyed on the path by reference, so an effect whose path list is changed in
        // place keeps its old edges.
        if (!ReferenceEquals(_apertureTearPaths[index], effect.Path) || _apertureTearBounds[index] != bounds)
        {
            _apertureTearPaths[index] = effect.Path;
            _apertureTearBounds[index] = bounds;
            for (var i = 0; i < PaperPieces; i++)
            {
                _apertureTearEdges[index * PaperPieces + i] = AnnotationVisualMath.TearEdge(
                    effect, bounds.X + bounds.Width * (i + .5) / PaperPieces);
            }
        }
        for (var i = 0; i < PaperPieces; i++)
        {
            var slotIndex = index * PaperPieces + i;
            var left = bounds.X + bounds.Width * i / PaperPieces;
            var right = bounds.X + bounds.Width * (i + 1) / PaperPieces;
            var edge = _apertureTearEdges[slotIndex];
            // Strip i covers x from X + W·i/64 to X + W·(i+1)/64, plus 0.5 overlap to hide seams.
            // Example: X 100 and W 640 give strip 0 from 100 to 110.5, with its edge sampled at x
            // = 105.
            var clipBounds = new AnnotationBounds(left, edge, right - left + .5,
                bounds.Y + bounds.Height - edge);
            if (_apertureTearClipBounds[slotIndex] != clipBounds ||
                _apertureTear[slotIndex].Size != size)
            {
                _apertureTear[slotIndex].Size = size;
                Clip(_apertureTearClips[slotIndex], size, left, edge, right + .5, bounds.Y + bounds.Height);
                _apertureTearClipBounds[slotIndex] = clipBounds;
            }
        }
        return true;
    }

    /// <summary>
    /// Animates a Tear, Crumple or PeelCorner effect in motion slot index. Effects without an
    /// underlay key reveal _nextSource through _nextBrush, and the rest reveal the underlay.
    /// Returns true when the slot is drawn, and hides it otherwise.
    /// </summary>
    private bool DrawEffect(
        int index, AnnotationPlayfulEffect effect, AnnotationOverlayFrame frame, Vector2 size)
    {
        var source = effect.UnderlayKey is null ? _nextSource : _underlaySource;
        var brush = effect.UnderlayKey is null ? _nextBrush : _underlayBrush;
        var effectiveBounds = effect.Bounds;
        if (effect.Kind is AnnotationPlayfulKind.Tear or AnnotationPlayfulKind.ScratchOff
            or AnnotationPlayfulKind.Crumple or AnnotationPlayfulKind.PeelCorner)
        {
            // The reveal is skipped when no source exists, when a Crumple has no _cleanSource to
            // crumple, or when AnnotationVisualMath.RevealAuthorized rejects the effect for the
            // current underlay key, region and authority.
            if (source is null || effect.Kind == AnnotationPlayfulKind.Crumple && _cleanSource is null ||
                !AnnotationVisualMath.RevealAuthorized(
                    effect, _underlayKey, effect.UnderlayKey is null && _nextSource is not null,
                    _underlayRegion, _answerAuthority))
            {
                HideEffect(index);
                return false;
            }
            // Effects with an underlay key are limited to the part of their bounds inside the
            // authority's region for that key. If nothing remains, the slot is hidden.
            if (effect.UnderlayKey is { } trustedKey && _answerAuthority.TryGetRegion(trustedKey, out var trusted))
            {
                effectiveBounds = AnnotationVisualMath.IntersectBounds(effectiveBounds, trusted);
            }
            if (!(effectiveBounds.Width > 0 && effectiveBounds.Height > 0))
            {
                HideEffect(index);
                return false;
            }
        }
        var slot = Motion(index);
        // A slot that was hidden or held a different kind is fully hidden and cleared before
        // reuse, so that pieces left from the previous kind do not show.
        if (_effectHidden[index] || _effectKinds[index] != effect.Kind)
        {
            HideEffect(index);
            _effectHidden[index] = false;
            _effectKinds[index] = effect.Kind;
        }
        var progress = AnnotationVisualMath.EffectProgress(effect, frame.Timestamp, frame.ReduceMotion);
        slot.Reveal.Size = slot.Flap.Size = size;
        slot.Reveal.Brush = brush;
        slot.Flap.Brush = _cleanBrush;
        // The flap's transforms are reset every frame. None of the three cases below moves the
        // flap itself.
        slot.Flap.CenterPoint = new Vector3(
            (float)(effectiveBounds.X + effectiveBounds.Width / 2),
            (float)(effectiveBounds.Y + effectiveBounds.Height / 2), 0);
        slot.Flap.Scale = Vector3.One;
        slot.Flap.Offset = Vector3.Zero;
        slot.Flap.RotationAngleInDegrees = 0;
        switch (effect.Kind)
        {
            case AnnotationPlayfulKind.Tear:
            {
                if (source is null)
                {
                    return false;
                }
                // With the parent brushes cleared, only the child pieces and folds paint. Each
                // parent clip limits them to the effective bounds.
                slot.Reveal.Brush = null;
                slot.Flap.Brush = null;
                Clip(slot.RevealClip, size, effectiveBounds.X, effectiveBounds.Y,
                    effectiveBounds.X + effectiveBounds.Width, effectiveBounds.Y + effectiveBounds.Height);
                Clip(slot.FlapClip, size, effectiveBounds.X, effectiveBounds.Y,
                    effectiveBounds.X + effectiveBounds.Width, effectiveBounds.Y + effectiveBounds.Height);
                slot.Reveal.IsVisible = slot.Flap.IsVisible = true;
                slot.PrepareTear(effect, effectiveBounds);
                for (var i = 0; i < PaperPieces; i++)
                {
                    var left = effectiveBounds.X + effectiveBounds.Width * i / PaperPieces;
                    var right = effectiveBounds.X + effectiveBounds.Width * (i + 1) / PaperPieces;
                    var edge = slot.TearEdges[i];
                    var piece = slot.Pieces[i];
                    piece.Size = size;
                    piece.Brush = brush;
                    piece.Scale = Vector3.One;
                    piece.Offset = Vector3.Zero;
                    piece.RotationAngleInDegrees = 0;
                    // Each strip shows the reveal from its edge down a fraction of the remaining
                    // height. Example: edge 200, bottom 400 and progress 0.5 show 200 to 300.
                    Clip(slot.PieceClips[i], size, left, edge, right + .5,
                        edge + (effectiveBounds.Y + effectiveBounds.Height - edge) * progress);
                    piece.IsVisible = progress > 0;
                    var fold = slot.Folds[i];
                    fold.Size = size;
                    fold.Brush = _cleanBrush;
                    fold.Scale = Vector3.One;
                    fold.CenterPoint = new Vector3((float)((left + right) / 2), (float)edge, 0);
                    Clip(slot.FoldClips[i], size, left, edge - 18, right + .5, edge + 6);
                    // The fold band, from 18 above the edge to 6 below it, lifts by up to 18 and
                    // tilts by up to 4 degrees following sin(πp). The motion peaks at progress 0.5
                    // and is zero at 0 and at 1.
                    fold.Offset = new Vector3(0, -18 * MathF.Sin(progress * MathF.PI), 0);
                    fold.RotationAngleInDegrees = -4 * MathF.Sin(progress * MathF.PI);
                    // Folds are drawn only mid-animation and only when a _cleanSource capture
                    // exists.
                    fold.IsVisible = _cleanSource is not null && progress > 0 && progress < 1;
                }
                return true;
            }
            case AnnotationPlayfulKind.Crumple:
            {
                if (source is null || _cleanSource is null)
                {
                    return false;
                }
                // The reveal covers the whole deck, while pieces of the _cleanSource capture, cut
                // from the bounds, shrink, move and rotate away on top of it.
                Clip(slot.RevealClip, size, 0, 0, size.X, size.Y);
                slot.Reveal.IsVisible = true;
                for (var i = 0; i < PaperPieces; i++)
                {
                    var fragment = AnnotationVisualMath.CrumplePiece(effectiveBounds, i, progress);
                    var piece = slot.Pieces[i];
                    piece.Size = size;
                    piece.Brush = _cleanBrush;
                    piece.CenterPoint = new Vector3((float)fragment.CenterX, (float)fragment.CenterY, 0);
                    piece.Offset = new Vector3((float)fragment.OffsetX, (float)fragment.OffsetY, 0);
                    piece.Scale = new Vector3((float)fragment.Scale, (float)fragment.Scale, 1);
                    piece.RotationAngleInDegrees = (float)fragment.Rotation;
                    Clip(slot.PieceClips[i], size, fragment.Bounds.X, fragment.Bounds.Y,
                        fragment.Bounds.X + fragment.Bounds.Width + .5,
                        fragment.Bounds.Y + fragment.Bounds.Height + .5);
                    // At full progress every piece is hidden and only the reveal remains.
                    piece.IsVisible = progress < 1;
                }
                return true;
            }
            case AnnotationPlayfulKind.PeelCorner:
            {
                if (source is null)
                {
                    return false;
                }
                // Peel shows no whole-area reveal. Each strip shows the source within the
                // rectangle that AnnotationVisualMath.PeelPiece returns for this progress.
                slot.Reveal.Brush = null;
                Clip(slot.RevealClip, size, effectiveBounds.X, effectiveBounds.Y,
                    effectiveBounds.X + effectiveBounds.Width, effectiveBounds.Y + effectiveBounds.Height);
                slot.Reveal.IsVisible = true;
                for (var i = 0; i < PaperPieces; i++)
                {
                    var visible = AnnotationVisualMath.PeelPiece(effectiveBounds, i, progress);
                    var piece = slot.Pieces[i];
                    piece.Size = size;
                    piece.Brush = brush;
                    piece.Scale = Vector3.One;
                    piece.Offset = Vector3.Zero;
                    piece.RotationAngleInDegrees = 0;
                    Clip(slot.PieceClips[i], size, visible.X, visible.Y,
                        visible.X + visible.Width + .5, visible.Y + visible.Height);
                    // Strips whose visible rectangle has no height are hidden.
                    piece.IsVisible = visible.Height > 0;
                }
                return true;
            }
            default: return false;
        }
    }

    /// <summary>
    /// Shows the prepared fill slot for mark. Scale is the deck fit factor, spring is the mark's
    /// spring scale, and order sets z-order among fills.
    /// </summary>
    private void Filled(RALVALIA.Core.Slides.Annotation.AnnotationMark mark,double opacity,float scale,float spring,int order)
    {
        if(_fills is null) return;
        var index=_fillIndex.Find(mark);
        if(index<0)
        {
            UnpreparedTextFrames++;
            return;
        }
        // Stamped with this frame's generation so that the end-of-frame sweep in Apply keeps it
        // visible.
        _fillSelections[index]=_labelSelection;
        _nextActiveFills[_nextActiveFillCount++]=index;
        var fill=Windows.UI.Color.FromArgb(mark.Color.A,mark.Color.R,mark.Color.G,mark.Color.B);
        if(_fillBrushes[index].Color!=fill)_fillBrushes[index].Color=fill;
        var haloColor=mark.Halo??default;
        var halo=Windows.UI.Color.FromArgb(haloColor.A,haloColor.R,haloColor.G,haloColor.B);
        if(_fillHaloBrushes[index].Color!=halo)_fillHaloBrushes[index].Color=halo;
        // The halo gets z-index order×2 and the fill order×2+1, so each halo sits just below its
        // own fill, and later marks stack above earlier ones.
        if(Canvas.GetZIndex(_fillHalos[index])!=order*2)Canvas.SetZIndex(_fillHalos[index],order*2);
        if(Canvas.GetZIndex(_fillPaths[index])!=order*2+1)Canvas.SetZIndex(_fillPaths[index],order*2+1);
        var center=new Windows.Foundation.Point(mark.Bounds.X+mark.Bounds.Width/2,mark.Bounds.Y+mark.Bounds.Height/2);
        // Scales by scale×spring about the mark's centre, then adds the deck offset. Example:
        // scale 1.2, spring 1.1, centre (100, 50), offset (0, 60) give x scale 1.32 and
        // translation (−12, 54); the centre maps to (120, 120), which is where it lands at spring
        // 1.
        var transform=new Microsoft.UI.Xaml.Media.Matrix(scale*spring,0,0,scale*spring,
            _deckOffset.X+scale*(1-spring)*center.X,_deckOffset.Y+scale*(1-spring)*center.Y);
        if(!_fillTransforms[index].Matrix.Equals(transform))_fillTransforms[index].Matrix=transform;
        if(_fillPaths[index].Opacity!=opacity)_fillPaths[index].Opacity=opacity;
        if(_fillHalos[index].Opacity!=opacity)_fillHalos[index].Opacity=opacity;
        // The halo is shown only when the mark has a halo colour and a positive halo width.
        var haloVisibility=mark.Halo is not null && mark.HaloWidth>0 ? Visibility.Visible : Visibility.Collapsed;
        if(_fillHalos[index].Visibility!=haloVisibility)_fillHalos[index].Visibility=haloVisibility;
        if(_fillPaths[index].Visibility!=Visibility.Visible)_fillPaths[index].Visibility=Visibility.Visible;
    }
    /// <summary>
    /// Shows a prepared label, looked up by id, text, bounds, geometry and centring. It places the
    /// label at the deck-scaled origin, applies colour, halo, opacity and spring scale, and records
    /// it as active for this frame.
    /// </summary>
    private void Label(string id,string text,RALVALIA.Core.Slides.Annotation.AnnotationBounds bounds,float scale,
        double opacity=1.0,RALVALIA.Core.Slides.Annotation.AnnotationColor? color=null,RALVALIA.Core.Slides.Annotation.AnnotationColor? halo=null,
        double haloWidth=0,float springScale=1,
        RALVALIA.Core.Slides.Annotation.AnnotationTextGeometry? geometry=null,bool centered=false)
    {
        if (_labels is null)
        {
            return;
        }
        var index = _textIndex.Find(id, text, bounds, geometry, centered);
        if (index < 0)
        {
            UnpreparedTextFrames++;
            return;
        }
        // The guard keeps a label shown twice in one frame from being added twice to the next
        // active list.
        if (_labelSelections[index] != _labelSelection)
        {
            _labelSelections[index] = _labelSelection;
            _nextActiveLabels[_nextActiveLabelCount++] = index;
        }
        var container = _textContainers[index];
        // Without a colour, text is drawn near-black. Without a halo, the halo colour is the
        // default (all components zero), and the halo copies are also collapsed.
        var ink = color ?? new AnnotationColor(28, 26, 24, 255);
        var fill = Windows.UI.Color.FromArgb(ink.A, ink.R, ink.G, ink.B);
        if (_textBrushes[index].Color != fill)
        {
            _textBrushes[index].Color = fill;
        }
        var surroundingHalo = halo ?? default;
        var haloFill = Windows.UI.Color.FromArgb(surroundingHalo.A, surroundingHalo.R, surroundingHalo.G, surroundingHalo.B);
        if (_textHaloBrushes[index].Color != haloFill)
        {
            _textHaloBrushes[index].Color = haloFill;
        }
        for (var j = 0; j < HaloDirections.Length; j++)
        {
            var haloText = _textHalos[index][j];
            // Halo copies sit at the text's prepared position (left 12, prepared top), shifted by
            // haloWidth along each of the eight directions.
            var left = 12 + HaloDirections[j].X * haloWidth;
            var top = _preparedTextTop[index] + HaloDirections[j].Y * haloWidth;
            if (Canvas.GetLeft(haloText) != left)
            {
                Canvas.SetLeft(haloText, left);
            }
            if (Canvas.GetTop(haloText) != top)
            {
                Canvas.SetTop(haloText, top);
            }
            var haloVisibility = halo is not null && haloWidth>0 ? Visibility.Visible : Visibility.Collapsed;
            if (haloText.Visibility != haloVisibility)
            {
                haloText.Visibility = haloVisibility;
            }
        }
        AnnotationPoint origin;
        // Text with a quad of at least four points is anchored at its first corner. Other text is
        // anchored at the top-left of bounds.
        if(geometry is not null && geometry.Quad is {Count:>=4}) origin=geometry.Quad[0];
        else origin=new(bounds.X,bounds.Y,1,0);
        // The container is placed in host units, because the XAML canvases are not scaled with the
        // deck.
        var containerLeft=_deckOffset.X+origin.X*scale;
        var containerTop=_deckOffset.Y+origin.Y*scale;
        if (Canvas.GetLeft(container) != containerLeft)
        {
            Canvas.SetLeft(container, containerLeft);
        }
        if (Canvas.GetTop(container) != containerTop)
        {
            Canvas.SetTop(container, containerTop);
        }
        // Clips text to its own bounds in the container's local units, before the render
        // transform.
        var rect=new Windows.Foundation.Rect(0,0,Math.Max(1,bounds.Width),Math.Max(1,bounds.Height));
        if(_textClips[index].Rect!=rect)_textClips[index].Rect=rect;
        var scaleTransform=_textScales[index];
        var vx=1d;var vy=0d;var nx=0d;var ny=1d;
        // The unit axes come from the quad: edge 0→1 divided by the text width, and edge 0→3
        // divided by the height. Without a usable quad they stay the identity axes, with no
        // rotation or skew.
        if(geometry is not null && geometry.Quad is {Count:>=4} && geometry.Width>0&&geometry.Height>0)
        {
            vx=(geometry.Quad[1].X-origin.X)/geometry.Width;
            vy=(geometry.Quad[1].Y-origin.Y)/geometry.Width;
            nx=(geometry.Quad[3].X-origin.X)/geometry.Height;
            ny=(geometry.Quad[3].Y-origin.Y)/geometry.Height;
        }
        // Maps the local box through the quad axes at scale×springScale, translated so the box
        // centre stays in place. Example with identity axes, scale 1, spring 0.9 and a box of
        // 200×100: translation (10, 5), and the centre (100, 50) stays at (100, 50).
        var matrix=new Microsoft.UI.Xaml.Media.Matrix(scale*springScale*vx,scale*springScale*vy,
            scale*springScale*nx,scale*springScale*ny,
            scale*(1-springScale)*(vx*bounds.Width+nx*bounds.Height)/2,
            scale*(1-springScale)*(vy*bounds.Width+ny*bounds.Height)/2);
        if(!scaleTransform.Matrix.Equals(matrix))scaleTransform.Matrix=matrix;
        if (container.Opacity != opacity)
        {
            container.Opacity = opacity;
        }
        if (container.Visibility != Visibility.Visible)
        {
            container.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Base label style: 22 Arial with 26.4 line height, wrapping, ignoring the system text scale,
    /// and not hit-testable.
    /// </summary>
    private TextBlock NewLabel(SolidColorBrush brush) => new()
    {
        FontSize = 22,
        FontFamily = _labelFont,
        TextWrapping = TextWrapping.Wrap,
        IsTextScaleFactorEnabled = false,
        LineHeight = 26.4,
        Foreground = brush,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// Applies text, wrap width, scaled size and canvas position to a label, writing each property
    /// only when it differs, to avoid needless XAML invalidation.
    /// </summary>
    private static void ConfigureLabel(TextBlock label, string text, double width, float scale, double x, double y)
    {
        if (!string.Equals(label.Text, text, StringComparison.Ordinal))
        {
            label.Text = text;
        }
        if (label.Width != width)
        {
            label.Width = width;
        }
        if (label.FontSize != 22 * scale)
        {
            label.FontSize = 22 * scale;
        }
        if (label.LineHeight != 26.4 * scale)
        {
            label.LineHeight = 26.4 * scale;
        }
        if (Canvas.GetLeft(label) != x)
        {
            Canvas.SetLeft(label, x);
        }
        if (Canvas.GetTop(label) != y)
        {
            Canvas.SetTop(label, y);
        }
    }

    /// <summary>
    /// Positions and sizes a sprite in its parent's units. Negative widths or heights become zero
    /// instead of throwing.
    /// </summary>
    private static void Rect(
        SpriteVisual visual, float x, float y, float width, float height, bool visible)
    {
        visual.Offset = new Vector3(x, y, 0);
        visual.Size = new Vector2(Math.Max(0, width), Math.Max(0, height));
        visual.IsVisible = visible;
    }

    /// <summary>
    /// Converts a left/top/right/bottom rectangle into inset distances from each edge of a visual
    /// of size, clamped to the visual. Example: size width 1000, left 100 and right 400 give a left
    /// inset of 100 and a right inset of 600.
    /// </summary>
    private static void Clip(
        InsetClip clip, Vector2 size, double left, double top, double right, double bottom)
    {
        clip.LeftInset = (float)Math.Clamp(left, 0, size.X);
        clip.TopInset = (float)Math.Clamp(top, 0, size.Y);
        clip.RightInset = (float)Math.Clamp(size.X - right, 0, size.X);
        clip.BottomInset = (float)Math.Clamp(size.Y - bottom, 0, size.Y);
    }
    /// <summary>
    /// Hides every visual of a motion slot and drops its brushes, so hidden slots hold no capture
    /// brush. Slots already hidden return early, which also covers slots never created.
    /// </summary>
    private void HideEffect(int index)
    {
        if (_effectHidden[index])
        {
            return;
        }
        _effectHidden[index] = true;
        var slot = _effects[index];
        slot.Reveal.IsVisible = slot.Flap.IsVisible = slot.Card.IsVisible = false;
        slot.Reveal.Brush = slot.Flap.Brush = null;
        for (var i = 0; i < PaperPieces; i++)
        {
            var piece = slot.Pieces[i];
            slot.Folds[i].IsVisible = piece.IsVisible = false;
            piece.Brush = slot.Folds[i].Brush = null;
        }
    }

    /// <summary>
    /// Hides everything drawn while keeping every pooled object. With releaseState, it also forgets
    /// prepared text and fills, cached tear edges and the preparation lookup, so the next frame
    /// must be prepared again.
    /// </summary>
    private void HideAll(bool releaseState = false)
    {
        _root.IsVisible = false;
        _pointerRoot.IsVisible = false;
        _rootShown = false;
        // Segments are hidden by opacity only. Their shapes remain in the ShapeVisuals for reuse.
        for (var i = 0; i < _usedSegments; i++)
        {
            _segments[i].SetOpacity(0);
        }
        for (var i = InkSegmentCapacity; i < InkSegmentCapacity + _usedTrail; i++)
        {
            _segments[i].SetOpacity(0);
        }
        _usedSegments = 0;
        _usedTrail = 0;
        _drySegments = 0;
        // Forgetting the dry frame forces the next Apply to rebuild dry geometry even for the same
        // ink object.
        _dryFrame = default!;
        for (var i = 0; i < _markCardsHigh; i++) HideMarkCard(i);
        if (_labels is not null)
        {
            for (var i = 0; i < _textsHigh; i++)
            {
                var container = _textContainers[i];
                if (container is not null)
                {
                    container.Visibility = Visibility.Collapsed;
                }
            }
        }
        if(_fills is not null)for(var i=0;i<_fillsHigh;i++)
        {
            var path=_fillPaths[i]; if(path is null)continue;
            path.Visibility=_fillHalos[i].Visibility=Visibility.Collapsed;
        }
        _activeLabelCount = _nextActiveLabelCount = 0;
        _activeFillCount=_nextActiveFillCount=0;
        HideDimmers();
        for (var i = 0; i < MotionCapacity; i++)
        {
            HideEffect(i);
            _effects[i]?.ClearCache();
        }
        for (var i = 0; i < _aperturesHigh; i++)
        {
            if (_apertureShown[i])
            {
                _scratchRoots[i].IsVisible = false;
                _apertureShown[i] = false;
            }
        }
        for (var i = 0; i < _effectCardsHigh; i++)
        {
            if (_effectCardShown[i])
            {
                _effectCards[i].IsVisible = false;
                _effectCardShown[i] = false;
            }
        }
        for (var i = 0; i < _usedScratch; i++)
        {
            _scratch[i].IsVisible = false;
            _scratchStates[i].Visible = false;
        }
        // Clearing tear paths forces DrawRetainedTear to recompute strip edges on the next use.
        // ClearCache does the same for live tears.
        if (releaseState)
        {
            Array.Clear(_apertureTearPaths);
        }
        _usedScratch = 0;
        _laser.IsVisible = _lens.IsVisible = _spotSoft.IsVisible = _laserTrail.IsVisible = false;
        // Without releaseState, prepared labels and fills survive a hide, so a later frame can
        // show them without PrepareText.
        if (releaseState && _labels is not null)
        {
            _textIndex.Clear(_clearLabel);
        }
        if(releaseState&&_fills is not null)_fillIndex.Clear(_clearFill);
        if (releaseState)
        {
            _preparingTextMarks.Clear();
        }
    }

    /// <summary>
    /// Creates the line slot at index. Slots below InkSegmentCapacity join the ink ShapeVisual, and
    /// the rest join the laser trail, which draws in the pointer layer.
    /// </summary>
    private LineSlot MakeSegment(int index)
    {
        var slot = new LineSlot(_compositor);
        _segments[index] = slot;
        if (index < InkSegmentCapacity)
        {
            _ink.Shapes.Add(slot.Shape);
            _inkSlotsMade++;
        }
        else
        {
            _laserTrail.Shapes.Add(slot.Shape);
            _trailSlotsMade++;
        }
        return slot;
    }

    /// <summary>
    /// Returns the card for mark index, creating it hidden, with its own colour brush, on top of
    /// the mark-card layer.
    /// </summary>
    private SpriteVisual MarkCard(int index)
    {
        if (_markCards[index] is { } existing)
        {
            return existing;
        }
        var brush = _compositor.CreateColorBrush();
        var card = _compositor.CreateSpriteVisual();
        card.Brush = brush;
        card.IsVisible = false;
        _markCardBrushes[index] = brush;
        _markCards[index] = card;
        _layerMarkCards.Children.InsertAtTop(card);
        if (index >= _markCardsHigh)
        {
            _markCardsHigh = index + 1;
        }
        _markCardsMade++;
        return card;
    }

    /// <summary>
    /// Hides a mark card only when it is shown. Cards never created are never marked shown, so no
    /// null card is touched.
    /// </summary>
    private void HideMarkCard(int index)
    {
        if (!_markCardShown[index])
        {
            return;
        }
        _markCards[index].IsVisible = false;
        _markCardShown[index] = false;
    }

    /// <summary>
    /// Returns the answer card for effect index, creating it hidden with the shared yellow note
    /// brush.
    /// </summary>
    private SpriteVisual EffectCard(int index)
    {
        if (_effectCards[index] is { } existing)
        {
            return existing;
        }
        var card = _compositor.CreateSpriteVisual();
        card.Brush = _noteBrush;
        card.IsVisible = false;
        _effectCards[index] = card;
        _layerEffectCards.Children.InsertAtTop(card);
        if (index >= _effectCardsHigh)
        {
            _effectCardsHigh = index + 1;
        }
        _effectCardsMade++;
        return card;
    }

    /// <summary>
    /// Returns the aperture container for effect index, creating it hidden and clipped. Its child
    /// collection is cached so scratch visuals can be moved in and out without reading Children
    /// again.
    /// </summary>
    private ContainerVisual Aperture(int index)
    {
        if (_scratchRoots[index] is { } existing)
        {
            return existing;
        }
        var root = _compositor.CreateContainerVisual();
        var clip = _compositor.CreateInsetClip();
        root.Clip = clip;
        root.IsVisible = false;
        _scratchRoots[index] = root;
        _scratchRegions[index] = clip;
        _scratchChildren[index] = root.Children;
        _layerApertures.Children.InsertAtTop(root);
        if (index >= _aperturesHigh)
        {
            _aperturesHigh = index + 1;
        }
        _aperturesMade++;
        return root;
    }

    /// <summary>
    /// Creates all 64 tear strips for aperture index together, the first time it shows a retained
    /// tear. Checking strip 0 is enough because the strips are always created as a set.
    /// </summary>
    private void EnsureApertureTear(int index)
    {
        if (_apertureTear[index * PaperPieces] is not null)
        {
            return;
        }
        var children = _scratchChildren[index];
        for (var i = 0; i < PaperPieces; i++)
        {
            var slotIndex = index * PaperPieces + i;
            var piece = _compositor.CreateSpriteVisual();
            var clip = _compositor.CreateInsetClip();
            piece.Clip = clip;
            piece.Brush = _underlayBrush;
            piece.IsVisible = false;
            _apertureTear[slotIndex] = piece;
            _apertureTearClips[slotIndex] = clip;
            children.InsertAtTop(piece);
        }
        _apertureTearPiecesMade += PaperPieces;
    }

    /// <summary>
    /// Returns scratch visual slotIndex, creating it parked and hidden. The visual paints the
    /// underlay brush through a rounded-rectangle clip that DrawScratch reshapes per sample.
    /// </summary>
    private SpriteVisual ScratchVisual(int slotIndex)
    {
        if (_scratch[slotIndex] is { } existing)
        {
            return existing;
        }
        var visual = _compositor.CreateSpriteVisual();
        var geometry = _compositor.CreateRoundedRectangleGeometry();
        geometry.CornerRadius = new Vector2(16);
        geometry.Offset = new Vector2(-16, -16);
        var clip = _compositor.CreateGeometricClip(geometry);
        visual.Clip = clip;
        visual.Brush = _underlayBrush;
        visual.IsVisible = false;
        _scratch[slotIndex] = visual;
        _scratchClips[slotIndex] = clip;
        _scratchGeometry[slotIndex] = geometry;
        _scratchParkingChildren.InsertAtTop(visual);
        _scratchMade++;
        return visual;
    }

    /// <summary>
    /// Returns motion slot index, creating it with all parts hidden. Its reveal, flap and card are
    /// inserted into the motion layer in that order.
    /// </summary>
    private EffectSlot Motion(int index)
    {
        if (_effects[index] is { } existing)
        {
            return existing;
        }
        var slot = new EffectSlot(_compositor);
        slot.Reveal.IsVisible = slot.Flap.IsVisible = slot.Card.IsVisible = false;
        for (var i = 0; i < PaperPieces; i++)
        {
            slot.Pieces[i].IsVisible = slot.Folds[i].IsVisible = false;
        }
        _effects[index] = slot;
        _layerMotion.Children.InsertAtTop(slot.Reveal);
        _layerMotion.Children.InsertAtTop(slot.Flap);
        _layerMotion.Children.InsertAtTop(slot.Card);
        _motionMade++;
        return slot;
    }

    /// <summary>
    /// Creates all 192 dimmer strips on the first spotlight use. They stay pooled until disposal.
    /// </summary>
    private void MakeDimmers()
    {
        if (_dimmersMade)
        {
            return;
        }
        for (var i = 0; i < _dimmer.Length; i++)
        {
            var strip = _compositor.CreateSpriteVisual();
            strip.Brush = _dimBrush;
            strip.IsVisible = false;
            _dimmer[i] = strip;
            _layerDimmers.Children.InsertAtTop(strip);
        }
        _dimmersMade = true;
    }

    /// <summary>
    /// Hides the dimmer strips only when they were shown, avoiding 192 writes on frames without a
    /// spotlight.
    /// </summary>
    private void HideDimmers()
    {
        if (!_dimmersShown)
        {
            return;
        }
        for (var i = 0; i < _dimmer.Length; i++)
        {
            _dimmer[i].IsVisible = false;
        }
        _dimmersShown = false;
    }

    /// <summary>
    /// Detaches all capture sources from the surfaces and brushes, and removes the lens brush.
    /// </summary>
    private void ReleaseTextures()
    {
        _lensImage.Brush = null;
        _cleanBrush.Surface = _underlayBrush.Surface = _nextBrush.Surface = null;
        _cleanSurface.SourceVisual = _underlaySurface.SourceVisual = _nextSurface.SourceVisual = null;
    }

    /// <summary>
    /// Releases the overlay once. It hides everything first, then detaches the composition trees
    /// from their hosts, removes the added canvases from a Panel host, and disposes composition
    /// objects. Later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        HideAll(releaseState: true);
        ReleaseTextures();
        _disposed = true;
        // The child visual is detached from the same element it was attached to in the
        // constructor: the composition canvas for a Panel host, or the host itself otherwise.
        ElementCompositionPreview.SetElementChildVisual(_visualHost ?? _host, null);
        if (_pointerHost is not null) ElementCompositionPreview.SetElementChildVisual(_pointerHost, null);
        if (_host is Panel panel)
        {
            if (_labels is not null)
            {
                panel.Children.Remove(_labels);
            }
            if(_fills is not null) panel.Children.Remove(_fills);
            if (_visualHost is not null) panel.Children.Remove(_visualHost);
            if (_pointerHost is not null) panel.Children.Remove(_pointerHost);
        }
        _ink.Shapes.Clear();
        _laserTrail.Shapes.Clear();
        foreach (var card in _effects)
        {
            card?.Dispose();
        }
        _scratchParking.Dispose();
        _layerApertures.Dispose();
        _layerEffectCards.Dispose();
        _layerMotion.Dispose();
        _layerMarkCards.Dispose();
        _layerDimmers.Dispose();
        _noteBrush.Dispose();
        _laserGeometry.Dispose();
        _laserBrush.Dispose();
        _laser.Dispose();
        foreach (var ring in _spotRings)
        {
            ring.Dispose();
        }
        foreach (var brush in _spotBrushes)
        {
            brush.Dispose();
        }
        foreach (var shape in _spotSoft.Shapes)
        {
            shape.Dispose();
        }
        _spotSoft.Dispose();
        _lensClip.Dispose();
        _lensImage.Dispose();
        _lens.Dispose();
        _cleanBrush.Dispose();
        _underlayBrush.Dispose();
        _nextBrush.Dispose();
        _cleanSurface.Dispose();
        _underlaySurface.Dispose();
        _nextSurface.Dispose();
        _dimBrush.Dispose();
        _ink.Dispose();
        _laserTrail.Dispose();
        _deck.Dispose();
        _pointerDeck.Dispose();
        _pointerRoot.Dispose();
        _root.Dispose();
    }

    /// <summary>
    /// One pooled stroke segment: a rounded-rectangle shape whose fill is the ink and whose outline
    /// stroke is the halo. It caches the last transform and colours so composition properties are
    /// written only on change.
    /// </summary>
    private sealed class LineSlot : IDisposable
    {
        private Matrix3x2 _transform;
        private Windows.UI.Color _lastColor;
        private Windows.UI.Color _lastHalo;
        public LineSlot(Compositor compositor)
        {
            Geometry = compositor.CreateRoundedRectangleGeometry();
            Brush = compositor.CreateColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            HaloBrush = compositor.CreateColorBrush(Windows.UI.Color.FromArgb(0,0,0,0));
            Shape = compositor.CreateSpriteShape(Geometry);
            Shape.FillBrush = Brush;
            Shape.StrokeBrush = HaloBrush;
        }

        public CompositionRoundedRectangleGeometry Geometry { get; }
        public CompositionColorBrush Brush { get; }
        public CompositionColorBrush HaloBrush { get; }
        public CompositionSpriteShape Shape { get; }
        public Vector2 Start { get; set; }
        public Vector2 End { get; set; }
        public float Thickness { get; set; }
        public float HaloWidth { get; set; }
        public bool Flat { get; set; }
        public AnnotationColor InkColor { get; set; }
        public AnnotationColor HaloColor { get; set; }
        public Matrix3x2 BaseTransform { get; set; }
        /// <summary>
        /// Spring 1 uses the base transform unchanged. Any other value scales the placed segment
        /// about center, so all segments of a stamp scale together around the stamp's middle.
        /// </summary>
        public void SetTransform(float spring,Vector2 center)
        {
            var target=spring==1?BaseTransform:BaseTransform*Matrix3x2.CreateTranslation(-center)*
                Matrix3x2.CreateScale(spring)*Matrix3x2.CreateTranslation(center);
            if(_transform!=target)
            {
                _transform=target;
                Shape.TransformMatrix=target;
            }
        }

        /// <summary>
        /// Ink and halo alpha are each multiplied by opacity and clamped to 0..255. Example: alpha
        /// 200 at opacity 0.5 gives 100. Opacity 0 hides the segment while it keeps its shape.
        /// </summary>
        public void SetOpacity(double opacity)
        {
            var color = Windows.UI.Color.FromArgb(
                (byte)Math.Clamp(InkColor.A * opacity, 0, 255),
                InkColor.R, InkColor.G, InkColor.B);
            if (_lastColor != color)
            {
                _lastColor = color;
                Brush.Color = color;
            }
            var halo = Windows.UI.Color.FromArgb((byte)Math.Clamp(HaloColor.A*opacity,0,255),HaloColor.R,HaloColor.G,HaloColor.B);
            if(_lastHalo!=halo){_lastHalo=halo;HaloBrush.Color=halo;}
        }

        public void Dispose()
        {
            Shape.Dispose();
            Brush.Dispose();
            HaloBrush.Dispose();
            Geometry.Dispose();
        }
    }

    /// <summary>
    /// Pooled visuals for one live tear, crumple or peel: a reveal with 64 clipped pieces, and a
    /// flap with 64 clipped fold strips. Each strip has its own inset clip.
    /// </summary>
    private sealed class EffectSlot : IDisposable
    {
        public EffectSlot(Compositor compositor)
        {
            Reveal = compositor.CreateSpriteVisual();
            Flap = compositor.CreateSpriteVisual();
            Card = compositor.CreateSpriteVisual();
            RevealClip = compositor.CreateInsetClip();
            FlapClip = compositor.CreateInsetClip();
            Reveal.Clip = RevealClip;
            Flap.Clip = FlapClip;
            CardBrush = compositor.CreateColorBrush(Windows.UI.Color.FromArgb(255, 255, 234, 126));
            for (var i = 0; i < PaperPieces; i++)
            {
                Pieces[i] = compositor.CreateSpriteVisual();
                Folds[i] = compositor.CreateSpriteVisual();
                PieceClips[i] = compositor.CreateInsetClip();
                FoldClips[i] = compositor.CreateInsetClip();
                Pieces[i].Clip = PieceClips[i];
                Folds[i].Clip = FoldClips[i];
                Reveal.Children.InsertAtTop(Pieces[i]);
                Flap.Children.InsertAtTop(Folds[i]);
            }
        }

        public SpriteVisual Reveal { get; }
        public SpriteVisual Flap { get; }
        public SpriteVisual Card { get; }
        public InsetClip RevealClip { get; }
        public InsetClip FlapClip { get; }
        public CompositionColorBrush CardBrush { get; }
        public SpriteVisual[] Pieces { get; } = new SpriteVisual[PaperPieces];
        public SpriteVisual[] Folds { get; } = new SpriteVisual[PaperPieces];
        public InsetClip[] PieceClips { get; } = new InsetClip[PaperPieces];
        public InsetClip[] FoldClips { get; } = new InsetClip[PaperPieces];
        public double[] TearEdges { get; } = new double[PaperPieces];
        private IReadOnlyList<AnnotationPoint>? _tearPath;
        private AnnotationBounds _tearBounds;

        /// <summary>
        /// Samples the tear edge at the centre of each of the 64 strips across the effective
        /// bounds. The cache is reused while the path reference and bounds are unchanged.
        /// </summary>
        public void PrepareTear(AnnotationPlayfulEffect effect, AnnotationBounds effectiveBounds)
        {
            if (ReferenceEquals(_tearPath, effect.Path) && _tearBounds == effectiveBounds)
            {
                return;
            }
            _tearPath = effect.Path;
            _tearBounds = effectiveBounds;
            for (var i = 0; i < TearEdges.Length; i++)
            {
                TearEdges[i] = AnnotationVisualMath.TearEdge(
                    effect, effectiveBounds.X + effectiveBounds.Width * (i + .5) / PaperPieces);
            }
        }

        /// <summary>
        /// Drops the cached path so the next PrepareTear recomputes edges even for the same path
        /// and bounds.
        /// </summary>
        public void ClearCache()
        {
            _tearPath = null;
        }

        public void Dispose()
        {
        foreach (var piece in Pieces)
        {
            piece.Dispose();
        }
        foreach (var fold in Folds)
        {
            fold.Dispose();
        }
        foreach (var clip in PieceClips)
        {
            clip.Dispose();
        }
        foreach (var clip in FoldClips)
        {
            clip.Dispose();
        }
        Reveal.Dispose();
        Flap.Dispose();
        Card.Dispose();
        RevealClip.Dispose();
        FlapClip.Dispose();
        CardBrush.Dispose();
        }
    }
    /// <summary>
    /// Cached per-slot scratch state. ParentIndex is the aperture holding the visual, or -1 when
    /// parked. Initialized forces the first full write, and Visible mirrors the visual's IsVisible.
    /// </summary>
    private struct ScratchState
    {
        public Vector2 Start, End, Size;
        public int ParentIndex;
        public bool Initialized, Visible;
    }
}
