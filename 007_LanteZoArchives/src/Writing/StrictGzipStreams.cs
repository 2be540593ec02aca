/*
 * Reads and writes single-member gzip files in a narrow form whose header a rewrite can repeat.
 * The reader checks the fixed header, then seeks to the source's last 8 bytes to read the trailer
 * up front. After that it inflates only the bytes between header and trailer through a bounded
 * Section. It keeps a running CRC-32 and byte count, and compares them with the trailer when the
 * inflater reports the end. The writer emits the matching header, deflates through a DeflateStream
 * that leaves the output open, and appends the trailer only when it is disposed without Abort.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Reads exactly one gzip member that fills the whole source from offset 0: a plain 10-byte header
/// (deflate, no flags, no time stamp), the deflate data and the 8-byte trailer at the source's
/// end. Only the extra-flags and operating-system bytes may vary; they are kept so a rewrite can
/// repeat them. At the end the CRC-32 and length in the trailer must match what was decoded.
/// </summary>
internal sealed class StrictGzipReadStream : Stream
{
    private readonly Stream source;
    private readonly DeflateStream inflater;
    private readonly CancellationToken ct;
    /// <summary>
    /// Both values are read from the trailer in the constructor. expectedLength is the content
    /// length modulo 2^32, which is how gzip stores it.
    /// </summary>
    private readonly uint expectedCrc, expectedLength;
    private ArchiveCrc32 crc;
    private long produced;
    /// <summary>
    /// Once failed is set, every later Read throws. Once ended is set, later reads return 0 without
    /// touching the inflater again.
    /// </summary>
    private bool ended, failed, disposed;

    internal StrictGzipReadStream(Stream source, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // 18 bytes is the 10-byte header plus the 8-byte trailer, with no deflate data between
        // them. The source must start at position 0 because the header is read from there.
        if (!source.CanRead || !source.CanSeek || source.Position != 0 || source.Length < 18)
            throw Invalid("The gzip source is not a complete single gzip member.");
        this.source = source;
        this.ct = ct;
        Span<byte> header = stackalloc byte[10];
        source.ReadExactly(header);
        if (header[0] != 0x1f || header[1] != 0x8b || header[2] != 8)
            throw Invalid("The source is not a deflate gzip stream.");
        // header[3] is the flag byte and bytes 4 to 7 hold the time stamp. A non-zero value in
        // either would carry data the writer never produces, so it is refused as unsupported
        // rather than as malformed.
        if (header[3] != 0 || BinaryPrimitives.ReadUInt32LittleEndian(header[4..]) != 0)
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                "The gzip header carries a name, comment, extra field, checksum or time stamp that a rewrite cannot keep.");
        ExtraFlags = header[8];
        OperatingSystem = header[9];
        // The trailer is taken to be the source's last 8 bytes, and the deflate data is everything
        // from offset 10 up to that point.
        long dataEnd = source.Length - 8;
        Span<byte> trailer = stackalloc byte[8];
        source.Position = dataEnd;
        source.ReadExactly(trailer);
        expectedCrc = BinaryPrimitives.ReadUInt32LittleEndian(trailer);
        expectedLength = BinaryPrimitives.ReadUInt32LittleEndian(trailer[4..]);
        // The position is set back after the trailer is read, although Section also positions the
        // source itself on every read.
        source.Position = 10;
        // The inflater owns the Section, but Section never disposes the source, so disposing this
        // reader leaves the caller's stream open.
        inflater = new DeflateStream(new Section(source, 10, dataEnd - 10), CompressionMode.Decompress, leaveOpen: false);
    }

    internal byte ExtraFlags { get; }
    internal byte OperatingSystem { get; }

    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ct.ThrowIfCancellationRequested();
        if (failed) throw Invalid("The gzip stream failed earlier.");
        if (buffer.IsEmpty || ended) return 0;
        try
        {
            int read = inflater.Read(buffer);
            // A zero from the inflater means the deflate data has ended. Only then are the CRC and
            // the low 32 bits of the count checked, so a mismatch surfaces on the read that would
            // otherwise have returned end of stream.
            if (read == 0)
            {
                if (crc.Value != expectedCrc || (uint)produced != expectedLength)
                    throw Invalid("The gzip trailer does not match the decoded data.");
                ended = true;
                return 0;
            }
            // Only the bytes actually produced, buffer[..read], go into the CRC and the count.
            crc.Append(buffer[..read]);
            produced += read;
            return read;
        }
        catch (InvalidDataException e)
        {
            // Damaged deflate data, which DeflateStream reports as InvalidDataException, becomes a
            // malformed-archive error. Any other exception also marks the stream failed but passes
            // through unchanged.
            failed = true;
            throw new ArchiveWriteException(ArchiveWriteReason.MalformedArchive, "The gzip data is damaged.", e);
        }
        catch
        {
            failed = true;
            throw;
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
            inflater.Dispose();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => !disposed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    /// <summary>
    /// Position reports how many decoded bytes have been produced so far, not a place in the
    /// source.
    /// </summary>
    public override long Position { get => produced; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    private static ArchiveWriteException Invalid(string message) => new(ArchiveWriteReason.MalformedArchive, message);

    /// <summary>The deflate data between the header and the trailer; it does not own the source.</summary>
    private sealed class Section(Stream source, long offset, long length) : Stream
    {
        private long position;

        public override int Read(Span<byte> buffer)
        {
            // take is capped by what is left of the section, so the inflater never reads into the
            // trailer. For example, with length 100 and position 96, a 4096-byte request reads at
            // most 4 bytes.
            int take = (int)Math.Min(buffer.Length, length - position);
            if (take <= 0) return 0;
            // The source is repositioned before each read, so if anything else moves it in
            // between, this section is not shifted.
            source.Position = offset + position;
            int read = source.Read(buffer[..take]);
            // A source that has become shorter than it was when the constructor measured it ends
            // early here, and that is reported as a changed source.
            if (read <= 0) throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged, "The gzip source ended early.");
            position += read;
            return read;
        }

        public override int Read(byte[] buffer, int start, int count) => Read(buffer.AsSpan(start, count));
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long value, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int start, int count) => throw new NotSupportedException();
    }
}

/// <summary>
/// Writes one gzip member in the form StrictGzipReadStream reads: a 10-byte header without flags
/// or time stamp, whose extra-flags byte follows the level (2 smallest, 4 fastest, 0 otherwise)
/// and whose system byte is the one given, then the deflate data and the trailer. Dispose writes
/// the trailer; after Abort it is left out, so an abandoned output is never a complete member.
/// </summary>
internal sealed class StrictGzipWriteStream : Stream
{
    private readonly Stream output;
    private readonly DeflateStream deflater;
    private ArchiveCrc32 crc;
    private long consumed;
    private bool aborted, disposed;

    internal StrictGzipWriteStream(Stream output, CompressionLevel level, byte operatingSystem)
    {
        if (!output.CanWrite) throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest, "The gzip output is not writable.");
        this.output = output;
        byte extraFlags = level switch
        {
            CompressionLevel.SmallestSize => 2,
            CompressionLevel.Fastest => 4,
            _ => 0,
        };
        // The header is written before the deflater exists, so it goes straight to output ahead of
        // the compressed data. Its flags and time stamp are zero, which StrictGzipReadStream
        // requires.
        output.Write([0x1f, 0x8b, 8, 0, 0, 0, 0, 0, extraFlags, operatingSystem]);
        // leaveOpen keeps output usable after the deflater is disposed, and Dispose relies on that
        // to write the trailer.
        deflater = new DeflateStream(output, level, leaveOpen: true);
    }

    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (aborted) throw new InvalidOperationException("The gzip output was abandoned.");
        // The CRC and the count cover the uncompressed bytes handed in, which is what the trailer
        // records.
        deflater.Write(buffer);
        crc.Append(buffer);
        consumed += buffer.Length;
    }

    public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

    /// <summary>Abandons the member: its trailer is never written.</summary>
    internal void Abort() => aborted = true;

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            // The deflater is disposed even when the output was aborted, which finishes its
            // compressed data. An abandoned output therefore holds the header and the deflate data
            // but no trailer.
            deflater.Dispose();
            if (aborted)
            {
                base.Dispose(disposing);
                return;
            }
            Span<byte> trailer = stackalloc byte[8];
            BinaryPrimitives.WriteUInt32LittleEndian(trailer, crc.Value);
            // Only the low 32 bits of the count are stored; for example, a count of 4,294,967,297
            // bytes is written as 1.
            BinaryPrimitives.WriteUInt32LittleEndian(trailer[4..], (uint)consumed);
            output.Write(trailer);
            // Flushing here pushes the finished member to the underlying stream before Dispose
            // returns.
            output.Flush();
        }
        base.Dispose(disposing);
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !disposed && !aborted;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => consumed; set => throw new NotSupportedException(); }
    /// <summary>
    /// Flush pushes out pending deflate output but never writes the trailer; only Dispose does
    /// that.
    /// </summary>
    public override void Flush() => deflater.Flush();
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
