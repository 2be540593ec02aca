using LanteZo.Core.Resources;

namespace LanteZo.Recovery;

/// <summary>
/// The bytes of one recovered item, read from its image: resident bytes as they are, extents in
/// file order, compressed units inflated. Where other data, a bad read or nothing stands now, and
/// past what the file system vouches for, it reads zeros, so nothing of another file leaks in. A
/// compressed unit that no longer decodes throws <see cref="RecoveryDataException"/>.
/// </summary>
internal sealed class RecoveryContent(IBlockSource source, RecoveryItem item, Action? release) : IContentSource
{
    private byte[]? _unit;
    private int _unitIndex = -1;

    public string DisplayName => item.Name;
    public long Length => Math.Max(0, item.Size);
    public bool CanSeek => true;
    public string? LocalPath => null;

    /// <summary>The item's bytes as the scan found them: its length, fixed for as long as it is open.</summary>
    public ContentRevision? GetRevision() => new ContentRevision(Length, 0, null);

    public int Read(long offset, Span<byte> buffer)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (offset >= Length || buffer.IsEmpty) return 0;
        var count = (int)Math.Min(buffer.Length, Length - offset);
        buffer = buffer[..count];
        if (item.Resident is { } resident)
        {
            buffer.Clear();
            if (offset < resident.Length) resident.AsSpan((int)offset, (int)Math.Min(count, resident.Length - offset)).CopyTo(buffer);
        }
        else if (item.Compressed is { } layout) ReadCompressed(layout, offset, buffer);
        else ReadExtents(offset, buffer);
        // Past the valid length the file system never wrote the bytes it would hand back.
        if (item.ValidLength < offset + count)
            buffer[(int)Math.Max(0, item.ValidLength - offset)..].Clear();
        return count;
    }

    private void ReadExtents(long offset, Span<byte> buffer)
    {
        buffer.Clear();
        long at = 0;
        foreach (var extent in item.Extents)
        {
            var end = at + extent.Length;
            if (end > offset && at < offset + buffer.Length)
            {
                var from = Math.Max(at, offset);
                var to = Math.Min(end, offset + buffer.Length);
                if (extent.State is ExtentState.Live or ExtentState.Free)
                    source.ReadPadded(extent.Offset + (from - at), buffer.Slice((int)(from - offset), (int)(to - from)));
            }
            at = end;
            if (at >= offset + buffer.Length) break;
        }
    }

    private void ReadCompressed(CompressedLayout layout, long offset, Span<byte> buffer)
    {
        var done = 0;
        while (done < buffer.Length)
        {
            var position = offset + done;
            var index = (int)(position / layout.UnitBytes);
            var within = (int)(position % layout.UnitBytes);
            var take = Math.Min(buffer.Length - done, layout.UnitBytes - within);
            if (index >= layout.Units.Count) { buffer[done..].Clear(); break; }
            Unit(layout, index).AsSpan(within, take).CopyTo(buffer[done..]);
            done += take;
        }
    }

    private byte[] Unit(CompressedLayout layout, int index)
    {
        if (_unitIndex == index && _unit is not null) return _unit;
        var unit = new byte[layout.UnitBytes];
        var entry = layout.Units[index];
        if (!entry.Lost && entry.Kind != CompressedUnitKind.Sparse)
        {
            var raw = new byte[entry.Pieces.Sum(p => p.Length)];
            var at = 0;
            foreach (var (pieceOffset, length) in entry.Pieces)
            {
                source.ReadPadded(pieceOffset, raw.AsSpan(at, (int)length));
                at += (int)length;
            }
            if (entry.Kind == CompressedUnitKind.Stored) raw.AsSpan(0, Math.Min(raw.Length, unit.Length)).CopyTo(unit);
            else
            {
                try { Lznt1.Decompress(raw, unit); }
                catch (InvalidDataException error)
                {
                    throw new RecoveryDataException($"Compression unit {index + 1} of {item.Name} no longer decodes; other data may have been written over it.", error);
                }
            }
        }
        _unitIndex = index;
        return _unit = unit;
    }

    public void Dispose() => release?.Invoke();
}
