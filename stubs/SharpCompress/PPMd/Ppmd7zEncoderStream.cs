// Stand-in for a 7z PPMd encoder stream, which no served SharpCompress version (0.34.2 ... 1.0.0)
// has: their PpmdStream decodes 7z's PPMd (variant H) but refuses to compress it. Only the members
// the 7z writer calls are here. The model is PpmdModelH (stubs/SharpCompress/PPMd); the coder is
// 7z's range encoder, the mirror of the decoder that SharpCompress's PpmdStream reads with.

namespace LanteZo.Stubs.SharpCompress.PPMd;

/// <summary>
/// 7z's PPMd range encoder: a 64-bit low with carry propagation through a cached byte, and a
/// 32-bit range renormalised a byte at a time below 2^24. The stream is flushed with five shifts.
/// </summary>
internal sealed class Ppmd7zRangeEncoder(Stream output)
{
    private const uint TopValue = 1 << 24;
    private readonly byte[] pending = new byte[64 * 1024];
    private int filled;
    private ulong low;
    private uint range = 0xFFFFFFFF;
    private byte cache;
    private long cacheSize = 1;

    private void Put(byte value)
    {
        pending[filled++] = value;
        if (filled == pending.Length) Drain();
    }

    /// <summary>Hands the bytes coded so far to the output.</summary>
    internal void Drain()
    {
        output.Write(pending, 0, filled);
        filled = 0;
    }

    private void ShiftLow()
    {
        if ((uint)low < 0xFF000000u || (low >> 32) != 0)
        {
            byte temp = cache;
            do
            {
                Put((byte)(temp + (byte)(low >> 32)));
                temp = 0xFF;
            }
            while (--cacheSize != 0);
            cache = (byte)((uint)low >> 24);
        }
        cacheSize++;
        low = (uint)((uint)low << 8);
    }

    private void Normalize()
    {
        while (range < TopValue)
        {
            range <<= 8;
            ShiftLow();
        }
    }

    internal void Encode(uint start, uint size, uint total)
    {
        low += start * (range /= total);
        range *= size;
        Normalize();
    }

    internal void EncodeBit0(uint size0)
    {
        range = (range >> 14) * size0;
        Normalize();
    }

    internal void EncodeBit1(uint size0)
    {
        uint bound = (range >> 14) * size0;
        low += bound;
        range -= bound;
        Normalize();
    }

    /// <summary>Writes out the rest of the low end, then everything pending.</summary>
    internal void Flush()
    {
        for (int i = 0; i < 5; i++) ShiftLow();
        Drain();
    }
}

/// <summary>
/// Compresses what is written to it as one 7z PPMd coder stream of the given model order and
/// memory size (the coder's properties: the order byte, then the size as a little-endian uint32).
/// Disposing flushes the range coder; the output stream stays open.
/// </summary>
internal sealed class Ppmd7zEncoderStream : Stream
{
    private readonly PpmdModelH model = new();
    private readonly Ppmd7zRangeEncoder coder;
    private readonly CancellationToken ct;
    private long written;
    private bool disposed;

    public Ppmd7zEncoderStream(Stream output, int order, int memory, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(output);
        model.Init(order, memory);
        coder = new Ppmd7zRangeEncoder(output);
        this.ct = ct;
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        for (int i = 0; i < buffer.Length; i++)
        {
            if ((i & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();
            model.EncodeSymbol(coder, buffer[i]);
        }
        written += buffer.Length;
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    public override void WriteByte(byte value) => Write([value]);

    public override void Flush() => coder.Drain();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            coder.Flush();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !disposed;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => written; set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
