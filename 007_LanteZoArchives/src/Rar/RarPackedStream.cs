/*
 * Reads one member's packed bytes as a forward-only stream over the segment list, in order, across
 * the volume streams. _segment and _offset mark the read position, and each Read call serves bytes
 * from one segment at most.
 */
namespace LanteZo.Archives.Rar;

/// <summary>
/// The packed bytes of one member, presented as a single continuous stream
/// across whatever volumes they span.
/// </summary>
internal sealed class RarPackedStream(IReadOnlyList<Stream> volumes, IReadOnlyList<RarSegment> segments) : Stream
{
    private int _segment;
    private long _offset;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override int Read(byte[] buffer, int offset, int count) =>
        Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        while (!buffer.IsEmpty && _segment < segments.Count)
        {
            var segment = segments[_segment];
            long remaining = segment.Length - _offset;
            // Empty or fully read segments are stepped over.
            if (remaining <= 0)
            {
                _segment++;
                _offset = 0;
                continue;
            }

            var volume = volumes[segment.Volume];
            // The volume is repositioned before each read, so where it was left doesn't matter.
            volume.Position = segment.Offset + _offset;
            int read = volume.Read(buffer[..(int)Math.Min(buffer.Length, remaining)]);
            // A volume ending inside a segment is reported as truncated data, not as a normal end.
            if (read <= 0) throw RarData.Truncated();
            _offset += read;
            // Returns after one volume read; the Stream contract lets callers loop for more.
            return read;
        }
        // Zero only when the buffer is empty or all segments are consumed.
        return 0;
    }

    public override void Flush()
    {
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
