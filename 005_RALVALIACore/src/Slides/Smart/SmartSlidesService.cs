/*
 * Turns one paragraph into a SlideDraft by calling SmartSlidesClient through
 * SmartSlidesAccessPolicy, trying at most two request variants, and tracks per-deck failure state
 * so repeated trouble stops further calls. BeginDeck resets the failure count, the deck stop flag
 * and the diagnostic fallbacks, but not the cooldown. WriteWithProvenanceAsync returns null at
 * once while the deck is stopped or a cooldown runs; otherwise each reply is checked by
 * SmartSlideValidator and each miss goes to RecordFailure, which may stop the deck or start a
 * 30-second cooldown. Mutable state is read and written under _gate, and awaits happen outside it.
 */
using RALVALIA.Core.Slides.Contracts;

namespace RALVALIA.Core.Slides.Smart;

/// <summary>One per deck. Every gate is checked ahead of any model call.</summary>
public sealed class SmartSlidesService
{
    private readonly SmartSlidesAccessPolicy _policy;
    private readonly SmartSlidesClient _client;
    /// <summary>
    /// Called once per attempt inside the dispatch; null yields MissingLicense without any network
    /// call.
    /// </summary>
    private readonly Func<string?> _token;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    /// <summary>
    /// Counts transport and output failures since the last success or BeginDeck; reaching 2 stops
    /// the deck.
    /// </summary>
    private int _failures;
    /// <summary>
    /// When set, every further write in this deck returns null without a request, until BeginDeck
    /// clears it.
    /// </summary>
    private bool _quickForDeck;
    /// <summary>
    /// Survives BeginDeck, so a cooldown also holds across decks until it expires.
    /// </summary>
    private DateTimeOffset _cooldownUntil = DateTimeOffset.MinValue;
    private SmartSlidesFallback _cooldownReason;
    /// <summary>Most recent failure cause — diagnostics and tests only.</summary>
    public SmartSlidesFallback LastFallback { get; private set; }
    /// <summary>First cause of this deck attempt — diagnostics only.</summary>
    public SmartSlidesFallback FirstFallback { get; private set; }
    /// <summary>First noteworthy cause of this deck attempt. Misses that are retried are diagnostic only.</summary>
    public SmartSlidesFallback FirstNoteFallback { get; private set; }

    public SmartSlidesService(
        SmartSlidesAccessPolicy policy, SmartSlidesClient client, Func<string?> opaqueToken,
        TimeProvider? clock = null)
    {
        _policy = policy;
        _client = client;
        _token = opaqueToken;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>Called once per deck so the "one auto-retry" budget and the decline fallback stay scoped to a Talk.</summary>
    public void BeginDeck()
    {
        lock (_gate)
        {
            _failures = 0;
            _quickForDeck = false;
            LastFallback = SmartSlidesFallback.None;
            FirstFallback = SmartSlidesFallback.None;
            FirstNoteFallback = SmartSlidesFallback.None;
        }
    }

    public Task<SlideDraft?> WriteAsync(string paragraph, CancellationToken cancel = default)
        => WriteAsync(paragraph, null, cancel);

    public async Task<SlideDraft?> WriteAsync(string paragraph, SlideDraft? quick, CancellationToken cancel = default)
        => (await WriteWithProvenanceAsync(paragraph, quick, cancel).ConfigureAwait(false))?.Draft;

    public async Task<SmartSlidesWrittenDraft?> WriteWithProvenanceAsync(
        string paragraph, SlideDraft? quick = null, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(paragraph);
        cancel.ThrowIfCancellationRequested();
        lock (_gate)
        {
            if (_quickForDeck || _clock.GetUtcNow() < _cooldownUntil)
            {
                // A stopped deck, or a cooldown without a stored reason, is noted as Cancelled;
                // otherwise the cooldown's own reason is repeated.
                NoteFallbackLocked(_quickForDeck || _cooldownReason == SmartSlidesFallback.None
                    ? SmartSlidesFallback.Cancelled : _cooldownReason, showNote: true);
                return null;
            }
        }
        // Built on _clock, so a fake TimeProvider can drive the 20-second deadline in tests.
        using var deadline = new CancellationTokenSource(SmartSlidesClient.Deadline, _clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, deadline.Token);
        var started = _clock.GetTimestamp();
        for (var variant = 0; variant <= 1; variant++)
        {
            var reply = await _policy.StartAsync(token =>
            {
                var bearer = _token();
                return bearer is null
                    ? Task.FromResult(SmartSlidesReply.Failed(SmartSlidesFallback.MissingLicense))
                    : _client.RequestAsync(paragraph, bearer, variant, token);
            }, linked.Token).ConfigureAwait(false);
            // Caller cancellation throws here, while a deadline expiry falls through and is
            // recorded as TimedOut.
            cancel.ThrowIfCancellationRequested();
            SlideDraft? accepted = null;
            // A reply that arrives after the deadline is discarded even if it would validate.
            if (!deadline.IsCancellationRequested && reply.Slide is { } dto &&
                (quick is null ? SmartSlideValidator.TryCreateDraft(paragraph, dto, out accepted) :
                    SmartSlideValidator.TryCreateDraft(paragraph, dto, quick, out accepted)) && accepted is not null)
            {
                lock (_gate)
                {
                    _failures = 0;
                    LastFallback = SmartSlidesFallback.None;
                }
                return new(accepted, new(dto.Model, dto.Prompt));
            }
            // A reply with no failure code that the validator rejected counts as InvalidOutput.
            var reason = deadline.IsCancellationRequested ? SmartSlidesFallback.TimedOut
                : reply.Failure == SmartSlidesFallback.None ? SmartSlidesFallback.InvalidOutput : reply.Failure;
            // JSON/contract misses may retry once, but only within two seconds of the first try,
            // so the second sample is never a late hot retry.
            var retry = reason == SmartSlidesFallback.InvalidOutput && variant == 0 &&
                _clock.GetElapsedTime(started) < TimeSpan.FromSeconds(2);
            RecordFailure(reason, retry);
            if (!retry) return null;
        }
        return null;
    }

    private void RecordFailure(SmartSlidesFallback reason, bool willRetry)
    {
        lock (_gate)
        {
            // A miss that will be retried is recorded but not noted.
            NoteFallbackLocked(reason, showNote: !willRetry);
            // A closed gate or a cancelled request ends the deck attempt.
            if (reason is SmartSlidesFallback.FeatureOff or SmartSlidesFallback.ConsentRequired
                or SmartSlidesFallback.TalkRunning or SmartSlidesFallback.Cancelled)
                _quickForDeck = true;
            // Unavailable starts a 30-second cooldown on its first occurrence, before the failure
            // count is checked.
            if (reason == SmartSlidesFallback.Unavailable)
            {
                _cooldownUntil = _clock.GetUtcNow() + TimeSpan.FromSeconds(30);
                _cooldownReason = reason;
            }
            if (reason is SmartSlidesFallback.Unavailable or SmartSlidesFallback.InvalidOutput
                or SmartSlidesFallback.Offline or SmartSlidesFallback.TimedOut)
            {
                // Retried misses count too: an invalid variant 0 followed by an invalid variant 1
                // makes 2 and stops the deck.
                if (++_failures >= 2)
                {
                    _quickForDeck = true;
                    _cooldownUntil = _clock.GetUtcNow() + TimeSpan.FromSeconds(30);
                    _cooldownReason = reason;
                }
            }
        }
    }

    private void NoteFallbackLocked(SmartSlidesFallback reason, bool showNote = true)
    {
        LastFallback = reason;
        if (FirstFallback == SmartSlidesFallback.None) FirstFallback = reason;
        // FirstNoteFallback is set at most once per deck, only for these user-facing reasons, and
        // only when showNote is true.
        var show = showNote && FirstNoteFallback == SmartSlidesFallback.None && reason is
            SmartSlidesFallback.MissingLicense or SmartSlidesFallback.RetryAfter or SmartSlidesFallback.Unavailable
            or SmartSlidesFallback.InvalidOutput or SmartSlidesFallback.Offline or SmartSlidesFallback.TimedOut
            or SmartSlidesFallback.PlanNotIncluded or SmartSlidesFallback.LimitReached
            or SmartSlidesFallback.MonthlyLimitReached or SmartSlidesFallback.UpdateNeeded;
        if (show) FirstNoteFallback = reason;
    }
}
