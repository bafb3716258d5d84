using System.Globalization;
using RALVALIA.Core.Reading;

namespace RALVALIA.Core.Prompter;

/// <summary>
/// The FollowedSkips property's live write path: feeds band changes, cursor
/// reports and phase changes to the counter and reports each confirmed skip.
/// </summary>
public sealed class FollowedSkipRecord(Action<int>? confirmed = null)
{
    private readonly FollowedSkipCounter _counter = new();

    public int FollowedSkips { get; private set; }

    /// <summary>
    /// A new take: the count starts from zero.
    /// </summary>
    public void TakeBegan()
    {
        _counter.Reset();
        FollowedSkips = 0;
    }

    /// <summary>
    /// The band changed; passed on to the counter.
    /// </summary>
    public void BandChanged(int? band, int? chainStart)
        => _counter.BandChanged(band, chainStart);

    /// <summary>
    /// Every moved cursor report; a confirmed skip updates the count and is
    /// reported.
    /// </summary>
    public void Committed(int cursor)
    {
        // The counter's count is mirrored only when a report confirms a skip.
        if (!_counter.Committed(cursor))
        {
            return;
        }

        FollowedSkips = _counter.Count;
        confirmed?.Invoke(_counter.Count);
    }

    /// <summary>
    /// A hold completed.
    /// </summary>
    public void Held() => _counter.Held();

    /// <summary>
    /// The session paused.
    /// </summary>
    public void Paused() => _counter.Paused();

    /// <summary>
    /// The phase hook: a take begins when it leaves Idle or Ended, and a pause
    /// is passed on.
    /// </summary>
    public void PhaseChanged(ReadingPhase from, ReadingPhase to)
    {
        // Only Idle or Ended starts a fresh take; a Reading that comes out of Paused keeps the
        // count.
        var fresh = from is ReadingPhase.Idle or ReadingPhase.Ended;
        switch (to)
        {
            // The when guard covers both Starting and Reading.
            case ReadingPhase.Starting or ReadingPhase.Reading when fresh:
                TakeBegan();
                break;
            case ReadingPhase.Paused:
                Paused();
                break;
        }
    }

    /// <summary>
    /// The trust line: null without a followed skip, singular for one and
    /// plural otherwise.
    /// </summary>
    public static string? TrustLine(int followedSkips) =>
        followedSkips switch
        {
            < 1 => null,
            1 => "RALVALIA followed you through 1 skip",
            _ => string.Create(CultureInfo.InvariantCulture,
                $"RALVALIA followed you through {followedSkips} skips")
        };
}
