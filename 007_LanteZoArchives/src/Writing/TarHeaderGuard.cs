using System.Formats.Tar;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Bounds what the platform TAR decoder may read between two returned entries: the returned
/// entry's data rounded up to whole blocks, plus at most maximumHeaderBytes of headers (extended
/// headers included) before the next entry. Reading more is refused as over the limit, so a
/// decoder cannot be led through unbounded metadata. Returned must be called with each entry.
/// </summary>
internal sealed class TarHeaderGuard(Stream input, int maximumHeaderBytes) : Stream
{
    private long sinceReturned;
    private long allowance = maximumHeaderBytes;

    /// <summary>Starts the allowance for the entry just returned and the headers after it.</summary>
    internal void Returned(TarEntry entry)
    {
        sinceReturned = 0;
        allowance = checked((entry.Length + 511) / 512 * 512 + maximumHeaderBytes);
    }

    public override int Read(Span<byte> buffer)
    {
        long left = allowance - sinceReturned;
        if (left <= 0 && !buffer.IsEmpty)
            throw new ArchiveWriteException(ArchiveWriteReason.LimitExceeded,
                "The TAR decoder read more header data than the catalog allows.");
        int read = input.Read(buffer[..(int)Math.Min(buffer.Length, left)]);
        sinceReturned += read;
        return read;
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
