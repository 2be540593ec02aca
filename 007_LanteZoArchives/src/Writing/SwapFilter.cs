using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// 7z's byte-swap filter (SWAP2, SWAP4): every whole group of 2 or 4 bytes is reversed, and the
/// bytes of a last partial group pass unchanged. Encoding and decoding are the same operation.
/// An encoder wraps the stream it writes into, a decoder the stream it reads from; disposing
/// this filter writes any held bytes (when encoding) and disposes the wrapped stream.
/// </summary>
internal sealed class SwapFilter : Stream
{
    private readonly bool encoder;
    private readonly Stream inner;
    private readonly int width;
    private readonly byte[] held;
    private int heldCount;
    private byte[] buffer = new byte[64 * 1024];
    private int bufferStart, ready, filled;
    private bool innerEnded, disposed;

    public SwapFilter(bool isEncoder, Stream baseStream, int width)
    {
        ArgumentNullException.ThrowIfNull(baseStream);
        if (width is not (2 or 4))
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedOptions, "The swap filter groups 2 or 4 bytes.");
        encoder = isEncoder;
        inner = baseStream;
        this.width = width;
        held = new byte[width];
    }

    public override void Write(ReadOnlySpan<byte> data)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!encoder) throw new NotSupportedException();
        while (!data.IsEmpty)
        {
            if (heldCount > 0 || data.Length < width)
            {
                int take = Math.Min(width - heldCount, data.Length);
                data[..take].CopyTo(held.AsSpan(heldCount));
                heldCount += take;
                data = data[take..];
                if (heldCount == width)
                {
                    held.AsSpan().Reverse();
                    inner.Write(held);
                    heldCount = 0;
                }
                continue;
            }
            int whole = Math.Min(data.Length - data.Length % width, buffer.Length);
            data[..whole].CopyTo(buffer);
            Swap(buffer.AsSpan(0, whole));
            inner.Write(buffer, 0, whole);
            data = data[whole..];
        }
    }

    public override void Write(byte[] data, int offset, int count) => Write(data.AsSpan(offset, count));

    public override int Read(Span<byte> destination)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (encoder) throw new NotSupportedException();
        if (destination.IsEmpty) return 0;
        if (bufferStart == ready)
        {
            // A partial group left from the last refill moves to the front and waits for the
            // rest of its bytes; it stays unswapped only once the input has ended.
            int left = filled - ready;
            buffer.AsSpan(ready, left).CopyTo(buffer);
            filled = left;
            bufferStart = ready = 0;
            while (!innerEnded && filled < width)
            {
                int read = inner.Read(buffer, filled, buffer.Length - filled);
                if (read == 0) innerEnded = true;
                filled += read;
            }
            int whole = filled - filled % width;
            Swap(buffer.AsSpan(0, whole));
            ready = innerEnded ? filled : whole;
            if (ready == 0) return 0;
        }
        int count = Math.Min(destination.Length, ready - bufferStart);
        buffer.AsSpan(bufferStart, count).CopyTo(destination);
        bufferStart += count;
        return count;
    }

    public override int Read(byte[] data, int offset, int count) => Read(data.AsSpan(offset, count));

    private void Swap(Span<byte> bytes)
    {
        for (int i = 0; i + width <= bytes.Length; i += width) bytes.Slice(i, width).Reverse();
    }

    public override void Flush() => inner.Flush();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            try
            {
                if (encoder && heldCount > 0) inner.Write(held, 0, heldCount);
            }
            finally
            {
                inner.Dispose();
                buffer = [];
            }
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => !disposed && !encoder;
    public override bool CanSeek => false;
    public override bool CanWrite => !disposed && encoder;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
