using LanteZo.Core.Resources;

namespace LanteZo.Core.Compare;

/// <summary>A run of adjacent byte offsets where the two files differ (past the shorter file's end, every offset differs).</summary>
public sealed record BinaryDiffRange(long Offset, long Length);

/// <summary>The byte comparison of two files: both lengths and the differing runs, in offset order.</summary>
public sealed record BinaryDiffResult(long LeftLength, long RightLength, IReadOnlyList<BinaryDiffRange> Ranges, bool RangesTruncated)
{
    /// <summary>True when the files hold the same bytes.</summary>
    public bool Equal => LeftLength == RightLength && Ranges.Count == 0;
}

/// <summary>Compares two contents byte by byte.</summary>
public static class BinaryDiff
{
    /// <summary>The most differing runs one comparison records; the scan stops at the next one.</summary>
    public const int MaxRanges = 10_000;

    private const int ChunkSize = 1 << 20;

    /// <summary>
    /// Reads both sources from the start and records every run of differing bytes.
    /// <paramref name="progress"/> is told how many bytes were compared after each chunk.
    /// </summary>
    public static BinaryDiffResult Compare(IContentSource left, IContentSource right, CancellationToken ct, Action<long>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        long leftLength = left.Length, rightLength = right.Length;
        long shorter = Math.Min(leftLength, rightLength), longer = Math.Max(leftLength, rightLength);
        var ranges = new List<BinaryDiffRange>();
        var truncated = false;
        long open = -1;
        var leftChunk = new byte[(int)Math.Min(ChunkSize, Math.Max(1, shorter))];
        var rightChunk = new byte[leftChunk.Length];

        // Starts a run at the offset; false once the run limit is reached.
        bool Open(long at)
        {
            if (ranges.Count == MaxRanges) { truncated = true; return false; }
            open = at;
            return true;
        }

        long offset = 0;
        while (offset < shorter && !truncated)
        {
            ct.ThrowIfCancellationRequested();
            var count = (int)Math.Min(leftChunk.Length, shorter - offset);
            Fill(left, offset, leftChunk.AsSpan(0, count));
            Fill(right, offset, rightChunk.AsSpan(0, count));
            ReadOnlySpan<byte> a = leftChunk.AsSpan(0, count), b = rightChunk.AsSpan(0, count);
            var i = 0;
            while (i < count)
            {
                if (open < 0)
                {
                    i += a[i..].CommonPrefixLength(b[i..]);
                    if (i < count && !Open(offset + i)) break;
                }
                else
                {
                    while (i < count && a[i] != b[i]) i++;
                    if (i < count)
                    {
                        ranges.Add(new BinaryDiffRange(open, offset + i - open));
                        open = -1;
                    }
                }
            }
            offset += count;
            progress?.Invoke(offset);
        }
        if (!truncated)
        {
            // The longer file's tail differs from the missing bytes of the shorter one.
            if (longer > shorter && open < 0) Open(shorter);
            if (open >= 0) ranges.Add(new BinaryDiffRange(open, longer - open));
            progress?.Invoke(longer);
        }
        return new BinaryDiffResult(leftLength, rightLength, ranges, truncated);
    }

    private static void Fill(IContentSource source, long offset, Span<byte> buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = source.Read(offset + read, buffer[read..]);
            if (count <= 0) throw new IOException(source.DisplayName + " ended while it was compared.");
            read += count;
        }
    }
}
