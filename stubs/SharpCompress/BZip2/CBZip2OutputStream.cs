// Stand-in for SharpCompress's CBZip2OutputStream, which no served SharpCompress version
// (0.34.2 ... 1.0.0) makes public; its public BZip2Stream writes only 900 kB blocks. Only the
// constructor and the writes the 7z codec encoder calls are here. The compressing is handed on to
// SharpZipLib's public BZip2OutputStream, which takes the block size.
using ICSharpCode.SharpZipLib.BZip2;

namespace LanteZo.Stubs.SharpCompress.BZip2;

/// <summary>
/// Writes one bzip2 stream with blocks of <c>blockSize</c> × 100 kB (1 to 9) into the output;
/// disposing ends the stream and, unless <c>leaveOpen</c>, closes the output.
/// </summary>
internal sealed class CBZip2OutputStream : Stream
{
    private readonly BZip2OutputStream encoder;
    private bool disposed;

    public CBZip2OutputStream(Stream output, int blockSize, bool leaveOpen)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentOutOfRangeException.ThrowIfLessThan(blockSize, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(blockSize, 9);
        encoder = new BZip2OutputStream(output, blockSize) { IsStreamOwner = !leaveOpen };
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        encoder.Write(buffer, offset, count);
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        encoder.Write(buffer);
    }

    public override void WriteByte(byte value)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        encoder.WriteByte(value);
    }

    public override void Flush() { }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            encoder.Dispose();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !disposed;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
