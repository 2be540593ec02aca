/*
 * Compresses one file's bytes into a bounded RAR5 stream while hashing them with SHA-256 and
 * CRC32. Encode reads the declared length in blocks of up to 32 KiB and feeds each block to both
 * digests. It then either copies the block raw or hands it to EncodeBlock. EncodeBlock restarts
 * its hash chains per block, writes a fixed code-length table and emits literals and matches
 * through the MSB-first BitWriter into a reused packed buffer, filling the block header last. The
 * source must hold exactly the declared length, no more and no less.
 */
using System.Numerics;
using LanteZo.Core.Archives;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace LanteZo.Archives.Writing;

/// <summary>Bounded RAR5 method: every file is independent and match windows do not cross 32 KiB blocks. Compression level only sets the match search depth.</summary>
internal static class Rar5Encoder {
    /// <summary>
    /// Size of each input block, and also the largest match distance, since every chain entry lies
    /// inside the current block.
    /// </summary>
    internal const int BlockBytes = 32 * 1024;
    internal const int MaxPackedBlockBytes = 37093;
    /// <summary>
    /// HashSlots must stay a power of two because Hash masks with HashSlots - 1; MaxMatch equals
    /// the top of length slot 43.
    /// </summary>
    private const int HashSlots = 1 << 16, MaxMatch = 4097;
    /// <summary>
    /// Returns the length, total packed bytes, uppercase hex SHA-256, CRC32, the match-token count,
    /// the summed comparison counts from EncodeBlock and the method value used.
    /// </summary>
    internal static Rar5EncodedContent Encode(Stream source, long length, Stream output, Rar5Compression compression, CancellationToken ct) {
        // Accepts lengths from 0 to 8 GiB only, and rejects undefined presets or a source that is
        // also the output.
        if (!Enum.IsDefined(compression) || length is < 0 or > 8L * 1024 * 1024 * 1024 || !source.CanRead || !output.CanWrite || ReferenceEquals(source, output)) throw Invalid("The RAR payload stream, length or compression preset is invalid.");
        ct.ThrowIfCancellationRequested();
        // An empty input is always stored, whatever preset was asked for; otherwise the preset
        // value is the method, and 0 means a raw copy.
        int bits = length == 0 ? (int)Rar5Compression.Store : (int)compression;
        if (length == 0) {
            // Even for length 0 the source must already be at its end.
            if (source.ReadByte() != -1) throw Changed();
            return new(0, 0, Convert.ToHexString(SHA256.HashData([])), 0, 0, 0, 0);
        }
        byte[] current = new byte[BlockBytes];
        // The packed buffer and hash tables are allocated once and reused by every block; raw
        // copying needs none of them.
        byte[]? packed = bits == 0 ? null : new byte[MaxPackedBlockBytes];
        int[]? heads = bits == 0 ? null : new int[HashSlots];
        int[]? previous = bits == 0 ? null : new int[BlockBytes];
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var crc = new ArchiveCrc32();
        long remaining = length, packedTotal = 0, tokens = 0, longMatches = 0;
        while (remaining > 0) {
            ct.ThrowIfCancellationRequested();
            int size = (int)Math.Min(BlockBytes, remaining);
            for (int at = 0; at < size;) {
                ct.ThrowIfCancellationRequested();
                int read = source.Read(current.AsSpan(at, size - at));
                // Read may return fewer bytes, so the loop keeps reading until the block is full;
                // a zero read means the source ended before the declared length.
                if (read <= 0 || read > size - at) throw Changed();
                at += read;
            }
            var span = current.AsSpan(0, size);
            // The digests cover the raw input, so they are the same whether the block is stored or
            // compressed.
            sha.AppendData(span);
            crc.Append(span);
            remaining -= size;
            if (bits == 0) {
                output.Write(span);
                packedTotal += size;
                continue;
            }
            // The block is marked last when no input remains. Depth is 1 << (bits - 1): a preset
            // value of 3 follows at most 4 chain candidates per position.
            var block = EncodeBlock(span, packed!, heads!, previous!, remaining == 0, 1 << bits - 1, ct);
            // Total packed output is capped at 80 GiB; writing the test as a subtraction keeps it
            // from overflowing.
            if (block.Length > 80L * 1024 * 1024 * 1024 - packedTotal) throw Limit();
            output.Write(packed!.AsSpan(0, block.Length));
            packedTotal += block.Length;
            tokens += block.Tokens;
            longMatches += block.LongMatches;
        }
        ct.ThrowIfCancellationRequested();
        // One more byte after the declared length means the source grew.
        if (source.ReadByte() != -1) throw Changed();
        return new(length, packedTotal, Convert.ToHexString(sha.GetHashAndReset()), crc.Value, tokens, longMatches, bits);
    }
    /// <summary>
    /// Returns the block's full byte count including its header, the number of match tokens, and
    /// the number of byte comparisons made. heads maps a hash to the newest position having it, and
    /// previous links each position to the older one.
    /// </summary>
    private static (int Length, int Tokens, int LongMatches) EncodeBlock(ReadOnlySpan<byte> data, byte[] output, int[] heads, int[] previous, bool last, int depth, CancellationToken ct) {
        // Clearing the heads keeps every match inside this block, so blocks decode independently.
        Array.Fill(heads, -1);
        // Bits start at byte 4, leaving room for the largest header: flags, check byte and two
        // size bytes.
        var code = new BitWriter(output, 4);
        // Fixed table of code lengths; no filter symbol is emitted.
        for (int i = 0; i < 20; i++) code.Write(i < 12 ? 4u : 5u, 4);
        // The bit-length table above gives twelve 4-bit codes, so canonically symbol n below 12
        // has code n, and CodeLength can write each length value as is.
        for (int i = 0; i < 306; i++) CodeLength(ref code, i < 206 ? 8 : 9);
        // With every distance code 6 bits and every aligned code 4 bits long, each code equals its
        // symbol, which is why distance slots and extra bits are written as plain fields.
        for (int i = 0; i < 64; i++) CodeLength(ref code, 6);
        for (int i = 0; i < 16; i++) CodeLength(ref code, 4);
        for (int i = 0; i < 44; i++) CodeLength(ref code, i < 20 ? 5 : 6);
        // The comparison budget is 4 × depth × block length: for a full block at depth 4, 524288
        // comparisons, after which the block fails.
        int at = 0, tokens = 0, compares = 0, maximum = checked(4 * depth * data.Length);
        while (at < data.Length) {
            ct.ThrowIfCancellationRequested();
            int length = 0, distance = 0;
            // A match needs three bytes to hash, so the last two positions are always literals.
            if (at + 2 < data.Length) {
                int candidate = heads[Hash(data, at)];
                int limit = Math.Min(MaxMatch, data.Length - at);
                for (int tried = 0; candidate >= 0 && tried < depth; tried++, candidate = previous[candidate]) {
                    // Only backward distances of 1 to 32768 are accepted; anything else is
                    // rejected as an invalid chain.
                    int found = at - candidate; if (found <= 0 || found > BlockBytes) throw Invalid("The RAR match chain is invalid.");
                    int common = 0;
                    while (common < limit) {
                        if (++compares > maximum) throw Limit();
                        // Cancellation is polled every 1024 comparisons.
                        if ((compares & 1023) == 0) ct.ThrowIfCancellationRequested();
                        if (data[candidate + common] != data[at + common]) break; common++;
                    }
                    // size is what the decoder adds back to the length for long distances: 1
                    // beyond 256 and 2 beyond 8192.
                    int size = (found > 256 ? 1 : 0) + (found > 8192 ? 1 : 0);
                    // A match must beat the best so far and reach 3 bytes, or 4 beyond distance
                    // 8192, so the adjusted length given to LengthSlot is at least 2. A match
                    // reaching limit cannot be beaten, so the search stops.
                    if (common > length && common >= Math.Max(3, 2 + size)) { length = common; distance = found; if (common == limit) break; }
                }
            }
            int advance = Math.Max(1, length);
            if (length != 0) {
                // Example: a 10-byte match at distance 9000 is sent as length 8, giving slot 6 and
                // main symbol 268.
                var lengthSlot = LengthSlot(length - (distance > 256 ? 1 : 0) - (distance > 8192 ? 1 : 0));
                MainSymbol(ref code, 262 + lengthSlot.Slot);
                code.Write((uint)lengthSlot.Extra, lengthSlot.Count);
                var distanceSlot = DistanceSlot(distance);
                code.Write((uint)distanceSlot.Slot, 6);
                code.Write((uint)distanceSlot.Extra, distanceSlot.Count);
                tokens++;
            } else MainSymbol(ref code, data[at]);
            // Every position the token covers enters its chain, stopping two bytes before the end
            // so Hash stays in bounds.
            for (int position = at, insertLimit = Math.Min(at + advance, data.Length - 2); position < insertLimit; position++) {
                int h = Hash(data, position); previous[position] = heads[h]; heads[h] = position;
            }
            at += advance;
        }
        // tail is the number of used bits in the final byte, 1 to 8: for 1203 bits, (1202 & 7) + 1
        // = 3. The table alone keeps TotalBits above zero.
        int tail = (code.TotalBits - 1 & 7) + 1;
        int payload = code.Finish() - 4;
        // Payloads up to 255 bytes need one size byte; larger ones take two, little-endian.
        int size1 = payload <= 255 ? 1 : 2;
        // Flags: top bit always set, 0x40 on the last block, bit 3 set when two size bytes follow,
        // and tail - 1 in the low three bits.
        byte first = (byte)(0x80 | (last ? 0x40 : 0) | (size1 - 1 << 3) | tail - 1);
        // With one size byte the payload moves back by one to close the gap; Span.CopyTo handles
        // the overlap.
        if (size1 == 1) output.AsSpan(4, payload).CopyTo(output.AsSpan(3));
        // The check byte starts as 0x5A XOR flags and takes in each size byte in the loop below.
        output[0] = first; output[1] = (byte)(0x5A ^ first);
        for (int i = 0; i < size1; i++) { output[2 + i] = (byte)(payload >> i * 8); output[1] ^= output[2 + i]; }
        return (payload + size1 + 2, tokens, compares);
    }
    /// <summary>
    /// Symbols below 206 use their value as an 8-bit code; later ones count up from 206 &lt;&lt; 1
    /// = 412 in 9 bits, so symbol 262 becomes 468.
    /// </summary>
    private static void MainSymbol(ref BitWriter writer, int symbol) {
        if (symbol < 206) writer.Write((uint)symbol, 8);
        else writer.Write((uint)(412 + symbol - 206), 9);
    }
    private static void CodeLength(ref BitWriter writer, int length) => writer.Write((uint)length, 4);
    /// <summary>
    /// Lengths 2 to 9 map straight to slots 0 to 7. From slot 8 on, slot / 4 - 1 extra bits follow
    /// base ((4 | slot &amp; 3) &lt;&lt; count) + 2. Example: 100 lands in slot 22, with base 98
    /// and extra 2 in 4 bits.
    /// </summary>
    private static (int Slot, int Extra, int Count) LengthSlot(int length) {
        if (length is >= 2 and <= 9) return (length - 2, 0, 0);
        for (int slot = 8; slot < 44; slot++) {
            int count = slot / 4 - 1, min = ((4 | slot & 3) << count) + 2;
            if (length >= min && length < min + (1 << count)) return (slot, length - min, count);
        }
        throw Invalid("The RAR match length is out of range.");
    }
    // Source offsets are validated above to one current block and therefore to at most 32768=2^15, not 2^15-1.
    private static (int Slot, int Extra, int Count) DistanceSlot(int distance) {
        if (distance <= 4) return (distance - 1, 0, 0);
        // Beyond 4, the two top bits of distance - 1 pick the slot and the rest are extra bits:
        // 32768 gives value 32767, count 13, bit 1, slot 29 and extra 8191.
        int value = distance - 1, count = BitOperations.Log2((uint)value) - 1;
        int bit = value >> count & 1;
        return (2 * (count + 1) + bit, value - ((2 | bit) << count), count);
    }
    /// <summary>
    /// Mixes three bytes and keeps the low 16 bits, one per slot of heads.
    /// </summary>
    private static int Hash(ReadOnlySpan<byte> bytes, int at) => (bytes[at] * 251 + bytes[at + 1]) * 251 + bytes[at + 2] & HashSlots - 1;
    private static ArchiveWriteException Invalid(string message) => new(ArchiveWriteReason.InvalidRequest, message);
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged, "The captured RAR input changed or ended unexpectedly.");
    private static ArchiveWriteException Limit() => new(ArchiveWriteReason.ResourceLimitExceeded, "The bounded RAR encoding budget was exceeded.");
    /// <summary>
    /// Packs bits most significant first. After each Write fewer than 8 bits wait in the cache, so
    /// a 32-bit write cannot overflow it.
    /// </summary>
    private ref struct BitWriter {
        private readonly Span<byte> _buffer; private int _position; private ulong _cache; private int _pending;
        internal int TotalBits { get; private set; }
        public BitWriter(byte[] buffer, int start) {
            _buffer = buffer; _position = start;
        }
        internal void Write(uint value, int count) {
            // Rejects counts over 32 and values wider than count bits.
            if (count is < 0 or > 32 || value >= 1UL << count) throw Invalid("The RAR bit field is invalid.");
            TotalBits = checked(TotalBits + count);
            _cache = _cache << count | value; _pending += count;
            while (_pending >= 8) { _pending -= 8; Byte((byte)(_cache >> _pending)); _cache &= (1UL << _pending) - 1; }
        }
        internal int Finish() {
            // Pads the last partial byte with zero low bits.
            if (_pending > 0) Byte((byte)(_cache << 8 - _pending));
            return _position;
        }
        private void Byte(byte value) {
            // Running past the buffer end fails with a resource-limit error, capping a packed
            // block at MaxPackedBlockBytes.
            if (_position >= _buffer.Length) throw Limit(); _buffer[_position++] = value;
        }
    }
}
