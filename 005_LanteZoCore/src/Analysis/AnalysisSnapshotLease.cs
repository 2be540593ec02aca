/*
 * Pairs an AnalysisSnapshot with release and retain callbacks from its creator: Retain gets a
 * further lease through the creator, and Dispose gives this lease's hold back.
 */
namespace LanteZo.Core.Analysis;

public sealed class AnalysisSnapshotLease : IDisposable
{
    private AnalysisSnapshot? _snapshot;
    private Action? _release;
    private Func<AnalysisSnapshotLease>? _retain;

    internal AnalysisSnapshotLease(AnalysisSnapshot snapshot, Action release, Func<AnalysisSnapshotLease> retain)
    {
        _snapshot = snapshot;
        _release = release;
        _retain = retain;
    }

    public AnalysisSnapshot Snapshot => _snapshot ?? throw new ObjectDisposedException(nameof(AnalysisSnapshotLease));

    public AnalysisSnapshotLease Retain()
    {
        _ = Snapshot;
        var retain = Volatile.Read(in _retain)
            ?? throw new ObjectDisposedException(nameof(AnalysisSnapshotLease));
        return retain();
    }

    public void Dispose()
    {
        _snapshot = null;
        Interlocked.Exchange(ref _retain, null);
        // Exchange clears the callback before invoking it, so a repeated or concurrent Dispose
        // finds null and release runs once.
        Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
