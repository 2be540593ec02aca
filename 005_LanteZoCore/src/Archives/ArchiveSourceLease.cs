/*
 * Lets several leases share one path and an optional owner through a reference-counted Source. The
 * public constructors start the count at 1, each Retain adds a lease over the same Source, and
 * each Dispose removes one. The owner is disposed when the last reference is released.
 */
using LanteZo.Core.FileSystem;
namespace LanteZo.Core.Archives;

public sealed class ArchiveSourceLease : IDisposable
{
    private Source? _source;

    public string Path { get; }

    // The observation receipt of the snapshot this lease retains; a lease
    // built without one answers null.
    internal OutputEfsObservation.Receipt? Origin =>
        (Volatile.Read(ref _source) ?? throw new ObjectDisposedException(nameof(ArchiveSourceLease))).Origin;

    public ArchiveSourceLease(string path, IDisposable? owner = null)
        : this(path, owner, null)
    {
    }

    internal ArchiveSourceLease(
        string path, IDisposable? owner, OutputEfsObservation.Receipt? origin)
    {
        Path = path;
        _source = new Source(path, owner, origin);
    }

    /// <summary>
    /// Used only by Retain, so the new lease shares the existing Source and its count.
    /// </summary>
    private ArchiveSourceLease(Source source)
    {
        Path = source.Path;
        _source = source;
    }

    public ArchiveSourceLease Retain()
    {
        Source? source = Volatile.Read(ref _source);
        if (source is null)
        {
            throw new ObjectDisposedException(nameof(ArchiveSourceLease));
        }

        source.Retain();
        return new ArchiveSourceLease(source);
    }

    public void Dispose()
    {
        // Exchange clears the field before releasing, so a second Dispose of the same lease finds
        // null and releases nothing.
        Interlocked.Exchange(ref _source, null)?.Release();
    }

    private sealed class Source
    {
        private IDisposable? _owner;
        /// <summary>
        /// Starts at 1 for the lease that creates the Source.
        /// </summary>
        private int _references;

        public Source(string path, IDisposable? owner, OutputEfsObservation.Receipt? origin)
        {
            _owner = owner;
            _references = 1;
            Path = path;
            Origin = origin;
        }

        public string Path { get; }

        public OutputEfsObservation.Receipt? Origin { get; }

        public void Retain()
        {
            int observed;
            do
            {
                observed = Volatile.Read(ref _references);
                // A count of zero means the owner has already been disposed, so it cannot be
                // revived.
                if (observed == 0)
                {
                    throw new ObjectDisposedException(nameof(ArchiveSourceLease));
                }
            }
            while (Interlocked.CompareExchange(ref _references, observed + 1, observed) != observed);
        }

        public void Release()
        {
            // For example, a lease and one retained copy give a count of 2: the first Dispose
            // leaves 1, and the second reaches 0 and disposes the owner.
            if (Interlocked.Decrement(ref _references) == 0)
            {
                _owner?.Dispose();
            }
        }
    }
}
