/*
 * Draws a decorative, slowly turning sphere of points, links and drifting grains, and decides when
 * to animate it. Loaded, Unloaded, the Windows animation switch and a one-second visibility poll
 * all lead into Reconcile, which stops everything, waits to be shown, draws one still frame, or
 * hooks CompositionTarget.Rendering. Each frame Render projects the fixed Lattice, fills the
 * shared _x, _y and _depth arrays, and only then places the links from them. Move sorts shapes
 * into brightness and depth bands, so only a change of band edits the drawing collections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.ViewManagement;

namespace RALVALIA.App.FirstRun;

/// <summary>The drawn assistant: a slowly turning sphere of small warm points, joined to their
/// nearest neighbours by faint strokes, with a few grains drifting around it.</summary>
public sealed partial class VoiceSphere : UserControl
{
    /// <summary>
    /// Side is the square drawing size and Centre its midpoint, 148, which every projected point is
    /// offset from.
    /// </summary>
    private const double Side = 296;
    private const double Centre = Side / 2;
    private const int Points = 360;
    private const double Radius = 115;
    private const double AlphaScale = 0.94;
    private const double Perspective = 420;
    private const double Squash = 0.91;
    /// <summary>
    /// Cosine threshold for linking two lattice points: 0.975 links points less than about 12.8
    /// degrees apart.
    /// </summary>
    private const double NeighbourDot = 0.975;
    private const double StartTime = 1.8;
    private const double StartSpin = 0.28;
    private const double SpinRate = 0.065;
    private const double TiltAngle = 0.27;
    private const double RippleAmplitude = 2.6;
    private const double RippleRate = 0.7;
    private const double PulseRate = 1.3;
    private const int GrainCount = 16;
    private const double GrainDrift = 0.3;
    /// <summary>
    /// Dots are spread over 24 opacity bands below AlphaCeiling and links over 3 depth bands; each
    /// band has its own brush and geometry collection, so a shape changes look by moving between
    /// bands.
    /// </summary>
    private const int AlphaBins = 24;
    private const double AlphaCeiling = 0.76;
    private const int LinkBins = 3;
    private const double LinkWidth = 0.6;
    private const byte GlowAlpha = 27;
    private const double GlowPlateau = 0.05405405405405406;

    /// <summary>~40 frames a second at most.</summary>
    private const double MinFrameGap = 0.025;

    /// <summary>Radius changes smaller than this are skipped, so a point's geometry is not
    /// touched every frame for no visible difference.</summary>
    private const double RadiusStep = 0.02;

    /// <summary>How often the sphere checks whether it is shown again while it is hidden.</summary>
    private const double WatchMilliseconds = 1000;

    /// <summary>cos/sin of the fixed lateral tilt (0.27 rad), once.</summary>
    private static readonly double TiltCos = Math.Cos(TiltAngle);
    private static readonly double TiltSin = Math.Sin(TiltAngle);

    /// <summary>
    /// Per-frame projection results indexed by point: screen position and depth (roughly 0 at the
    /// back to 2 at the front) are written by the dot pass and read by the link pass, and
    /// _dotRadius holds the last radius actually applied.
    /// </summary>
    private readonly double[] _x = new double[VoiceSphere.Points];
    private readonly double[] _y = new double[VoiceSphere.Points];
    private readonly double[] _depth = new double[VoiceSphere.Points];
    private readonly double[] _dotRadius = new double[VoiceSphere.Points];

    /// <summary>Watches the Windows animation switch while the control is loaded. The event may
    /// arrive off the UI thread, so the body is posted to the control's dispatcher.</summary>
    private readonly TypedEventHandler<UISettings, UISettingsAnimationsEnabledChangedEventArgs> _animationsChanged;
    private readonly UISettings _settings = new UISettings();
    private readonly Stopwatch _clock = new Stopwatch();
    private Scene _scene;
    private DispatcherQueueTimer _watch;
    private bool _loaded;
    private bool _animate;
    private bool _framing;
    private bool _hostWasVisible;
    private double _lastFrame;

    public VoiceSphere()
    {
        // Decorative only: no focus, and the pointer falls through.
        IsTabStop = false;
        IsHitTestVisible = false;
        // AnimationsEnabled is read on the raising thread and only the bool is carried over, so
        // the posted body does not read UISettings.
        _animationsChanged = (sender, _) =>
        {
            var enabled = sender.AnimationsEnabled;
            Platform.UiDispatch.Post(DispatcherQueue, () =>
            {
                _animate = enabled;
                Reconcile();
            });
        };
        Loaded += (_, _) => OnLoaded();
        Unloaded += (_, _) => OnUnloaded();
        ActualThemeChanged += (_, _) =>
        {
            if (_scene is not null)
            {
                ApplyTheme(_scene);
            }
        };
    }

    private void OnLoaded()
    {
        _loaded = true;
        // The change event is subscribed only on Windows 10.0.20348 or later; on earlier builds
        // the switch is read once per load.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348))
        {
            // Removing before adding keeps a single subscription if Loaded fires more than once
            // without Unloaded in between.
            _settings.AnimationsEnabledChanged -= _animationsChanged;
            _settings.AnimationsEnabledChanged += _animationsChanged;
        }
        _animate = _settings.AnimationsEnabled;
        Reconcile();
    }

    private void OnUnloaded()
    {
        _loaded = false;
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348))
        {
            _settings.AnimationsEnabledChanged -= _animationsChanged;
        }
        Reconcile();
    }

    /// <summary>
    /// Brings the frame loop and the visibility poll into line with _loaded, visibility and
    /// _animate; repeated calls add nothing because StartFrames, StopFrames and StartWatch ignore
    /// repeats.
    /// </summary>
    private void Reconcile()
    {
        if (!_loaded)
        {
            StopFrames();
            _watch?.Stop();
            return;
        }
        if (!IsShown())
        {
            StopFrames();
            StartWatch();
            return;
        }
        _watch?.Stop();
        // The Scene is built on the first shown reconcile and kept across unload and hiding; the
        // theme is reapplied each time, so a theme change made while hidden still shows.
        var scene = _scene ??= Build();
        ApplyTheme(scene);
        if (_animate)
        {
            StartFrames(scene);
        }
        else
        {
            StopFrames();
            // With animations off, one still frame at elapsed 0 is drawn, with phase 1.8 and spin
            // 0.28.
            Render(scene, 0);
        }
    }

    /// <summary>Whether this element and every ancestor is visible.</summary>
    private bool IsShown()
    {
        // Any collapsed element up the visual tree makes the control count as hidden; opacity and
        // clipping are not considered.
        for (DependencyObject at = this; at is not null; at = VisualTreeHelper.GetParent(at))
        {
            if (at is UIElement el && el.Visibility != Visibility.Visible)
            {
                return false;
            }
        }
        return true;
    }

    private void StartWatch()
    {
        if (_watch is null)
        {
            _watch = DispatcherQueue.CreateTimer();
            _watch.Interval = TimeSpan.FromMilliseconds(WatchMilliseconds);
            _watch.IsRepeating = true;
            // While hidden, each tick costs one walk up the tree, and Reconcile, which stops this
            // timer, runs only once the control is loaded and shown again.
            _watch.Tick += (_, _) =>
            {
                Platform.UiDispatch.Run(() =>
                {
                    if (_loaded && IsShown())
                    {
                        Reconcile();
                    }
                });
            };
        }
        if (!_watch.IsRunning)
        {
            _watch.Start();
        }
    }

    private Scene Build()
    {
        var scene = new Scene();
        Content = scene.Surface;
        return scene;
    }

    private void StartFrames(Scene scene)
    {
        if (_framing)
        {
            return;
        }
        _framing = true;
        // Resetting _hostWasVisible lets a window that starts hidden still render until it is
        // first seen visible, and the clock restart begins each run again from StartTime and
        // StartSpin.
        _hostWasVisible = false;
        _lastFrame = 0;
        _clock.Restart();
        // Drawing at once means the first frame does not wait for the next Rendering callback.
        Render(scene, 0);
        CompositionTarget.Rendering += OnFrame;
    }

    private void StopFrames()
    {
        if (!_framing)
        {
            return;
        }
        _framing = false;
        CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object sender, object e)
    {
        var now = _clock.Elapsed.TotalSeconds;
        var scene = _scene;
        // Callbacks less than 0.025 s after the last accepted one are dropped, capping drawing at
        // about 40 frames a second.
        if (scene is null || now - _lastFrame < MinFrameGap)
        {
            return;
        }
        // _lastFrame advances before the host check, so frames skipped for a hidden window still
        // count toward the gap.
        _lastFrame = now;
        // Skips frames while the host window is hidden, once it has been seen visible.
        var host = XamlRoot;
        if (host is not null)
        {
            if (host.IsHostVisible)
            {
                _hostWasVisible = true;
            }
            else if (_hostWasVisible)
            {
                return;
            }
        }
        // An element collapsed mid-animation hands over to the one-second poll instead of drawing.
        if (!IsShown())
        {
            StopFrames();
            StartWatch();
            return;
        }
        Render(scene, now);
    }

    private void ApplyTheme(Scene scene)
    {
        // Every theme other than Light uses the first colour of each pair.
        var cream = ActualTheme != ElementTheme.Light;
        var dot = cream
            ? Color.FromArgb(0xFF, 0xE5, 0xC4, 0x87)
            : Color.FromArgb(0xFF, 0x9B, 0x77, 0x34);
        var link = cream
            ? Color.FromArgb(0xFF, 0xD4, 0xB7, 0x7C)
            : Color.FromArgb(0xFF, 0xA3, 0x7B, 0x36);

        // Same hue at alpha 0, never (0,0,0,0), which stops at premultiplied black.
        scene.Glow[0].Color = Color.FromArgb(GlowAlpha, link.R, link.G, link.B);
        scene.Glow[1].Color = scene.Glow[0].Color;
        scene.Glow[2].Color = Color.FromArgb(0, link.R, link.G, link.B);
        // Glow stops, link bands, dot bands and grains are recoloured in place, so a theme switch
        // needs no rebuild of the Scene.
        for (var bin = 0; bin < LinkBins; bin++)
        {
            scene.LinkBrushes[bin].Color = link;
        }
        for (var bin = 0; bin < AlphaBins; bin++)
        {
            scene.DotBrushes[bin].Color = dot;
        }
        for (var grain = 0; grain < scene.GrainBrushes.Length; grain++)
        {
            scene.GrainBrushes[grain].Color = dot;
        }
    }

    private void Render(Scene scene, double elapsed)
    {
        // Phase drives ripple and pulse, and spin is the rotation angle in radians: at 10 s
        // elapsed, spin is 0.28 + 10 × 0.065 = 0.93.
        var phase = StartTime + elapsed;
        var spin = StartSpin + elapsed * SpinRate;
        var spinCos = Math.Cos(spin);
        var spinSin = Math.Sin(spin);
        var lattice = Sphere;

        // Projection, once per frame. The spin is a rotation about the vertical axis, then the
        // fixed lateral tilt about x, then the camera looking down the z axis from +420.
        var dots = scene.Dots;
        for (var index = 0; index < dots.Length; index++)
        {
            // Each point's distance from the centre ripples by ±2.6 around 115 with its own phase,
            // so waves travel across the surface.
            var alt = Radius + Math.Sin(lattice.RipplePhase[index] - phase * RippleRate) * RippleAmplitude;
            var px0 = alt * lattice.CosLat[index] * lattice.CosLon[index];
            var py0 = alt * lattice.CosLat[index] * lattice.SinLon[index];
            var pz0 = alt * lattice.SinLat[index];
            // Rotation about the lattice's polar axis; afterwards py0 holds the rotated coordinate
            // that the tilt turns partly into depth.
            var rx = px0 * spinCos + py0 * spinSin;
            var rz = py0 * spinCos - px0 * spinSin;
            px0 = rx;
            py0 = rz;
            var y1 = pz0 * TiltCos - py0 * TiltSin;
            var z1 = pz0 * TiltSin + py0 * TiltCos;
            pz0 = y1;
            // Closer points grow: z1 = 115 gives 420 / 305 ≈ 1.38, and z1 = -115 gives 420 / 535 ≈
            // 0.79.
            var persp = Perspective / (Perspective - z1);
            var depth = z1 / Radius + 1;
            var pulse = 0.88 + 0.12 * Math.Sin(phase * PulseRate + lattice.PulsePhase[index]);
            // Alpha grows with depth and a per-point pulse between 0.88 and 1: depth 1 with pulse
            // 1 gives 0.39, which lands in bin (int)(0.39 / 0.76 × 24) = 12.
            var alpha = Math.Min(0.75, (0.13 + depth * 0.26) * pulse);
            // A point at depth 1 with Seed 0.5 gets (0.75 + 0.36 + 0.125) × persp, about 1.24 when
            // persp is 1.
            var drawRadius = (0.75 + depth * 0.36 + lattice.Seed[index] * 0.25) * persp;
            var drawX = Centre + px0 * persp;
            var drawY = Centre + pz0 * persp * Squash;
            _x[index] = drawX;
            _y[index] = drawY;
            _depth[index] = depth;

            var geometry = dots[index];
            geometry.Center = new Point(drawX, drawY);
            // The radius is written only when it differs by at least 0.02 from the last applied
            // value, and that applied value is what is compared next time, so slow drift still
            // lands.
            if (Math.Abs(drawRadius - _dotRadius[index]) >= RadiusStep)
            {
                _dotRadius[index] = drawRadius;
                geometry.RadiusX = drawRadius;
                geometry.RadiusY = drawRadius;
            }
            Move(scene.DotChildren, scene.DotBin, index, geometry,
                bin: Math.Clamp((int)(alpha / AlphaCeiling * AlphaBins), 0, AlphaBins - 1));
        }

        var links = scene.Links;
        for (var index = 0; index < links.Length; index++)
        {
            var from = lattice.EdgeA[index];
            var to = lattice.EdgeB[index];
            var geometry = links[index];
            geometry.StartPoint = new Point(_x[from], _y[from]);
            geometry.EndPoint = new Point(_x[to], _y[to]);
            // The link band comes from the mean depth of its two ends: below about 0.71 it is band
            // 0, from there to under about 1.43 band 1, and above that band 2.
            var edgeDepth = (_depth[from] + _depth[to]) / 2;
            Move(scene.LinkChildren, scene.LinkBin, index, geometry,
                bin: Math.Clamp((int)(edgeDepth * 1.4), 0, LinkBins - 1));
        }

        var grains = scene.Grains;
        for (var index = 0; index < grains.Length; index++)
        {
            // Grains sit 2.4 radians apart and turn at 0.3 of the sphere's spin; index % 3 puts
            // them on three ovals of radius 139.15, 144.3 and 149.5, scaled to 0.9 vertically.
            var theta = index * 2.4 + spin * GrainDrift;
            var ellipse = Radius * (1.21 + index % 3 * 0.045);
            grains[index].Center = new Point(Centre + Math.Cos(theta) * ellipse, Centre + Math.Sin(theta) * ellipse * 0.9);
        }
    }

    /// <summary>Keeps the children of each bin layer equal to the shapes currently in that
    /// band, so a change of band costs one collection edit.</summary>
    private static void Move(GeometryCollection[] groups, int[] membership, int index, Geometry shape, int bin)
    {
        // A negative membership means the shape is in no collection yet, so it is only added.
        var previous = membership[index];
        if (previous == bin)
        {
            return;
        }
        if (previous >= 0)
        {
            groups[previous].Remove(shape);
        }
        groups[bin].Add(shape);
        membership[index] = bin;
    }

    private static readonly Lattice Sphere = new Lattice();

    /// <summary>The 360 points' parametric placement and nearest-neighbour lattice, fixed for the
    /// process: only rotation and ripple change between frames, never which point is where.</summary>
    private sealed class Lattice
    {
        public readonly double[] CosLat = new double[Points];
        public readonly double[] SinLat = new double[Points];
        public readonly double[] CosLon = new double[Points];
        public readonly double[] SinLon = new double[Points];
        public readonly double[] RipplePhase = new double[Points];
        public readonly double[] PulsePhase = new double[Points];
        public readonly double[] Seed = new double[Points];
        public readonly int[] EdgeA;
        public readonly int[] EdgeB;

        public Lattice()
        {
            for (var index = 0; index < Points; index++)
            {
                // Latitudes come from evenly spaced heights between 1 and -1 and longitudes step
                // by the golden angle, so the 360 points cover the sphere roughly evenly.
                var latitude = Math.Asin(1 - 2 * (index + 0.5) / Points);
                var longitude = index * Math.PI * (3 - Math.Sqrt(5));
                CosLat[index] = Math.Cos(latitude);
                SinLat[index] = Math.Sin(latitude);
                CosLon[index] = Math.Cos(longitude);
                SinLon[index] = Math.Sin(longitude);
                // Seed is a fixed pseudo-random value in [0, 1] per point; it varies dot size and,
                // times 24, sets the pulse phase.
                Seed[index] = Math.Sin(index * 18.8) * 0.5 + 0.5;
                RipplePhase[index] = longitude * 4 + latitude * 5;
                PulsePhase[index] = Seed[index] * 24;
            }

            // Two points are linked when the dot product of their unit vectors exceeds
            // NeighbourDot.
            var edgeA = new List<int>();
            var edgeB = new List<int>();
            // All 64,620 pairs are compared once, when the static Sphere is created; only pairs
            // with left below right are tested, so no edge is listed twice.
            for (var left = 0; left < Points; left++)
            {
                for (var right = left + 1; right < Points; right++)
                {
                    // This is cos(lat1)cos(lat2)cos(lon1 - lon2) + sin(lat1)sin(lat2), the dot
                    // product of the two unit vectors.
                    var dot = (CosLat[left] * CosLat[right]) * (CosLon[left] * CosLon[right] + SinLon[left] * SinLon[right])
                            + (SinLat[left] * SinLat[right]);
                    if (dot <= NeighbourDot)
                    {
                        continue;
                    }
                    edgeA.Add(left);
                    edgeB.Add(right);
                }
            }
            EdgeA = edgeA.ToArray();
            EdgeB = edgeB.ToArray();
        }
    }

    /// <summary>The sphere's long-lived drawing objects: the surface, the glow stops, the
    /// per-bin brushes and geometry collections, and every point, link and grain shape.</summary>
    private sealed class Scene
    {
        public readonly Canvas Surface;
        public readonly GradientStop[] Glow;
        public readonly SolidColorBrush[] LinkBrushes;
        public readonly GeometryCollection[] LinkChildren;
        public readonly SolidColorBrush[] DotBrushes;
        public readonly GeometryCollection[] DotChildren;
        public readonly SolidColorBrush[] GrainBrushes;
        public readonly EllipseGeometry[] Dots;
        public readonly int[] DotBin;
        public readonly LineGeometry[] Links;
        public readonly int[] LinkBin;
        public readonly EllipseGeometry[] Grains;
    }
}
