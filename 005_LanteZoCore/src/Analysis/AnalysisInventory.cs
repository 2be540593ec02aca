namespace LanteZo.Core.Analysis;

/// <summary>
/// One loaded inventory: its identity and its read-only snapshot. The import memory it holds is
/// returned to the shared import budget when this inventory and every lease taken with Retain have
/// been disposed.
/// </summary>
public sealed class AnalysisInventory : IDisposable
{
    private Shared? _shared;

    internal AnalysisInventory(Guid inventoryId, AnalysisSnapshot snapshot, long reservedBytes)
    {
        InventoryId = inventoryId;
        _shared = new Shared(snapshot, reservedBytes);
    }

    public Guid InventoryId { get; }

    public AnalysisSnapshot Snapshot => (Volatile.Read(ref _shared) ?? throw new ObjectDisposedException(nameof(AnalysisInventory))).Snapshot;

    /// <summary>A lease on the same loaded snapshot; the import memory stays held until every lease is disposed.</summary>
    public AnalysisSnapshotLease Retain() =>
        Lease(Volatile.Read(ref _shared) ?? throw new ObjectDisposedException(nameof(AnalysisInventory)));

    private static AnalysisSnapshotLease Lease(Shared shared)
    {
        shared.AddReference();
        return new AnalysisSnapshotLease(shared.Snapshot, shared.Release, () => Lease(shared));
    }

    public void Dispose() => Interlocked.Exchange(ref _shared, null)?.Release();

    private sealed class Shared(AnalysisSnapshot snapshot, long reservedBytes)
    {
        private int _references = 1;
        internal AnalysisSnapshot Snapshot { get; } = snapshot;

        internal void AddReference()
        {
            while (true)
            {
                int current = Volatile.Read(ref _references);
                if (current == 0) throw new ObjectDisposedException(nameof(AnalysisInventory));
                if (Interlocked.CompareExchange(ref _references, current + 1, current) == current) return;
            }
        }

        internal void Release()
        {
            if (Interlocked.Decrement(ref _references) == 0) AnalysisInventoryFormat.Release(reservedBytes);
        }
    }
}
