/*
 * Estimates the memory that pending entries and batches occupy and rations it through three
 * process-wide pools: Working (4 MiB), Frontier (2 MiB) and Writes (2 MiB). A producer sizes its
 * payload, reserves that many bytes from a pool, and disposes the returned handle to give them
 * back; ReservedBytes sums what all three pools currently hold.
 */
namespace LanteZo.Core.Analysis;

internal static class AnalysisPendingPayload
{
    internal const long WorkingPerScan = 2L * 1024 * 1024;

    internal const long WitnessBytes = 1024 * 1024;

    internal static long ReservedBytes => Working.ReservedBytes + Frontier.ReservedBytes + Writes.ReservedBytes;

    internal static long ExtraBytes(AnalysisEntry entry)
    {
        var extra = entry.ExtraAllocation;
        // An entry without an extra allocation costs nothing; otherwise 384 bytes plus two per
        // character of its three strings.
        return extra is null ? 0 : 384L + ((extra.Component.Length + extra.Basis.Length + extra.Method.Length) * 2L);
    }

    internal static long EntryBytes(AnalysisEntry entry, bool ancestry = false)
    {
        // A fixed 1024 bytes plus four per RawName element and two per unit of each other field;
        // e.g. a 10-element raw name, 10-unit relative name and name, 1-character version and
        // 5-character encoding give 1024 + 40 + 20 + 20 + 2 + 10 = 1116.
        var bytes = checked(checked(checked(checked(1024L + (entry.RawName.Length * 4L)) + (entry.RelativeName.Length * 2L) + (entry.Name.Length * 2L)) + ((entry.Identity?.Length ?? 0) * 2L) + (entry.Version.Length * 2L) + (entry.NameEncoding.Length * 2L)) + ((entry.IssueCode?.Length ?? 0) * 2L) + ExtraBytes(entry));
        if (!ancestry)
        {
            return bytes;
        }
        var depth = 0;
        for (var ancestor = entry.Ancestry; ancestor is not null; ancestor = ancestor.Parent)
        {
            // The chain is walked at most 257 steps; a 258th ancestor throws instead of being
            // counted.
            if (++depth > 257)
            {
                throw new IOException("The source read witness exceeds its depth limit.");
            }
            // Each ancestor adds 256 bytes plus two per unit of its relative name, identity and
            // version.
            bytes = checked(checked(checked(bytes + 256L) + (ancestor.RelativeName.Length * 2L)) + ((ancestor.Identity?.Length ?? 0) * 2L) + (ancestor.Version.Length * 2L));
        }
        return bytes;
    }

    internal static readonly Pool Working = new(4L * 1024 * 1024);
    internal static readonly Pool Frontier = new(2L * 1024 * 1024);
    internal static readonly Pool Writes = new(2L * 1024 * 1024);

    internal sealed class Pool(long limit)
    {
        private long _reserved;

        internal long Limit { get; } = limit;
        internal long ReservedBytes => Volatile.Read(ref _reserved);

        internal IDisposable Acquire(long bytes)
        {
            if (!TryAcquire(bytes, out var owner))
            {
                // Acquire fails at once rather than waiting for reserved bytes to be released.
                throw new IOException("The shared pending producer payload budget is in use. Wait before submitting more work.");
            }
            return owner!;
        }

        internal bool TryAcquire(long bytes, out IDisposable? owner)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(bytes);
            while (true)
            {
                var current = Volatile.Read(ref _reserved);
                // Subtraction rather than current + bytes, so a large request cannot overflow past Limit.
                if (bytes > Limit - current)
                {
                    // Example: a 2 MiB limit with 1.5 MiB reserved leaves 524,288 bytes, so a
                    // 600,000-byte request returns false without changing the count.
                    owner = null;
                    return false;
                }
                // Another thread changed _reserved between the read and this exchange; looping
                // rereads it so the limit check is repeated.
                if (Interlocked.CompareExchange(ref _reserved, current + bytes, current) != current)
                {
                    continue;
                }
                owner = new Owner(this, bytes);
                return true;
            }
        }

        private sealed class Owner(Pool pool, long bytes) : IDisposable
        {
            private readonly Pool _pool = pool;
            private readonly long _bytes = bytes;
            private int _released;

            public void Dispose()
            {
                // Only the first Dispose returns the bytes, so disposing a handle twice cannot
                // release its reservation twice.
                if (Interlocked.Exchange(ref _released, 1) is 0)
                {
                    Interlocked.Add(ref _pool._reserved, -_bytes);
                }
            }
        }
    }
}
