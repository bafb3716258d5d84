using Microsoft.Extensions.Logging.Abstractions;
using RALVALIA.Core.Reading;
using RALVALIA.Core.Settings;
using RALVALIA.Infrastructure.Engine;

namespace RALVALIA.Tests.Infrastructure;

public sealed class EngineChoiceTests
{
    /// <summary>
    /// The native library wins whenever it is present. Without it, StandIn needs both internalBuild
    /// and requested to be true, and either flag alone gives Missing.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, EngineKind.Native)]
    [InlineData(true, true, true, EngineKind.Native)]
    [InlineData(false, true, true, EngineKind.StandIn)]
    [InlineData(false, false, true, EngineKind.Missing)]
    [InlineData(false, true, false, EngineKind.Missing)]
    public void TheStandInIsOnlyForTheInternalBuildThatAsksForIt(bool library, bool internalBuild, bool requested, EngineKind expected) =>
        Assert.Equal(expected, EngineChoice.Decide(library, internalBuild, requested));

    [Fact]
    public async Task AReleaseHostIgnoresStandInAndReplayRequestsAndReportsTheMissingLibrary()
    {
        using var folder = new TempFolder();
        File.WriteAllText(Path.Combine(folder.Path, "engine.json"), """{"stand_in": true, "replay_wav": "take.wav"}""");
        // No microphones are listed, and the dispatcher runs each action inline. The cache folder
        // sits inside the temp folder, so disposal removes it too.
        using var host = new EngineHost(folder.Path, new SettingsStore(Path.Combine(folder.Path, "settings.json")),
            new NoMicrophones(), action => action(), NullLogger<EngineHost>.Instance, cacheFolder: Path.Combine(folder.Path, "cache"));

        Assert.False(host.UsesStandInEngine);
        Assert.False(host.ReplaysRecording);
        Assert.Equal(WarmUpState.Failed, host.WarmState);
        // The Engine task itself faults with DllNotFoundException, so an awaiting caller sees the
        // load failure.
        await Assert.ThrowsAsync<DllNotFoundException>(() => host.Engine);
    }

    private sealed class NoMicrophones : IMicrophoneCatalog
    {
        public IReadOnlyList<Microphone> List() => [];
    }
}

/// <summary>
/// Creates a fresh, uniquely named directory under the system temp path and deletes it, with all
/// its contents, on Dispose. Tests declare it first with using var, so it is disposed after the
/// objects that write into it.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ralvalia-infra-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}
