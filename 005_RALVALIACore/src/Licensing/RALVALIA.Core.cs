/*
 * Tracks a seven-day calendar trial in a persisted record. Within one boot the record is advanced
 * by a monotonic tick source, and until a server confirms it, also by the wall clock. Every public
 * read takes the gate, runs Observe to advance and save the record through the store, then derives
 * its answer. ApplyServer replaces the record with server values, while Witness merges server
 * claims, keeping the earlier start and the later seen time.
 */
using System;

namespace RALVALIA.Core.Licensing
{
    public sealed class CalendarTrial
    {
        public static readonly System.TimeSpan Duration = System.TimeSpan.FromDays(7);

        readonly IFreeTimeStore _store;
        readonly System.TimeProvider _clock;
        readonly System.Func<long> _ticks;
        readonly string _boot;

        public CalendarTrial(IFreeTimeStore store, System.TimeProvider clock, string boot, System.Func<long> ticks, bool damaged = false)
        {
            _store = store;
            _clock = clock;
            _boot = boot;
            _ticks = ticks;

            // With no stored record, a new trial starts now, and _fresh records that so the next
            // Witness flags it as needing an online check.
            var now = clock.GetUtcNow();
            var loaded = store.LoadCalendar();
            _fresh = loaded == null;
            _record = loaded ?? new CalendarTrialRecord(now, now, boot, ticks(), false, false, damaged);
            // Damaged is forced even on a loaded record, so LeftOf returns zero and both server
            // methods refuse updates.
            if (damaged)
                _record = _record with { Damaged = true };

            Observe();
        }

        public CalendarTrialRecord Snapshot
        {
            get
            {
                lock (_gate)
                    return Observe();
            }
        }

        public TimeSpan Left
        {
            get
            {
                lock (_gate)
                    return LeftOf(Observe());
            }
        }

        public bool NeedsOnline
        {
            get
            {
                lock (_gate)
                    return Observe().NeedsOnline;
            }
        }

        public bool RemainingIsKnown
        {
            get
            {
                lock (_gate)
                {
                    var r = Observe();
                    // Remaining time counts as known once the trial has run out, or once a server
                    // has confirmed it with no online check pending.
                    return LeftOf(r) <= TimeSpan.Zero || (r.Confirmed && !r.NeedsOnline);
                }
            }
        }

        static TimeSpan LeftOf(CalendarTrialRecord r)
        {
            if (r.Damaged)
                return TimeSpan.Zero;
            // The result is clamped to between zero and Duration: a Seen two days after Started
            // leaves five days, and a Seen more than seven days after Started leaves zero.
            var left = Duration - (r.Seen - r.Started);
            if (left <= TimeSpan.Zero)
                return TimeSpan.Zero;
            return left > Duration ? Duration : left;
        }

        readonly System.Threading.Lock _gate = new();

        bool _fresh;

        CalendarTrialRecord _record;

        CalendarTrialRecord Observe()
        {
            var ticks = _ticks();
            var wall = _clock.GetUtcNow();
            var r = _record;

            // Ticks are added as milliseconds, so a Seen of 10:00 plus 5000 ticks becomes
            // 10:00:05; a new boot id or a tick counter that went backwards adds nothing and sets
            // NeedsOnline.
            bool sameBoot = r.Boot == _boot && ticks >= r.Tick;
            var needs = r.NeedsOnline || !sameBoot;

            var seen = sameBoot
                ? r.Seen.AddMilliseconds(ticks - r.Tick)
                : r.Seen;
            // Before confirmation, a wall clock ahead of Seen pulls Seen forward, while a wall
            // clock behind the stored Seen leaves it and sets NeedsOnline.
            if (!r.Confirmed && wall > seen)
                seen = wall;
            if (!r.Confirmed && wall < r.Seen)
                needs = true;

            // Every observation is saved, so even the read-only properties write to the store.
            _record = r with { Seen = seen, Boot = _boot, Tick = ticks, NeedsOnline = needs };
            _store.SaveCalendar(_record);

            return _record;
        }

        public bool ApplyServer(LicenseClaims claims)
        {
            // Claims must name this policy, carry both dates exactly seven days apart with expiry
            // at the end, and include free seconds; otherwise nothing changes.
            if (claims.TrialPolicy != "calendar-7d-v1"
                || claims.TrialStart is not DateTimeOffset start
                || claims.TrialEnd is not DateTimeOffset end
                || end - start != Duration
                || claims.ExpiresAt != end
                || claims.FreeSeconds is null)
                return false;

            lock (_gate)
            {
                if (_record.Damaged)
                    return false;
                _fresh = false;
                // The local history is discarded in favour of the server's start and check time,
                // marked confirmed.
                _record = new CalendarTrialRecord(start, claims.CheckedAt, _boot, _ticks(), true);
                _store.SaveCalendar(_record);
                return true;
            }
        }

        public bool Witness(LicenseClaims claims)
        {
            if (claims.TrialPolicy != "calendar-7d-v1"
                || claims.TrialStart is not DateTimeOffset start
                || claims.TrialEnd is not DateTimeOffset end
                || end - start != Duration
                || claims.ExpiresAt != end
                || claims.FreeSeconds is null)
                return false;

            lock (_gate)
            {
                if (_record.Damaged)
                    return false;
                var now = Observe();
                var started = start < now.Started ? start : now.Started;
                var seen = claims.CheckedAt > now.Seen ? claims.CheckedAt : now.Seen;
                var needs = now.NeedsOnline || _fresh;
                _fresh = false;
                // False means the merge changed nothing on an already confirmed record, so no save
                // happens.
                if (started == now.Started && seen == now.Seen && needs == now.NeedsOnline && now.Confirmed)
                    return false;
                _record = now with { Started = started, Seen = seen, Confirmed = true, NeedsOnline = needs };
                _store.SaveCalendar(_record);
                return true;
            }
        }

        public static byte[] Encode(CalendarTrialRecord record)
            => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(record, CalendarTrialJson.Default.CalendarTrialRecord);

        public static CalendarTrialRecord? Decode(byte[] bytes)
        {
            try
            {
                var r = System.Text.Json.JsonSerializer.Deserialize(bytes, CalendarTrialJson.Default.CalendarTrialRecord);
                // Malformed JSON, a negative tick, an empty boot, or a Seen before Started all
                // yield null.
                return r is not null && r.Tick >= 0 && r.Boot is { Length: > 0 } && r.Seen >= r.Started ? r : null;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }
}
