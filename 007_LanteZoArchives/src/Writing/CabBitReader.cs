/*
 * Reads bits most-significant first from a span, either byte by byte or in little-endian 16-bit
 * units. A bit count advances through the span, and Peek, Read, Skip and AlignWord all work
 * against it. ICabBlockSource describes a supplier of data blocks. CabDecoderSet keeps one LZX
 * decoder, one MSZIP decoder and a 65535-byte payload buffer, resetting each decoder when it is
 * handed out again.
 */
using System.Buffers.Binary;

namespace LanteZo.Archives.Writing;

// MSB-first CAB bit reader. LZX and Quantum deliberately consume 16-bit units but retain their distinct bit rules.
internal ref struct CabBitReader(ReadOnlySpan<byte> payload, int start, bool words)
{
    private readonly ReadOnlySpan<byte> payload = payload;
    private readonly int start = (uint)start <= (uint)payload.Length
        ? start : throw new ArgumentOutOfRangeException(nameof(start));
    private readonly int unitBytes = words ? 2 : 1;
    private readonly int unitBits = (words ? 2 : 1) * 8;
    /// <summary>
    /// Only whole units after start count. With 7 bytes, start 0 and word mode, there are 3 units,
    /// giving 48 bits; the odd byte is never read.
    /// </summary>
    private readonly long bitLimit = (payload.Length - start) / (words ? 2 : 1) * (long)((words ? 2 : 1) * 8);
    private long bits;

    /// <summary>
    /// Skip can move past the limit, and Peek supplies zero bits there, so callers must check
    /// Overrun to detect truncated input.
    /// </summary>
    internal readonly bool Overrun => bits > bitLimit;

    /// <summary>
    /// Rounds up to a whole unit after clamping to the limit. In word mode, 17 bits consumed gives
    /// 2 units, so the position is start plus 4.
    /// </summary>
    internal readonly int Position =>
        start + (int)((Math.Min(bits, bitLimit) + unitBits - 1) / unitBits) * unitBytes;

    /// <summary>
    /// Returns up to 16 bits without advancing, crossing unit boundaries as needed. Bits past the
    /// limit come back as zeros from the final shift. For example, peeking 5 with 3 bits left
    /// returns those 3 bits shifted left by 2.
    /// </summary>
    internal readonly uint Peek(int count)
    {
        if (count is < 1 or > 16) throw new ArgumentOutOfRangeException(nameof(count));
        long bit = bits;
        uint result = 0;
        while (count != 0 && bit < bitLimit)
        {
            int local = (int)(bit % unitBits), take = Math.Min(count, unitBits - local);
            int pos = start + (int)(bit / unitBits) * unitBytes;
            uint unit = unitBytes == 2 ? BinaryPrimitives.ReadUInt16LittleEndian(payload[pos..]) : payload[pos];
            result = (result << take) | ((unit >> (unitBits - local - take)) & ((1u << take) - 1));
            count -= take;
            bit += take;
        }
        return result << count;
    }

    internal void Skip(int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        bits += (uint)count;
    }

    /// <summary>
    /// Counts above 16 are split into two reads, with the first 16 bits forming the high part of
    /// the result.
    /// </summary>
    internal uint Read(int count)
    {
        if ((uint)count > 32) throw new ArgumentOutOfRangeException(nameof(count));
        if (count == 0) return 0;
        if (count > 16) return (Read(16) << (count - 16)) | Read(count - 16);
        uint value = Peek(count);
        Skip(count);
        return value;
    }

    internal void AlignWord() => AlignWord(false);

    /// <summary>
    /// pad is the distance to the next 16-bit boundary; at bits 20 it is 12, landing on 32. When
    /// already aligned, pad is 16, and a whole word is skipped only if skipAlignedWord is set.
    /// </summary>
    internal void AlignWord(bool skipAlignedWord)
    {
        if (unitBytes != 2)
            throw new InvalidOperationException("Word alignment requires a word stream.");
        int pad = 16 - (int)(bits & 15);
        if (pad != 16 || skipAlignedWord) Skip(pad);
    }
}

internal interface ICabBlockSource
{
    bool TryNext(Span<byte> payload, out int cbData, out int cbUncomp, out CabBlockCheck check);
    /// <summary>
    /// Defaults to false unless an implementation overrides it.
    /// </summary>
    bool UsesUnsignedReserve => false;
}

// Reusable foundation decoders for every folder frame in one stream.
internal sealed class CabDecoderSet
{
    private CabLzxDecoder? lzx;
    private CabMszipDecoder? mszip;
    private byte[]? payload;

    // DecodeStream is synchronously reentrant, but its decoders are single-owner scratch state.
    internal object? Owner { get; set; }
    internal byte[] Payload => payload ??= new byte[65535];

    /// <summary>
    /// The cached decoder is reused for each call and reset to the requested window. Callers
    /// therefore must not hold one across another call.
    /// </summary>
    internal CabLzxDecoder Lzx(int windowBits)
    {
        if (lzx is null) lzx = new(windowBits);
        else lzx.Reset(windowBits);
        return lzx;
    }

    internal CabMszipDecoder Mszip()
    {
        if (mszip is null) mszip = new();
        else mszip.Reset();
        return mszip;
    }
}
