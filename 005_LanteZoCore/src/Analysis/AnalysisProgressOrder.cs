namespace LanteZo.Core.Analysis;

/// <summary>
/// Delivers progress callbacks in sequence order, dropping any that are not newer than the last one delivered.
/// </summary>
internal sealed class AnalysisProgressOrder
{
    private readonly object _gate = new();
    private long _delivered;

    internal bool Deliver(long sequence, Action deliver)
    {
        lock (_gate)
        {
            // The counter starts at 0, so zero or negative sequences are never delivered.
            if (sequence <= _delivered)
            {
                return false;
            }
            // The counter advances before the callback, so a callback that throws still counts as
            // delivered. Callbacks run under the lock and never overlap.
            _delivered = sequence;
            deliver();
            return true;
        }
    }
}
