namespace LanteZo.Terminal;

/// <summary>One reading of a running job: time since it started, its work bytes and items.</summary>
internal readonly record struct ProgressSample(
    TimeSpan Elapsed, long BytesDone, long BytesTotal, long ItemsDone, long ItemsTotal, bool TotalsFinal, bool Running);

/// <summary>Why no time is estimated.</summary>
internal enum ProgressNote { None, Measuring, Stalled, Finishing }

/// <summary>How far a job is, and when it will likely and at worst finish; null times are not known yet.</summary>
internal readonly record struct ProgressEstimate(double Fraction, TimeSpan? Likely, TimeSpan? Pessimistic, ProgressNote Note);

/// <summary>
/// Estimates one job's remaining time from the samples its redraws take: the likely rate is a
/// smoothed recent rate, the pessimistic one the slowest rate seen over the last minute. No time is
/// told for the first seconds, while no bytes move, or in the last percent.
/// </summary>
internal sealed class ProgressEstimator
{
    private static readonly TimeSpan Warmup = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(1);

    private readonly Queue<(TimeSpan At, long Done)> _recent = new();
    private double _smoothed;
    private TimeSpan _lastMove;
    private long _lastDone = -1;

    internal ProgressEstimate Update(ProgressSample sample)
    {
        // Bytes measure the work where they are known; items stand in where a job moves no bytes.
        var (done, total) = sample.BytesTotal > 0 ? (sample.BytesDone, sample.BytesTotal) : (sample.ItemsDone, sample.ItemsTotal);
        var fraction = total > 0 ? Math.Clamp(done / (double)total, 0, 1) : 0;
        if (done != _lastDone)
        {
            _lastDone = done;
            _lastMove = sample.Elapsed;
            _recent.Enqueue((sample.Elapsed, done));
        }
        while (_recent.Count > 2 && sample.Elapsed - _recent.Peek().At > Window) _recent.Dequeue();

        if (!sample.Running || !sample.TotalsFinal || total <= 0) return new(fraction, null, null, ProgressNote.None);
        if (fraction >= 0.99) return new(fraction, null, null, ProgressNote.Finishing);
        if (sample.Elapsed < Warmup || _recent.Count < 2) return new(fraction, null, null, ProgressNote.Measuring);
        if (sample.Elapsed - _lastMove > StallAfter) return new(fraction, null, null, ProgressNote.Stalled);

        var (firstAt, firstDone) = _recent.Peek();
        var span = (sample.Elapsed - firstAt).TotalSeconds;
        if (span <= 0 || done <= firstDone) return new(fraction, null, null, ProgressNote.Measuring);
        var rate = (done - firstDone) / span;
        // The smoothed rate follows the window's rate a third of the way on each sample.
        _smoothed = _smoothed <= 0 ? rate : _smoothed + (rate - _smoothed) / 3;
        var overall = sample.Elapsed.TotalSeconds > 0 ? done / sample.Elapsed.TotalSeconds : rate;
        var slowest = Math.Max(1e-9, Math.Min(Math.Min(rate, _smoothed), overall));
        var remaining = total - done;
        var likely = TimeSpan.FromSeconds(Math.Min(remaining / Math.Max(1e-9, _smoothed), TimeSpan.MaxValue.TotalSeconds / 2));
        var pessimistic = TimeSpan.FromSeconds(Math.Min(remaining / slowest, TimeSpan.MaxValue.TotalSeconds / 2));
        return new(fraction, likely, pessimistic < likely ? likely : pessimistic, ProgressNote.None);
    }
}
