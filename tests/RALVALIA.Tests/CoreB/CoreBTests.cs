/*
 * Tests for reading sessions, the catch-up and Escape-hold rules, setup metering and calibration
 * storage, choosing a model tier, and a first read-through. StepClock and QuietSource replace time
 * and audio, so every step happens only when the test moves the clock or pushes a block. The
 * sessions take a runner that calls each action at once, so results can be checked right after the
 * call that causes them.
 */
using RALVALIA.Core.Prompter;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Setup;
using RALVALIA.Engine;

namespace RALVALIA.Tests.CoreB;

/// <summary>A monotonic clock the test moves by hand, one tick a millisecond.</summary>
internal sealed class StepClock : TimeProvider
{
    /// <summary>
    /// Counts milliseconds: with a frequency of 1000, one timestamp unit is one millisecond.
    /// </summary>
    public long Now;
    public override long TimestampFrequency => 1000;
    public override long GetTimestamp() => Now;
    /// <summary>
    /// The cast cuts off any part of a millisecond, so Advance(0.0005) does not move the clock.
    /// </summary>
    public void Advance(double seconds) => Now += (long)(seconds * 1000);
}

/// <summary>A capture that hands blocks only when the test pushes them.</summary>
internal sealed class QuietSource : IAudioSource
{
    public event AudioBlockHandler? BlockReady;
    public event Action<Exception>? Failed;
    /// <summary>
    /// Count how often the session under test started and stopped the capture.
    /// </summary>
    public int Starts, Stops;
    public void Start() => Starts++;
    public void Stop() => Stops++;
    public void Dispose() { }
    /// <summary>
    /// Raises BlockReady at once on the caller's thread, marked as 16 kHz mono, with 0 as the last
    /// argument.
    /// </summary>
    public void Push(float[] block) => BlockReady?.Invoke(block, new AudioFormat(16000, 1), 0);
}

public class ReadingSessionTests
{
    [Fact]
    public async Task Resume_asks_the_licence_gate_and_stop_ends_the_reading()
    {
        var engine = new MockEngine();
        var audio = new QuietSource();
        // The third argument runs each dispatched action inline, so the phase has changed before
        // the next assert.
        using var session = new ReadingSession(engine, audio, a => a());
        var allowed = false;
        var refused = 0;
        // The gate is read on each Resume: while it answers false, the session stays Paused and
        // raises ResumeRefused.
        session.ResumeAllowed = () => allowed;
        session.ResumeRefused += () => refused++;
        session.Load("one two three four");
        await session.StartAsync();
        Assert.Equal(ReadingPhase.Reading, session.Phase);

        session.Pause();
        session.Resume();
        Assert.Equal(ReadingPhase.Paused, session.Phase);
        Assert.Equal(1, refused);

        allowed = true;
        session.Resume();
        Assert.Equal(ReadingPhase.Reading, session.Phase);
        // The engine was told of only one resume, so the refused Resume never reached it.
        Assert.Equal([ResumeCause.User], engine.ResumeCauses);

        await session.StopAsync();
        Assert.Equal(ReadingPhase.Ended, session.Phase);
        Assert.False(session.StopInFlight);
    }
}

public class ReadingRuleTests
{
    [Fact]
    public void Catch_up_holds_after_a_refused_block_and_follows_the_lag()
    {
        var clock = new StepClock();
        var rule = new CatchUpRule(clock);
        // Five refused blocks are the starting count, so noting five again changes nothing and
        // only the sixth starts a catch-up.
        rule.Reset(refusedBlocks: 5);
        rule.NoteRefusedBlocks(5);
        Assert.False(rule.IsCatchingUp);

        rule.NoteRefusedBlocks(6);
        Assert.True(rule.IsCatchingUp);
        // The hold ends at HoldFor from now, and once the clock passes that, the rule turns off
        // and has no next change.
        Assert.Equal(CatchUpRule.HoldFor, rule.NextChange);
        clock.Advance(CatchUpRule.HoldFor.TotalSeconds);
        Assert.False(rule.IsCatchingUp);
        Assert.Null(rule.NextChange);

        // Lag past BehindSeconds turns catch-up on with no timed end, and a lag of 0.2 seconds
        // turns it off again.
        rule.NoteLag(CatchUpRule.BehindSeconds + 0.5);
        Assert.True(rule.IsCatchingUp);
        Assert.Null(rule.NextChange);
        rule.NoteLag(0.2);
        Assert.False(rule.IsCatchingUp);
    }

    [Fact]
    public void Escape_held_long_enough_stops_once()
    {
        var clock = new StepClock();
        var hold = new EscapeHold(() => true, clock);
        // The first key press is taken (true) but does nothing yet; it only starts the hold.
        Assert.True(hold.KeyDown(false, EscapeHold.HoldsIn(ReadingPhase.Reading), out var first));
        Assert.Equal(EscapeHoldAction.None, first);
        Assert.True(hold.IsHolding);
        clock.Advance(EscapeHold.HoldDuration.TotalSeconds);
        // After HoldDuration, a tick gives Stop once, and every tick after that gives None.
        Assert.Equal(EscapeHoldAction.Stop, hold.Tick(true));
        Assert.Equal(EscapeHoldAction.None, hold.Tick(true));
    }
}

public class SetupRuleTests
{
    [Fact]
    public void Input_meter_hears_voice_over_the_floor_and_counts_digital_silence()
    {
        var clock = new StepClock();
        var meter = new SetupInputMeter(clock);
        // Before any audio, nothing is arriving and there is no voiced share to report.
        Assert.False(meter.IsArriving());
        Assert.Null(meter.VoicedShare(0.5, true));

        // Each block has 1600 samples at 16 kHz, that is 0.1 seconds, so ten blocks give one
        // second.
        var quiet = Enumerable.Repeat(0.001f, 1600).ToArray();
        var loud = Enumerable.Repeat(0.3f, 1600).ToArray();
        for (var i = 0; i < 5; i++) meter.Ingest(quiet, new AudioFormat(16000, 1));
        for (var i = 0; i < 5; i++) meter.Ingest(loud, new AudioFormat(16000, 1));
        Assert.True(meter.IsArriving());
        Assert.Equal(1.0, meter.VoicedShare(0.5, true));
        Assert.Equal(0.0, meter.DigitalSilenceSeconds());

        // Three all-zero blocks are 3 × 0.1 = 0.3 seconds of digital silence.
        for (var i = 0; i < 3; i++) meter.Ingest(new float[1600], new AudioFormat(16000, 1));
        Assert.Equal(0.3, meter.DigitalSilenceSeconds(), 3);
        // With all-zero blocks present, the second argument changes the answer: true still gives
        // 1.0, false gives 0.4.
        Assert.Equal(1.0, meter.VoicedShare(0.5, true));
        Assert.Equal(0.4, meter.VoicedShare(0.5, false));
        // One second with no new block and audio no longer counts as arriving.
        clock.Advance(1);
        Assert.False(meter.IsArriving());
    }

    [Fact]
    public void Calibration_profiles_persist_per_device()
    {
        // A folder with a unique name, which the finally block removes with the file inside it.
        var path = Path.Combine(Path.GetTempPath(), "ralvalia-coreb-" + Guid.NewGuid().ToString("N"), "mic-calibration.json");
        try
        {
            var profile = new MicCalibrationProfile(-20, -55, MicCalibration.MinimumWindows, DateTimeOffset.UnixEpoch, "Desk mic", -21);
            // Profiles are stored under a device id; a new store on the same path reads back the
            // same profile for that id and none for any other.
            new JsonMicCalibrationStore(path).Store(profile, "dev-1");
            var reread = new JsonMicCalibrationStore(path);
            Assert.Equal(profile, reread.Profile("dev-1"));
            Assert.Null(reread.Profile("dev-2"));
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }
}

public class ModelTierRuleTests
{
    [Fact]
    public void Automatic_steps_down_to_a_present_light_model_only_when_the_standard_is_behind()
    {
        // Standard at 2.5 is fast enough, so it stays with no warning and no light model is
        // needed.
        var fine = ModelTierRule.DecideFromBench(ModelTierPreference.Automatic, 2.5, null, true, false, true);
        Assert.Equal((ModelTier.Standard, ModelTierWarning.None, false), (fine.Tier, fine.Warning, fine.NeedsLightModel));

        // Standard at 0.8 with no light figure and the fourth argument false: it stays Standard
        // and asks for the light model.
        var fetch = ModelTierRule.DecideFromBench(ModelTierPreference.Automatic, 0.8, null, false, false, true);
        Assert.Equal((ModelTier.Standard, true), (fetch.Tier, fetch.NeedsLightModel));

        // A light model measured at 1.2 is chosen, with a Tight warning.
        var light = ModelTierRule.DecideFromBench(ModelTierPreference.Automatic, 0.8, 1.2, true, false, true);
        Assert.Equal((ModelTier.Light, ModelTierWarning.Tight), (light.Tier, light.Warning));

        // A light model at 0.6 is no better, so Standard stays and warns TooSlow.
        var tooSlow = ModelTierRule.DecideFromBench(ModelTierPreference.Automatic, 0.8, 0.6, true, false, true);
        Assert.Equal((ModelTier.Standard, ModelTierWarning.TooSlow), (tooSlow.Tier, tooSlow.Warning));

        // A user who chose Standard keeps it even when a faster light model is there, and stepping
        // down is not allowed.
        var chosen = ModelTierRule.DecideFromBench(ModelTierPreference.Standard, 0.8, 1.2, true, true, true);
        Assert.Equal(ModelTier.Standard, chosen.Tier);
        Assert.False(ModelTierRule.StepDownAllowed(ModelTierPreference.Standard, true));
    }
}

public class FirstReadTakeTests
{
    /// <summary>
    /// Hands the test's mock engine and quiet source to the take host.
    /// </summary>
    private sealed class Engines(IEngine engine, QuietSource source) : IReadingEngine
    {
        public bool UsesStandInEngine => true;
        public bool ReplaysRecording => false;
        public Task<IEngine> Engine => Task.FromResult(engine);
        public IAudioSource CreateAudioSource(IEngine _) => source;
    }

    /// <summary>
    /// Keeps the session it was opened with; the closed callback is never called.
    /// </summary>
    private sealed class Prompter : IFirstReadPrompter
    {
        public ReadingSession? Session;
        public void Open(ReadingSession session, Action closed) => Session = session;
        public void Close() => Session = null;
    }

    private sealed class Devices : IInputDeviceChoice
    {
        public string CurrentId => "mic-1";
        public string NameOf(string id) => "Desk mic";
    }

    [Fact]
    public async Task A_first_read_lights_every_word_and_ends_at_its_last_word()
    {
        var engine = new MockEngine(0.4);
        var source = new QuietSource();
        var prompter = new Prompter();
        // A new file name each run, so no saved calibration profile exists.
        var store = new JsonMicCalibrationStore(Path.Combine(Path.GetTempPath(), "ralvalia-coreb-none", Guid.NewGuid().ToString("N") + ".json"));
        using var host = new FirstReadTakeHost(new Engines(engine, source), prompter, new Devices(), store,
            TimeProvider.System, a => a(), new NoMicCalibration());

        var begin = await host.BeginAsync(new FirstReadTakeRequest("read this aloud", "Sample"));
        using var take = Assert.IsAssignableFrom<IFirstReadTake>(begin.Take);
        Assert.NotNull(prompter.Session);
        // "read this aloud" counts as three words.
        Assert.Equal(3, take.CountedWords);
        IReadOnlySet<int>? lit = null;
        FirstReadTakeEnd? end = null;
        take.LitChanged += words => lit = words;
        take.Ended += e => end = e;

        // A single block of 19200 zero samples, 1.2 seconds at 16 kHz; it is handled at once, so
        // lit and end are set by the next line.
        source.Push(new float[16000 * 6 / 5]);

        Assert.Equal([0, 1, 2], lit!.Order());
        Assert.Equal(FirstReadTakeEnd.LastWord, end);
    }
}
