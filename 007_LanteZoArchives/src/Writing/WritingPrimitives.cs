/*
 * Finds earlier byte runs that repeat each input position, using a byte-pair table and a hashed
 * binary search tree over a sliding buffer that holds up to 4 MiB of earlier input plus the
 * current unit. The constructor runs Reset; callers then call BeginUnit before each unit and
 * FindUnitFrame for each of its frames, or FindFrame for a one-frame unit. Every position's
 * matches are cached per unit, and SelectFrame points MatchesAt, PositionAt and RepeatLengthAt at
 * any searched frame. Positions are absolute stream offsets, turned into buffer indices by
 * subtracting bufferStart.
 */
namespace LanteZo.Archives.Writing;

using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Length in bytes and backward distance of one earlier run that repeats the current position.
/// </summary>
internal readonly record struct CabLzxMatch(ushort Length, int Offset);

internal sealed partial class CabLzxMatchFinder
{
    internal const int CacheEntries = 32;
    private readonly int unitBytes;
    private readonly byte[] data;
    /// <summary>
    /// One row of CacheEntries slots per unit position; counts says how many slots are filled.
    /// </summary>
    private readonly CabLzxMatch[] cache;
    private readonly byte[] counts;
    // The large search tables are reused for every frame of this finder.
    private readonly int[] root = new int[1 << 18], last2 = new int[1 << 16];
    /// <summary>
    /// Tree child links indexed by position &amp; mask; 1 &lt;&lt; 21 covers the largest window, so
    /// a slot is reused once its position falls a full window behind.
    /// </summary>
    private readonly int[] lower = new int[1 << 21], higher = new int[1 << 21];
    /// <summary>
    /// 257 slots: one length-2 report plus tree reports with strictly rising lengths from 3 to 257.
    /// </summary>
    private readonly CabLzxMatch[] foundBuffer = new CabLzxMatch[257];
    private readonly CabLzxMatch[] normalizedBuffer = new CabLzxMatch[257];
    private int mask;
    private int maxOffset;
    private int depth;
    private long bufferStart;
    private long bufferEnd;
    private long unitStart;
    private int frameLength;
    private int frameStart;
    private int frameCacheStart;

    internal CabLzxMatchFinder(int windowExponent, int depth, int unitFrames = 4)
    {
        if (unitFrames is not (2 or 4 or 8))
            throw new ArgumentOutOfRangeException(nameof(unitFrames));
        // Example: unitFrames 4 gives 131072 unit bytes, a data buffer of 4 MiB + 128 KiB and a
        // cache of 4194304 entries.
        unitBytes = unitFrames * 0x8000;
        data = new byte[0x40_0000 + unitBytes];
        cache = new CabLzxMatch[unitBytes * CacheEntries];
        counts = new byte[unitBytes];
        Reset(windowExponent, depth);
    }

    internal int MaxOffset => maxOffset;
    internal Action<int, int, int>? SearchVisitObserver { get; set; }

    internal void Reset(int windowExponent, int depth)
    {
        if (windowExponent is < 15 or > 21 || depth is < 1 or > 8192)
            throw new ArgumentOutOfRangeException(nameof(windowExponent));
        var window = 1 << windowExponent;
        mask = window - 1;
        // A window of 32768 (exponent 15) allows offsets up to 32764.
        maxOffset = window - 4;
        this.depth = depth;
        bufferStart = bufferEnd = unitStart = 0;
        frameLength = 0;
        // Filling with -1 forgets all earlier positions, so no match reaches back before the
        // reset.
        Array.Fill(root, -1);
        Array.Fill(last2, -1);
    }

    internal void FindFrame(ReadOnlySpan<byte> frame, CancellationToken ct = default)
    {
        BeginUnit();
        FindUnitFrame(frame, ct);
    }

    internal void BeginUnit()
    {
        // When another unit would not fit, the buffer slides: only the last window's worth is kept
        // and moved to the start of data, which is enough for any offset up to maxOffset.
        if (bufferEnd - bufferStart + unitBytes > data.Length)
        {
            var keep = (int)Math.Min(mask + 1L, bufferEnd - bufferStart);
            data.AsSpan((int)(bufferEnd - bufferStart) - keep, keep).CopyTo(data);
            bufferStart = bufferEnd - keep;
        }

        unitStart = bufferEnd;
    }

    // Copies one frame into the current unit and searches each of its positions.
    internal void FindUnitFrame(ReadOnlySpan<byte> frame, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // The int.MaxValue bound keeps absolute positions castable to int, since the search works
        // on int positions.
        if (frame.Length is < 1 or > 0x8000 || bufferEnd > int.MaxValue - 0x7FFF - frame.Length)
            throw new ArgumentOutOfRangeException(nameof(frame));
        var cacheStart0 = bufferEnd - unitStart;
        // The frame must fit in the unit's remaining cache rows: with 131072 unit bytes and 98304
        // already searched, a frame may be at most 32768 bytes.
        if (cacheStart0 < 0 || cacheStart0 > unitBytes - frame.Length)
            throw new ArgumentOutOfRangeException(nameof(frame));
        // The unit-aligned copy in BeginUnit must have made the frame fit.
        if (bufferEnd - bufferStart + frame.Length > data.Length)
            throw new InvalidOperationException("An LZX unit escaped its bounded buffer.");
        var positionIndex = (int)(bufferEnd - bufferStart);
        frame.CopyTo(data.AsSpan(positionIndex));

        var start = bufferEnd;
        bufferEnd += frame.Length;
        frameLength = frame.Length;
        frameStart = (int)start;
        frameCacheStart = (int)cacheStart0;
        var work = 0;
        for (var i = 0; i < frame.Length; i++)
        {
            if ((++work & 4095) == 0)
                ct.ThrowIfCancellationRequested();
            // frameEnd is the new bufferEnd, so no match runs past this frame's last byte; work is
            // shared with FindAt, so cancellation is checked about every 4096 steps.
            FindAt((int)start + i, (int)bufferEnd, frameCacheStart + i, ct, ref work);
        }
    }

    internal void SelectFrame(int unitOffset, int length)
    {
        if (unitOffset < 0 || length is < 1 or > 0x8000 ||
            unitOffset > unitBytes - length ||
            unitStart + unitOffset + length > bufferEnd)
        {
            throw new ArgumentOutOfRangeException(nameof(unitOffset));
        }

        // Only the view moves; the matches were cached when the frame was searched, which the
        // bufferEnd check requires.
        frameStart = checked((int)(unitStart + unitOffset));
        frameLength = length;
        frameCacheStart = unitOffset;
    }

    internal ReadOnlySpan<CabLzxMatch> MatchesAt(int frameIndex)
    {
        // The unsigned compare also rejects negative indices.
        if ((uint)frameIndex >= (uint)frameLength)
            throw new ArgumentOutOfRangeException(nameof(frameIndex));
        var index = frameCacheStart + frameIndex;
        return cache.AsSpan(index * CacheEntries, counts[index]);
    }

    internal int PositionAt(int frameIndex) => frameStart + frameIndex;

    // Verifies a cached source for a soft repeat at another frame position.
    internal int RepeatLengthAt(int frameIndex, int offset, int limit, CancellationToken ct)
    {
        var position = frameStart + frameIndex;
        // Rejects offsets beyond the window, before the stream start, or whose source has slid out
        // of the buffer; 0 means no repeat.
        if (offset < 1 || offset > maxOffset || offset > position || position - offset < bufferStart)
            return 0;

        return CommonLength(position, position - offset, limit, ct);
    }

    private byte At(int position) => data[(int)(position - bufferStart)];

    // Compares eight bytes at a time; the first differing byte decides.
    private int CommonLength(int first, int second, int limit, CancellationToken ct = default)
    {
        var firstIndex = (int)(first - bufferStart);
        var secondIndex = (int)(second - bufferStart);
        if (firstIndex < 0 || secondIndex < 0 || limit < 0 ||
            firstIndex > data.Length - limit || secondIndex > data.Length - limit)
        {
            throw new InvalidOperationException("An LZX match escaped its bounded buffer.");
        }

        // Runtime bounds checks for every eight bytes would negate the 8-byte
        // comparison's gain. The range was validated just above.
        ref var base0 = ref MemoryMarshal.GetArrayDataReference(data);
        var n = 0;
        while (n + 8 <= limit)
        {
            // XOR leaves zero bytes where the inputs agree, so in little-endian order the lowest
            // set bit lies in the first differing byte and TrailingZeroCount >> 3 gives its index.
            // Example: a first difference at byte 3 gives 24 to 31 trailing zeros, so the result
            // is n + 3.
            var x = Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref base0, firstIndex + n)) ^
                Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref base0, secondIndex + n));
            // Reversing on big-endian machines puts the first byte back in the low bits.
            if (!BitConverter.IsLittleEndian)
                x = BinaryPrimitives.ReverseEndianness(x);
            if (x != 0)
                return n + (BitOperations.TrailingZeroCount(x) >> 3);
            n += 8;
            // Cancellation is polled every 128 compared bytes.
            if ((n & 127) == 0)
                ct.ThrowIfCancellationRequested();
        }
        // The tail shorter than eight bytes is compared one byte at a time.
        while (n < limit && Unsafe.Add(ref base0, firstIndex + n) == Unsafe.Add(ref base0, secondIndex + n))
            n++;
        return n;
    }

    // Buffer indices, validated by the callers; same 8-byte compare skeleton.
    private int CommonLengthInBuffer(int firstIndex, int secondIndex, int limit)
    {
        // Unlike CommonLength, this has no range check or cancellation: FindAt passes a limit no
        // larger than the bytes left in the frame, and the candidate lies earlier in the buffer.
        ref var base0 = ref MemoryMarshal.GetArrayDataReference(data);
        int n = 0;
        for (; n + 8 <= limit; n += 8)
        {
            var x = Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref base0, firstIndex + n)) ^
                Unsafe.ReadUnaligned<ulong>(ref Unsafe.Add(ref base0, secondIndex + n));
            if (!BitConverter.IsLittleEndian)
                x = BinaryPrimitives.ReverseEndianness(x);
            if (x != 0)
                return n + (BitOperations.TrailingZeroCount(x) >> 3);
        }
        while (n < limit && Unsafe.Add(ref base0, firstIndex + n) == Unsafe.Add(ref base0, secondIndex + n))
            n++;
        return n;
    }

    private void SetLink(int index, bool high, int value)
    {
        if (high) higher[index] = value; else lower[index] = value;
    }

    /// <summary>
    /// Searches position p, updating the byte-pair table and the tree so later positions can find
    /// p, then caches p's reports at cacheIndex.
    /// </summary>
    private void FindAt(int p, int frameEnd, int cacheIndex, CancellationToken ct, ref int work)
    {
        // Collects matches into the local span and stores one trimmed result per position.
        var found = foundBuffer.AsSpan();
        var n = 0;
        var candidates = 0;
        var deepestOffset = 0;
        var bufferIndex = (int)(p - bufferStart);
        var first = data[bufferIndex];
        // A two-byte match comes straight from the last position with the same byte pair, without
        // walking the tree.
        if (frameEnd - p >= 2)
        {
            var digram = first | data[bufferIndex + 1] << 8;
            var previous = last2[digram];
            if (previous >= 0 && p - previous <= maxOffset)
                found[n++] = new((ushort)2, p - previous);
            last2[digram] = p;
        }
        if (frameEnd - p >= 3)
        {
            // Binary tree search rooted at a three-byte hash.
            var hash = ((first << 10 ^ data[bufferIndex + 1] << 5 ^
                data[bufferIndex + 2]) & (root.Length - 1));
            var position = root[hash];
            // p becomes the tree's new root; the walk below splits the old tree into p's lower
            // subtree and higher subtree.
            root[hash] = p;
            // low and high are the slots waiting for the next smaller and larger node; they start
            // as lower[p] and higher[p], chosen through wroteHigh false and wroteLow true.
            var low = p & mask;
            var high = low;
            var wroteHigh = false;
            var wroteLow = true;
            var minLength = 2; // only strictly longer matches are reported
            var remaining = depth;
            // Matches stop at 257 bytes or at the frame end.
            var limit = Math.Min(257, frameEnd - p);
            for (; ; )
            {
                if ((++work & 4095) == 0)
                    ct.ThrowIfCancellationRequested();
                // The walk ends at an empty link, at a node farther than maxOffset, or after depth
                // nodes; both waiting slots are then closed with -1.
                if (position < 0 || p - position > maxOffset || remaining-- == 0)
                {
                    SetLink(low, wroteHigh, -1);
                    SetLink(high, wroteLow, -1);
                    break;
                }

                var length = CommonLengthInBuffer((int)(position - bufferStart), bufferIndex, limit);
                var distance = p - position;
                candidates++;
                deepestOffset = Math.Max(deepestOffset, distance);
                // Reports keep strictly rising lengths; a candidate of equal length but nearer
                // distance replaces the last report.
                if (length > minLength)
                {
                    found[n++] = new((ushort)length, distance);
                    minLength = length;
                }
                else if (length == minLength && n != 0 && distance < found[n - 1].Offset)
                {
                    found[n - 1] = new((ushort)length, distance);
                }

                // A full-length match cannot be ordered against p, so p takes over that node's
                // children and the old node drops out of the tree.
                if (length == limit)
                {
                    SetLink(low, wroteHigh, lower[position & mask]);
                    SetLink(high, wroteLow, higher[position & mask]);
                    break;
                }

                // The first differing byte decides the side: a smaller candidate is linked into
                // the lower slot and the search continues into its higher child, and the reverse
                // for a larger one.
                if (At(position + length) < data[bufferIndex + length])
                {
                    SetLink(low, wroteHigh, position);
                    low = position & mask;
                    wroteHigh = true;
                    position = higher[low];
                }
                else
                {
                    SetLink(high, wroteLow, position);
                    high = position & mask;
                    wroteLow = false;
                    position = lower[high];
                }
            }
        }

        // The observer gets the position, how many tree nodes were compared and the largest
        // distance among them.
        SearchVisitObserver?.Invoke(p, candidates, deepestOffset);
        // Zero or one report is stored directly; more go through NormalizeReports into the
        // position's row of CacheEntries slots, and its returned count is kept as a byte.
        if (n == 0) { counts[cacheIndex] = 0; return; }
        if (n == 1) { cache[cacheIndex * CacheEntries] = found[0]; counts[cacheIndex] = 1; return; }
        counts[cacheIndex] = (byte)NormalizeReports(
            found[..n], normalizedBuffer, cache.AsSpan(cacheIndex * CacheEntries, CacheEntries));
    }
}
