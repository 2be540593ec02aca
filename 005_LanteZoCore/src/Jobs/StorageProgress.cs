/*
 * Holds the live progress of one storage job, fed from two sides. Settled overwrites the done and
 * dropped totals, and the scope-count sink adds counted items and bytes. The count state moves
 * from None to Counting through BeginCount, back through NoCount, and to Counted or Failed through
 * End, all by compare-exchange. Snapshot reads each field atomically but separately, so one
 * snapshot can mix values from slightly different moments.
 */
using System.Threading;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>Immutable integrated Storage progress. None is an unknown total, not zero.</summary>
public readonly record struct StorageProgressSnapshot(long ItemsDone,
                                                      long BytesDone,
                                                      long ItemsTotal,
                                                      long BytesTotal,
                                                      StorageCountState Count)
{
    /// <summary>
    /// Totals are final only after a count ends complete. Counting, None and Failed all leave them
    /// provisional.
    /// </summary>
    public bool TotalsFinal => Count == StorageCountState.Counted;
}

/// <summary>Thread-safe settlement and scope-count owner for one Storage job.</summary>
public sealed class StorageProgress : IStorageScopeCountSink
{
    /// <summary>
    /// Optional callback that lets counting block during a pause; without it, WaitWhilePaused only
    /// checks cancellation.
    /// </summary>
    private readonly Action<CancellationToken>? _waitWhilePaused;
    private long _itemsDone;
    private long _bytesDone;
    // Failed/uncertain bytes are subtracted from counted scopes so no partial effect is claimed.
    private long _bytesDropped;
    private long _itemsCounted;
    private long _bytesCounted;
    private int _count; // Interlocked integer for StorageCountState.

    public StorageProgress(Action<CancellationToken>? waitWhilePaused = null) =>
        _waitWhilePaused = waitWhilePaused;

    public StorageProgressSnapshot Snapshot()
    {
        var count = (StorageCountState)Volatile.Read(ref _count);
        var counted = Interlocked.Read(ref _bytesCounted);
        var dropped = Interlocked.Read(ref _bytesDropped);
        // BytesTotal is counted minus dropped, floored at zero. With 100 bytes counted and 130
        // dropped, the total is 0.
        return new(Interlocked.Read(ref _itemsDone),
            Interlocked.Read(ref _bytesDone),
            Interlocked.Read(ref _itemsCounted),
            Math.Max(0, counted - dropped),
            count);
    }

    /// <summary>
    /// Takes effect only from None, so a second call, or a call after the count ended, changes
    /// nothing.
    /// </summary>
    internal void BeginCount() =>
        Interlocked.CompareExchange(ref _count,
            (int)StorageCountState.Counting,
            (int)StorageCountState.None);

    /// <summary>
    /// Reverts only a count still in progress; a finished Counted or Failed state stays.
    /// </summary>
    internal void NoCount() =>
        Interlocked.CompareExchange(ref _count,
            (int)StorageCountState.None,
            (int)StorageCountState.Counting);

    internal void Settled(long items, long bytesDone, long bytesDropped)
    {
        // Values are replaced, not added, so callers must pass cumulative totals.
        Interlocked.Exchange(ref _itemsDone, items);
        Interlocked.Exchange(ref _bytesDone, bytesDone);
        Interlocked.Exchange(ref _bytesDropped, bytesDropped);
    }

    void IStorageScopeCountSink.Add(long items, long rewrittenBytes)
    {
        // Negative increments throw before either counter changes.
        ArgumentOutOfRangeException.ThrowIfNegative(items);
        ArgumentOutOfRangeException.ThrowIfNegative(rewrittenBytes);
        Interlocked.Add(ref _itemsCounted, items);
        Interlocked.Add(ref _bytesCounted, rewrittenBytes);
    }

    void IStorageScopeCountSink.End(bool complete)
    {
        var state = complete ? StorageCountState.Counted : StorageCountState.Failed;
        // End moves Counting, or failing that None, to its final state. Once Counted or Failed is
        // set, later End calls leave it alone.
        if (Interlocked.CompareExchange(ref _count,
                (int)state,
                (int)StorageCountState.Counting) !=
            (int)StorageCountState.Counting)
        {
            Interlocked.CompareExchange(ref _count, (int)state, (int)StorageCountState.None);
        }
    }

    void IStorageScopeCountSink.WaitWhilePaused(CancellationToken ct)
    {
        // Cancellation is checked before the pause callback runs, so a canceled count never waits.
        ct.ThrowIfCancellationRequested();
        _waitWhilePaused?.Invoke(ct);
    }
}
