/*
 * Compresses a source stream of a declared length into one 7z folder, optionally through a
 * preprocessing filter and an AES cipher, and returns the coder records, bindings and sizes a
 * header writer needs. Encode builds the write chain from the outside in. The filter, if any,
 * feeds a FilterInputSink that caps it at the input length. That sink feeds the codec stream from
 * CreateCodec, which feeds a PackedSink that writes either straight to the output or through the
 * cipher and a second PackedSink. Source bytes get CRC-32 and SHA-256 as they are read, and each
 * PackedSink counts and CRCs what passes through it. After the chain is disposed, the sinks must
 * be finished from inner to outer before their counts are used.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.IO.Compression;
using LanteZo.Core.Archives;
using SharpCompress.Compressors.BZip2;
using LanteZo.Stubs.SharpCompress.BZip2;
using SharpCompress.Compressors.Filters;
using LanteZo.Stubs.SharpCompress.Filters;
using SharpCompress.Compressors.LZMA;
using LanteZo.Stubs.SharpCompress.LZMA;
using LanteZo.Stubs.SharpCompress.PPMd;

namespace LanteZo.Archives.Writing;

internal static class SevenZipCodecEncoder
{
    /// <summary>
    /// Options are validated with BCJ2 disallowed. Input longer than 8 GiB (8L &lt;&lt; 30), or a
    /// source that is also the output, is refused before any byte is written. The returned coders
    /// are ordered cipher, main codec, filter, and each binding links a coder to the one before it.
    /// </summary>
    internal static SevenZipEncodedContent Encode(Stream source, long length, Stream output,
        SevenZipCodecOptions options, System.Threading.CancellationToken ct,
        SevenZipEncryptionSession? encryption = null)
    {
        Validate(options);
        if (!source.CanRead || !output.CanWrite || ReferenceEquals(source, output) ||
            length < 0 || length > 8L << 30)
            throw Invalid("The 7z codec streams or input length are invalid.");
        ct.ThrowIfCancellationRequested();

        // rawSink always sits directly on the caller's output, so its Bytes and Crc32 describe
        // exactly what reaches the archive, ciphertext included.
        var rawSink = new PackedSink(output, ct);
        // The cipher accepts at most 80 GiB of plaintext, the same cap PackedSink enforces on its
        // own writes.
        var cipherPair = encryption?.CreateCipher(rawSink, false, 80L << 30, ct);
        var cipher = cipherPair?.Stream;
        try
        {
        // Without a cipher, packedSink and rawSink are one object, so finishing packedSink also
        // drains the output-side buffer.
        var packedSink = cipher is null ? rawSink : new PackedSink(cipher, ct);
        var (codecStream, mainCoder) = CreateCodec(packedSink, options, ct);
        FilterInputSink? filterBoundary = null;
        SevenZipCoder? filterCoder = null;
        if (options.Filter != SevenZipFilter.None)
        {
            // This boundary sees the exact post-filter lengths, including any final
            // partial encoder block.
            filterBoundary = new FilterInputSink(codecStream, length, ct);
            // If MakeFilter throws, disposing the boundary also disposes the codec stream it
            // wraps, so the compressor already built is not left open.
            try
            {
                (codecStream, filterCoder) = MakeFilter(filterBoundary, options);
            }
            catch
            {
                filterBoundary.Dispose();
                throw;
            }
        }

        // Both digests cover the raw source bytes, before filtering or compression.
        using var sourceHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        ArchiveCrc32 inputCrc = default;
        using (codecStream)
        {
            var buffer = new byte[64 * 1024 - 12];
            try
            {
                long remaining = length;
                while (remaining > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    int request = (int)Math.Min(buffer.Length, remaining);
                    int got = source.Read(buffer.AsSpan(0, request));
                    // A zero read means the source ended before length bytes. A count above the
                    // request breaks the Stream contract. Both are reported as changed input.
                    if (got <= 0 || got > request)
                        throw Changed();
                    sourceHash.AppendData(buffer, 0, got);
                    inputCrc.Append(buffer.AsSpan(0, got));
                    codecStream.Write(buffer, 0, got);
                    remaining -= got;
                }
                ct.ThrowIfCancellationRequested();
                if (source.ReadByte() != -1) throw Changed(); // file grew after size validation
            }
            catch
            {
                // codecStream is the Zstandard stream itself only when no filter wraps it. On a
                // failed read it is aborted here, before the using block disposes it.
                if (codecStream is StrictZstdWriteStream zstandard)
                    zstandard.Abort();
                throw;
            }
        }
        // Disposing the codec chain has pushed the encoder's final bytes into packedSink, but some
        // may still be pending in its buffer, so Finish must come after the using block. With a
        // cipher the order is: packedSink into the cipher, then the cipher's last block into
        // rawSink, then rawSink to the output. Any other order would drop trailing bytes.
        packedSink.Finish();
        if (cipher is not null)
        {
            cipher.Finish();
            rawSink.Finish();
            // The cipher must have consumed exactly what packedSink forwarded and produced exactly
            // what rawSink received.
            if (cipher.PlaintextBytes != packedSink.Bytes || cipher.CiphertextBytes != rawSink.Bytes)
                throw new ArchiveWriteException(ArchiveWriteReason.CodecFailure, "The 7z cipher changed its declared extent.");
        }
        ct.ThrowIfCancellationRequested();
        // The boundary already refuses writes past length, so this catches a filter that emitted
        // fewer bytes than it was given.
        if (filterBoundary is not null && filterBoundary.Bytes != length)
            throw new ArchiveWriteException(ArchiveWriteReason.CodecFailure, "The 7z filter changed its declared byte extent.");

        var coders = new List<SevenZipCoder>();
        var bindings = new List<SevenZipBinding>();
        // Holds one size per coder, in coder order. The cipher's entry is the compressed byte
        // count it decrypts to. The codec and filter entries are each length, since the check
        // above holds the filter to the input byte count.
        var packedSizes = new List<long>();
        if (cipherPair is not null)
        {
            coders.Add(new([0x06, 0xf1, 0x07, 0x01], cipherPair.Value.Attributes, 1, 1));
            packedSizes.Add(packedSink.Bytes);
        }
        // Without a cipher the main coder is index 0 and needs no binding. With one it is index 1
        // and is bound to the cipher at index 0. Example: encrypted and delta-filtered gives
        // coders [cipher, codec, delta] and bindings (1, 0) and (2, 1).
        int mainPackedIndex = coders.Count;
        coders.Add(mainCoder);
        packedSizes.Add(length);
        if (mainPackedIndex != 0)
        {
            bindings.Add(new(mainPackedIndex, 0));
        }
        if (filterCoder is not null)
        {
            int filterCoderIndex = coders.Count;
            coders.Add(filterCoder);
            bindings.Add(new(filterCoderIndex, mainPackedIndex));
            packedSizes.Add(length);
        }
        // The single packed stream takes its size and checksum from rawSink, while the unpacked
        // CRC-32 and SHA-256 hex come from the source bytes read.
        return new(options.Codec,
            coders.AsReadOnly(),
            bindings.AsReadOnly(),
            packedSizes.AsReadOnly(),
            new[] { new SevenZipPackedStream(rawSink.Bytes, rawSink.Crc32) }.AsReadOnly(),
            length, inputCrc.Value, Convert.ToHexString(sourceHash.GetHashAndReset()));
        }
        finally
        {
            // Disposing the cipher in finally also covers every throw after it was created.
            cipher?.Dispose();
        }
    }

    /// <summary>
    /// Returns the stream to write plain data into, plus the coder record with method ID and
    /// property bytes. Level 0 is treated as effort 2. For example, Level 0 gives Bzip2 block size
    /// 5, Deflate Optimal, and 32 fast bytes for LZMA or LZMA2. Copy writes straight into
    /// codecOutput with no properties.
    /// </summary>
    internal static (Stream Stream, SevenZipCoder Coder) CreateCodec(
        Stream codecOutput, SevenZipCodecOptions options, System.Threading.CancellationToken ct)
    {
        var props = Array.Empty<byte>();
        byte[] id;
        Stream stream;
        int effort = options.Level == 0 ? 2 : options.Level;
        switch (options.Codec)
        {
            case SevenZipCodec.Copy:
                id = new byte[] { 0x00 };
                stream = codecOutput;
                break;
            case SevenZipCodec.Lzma:
            {
                var encoder = LzmaStream.Create(new LzmaEncoderProperties(
                    true, options.DictionaryBytes, FastBytes(effort)), false, codecOutput);
                // The coder record keeps its own copy of the encoder's property bytes.
                props = (byte[])encoder.Properties.Clone();
                id = new byte[] { 0x03, 0x01, 0x01 };
                stream = encoder;
                break;
            }
            case SevenZipCodec.Lzma2:
            {
                var encoder = new Lzma2EncoderStream(
                    codecOutput, options.DictionaryBytes, FastBytes(effort));
                props = (byte[])encoder.Properties.Clone();
                id = new byte[] { 0x21 };
                stream = encoder;
                break;
            }
            case SevenZipCodec.Bzip2:
                id = new byte[] { 0x04, 0x02, 0x02 };
                stream = new CBZip2OutputStream(codecOutput, effort switch
                {
                    1 => 1,
                    2 => 5,
                    _ => 9,
                }, true);
                break;
            case SevenZipCodec.Deflate:
                id = new byte[] { 0x04, 0x01, 0x08 };
                stream = new CompleteDeflateWriteStream(codecOutput, effort switch
                {
                    1 => System.IO.Compression.CompressionLevel.Fastest,
                    2 => System.IO.Compression.CompressionLevel.Optimal,
                    _ => System.IO.Compression.CompressionLevel.SmallestSize,
                }, ct);
                break;
            case SevenZipCodec.Zstandard:
            {
                byte zstdLevel = effort switch { 1 => 1, 2 => 3, _ => 9 };
                // Only the third property byte varies, carrying the mapped level 1, 3 or 9.
                props = [1, 5, zstdLevel, 0, 0];
                id = new byte[] { 0x04, 0xf7, 0x11, 0x01 };
                stream = new StrictZstdWriteStream(codecOutput, options.Level, ct);
                break;
            }
            case SevenZipCodec.Ppmd7:
            {
                (int order, int memory) = PpmdSettings(options);
                // There are five property bytes: the model order, then the model memory as a
                // little-endian 32-bit value. Level 3 defaults give 08 00 00 00 01.
                props = new byte[5];
                props[0] = (byte)order;
                BinaryPrimitives.WriteUInt32LittleEndian(props.AsSpan(1), (uint)memory);
                id = new byte[] { 0x03, 0x04, 0x01 };
                stream = new Ppmd7zEncoderStream(codecOutput, order, memory, ct);
                break;
            }
            default:
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedOptions,
                    "This 7z codec is not implemented.");
        }
        return (stream, new SevenZipCoder(id, props, 1, 1));
    }

    /// <summary>
    /// Rejects option combinations the encoder would ignore or cannot honor, so unused fields must
    /// hold neutral values. Level must be 0..3, and only 0 for Copy. The dictionary must be a power
    /// of two from 1 to 16 MiB, and exactly 8 MiB unless the codec is LZMA or LZMA2. Model order
    /// and memory are allowed only for PPMd7. Delta distance must be 1..256, and exactly 1 unless
    /// the filter is Delta.
    /// </summary>
    internal static void Validate(SevenZipCodecOptions? options, bool allowBcj2 = false)
    {
        bool invalid = options is null || !Enum.IsDefined(options.Codec) ||
            !Enum.IsDefined(options.Filter) || options.Level is < 0 or > 3 ||
            (options.Codec == SevenZipCodec.Copy && options.Level != 0) ||
            options.DictionaryBytes is < 1 << 20 or > 16 << 20 ||
            !BitOperations.IsPow2(options.DictionaryBytes) ||
            (options.Codec is not (SevenZipCodec.Lzma or SevenZipCodec.Lzma2) &&
                options.DictionaryBytes != 8 << 20) ||
            (options.Codec != SevenZipCodec.Ppmd7 &&
                (options.ModelOrder != 0 || options.ModelMemoryBytes != 0)) ||
            options.DeltaDistance is < 1 or > 256 ||
            (options.Filter != SevenZipFilter.Delta && options.DeltaDistance != 1);
        if (invalid)
            throw Invalid("These 7z codec parameters are unsupported or ineffective.");
        // BCJ2 passes only when the caller opts in; Encode never does, and MakeFilter has no BCJ2
        // case.
        if (options!.Filter == SevenZipFilter.Bcj2 && !allowBcj2)
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedOptions,
                "BCJ2 needs the bounded four-pass packing route and fresh source grants.");
        // PPMd7 limits apply after defaults are filled in: order 2..64 and memory 2 KiB..32 MiB.
        // Giving only one of order and memory, such as order 6 with memory 0, is rejected.
        if (options.Codec == SevenZipCodec.Ppmd7)
        {
            (int order, int memory) = PpmdSettings(options);
            if (order < 2 || order > 64 || memory is < (2 << 10) or > 32 << 20 ||
                (options.ModelOrder == 0) != (options.ModelMemoryBytes == 0))
                throw Invalid("These PPMd7 model parameters are invalid or exceed the bounded encoder profile.");
        }
    }

    /// <summary>
    /// Explicit model values win when either is nonzero; otherwise Level picks the profile, and
    /// Levels 0 and 2 both give order 6 with 8 MiB.
    /// </summary>
    private static (int Order, int Memory) PpmdSettings(SevenZipCodecOptions options)
    {
        if (options.ModelOrder != 0 || options.ModelMemoryBytes != 0)
            return (options.ModelOrder, options.ModelMemoryBytes);
        return options.Level switch
        {
            1 => (4, 4 << 20),
            3 => (8, 16 << 20),
            _ => (6, 8 << 20),
        };
    }

    /// <summary>
    /// Maps effort 1, 2 and 3 to 16, 32 and 64 LZMA fast bytes.
    /// </summary>
    private static int FastBytes(int effort) => effort switch { 1 => 16, 2 => 32, _ => 64 };

    /// <summary>
    /// Wraps output in the encoding-direction filter stream and returns its coder record; of these
    /// filters, only Delta carries properties.
    /// </summary>
    private static (Stream Stream, SevenZipCoder Coder) MakeFilter(Stream output, SevenZipCodecOptions options)
    {
        switch (options.Filter)
        {
            case SevenZipFilter.Delta:
            {
                // The distance is stored minus one so that 1..256 fits a byte; distance 4 is
                // stored as 3.
                var props = new[] { (byte)(options.DeltaDistance - 1) };
                return (new DeltaFilter(true, output, props), new SevenZipCoder([0x03], props, 1, 1));
            }
            case SevenZipFilter.X86:
                return (new BCJFilter(true, output), new SevenZipCoder([0x03, 0x03, 0x01, 0x03], [], 1, 1));
            case SevenZipFilter.Arm:
                return (new BCJFilterARM(true, output), new SevenZipCoder([0x03, 0x03, 0x05, 0x01], [], 1, 1));
            case SevenZipFilter.ArmThumb:
                return (new BCJFilterARMT(true, output), new SevenZipCoder([0x03, 0x03, 0x07, 0x01], [], 1, 1));
            case SevenZipFilter.Arm64:
                return (new BCJFilterARM64(true, output, 0),
                    new SevenZipCoder([0x0a], [], 1, 1));
            case SevenZipFilter.Ppc:
                return (new BCJFilterPPC(true, output), new SevenZipCoder([0x03, 0x03, 0x02, 0x05], [], 1, 1));
            case SevenZipFilter.Ia64:
                return (new BCJFilterIA64(true, output), new SevenZipCoder([0x03, 0x03, 0x04, 0x01], [], 1, 1));
            case SevenZipFilter.Sparc:
                return (new BCJFilterSPARC(true, output), new SevenZipCoder([0x03, 0x03, 0x08, 0x05], [], 1, 1));
            case SevenZipFilter.RiscV:
                return (new BCJFilterRISCV(true, output, 0),
                    new SevenZipCoder([0x0b], [], 1, 1));
            case SevenZipFilter.Swap2:
                return (new SwapFilter(true, output, 2), new SevenZipCoder([0x02, 0x03, 0x02], [], 1, 1));
            case SevenZipFilter.Swap4:
                return (new SwapFilter(true, output, 4), new SevenZipCoder([0x02, 0x03, 0x04], [], 1, 1));
            default:
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedOptions,
                    "The selected 7z filter is not implemented.");
        }
    }

    /// <summary>Enforces a filter coder's exclusive input extent.</summary>
    private sealed class FilterInputSink(Stream codec, long expectedLength,
        System.Threading.CancellationToken ct) : Stream
    {
        /// <summary>
        /// Counts bytes accepted so far; Encode compares it with the source length after the chain
        /// is closed.
        /// </summary>
        internal long Bytes { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => Bytes; set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            // Comparing against the remaining extent, rather than adding first, cannot overflow.
            // With expectedLength 100 and Bytes 96, a 5-byte write throws before any byte reaches
            // the codec.
            if (buffer.Length > expectedLength - Bytes)
                throw new ArchiveWriteException(ArchiveWriteReason.CodecFailure,
                    "The 7z filter exceeded its byte extent.");
            codec.Write(buffer);
            Bytes += buffer.Length;
        }
        protected override void Dispose(bool disposing)
        {
            // The boundary owns the codec stream, so disposing it also closes the compressor.
            if (disposing) codec.Dispose();
            base.Dispose(disposing);
        }
        public override void Flush() => codec.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// Counts, CRCs and caps every byte written through it, and batches them into writes of up to
    /// 65524 bytes on the wrapped stream.
    /// </summary>
    internal sealed class PackedSink : Stream
    {
        private readonly Stream _output;
        private readonly System.Threading.CancellationToken _ct;
        private ArchiveCrc32 _crc;
        private readonly byte[] _pending = new byte[64 * 1024 - 12];
        private int _pendingBytes;

        public PackedSink(Stream output, System.Threading.CancellationToken ct)
        {
            _output = output; _ct = ct;
        }
        /// <summary>
        /// Counts accepted bytes, including any still pending; it matches what the wrapped stream
        /// received only after Finish.
        /// </summary>
        internal long Bytes { get; private set; }
        internal uint Crc32 => _crc.Value;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => Bytes; set => throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) =>
            Write(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            _ct.ThrowIfCancellationRequested();
            // The 80 GiB cap is checked before the CRC and count are updated, so a rejected write
            // leaves both unchanged.
            if (buffer.Length > (80L << 30) - Bytes)
                throw new ArchiveWriteException(ArchiveWriteReason.ResourceLimit,
                    "The 7z packed stream exceeded its physical-byte budget.");
            _crc.Append(buffer);
            Bytes += buffer.Length;
            // Example: 70000 bytes into an empty sink fill the 65524-byte buffer, which is
            // forwarded, and 4476 bytes stay pending until the next fill or Finish.
            while (!buffer.IsEmpty)
            {
                int count = Math.Min(buffer.Length, _pending.Length - _pendingBytes);
                buffer[..count].CopyTo(_pending.AsSpan(_pendingBytes));
                _pendingBytes += count;
                buffer = buffer[count..];
                if (_pendingBytes == _pending.Length)
                    Finish();
            }
        }
        public override void WriteByte(byte value) => Write([value]);
        /// <summary>
        /// Forwards pending bytes without flushing the wrapped stream; Flush does both.
        /// </summary>
        internal void Finish()
        {
            _ct.ThrowIfCancellationRequested();
            if (_pendingBytes == 0) return;
            _output.Write(_pending.AsSpan(0, _pendingBytes));
            _pendingBytes = 0;
        }
        public override void Flush()
        {
            Finish();
            _output.Flush();
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    private static ArchiveWriteException Invalid(string message) =>
        new(ArchiveWriteReason.InvalidSource, message);
    private static ArchiveWriteException Changed() =>
        new(ArchiveWriteReason.AccessDenied, "The captured 7z input changed or ended unexpectedly.");
}
