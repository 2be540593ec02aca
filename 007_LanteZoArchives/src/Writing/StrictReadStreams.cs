using System.IO.Compression;
using LanteZo.Core.Archives;
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.LZMA;
using SharpCompress.Compressors.PPMd;

namespace LanteZo.Archives.Writing;

/// <summary>
/// A decoder over exactly packedLength input bytes. The input is read forward only and never past
/// its extent; when the decoder ends, input it never asked for counts as trailing data and is
/// refused. Damaged data is reported as a malformed archive, and after any failure every read
/// throws.
/// </summary>
internal abstract class StrictDecoderStream : Stream
{
    private readonly CancellationToken ct;
    private Stream? decoder;
    private long produced;
    private bool ended, failed, disposed;

    private protected StrictDecoderStream(Stream input, long packedLength, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!input.CanRead || packedLength < 0)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The decoder input is invalid.");
        this.ct = ct;
        Input = new BoundedInput(input, packedLength, ct);
    }

    private protected BoundedInput Input { get; }

    /// <summary>Sets the decoder once the subclass has read what it needs of the input.</summary>
    private protected void Start(Stream decoder) => this.decoder = decoder;

    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ct.ThrowIfCancellationRequested();
        if (failed) throw Malformed(null);
        if (buffer.IsEmpty || ended) return 0;
        try
        {
            int read = decoder!.Read(buffer);
            if (read < 0 || read > buffer.Length) throw Malformed(null);
            if (read == 0)
            {
                if (!Input.AtEnd && Input.ReadByte() != -1) throw Malformed(null);
                ended = true;
                return 0;
            }
            produced += read;
            return read;
        }
        catch (ArchiveWriteException) { failed = true; throw; }
        catch (OperationCanceledException) { failed = true; throw; }
        catch (Exception e) when (e is InvalidDataException or IOException or InvalidOperationException or
            IndexOutOfRangeException or ArgumentException or SharpCompress.Common.SharpCompressException)
        {
            failed = true;
            throw Malformed(e);
        }
    }

    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int ReadByte()
    {
        Span<byte> one = stackalloc byte[1];
        return Read(one) == 0 ? -1 : one[0];
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            decoder?.Dispose();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => !disposed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => produced; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    private protected static ArchiveWriteException Malformed(Exception? inner) =>
        new(ArchiveWriteReason.MalformedArchive, "The compressed data is damaged or does not end where it should.", inner);

    /// <summary>At most length bytes of a shared input, read forward; it does not own the input.</summary>
    private protected sealed class BoundedInput(Stream input, long length, CancellationToken ct) : Stream
    {
        private long position;

        internal bool AtEnd => position == length;

        public override int Read(Span<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            int take = (int)Math.Min(buffer.Length, length - position);
            if (take <= 0) return 0;
            int read = input.Read(buffer[..take]);
            if (read <= 0 || read > take) throw Malformed(null);
            position += read;
            return read;
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Hands back bytes already read from the input before the rest of it, which it reads in gathered
    /// chunks: the BZip2 decoder asks for one byte at a time, and a job's input exchanges each read with the host.
    /// </summary>
    private protected sealed class Replayed(byte[] head, Stream rest) : Stream
    {
        private readonly byte[] gathered = new byte[ArchiveFormats.ByteCopyBuffer];
        private byte[] held = head;
        private int offset, count = head.Length;

        /// <summary>The bytes read from the input and not yet handed back.</summary>
        internal int Left => count - offset;

        public override int Read(Span<byte> buffer)
        {
            if (offset == count && !buffer.IsEmpty) (held, offset, count) = (gathered, 0, rest.Read(gathered));
            int take = Math.Min(buffer.Length, count - offset);
            held.AsSpan(offset, take).CopyTo(buffer);
            offset += take;
            return take;
        }

        public override int Read(byte[] buffer, int start, int count) => Read(buffer.AsSpan(start, count));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long value, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int start, int count) => throw new NotSupportedException();
    }
}

/// <summary>
/// Reads one BZip2 stream (no concatenated streams, no truncation). BlockSize is the digit of its
/// "BZh1".."BZh9" header. Given no length, the stream is the whole source from offset 0.
/// </summary>
internal sealed class StrictBzip2ReadStream : StrictDecoderStream
{
    private readonly Replayed replayed;

    internal StrictBzip2ReadStream(Stream source, CancellationToken ct)
        : this(source, WholeLength(source), ct)
    {
    }

    internal StrictBzip2ReadStream(Stream input, long packedLength, CancellationToken ct)
        : base(input, packedLength, ct)
    {
        byte[] head = new byte[4];
        if (packedLength < 14 || Input.ReadAtLeast(head, 4, throwOnEndOfStream: false) != 4 ||
            head[0] != (byte)'B' || head[1] != (byte)'Z' || head[2] != (byte)'h' || head[3] is < (byte)'1' or > (byte)'9')
            throw Malformed(null);
        BlockSize = (byte)(head[3] - '0');
        Start(BZip2Stream.Create(replayed = new Replayed(head, Input), SharpCompress.Compressors.CompressionMode.Decompress,
            decompressConcatenated: false, leaveOpen: true, tolerateTruncatedStream: false));
    }

    /// <summary>Bytes gathered from the input past the stream's end are trailing data, as bytes never read are.</summary>
    public override int Read(Span<byte> buffer)
    {
        int read = base.Read(buffer);
        if (read == 0 && !buffer.IsEmpty && replayed.Left != 0) throw Malformed(null);
        return read;
    }

    internal byte BlockSize { get; }

    private static long WholeLength(Stream source)
    {
        if (!source.CanSeek || source.Position != 0) throw Malformed(null);
        return source.Length;
    }
}

/// <summary>Reads exactly one LZMA or LZMA2 coder whose dictionary is within the given limit.</summary>
internal sealed class StrictLzmaReadStream : StrictDecoderStream
{
    internal StrictLzmaReadStream(Stream input, ReadOnlySpan<byte> properties, bool lzma2, long packedLength, long length,
        CancellationToken ct, long maximumDictionary)
        : base(input, packedLength, ct)
    {
        long dictionary;
        if (lzma2)
        {
            if (properties.Length != 1 || properties[0] > 40) throw Malformed(null);
            dictionary = properties[0] == 40 ? uint.MaxValue : (2L | (properties[0] & 1L)) << (properties[0] / 2 + 11);
        }
        else
        {
            if (properties.Length != 5 || properties[0] >= 225) throw Malformed(null);
            dictionary = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(properties[1..]);
        }
        if (dictionary > maximumDictionary || length < 0)
            throw new ArchiveWriteException(ArchiveWriteReason.LimitExceeded, "The LZMA dictionary exceeds this job's memory budget.");
        Start(LzmaStream.Create(properties.ToArray(), Input, packedLength, length, null, lzma2, true));
    }
}

/// <summary>Reads exactly one raw Deflate coder.</summary>
internal sealed class StrictDeflateReadStream : StrictDecoderStream
{
    internal StrictDeflateReadStream(Stream input, long packedLength, long length, CancellationToken ct)
        : base(input, packedLength, ct)
    {
        if (length < 0) throw Malformed(null);
        Start(new DeflateStream(Input, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true));
    }
}

/// <summary>Reads exactly one 7z PPMd (variant H) coder; its properties are the order and the model size.</summary>
internal sealed class StrictPpmdReadStream : StrictDecoderStream
{
    internal StrictPpmdReadStream(Stream input, byte[] properties, long packedLength, long length, CancellationToken ct)
        : base(input, packedLength, ct)
    {
        if (properties.Length != 5 || length < 0) throw Malformed(null);
        Start(new Counted(PpmdStream.Create(new PpmdProperties(properties), Input, false), length));
    }

    /// <summary>7z's PPMd data carries no end mark: the coder ends after the declared length.</summary>
    private sealed class Counted(Stream decoder, long length) : Stream
    {
        private long produced;

        public override int Read(Span<byte> buffer)
        {
            int take = (int)Math.Min(buffer.Length, length - produced);
            if (take == 0) return 0;
            int read = decoder.Read(buffer[..take]);
            if (read <= 0) throw Malformed(null);
            produced += read;
            return read;
        }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        protected override void Dispose(bool disposing)
        {
            if (disposing) decoder.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => produced; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

/// <summary>
/// Writes one BZip2 stream. The encoder packs 900 kB blocks, so only block size 9 can be written;
/// any other is refused rather than silently changed. Dispose ends the stream; after Abort it is
/// left unfinished. The encoder writes a few bytes at a time, so its output is gathered before it
/// reaches the stage (a stage proxy exchanges each write with the host).
/// </summary>
internal sealed class StrictBzip2WriteStream : Stream
{
    private readonly BZip2Stream encoder;
    private readonly BufferedStream gathered;
    private readonly CancellationToken ct;
    private long consumed;
    private bool aborted, disposed;

    internal StrictBzip2WriteStream(Stream output, byte blockSize, CancellationToken ct)
    {
        if (!output.CanWrite) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The BZip2 output is not writable.");
        if (blockSize != 9)
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature, "Only BZip2 block size 9 can be written.");
        this.ct = ct;
        gathered = new BufferedStream(output, ArchiveFormats.ByteCopyBuffer);
        encoder = BZip2Stream.Create(gathered, SharpCompress.Compressors.CompressionMode.Compress, decompressConcatenated: false, leaveOpen: true, tolerateTruncatedStream: false);
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ct.ThrowIfCancellationRequested();
        if (aborted) throw new InvalidOperationException("The BZip2 output was abandoned.");
        encoder.Write(buffer);
        consumed += buffer.Length;
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    /// <summary>Abandons the stream: it is never finished.</summary>
    internal void Abort() => aborted = true;

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            if (!aborted) { encoder.Dispose(); gathered.Flush(); }
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !disposed && !aborted;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => consumed; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
