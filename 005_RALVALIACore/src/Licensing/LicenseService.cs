/*
 * Keeps one installation's licence state: a signed token in the store, a side record (refusal
 * mark, pending seat release, courtesy window, held refusal, withdrawn or bound token hash and a
 * high-water time), and the status derived from both. Public operations that talk to the server
 * pass through Enqueue, so only one network exchange runs at a time, then apply the reply under
 * _gate through Locked. Locked refreshes the trial ledger, publishes status, persists the time
 * mark and raises events after the lock is released. A generation counter is captured before each
 * await and compared afterwards, so a reply that arrives after a newer activation, reload, reset
 * or deactivation returns Superseded instead of overwriting state. Time comes from
 * TrustedNowLocked, a monotonic clock anchored to the server's CheckedAt or the wall clock. Once
 * the record cannot be read, record writes are skipped and most operations answer StorageFailed.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RALVALIA.Core.Licensing;

/// <summary>
/// One installed copy's licence. Validator calls run one after another
/// through a single queue, the record is changed only under one lock, and
/// <see cref="StatusChanged"/> is raised after that lock is released, only
/// when the derived status actually moves.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Length of the courtesy window counted from when it is opened; DeriveLocked reports Courtesy
    /// until OpenedAt plus this, then Expired.
    /// </summary>
    private static readonly TimeSpan CourtesyLength = TimeSpan.FromHours(24);
    /// <summary>
    /// After a definitive heartbeat answer, NeedsCheck stays false until this long has passed.
    /// </summary>
    private static readonly TimeSpan CheckEvery = TimeSpan.FromHours(24);
    /// <summary>
    /// How far the wall clock may sit behind _mark before TrustedNowLocked treats it as rolled
    /// back.
    /// </summary>
    private static readonly TimeSpan ClockRollbackTolerance = TimeSpan.FromHours(1);
    /// <summary>
    /// A rolled-back clock is anchored this far past _mark. Example: mark 10:00, wall 08:30, which
    /// is earlier than 09:00, so trusted time restarts at 10:00 the next day.
    /// </summary>
    private static readonly TimeSpan ClockRollbackPenalty = TimeSpan.FromHours(24);
    /// <summary>
    /// PersistMarkLocked skips writing a new high-water time until the stored one is at least this
    /// old.
    /// </summary>
    private static readonly TimeSpan MarkStep = TimeSpan.FromMinutes(1);

    private readonly LicenseClient _client;
    private readonly ILicenseStore _store;
    private readonly string _deviceId;
    private readonly string _deviceName;
    private readonly TimeProvider _clock;
    private readonly FreeTimeLedger _freeTime;
    private readonly IFreeTimeStore _freeTimeStore;
    private readonly Func<bool> _talkIsOpen;
    /// <summary>
    /// Guards every mutable field below except _tail; the store is read and written while it is
    /// held.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Guards only _tail, so queueing never waits on _gate.
    /// </summary>
    private readonly object _queue = new object();

    /// <summary>
    /// Verified claims of the held token; null when no usable token is held.
    /// </summary>
    private LicenseClaims _claims;
    private string _opaqueToken;
    /// <summary>
    /// Direct session waiting for its callback; a later checkout or restore request replaces it,
    /// and CompleteDirectAsync consumes it at most once.
    /// </summary>
    private DirectSession _pending;
    /// <summary>
    /// Bumped by every change that should make in-flight replies stale; queued operations compare
    /// their captured value with it after each await.
    /// </summary>
    private long _generation;
    private LicenseUpdateRequirement _update;
    /// <summary>
    /// Volatile because NewTrialsLimited reads it without taking _gate.
    /// </summary>
    private volatile bool _newTrialsLimited;
    private bool _newTrialsChanged;
    private bool _trialWindowChanged;
    /// <summary>
    /// True after a failed record write; Refresh and VerifyAsync retry the write.
    /// </summary>
    private bool _recordUnsaved;
    /// <summary>
    /// Set when the record could not be read; it stops every record and token write until a later
    /// read succeeds.
    /// </summary>
    private bool _recordReadUnavailable;
    /// <summary>
    /// Trusted time at the moment _anchorStamp was taken; null until the first TrustedNowLocked
    /// call or server anchor.
    /// </summary>
    private DateTimeOffset? _anchorTime;
    private long _anchorStamp;
    private Task _tail = Task.CompletedTask;
    /// <summary>
    /// Status reported when no claims are held.
    /// </summary>
    private LicenseStatus _standing = LicenseStatus.None;
    private LicenseRecord _record = LicenseRecord.Empty;
    /// <summary>
    /// Last status raised through StatusChanged, compared by PublishLocked.
    /// </summary>
    private LicenseStatus _published = LicenseStatus.None;
    /// <summary>
    /// Cleared by NoteUpdate and set back by Locked once UpdateRequirementChanged has been raised.
    /// </summary>
    private bool _updateAnnounced = true;
    private DateTimeOffset _nextCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// Highest trusted time handed out; TrustedNowLocked never returns less than it.
    /// </summary>
    private DateTimeOffset _mark = DateTimeOffset.MinValue;

    public LicenseService(
        LicenseClient client,
        ILicenseStore store,
        string deviceId,
        string deviceName,
        TimeProvider clock,
        FreeTimeLedger freeTime = null,
        IFreeTimeStore freeTimeStore = null,
        Func<bool> talkIsOpen = null)
    {
        // Runs without taking _gate; no other thread can reach the instance yet, so the Locked
        // helpers are called directly.
        _client = client;
        _store = store;
        _deviceId = deviceId;
        _deviceName = deviceName;
        _clock = clock;
        _freeTime = freeTime;
        _freeTimeStore = freeTimeStore;
        // Without a callback, a talk is never treated as open.
        _talkIsOpen = talkIsOpen ?? (() => false);
        // The record is read first because LoadLocked consults its withdrawn hash, mark,
        // high-water time and courtesy window; after a failed read the stored token is not loaded
        // at all.
        if (LoadRecordLocked())
        {
            LoadLocked();
        }
        WitnessHeldTrialLocked();
        RefreshTrialLedgerLocked();
        // Set directly so construction raises no StatusChanged.
        _published = DeriveLocked();
    }

    public event Action StatusChanged;

    public event Action UpdateRequirementChanged;

    public string DeviceName => _deviceName;

    public LicenseStatus Status
    {
        get
        {
            lock (_gate)
            {
                return DeriveLocked();
            }
        }
    }

    /// <summary>
    /// Hands out the raw token only while EngineMayHoldLocked allows it, otherwise null.
    /// </summary>
    public string EngineToken
    {
        get
        {
            lock (_gate)
            {
                return EngineMayHoldLocked() ? _opaqueToken : null;
            }
        }
    }

    public LicenseUpdateRequirement UpdateRequirement
    {
        get
        {
            lock (_gate)
            {
                return _update;
            }
        }
    }

    public HeldRefusal Held
    {
        get
        {
            lock (_gate)
            {
                return _record.Held;
            }
        }
    }

    /// <summary>
    /// False while the record is unreadable and for trial claims. With no claims it is true only
    /// when a seat release is still pending. With paid claims it is true only for states near or
    /// past expiry, and only after _nextCheck; an Active licence never asks for a check.
    /// </summary>
    public bool NeedsCheck
    {
        get
        {
            lock (_gate)
            {
                if (_recordReadUnavailable)
                {
                    return false;
                }
                if (_claims?.FreeSeconds is not null)
                {
                    return false;
                }
                if (_claims is null)
                {
                    return _record.Release is not null;
                }
                bool checkable = DeriveLocked().State is LicenseState.Grace
                    or LicenseState.OfflineTooLong
                    or LicenseState.Expired
                    or LicenseState.CourtesyAhead
                    or LicenseState.Courtesy;
                return checkable && _clock.GetUtcNow() >= _nextCheck;
            }
        }
    }

    /// <summary>
    /// Read without a lock; the field is volatile.
    /// </summary>
    public bool NewTrialsLimited => _newTrialsLimited;

    /// <summary>
    /// Reads Status, which takes _gate. True when the trial needs renewal, or when nothing at all
    /// is held: state None with no claims.
    /// </summary>
    public bool NeedsDeviceTrial
    {
        get
        {
            LicenseStatus status = Status;
            if (status is null)
            {
                return false;
            }
            return status.State == LicenseState.TrialNeedsRenewal
                || (status.State == LicenseState.None && status.Claims is null);
        }
    }

    /// <summary>
    /// Uses the wall clock rather than trusted time. Example: claims checked eight days ago fail
    /// the seven-day freshness test and return null even before expiry. The plan must be one of the
    /// four listed.
    /// </summary>
    public string GetSmartSlidesBearerToken()
    {
        lock (_gate)
        {
            LicenseClaims claims = _claims;
            if (claims is null)
            {
                return null;
            }
            DateTimeOffset now = _clock.GetUtcNow();
            bool fresh = claims.ExpiresAt > now && claims.CheckedAt >= now - TimeSpan.FromDays(7);
            bool allowed = fresh && claims.Plan is "trial" or "individual" or "pro" or "team";
            return allowed ? _opaqueToken : null;
        }
    }

    /// <summary>
    /// Retries a record write that failed earlier; going through Locked also republishes status and
    /// the time mark.
    /// </summary>
    public void Refresh()
    {
        Locked(() =>
        {
            if (!_recordReadUnavailable && _recordUnsaved)
            {
                TryWriteRecord(_record);
            }
            return 0;
        });
    }

    /// <summary>
    /// Acts only when the derived state is CourtesyAhead. The window is tied to the claims'
    /// ExpiresAt and opened at trusted now, so DeriveLocked then reports Courtesy for the next 24
    /// hours.
    /// </summary>
    public bool OpenCourtesyWindowIfNeeded()
    {
        return Locked(() =>
        {
            if (DeriveLocked() is not { State: LicenseState.CourtesyAhead, Claims: { } claims })
            {
                return false;
            }
            SetRecordLocked(_record with { Courtesy = new CourtesyWindow(claims.ExpiresAt, TrustedNowLocked()) });
            return true;
        });
    }

    /// <summary>
    /// Bumps the generation so replies in flight are dropped, then rereads record and token; Locked
    /// afterwards refreshes the trial ledger and publishes.
    /// </summary>
    public void Reload()
    {
        Locked(() =>
        {
            _generation++;
            if (LoadRecordLocked())
            {
                LoadLocked();
            }
            WitnessHeldTrialLocked();
            return 0;
        });
    }

    /// <summary>
    /// Allowed only with no claims and a resettable standing. The stored token is cleared, but the
    /// record and its mark stay, so standing falls back to that mark.
    /// </summary>
    public bool ResetRecord()
    {
        return Locked(() =>
        {
            if (_claims is not null || !_standing.Resettable)
            {
                return false;
            }
            if (!TryClearStore())
            {
                return false;
            }
            _generation++;
            _standing = StandingOf(_record.Mark);
            return true;
        });
    }

    /// <summary>
    /// Storage, talk and key shape are checked before anything is queued, so these refusals return
    /// at once.
    /// </summary>
    public Task<ActivationOutcome> ActivateAsync(string input, CancellationToken cancel)
    {
        lock (_gate)
        {
            if (_recordReadUnavailable)
            {
                return Task.FromResult(ActivationOutcome.StorageFailed);
            }
        }
        if (_talkIsOpen())
        {
            return Task.FromResult(ActivationOutcome.TalkDeferred);
        }
        string key = LicenseKey.Normalize(input);
        if (key == null)
        {
            return Task.FromResult(ActivationOutcome.KeyShape);
        }
        // Drops any pending direct session and bumps the generation, making earlier queued
        // activations superseded; the returned value lets this one detect later ones.
        long generation = Locked(() =>
        {
            _pending = null;
            return ++_generation;
        });
        return Enqueue(async () =>
        {
            // May first release a seat still pending for a different key; a non-null result ends
            // the activation here.
            ActivationOutcome? deferred = await PrepareActivationAsync(key, generation, cancel);
            if (deferred.HasValue)
            {
                return deferred.Value;
            }
            LicenseReply reply = await _client.ActivateAsync(key, _deviceId, _deviceName, cancel);
            return Locked(() => ApplyActivation(reply, key, generation));
        });
    }

    public Task<bool> RequestRestoreLinkAsync(string email, CancellationToken cancel)
    {
        // The session becomes pending before the request is sent so the emailed callback can match
        // its state.
        DirectSession session = DirectSession.Begin(_clock);
        lock (_gate)
        {
            _pending = session;
        }
        return Enqueue(async () =>
        {
            bool sent = await _client.RequestRestoreAsync(email.Trim(), _deviceId, session, cancel);
            if (!sent)
            {
                // Cleared only if still the same session; a newer request may already have
                // replaced it.
                lock (_gate)
                {
                    if (_pending == session)
                    {
                        _pending = null;
                    }
                }
            }
            return sent;
        });
    }

    /// <summary>
    /// Not queued: it only opens a browser and makes the session pending, and the exchange happens
    /// later in CompleteDirectAsync.
    /// </summary>
    public async Task<CheckoutOutcome> OpenCheckoutAsync(Func<Uri, Task<bool>> openBrowser)
    {
        ArgumentNullException.ThrowIfNull(openBrowser);
        DirectSession session;
        try
        {
            session = DirectSession.Begin(_clock);
        }
        catch (CryptographicException)
        {
            return CheckoutOutcome.CouldNotStart;
        }
        Uri checkout = session.CheckoutUri(_deviceId);
        if (checkout is null)
        {
            return CheckoutOutcome.CouldNotStart;
        }
        // Made pending before the browser opens so a fast callback can match it.
        lock (_gate)
        {
            _pending = session;
        }
        if (await openBrowser(checkout))
        {
            return CheckoutOutcome.Opened;
        }
        lock (_gate)
        {
            if (_pending == session)
            {
                _pending = null;
            }
        }
        return CheckoutOutcome.BrowserUnavailable;
    }

    /// <summary>
    /// All checks, including canBegin, run after the queue wait, so they see state left by earlier
    /// operations.
    /// </summary>
    public Task<ActivationOutcome> RequestDeviceTrialAsync(long usedSeconds, Func<bool> canBegin, CancellationToken cancel)
    {
        return Enqueue(async () =>
        {
            if (!canBegin() || _talkIsOpen())
            {
                return ActivationOutcome.Superseded;
            }
            long generation;
            lock (_gate)
            {
                if (_recordReadUnavailable)
                {
                    return ActivationOutcome.StorageFailed;
                }
                // Refused when paid (non-trial) claims are held, or, with no claims, when standing
                // is anything but None, such as a revoked mark.
                if (_claims is { FreeSeconds: null } || (_claims is null && _standing.State != LicenseState.None))
                {
                    return ActivationOutcome.Superseded;
                }
                generation = _generation;
            }
            string state;
            try
            {
                // Only the state string of a fresh session is sent; the session is not made
                // pending.
                state = DirectSession.Begin(_clock).State;
            }
            catch (CryptographicException)
            {
                return ActivationOutcome.Unverified;
            }
            LicenseReply reply = await _client.RequestDeviceTrialAsync(
                _deviceId, _deviceName, state, usedSeconds, cancel, _freeTime?.Calendar?.Snapshot.Started);
            // A valid trial token in the reply may first need a pending seat release for another
            // key; a non-null result ends the request here.
            if (reply is LicenseReply.Token trialToken
                && _client.Trust.CheckToken(trialToken.Value, _deviceId).Claims is { FreeSeconds: not null } trialClaims
                && await PrepareActivationAsync(trialClaims.LicenseKey, generation, cancel) is { } deferred)
            {
                return deferred;
            }
            return Locked(() =>
            {
                NoteUpdate(reply);
                // The limited flag is updated before the generation check, so even a superseded
                // reply updates NewTrialsLimited and raises StatusChanged on a change.
                bool limited = reply is LicenseReply.NewTrialsLimited;
                _newTrialsChanged = limited != _newTrialsLimited;
                _newTrialsLimited = limited;
                // Rechecked after the await because activation, deactivation or reload may have
                // run meanwhile.
                if (_generation != generation
                    || _claims is { FreeSeconds: null }
                    || (_claims is null && _standing.State != LicenseState.None))
                {
                    return ActivationOutcome.Superseded;
                }
                if (_recordReadUnavailable)
                {
                    return ActivationOutcome.StorageFailed;
                }
                if (_talkIsOpen())
                {
                    return ActivationOutcome.TalkDeferred;
                }
                if (reply is LicenseReply.NewTrialsLimited)
                {
                    return ActivationOutcome.NewTrialsLimited;
                }
                if (reply is not LicenseReply.Token granted)
                {
                    return reply is LicenseReply.UpdateRequired
                        ? ActivationOutcome.UpdateRequired
                        : ActivationOutcome.Unreachable;
                }
                // The granted token must carry trial claims; a paid token on this path is
                // Unverified.
                if (_client.Trust.CheckToken(granted.Value, _deviceId).Claims is not { FreeSeconds: not null })
                {
                    return ActivationOutcome.Unverified;
                }
                // The server's view of the trial window may move the calendar; a change raises
                // StatusChanged through Locked.
                if (_freeTime?.Calendar is { } calendar
                    && _client.Trust.CheckToken(granted.Value, _deviceId).Claims is { } serverClaims
                    && calendar.ApplyServer(serverClaims))
                {
                    _trialWindowChanged = true;
                }
                // Direct adoption additionally requires a non-empty key and at least one seat.
                return Adopt(granted.Value, null, true);
            });
        });
    }

    public Task<ActivationOutcome> CompleteDirectAsync(string callbackUri, CancellationToken cancel)
    {
        (string, string)? parsed = DirectCallback.Parse(callbackUri);
        DirectSession consumed = null;
        string code = "";
        ActivationOutcome? refusal = null;
        long generation = 0;
        lock (_gate)
        {
            // A missing or mismatched session leaves any pending one in place, so the right
            // callback can still arrive.
            if (parsed is not { } callback || _pending is not { } pending || pending.State != callback.Item2)
            {
                refusal = ActivationOutcome.LinkInvalid;
            }
            else if (pending.IsExpired(_clock))
            {
                _pending = null;
                refusal = ActivationOutcome.LinkExpired;
            }
            else if (_recordReadUnavailable)
            {
                refusal = ActivationOutcome.StorageFailed;
            }
            else if (_talkIsOpen())
            {
                refusal = ActivationOutcome.LinkTalkRetry;
            }
            else
            {
                // Consumes the session, so each session completes at most one exchange.
                _pending = null;
                consumed = pending;
                code = callback.Item1;
                generation = ++_generation;
            }
        }
        if (consumed is null)
        {
            return Task.FromResult(refusal ?? ActivationOutcome.LinkInvalid);
        }
        return Enqueue(async () =>
        {
            // Checked again after the queue wait; the session is already consumed by now.
            if (_talkIsOpen())
            {
                return ActivationOutcome.LinkTalkDeferred;
            }
            LicenseReply reply = await _client.ExchangeAsync(code, consumed, _deviceId, _deviceName, cancel);
            if (reply is LicenseReply.Token exchanged
                && _client.Trust.CheckToken(exchanged.Value, _deviceId).Claims is { } claims
                && await PrepareActivationAsync(claims.LicenseKey, generation, cancel) is { } deferred)
            {
                // Maps generic outcomes to their link-specific forms.
                return deferred switch
                {
                    ActivationOutcome.UpdateRequired => ActivationOutcome.LinkUpdateRequired,
                    ActivationOutcome.TalkDeferred => ActivationOutcome.LinkTalkDeferred,
                    _ => deferred,
                };
            }
            return Locked(() => ApplyExchange(reply, generation));
        });
    }

    /// <summary>
    /// Same as VerifyAsync with the outcome discarded.
    /// </summary>
    public Task CheckAsync(CancellationToken cancel)
    {
        return VerifyAsync(cancel);
    }

    public Task<CheckOutcome> VerifyAsync(CancellationToken cancel)
    {
        return Enqueue(async () =>
        {
            LicenseClaims held;
            PendingSeatRelease release;
            long generation;
            // Snapshot taken under the lock; the network call runs outside it.
            lock (_gate)
            {
                if (_recordReadUnavailable)
                {
                    return CheckOutcome.StorageFailed;
                }
                held = _claims;
                release = _record.Release;
                generation = _generation;
            }
            // Retries an unsaved record write before the network call.
            Refresh();
            // With no claims, the only work left is a pending seat release.
            if (held is null)
            {
                if (release is null)
                {
                    return CheckOutcome.NothingToCheck;
                }
                return (await ReleaseSeatAsync(release, cancel)) switch
                {
                    ReleaseResult.Confirmed => CheckOutcome.SeatReleased,
                    ReleaseResult.UpdateRequired => CheckOutcome.UpdateRequired,
                    ReleaseResult.StorageFailed => CheckOutcome.StorageFailed,
                    _ => CheckOutcome.Unreachable,
                };
            }
            LicenseReply reply = await _client.ValidateAsync(held.LicenseKey, _deviceId, cancel);
            // Applied with the generation captured above, so a reply to an older licence is
            // dropped.
            return Locked(() => ApplyHeartbeat(reply, held, generation));
        });
    }

    public Task<DeactivationOutcome> DeactivateAsync(CancellationToken cancel)
    {
        PendingSeatRelease release;
        bool changed;
        lock (_gate)
        {
            if (_recordReadUnavailable)
            {
                return Task.FromResult(DeactivationOutcome.StorageFailed);
            }
            if (_talkIsOpen())
            {
                return Task.FromResult(DeactivationOutcome.TalkDeferred);
            }
            if (_claims is not { } held)
            {
                return Task.FromResult(DeactivationOutcome.NothingToRelease);
            }
            // Replaces the whole record: no mark, a pending release for the held key with a fresh
            // operation id and time, everything else cleared.
            var record = new LicenseRecord(
                LicenseMark.None,
                new PendingSeatRelease(held.LicenseKey, Guid.NewGuid().ToString("D"), _clock.GetUtcNow()),
                null,
                null,
                null,
                null,
                null);
            try
            {
                // The record is written before the token is cleared, so the release is recorded
                // before the token goes. If either step fails, the previous record is rewritten on
                // a best-effort basis.
                _store.WriteRecord(record);
                _store.Clear();
            }
            catch (Exception ex) when (IsStoreFailure(ex))
            {
                TryWriteRecord(_record);
                return Task.FromResult(DeactivationOutcome.StorageFailed);
            }
            _generation++;
            _claims = null;
            _opaqueToken = null;
            _standing = LicenseStatus.None;
            _record = record;
            release = record.Release;
            // Published here rather than through Locked, so the event is raised below after the
            // lock is released.
            changed = PublishLocked();
        }
        if (changed)
        {
            StatusChanged?.Invoke();
        }
        // ReleasePending leaves the release in the record; VerifyAsync retries it while NeedsCheck
        // reports true.
        return Enqueue(async () => await ReleaseSeatAsync(release, cancel) == ReleaseResult.Confirmed
            ? DeactivationOutcome.Released
            : DeactivationOutcome.ReleasePending);
    }

    /// <summary>
    /// With claims held, state None allows the token unless the free-time ledger is used up.
    /// Active, Grace and both courtesy states allow it; every other state withholds it.
    /// </summary>
    private bool EngineMayHoldLocked()
    {
        if (_claims is null)
        {
            return false;
        }
        return DeriveLocked().State switch
        {
            LicenseState.None => !(_freeTime is { IsUsedUp: true }),
            LicenseState.Active or LicenseState.Grace or LicenseState.CourtesyAhead or LicenseState.Courtesy => true,
            _ => false,
        };
    }

    /// <summary>
    /// Chains operations: each one waits for the previous one's completion signal, and _tail always
    /// points at the newest.
    /// </summary>
    private Task<T> Enqueue<T>(Func<Task<T>> operation)
    {
        // Continuations run asynchronously so SetResult does not run the next queued operation
        // inline on the completing thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        lock (_queue)
        {
            previous = _tail;
            _tail = done.Task;
        }
        return RunAfterAsync(previous, done, operation);
    }

    private static async Task<T> RunAfterAsync<T>(Task previous, TaskCompletionSource done, Func<Task<T>> operation)
    {
        // The awaited task is always a signal completed with SetResult, so this await never
        // throws.
        await previous;
        try
        {
            return await operation();
        }
        finally
        {
            // Signalled in finally so a thrown or cancelled operation does not stall the queue;
            // the exception still reaches the caller.
            done.SetResult();
        }
    }

    private ActivationOutcome ApplyActivation(LicenseReply reply, string key, long generation)
    {
        // An update requirement is noted even when the reply is superseded.
        NoteUpdate(reply);
        if (_generation != generation)
        {
            return ActivationOutcome.Superseded;
        }
        return reply switch
        {
            LicenseReply.Token token => Adopt(token.Value, key, false),
            LicenseReply.Verdict verdict => Refuse(verdict.Code, key),
            LicenseReply.UpdateRequired => ActivationOutcome.UpdateRequired,
            LicenseReply.Unavailable => ActivationOutcome.Unreachable,
            _ => ActivationOutcome.Unverified,
        };
    }

    /// <summary>
    /// Verdicts here only map to outcomes and leave no mark; unknown codes read as an invalid link.
    /// </summary>
    private ActivationOutcome ApplyExchange(LicenseReply reply, long generation)
    {
        NoteUpdate(reply);
        if (_generation != generation)
        {
            return ActivationOutcome.Superseded;
        }
        return reply switch
        {
            LicenseReply.Token token => Adopt(token.Value, null, true),
            LicenseReply.Verdict verdict => verdict.Code switch
            {
                "seats_full" => ActivationOutcome.SeatsFull,
                "revoked" => ActivationOutcome.Revoked,
                "expired" => ActivationOutcome.Expired,
                _ => ActivationOutcome.LinkInvalid,
            },
            LicenseReply.UpdateRequired => ActivationOutcome.LinkUpdateRequired,
            LicenseReply.Unavailable => ActivationOutcome.Unreachable,
            _ => ActivationOutcome.Unverified,
        };
    }

    private CheckOutcome ApplyHeartbeat(LicenseReply reply, LicenseClaims held, long generation)
    {
        NoteUpdate(reply);
        // Also superseded when the held licence changed key while the request was out.
        if (_generation != generation || _claims is not { } current || current.LicenseKey != held.LicenseKey)
        {
            return CheckOutcome.Superseded;
        }
        CheckOutcome outcome = reply switch
        {
            LicenseReply.Token token => Renew(token.Value, current),
            LicenseReply.Verdict { IsAuthenticated: true } verdict when verdict.Code != "expired" => Withdraw(verdict.Code),
            LicenseReply.Verdict verdict => Hold(verdict.Code),
            LicenseReply.UpdateRequired => CheckOutcome.UpdateRequired,
            LicenseReply.Unavailable => CheckOutcome.Unreachable,
            _ => CheckOutcome.Malformed,
        };
        // Only definitive answers push the next check out; Unreachable, Malformed, StorageFailed
        // and UpdateRequired leave NeedsCheck true.
        if (outcome is CheckOutcome.Verified
            or CheckOutcome.Kept
            or CheckOutcome.NotFound
            or CheckOutcome.Revoked
            or CheckOutcome.Expired
            or CheckOutcome.NotActivated)
        {
            _nextCheck = _clock.GetUtcNow() + CheckEvery;
        }
        return outcome;
    }

    /// <summary>
    /// Validates a token and, if it passes, makes it the held licence. expectedKey pins keyed
    /// activation to the key typed in; direct marks paths where the key came from the server.
    /// </summary>
    private ActivationOutcome Adopt(string token, string expectedKey, bool direct)
    {
        if (_recordReadUnavailable)
        {
            return ActivationOutcome.StorageFailed;
        }
        TokenCheck check = _client.Trust.CheckToken(token, _deviceId);
        LicenseClaims claims = check.Claims;
        if (claims is null || !check.IsValid)
        {
            return ActivationOutcome.Unverified;
        }
        if (expectedKey != null && claims.LicenseKey != expectedKey)
        {
            return ActivationOutcome.Unverified;
        }
        if (direct && (claims.LicenseKey.Length == 0 || claims.Seats <= 0))
        {
            return ActivationOutcome.Unverified;
        }
        // A token already expired when issued is refused if direct, or if the held claims are
        // still valid past its CheckedAt, so a live licence is not replaced by a dead one. A keyed
        // activation with nothing valid held adopts it anyway.
        if (claims.ExpiresAt <= claims.CheckedAt
            && (direct || (_claims is { } current && current.ExpiresAt > claims.CheckedAt)))
        {
            return ActivationOutcome.Expired;
        }
        // The token is written before memory changes; on failure the previous licence stays in
        // effect.
        if (!TryWriteToken(token))
        {
            return ActivationOutcome.StorageFailed;
        }
        _claims = claims;
        _opaqueToken = token;
        _standing = LicenseStatus.None;
        AnchorToServerLocked(claims.CheckedAt);
        // Rebuilds the record for the new token, keeping a courtesy window only if it matches the
        // new expiry.
        SetRecordLocked(BoundRecordLocked(WindowFor(claims), null));
        return ActivationOutcome.Activated;
    }

    /// <summary>
    /// Returns null when the activation may continue: no release is pending, the release is for
    /// this same key, or releasing the other key's seat was confirmed. Otherwise it returns the
    /// outcome that ends the activation.
    /// </summary>
    private async Task<ActivationOutcome?> PrepareActivationAsync(string key, long generation, CancellationToken cancel)
    {
        PendingSeatRelease release;
        lock (_gate)
        {
            if (_generation != generation)
            {
                return ActivationOutcome.Superseded;
            }
            if (_recordReadUnavailable)
            {
                return ActivationOutcome.StorageFailed;
            }
            if (_talkIsOpen())
            {
                return ActivationOutcome.TalkDeferred;
            }
            release = _record.Release;
            if (release is null || release.LicenseKey == key)
            {
                return null;
            }
        }
        ReleaseResult result = await ReleaseSeatAsync(release, cancel);
        lock (_gate)
        {
            // Rechecked after the release call, since other state changes may have landed
            // meanwhile.
            if (_generation != generation)
            {
                return ActivationOutcome.Superseded;
            }
            if (_recordReadUnavailable)
            {
                return ActivationOutcome.StorageFailed;
            }
            switch (result)
            {
                case ReleaseResult.UpdateRequired:
                    return ActivationOutcome.UpdateRequired;
                case ReleaseResult.Confirmed:
                    return _talkIsOpen() ? ActivationOutcome.TalkDeferred : null;
                case ReleaseResult.StorageFailed:
                    return ActivationOutcome.StorageFailed;
                default:
                    return _talkIsOpen() ? ActivationOutcome.TalkDeferred : ActivationOutcome.Unreachable;
            }
        }
    }

    /// <summary>
    /// Unknown codes leave state untouched. A refusal of a different key while another licence is
    /// held also leaves that licence in place.
    /// </summary>
    private ActivationOutcome Refuse(string code, string key)
    {
        if (_recordReadUnavailable)
        {
            return ActivationOutcome.StorageFailed;
        }
        ActivationOutcome outcome = code switch
        {
            "not_found" => ActivationOutcome.NotFound,
            "seats_full" => ActivationOutcome.SeatsFull,
            "revoked" => ActivationOutcome.Revoked,
            "expired" => ActivationOutcome.Expired,
            _ => ActivationOutcome.Unverified,
        };
        if (outcome == ActivationOutcome.Unverified)
        {
            return outcome;
        }
        if (_claims is null)
        {
            RememberRefusal(MarkOf(code));
        }
        else if (_claims.LicenseKey == key)
        {
            // The held token belongs to the refused key, so it must be cleared from the store
            // before the refusal is recorded.
            if (!TryClearStore())
            {
                return ActivationOutcome.StorageFailed;
            }
            RememberRefusal(MarkOf(code));
        }
        return outcome;
    }

    /// <summary>
    /// Accepts a heartbeat token only for the same key and only if it is newer.
    /// </summary>
    private CheckOutcome Renew(string token, LicenseClaims current)
    {
        if (_recordReadUnavailable)
        {
            return CheckOutcome.StorageFailed;
        }
        TokenCheck check = _client.Trust.CheckToken(token, _deviceId);
        LicenseClaims claims = check.Claims;
        if (claims is null || !check.IsValid || claims.LicenseKey != current.LicenseKey)
        {
            return CheckOutcome.Malformed;
        }
        // A token not newer than the held one, such as a replayed reply, keeps the current claims.
        if (claims.CheckedAt <= current.CheckedAt)
        {
            return CheckOutcome.Kept;
        }
        // A token expired at issue does not replace claims that are still valid past its
        // CheckedAt.
        if (claims.ExpiresAt <= claims.CheckedAt && current.ExpiresAt > claims.CheckedAt)
        {
            return CheckOutcome.Kept;
        }
        if (!TryWriteToken(token))
        {
            return CheckOutcome.StorageFailed;
        }
        _claims = claims;
        _opaqueToken = token;
        AnchorToServerLocked(claims.CheckedAt);
        SetRecordLocked(BoundRecordLocked(WindowFor(claims), null));
        return CheckOutcome.Verified;
    }

    /// <summary>
    /// Keeps the claims and records the refusal; a repeat of the same code keeps its first time.
    /// </summary>
    private CheckOutcome Hold(string code)
    {
        CheckOutcome outcome = code switch
        {
            "not_found" => CheckOutcome.NotFound,
            "revoked" => CheckOutcome.Revoked,
            "expired" => CheckOutcome.Expired,
            "not_activated" => CheckOutcome.NotActivated,
            _ => CheckOutcome.Malformed,
        };
        if (outcome != CheckOutcome.Malformed && _record.Held?.Code != code)
        {
            SetRecordLocked(_record with { Held = new HeldRefusal(code, _clock.GetUtcNow()) });
        }
        return outcome;
    }

    private CheckOutcome Withdraw(string code)
    {
        if (_recordReadUnavailable)
        {
            return CheckOutcome.StorageFailed;
        }
        CheckOutcome outcome = code switch
        {
            "not_found" => CheckOutcome.NotFound,
            "revoked" => CheckOutcome.Revoked,
            "not_activated" => CheckOutcome.NotActivated,
            _ => CheckOutcome.Malformed,
        };
        // A withdrawal needs a held token so its hash can be recorded.
        if (outcome == CheckOutcome.Malformed || _opaqueToken is not { } token)
        {
            return CheckOutcome.Malformed;
        }
        // The withdrawn token's hash lets LoadLocked reject that token later even if clearing it
        // from the store fails below.
        var record = new LicenseRecord(MarkOf(code), _record.Release, null, null, TokenHash(token), null, null);
        try
        {
            // Memory is changed only after this write succeeds.
            _store.WriteRecord(record);
        }
        catch (Exception ex) when (IsStoreFailure(ex))
        {
            return CheckOutcome.StorageFailed;
        }
        _record = record;
        _recordUnsaved = false;
        _claims = null;
        _opaqueToken = null;
        _standing = StandingOf(record.Mark);
        // The result is ignored; the withdrawn hash already covers a failed clear.
        TryClearStore();
        return outcome;
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the token's UTF-8 bytes, 64 characters.
    /// </summary>
    private static string TokenHash(string token)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    }

    private async Task<ReleaseResult> ReleaseSeatAsync(PendingSeatRelease release, CancellationToken cancel)
    {
        lock (_gate)
        {
            if (_recordReadUnavailable)
            {
                return ReleaseResult.StorageFailed;
            }
        }
        // While a talk is open the release stays pending and is not sent.
        if (_talkIsOpen())
        {
            return ReleaseResult.Pending;
        }
        LicenseReply reply = await _client.DeactivateAsync(release.LicenseKey, _deviceId, cancel);
        return Locked(() =>
        {
            if (_recordReadUnavailable)
            {
                return ReleaseResult.StorageFailed;
            }
            NoteUpdate(reply);
            // A deactivated reply or any verdict counts as confirmed; other replies leave the
            // release pending.
            if (reply is not (LicenseReply.Deactivated or LicenseReply.Verdict))
            {
                return reply is LicenseReply.UpdateRequired ? ReleaseResult.UpdateRequired : ReleaseResult.Pending;
            }
            // Cleared only if the record still holds the same operation; a newer deactivation may
            // have replaced it.
            if (_record.Release is { } current && current.Operation == release.Operation)
            {
                LicenseRecord record = _record with { Release = null };
                try
                {
                    _store.WriteRecord(record);
                }
                catch (Exception ex) when (IsStoreFailure(ex))
                {
                    return ReleaseResult.StorageFailed;
                }
                _record = record;
                _recordUnsaved = false;
            }
            return ReleaseResult.Confirmed;
        });
    }

    /// <summary>
    /// With trial claims and a calendar, time is the calendar's Seen value; otherwise it is trusted
    /// now.
    /// </summary>
    private LicenseStatus DeriveLocked()
    {
        LicenseClaims claims = _claims;
        if (claims is null)
        {
            return _standing;
        }
        DateTimeOffset now = claims.FreeSeconds.HasValue && _freeTime?.Calendar is { } calendar
            ? calendar.Snapshot.Seen
            : TrustedNowLocked();
        LicenseStatus status = LicenseStatus.Of(claims, now);
        if (status.State != LicenseState.Expired)
        {
            return status;
        }
        // An expired licence with no matching window is CourtesyAhead. A window opened at 09:00
        // gives Courtesy until 09:00 the next day, and Expired after that.
        CourtesyWindow window = WindowFor(claims);
        if (window is null)
        {
            return new LicenseStatus(LicenseState.CourtesyAhead, claims, false, null);
        }
        DateTimeOffset closes = window.OpenedAt + CourtesyLength;
        if (!(closes > now))
        {
            return status;
        }
        return new LicenseStatus(LicenseState.Courtesy, claims, false, closes);
    }

    /// <summary>
    /// Allowance comes from trial claims or the default; used time comes only from trial claims.
    /// The ledger is saved only when ApplyTrial reports a change.
    /// </summary>
    private void RefreshTrialLedgerLocked()
    {
        if (_freeTime == null)
        {
            return;
        }
        long allowance = _claims?.FreeSeconds ?? (long)FreeTimeLedger.Allowance.TotalSeconds;
        long used = _claims?.FreeSeconds is null ? 0 : _claims.UsedSeconds ?? 0;
        if (_freeTime.ApplyTrial(allowance, used))
        {
            _freeTimeStore?.Save(_freeTime.UsedMilliseconds);
        }
    }

    /// <summary>
    /// The wall clock is read once per anchoring; afterwards time advances by monotonic elapsed
    /// ticks. Example: mark 10:00 and wall 09:30 is within tolerance, so the anchor is 10:00.
    /// </summary>
    private DateTimeOffset TrustedNowLocked()
    {
        if (_anchorTime is null)
        {
            DateTimeOffset wall = _clock.GetUtcNow();
            bool rolledBack = _mark != DateTimeOffset.MinValue && wall < _mark - ClockRollbackTolerance;
            _anchorTime = rolledBack ? _mark + ClockRollbackPenalty : wall > _mark ? wall : _mark;
            _anchorStamp = _clock.GetTimestamp();
        }
        TimeSpan elapsed = _clock.GetElapsedTime(_anchorStamp);
        // Negative elapsed time is clamped to zero.
        DateTimeOffset now = _anchorTime.Value + (elapsed > TimeSpan.Zero ? elapsed : TimeSpan.Zero);
        if (now > _mark)
        {
            _mark = now;
        }
        // Returns _mark, which only grows between server anchors.
        return _mark;
    }

    private void RaiseMarkLocked(DateTimeOffset? floor)
    {
        // Only takes effect before anchoring; once anchored, _mark follows the anchor.
        if (floor is { } value && value > _mark && _anchorTime is null)
        {
            _mark = value;
        }
    }

    private void AnchorToServerLocked(DateTimeOffset serverNow)
    {
        // Server time replaces both anchor and mark outright, so it can move _mark backward.
        _anchorTime = serverNow;
        _anchorStamp = _clock.GetTimestamp();
        _mark = serverNow;
    }

    private LicenseRecord BoundRecordLocked(CourtesyWindow courtesy, HeldRefusal held)
    {
        // Without note binding or a held token, no hash or high-water time is stored.
        if (!_store.BindsNotes || _opaqueToken is not { } token)
        {
            return new LicenseRecord(LicenseMark.None, null, courtesy, held, null, null, null);
        }
        return new LicenseRecord(LicenseMark.None, null, courtesy, held, null, TokenHash(token), TrustedNowLocked());
    }

    /// <summary>
    /// When notes are bound and the record is empty or bound to another token, the stored window is
    /// not trusted. A licence already past expiry then gets a window opened at its expiry, ending
    /// 24 hours after it; otherwise there is no window.
    /// </summary>
    private CourtesyWindow LoadedWindowLocked(LicenseClaims licence)
    {
        if (!_store.BindsNotes || _opaqueToken is not { } token)
        {
            return WindowFor(licence);
        }
        if (_record.BoundTokenHash == TokenHash(token))
        {
            return WindowFor(licence);
        }
        // A non-empty record carrying no binding is trusted as it stands.
        if (_record.BoundTokenHash == null && _record != LicenseRecord.Empty)
        {
            return WindowFor(licence);
        }
        if (!(licence.ExpiresAt <= TrustedNowLocked()))
        {
            return null;
        }
        return new CourtesyWindow(licence.ExpiresAt, licence.ExpiresAt);
    }

    /// <summary>
    /// Writes the high-water time for the held token at most once a minute. Example: stored
    /// 10:00:30, now 10:01:10, only 40 seconds apart, so nothing is written.
    /// </summary>
    private void PersistMarkLocked()
    {
        if (!_store.BindsNotes || _recordReadUnavailable || _claims is null || _opaqueToken is not { } token)
        {
            return;
        }
        DateTimeOffset now = TrustedNowLocked();
        string hash = TokenHash(token);
        if (_record.BoundTokenHash == hash && _record.HighWater is { } highWater && now - highWater < MarkStep)
        {
            return;
        }
        SetRecordLocked(_record with { BoundTokenHash = hash, HighWater = now });
    }

    private void WitnessHeldTrialLocked()
    {
        // The calendar sees held trial claims; a change raises StatusChanged on the next Locked.
        if (_claims is { FreeSeconds: not null } claims
            && _freeTime?.Calendar is { } calendar
            && calendar.Witness(claims))
        {
            _trialWindowChanged = true;
        }
    }

    private CourtesyWindow WindowFor(LicenseClaims claims)
    {
        CourtesyWindow window = _record.Courtesy;
        // A window applies only if its expiry is within one second of the claims', so renewing to
        // a new expiry drops an old window.
        if (window is null || !(Math.Abs((window.ForExpiry - claims.ExpiresAt).TotalSeconds) < 1d))
        {
            return null;
        }
        return window;
    }

    private bool PublishLocked()
    {
        LicenseStatus status = DeriveLocked();
        // Compares with LicenseStatus's own equality.
        if (status == _published)
        {
            return false;
        }
        _published = status;
        return true;
    }

    /// <summary>
    /// Order: body, trial ledger, publish, time mark, flag reset. Events are raised after _gate is
    /// released, so handlers never run while it is held.
    /// </summary>
    private T Locked<T>(Func<T> body)
    {
        T result;
        bool statusMoved;
        bool updateMoved;
        lock (_gate)
        {
            result = body();
            RefreshTrialLedgerLocked();
            // PublishLocked comes first so it runs even when a flag is set.
            statusMoved = PublishLocked() || _newTrialsChanged || _trialWindowChanged;
            PersistMarkLocked();
            _newTrialsChanged = false;
            _trialWindowChanged = false;
            updateMoved = !_updateAnnounced;
            _updateAnnounced = true;
        }
        if (statusMoved)
        {
            StatusChanged?.Invoke();
        }
        if (updateMoved)
        {
            UpdateRequirementChanged?.Invoke();
        }
        return result;
    }

    private void NoteUpdate(LicenseReply reply)
    {
        // Only an UpdateRequired reply changes the requirement; nothing here clears it.
        if (reply is not LicenseReply.UpdateRequired required)
        {
            return;
        }
        var requirement = new LicenseUpdateRequirement(required.MinimumVersion);
        if (_update == requirement)
        {
            return;
        }
        _update = requirement;
        _updateAnnounced = false;
    }

    /// <summary>
    /// On failure, claims are dropped, standing becomes Unreadable, and the flag blocks all writes
    /// until a later read succeeds.
    /// </summary>
    private bool LoadRecordLocked()
    {
        try
        {
            _record = _store.ReadRecord();
            _recordReadUnavailable = false;
            _recordUnsaved = false;
            return true;
        }
        catch (Exception ex) when (IsStoreFailure(ex))
        {
            _recordReadUnavailable = true;
            _claims = null;
            _opaqueToken = null;
            _standing = new LicenseStatus(LicenseState.Unreadable, null, false, null);
            return false;
        }
    }

    private void LoadLocked()
    {
        _claims = null;
        _opaqueToken = null;
        StoredLicense stored = _store.Load();
        switch (stored.Kind)
        {
            case StoredLicenseKind.Token:
                // A token withdrawn earlier is cleared again and never trusted.
                if (_record.WithdrawnTokenHash is { } withdrawn && withdrawn == TokenHash(stored.Token))
                {
                    _standing = StandingOf(_record.Mark);
                    TryClearStore();
                }
                else
                {
                    TokenCheck check = _client.Trust.CheckToken(stored.Token, _deviceId);
                    switch (check.Fault)
                    {
                        case TokenFault.None:
                            _claims = check.Claims;
                            _opaqueToken = stored.Token;
                            _standing = LicenseStatus.None;
                            // The stored high-water time and the token's CheckedAt raise the mark
                            // before anchoring, so trusted time starts no earlier than either.
                            RaiseMarkLocked(_record.HighWater);
                            RaiseMarkLocked(check.Claims.CheckedAt);
                            break;
                        case TokenFault.OtherDevice:
                            _standing = new LicenseStatus(LicenseState.AnotherPc, check.Claims, true, null);
                            break;
                        case TokenFault.UnknownSigner:
                            _standing = new LicenseStatus(LicenseState.UnknownSigner, null, true, null);
                            break;
                        default:
                            _standing = new LicenseStatus(LicenseState.Unreadable, null, true, null);
                            break;
                    }
                }
                break;
            case StoredLicenseKind.Unreadable:
                // Unreadable standing is resettable only when the store reports the token corrupt.
                _standing = new LicenseStatus(LicenseState.Unreadable, null, stored.Fault == StoreFault.Corrupt, null);
                break;
            default:
                _standing = StandingOf(_record.Mark);
                break;
        }
        if (_claims is { } claims)
        {
            // The record is rebuilt with the window from LoadedWindowLocked and the existing held
            // refusal.
            SetRecordLocked(BoundRecordLocked(LoadedWindowLocked(claims), _record.Held));
            return;
        }
        // Without claims, a courtesy window or held refusal has nothing to apply to, so both are
        // cleared.
        if (_record.Courtesy is not null || _record.Held is not null)
        {
            SetRecordLocked(_record with { Courtesy = null, Held = null });
        }
    }

    private static LicenseStatus StandingOf(LicenseMark mark)
    {
        return mark switch
        {
            LicenseMark.Revoked => new LicenseStatus(LicenseState.Revoked, null, false, null),
            LicenseMark.Expired => new LicenseStatus(LicenseState.Expired, null, false, null),
            _ => LicenseStatus.None,
        };
    }

    /// <summary>
    /// Only revoked and expired leave a lasting mark.
    /// </summary>
    private static LicenseMark MarkOf(string code)
    {
        return code switch
        {
            "revoked" => LicenseMark.Revoked,
            "expired" => LicenseMark.Expired,
            _ => LicenseMark.None,
        };
    }

    /// <summary>
    /// Claims are always dropped, but standing and record stay if standing already shows a device,
    /// signer or readability problem.
    /// </summary>
    private void RememberRefusal(LicenseMark mark)
    {
        _claims = null;
        _opaqueToken = null;
        if (_standing.State is LicenseState.AnotherPc or LicenseState.UnknownSigner or LicenseState.Unreadable)
        {
            return;
        }
        _standing = StandingOf(mark);
        // The record keeps only a pending release beside the new mark.
        SetRecordLocked(new LicenseRecord(mark, _record.Release, null, null, null, null, null));
    }

    private void SetRecordLocked(LicenseRecord record)
    {
        if (_recordReadUnavailable)
        {
            return;
        }
        // LicenseRecord supports with, so == compares values and an unchanged record is not
        // rewritten.
        if (_record == record)
        {
            return;
        }
        // Memory takes the new record even if the write below fails; the unsaved flag then drives
        // a retry.
        _record = record;
        TryWriteRecord(record);
    }

    private void TryWriteRecord(LicenseRecord record)
    {
        if (_recordReadUnavailable)
        {
            return;
        }
        try
        {
            _store.WriteRecord(record);
            _recordUnsaved = false;
        }
        catch (Exception ex) when (IsStoreFailure(ex))
        {
            _recordUnsaved = true;
        }
    }

    private bool TryWriteToken(string token)
    {
        if (_recordReadUnavailable)
        {
            return false;
        }
        try
        {
            _store.Write(token);
            return true;
        }
        catch (Exception ex) when (IsStoreFailure(ex))
        {
            return false;
        }
    }

    private bool TryClearStore()
    {
        if (_recordReadUnavailable)
        {
            return false;
        }
        try
        {
            _store.Clear();
            // Claims are dropped only after the clear succeeds.
            _claims = null;
            _opaqueToken = null;
            return true;
        }
        catch (Exception ex) when (IsStoreFailure(ex))
        {
            return false;
        }
    }

    private static bool IsStoreFailure(Exception ex)
    {
        // Only these three exception types count as store failures; any other propagates.
        return ex is System.IO.IOException or UnauthorizedAccessException or CryptographicException;
    }

    private enum ReleaseResult
    {
        Confirmed = 0,
        Pending = 1,
        UpdateRequired = 2,
        StorageFailed = 3,
    }
}
