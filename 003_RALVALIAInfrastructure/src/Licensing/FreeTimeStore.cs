/*
 * Persists the used free-time total and a calendar-trial record in two copies: a file under _path
 * and binary values under an HKCU key. Each copy is sealed with a key derived from the machine id,
 * then wrapped with DPAPI for the current user. Load reads both free-time copies and lets
 * FreeTimeSeal.Reconcile pick the record and sequence. It then rewrites whichever copy Reconcile
 * flags, while Save bumps that sequence and writes both. Every public method holds _gate, so
 * reads, heals and saves never interleave; _seq stays zero until a Load sets it.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using RALVALIA.Core.Licensing;

namespace RALVALIA.Infrastructure.Licensing;

/// <summary>
/// 無料利用時間の保管。**2 系統**: AppData の <c>licensing/freetime.dat</c> と
/// <c>HKCU\Software\RALVALIA\FreeTime</c>。どちらも機械ごとの鍵で封緘し、DP で保護して書く。
///
/// 両系統の照合は <see cref="FreeTimeSeal.Reconcile"/> に任せる。暦トライアルの記録も
/// 同じ 2 系統に別の値として置く。
///
/// 書き込みは再試行せず・例外を出さない。
/// </summary>
public sealed class FreeTimeStore : IFreeTimeStore
{
    const string DefaultRegistryPath = @"Software\RALVALIA\FreeTime";
    const string RegistryValue = "Record";
    /// <summary>
    /// DPAPI entropy passed to every Protect and Unprotect. Changing it makes every existing copy
    /// fail to unprotect and read as damaged.
    /// </summary>
    static readonly byte[] Entropy = "RALVALIA free time v1"u8.ToArray();

    readonly string _path;
    /// <summary>
    /// Used directly as the HMAC-SHA256 key for calendar records and handed to FreeTimeSeal for
    /// free-time records, so copies sealed under another machine id fail verification.
    /// </summary>
    readonly byte[] _key;
    readonly string _registryPath;
    readonly Lock _gate = new();
    /// <summary>
    /// Last sequence number used: set by Load from Reconcile and incremented by each Save.
    /// </summary>
    long _seq;

    public FreeTimeStore(string path, string machineId)
        : this(path, machineId, DefaultRegistryPath) { }

    public FreeTimeStore(string path, string machineId, string registryPath)
    {
        _path = path;
        _key = FreeTimeSeal.KeyFor(machineId);
        _registryPath = registryPath;
    }

    /// <summary>
    /// 両系統を読み、<see cref="FreeTimeSeal.Reconcile"/> で照合した記録を返す。
    /// 照合が直しを求めた系統は、その場で書き直す。
    /// </summary>
    /// <remarks>読み書きは 1 つのロックで直列化する。</remarks>
    public FreeTimeRecord Load()
    {
        using (_gate.EnterScope())
        {
            // heal selects the file copy and heals the registry copy, matching Write's toFile and
            // toRegistry parameter order.
            var (record, seq, heal, heals) = FreeTimeSeal.Reconcile(ReadFile(), ReadRegistry());
            _seq = seq;
            if (heal || heals)
                Write(record.UsedMilliseconds, seq, heal, heals);
            return record;
        }
    }

    public void Save(long usedMilliseconds)
    {
        using (_gate.EnterScope())
        {
            // Incrementing before writing means the first Save after a Load that returned seq 5
            // writes seq 6.
            _seq++;
            Write(usedMilliseconds, _seq, toFile: true, toRegistry: true);
        }
    }

    public CalendarTrialRecord LoadCalendar()
    {
        using (_gate.EnterScope())
        {
            var file = ReadCalendarFile();
            var registry = ReadCalendarRegistry();
            // Damage in either copy wins over an intact one, so a single corrupted location yields
            // the damaged record.
            if (file?.Damaged == true || registry?.Damaged == true) return DamagedCalendar();
            // Both missing returns null; one missing returns the other as it is.
            if (file is null) return registry;
            if (registry is null) return file;
            // The copy seen later, or the file on a tie, supplies the other fields. Started takes
            // the earlier value, and NeedsOnline is set if either copy has it. For example, file
            // Started=day 3, Seen=day 10 and registry Started=day 1, Seen=day 8 give the file's
            // record with Started=day 1.
            var newest = file.Seen >= registry.Seen ? file : registry;
            return newest with
            {
                Started = file.Started < registry.Started ? file.Started : registry.Started,
                NeedsOnline = file.NeedsOnline || registry.NeedsOnline,
            };
        }
    }

    public void SaveCalendar(CalendarTrialRecord record)
    {
        using (_gate.EnterScope())
        {
            try
            {
                var body = CalendarTrial.Encode(record);
                var mac = HMACSHA256.HashData(_key, body);
                // Layout is the encoded body followed by the 32-byte HMAC-SHA256 tag, which
                // OpenCalendar splits off again.
                var sealed_ = new byte[body.Length + mac.Length];
                body.CopyTo(sealed_, 0);
                mac.CopyTo(sealed_, body.Length);
                // Both locations receive the same protected bytes. A Protect failure is caught by
                // the outer handler, so neither location is written.
                var protectedBytes = ProtectedData.Protect(sealed_, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                    // Writing a temp file and moving it over the target keeps a failed write from
                    // replacing the previous calendar copy.
                    File.WriteAllBytes(_path + ".calendar.tmp", protectedBytes);
                    File.Move(_path + ".calendar.tmp", _path + ".calendar", overwrite: true);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                // The registry write is attempted even when the file write failed.
                try
                {
                    using var key = Registry.CurrentUser.CreateSubKey(_registryPath);
                    key?.SetValue("CalendarRecord", protectedBytes, RegistryValueKind.Binary);
                }
                catch (Exception e) when (e is System.Security.SecurityException
                    or UnauthorizedAccessException or IOException) { }
            }
            catch (CryptographicException)
            {
                // 封緘できない時計状態は保存しない。
            }
        }
    }

    /// <summary>
    /// The one record returned for any calendar copy that cannot be read, unprotected, verified or
    /// decoded.
    /// </summary>
    static CalendarTrialRecord DamagedCalendar() => new(
        DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, "damaged", 0L,
        false, false, true);

    CalendarTrialRecord ReadCalendarFile()
    {
        try
        {
            return File.Exists(_path + ".calendar")
                ? OpenCalendar(File.ReadAllBytes(_path + ".calendar"))
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return DamagedCalendar();
        }
    }

    CalendarTrialRecord ReadCalendarRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryPath);
            if (key?.GetValue("CalendarRecord") is not byte[] protectedBytes)
                return key?.GetValue("CalendarRecord") is null ? null : DamagedCalendar();
            return OpenCalendar(protectedBytes);
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // Registry access failures count as missing, not damaged, so LoadCalendar falls back
            // to the file copy.
            return null;
        }
    }

    CalendarTrialRecord OpenCalendar(byte[] protectedBytes)
    {
        try
        {
            var sealed_ = ProtectedData.Unprotect(
                protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            // At most 32 bytes leaves no body before the tag, so the copy is treated as damaged.
            if (sealed_.Length <= 32) return DamagedCalendar();
            var body = sealed_.AsSpan(0, sealed_.Length - 32);
            var mac = HMACSHA256.HashData(_key, body);
            // The recomputed tag is compared in constant time with the stored last 32 bytes. Any
            // mismatch, including one from a different machine key, counts as damage.
            if (!CryptographicOperations.FixedTimeEquals(mac, sealed_.AsSpan(sealed_.Length - 32)))
                return DamagedCalendar();
            // A body that Decode cannot parse also counts as damage.
            return CalendarTrial.Decode(body.ToArray()) ?? DamagedCalendar();
        }
        catch (CryptographicException)
        {
            return DamagedCalendar();
        }
    }

    /// <summary>ファイル系統の読み(不在は <c>Absent</c>、読めなければ <c>Damaged</c>)。</summary>
    FreeTimeCopyRead ReadFile()
    {
        // If the file vanishes after this check, the read throws an IOException and reports
        // Damaged.
        if (!File.Exists(_path)) return FreeTimeCopyRead.Absent;
        try { return Open(File.ReadAllBytes(_path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return FreeTimeCopyRead.Damaged;
        }
    }

    FreeTimeCopyRead ReadRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryPath);
            if (key?.GetValue(RegistryValue) is not byte[] protectedBytes)
                return key?.GetValue(RegistryValue) is null ? FreeTimeCopyRead.Absent : FreeTimeCopyRead.Damaged;
            return Open(protectedBytes);
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException)
        {
            // As with the calendar, registry access failures report Absent rather than Damaged.
            return FreeTimeCopyRead.Absent;
        }
    }

    /// <summary>DP 解除→封緘の照合。解除できない(別マシンのコピー等)は損壊へ寄せる。</summary>
    FreeTimeCopyRead Open(byte[] protectedBytes)
    {
        try
        {
            // A blob protected for another user or machine fails here with a
            // CryptographicException.
            var sealed_ = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            // TryOpen checks the seal with _key and yields the stored maxApplied and seq.
            return FreeTimeSeal.TryOpen(sealed_, _key, out var maxApplied, out var seq)
                ? FreeTimeCopyRead.Intact(maxApplied, seq)
                : FreeTimeCopyRead.Damaged;
        }
        catch (CryptographicException)
        {
            return FreeTimeCopyRead.Damaged;
        }
    }

    /// <summary>
    /// 封緘して DP で保護した記録を、指定された行き先へ書く。
    /// 保護できないときは何も書かない。書き込みの失敗は黙って捨てる。
    /// </summary>
    void Write(long usedMilliseconds, long seq, bool toFile, bool toRegistry)
    {
        byte[] protectedBytes;
        try
        {
            // Sealing and protection happen once, and the same bytes go to each requested
            // destination.
            protectedBytes = ProtectedData.Protect(
                FreeTimeSeal.Seal(usedMilliseconds, seq, _key), Entropy, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException)
        {
            // 封緘できないときは記録しない。
            return;
        }
        // The destinations are independent, so a failed file write does not stop the registry
        // write.
        if (toFile) WriteFile(protectedBytes);
        if (toRegistry) WriteRegistry(protectedBytes);
    }

    void WriteFile(byte[] protectedBytes)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writing to a temp file and then moving it keeps the previous file intact if writing
            // the new bytes fails.
            var tmp = _path + ".tmp";
            File.WriteAllBytes(tmp, protectedBytes);
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    void WriteRegistry(byte[] protectedBytes)
    {
        try
        {
            // CreateSubKey opens or creates the key, so the first write also creates the registry
            // path.
            using var key = Registry.CurrentUser.CreateSubKey(_registryPath);
            key?.SetValue(RegistryValue, protectedBytes, RegistryValueKind.Binary);
        }
        catch (Exception e) when (e is System.Security.SecurityException
            or UnauthorizedAccessException or IOException) { }
    }
}
