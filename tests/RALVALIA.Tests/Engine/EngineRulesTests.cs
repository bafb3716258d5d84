/*
 * Tests for engine rules: command JSON that does not depend on the current culture, filling in the
 * thread count when it is missing, and the script load cache.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using RALVALIA.Engine;

namespace RALVALIA.Tests.Engine;

public class EngineRulesTests
{
    [Fact]
    public void CommandJsonKeepsDotDecimalsAndNullsUnderAnyCulture()
    {
        var previous = CultureInfo.CurrentCulture;
        // German culture writes decimals with a comma, so -12.5 coming out as -12.5 shows that the
        // culture is not used.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Assert.Equal("""{"cmd":"input_volume","event":"talk_start","uid":"mic \"1\"","db":-12.5}""",
                EngineCommands.InputVolume(new(InputVolumeEventKind.TalkStart, "mic \"1\"", -12.5)));
            // NaN is written as null, the uid left unset is left out, and quotes in a uid are
            // escaped.
            Assert.Equal("""{"cmd":"input_volume","event":"level","db":null}""",
                EngineCommands.InputVolume(new(InputVolumeEventKind.Level, Db: double.NaN)));
            Assert.Equal("""{"cmd":"capture_stopped","cause":"formatChanged","signal":null,"device_present":true}""",
                EngineCommands.CaptureStopped(new(CaptureStopCause.FormatChanged, null, true)));
        }
        finally { CultureInfo.CurrentCulture = previous; }
    }

    [Theory]
    [InlineData(null, 2, """{"ort_threads":1}""")]
    [InlineData("""{"model":"a"}""", 8, """{"model":"a","ort_threads":2}""")]
    [InlineData("""{"ort_threads":null}""", 8, """{"ort_threads":null}""")]
    [InlineData("[1]", 8, "[1]")]
    public void ThreadPolicyFillsOnlyAnAbsentThreadCount(string? create, int processors, string expected) =>
        Assert.Equal(expected, EngineThreadPolicy.CreateConfiguration(create is null ? null : JsonNode.Parse(create), processors));

    [Fact]
    public void LoadCacheHitsOnlyTheSameScriptAndTitleWhileNotListening()
    {
        var cache = new ScriptLoadCache();
        ScriptToken[] tokens = [new(0, 0, 5)];
        cache.Store("Hello", "Talk", tokens);

        // A hit returns the stored array itself; while listening, or with a title that differs
        // only in case, the cache misses, and a miss hands back an empty array.
        Assert.True(cache.TryGet("Hello", "Talk", listening: false, out var hit));
        Assert.Same(tokens, hit);
        Assert.False(cache.TryGet("Hello", "Talk", listening: true, out _));
        Assert.False(cache.TryGet("Hello", "talk", listening: false, out _));
        cache.Clear();
        Assert.False(cache.TryGet("Hello", "Talk", listening: false, out var miss));
        Assert.Empty(miss);
    }
}
