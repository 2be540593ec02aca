using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static class SevenZipBcj2Encoder
{
    private const uint RelativeLimit = 251_658_240;
    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidOption, "The BCJ2 source or four output grants are invalid.");
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.FileChanged, "The captured BCJ2 source changed or ended unexpectedly.");
    private static ArchiveWriteException Limit() => new(ArchiveWriteReason.ResourceLimit, "The BCJ2 output exceeded its derived stream budget.");

    /// <summary>
    /// Splits <paramref name="length"/> bytes of x86 code into BCJ2's four streams, written to
    /// <paramref name="outputs"/> in role order: the main bytes, the CALL (E8) targets, the JMP and
    /// Jcc (E9, 0F 8x) targets, both big-endian and absolute, and the range-coded choices. After
    /// each branch opcode with four bytes behind it, one bit says whether those bytes were moved:
    /// they are when the relative target lies within 240 MiB either way. The choice is coded with
    /// the byte before E8, or E9, or the Jcc model.
    /// </summary>
    internal static SevenZipBcj2Content Encode(Stream source, long length, Stream[] outputs, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(outputs);
        if (outputs.Length != 4 || outputs.Any(static output => output is null || !output.CanWrite) || length < 0) throw Invalid();
        using var input = new Input(source, length, ct);
        using var main = new Sink(outputs[0], length, ct);
        using var call = new Sink(outputs[1], length, ct);
        using var jump = new Sink(outputs[2], length, ct);
        using var choices = new Sink(outputs[3], checked(length + 5), ct);
        var range = new RangeEncoder(choices);
        long markers = 0, calls = 0, jumps = 0, position = 0;
        byte previous = 0;
        Span<byte> target = stackalloc byte[4];
        while (input.Ensure(1))
        {
            byte b = input.TakeByte();
            main.Put(b);
            position++;
            if (!IsBranch(previous, b))
            {
                previous = b;
                continue;
            }
            // The last byte of the source is never followed by a choice.
            if (!input.Ensure(1)) break;
            int model = b == 0xE8 ? previous : b == 0xE9 ? 256 : 257;
            markers++;
            if (!input.Ensure(4))
            {
                range.Bit(model, false);
                previous = b;
                continue;
            }
            uint relative = BinaryPrimitives.ReadUInt32LittleEndian(input.PeekFour());
            if (relative + RelativeLimit >= 2u * RelativeLimit)
            {
                range.Bit(model, false);
                previous = b;
                continue;
            }
            range.Bit(model, true);
            BinaryPrimitives.WriteUInt32BigEndian(target, relative + (uint)(position + 4));
            if (b == 0xE8)
            {
                call.Write(target);
                calls++;
            }
            else
            {
                jump.Write(target);
                jumps++;
            }
            input.SkipFour();
            position += 4;
            previous = (byte)(relative >> 24);
        }
        input.End();
        range.Finish();
        main.Finish();
        call.Finish();
        jump.Finish();
        choices.Finish();
        return new SevenZipBcj2Content(length, input.Digest(), input.Crc32,
            [main.Record(), call.Record(), jump.Record(), choices.Record()], markers, calls, jumps);
    }

    /// <summary>E8 or E9, or a 0F 80..8F conditional jump.</summary>
    internal static bool IsBranch(byte previous, byte current) =>
        (current & 0xFE) == 0xE8 || previous == 0x0F && (current & 0xF0) == 0x80;

    private sealed class Input : IDisposable
    {
        private readonly Stream source;
        private readonly long length;
        private readonly CancellationToken token;
        private readonly byte[] buffer = new byte[65528];
        private readonly IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        private ArchiveCrc32 crc;
        private long read;
        private int start;
        private int count;

        public Input(Stream source, long length, CancellationToken ct) { this.source = source; this.length = length; token = ct; }
        internal long Consumed { get; private set; }
        internal uint Crc32 => crc.Value;

        /// <summary>
        /// Returns true once at least wanted bytes are buffered, and false only when the declared
        /// length has been fully read and fewer remain.
        /// </summary>
        internal bool Ensure(int wanted)
        {
            while (count < wanted && read < length)
            {
                token.ThrowIfCancellationRequested();
                if (start != 0)
                {
                    // Moves the unread bytes to the front. Consumed slots are already zero, so
                    // only the old tail past both regions needs clearing: start 10 and count 3
                    // clear slots 10 to 12.
                    int c = start + count, d = Math.Max(start, count); buffer.AsSpan(start, count).CopyTo(buffer); if (c > d) buffer.AsSpan(d, c - d).Clear(); start = 0;
                }
                // Reads never go past the declared length, so a zero-byte read before that point
                // means the source ended early.
                int amount = (int)Math.Min(Math.Min(65524, buffer.Length - count), length - read), available = source.Read(buffer.AsSpan(count, amount));
                if (available <= 0 || available > amount) throw Changed();
                // Hash and CRC cover bytes as they are read, so they describe the whole source
                // only after End succeeds.
                hash.AppendData(buffer, count, available); crc.Append(buffer.AsSpan(count, available)); count += available; read += available;
            }
            return count >= wanted;
        }

        /// <summary>
        /// The caller must have had Ensure(1) return true. The slot is zeroed as it is consumed.
        /// </summary>
        internal byte TakeByte()
        {
            byte value = buffer[start]; buffer[start++] = 0; count--; Consumed++; return value;
        }

        internal ReadOnlySpan<byte> PeekFour() => buffer.AsSpan(start, 4);
        internal void SkipFour()
        {
            buffer.AsSpan(start, 4).Clear(); start += 4; count -= 4; Consumed += 4;
        }

        internal void End()
        {
            token.ThrowIfCancellationRequested();
            // After every declared byte is read and consumed, a source that is longer than
            // declared is caught by the one-byte probe read.
            if (Consumed != length || read != length || count != 0) throw Changed();
            Span<byte> sentinel = stackalloc byte[1];
            try { if (source.Read(sentinel) != 0) throw Changed(); }
            finally { CryptographicOperations.ZeroMemory(sentinel); }
        }
        internal string Digest() => Convert.ToHexString(hash.GetHashAndReset());
        public void Dispose() { hash.Dispose(); CryptographicOperations.ZeroMemory(buffer); }
    }

    private sealed class Sink(Stream output, long maximum, CancellationToken ct) : IDisposable
    {
        private readonly byte[] buffer = new byte[65524];
        private int count;
        private ArchiveCrc32 crc;
        internal long Bytes { get; private set; }
        internal void Put(byte value)
        {
            // The limit is checked before buffering, so Bytes never exceeds maximum.
            if (Bytes == maximum) throw Limit();
            buffer[count++] = value; Bytes++; if (count == buffer.Length) Finish();
        }
        internal void Write(ReadOnlySpan<byte> bytes)
        {
            // The whole span is checked first, so an oversized write adds nothing.
            if (bytes.Length > maximum - Bytes) throw Limit(); foreach (byte b in bytes) Put(b);
        }
        internal void Finish()
        {
            ct.ThrowIfCancellationRequested(); if (count == 0) return; output.Write(buffer.AsSpan(0, count)); crc.Append(buffer.AsSpan(0, count)); CryptographicOperations.ZeroMemory(buffer.AsSpan(0, count)); count = 0;
        }
        /// <summary>
        /// The CRC covers only flushed bytes, so call Finish before Record.
        /// </summary>
        internal SevenZipPackedStream Record() => new(Bytes, crc.Value);
        public void Dispose() => CryptographicOperations.ZeroMemory(buffer);
    }

    private sealed class RangeEncoder(Sink output)
    {
        /// <summary>
        /// Probabilities are out of 2048 and start at one half.
        /// </summary>
        private const uint Top = 1u << 24; private readonly ushort[] probabilities = Enumerable.Repeat((ushort)1024, 258).ToArray();
        private uint range = uint.MaxValue;
        private ulong low;
        private ulong cacheSize = 1;
        private byte cache;

        internal void Bit(int model, bool one)
        {
            // A zero bit keeps the lower share of range. Each bit moves its probability 1/32
            // toward the outcome: 1024 becomes 1056 after a zero and 992 after a one.
            Normalize(); uint value = probabilities[model], bound = (range >> 11) * value;
            if (one) { low += bound; range -= bound; probabilities[model] = (ushort)(value - (value >> 5)); }
            else { range = bound; probabilities[model] = (ushort)(value + ((2048 - value) >> 5)); }
        }
        private void Normalize()
        {
            if (range < Top) { ShiftLow(); range <<= 8; }
        }
        internal void Finish()
        {
            // Five shifts flush the cached byte and all four bytes of low.
            Normalize(); for (int i = 0; i < 5; i++) ShiftLow();
        }
        private void ShiftLow()
        {
            uint low32 = (uint)low, carry = (uint)(low >> 32);
            // A top byte of 0xFF with no carry is held back, because a later carry could still
            // change it.
            if (low32 < 0xFF00_0000U || carry != 0)
            {
                // Emits the cached byte plus carry, then the held 0xFF bytes, which wrap to 0x00
                // when there is a carry.
                byte value = cache; do { output.Put((byte)(value + carry)); value = 0xFF; } while (--cacheSize != 0); cache = (byte)(low32 >> 24);
            }
            // cacheSize starts at 1 so that the first flush writes the initial cache byte.
            cacheSize++; low = (uint)(low32 << 8);
        }
    }
}
