/*
 * Builds and owns a read-only pipeline that decodes a 7z encoded header. The constructor starts at
 * the folder's single packed input and follows the bindings from coder to coder. For each coder it
 * wraps the current stream in one layer, and it stops when it reaches the folder's final output.
 * Every coder must have one input and one output, may appear only once, and declares an unpacked
 * size that its layer must produce exactly. Reads go only to the outermost layer, and disposal
 * tears the layers down from outermost to innermost. The copy and AES layers both confirm that
 * their source has no trailing byte before reporting end of stream.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>Owns a closed acyclic LZMA/LZMA2/AES/Copy chain and zeroes all derived key material on disposal.</summary>
internal sealed partial class StrictSevenZipHeaderDecoder : Stream
{
    /// <summary>
    /// Layers in the order they were built, each wrapping the one before it; the caller's packed
    /// stream is never added here.
    /// </summary>
    private readonly List<Stream> layers = new();
    /// <summary>
    /// Outermost layer; Read, Length and Position all delegate to it.
    /// </summary>
    private readonly Stream last;
    private bool disposed;

    internal StrictSevenZipHeaderDecoder(Stream packed, long packedLength, SevenZipRawFolder folder, SevenZipReadPasswordSession? password, ArchiveWriteBudget budget, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Rejects any shape the linear walk can't follow: 1 to 32 coders, exactly one packed
        // input, every coder one-in and one-out, one unpacked size per coder, and exactly one
        // binding fewer than the number of coders, which is the count a single chain needs.
        if (folder.Coders.Count is < 1 or > 32 || folder.PackedInputs.Count != 1 || folder.Coders.Any(static coder => coder.Inputs != 1 || coder.Outputs != 1) || folder.UnpackedSizes.Count != folder.Coders.Count || folder.Bindings.Count != folder.Coders.Count - 1 || packedLength < 0)
            throw Unsupported();
        var seen = new HashSet<int>();
        int index = folder.PackedInputs[0];
        Stream current = packed;
        long currentLength = packedLength;
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // The seen set is what stops a cyclic binding graph: revisiting a coder, or
                // reaching an index outside the list, is malformed.
                if (index < 0 || index >= folder.Coders.Count || !seen.Add(index)) throw Invalid();
                SevenZipCoder coder = folder.Coders[index];
                long length = folder.UnpackedSizes[index];
                // Each coder's declared output is capped at 128 MiB.
                if (length is < 0 or > 128L * 1024 * 1024) throw Limit();
                Span<byte> properties = coder.Properties;
                ulong method = SevenZipStrictMetadata.Method(coder);
                // Memory charged for this layer: a 256 KiB base, plus the dictionary size and 6
                // MiB more for the two dictionary methods, so a 2 MiB dictionary charges 256 KiB +
                // 8 MiB.
                long resident = 256L * 1024;
                if (method is 0x21 or 0x030101)
                {
                    long dictionary;
                    if (method == 0x21)
                    {
                        // A property byte above 40 is malformed, and 40 itself maps to
                        // 0xffff_ffff, which then fails the 16 MiB limit.
                        if (properties.Length != 1 || properties[0] > 40) throw Invalid();
                        // The dictionary is 2 or 3, picked by the low bit, shifted left by half
                        // the byte plus 11: byte 18 gives 2 << 20 = 2 MiB, and byte 19 gives 3 <<
                        // 20 = 3 MiB.
                        dictionary = properties[0] == 40 ? 0xffff_ffff : (2L | (properties[0] & 1)) << ((properties[0] >> 1) + 11);
                    }
                    else
                    {
                        if (properties.Length != 5 || properties[0] >= 225) throw Invalid();
                        // Five-byte properties: the first byte must be below 225, and bytes 1 to 4
                        // are a little-endian dictionary size raised to at least 4096.
                        dictionary = Math.Max(4096L, BinaryPrimitives.ReadUInt32LittleEndian(properties[1..]));
                    }
                    // With one-byte properties, byte 24 gives 2 << 23 = 16 MiB and passes, while
                    // byte 25 gives 3 << 23 = 24 MiB and hits Limit.
                    if (dictionary > 16L * 1024 * 1024) throw Limit();
                    resident += dictionary + 6L * 1024 * 1024;
                }
                budget.AddMetadata(0, resident, 0);
                // Copy is accepted only with no properties and an input length equal to its
                // declared output. Unknown method IDs are Unsupported, and the decompressing layer
                // gets a 16 MiB cap.
                Stream layer = method switch
                {
                    0 => properties.IsEmpty && currentLength == length ? new ExactCopy(current, currentLength, ct) : throw Invalid(),
                    0x21 or 0x030101 => new StrictLzmaReadStream(current, properties, method == 0x21, currentLength, length, ct, 16 * 1024 * 1024),
                    0x06f10701 => new ExactAes(current, currentLength, length, properties, password, ct),
                    _ => throw Unsupported()
                };
                // The layer is recorded before the bindings are followed, so the catch block
                // disposes it if a later step throws.
                layers.Add(layer);
                current = layer;
                // The next coder's input length is this coder's declared output.
                currentLength = length;
                // Finds the binding that feeds this coder's output onward; finding none means the
                // chain should end here.
                var outgoing = folder.Bindings.Where(binding => binding.Output == index).ToArray();
                if (outgoing.Length == 0)
                {
                    // The chain may end only at FinalOutput and only after every coder has been
                    // visited, so a coder the walk never reaches makes the header malformed.
                    if (index == folder.FinalOutput && seen.Count == folder.Coders.Count) break;
                    throw Invalid();
                }
                // Two bindings leaving the same output would fork the chain, which this decoder
                // rejects.
                if (outgoing.Length != 1) throw Invalid();
                index = outgoing[0].Input;
            }
            last = current;
        }
        catch
        {
            // The half-built object never reaches a caller who could dispose it, so the layers
            // built so far are disposed here before rethrowing.
            DisposeLayers();
            throw;
        }
    }

    /// <summary>
    /// Disposes outermost first, and Clear makes a repeated call a no-op.
    /// </summary>
    private void DisposeLayers() { for (int i = layers.Count - 1; i >= 0; i--) layers[i].Dispose(); layers.Clear(); }

    /// <inheritdoc/>
    public override int Read(Span<byte> buffer) { ObjectDisposedException.ThrowIf(disposed, this); return last.Read(buffer); }

    /// <inheritdoc/>
    public override int Read(byte[] buffer, int offset, int count) { ObjectDisposedException.ThrowIf(disposed, this); return last.Read(buffer, offset, count); }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        // The flag makes a second Dispose skip the layer teardown.
        if (disposing && !disposed)
        {
            disposed = true;
            DisposeLayers();
        }
        base.Dispose(disposing);
    }

    /// <inheritdoc/>
    public override bool CanRead => !disposed;
    /// <inheritdoc/>
    public override long Length => last.Length;
    /// <inheritdoc/>
    public override long Position { get => last.Position; set => throw new NotSupportedException(); }
    /// <inheritdoc/>
    public override bool CanSeek => false;
    /// <inheritdoc/>
    public override bool CanWrite => false;
    /// <inheritdoc/>
    public override void Flush() { }
    /// <inheritdoc/>
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    /// <inheritdoc/>
    public override void SetLength(long value) => throw new NotSupportedException();
    /// <inheritdoc/>
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.Malformed, "The 7z encoded-header graph has invalid extents, properties or trailing data.");
    private static ArchiveWriteException Unsupported() => new(ArchiveWriteReason.Unsupported, "This encoded-header graph or password requires further strict decoder qualification.");
    private static ArchiveWriteException Limit() => new(ArchiveWriteReason.Limit, "The 7z encoded-header decoder exceeds its resource budget.");
    /// <summary>Returns zero bytes for a genuine exact-length Copy source.</summary>
    internal static Stream Copy(Stream input, long length, CancellationToken ct) => new ExactCopy(input, length, ct);

    /// <summary>Returns zero bytes for a keyed, exact-extent stored 7z AES source.</summary>
    internal static Stream Aes(Stream input, long packedLength, long length, ReadOnlySpan<byte> properties, SevenZipReadPasswordSession? password, CancellationToken ct)
        => new ExactAes(input, packedLength, length, properties, password, ct);

    /// <summary>Streams an explicitly budgeted header Copy source without Read-is-fill ambiguity.</summary>
    private sealed class ExactCopy : ReadLayer
    {
        private readonly Stream input;
        private readonly CancellationToken ct;
        private bool ended;

        public ExactCopy(Stream input, long length, CancellationToken ct) : base(length) { this.input = input; this.ct = ct; }

        public override int Read(Span<byte> buffer)
        {
            Live();
            ct.ThrowIfCancellationRequested();
            // Once ended, reads return 0 without touching the input again, so the trailing-byte
            // probe runs only once.
            if (buffer.IsEmpty || ended) return 0;
            if (PositionValue == DeclaredLength)
            {
                // After the declared length, one more byte from the input means trailing data and
                // is rejected.
                if (input.ReadByte() != -1) throw Invalid();
                ended = true;
                return 0;
            }
            // Each read is capped at 65,524 bytes and at what remains: a 100,000-byte buffer with
            // 70,000 bytes left reads 65,524.
            int amount = (int)Math.Min(Math.Min(buffer.Length, 64 * 1024 - 12), DeclaredLength - PositionValue);
            int read = input.Read(buffer[..amount]);
            // Zero before the declared length means the input is truncated; a count above the
            // request is rejected too.
            if (read <= 0 || read > amount) throw Invalid();
            PositionValue += read;
            return read;
        }
    }

    /// <summary>Decrypts one logical extent and verifies exact terminal stream overlap.</summary>
    private sealed partial class ExactAes : ReadLayer
    {
        private readonly Stream input;
        private readonly long packedLength;
        private readonly CancellationToken ct;
        /// <summary>
        /// Turns each ciphertext block into plaintext and is disposed with the layer.
        /// </summary>
        private readonly ICryptoTransform transform;
        private readonly byte[] cipher = new byte[64 * 1024];
        private readonly byte[] plain = new byte[64 * 1024];
        /// <summary>
        /// Ciphertext bytes consumed so far, out of packedLength; offset and available bound the
        /// unread plaintext in plain.
        /// </summary>
        private long fetched;
        private int offset, available;
        private bool ended;

        private void Fill()
        {
            // No refill happens while buffered plaintext remains or once all ciphertext has been
            // consumed.
            if (offset < available || fetched == packedLength) return;
            ct.ThrowIfCancellationRequested();
            int requested = (int)Math.Min(cipher.Length, packedLength - fetched);
            int read = 0;
            // A single Read may return fewer bytes than asked, so it loops until the whole request
            // is filled; a zero return means the ciphertext is truncated.
            while (read < requested)
            {
                ct.ThrowIfCancellationRequested();
                int current = input.Read(cipher.AsSpan(read, requested - read));
                if (current <= 0 || current > requested - read) throw Invalid();
                read += current;
            }
            // Any transform that returns a different byte count than it consumed is rejected.
            if (transform.TransformBlock(cipher, 0, read, plain, 0) != read) throw Invalid();
            fetched += read;
            offset = 0;
            available = read;
        }

        public override int Read(Span<byte> buffer)
        {
            Live();
            ct.ThrowIfCancellationRequested();
            if (buffer.IsEmpty || ended) return 0;
            if (PositionValue == DeclaredLength)
            {
                Fill();
                // At the declared length, the unread remainder must be exactly the padding. With
                // DeclaredLength 100 and packedLength 112, all 112 bytes must be fetched, 12
                // plaintext bytes must remain unread, and the input must have no further byte.
                if (fetched != packedLength || available - offset != packedLength - DeclaredLength || input.ReadByte() != -1) throw Invalid();
                // The final block must produce nothing, and the returned array is zeroed either
                // way.
                byte[] terminal = transform.TransformFinalBlock([], 0, 0);
                try { if (terminal.Length != 0) throw Invalid(); }
                finally { CryptographicOperations.ZeroMemory(terminal); }
                ended = true;
                // Both buffers are wiped as soon as the end is verified, not only on dispose.
                CryptographicOperations.ZeroMemory(plain);
                CryptographicOperations.ZeroMemory(cipher);
                return 0;
            }
            Fill();
            int amount = (int)Math.Min(Math.Min(buffer.Length, available - offset), DeclaredLength - PositionValue);
            // Zero here means the plaintext ran out before the declared length.
            if (amount <= 0) throw Invalid();
            plain.AsSpan(offset, amount).CopyTo(buffer);
            offset += amount;
            PositionValue += amount;
            return amount;
        }

        protected override void Dispose(bool disposing)
        {
            // The buffers are zeroed even if disposing the transform throws.
            if (disposing && !Disposed) { try { transform.Dispose(); } finally { CryptographicOperations.ZeroMemory(cipher); CryptographicOperations.ZeroMemory(plain); } }
            base.Dispose(disposing);
        }
    }

    /// <summary>Exact-length read stream with no illegal writes or seeks and preserved terminal cancellation.</summary>
    private abstract class ReadLayer : Stream
    {
        protected bool Disposed;
        /// <summary>
        /// Counts the bytes returned so far; the shown subclasses never let it pass DeclaredLength.
        /// </summary>
        protected long PositionValue;
        protected readonly long DeclaredLength;

        protected ReadLayer(long length) { DeclaredLength = length; }
        /// <summary>
        /// Every Read calls this first, so a disposed layer throws ObjectDisposedException instead
        /// of reading.
        /// </summary>
        protected void Live() => ObjectDisposedException.ThrowIf(Disposed, this);

        /// <inheritdoc/>
        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
        /// <inheritdoc/>
        public abstract override int Read(Span<byte> buffer);

        /// <inheritdoc/>
        protected override void Dispose(bool disposing) { if (disposing) Disposed = true; base.Dispose(disposing); }

        /// <inheritdoc/>
        public override bool CanRead => !Disposed;
        /// <inheritdoc/>
        public override bool CanSeek => false;
        /// <inheritdoc/>
        public override bool CanWrite => false;
        /// <inheritdoc/>
        public override long Length => DeclaredLength;
        /// <inheritdoc/>
        public override long Position { get => PositionValue; set => throw new NotSupportedException(); }
        /// <inheritdoc/>
        public override void Flush() { }
        /// <inheritdoc/>
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        /// <inheritdoc/>
        public override void SetLength(long value) => throw new NotSupportedException();
        /// <inheritdoc/>
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
