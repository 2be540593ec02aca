using System.Diagnostics;

namespace LanteZo.Core.Jobs;

internal sealed class TransferPace
{
    private long _fromBytes;
    private TimeSpan _fromTime;
    private const long Unset = long.MinValue;

    /// <summary>
    /// The first call anchors the window at zero bytes and zero time; a limit of 0 or less means no
    /// pacing.
    /// </summary>
    internal TimeSpan Delay(
        long bytes, long limit, long resumes, TimeSpan now)
    {
        // WHY: the running average is accumulated per transfer, not per
        // activation window: a sleep or a queue state change restarts the
        // window at the actual bytes and time (NCPALGS-120): an idle period
        // adds nothing to the average that would then be slept in order to
        // catch up, and the burst that follows starts where the waiting
        // began.
        if (_limit == Unset)
            (_fromBytes, _fromTime, _limit, _resumes) = (0, TimeSpan.Zero, limit, resumes);
        else if (limit != _limit || resumes != _resumes)
        {
            (_fromBytes, _fromTime, _limit, _resumes) = (bytes, now, limit, resumes);
            return TimeSpan.Zero;
        }

        if (limit <= 0) return TimeSpan.Zero;

        // Limit 1,000,000 B/s, 3,000,000 bytes since window start, 2 s elapsed: target 3 s, delay
        // 1 s.
        var target = TimeSpan.FromSeconds((bytes - _fromBytes) / (double)limit);
        var delay = target - (now - _fromTime);
        if (delay > TimeSpan.Zero) return delay;

        // A long uninterrupted span of I/O (a big file, a scan with no progress
        // stream, or an auto hash burst) must not bank an unbounded credit that
        // a later stall could spend as an unlimited burst: the credit is capped.
        if (delay < -MostCredit)
            (_fromBytes, _fromTime) = (bytes, now - MostCredit);
        // 2,000,000 bytes in 10 s at 1,000,000 B/s is 8 s ahead; the window moves so only 1 s
        // remains.
        return TimeSpan.Zero;
    }

    internal Stopwatch Clock { get; } = Stopwatch.StartNew();
    private long _limit = Unset;
    private long _resumes;

    /// <summary>Caps the banked catch-up at about one limit-interval of bytes.</summary>
    private static readonly TimeSpan MostCredit = TimeSpan.FromSeconds(1);
}
