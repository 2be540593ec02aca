/*
 * Presents two disk-backed integer indexes as one read-only row list. `visible` maps a row to a
 * store index, and `positions` maps a store index back to its row plus one. Readers hold a lease
 * while they read. `Dispose` only marks the view; the indexes close when the last lease is
 * released.
 */
namespace LanteZo.Core.Listing;

/// <summary>Immutable ready buffer. Reference-counted retirement lets a superseded index serve live virtual rows until its last snapshot lease releases; it is never disposed under a reader.</summary>
internal sealed class DiskView(DiskIntIndex visible, DiskIntIndex positions, int count) : IDisposable
{
    private DiskIntIndex visible = visible, positions = positions;
    private readonly object _gate = new();
    private int _leases;
    private bool _disposeRequested;
    private bool _disposed;
    public int Count { get; } = count;
    public long Bytes => visible.Bytes + positions.Bytes;
    public int GetStoreIndex(int row) { if (row < 0 || row >= Count) throw new ArgumentOutOfRangeException(nameof(row)); return visible.Read(row); }
    /// <summary>
    /// Store indexes outside the capacity return -1 instead of throwing. Stored rows are one-based,
    /// so a stored 0 also reads as -1.
    /// </summary>
    public int GetVisibleIndex(int storeIndex) => storeIndex < 0 || storeIndex >= positions.Capacity ? -1 : positions.Read(storeIndex) - 1;
    public IEnumerable<int> Enumerate() { for (int i = 0; i < Count; i++) yield return visible.Read(i); }
    public void Dispose() { lock (_gate) { _disposeRequested = true; if (_leases == 0) DisposeIndexes(); } }

    public IDisposable Lease()
    {
        lock (_gate)
        {
            // Once disposal is requested, new leases throw, even while older leases keep the
            // indexes open.
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            _leases++;
            return new ViewLease(this);
        }
    }

    private void Release()
    {
        lock (_gate)
        {
            _leases--;
            if (_leases == 0 && _disposeRequested) DisposeIndexes();
        }
    }

    private void DisposeIndexes()
    {
        // `Dispose` can reach here more than once with no leases, so the flag keeps each index
        // from being disposed twice.
        if (_disposed) return;
        _disposed = true;
        visible.Dispose();
        positions.Dispose();
    }

    private sealed class ViewLease(DiskView owner) : IDisposable
    {
        private DiskView? _owner = owner;
        /// <summary>
        /// Clearing the owner atomically means disposing one lease twice releases only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Release();
    }
}
