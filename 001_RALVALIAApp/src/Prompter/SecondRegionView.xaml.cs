/*
 * Shows a second copy of the reading script inside a card: one TextBlock per paragraph and one Run
 * per word, coloured by reading role, with heard words veiled, moved by a vertical translation and
 * faded by an opacity model. Attach must come first, because it stores the session, FarDisplay and
 * main PrompterView, subscribes to the main view's layout changes and builds every run; Sync
 * returns early until all three are set. Sync handles showing and hiding: the first show applies
 * layout, forces a paint pass, positions the text, starts the fade, hooks per-frame rendering and
 * makes an announcement. Later syncs repaint only what changed, using per-block and per-run kind
 * caches and a paint key. A Rendering callback pushes the model's opacity onto Copy each frame
 * until the model settles, and an automation peer exposes the region as a read-only button that
 * activates FarDisplay.
 */
using System;
using COMException = System.Runtime.InteropServices.COMException;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using RALVALIA.Core.Prompter;
using Windows.Foundation;
using Windows.UI.Text;
using Windows.UI.ViewManagement;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using RALVALIA.Engine;
using InvalidOperationException = System.InvalidOperationException;
using UnauthorizedAccessException = System.UnauthorizedAccessException;

namespace RALVALIA.App.Prompter;

/// "Where RALVALIA hears you": the script again, one run per word, painted by
/// role, faded in and out, and scrolled by a translation. Wording, paint
/// and access come from FarDisplay, FarPaint and FarAccess.
public sealed partial class SecondRegionView : UserControl
{
    // Foreground kind of a block or run. A pass assigns a brush only where
    // the kind changed, so it may run on every sync.
    private const byte KindInherit = 0, KindSkipped = 1, KindPast = 2, KindCursor = 3,
                       KindVeil = 4, KindMixed = 5;
    // Mid gray, used where the system GrayText is not available.
    private static readonly Windows.UI.Color FallbackGray = Windows.UI.Color.FromArgb(255, 128, 128, 128);

    // Role brushes; their colours come from the palette.
    private readonly SolidColorBrush _backdrop = new();
    /// <summary>
    /// These brushes are created once and never replaced; the palette setter only changes their
    /// Color, so blocks and runs that already hold them take the new colour without a paint pass.
    /// </summary>
    private readonly SolidColorBrush _read = new();
    private readonly SolidColorBrush _cursor = new();
    private readonly SolidColorBrush _upcoming = new();
    private readonly SolidColorBrush _skipped = new();
    /// <summary>
    /// Holds one brush per veiled word index. SetVeil creates it on first use and only recolours it
    /// afterwards.
    /// </summary>
    private readonly Dictionary<int, SolidColorBrush> _veilBrushes = new();

    /// <summary>
    /// Created lazily by RefreshHighContrast and reused on later refreshes.
    /// </summary>
    private AccessibilitySettings? _accessibility;
    private FarDisplay? _far;
    private PrompterView? _main;
    private RALVALIA.Core.Reading.ReadingSession? _session;

    /// <summary>
    /// Indexed by paragraph; _blockKind runs parallel to it.
    /// </summary>
    private TextBlock[] _blocks = System.Array.Empty<TextBlock>();
    /// <summary>
    /// Indexed by the global word number from each Word segment and sized from Progress.WordCount;
    /// _runKind runs parallel to it.
    /// </summary>
    private Run[] _runs = System.Array.Empty<Run>();
    private byte[] _blockKind = System.Array.Empty<byte>();
    private byte[] _runKind = System.Array.Empty<byte>();

    // What the last paint pass saw; an unchanged key skips the pass.
    // (band, start, veilSignature, contrast, paletteEpoch).
    private (int band, int start, int veils, bool contrast, int epoch) _paintKey = (-1, -1, 0, false, -1);
    /// <summary>
    /// Bumped by every palette assignment, so the next paint key differs even when band, start and
    /// veils have not changed.
    /// </summary>
    private int _paletteEpoch;

    /// <summary>
    /// Veiled words from the band onward, filled by CollectVeils, sorted by word and capped at 256.
    /// </summary>
    private readonly List<(int word, double strength)> _veils = new();

    // Fade state, read at Clock() for the opacity of Copy.
    private readonly FarOpacityModel _motion = new();

    // The system's animation preference, passed to the fade model.
    private readonly bool _animations;

    /// <summary>
    /// Presentation.Appearances value at the last sync; a change while a hide fade runs triggers a
    /// reshow.
    /// </summary>
    private int _seenAppearances;
    /// <summary>
    /// _hiding is set once a hide fade has begun, so the fade is not restarted on each sync;
    /// _framesOn records whether OnFrame is subscribed to Rendering.
    /// </summary>
    private bool _shown, _hiding, _framesOn, _highContrast;
    /// <summary>
    /// Starts true, and BuildText and main layout changes set it again; Sync clears it by calling
    /// ApplyLayout.
    /// </summary>
    private bool _layoutDirty = true;

    /// <summary>
    /// Packed RGB forms of the backdrop and text colours, used as the two ends of the veil blend.
    /// </summary>
    private uint _backdropRgb, _textRgb;
    private double _heardAlpha, _upcomingAlpha;
    private StageTheme _theme;
    /// <summary>
    /// Used by SetVeil only while high contrast is on.
    /// </summary>
    private Windows.UI.Color _grayText = FallbackGray;

    public SecondRegionView()
    {
        InitializeComponent();
        Card.Background = _backdrop;
        // _shown is still false here, so the setter only sets colours and reads the contrast flag;
        // no sync runs.
        Palette = StagePalette.Night;

        // Read once; because the field is readonly, later changes to the system setting are not
        // seen by this view.
        _animations = new UISettings().AnimationsEnabled;
        Unloaded += (_, _) => StopFrames();
    }

    // Colours first: backdrop, progress colours, veil parameters, then the
    // high-contrast refresh, then one re-sync while shown.
    internal StagePalette Palette
    {
        set
        {
            _backdrop.Color = value.Backdrop;
            _read.Color = value.Read;
            _cursor.Color = value.Cursor;
            _upcoming.Color = value.Upcoming;
            // The skipped colour is not taken directly from the palette; it is the text colour
            // blended by an alpha that FarPaint picks from the theme and the contrast flag.
            _skipped.Color = value.Blend(value.Text, FarPaint.SkippedAlpha(value.Theme, value.IncreasedContrast));
            _backdropRgb = StagePalette.ToRgb(value.Backdrop);
            _textRgb = StagePalette.ToRgb(value.Text);
            _heardAlpha = value.HeardAlpha;
            _upcomingAlpha = value.UpcomingAlpha;
            _theme = value.Theme;
            _paletteEpoch++;
            RefreshHighContrast();
            if (_shown) Sync(visible: true);
        }
    }

    // Flips the content horizontally.
    public bool Mirrored
    {
        set => Flip.RenderTransform = new ScaleTransform { ScaleX = value ? -1 : 1 };
    }

    // Space kept free above the text; negative values count as zero.
    internal double TopInset
    {
        // For example, a value of -12 gives a top margin of 0, and 30 gives a top margin of 30.
        set => Copy.Margin = new Thickness(0, Math.Max(0, value), 0, 0);
    }

    /// <summary>
    /// Must run before Sync does anything. It subscribes to LayoutChanged and builds all runs from
    /// the session.
    /// </summary>
    internal void Attach(RALVALIA.Core.Reading.ReadingSession session, FarDisplay far, PrompterView main)
    {
        _session = session;
        _far = far;
        _main = main;
        main.LayoutChanged += OnMainLayoutChanged;
        BuildText();
    }

    // Brings the region to the display's presentation state: shows,
    // repaints, scrolls and fades.
    internal void Sync(bool visible)
    {
        if (_far is null || _session is null || _main is null) return;
        double now = Clock();

        // Hiding is immediate: opacity drops to 0 with no fade, the model is reset and frames
        // stop. If the region was never shown, nothing happens.
        if (!visible)
        {
            if (!_shown) return;
            _shown = false;
            _hiding = false;
            _motion.Reset();
            StopFrames();
            Copy.Opacity = 0;
            return;
        }

        var presentation = _far.Presentation;
        // First show. Storing Appearances as the baseline means the comparison below does not
        // treat the current count as a new appearance. The paint is forced so the pass runs even
        // if the key is unchanged from before the hide.
        if (!_shown)
        {
            _shown = true;
            _hiding = false;
            _seenAppearances = presentation.Appearances;
            RefreshHighContrast();
            ApplyLayout();
            PaintRoles(force: true);
            Present();
            _motion.Appear(now, _far.Level, _far.Lingering, _theme);
            // Opacity is set now so the card does not keep its old value until the first Rendering
            // callback.
            Copy.Opacity = _motion.Opacity(now);
            StartFrames();
            Announce();
            return;
        }

        // Layout first, so Present sees the new height.
        if (_layoutDirty) ApplyLayout();
        PaintRoles(force: false);
        Present();

        // A new appearance during a hide fade cancels the fade through Reshow. Outside a hide
        // fade, it only moves the baseline.
        if (presentation.Appearances != _seenAppearances)
        {
            _seenAppearances = presentation.Appearances;
            if (_hiding)
            {
                _hiding = false;
                _motion.Reshow(now);
            }
        }
        // _shown stays true during the hide fade, so syncs keep repainting and scrolling while the
        // text fades out.
        if (presentation.Opacity == 0 && !_hiding)
        {
            _hiding = true;
            _motion.BeginHide(now, presentation.Fade);
        }
        // The level is pushed on every sync and frames are restarted; OnFrame unsubscribes again
        // once the model settles.
        _motion.SetLevel(now, _far.Level, _far.Lingering, _theme, _animations);
        StartFrames();
    }

    // ---- automation -------------------------------------------------

    protected override AutomationPeer OnCreateAutomationPeer() => new SecondRegionPeer(this);

    /// <summary>
    /// Returns an empty string before Attach.
    /// </summary>
    internal string AccessibleValue => _far?.AccessibleValue ?? "";

    /// <summary>
    /// Does nothing before Attach.
    /// </summary>
    internal void InvokeFromAutomation() => _far?.Activate();

    /// <summary>
    /// Presents the region as a button with no children that cannot take keyboard focus, and offers
    /// the Invoke and read-only Value patterns.
    /// </summary>
    private sealed class SecondRegionPeer : FrameworkElementAutomationPeer, IInvokeProvider, IValueProvider
    {
        private readonly SecondRegionView _owner;

        public SecondRegionPeer(SecondRegionView owner) : base(owner)
        {
            _owner = owner;
        }

        protected override string GetClassNameCore() => nameof(SecondRegionView);
        protected override string GetNameCore() => "Where RALVALIA hears you";
        protected override string GetHelpTextCore() => "Continue from here";
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Button;
        protected override bool IsKeyboardFocusableCore() => false;
        protected override bool HasKeyboardFocusCore() => false;
        protected override System.Collections.Generic.IList<AutomationPeer> GetChildrenCore()
            => new List<AutomationPeer>();

        /// <summary>
        /// Returns itself for the two patterns it implements; every other request goes to the base
        /// peer.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface patternInterface)
            => patternInterface is PatternInterface.Invoke or PatternInterface.Value ? this : base.GetPatternCore(patternInterface);

        public bool IsReadOnly => true;
        public string? Value => _owner.AccessibleValue;
        public void Invoke() => _owner.InvokeFromAutomation();
        /// <summary>
        /// The value is read-only, so any write raises ElementNotEnabledException.
        /// </summary>
        public void SetValue(string? value) => throw new Microsoft.UI.Xaml.Automation.ElementNotEnabledException();
    }

    // Announced once when the region appears, and only when there is a
    // place to announce.
    private void Announce()
    {
        // PlaceWords is not called before Attach, and no announcement is made when FarAccess
        // returns null.
        string? text = FarAccess.Announcement(_far?.PlaceWords());
        if (text is null) return;
        // Uses the existing peer or creates one. MostRecent lets this notification replace queued
        // ones with the same activity id.
        var peer = FrameworkElementAutomationPeer.FromElement(this)
                   ?? FrameworkElementAutomationPeer.CreatePeerForElement(this);
        peer?.RaiseNotificationEvent(global::Microsoft.UI.Xaml.Automation.Peers.AutomationNotificationKind.Other,
            global::Microsoft.UI.Xaml.Automation.Peers.AutomationNotificationProcessing.MostRecent,
            text, "RALVALIA.SecondRegion");
    }

    // ---- gestures ---------------------------------------------------

    private void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        if (_far is null) return;
        // Gives FarDisplay a point in the card's own coordinates plus the card's size. The tap is
        // marked handled only when Tap accepts it, so other taps keep routing.
        Point p = e.GetPosition(Card);
        if (_far.Tap(p.X, p.Y, Card.ActualWidth, Card.ActualHeight))
            e.Handled = true;
    }

    private void OnCardSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The clip follows the card's size, so translated text outside the card is not drawn.
        Card.Clip = new RectangleGeometry { Rect = new Rect(0, 0, e.NewSize.Width, e.NewSize.Height) };
    }

    private void OnMainLayoutChanged()
    {
        // While hidden, only the flag is set; the next first show applies the layout anyway.
        _layoutDirty = true;
        if (_shown) Sync(visible: true);
    }

    // ---- painters and passes ---------------------------------------

    // One TextBlock per paragraph, one Run per word.
    private void BuildText()
    {
        // Rebuilds everything. The fresh kind arrays are all zero (KindInherit), which matches new
        // blocks that use the upcoming brush and runs with no brush of their own.
        var session = _session!;
        Column.Children.Clear();
        _blocks = new TextBlock[session.Paragraphs.Count];
        _runs = new Run[session.Progress.WordCount];
        _blockKind = new byte[_blocks.Length];
        _runKind = new byte[_runs.Length];
        // Resetting the key stops the next unforced pass from being skipped against a key from the
        // old text.
        _paintKey = (-1, -1, 0, false, -1);

        for (int p = 0; p < _blocks.Length; p++)
        {
            var block = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                FontFamily = PrompterView.StageFont,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                Foreground = _upcoming,
                // Text size comes from the main view, not the system text scale.
                IsTextScaleFactorEnabled = false,
            };
            // Only Word segments are stored in _runs. Spaces and line breaks are separate inlines
            // that no pass touches, so they always take the block's brush.
            foreach (var seg in session.Paragraphs[p].Segments)
            {
                switch (seg.Kind)
                {
                    case SegmentKind.Word:
                        var run = new Run { Text = seg.Text };
                        _runs[seg.Word] = run;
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

        // The new blocks have no sizes yet; the next Sync that shows the region applies them.
        _layoutDirty = true;
    }

    private void ApplyLayout()
    {
        // Cleared first so a sync during this call does not apply the layout again.
        _layoutDirty = false;
        var main = _main!;
        double pitch = main.Pitch;
        var weight = new Windows.UI.Text.FontWeight { Weight = DyslexiaText.WeightFor(main.DyslexiaFriendly) };
        int spacing = DyslexiaText.CharacterSpacingFor(main.DyslexiaFriendly);
        foreach (var block in _blocks)
        {
            block.FontSize = main.TextSize;
            // With the BlockLineHeight strategy set in BuildText, every line is exactly Pitch
            // tall, whatever font weight or spacing is used.
            block.LineHeight = pitch;
            block.FontWeight = weight;
            block.CharacterSpacing = spacing;
        }
        Column.Spacing = 0.01;
        Column.Width = main.ColumnWidth;
        Column.Padding = new Thickness(0, main.Lead, 0, 0);
    }

    private void Present()
    {
        // Moves the column up by Offset; a negative offset clamps to 0, so the text never sits
        // below its rest position. For example, an Offset of 240 gives a Y translation of -240.
        Column.Translation = new Vector3(0f, (float)-Math.Max(0, _far!.Presentation.Offset), 0f);
    }

    private void PaintRoles(bool force)
    {
        var presentation = _far!.Presentation;
        // Without a band or with no words there is nothing to paint; even a forced pass returns
        // here and leaves _paintKey unchanged.
        if (presentation.Band is not int band || _runs.Length == 0) return;

        int start = _far.StartWord;

        // Veils are collected first because their signature is part of the key.
        CollectVeils(band);
        var key = (band, start, VeilSignature(), _highContrast, _paletteEpoch);
        // An unforced pass whose key matches the last one skips all paragraphs.
        if (!force && key == _paintKey) return;
        _paintKey = key;

        var paragraphs = _session!.Paragraphs;
        for (int p = 0; p < paragraphs.Count; p++)
        {
            var para = paragraphs[p];
            // FarPaint either gives one paint for the whole paragraph or returns Mixed, which
            // sends the paragraph to per-word painting.
            ParagraphPaint paragraphPaint = FarPaint.ParagraphOf(para.FirstWord, para.LastWord, band, start, HasVeil(para.FirstWord, para.LastWord));
            if (paragraphPaint == ParagraphPaint.Mixed)
            {
                PaintMixed(p, para.FirstWord, para.LastWord, band, start);
                continue;
            }
            byte kind = paragraphPaint switch
            {
                ParagraphPaint.Skipped => KindSkipped,
                ParagraphPaint.Past => KindPast,
                ParagraphPaint.Cursor => KindCursor,
                _ => KindInherit,
            };
            PaintWhole(p, para.FirstWord, para.LastWord, kind);
        }
    }

    private void PaintWhole(int p, int first, int last, byte kind)
    {
        // Nothing is assigned when the kind has not changed. A block that leaves Mixed first drops
        // its per-run brushes so the new block brush shows through.
        if (_blockKind[p] == kind) return;
        if (_blockKind[p] == KindMixed) ClearRuns(first, last);

        var block = _blocks[p];
        block.Foreground = kind switch
        {
            KindSkipped => _skipped,
            KindPast => _read,
            KindCursor => _cursor,
            _ => _upcoming,
        };
        _blockKind[p] = kind;
    }

    private void PaintMixed(int p, int first, int last, int band, int start)
    {
        // Entering mixed, the block falls back to the upcoming brush; each
        // run then gets its own.
        if (_blockKind[p] != KindMixed)
        {
            _blocks[p].Foreground = _upcoming;
            _blockKind[p] = KindMixed;
        }

        var progress = _session!.Progress;
        for (int word = first; word <= last; word++)
        {
            // For each word, Skipped, Past and Cursor roles win; otherwise a positive veil
            // strength makes the word a veil, and anything else inherits the block brush.
            double strength = FarPaint.VeilStrength(progress, word, band);
            PaintRole role = FarPaint.RoleOf(word, band, start, null, 1);
            byte kind = role switch
            {
                PaintRole.Skipped => KindSkipped,
                PaintRole.Past => KindPast,
                PaintRole.Cursor => KindCursor,
                _ => strength > 0 ? KindVeil : KindInherit,
            };
            // Veils are always recoloured because their strength can change while the kind stays
            // KindVeil; SetRun skips runs whose kind is unchanged.
            if (kind == KindVeil) SetVeil(word, band, strength);
            else SetRun(word, kind);
        }
    }

    private void SetRun(int word, byte kind)
    {
        if (_runKind[word] == kind) return;
        var run = _runs[word];
        switch (kind)
        {
            case KindSkipped: run.Foreground = _skipped; break;
            case KindPast: run.Foreground = _read; break;
            case KindCursor: run.Foreground = _cursor; break;
            // Inherit clears the run's local foreground so it follows the block's upcoming brush.
            default: run.ClearValue(Run.ForegroundProperty); break;
        }
        _runKind[word] = kind;
    }

    // A veiled word blends text toward the backdrop by its effective alpha;
    // in high contrast it takes GrayText.
    private void SetVeil(int word, int band, double strength)
    {
        Windows.UI.Color color;
        if (_highContrast)
        {
            color = _grayText;
        }
        else
        {
            // The band word starts at full alpha and the others at the upcoming alpha.
            // EffectiveAlpha combines that with the heard alpha and the strength, and the result
            // is the fill that blends the backdrop toward the text colour.
            double wordAlpha = word == band ? 1.0 : _upcomingAlpha;
            double fill = HeardVeil.EffectiveAlpha(wordAlpha, _heardAlpha, strength);
            color = StagePalette.FromRgb(HeardVeil.Blend(_backdropRgb, _textRgb, fill));
        }

        // Reuses the word's brush, so repainting a veil does not allocate a new one.
        if (!_veilBrushes.TryGetValue(word, out var brush))
        {
            brush = new SolidColorBrush(color);
            _veilBrushes[word] = brush;
        }
        else brush.Color = color;

        _runs[word].Foreground = brush;
        _runKind[word] = KindVeil;
    }

    private void ClearRuns(int first, int last)
    {
        for (int word = first; word <= last; word++)
        {
            // Runs that already inherit are skipped, so leaving Mixed touches only words that had
            // their own brush.
            if (_runKind[word] == KindInherit) continue;
            _runs[word].ClearValue(Run.ForegroundProperty);
            _runKind[word] = KindInherit;
        }
    }

    private void CollectVeils(int band)
    {
        _veils.Clear();
        var progress = _session!.Progress;
        // Goes through the channels in enum order from SpeechRealized to Typed. Each range's end
        // is exclusive, and words before the band are dropped: a range (10, 20) with band 15
        // yields words 15 to 19. A word found in several channels keeps the strength from the
        // first. The 256 cap counts across all channels.
        for (var channel = HeardChannel.SpeechRealized; channel <= HeardChannel.Typed; channel++)
            foreach (var (first, last) in progress.RangesOf(channel))
            {
                // Only words from the band on, and at most 256 veils.
                for (int word = Math.Max(first, band); word < last && _veils.Count < 256; word++)
                {
                    double strength = FarPaint.VeilStrength(progress, word, band);
                    if (strength > 0 && !_veils.Exists(v => v.word == word))
                        _veils.Add((word, strength));
                }
            }
        // Sorting by word makes the signature depend on the set of veils and not on the order of
        // channels or ranges.
        _veils.Sort((a, b) => a.word.CompareTo(b.word));
    }

    private int VeilSignature()
    {
        // Combines every word and strength in sorted order, so the same veils give the same value
        // within a run of the app.
        var hash = new HashCode();
        foreach (var (word, strength) in _veils)
        {
            hash.Add(word);
            hash.Add(strength);
        }
        return hash.ToHashCode();
    }

    private bool HasVeil(int first, int last)
    {
        // A linear scan over at most 256 entries.
        for (int i = 0; i < _veils.Count; i++)
            if (_veils[i].word >= first && _veils[i].word <= last) return true;
        return false;
    }

    // ---- high contrast ----------------------------------------------

    private void RefreshHighContrast()
    {
        // The flag comes from AccessibilitySettings and is re-read on every
        // palette change; GrayText is resolved only while high contrast is on.
        try
        {
            _accessibility ??= new AccessibilitySettings();
            _highContrast = _accessibility.HighContrast;
            // When high contrast is off, GrayText is not resolved and the fallback is stored.
            _grayText = _highContrast ? GrayText() : FallbackGray;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException
            or UnauthorizedAccessException or ArgumentException or InvalidCastException)
        {
            // On failure, high contrast is treated as off, and _grayText keeps whatever it held
            // before.
            _highContrast = false;
        }
    }

    // GrayText from the app's theme resources first, then from UISettings.
    private static Windows.UI.Color GrayText()
    {
        try
        {
            // The pattern check accepts the resource only when it is actually a Color; otherwise
            // the colour comes from UISettings.
            var resources = Application.Current.Resources;
            if (resources.ContainsKey("SystemColorGrayTextColor")
                && resources["SystemColorGrayTextColor"] is Windows.UI.Color c)
                return c;
            return new UISettings().UIElementColor(UIElementType.GrayText);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException
            or UnauthorizedAccessException or ArgumentException or InvalidCastException)
        {
            // Without a usable system colour, mid gray.
            return FallbackGray;
        }
    }

    // ---- frames and fades -------------------------------------------

    private void StartFrames()
    {
        // The flag prevents a second subscription, so repeated Sync calls add the handler only
        // once.
        if (_framesOn) return;
        _framesOn = true;
        CompositionTarget.Rendering += OnFrame;
    }

    private void StopFrames()
    {
        // Safe to call repeatedly; it unsubscribes only if a subscription exists.
        if (!_framesOn) return;
        _framesOn = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, object e)
    {
        double now = Clock();
        // Frames stop once the model settles; the next Sync subscribes them again.
        Copy.Opacity = _motion.Opacity(now);
        if (_motion.IsSettled(now)) StopFrames();
    }

    /// <summary>
    /// Gives seconds from the monotonic Stopwatch counter. For example, with a Frequency of
    /// 10,000,000 ticks per second, a timestamp of 25,000,000 gives 2.5.
    /// </summary>
    private static double Clock() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
}
