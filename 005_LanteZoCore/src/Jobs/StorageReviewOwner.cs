/*
 * Holds a group of review leases together with the allowance that admitted them. It reports alive
 * only while it is undisposed and every lease is alive, and it releases both on disposal.
 */
#nullable enable
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

internal sealed class StorageReviewOwner : IDisposable
{
    private ImmutableArray<IStorageReviewLease> leases;
    private IDisposable allowance;
    private int _disposed;

    public bool IsAlive =>
        Volatile.Read(ref _disposed) == 0 && leases.All(static l => l.IsAlive);

    internal ImmutableArray<IStorageReviewLease> Leases => IsAlive
        ? leases
        : throw new ObjectDisposedException(nameof(StorageReviewOwner));

    public StorageReviewOwner(
        ImmutableArray<IStorageReviewLease> leases,
        IDisposable allowance)
    {
        this.leases = leases;
        this.allowance = allowance;
    }

    /// <summary>Dispose the lease group first, then the allowance.</summary>
    public void Dispose()
    {
        // The interlocked exchange lets only the first of several Dispose calls proceed.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        try
        {
            foreach (var lease in leases)
                ReviewedStorageRoots.DisposeLease(lease);
        }
        finally
        {
            // This runs in finally, so the allowance is released even if disposing a lease throws.
            allowance.Dispose();
        }
    }
}
