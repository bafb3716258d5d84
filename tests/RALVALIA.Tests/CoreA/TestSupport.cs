using RALVALIA.Core.Licensing;

namespace RALVALIA.Tests.CoreA;

/// <summary>A clock the test moves by hand.</summary>
internal sealed class ManualClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now = now;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>A fresh folder under the temp path, removed afterwards.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralvalia-corea-" + Guid.NewGuid().ToString("N"));
    public TempFolder() => Directory.CreateDirectory(Path);
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

/// <summary>Free time and calendar kept in memory, as a store keeps them between runs.</summary>
internal sealed class MemoryFreeTimeStore : IFreeTimeStore
{
    public long Used;
    public bool Tampered;
    public CalendarTrialRecord? Calendar;
    public FreeTimeRecord Load() => new(Used, Tampered);
    public void Save(long usedMilliseconds) => Used = usedMilliseconds;
    public CalendarTrialRecord? LoadCalendar() => Calendar;
    public void SaveCalendar(CalendarTrialRecord record) => Calendar = record;
}
