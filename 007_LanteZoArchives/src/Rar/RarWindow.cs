namespace LanteZo.Archives.Rar;

/// <summary>
/// The sliding decompression window: a power-of-two ring of at most 1 GiB holding
/// every byte the LZ engine has produced since the start of the solid run, with the
/// filtered output handed out through a small side buffer.
/// <para>
/// Decoders write one byte at a time (<see cref="Put"/>) or repeat earlier data
/// (<see cref="Copy"/>), and <see cref="ReadOutput"/> copies a contiguous run of the
/// ring's "committed but not yet consumed" region in one go. The ring starts small and
/// doubles on demand (bounded by the dictionary size), so a member advertising a large
/// dictionary but holding little data only pays for what it actually uses.
/// </para>
/// </summary>
internal sealed class RarWindow : IDisposable
{
    /// <summary>How much output the LZ engines are willing to have buffered before cooperating with the filter loop.</summary>
    private const int SoftTarget = 1 << 20;
    /// <summary>1 GiB of window — the hard ceiling that keeps a hostile header's dictionary value from asking for more.</summary>
    private const long MaxWindowBytes = 1L << 30;

    private byte[] _buffer;
    /// <summary>
    /// Ring lengths are always powers of two, so "position &amp; _mask" maps an absolute position
    /// to its slot.
    /// </summary>
    private int _mask;
    /// <summary>
    /// _written and _read are absolute positions in the solid run, not ring offsets; _read never
    /// passes _written, and the gap between them must fit in the ring.
    /// </summary>
    private long _written;
    private long _read;
    private readonly long _dictionary;
    private readonly long _maxCapacity;

    private readonly List<RarFilter> _filters = [];
    private byte[] _scratchA = [];
    private byte[] _scratchB = [];
    /// <summary>
    /// The filtered block still being handed out, from _filteredPos up to _filteredLength; its
    /// bytes sit just before _read.
    /// </summary>
    private byte[]? _filtered;
    private int _filteredPos;
    private int _filteredLength;
    /// <summary>
    /// Summed over the whole run and held under 1 GiB in ApplyFilters.
    /// </summary>
    private long _filterWork;
    private bool _disposed;

    /// <summary>
    /// <paramref name="dictionary"/> is what the archive advertises; the ring's maximum
    /// is that rounded up to a power of two (at least 8 MiB) and clamped to
    /// <see cref="MaxWindowBytes"/>. The ring starts at <paramref name="expectedBytes"/>
    /// rounded up to a power of two (between 256 KiB and 8 MiB) and doubles in
    /// <see cref="EnsureRoom"/> as the decoder needs the room.
    /// </summary>
    public RarWindow(long dictionary, long expectedBytes)
    {
        if (dictionary <= 0)
        {
            throw RarData.Corrupt("dictionary size");
        }

        _dictionary = dictionary;
        // Example: a 3 MiB dictionary rounds to 4 MiB and is raised to 8 MiB; a 1.5 GiB one rounds
        // to 2 GiB and is clamped to 1 GiB.
        var ceiling = RoundUpToPowerOfTwo(Math.Max(dictionary, 256 * 1024));
        ceiling = Math.Max(ceiling, 8 * 1024 * 1024);
        _maxCapacity = Math.Min(ceiling, MaxWindowBytes);
        // Example: 300 KB expected starts a 512 KiB ring, and zero or negative starts 256 KiB.
        // Since _maxCapacity is at least 8 MiB, the outer clamp's bounds are always in order.
        var initial = Math.Clamp(RoundUpToPowerOfTwo(Math.Clamp(expectedBytes, 256 * 1024, 8 * 1024 * 1024)), 256 * 1024, _maxCapacity);
        _buffer = new byte[initial];
        _mask = _buffer.Length - 1;
    }

    /// <summary>Whether any filter is still queued.</summary>
    internal bool HasPendingFilters => _filters.Count != 0;

    /// <summary>Total bytes the LZ engines have produced since the start of the solid run (including whatever the filters haven't let out yet).</summary>
    public long Written => _written;

    /// <summary>Bytes already handed out to the output stream so far.</summary>
    public long Read => _read;

    /// <summary>Bytes of filter work done so far in this run.</summary>
    public long FilterWorkBytes => _filterWork;

    /// <summary>Whether there's room in the window for more output without evicting anything unread, with a small additional slack.</summary>
    public bool HasRoom => (_written - _read) + 8 * 1024 <= _maxCapacity;

    /// <summary>
    /// Whether the LZ engine should produce more output before the next drain cycle: there's room in the window, and either the backlog is still under
    /// <see cref="SoftTarget"/> or a filter's source range isn't committed yet — a filter needs those bytes whole before it can run.
    /// </summary>
    public bool ShouldDecode => HasRoom && (_written - _read < SoftTarget || FilterBlocksOutput);

    /// <summary>Whether the oldest pending filter's block has been reached by the reader but isn't fully committed in the window yet.</summary>
    private bool FilterBlocksOutput =>
        _filters.Count > 0 && _filters[0].Start <= _read && _filters[0].Start + _filters[0].Length > _written;

    /// <summary>Appends one decoded byte.</summary>
    public void Put(byte value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Grows when unread bytes fill the ring, and also before the first overwrite while growth
        // is still allowed, so older history stays reachable by later matches until the ring
        // reaches its cap.
        if (_written - _read >= _buffer.Length || _written >= _buffer.Length && _buffer.Length < _maxCapacity)
        {
            EnsureRoom(1);
        }

        _buffer[(int)(_written & _mask)] = value;
        _written++;
    }

    /// <summary>Repeats <paramref name="length"/> bytes from <paramref name="distance"/> bytes back (where it wraps into previously decoded data, which is exactly the LZ format's promise).</summary>
    public void Copy(int length, long distance)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (length is <= 0 or > 8192)
        {
            throw RarData.Corrupt("match length");
        }

        if (distance <= 0 || distance > _written)
        {
            throw RarData.Corrupt("match distance before the start of the data");
        }

        if (distance > _dictionary)
        {
            // A match may reach back only as far as the declared dictionary, even
            // while the ring still holds older bytes from the run.
            throw RarData.Corrupt("match distance beyond the archive's dictionary");
        }

        // Grow first, since the distance check below compares against the ring size after any
        // growth.
        EnsureRoom(length);
        if (distance > _buffer.Length)
        {
            // The ring is capped below the distance this match reaches back.
            throw RarData.Unsupported($"it needs a decompression window over {MaxWindowBytes >> 20} MiB");
        }

        // Both offsets are taken before _written moves on.
        var to = (int)(_written & _mask);
        var from = (int)((_written - distance) & _mask);
        _written += length;
        // A match that doesn't overlap where it lands (the common case) and never wraps
        // the ring is a single block copy.
        if (distance >= length && from + length <= _buffer.Length && to + length <= _buffer.Length)
        {
            _buffer.AsSpan(from, length).CopyTo(_buffer.AsSpan(to, length));
        }
        else
        {
            // Byte by byte, so a source byte may be one written earlier in this loop: distance 2
            // and length 6 after "ab" yield "ababab". A block copy would not repeat the pattern.
            for (var i = 0; i < length; i++)
            {
                _buffer[to] = _buffer[from];
                to = (to + 1) & _mask;
                from = (from + 1) & _mask;
            }
        }
    }

    /// <summary>
    /// Queues a decoded filter for bytes not yet decoded. If it covers exactly the previous filter's block the two are kept in order as a chain;
    /// one that otherwise overlaps the previous filter's block is rejected as corrupt, and an empty one is ignored.
    /// </summary>
    public void AddFilter(RarFilter filter)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_filters.Count >= 8192)
        {
            throw RarData.Corrupt("too many filters");
        }

        if (filter.Length is < 0 or > 4 * 1024 * 1024)
        {
            throw RarData.Corrupt("filter block size");
        }

        // A filter applies to bytes not yet decoded, never to ones already in the ring.
        if (filter.Start < _written)
        {
            throw RarData.Corrupt("filter block before the decoder's position");
        }

        if (filter.Type is RarFilterType.Delta or RarFilterType.Audio)
        {
            var channels = filter.Channels;
            if (channels is < 1 or > 1024)
            {
                throw RarData.Corrupt("filter channel count");
            }
        }

        if (filter.Type == RarFilterType.Rgb)
        {
            if (filter.Width is < 3 || filter.Width > filter.Length || filter.PosR is < 0 or > 2)
            {
                throw RarData.Corrupt("RGB filter geometry");
            }
        }

        // Queued blocks stay sorted by start and disjoint apart from identical chains, so checking
        // the last one is enough. Empty filters still get this check before being dropped.
        if (_filters.Count > 0)
        {
            var last = _filters[^1];
            if (!(filter.Start == last.Start && filter.Length == last.Length) && filter.Start < last.Start + last.Length)
            {
                throw RarData.Corrupt("overlapping filter blocks");
            }
        }

        if (filter.Length == 0)
        {
            // An empty block filters nothing.
            return;
        }

        _filters.Add(filter);
    }

    /// <summary>
    /// Discards queued filters whose block starts at or past <paramref name="end"/>.
    /// </summary>
    public void DropFiltersFrom(long end) => _filters.RemoveAll(filter => filter.Start >= end);

    /// <summary>True if a queued filter block crosses <paramref name="end"/>.</summary>
    public bool FilterStraddles(long end) => _filters.Exists(filter => filter.Start < end && filter.Start + filter.Length > end);

    /// <summary>
    /// Moves up to <paramref name="destination"/>'s length bytes from the window to it,
    /// stopping when the destination is full, when <paramref name="end"/> (the
    /// current member's end) is reached, or when a pending filter's source range isn't
    /// fully in the window yet — unfiltered output is limited to a pending filter's
    /// block start, so a filter only ever runs once its whole source range is in
    /// the window. Returns the byte count copied.
    /// </summary>
    public int ReadOutput(Span<byte> destination, long end, long memberStart, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var count = 0;
        while (count < destination.Length)
        {
            // Filtered bytes cover the positions just before _read, so they go out before any ring
            // data.
            if (_filtered is not null)
            {
                var available = Math.Min(destination.Length - count, _filteredLength - _filteredPos);
                _filtered.AsSpan(_filteredPos, available).CopyTo(destination[count..]);
                _filteredPos += available;
                count += available;
                if (_filteredPos == _filteredLength)
                {
                    _filtered = null;
                }

                continue;
            }

            var limit = Math.Min(end, _written);
            // Unfiltered output stops at a filter's start, so _read meets it there.
            var startsNextFilter = _filters.Count > 0 && _filters[0].Start <= _read;
            if (startsNextFilter)
            {
                var filter = _filters[0];
                if (filter.Start + filter.Length > _written)
                {
                    break; // its source bytes aren't all here yet
                }

                if (filter.Start + filter.Length > end)
                {
                    throw RarData.Corrupt("filter block past the end of the member");
                }

                // Afterwards _read is past the block and the loop drains _filtered.
                ApplyFilters(memberStart, ct);
                continue;
            }

            if (_filters.Count > 0)
            {
                // Bytes from a filter's start onward go out only after filtering.
                limit = Math.Min(limit, _filters[0].Start);
            }

            var available64 = limit - _read;
            if (available64 <= 0)
            {
                break;
            }

            // The ring's committed-but-unconsumed region is [_read, limit), possibly
            // wrapping the ring's end once, so one or two contiguous-run copies suffice.
            var ringCount = (int)Math.Min(available64, destination.Length - count);
            var physical = (int)(_read & _mask);
            var first = Math.Min(ringCount, _buffer.Length - physical);
            _buffer.AsSpan(physical, first).CopyTo(destination[count..]);
            if (ringCount > first)
            {
                _buffer.AsSpan(0, ringCount - first).CopyTo(destination[(count + first)..]);
            }

            _read += ringCount;
            count += ringCount;
        }

        return count;
    }

    /// <summary>True while there are filtered bytes waiting to be copied out.</summary>
    public bool HasFilteredOutput => _filtered is not null;

    /// <summary>
    /// Runs the pending filter chain that starts at <c>_filters[0].Start</c> — every
    /// queued filter over exactly the same block, applied in order. The block is
    /// copied out of the ring, filtered and buffered for deferred copy.
    /// </summary>
    private void ApplyFilters(long memberStart, CancellationToken ct)
    {
        var head = _filters[0];
        var size = head.Length;
        var workCost = 0L;
        foreach (var filter in _filters)
        {
            ct.ThrowIfCancellationRequested();
            if (filter.Start != head.Start)
            {
                break;
            }

            if (filter.Length != size)
            {
                throw RarData.Corrupt("chained filters of different sizes");
            }

            // checked, and the total filter work of the run is capped at 1 GiB.
            workCost = checked(workCost + filter.Length);
            // Compares against the remaining budget instead of adding to _filterWork, so the sum
            // cannot overflow. Example: two chained 4 MiB filters cost 8 MiB.
            if (workCost > MaxWindowBytes - _filterWork)
            {
                throw RarData.Unsupported("the solid run exceeds the 1 GiB filter-work limit");
            }
        }

        // Work is charged only once the whole chain has passed the checks.
        _filterWork += workCost;
        EnsureScratch(ref _scratchA, size);
        CopyOut(head.Start, size, _scratchA);
        var data = _scratchA;
        do
        {
            ct.ThrowIfCancellationRequested();
            // Each filter leaves the queue as it runs.
            _filters.RemoveAt(0);
            // The filter's position is its offset within the member, not within the solid run.
            var position = head.Start - memberStart;
            // Apply gets whichever scratch array is not the current input.
            data = ReferenceEquals(data, _scratchA)
                ? RarFilters.Apply(head, data, size, position, ref _scratchB)
                : RarFilters.Apply(head, data, size, position, ref _scratchA);
            if (_filters.Count == 0 || _filters[0].Start != head.Start)
            {
                break;
            }

            head = _filters[0];
        } while (head.Length == size);

        if (_filters.Count > 0 && _filters[0].Start == head.Start)
        {
            // A filter over the same block start has a different length.
            throw RarData.Corrupt("chained filters of different sizes");
        }

        // The filtered copy replaces the block's ring bytes, so reading resumes after the block.
        _read = head.Start + size;
        _filtered = data;
        _filteredPos = 0;
        _filteredLength = size;
        if (size == 0)
        {
            // Nothing to hand out for an empty block.
            _filtered = null;
        }
    }

    private void CopyOut(long position, int length, byte[] target)
    {
        var physical = (int)(position & _mask);
        var first = Math.Min(length, _buffer.Length - physical);
        _buffer.AsSpan(physical, first).CopyTo(target);
        if (length > first)
        {
            _buffer.AsSpan(0, length - first).CopyTo(target.AsSpan(first));
        }
    }

    private static void EnsureScratch(ref byte[] scratch, int length)
    {
        if (scratch.Length < length)
        {
            // Example: a 1 MiB scratch asked for 1.5 MiB becomes 2 MiB, and requests past 4 MiB
            // get exactly the requested length. Old contents are not carried over.
            var larger = new byte[Math.Max(length, Math.Min(scratch.Length * 2, 4 * 1024 * 1024))];
            // Cleared before it is dropped so decoded bytes do not linger in the discarded array.
            Array.Clear(scratch);
            scratch = larger;
        }
    }

    /// <summary>Doubles the ring (up to the cap) until there's room for <paramref name="count"/> more bytes, moving the live data to its positions in the new ring.</summary>
    private void EnsureRoom(int count)
    {
        var needed = _written + count - _read;
        // Keeps the whole history in the ring until the cap, not just the unread bytes. Example:
        // with a 256 KiB ring, 256 KiB written, 200 KiB read and count 1, required is 256 KiB + 1,
        // so the ring doubles to 512 KiB.
        var required = Math.Max(needed, Math.Min(_written + count, _maxCapacity));
        if (required <= _buffer.Length)
        {
            return;
        }

        // Once the unread bytes plus count pass the cap, no ring size can hold them.
        if (needed > _maxCapacity)
        {
            // More unconsumed live data than the window cap allows.
            throw RarData.Corrupt("decoded data the window cannot hold");
        }

        var capacity = (long)_buffer.Length;
        while (capacity < required)
        {
            capacity *= 2;
        }

        capacity = Math.Min(capacity, _maxCapacity);
        var larger = new byte[capacity];
        // Only the last _buffer.Length bytes are still in the old ring.
        var liveFrom = Math.Max(0, _written - _buffer.Length);
        var newMask = larger.Length - 1;
        for (var position = liveFrom; position < _written;)
        {
            // Each copy stops at either ring's wrap.
            var from = (int)(position & _mask);
            // Each byte keeps its absolute position, taken modulo the new size, so the same mask
            // rule finds it after growth.
            var to = (int)(position & newMask);
            var chunk = (int)Math.Min(_written - position, Math.Min(_buffer.Length - from, larger.Length - to));
            _buffer.AsSpan(from, chunk).CopyTo(larger.AsSpan(to, chunk));
            position += chunk;
        }

        // Decoded data is wiped from the old array before it is dropped.
        Array.Clear(_buffer);
        _buffer = larger;
        _mask = newMask;
    }

    private static long RoundUpToPowerOfTwo(long value)
    {
        long result = 1;
        // Stopping at 2^62 keeps the shift clear of the sign bit; zero or negative input returns
        // 1.
        while (result < value && result < (1L << 62))
        {
            result <<= 1;
        }

        return result;
    }

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Array.Clear(_buffer); // decoded data
        Array.Clear(_scratchA);
        Array.Clear(_scratchB);
        if (_filtered is not null)
        {
            Array.Clear(_filtered);
        }

        _buffer = _scratchA = _scratchB = [];
        _filtered = null;
        _filters.Clear();
        _written = _read = _filterWork = 0;
        _filteredPos = _filteredLength = 0;
        _mask = 0;
    }
}
