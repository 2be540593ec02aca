/*
 * Checks and re-streams a single Zstandard frame on the read side, and produces one on the write
 * side, under fixed size, window and expansion caps. On the read path, ZstdFrameHeader.Read parses
 * the magic, descriptor, window byte and content size. StrictZstdReadStream then stacks
 * BufferedInput, which limits reads to the declared physical length and requires the source to end
 * there, FramedInput, which replays the header and walks each block header, the checksum and the
 * end of input, and the SharpCompress decoder on top, in that order. Each layer latches a failure
 * flag so a refused frame cannot be read further. On the write path, StrictZstdWriteStream
 * configures a compressor, reads back its options, and routes its output through OutputGate into
 * the stage, which stops passing bytes after a failure or cancellation.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Core.Archives;
using SharpCompress.Compressors;
using SharpCompress.Compressors.ZStandard;
using SharpCompress.Compressors.ZStandard.Unsafe;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Recognises and bounds one standard final Zstandard frame before any backend reads its
/// attacker-controlled frame header. Zstd exposes neither timestamp nor any other entry
/// identity, so this container never invents metadata.
/// </summary>
internal sealed class ZstdFrameHeader
{
    /// <summary>
    /// Raw header bytes as read: magic, descriptor, optional window byte and content-size field, at
    /// most 14 bytes because dictionary IDs are refused, which fits FramedInput's 18-byte replay
    /// buffer.
    /// </summary>
    private readonly byte[] bytes;

    internal ReadOnlySpan<byte> Bytes => bytes;
    /// <summary>
    /// True when descriptor bit 2 is set; FramedInput then expects a 4-byte footer after the last
    /// block.
    /// </summary>
    internal bool Checksum { get; }
    /// <summary>
    /// Window size in bytes, equal to the content size for single-segment frames; FramedInput uses
    /// it to bound each block size.
    /// </summary>
    internal ulong WindowSize { get; }
    /// <summary>
    /// Decoded content size, or null when the frame leaves it unstated; the read stream compares it
    /// with the bytes actually produced at the end.
    /// </summary>
    internal ulong? ContentSize { get; }

    private ZstdFrameHeader(byte[] bytes, bool checksum, ulong window, ulong? content)
    {
        this.bytes = bytes;
        Checksum = checksum;
        WindowSize = window;
        ContentSize = content;
    }

    /// <summary>
    /// Consumes exactly the frame header and leaves the source at the first block header; a short
    /// read surfaces as EndOfStreamException from ReadExactly and becomes an InvalidDeclaredInput
    /// refusal.
    /// </summary>
    internal static ZstdFrameHeader Read(Stream source, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        try
        {
            // Four magic bytes plus the frame header descriptor are read together, since every
            // accepted frame has both.
            Span<byte> magic = stackalloc byte[5];
            source.ReadExactly(magic);
            uint value = BinaryPrimitives.ReadUInt32LittleEndian(magic);
            // 0x184D2A50 to 0x184D2A5F is the skippable-frame magic range of the Zstandard format;
            // such frames are refused as unsupported rather than invalid.
            if(value is >= 0x184D2A50 and <= 0x184D2A5F)
                throw Unsupported("Skippable Zstandard frames are not writable.");
            if(value != 0xFD2FB528)
                throw Invalid();

            // Descriptor bits are: 7-6 content-size flag, 5 single segment, 4 unused, 3 reserved,
            // 2 checksum, 1-0 dictionary ID flag. A set reserved bit is malformed.
            byte descriptor = magic[4];
            if((descriptor & 0x08) != 0)
                throw Invalid();
            // Mask 0x13 covers the unused bit 4 and both dictionary-ID bits, so any dictionary ID
            // field is refused.
            if((descriptor & 0x13) != 0)
                throw Unsupported("Zstandard dictionary fields or unknown header extensions are not writable.");

            bool single = (descriptor & 0x20) != 0;
            int contentCode = descriptor >> 6;
            // Flag 0 gives no field, or one byte when single segment; flags 1, 2 and 3 give 2, 4
            // and 8 bytes. E.g. descriptor 0xA4 has flag 2, single segment and checksum set: width
            // 4, header 5+0+4 = 9 bytes.
            int contentWidth = contentCode == 0 ? (single ? 1 : 0) : 1 << contentCode;
            // Header length is magic plus descriptor, one window byte unless single segment, then
            // the content-size field.
            byte[] frame = new byte[5 + (single ? 0 : 1) + contentWidth];
            magic.CopyTo(frame);
            source.ReadExactly(frame.AsSpan(5));

            // The content-size field follows the window byte, or directly follows the descriptor
            // in single-segment frames.
            int offset = single ? 5 : 6;
            // The two-byte form is stored minus 256, so 0x0000 means 256 and 0xFFFF means 65791.
            ulong? content = contentWidth switch
            {
                0 => null,
                1 => frame[offset],
                2 => (ulong)BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(offset)) + 256UL,
                4 => BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(offset)),
                8 => BinaryPrimitives.ReadUInt64LittleEndian(frame.AsSpan(offset)),
                _ => throw Invalid()
            };
            // A null content size compares false here, so frames without a stated size pass and
            // are bounded later while decoding.
            if(content > 85899345920UL)
                throw Limit();

            ulong window;
            // Single-segment frames carry no window byte and the window is the whole content;
            // content is non-null here because the width is at least one byte.
            if(single)
                window = content!.Value;
            else
            {
                // Top five bits of the window byte give the exponent over 2^10, low three bits add
                // eighths. E.g. 0x5B gives exponent 21 (2097152) plus 3 × 262144, so 2883584
                // bytes.
                byte descriptorByte = frame[5];
                int exponent = 10 + (descriptorByte >> 3);
                window = (ulong)(1L << exponent);
                window += window / 8UL * (uint)(descriptorByte & 7);
            }

            // No external window cap is disclosed to this strict producer. Reject extreme
            // implicit decoder work, but do not label a valid long-distance Zstd form unsupported.
            if(window > (ulong)(64 * 1024 * 1024))
                throw Limit();
            // The 64 MiB cap above equals 2^26, the same bound the decoder is given as
            // windowLogMax; the checksum flag comes from descriptor bit 2.
            return new ZstdFrameHeader(frame, (descriptor & 0x04) != 0, window, content);
        }
        catch(EndOfStreamException e)
        {
            // ReadExactly reports a truncated header this way; the cause is kept on the refusal.
            throw Invalid(e);
        }
    }

    /// <summary>
    /// Shared refusal for malformed, truncated or overlong input, used by the header parser and
    /// both read layers.
    /// </summary>
    internal static ArchiveWriteException Invalid(Exception? cause = null)
        => cause is null
            ? new ArchiveWriteException(ArchiveWriteReason.InvalidDeclaredInput,
                "The Zstandard frame is incomplete, damaged, or has trailing data.")
            : new ArchiveWriteException(ArchiveWriteReason.InvalidDeclaredInput,
                "The Zstandard frame is incomplete, damaged, or has trailing data.", cause);

    /// <summary>
    /// Refusal for exceeding a size, window or output-expansion cap; the write stream uses it for
    /// its input-length cap too.
    /// </summary>
    internal static ArchiveWriteException Limit()
        => new(ArchiveWriteReason.ResourceLimitExceeded,
            "The Zstandard window, size or expansion exceeds the archive writing limit.");

    /// <summary>
    /// Refusal for well-formed frames that use header features this code does not handle.
    /// </summary>
    private static ArchiveWriteException Unsupported(string message)
        => new(ArchiveWriteReason.UnsupportedWriteOption, message);
}

/// <summary>
/// Reads exactly one standard frame from an owned stage. The RFC 8478 block state machine
/// catches reserved blocks, every malformed descriptor, frame padding and trailing bytes;
/// Zstandard supplies all block mathematics and the content-size oracle after the original
/// input has been frozen to the stage.
/// </summary>
internal sealed class StrictZstdReadStream : Stream
{
    /// <summary>
    /// Bottom layer: the caller's stream limited to physicalLength bytes.
    /// </summary>
    private readonly BufferedInput buffered;
    /// <summary>
    /// Middle layer: checks block structure and forwards the frame bytes unchanged to the decoder.
    /// </summary>
    private readonly FramedInput framed;
    /// <summary>
    /// Top layer producing decompressed bytes; it reads from framed only.
    /// </summary>
    private readonly DecompressionStream decoder;
    private readonly CancellationToken ct;
    /// <summary>
    /// Declared compressed size; bounds FramedInput's consumption and scales the expansion cap in
    /// Read.
    /// </summary>
    private readonly long physicalLength;
    /// <summary>
    /// Decompressed bytes returned so far; reported as Position and matched against the declared
    /// content size at the end.
    /// </summary>
    private long produced;
    /// <summary>
    /// Latched by any exception in Read, so later calls throw Invalid rather than reading on.
    /// </summary>
    private bool failed;
    private bool disposed;
    /// <summary>
    /// Set once a zero-byte decoder read coincides with a complete, size-matching frame; later
    /// reads return 0.
    /// </summary>
    private bool ended;

    internal ZstdFrameHeader Header { get; }

    /// <summary>
    /// Takes the length from a seekable source that must start at position 0.
    /// </summary>
    internal StrictZstdReadStream(Stream source, CancellationToken ct)
        : this(source, ReviewedLength(source), ct)
    {
    }

    private static long ReviewedLength(Stream source)
    {
        // A non-seekable source or one already advanced is refused, because source.Length must
        // describe exactly the bytes still to be read.
        if(!source.CanSeek || source.Position != 0)
            throw ZstdFrameHeader.Invalid();
        return source.Length;
    }

    /// <summary>
    /// Builds the layers bottom-up and parses the header before the decoder exists, so header
    /// refusals surface from the constructor.
    /// </summary>
    internal StrictZstdReadStream(Stream source, long physicalLength, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // 9 bytes is the smallest accepted form: a 6-byte header with no content-size field plus
        // one 3-byte last-block header.
        if(!source.CanRead || physicalLength < 9 || physicalLength > 85899345920L)
            throw ZstdFrameHeader.Invalid();
        this.ct = ct;
        this.physicalLength = physicalLength;
        buffered = new BufferedInput(source, physicalLength, ct);
        try
        {
            // Reads through buffered, so the header bytes count toward the physical length and
            // FramedInput starts at the first block header.
            Header = ZstdFrameHeader.Read(buffered, ct);
            // FramedInput replays the header bytes to the decoder before any block data.
            framed = new FramedInput(buffered, physicalLength, Header, ct);
            decoder = new(framed, 65524, true, true);
            // windowLogMax 26 lets the decoder accept windows up to 2^26 bytes, matching the
            // header check.
            decoder.SetParameter(ZSTD_dParameter.ZSTD_d_windowLogMax, 26);
        }
        catch
        {
            // Fields are still null when a later step threw; disposal runs top-down and the
            // buffered layer is disposed in every case.
            try { decoder?.Dispose(); }
            finally
            {
                framed?.Dispose();
                buffered.Dispose();
            }
            throw;
        }
    }

    public override int Read(byte[] b, int o, int c) => Read(b.AsSpan(o, c));

    /// <summary>
    /// Each call makes one decoder read and checks the running total against both caps; a zero-byte
    /// read counts as the end only when the frame structure and declared size agree.
    /// </summary>
    public override int Read(Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ct.ThrowIfCancellationRequested();
        if(failed)
            throw ZstdFrameHeader.Invalid();
        if(buffer.IsEmpty || ended)
            return 0;
        try
        {
            int read;
            // Decoder library exceptions become InvalidDeclaredInput refusals carrying the cause.
            try { read = decoder.Read(buffer); }
            catch(global::SharpCompress.Common.SharpCompressException e) { throw ZstdFrameHeader.Invalid(e); }
            // Written as a subtraction so the running total cannot overflow while enforcing the
            // 85899345920-byte output ceiling.
            if(read > 85899345920L - produced)
                throw ZstdFrameHeader.Limit();
            produced += read;
            // Past 64 MiB of output, more than 1000 times the compressed size is refused. E.g. a
            // 10,000-byte frame may reach 64 MiB, a 100,000-byte frame at most 100,000,000 bytes.
            if(produced > 64L * 1024 * 1024 && produced > physicalLength * 1000)
                throw ZstdFrameHeader.Limit();
            if(read == 0)
            {
                // FramedInput must have seen the last block, any checksum and the exact physical
                // end, and a declared content size must equal the output.
                if(framed.Complete && (Header.ContentSize is not { } declared || (long)declared == produced))
                    ended = true;
                else
                    throw ZstdFrameHeader.Invalid();
            }
            return read;
        }
        catch
        {
            // Any refusal, cancellation or I/O error latches failed.
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Disposes decoder, then framed, then buffered, even if an earlier disposal throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if(disposing && !disposed)
        {
            disposed = true;
            try { decoder.Dispose(); }
            finally
            {
                framed.Dispose();
                buffered.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Reports false after failure; Read then throws rather than returning 0.
    /// </summary>
    public override bool CanRead => !disposed && !failed;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => produced; set => throw new NotSupportedException(); }
    public override void Flush() => throw new NotSupportedException();
    public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
    public override void SetLength(long n) => throw new NotSupportedException();
    public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();

    /// <summary>
    /// Serves reads from one reusable buffer, never asking the source for more than the declared
    /// length still outstanding, and checks the source is exhausted once that length is reached.
    /// </summary>
    private sealed class BufferedInput : Stream
    {
        private Stream source;
        /// <summary>
        /// Declared total byte count; it stays fixed and fetched is compared with it.
        /// </summary>
        private long left;
        private CancellationToken ct;
        private readonly byte[] bytes;
        private int offset;
        private int available;
        /// <summary>
        /// Bytes taken from the source so far.
        /// </summary>
        private long fetched;
        /// <summary>
        /// Set once the one-byte probe past the declared length has returned end of stream.
        /// </summary>
        private bool ended;
        private bool disposed;

        public BufferedInput(Stream source, long length, CancellationToken ct)
        {
            this.source = source;
            left = length;
            this.ct = ct;
            bytes = new byte[65524];
        }

        public override int Read(byte[] b, int o, int c) => Read(b.AsSpan(o, c));

        public override int Read(Span<byte> b)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            ct.ThrowIfCancellationRequested();
            if(b.IsEmpty)
                return 0;
            if(available == 0)
            {
                // All declared bytes delivered: probe once for an extra byte, refused as trailing
                // data, then report end on every later call.
                if(fetched == left)
                {
                    if(!ended)
                    {
                        if(source.ReadByte() != -1)
                            throw ZstdFrameHeader.Invalid();
                        ended = true;
                    }
                    return 0;
                }
                // The request is limited to the buffer and to the declared bytes still
                // outstanding; the int cast cannot overflow because the minimum never exceeds the
                // buffer length.
                available = source.Read(bytes.AsSpan(0, (int)Math.Min(bytes.Length, left - fetched)));
                offset = 0;
                // The source ending before the declared length is a truncated frame.
                if(available == 0)
                    throw ZstdFrameHeader.Invalid();
                fetched += available;
            }
            int copy = Math.Min(b.Length, available);
            bytes.AsSpan(offset, copy).CopyTo(b);
            offset += copy;
            available -= copy;
            return copy;
        }

        /// <summary>
        /// Clears the buffered compressed bytes; the source itself is not disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            disposed = true;
            if(disposing)
                CryptographicOperations.ZeroMemory(bytes);
            base.Dispose(disposing);
        }

        public override bool CanRead => !disposed;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long n) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }

    /// <summary>
    /// Passes the frame bytes to the decoder unchanged while parsing each 3-byte block header
    /// itself, so block type, block size, the checksum footer and the exact end of input are
    /// checked apart from the decoder.
    /// </summary>
    private sealed class FramedInput : Stream
    {
        private readonly Stream source;
        private readonly long length;
        private readonly ZstdFrameHeader header;
        private readonly CancellationToken ct;
        /// <summary>
        /// Holds bytes to replay: first the frame header, later each block header or the 4-byte
        /// checksum.
        /// </summary>
        private readonly byte[] pending = new byte[18];
        private int offset;
        private int available;
        /// <summary>
        /// Compressed bytes taken so far, header included; compared with length before each block
        /// and at the end.
        /// </summary>
        private long consumed;
        /// <summary>
        /// Content bytes of the current block still to pass through from source.
        /// </summary>
        private long remaining;
        /// <summary>
        /// Set once a block header with the last-block bit has been read.
        /// </summary>
        private bool last;
        /// <summary>
        /// Set once the checksum footer has been queued.
        /// </summary>
        private bool footer;
        private bool failed;

        protected override void Dispose(bool disposing)
        {
            if(disposing)
                CryptographicOperations.ZeroMemory(pending);
            base.Dispose(disposing);
        }

        internal bool Complete { get; private set; }

        internal FramedInput(Stream source, long length, ZstdFrameHeader header, CancellationToken ct)
        {
            this.source = source;
            this.length = length;
            this.header = header;
            this.ct = ct;
            // Seeds the replay buffer with the header already read from the stream, so the decoder
            // sees the frame from its magic number on.
            header.Bytes.CopyTo(pending);
            available = header.Bytes.Length;
            consumed = available;
        }

        public override int Read(byte[] b, int o, int c) => Read(b.AsSpan(o, c));

        /// <summary>
        /// Loops to fill the buffer: drain queued bytes, then current block content, then the next
        /// block header or, after the last block, the footer and end checks; a short count is
        /// returned only when the frame completes.
        /// </summary>
        public override int Read(Span<byte> buffer)
        {
            if(failed)
                throw ZstdFrameHeader.Invalid();
            if(buffer.IsEmpty || Complete)
                return 0;
            int total = 0;
            try
            {
                while(!buffer.IsEmpty)
                {
                    ct.ThrowIfCancellationRequested();
                    if(available != 0)
                    {
                        int copy = Math.Min(buffer.Length, available);
                        pending.AsSpan(offset, copy).CopyTo(buffer);
                        offset += copy;
                        available -= copy;
                        total += copy;
                        buffer = buffer[copy..];
                        continue;
                    }
                    if(remaining != 0)
                    {
                        // Block content passes straight from source, limited to what is left of
                        // this block.
                        int read = source.Read(buffer[..(int)Math.Min(remaining, buffer.Length)]);
                        if(read == 0)
                            throw ZstdFrameHeader.Invalid();
                        remaining -= read;
                        consumed += read;
                        total += read;
                        buffer = buffer[read..];
                        continue;
                    }
                    if(last)
                    {
                        // With the checksum flag set, the 4-byte footer is queued for the decoder
                        // once, before the end check.
                        if(header.Checksum && !footer)
                        {
                            Queue(4);
                            footer = true;
                            continue;
                        }
                        // The frame must end exactly at the declared length with no further byte
                        // in the source, so padding or a second frame is refused.
                        if(consumed != length || source.ReadByte() != -1)
                            throw ZstdFrameHeader.Invalid();
                        Complete = true;
                        break;
                    }
                    // Reads the next block header into pending; the loop's next pass hands those 3
                    // bytes to the decoder.
                    Queue(3);
                    // 24-bit little-endian header: bit 0 last block, bits 1-2 type, bits 3-23
                    // size. E.g. bytes 0x21 0x00 0x00 give last block, type 0 (raw), size 4.
                    uint raw = (uint)(pending[0] | (pending[1] << 8) | (pending[2] << 16));
                    uint type = (raw >> 1) & 3;
                    uint size = raw >> 3;
                    // Type 3 is reserved; a block larger than the window or 128 KiB is refused.
                    if(type == 3 || size > Math.Min(header.WindowSize, 128UL * 1024))
                        throw ZstdFrameHeader.Invalid();
                    last = (raw & 1) != 0;
                    // Type 1 (RLE) carries one content byte whatever its size field; other types
                    // carry size bytes.
                    remaining = type == 1 ? 1u : size;
                    // Block content may not run past the declared physical length.
                    if(remaining > length - consumed)
                        throw ZstdFrameHeader.Invalid();
                }
                return total;
            }
            catch(EndOfStreamException e)
            {
                failed = true;
                throw ZstdFrameHeader.Invalid(e);
            }
            catch
            {
                failed = true;
                throw;
            }
        }

        /// <summary>
        /// Reads count bytes into the start of pending for replay, refusing first if they would
        /// pass the declared length.
        /// </summary>
        private void Queue(int count)
        {
            if(count > length - consumed) throw ZstdFrameHeader.Invalid();
            source.ReadExactly(pending.AsSpan(0, count));
            consumed += count;
            offset = 0;
            available = count;
        }

        public override bool CanRead => !failed;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long n) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}

/// <summary>
/// Encodes the caller's ordinary tar stream as one final frame into a disposable stage.
/// Content checksum and window are fixed; content size is unknown because the input is
/// streamed, and no dictionary reference is written. Block types and entropy sections
/// remain entirely Zstandard's owned wire format.
/// </summary>
internal sealed class StrictZstdWriteStream : Stream
{
    /// <summary>
    /// Owned output; it receives compressed bytes only through OutputGate.
    /// </summary>
    private readonly Stream stage;
    private readonly CancellationToken ct;
    private readonly CompressionStream encoder;
    /// <summary>
    /// Uncompressed bytes accepted so far, checked against the 85899345920-byte ceiling and
    /// reported as Length and Position.
    /// </summary>
    private long length;
    /// <summary>
    /// Latched by any write, flush or disposal failure and by Abort; afterwards OutputGate passes
    /// nothing further to the stage.
    /// </summary>
    private bool failed;
    private bool disposed;

    internal int EffectiveCompressionLevel { get; }

    /// <summary>
    /// Levels 0 and 2 map to Zstandard level 3, 1 to 1 and 3 to 9; any other value throws.
    /// </summary>
    internal StrictZstdWriteStream(Stream stage, int level, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if(!stage.CanWrite)
            throw new ArgumentException("A writable owned stage is required.");
        this.stage = stage;
        this.ct = ct;
        EffectiveCompressionLevel = level switch { 0 or 2 => 3, 1 => 1, 3 => 9, _ => throw new ArgumentOutOfRangeException(nameof(level)) };
        var compressor = new Compressor(EffectiveCompressionLevel);
        try
        {
            // windowLog 23 gives an 8 MiB window, under the reader's 64 MiB cap; checksum on,
            // content size off, no worker threads, no long-distance matching.
            compressor.SetParameter(ZSTD_cParameter.ZSTD_c_windowLog, 23);
            compressor.SetParameter(ZSTD_cParameter.ZSTD_c_checksumFlag, 1);
            compressor.SetParameter(ZSTD_cParameter.ZSTD_c_contentSizeFlag, 0);
            compressor.SetParameter(ZSTD_cParameter.ZSTD_c_nbWorkers, 0);
            compressor.SetParameter(ZSTD_cParameter.ZSTD_c_enableLongDistanceMatching, 0);
            // Every option is read back; if any did not take, construction fails and the
            // compressor is disposed.
            if(compressor.GetParameter(ZSTD_cParameter.ZSTD_c_compressionLevel) != EffectiveCompressionLevel
                || compressor.GetParameter(ZSTD_cParameter.ZSTD_c_windowLog) != 23
                || compressor.GetParameter(ZSTD_cParameter.ZSTD_c_checksumFlag) != 1
                || compressor.GetParameter(ZSTD_cParameter.ZSTD_c_contentSizeFlag) != 0
                || compressor.GetParameter(ZSTD_cParameter.ZSTD_c_nbWorkers) != 0
                || compressor.GetParameter(ZSTD_cParameter.ZSTD_c_enableLongDistanceMatching) != 0)
                throw new IOException("The required Zstandard encoder options were not established.");
            // Encoder output goes to OutputGate, not straight to the stage, so each chunk is
            // checked against disposal, cancellation and the failure latch.
            encoder = new(new OutputGate(this), compressor, 65524, false, true);
        }
        catch
        {
            compressor.Dispose();
            throw;
        }
    }

    public override void Write(byte[] b, int o, int c) => Write(b.AsSpan(o, c));

    public override void Write(ReadOnlySpan<byte> b)
    {
        Live();
        try
        {
            // Checked before the encoder sees the bytes, so an oversize write leaves length
            // unchanged.
            if(b.Length > 85899345920L - length)
                throw ZstdFrameHeader.Limit();
            encoder.Write(b);
            // length grows only after the encoder accepted the whole span.
            length += b.Length;
        }
        catch
        {
            failed = true;
            throw;
        }
    }

    /// <summary>
    /// Marks the stream failed; Dispose then releases the encoder while OutputGate refuses further
    /// stage writes, and errors from that are swallowed.
    /// </summary>
    internal void Abort() => failed = true;

    private void Live()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ct.ThrowIfCancellationRequested();
        if(failed)
            throw new IOException("The Zstandard encoder was stopped after a refusal.");
    }

    /// <summary>
    /// On a healthy stream, encoder disposal runs while Live still passes, so its remaining output
    /// reaches the stage and any error propagates and latches failed; after failure the gate throws
    /// and the empty catch absorbs it. disposed is set either way.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if(disposing && !disposed)
        {
            try
            {
                if(failed)
                {
                    try { encoder.Dispose(); } catch { }
                }
                else encoder.Dispose();
            }
            catch
            {
                failed = true;
                throw;
            }
            finally { disposed = true; }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Flushes the stage directly, without going through the encoder.
    /// </summary>
    public override void Flush()
    {
        Live();
        try { stage.Flush(); }
        catch { failed = true; throw; }
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !disposed && !failed;
    public override long Length => length;
    public override long Position { get => length; set => throw new NotSupportedException(); }
    public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
    public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
    public override void SetLength(long n) => throw new NotSupportedException();

    /// <summary>
    /// Sink handed to the compression stream; it runs the owner's disposal, cancellation and
    /// failure checks before each write or flush to the stage.
    /// </summary>
    private sealed class OutputGate : Stream
    {
        private StrictZstdWriteStream owner;

        public OutputGate(StrictZstdWriteStream owner) => this.owner = owner;

        public override void Write(byte[] b, int o, int c) => Write(b.AsSpan(o, c));

        public override void Write(ReadOnlySpan<byte> b)
        {
            owner.Live();
            owner.stage.Write(b);
        }

        public override void Flush()
        {
            owner.Live();
            owner.stage.Flush();
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => !owner.failed;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long n) => throw new NotSupportedException();
    }
}

/// <summary>
/// The deliberately narrow ordinary-tar data model shared by the writer and verification.
/// </summary>
internal sealed record TarInputDescriptor(int Id, long Length, string Sha256, ArchiveTimestamp Modified, int Mode = 420);
