using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Content;

/// <summary>
/// Reads a content source in fixed pages and keeps the most recent ones, so a viewer redrawing the
/// same region reads the source once. <see cref="TryRead"/> never waits: it answers from the cache
/// and loads what is missing in the background (on the source's device queue when one is given),
/// raising <see cref="PageLoaded"/> when it arrives. The reader owns the source and disposes it.
/// </summary>
public sealed class PagedReader : IDisposable
{
    public const int PageSize = 64 * 1024;

    private readonly IContentSource _source;
    private readonly DeviceIoScheduler? _io;
    private readonly string? _deviceKey;
    private readonly int _maxPages;
    private readonly object _gate = new();
    private readonly LinkedList<(long Index, byte[] Bytes, int Count)> _pages = new();
    private readonly HashSet<long> _loading = [];
    private int _generation;
    private bool _disposed;

    public PagedReader(IContentSource source, DeviceIoScheduler? io = null, string? deviceKey = null)
        : this(source, 64, io, deviceKey) { }

    /// <param name="cachedPages">How many pages are kept.</param>
    public PagedReader(IContentSource source, int cachedPages, DeviceIoScheduler? io, string? deviceKey = null)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        ArgumentOutOfRangeException.ThrowIfLessThan(cachedPages, 1);
        _maxPages = cachedPages;
        _io = io;
        _deviceKey = deviceKey;
        Length = source.Length;
        Revision = source.GetRevision();
    }

    /// <summary>Raised (on a worker thread) when a page asked for by <see cref="TryRead"/> has loaded.</summary>
    public event Action? PageLoaded;

    public long Length { get; private set; }

    /// <summary>The source's revision when the cache was filled.</summary>
    public ContentRevision? Revision { get; private set; }

    /// <summary>Why the last read failed, or null.</summary>
    public string? ReadError { get; private set; }

    /// <summary>Reads at <paramref name="offset"/>, loading pages as needed; returns how many bytes were read.</summary>
    public int Read(long offset, Span<byte> buffer) => Read(offset, buffer, CancellationToken.None);

    public int Read(long offset, Span<byte> buffer, CancellationToken ct)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        var done = 0;
        while (done < buffer.Length && offset + done < Length)
        {
            ct.ThrowIfCancellationRequested();
            var index = (offset + done) / PageSize;
            var page = GetOrLoad(index);
            if (page is null) break;
            var within = (int)(offset + done - index * PageSize);
            var available = page.Value.Count - within;
            if (available <= 0) break;
            var count = Math.Min(available, buffer.Length - done);
            page.Value.Bytes.AsSpan(within, count).CopyTo(buffer[done..]);
            done += count;
        }
        return done;
    }

    /// <summary>Copies what the cache holds; false when some page is missing (it is then loaded in the background).</summary>
    public bool TryRead(long offset, Span<byte> buffer, out int read)
    {
        read = 0;
        while (read < buffer.Length && offset + read < Length)
        {
            var index = (offset + read) / PageSize;
            (long Index, byte[] Bytes, int Count)? page;
            lock (_gate) page = Find(index);
            if (page is null) { LoadInBackground(index); return false; }
            var within = (int)(offset + read - index * PageSize);
            var count = Math.Min(page.Value.Count - within, buffer.Length - read);
            if (count <= 0) break;
            page.Value.Bytes.AsSpan(within, count).CopyTo(buffer[read..]);
            read += count;
        }
        return true;
    }

    /// <summary>Runs <paramref name="action"/> with the source while no page is read from it.</summary>
    public void WithSource(Action<IContentSource> action)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            action(_source);
        }
    }

    /// <summary>Drops the cache when the source's length or revision changed; returns whether it did.</summary>
    public bool Refresh()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var length = _source.Length;
            var revision = _source.GetRevision();
            if (length == Length && revision == Revision && revision is not null) return false;
            Length = length;
            Revision = revision;
            Clear();
            return true;
        }
    }

    /// <summary>Drops every cached page; the next reads go to the source.</summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            Length = _source.Length;
            Revision = _source.GetRevision();
            Clear();
        }
    }

    private void Clear()
    {
        _pages.Clear();
        _loading.Clear();
        _generation++;
        ReadError = null;
    }

    private (long Index, byte[] Bytes, int Count)? Find(long index)
    {
        for (var node = _pages.First; node is not null; node = node.Next)
            if (node.Value.Index == index)
            {
                _pages.Remove(node);
                _pages.AddFirst(node);
                return node.Value;
            }
        return null;
    }

    private (long Index, byte[] Bytes, int Count)? GetOrLoad(long index)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (Find(index) is { } cached) return cached;
            var bytes = new byte[PageSize];
            int count;
            try { count = ReadPage(index, bytes); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                ReadError = error.Message;
                return null;
            }
            var page = (index, bytes, count);
            Store(page);
            return page;
        }
    }

    /// <summary>Fills one page from the source; a short count means the source ended.</summary>
    private int ReadPage(long index, byte[] bytes)
    {
        var offset = index * PageSize;
        var want = (int)Math.Min(PageSize, Math.Max(0, Length - offset));
        var count = 0;
        while (count < want)
        {
            var read = _source.Read(offset + count, bytes.AsSpan(count, want - count));
            if (read <= 0) break;
            count += read;
        }
        return count;
    }

    private void Store((long Index, byte[] Bytes, int Count) page)
    {
        _pages.AddFirst(page);
        while (_pages.Count > _maxPages) _pages.RemoveLast();
    }

    private void LoadInBackground(long index)
    {
        int generation;
        lock (_gate)
        {
            if (_disposed || !_loading.Add(index)) return;
            generation = _generation;
        }
        int Load(CancellationToken _)
        {
            lock (_gate)
            {
                if (_disposed || generation != _generation) return 0;
                try
                {
                    var bytes = new byte[PageSize];
                    var count = ReadPage(index, bytes);
                    if (Find(index) is null) Store((index, bytes, count));
                    ReadError = null;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { ReadError = error.Message; }
                finally { _loading.Remove(index); }
            }
            PageLoaded?.Invoke();
            return 0;
        }
        if (_io is not null && _deviceKey is not null) _ = _io.Run(_deviceKey, IoPriority.UserActive, Load);
        else _ = Task.Run(() => Load(CancellationToken.None));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _pages.Clear();
        }
        _source.Dispose();
    }
}
