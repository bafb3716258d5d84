using RALVALIA.Engine;
namespace RALVALIA.Core.Prompter;
/// <summary>The floating surface's opacity as the product of three time tweens: the band's fade, the level target, the ramp light-up. Pure functions of the injected time; no UI references.</summary>
public sealed class FarOpacityModel
{
    /// <summary>
    /// The fade and ramp start at 1, so before any Appear only the level factor, 0.75, dims the
    /// surface.
    /// </summary>
    private Tween _fade = Tween.Constant(1);
    private Tween _level = Tween.Constant(FarFaintOpen.OpeningOpacity);
    private Tween _lit = Tween.Constant(1);
    private double _held = FarFaintOpen.OpeningOpacity;
    private double _target = FarFaintOpen.OpeningOpacity;
    private bool _hiding;
    /// <summary>The combined opacity at a time: band fade, level tween, ramp bloom.</summary>
    public double Opacity(double now) => _fade.Value(now) * _level.Value(now) * _lit.Value(now);
    /// <summary>One factor of the product at the given instant, for inspection: the band fade, the level tween, the ramp bloom.</summary>
    public double FadeAt(double now) => _fade.Value(now);
    public double LevelAt(double now) => _level.Value(now);
    public double RampAt(double now) => _lit.Value(now);
    /// <summary>The held level: the opening opacity until a level target replaces it.</summary>
    public double Held => _held;
    /// <summary>True when every tween has finished at the given time.</summary>
    public bool IsSettled(double now) => _fade.IsDone(now) && _level.IsDone(now) && _lit.IsDone(now);
    /// <summary>A fresh text shown: fade at 1, the level set at once to its target, the ramp 0→1 over the fade-in.</summary>
    public void Appear(double now, FarLevel? level, bool lingering, StageTheme theme)
    {
        _held = FarFaintOpen.OpeningOpacity;
        // Appear always resets the held value to the opening first, so a null level shows at 0.75.
        _target = FarFaintOpen.LevelOpacity(level, lingering, _held, theme);
        _level = Tween.Constant(_target);
        _fade = Tween.Constant(1);
        _hiding = false;
        _lit = Tween.Linear(0, 1, now, FarFaintOpen.FadeInSeconds);
    }
    /// <summary>The level changed: the level tween retargets from its value at the given time over the sharpen time when animated, or is set at once.</summary>
    public void SetLevel(double now, FarLevel? level, bool lingering, StageTheme theme, bool animate)
    {
        var target = FarFaintOpen.LevelOpacity(level, lingering, _held, theme);
        // The same target does not restart a running level tween.
        if (target == _target) { return; }
        _target = target;
        _held = target;
        // Retargeting from the current value avoids a jump when the level changes mid-tween.
        _level = animate ? _level.Retarget(now, target, 0.6, true) : Tween.Constant(target);
    }
    /// <summary>The band left the display: the fade tween retargets to nothing and runs its own clock; the level keeps whatever it reaches meanwhile.</summary>
    public void BeginHide(double now, double seconds)
    {
        _hiding = true;
        // Starting from the fade's current value lets a hide begin while an earlier fade still
        // runs.
        _fade = _fade.Retarget(now, 0, seconds, true);
    }
    /// <summary>The band returned while its fade still runs: the fade is back at 1 and the ramp restarts. No-op otherwise.</summary>
    public void Reshow(double now)
    {
        // Only an active hide is undone; a shown text keeps its running ramp.
        if (!_hiding) { return; }
        _hiding = false;
        _fade = Tween.Constant(1);
        _lit = Tween.Linear(0, 1, now, FarFaintOpen.FadeInSeconds);
    }
    /// <summary>Back to a quiet idle: no fade, the opening level, no bloom.</summary>
    public void Reset()
    {
        _fade = Tween.Constant(1);
        _level = Tween.Constant(FarFaintOpen.OpeningOpacity);
        _lit = Tween.Constant(1);
        _held = FarFaintOpen.OpeningOpacity;
        _target = FarFaintOpen.OpeningOpacity;
        _hiding = false;
    }
    private readonly record struct Tween(double From, double To, double Start, double Duration, bool Smooth)
    {
        public static Tween Constant(double value) => new(value, value, 0, 0, false);
        public static Tween Linear(double from, double to, double start, double duration) => new(from, to, start, duration, false);
        /// <summary>
        /// A zero or negative duration is done at once and always gives its target.
        /// </summary>
        public bool IsDone(double now) => Duration <= 0 || now >= Start + Duration;
        public double Value(double now)
        {
            if (Duration <= 0 || now >= Start + Duration) { return To; }
            if (now <= Start) { return From; }
            var progress = (now - Start) / Duration;
            // For example a linear tween from 0 to 1 over 0.25 seconds gives 0.4 at 0.1 seconds
            // in.
            return From + (To - From) * (Smooth ? FarEasing.EaseInOut(progress) : progress);
        }
        /// <summary>A new target from this curve's value at the given time, over the given duration.</summary>
        public Tween Retarget(double now, double to, double duration, bool smooth) => new(Value(now), to, now, duration, smooth);
    }
}
