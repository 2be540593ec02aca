/*
 * Turns successive cumulative unit counts into per-second rate points for a sparkline and keeps
 * only the last 90 seconds of them. The first call to Sample only records a baseline. Each later
 * accepted call adds one point at its timestamp. Peak, Current and HasTrend read that list.
 */
using Avalonia;

namespace LanteZo.App.ViewModels;

/// <summary>
/// Speed samples for the status-bar sparkline, decayed by measured time. A sample
/// survives for exactly the window: each sample's timestamp is compared to the window start.
/// </summary>
internal sealed class OperationSpeedHistory
{
    internal const double WindowSeconds = 90d;

    private readonly List<Point> _samples = [];
    private TimeSpan? _lastAt;
    private long _lastUnits;
    private bool _everActive;

    internal IReadOnlyList<Point> Samples => _samples;

    internal bool HasActivity => _everActive;

    internal bool HasTrend => HasActivity && _samples.Count >= 2;

    internal double Peak => _samples.Count == 0 ? 0 : _samples.Max(point => point.Y);

    internal double Current => _samples.Count == 0 ? 0 : _samples[^1].Y;

    internal bool Sample(TimeSpan at, long units, bool running)
    {
        if (_lastAt is { } previous)
        {
            var seconds = (at - previous).TotalSeconds;
            // Calls under a second after the last accepted one are dropped without moving the
            // baseline, so the next rate spans the whole interval.
            if (seconds < 1)
            {
                return false;
            }
            // A falling counter gives a rate of zero, and a stopped operation records zero while
            // still advancing the baseline; 500 to 800 units over 2 seconds gives 150.
            var rate = running ? Math.Max(0, units - _lastUnits) / seconds : 0;
            _everActive |= rate > 0;
            _samples.Add(new Point(at.TotalSeconds, rate));
            _lastAt = at;
            _lastUnits = units;
            var windowStart = at.TotalSeconds - WindowSeconds;
            // Points are appended in time order, so trimming from the front is enough; at 100
            // seconds a point at 9 is removed.
            while (_samples.Count > 0 && _samples[0].X < windowStart)
            {
                _samples.RemoveAt(0);
            }
            return true;
        }
        _lastAt = at;
        _lastUnits = units;
        return false;
    }
}
