/*
 * Tests for the licensing core: the free-time ledger and its calendar trial, the licence service
 * against a server that refuses every call, the state worked out from licence claims, and the
 * stored licence record. Time comes from a ManualClock fixed at T0, and the ledger also reads a
 * boot id and a millisecond tick counter given as a lambda. The ledger and the service share one
 * in-memory free-time store, so whatever one saves the other sees. Network replies come from a
 * handler that answers every request with 403.
 */
using System.Net;
using System.Text;
using RALVALIA.Core.Licensing;

namespace RALVALIA.Tests.CoreA;

public sealed class LicensingTests
{
    /// <summary>
    /// One fixed instant from which every clock in these tests starts, so the expected times are
    /// exact.
    /// </summary>
    static readonly DateTimeOffset T0 = new(2026, 3, 2, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Running_free_time_stops_at_the_allowance_and_a_damaged_record_leaves_none()
    {
        // The ledger starts with 3.9 hours already used, which counts as low but not used up; the
        // next step expects Used to land exactly on Allowance after one more hour.
        var ledger = new FreeTimeLedger(TimeSpan.FromHours(3.9));
        Assert.False(ledger.IsUsedUp);
        Assert.True(ledger.IsLow);
        ledger.Add(TimeSpan.FromHours(1));
        Assert.Equal(FreeTimeLedger.Allowance, ledger.Used);
        Assert.True(ledger.IsUsedUp);

        // A store that reports tampering gives a used-up ledger even though its used time is zero.
        var tampered = FreeTimeLedger.From(new MemoryFreeTimeStore { Tampered = true }, new ManualClock(T0), "boot", () => 0);
        Assert.True(tampered.IsUsedUp);
    }

    [Fact]
    public void Calendar_trial_runs_seven_days_and_a_clock_set_back_needs_an_online_check()
    {
        var clock = new ManualClock(T0);
        var store = new MemoryFreeTimeStore();
        // The ledger reads this counter through the lambda each time, so raising it shows time
        // passing on the same boot.
        long ticks = 1000;
        var ledger = FreeTimeLedger.From(store, clock, "boot-a", () => ticks);
        Assert.Equal(CalendarTrial.Duration, ledger.Left);
        Assert.False(ledger.Calendar!.NeedsOnline);

        clock.Now = T0.AddDays(5);
        // Both the wall clock and the tick counter move five days, so a seven-day trial has 7 − 5
        // = 2 days left.
        ticks += (long)TimeSpan.FromDays(5).TotalMilliseconds;
        Assert.Equal(TimeSpan.FromDays(2), ledger.Left);

        // The next run on the same boot with the wall clock set back keeps the time used.
        clock.Now = T0.AddDays(1);
        // Same boot id and unchanged ticks, but the wall clock now reads day 1: the two days left
        // are kept and the trial asks for an online check.
        var restarted = FreeTimeLedger.From(store, clock, "boot-a", () => ticks);
        Assert.Equal(TimeSpan.FromDays(2), restarted.Left);
        Assert.True(restarted.Calendar!.NeedsOnline);

        clock.Now = T0.AddDays(8);
        // A new boot id with the counter back near zero, and a wall clock at day 8, past seven
        // days from T0, leaves no time.
        var later = FreeTimeLedger.From(store, clock, "boot-b", () => 5);
        Assert.True(later.IsUsedUp);
    }

    [Fact]
    public async Task A_refusing_server_grants_nothing()
    {
        var http = new HttpClient(new RefusingServer()) { BaseAddress = LicenseClient.BaseAddress };
        var store = new MemoryFreeTimeStore();
        var ledger = FreeTimeLedger.From(store, new ManualClock(T0), "boot", () => 0);
        // The service gets the same store object as the ledger, so both read and write one record.
        var service = new LicenseService(new LicenseClient(http), new MemoryLicenseStore(), "device", "PC",
            new ManualClock(T0), ledger, store);

        // A string that is not shaped like a key is refused as KeyShape; the next key has the
        // right shape, but the server refuses it.
        Assert.Equal(ActivationOutcome.KeyShape, await service.ActivateAsync("not a key", CancellationToken.None));
        Assert.NotEqual(ActivationOutcome.Activated, await service.ActivateAsync("RALVALIA-ABCD-EFGH-JKMN", CancellationToken.None));
        Assert.NotEqual(ActivationOutcome.Activated, await service.RequestDeviceTrialAsync(0, () => true, CancellationToken.None));
        // After every refusal there is still no licence: nothing can be read, there is no engine
        // token, and the device trial is still needed.
        Assert.Equal(LicenseState.None, service.Status.State);
        Assert.False(service.Status.AllowsReading);
        Assert.Null(service.EngineToken);
        Assert.True(service.NeedsDeviceTrial);
    }

    [Fact]
    public void Claims_give_their_state_by_expiry_check_age_and_trial()
    {
        var paid = new LicenseClaims("K", "D", "pro", 1, T0, T0.AddDays(365), "pro");
        // The same paid claims, judged at later times from T0: one hour is Active, two days Grace,
        // 31 days OfflineTooLong, and 365 days, the expiry, Expired.
        Assert.Equal(LicenseState.Active, LicenseStatus.Of(paid, T0.AddHours(1)).State);
        Assert.Equal(LicenseState.Grace, LicenseStatus.Of(paid, T0.AddDays(2)).State);
        Assert.Equal(LicenseState.OfflineTooLong, LicenseStatus.Of(paid, T0.AddDays(31)).State);
        Assert.Equal(LicenseState.Expired, LicenseStatus.Of(paid, T0.AddDays(365)).State);
        Assert.True(LicenseStatus.Of(paid, T0.AddDays(2)).AllowsReading);

        // A trial with 14400 free seconds (four hours) that expires on day 7 can use free time on
        // day 1, and on day 7 it needs renewal rather than counting as Expired.
        var trial = paid with { FreeSeconds = 14400, ExpiresAt = T0.AddDays(7) };
        Assert.True(LicenseStatus.Of(trial, T0.AddDays(1)).CanUseFreeTime);
        Assert.Equal(LicenseState.TrialNeedsRenewal, LicenseStatus.Of(trial, T0.AddDays(7)).State);
    }

    [Fact]
    public void The_licence_record_reads_back_what_was_written_and_refuses_garbage()
    {
        // Every field of the record is set, so the equality after Parse(Serialize()) covers each
        // of them; the empty record must survive the same round trip.
        var record = new LicenseRecord(LicenseMark.Revoked, new PendingSeatRelease("K", "op", T0),
            new CourtesyWindow(T0, T0.AddHours(1)), new HeldRefusal("expired", T0), "w", "b", T0.AddMinutes(5));
        Assert.Equal(record, LicenseRecord.Parse(record.Serialize()));
        Assert.Equal(LicenseRecord.Empty, LicenseRecord.Parse(LicenseRecord.Empty.Serialize()));
        Assert.Throws<IOException>(() => LicenseRecord.Parse("{\"mark\":\"Nope\"}")); // a store failure the service handles
    }

    /// <summary>
    /// Answers every request with 403 and a not_found JSON body, whatever was asked.
    /// </summary>
    sealed class RefusingServer : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.Forbidden)
            {
                Content = new StringContent("{\"error\":\"not_found\"}", Encoding.UTF8, "application/json"),
            });
    }

    /// <summary>
    /// Keeps the token and the record apart: Load gives Empty until a token is written, and Clear
    /// drops the token but leaves the record.
    /// </summary>
    sealed class MemoryLicenseStore : ILicenseStore
    {
        string? _token;
        LicenseRecord _record = LicenseRecord.Empty;
        public bool BindsNotes => true;
        public StoredLicense Load() => _token is null ? StoredLicense.Empty : StoredLicense.Of(_token);
        public void Write(string token) => _token = token;
        public void Clear() => _token = null;
        public LicenseRecord ReadRecord() => _record;
        public void WriteRecord(LicenseRecord record) => _record = record;
    }
}
