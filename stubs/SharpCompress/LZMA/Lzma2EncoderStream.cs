// Stand-in for SharpCompress's Lzma2EncoderStream, which no served SharpCompress version
// (0.34.2 ... 1.0.0) makes public (LzmaStream.Create(properties, isLzma2: true, ...) is not
// implemented there). Only the members the 7z writers call are here. Each LZMA2 chunk is compressed
// by SharpCompress's public LZMA encoder (LzmaStream) as a chunk that resets dictionary, state and
// properties; a chunk that does not shrink is stored as an uncompressed chunk.
using System.Buffers.Binary;
using SharpCompress.Compressors.LZMA;

namespace LanteZo.Stubs.SharpCompress.LZMA;

/// <summary>
/// Writes an LZMA2 stream into <c>output</c>: data written is cut into chunks of at most 64 KiB,
/// each chunk coded alone, and disposing writes the last chunk and the end mark (a zero byte).
/// The output stream stays open.
/// </summary>
internal sealed class Lzma2EncoderStream : Stream
{
    private const int ChunkBytes = 1 << 16;
    // lc = 3, lp = 0, pb = 2: (pb * 5 + lp) * 9 + lc.
    private const byte LzmaProperties = 93;

    private readonly Stream output;
    private readonly int dictionaryBytes;
    private readonly int fastBytes;
    private readonly byte[] chunk = new byte[ChunkBytes];
    private readonly MemoryStream packed = new();
    private int filled;
    private bool disposed;

    public Lzma2EncoderStream(Stream output, int dictionaryBytes, int fastBytes)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentOutOfRangeException.ThrowIfLessThan(dictionaryBytes, 4096);
        this.output = output;
        this.dictionaryBytes = dictionaryBytes;
        this.fastBytes = fastBytes;
        Properties = [DictionaryByte(dictionaryBytes)];
    }

    /// <summary>The 7z coder property of LZMA2: one byte naming the dictionary size.</summary>
    public byte[] Properties { get; }

    /// <summary>The smallest dictionary byte whose size, (2 | (b &amp; 1)) &lt;&lt; (b / 2 + 11), holds <paramref name="bytes"/>.</summary>
    private static byte DictionaryByte(int bytes)
    {
        for (byte b = 0; b < 40; b++)
            if (((long)(2 | (b & 1)) << (b / 2 + 11)) >= bytes) return b;
        return 40;
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        while (!buffer.IsEmpty)
        {
            int take = Math.Min(buffer.Length, ChunkBytes - filled);
            buffer[..take].CopyTo(chunk.AsSpan(filled));
            filled += take;
            buffer = buffer[take..];
            if (filled == ChunkBytes) WriteChunk();
        }
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    /// <summary>
    /// One chunk: control 0xE0 (dictionary, state and properties reset), the unpacked and packed
    /// sizes less one, the properties byte and the LZMA data; or, when that is no smaller, control
    /// 0x01 (uncompressed, dictionary reset) with the bytes as they are.
    /// </summary>
    private void WriteChunk()
    {
        if (filled == 0) return;
        packed.SetLength(0);
        using (var encoder = LzmaStream.Create(new LzmaEncoderProperties(false, dictionaryBytes, fastBytes), false, packed))
            encoder.Write(chunk, 0, filled);
        Span<byte> header = stackalloc byte[6];
        if (packed.Length < filled && packed.Length <= ChunkBytes)
        {
            int unpacked = filled - 1, size = (int)packed.Length - 1;
            header[0] = (byte)(0xE0 | unpacked >> 16);
            BinaryPrimitives.WriteUInt16BigEndian(header[1..], (ushort)unpacked);
            BinaryPrimitives.WriteUInt16BigEndian(header[3..], (ushort)size);
            header[5] = LzmaProperties;
            output.Write(header);
            output.Write(packed.GetBuffer(), 0, (int)packed.Length);
        }
        else
        {
            header[0] = 0x01;
            BinaryPrimitives.WriteUInt16BigEndian(header[1..], (ushort)(filled - 1));
            output.Write(header[..3]);
            output.Write(chunk, 0, filled);
        }
        filled = 0;
    }

    public override void Flush() => output.Flush();

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            WriteChunk();
            output.WriteByte(0);
            disposed = true;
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
