/*
 * Reads a source of declared length in buffered chunks, writes bytes to a stream under a byte
 * budget, and range-codes bits into such an output. Input refills a sliding buffer and updates
 * SHA-256 and CRC-32 on each chunk as it is read. Its End checks that every declared byte was read
 * and consumed and that the source has nothing more. Sink holds output bytes, refuses any byte
 * past its maximum, and flushes full buffers. RangeEncoder codes bits against adaptive
 * probabilities and emits its bytes through a Sink.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static partial class SevenZipBcj2Encoder
{
    private const uint RelativeLimit = 251_658_240;
    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.InvalidOption, "The BCJ2 source or four output grants are invalid.");
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.FileChanged, "The captured BCJ2 source changed or ended unexpectedly.");
    private static ArchiveWriteException Limit() => new(ArchiveWriteReason.ResourceLimit, "The BCJ2 output exceeded its derived stream budget.");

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
        /// Refills until at least wanted unconsumed bytes are held or the declared length is read,
        /// so it returns false only near the end of the source.
        /// </summary>
        internal bool Ensure(int wanted)
        {
            while (count < wanted && read < length)
            {
                token.ThrowIfCancellationRequested();
                if (start != 0)
                {
                    // Moves unconsumed bytes to the front and clears the vacated tail; with start
                    // 10 and count 4, bytes 10..13 go to 0..3 and 10..13 are zeroed.
                    int c = start + count, d = Math.Max(start, count); buffer.AsSpan(start, count).CopyTo(buffer); if (c > d) buffer.AsSpan(d, c - d).Clear(); start = 0;
                }
                // Reads no more than the free space, 65524 bytes, or what is left of the declared
                // length.
                int amount = (int)Math.Min(Math.Min(65524, buffer.Length - count), length - read), available = source.Read(buffer.AsSpan(count, amount));
                // An early zero-byte read, or a stream reporting more than it was asked for,
                // counts as a changed source.
                if (available <= 0 || available > amount) throw Changed();
                hash.AppendData(buffer, count, available); crc.Append(buffer.AsSpan(count, available)); count += available; read += available;
            }
            return count >= wanted;
        }

        /// <summary>
        /// Requires a prior Ensure(1) that returned true; the slot is zeroed once taken.
        /// </summary>
        internal byte TakeByte()
        {
            byte value = buffer[start]; buffer[start++] = 0; count--; Consumed++; return value;
        }

        /// <summary>
        /// Requires a prior Ensure(4) that returned true.
        /// </summary>
        internal ReadOnlySpan<byte> PeekFour() => buffer.AsSpan(start, 4);
        internal void SkipFour()
        {
            buffer.AsSpan(start, 4).Clear(); start += 4; count -= 4; Consumed += 4;
        }

        internal void End()
        {
            token.ThrowIfCancellationRequested();
            // A shorter source fails here, and the extra one-byte read below catches a longer one.
            if (Consumed != length || read != length || count != 0) throw Changed();
            Span<byte> sentinel = stackalloc byte[1];
            try { if (source.Read(sentinel) != 0) throw Changed(); }
            finally { CryptographicOperations.ZeroMemory(sentinel); }
        }
        /// <summary>
        /// GetHashAndReset resets the hash, so a second call would not return the source digest.
        /// </summary>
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
            if (Bytes == maximum) throw Limit();
            buffer[count++] = value; Bytes++; if (count == buffer.Length) Finish();
        }
        internal void Write(ReadOnlySpan<byte> bytes)
        {
            // Checks the whole span first, so a span that would pass the maximum adds nothing to
            // the buffer.
            if (bytes.Length > maximum - Bytes) throw Limit(); foreach (byte b in bytes) Put(b);
        }
        internal void Finish()
        {
            // The CRC covers only flushed bytes, so Record is accurate only after a last Finish.
            ct.ThrowIfCancellationRequested(); if (count == 0) return; output.Write(buffer.AsSpan(0, count)); crc.Append(buffer.AsSpan(0, count)); CryptographicOperations.ZeroMemory(buffer.AsSpan(0, count)); count = 0;
        }
        internal SevenZipPackedStream Record() => new(Bytes, crc.Value);
        public void Dispose() => CryptographicOperations.ZeroMemory(buffer);
    }

    private sealed class RangeEncoder(Sink output)
    {
        /// <summary>
        /// Probabilities use an 11-bit scale; each of the 258 models starts at 1024, half of 2048.
        /// </summary>
        private const uint Top = 1u << 24; private readonly ushort[] probabilities = Enumerable.Repeat((ushort)1024, 258).ToArray();
        private uint range = uint.MaxValue;
        private ulong low;
        private ulong cacheSize = 1;
        private byte cache;

        internal void Bit(int model, bool one)
        {
            // With value 1024 a one moves it to 992 and a zero to 1056, a step of one
            // thirty-second of the gap.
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
            // Five shifts push out the pending cache byte and every byte of low.
            Normalize(); for (int i = 0; i < 5; i++) ShiftLow();
        }
        private void ShiftLow()
        {
            uint low32 = (uint)low, carry = (uint)(low >> 32);
            if (low32 < 0xFF00_0000U || carry != 0)
            {
                // Writes the pending byte plus carry, then one byte for each remaining count as
                // 0xFF plus carry, which wraps to 0x00 on a carry; the initial cache of 0 makes
                // the first byte written 0.
                byte value = cache; do { output.Put((byte)(value + carry)); value = 0xFF; } while (--cacheSize != 0); cache = (byte)(low32 >> 24);
            }
            cacheSize++; low = (uint)(low32 << 8);
        }
    }
}
