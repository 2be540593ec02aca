/*
 * Reverses RAR's standard filters on one decoded block. Apply dispatches on the filter type. The
 * E8, E8E9, ARM and Itanium cases rewrite address fields inside data itself and return data. The
 * delta, RGB and audio cases decode from data into the caller's scratch buffer and return that, so
 * callers must carry on with the returned array. fileOffset is the block's position in the
 * unpacked output, which the address filters use to turn stored addresses back into ones relative
 * to each instruction.
 */
using System.Buffers.Binary;

namespace LanteZo.Archives.Rar;

/// <summary>RAR's standard VM filters, applied to one decoded block. Each
/// filter rewrites bytes in place; none changes the block length.</summary>
internal static class RarFilters
{
    private const int E8FileSize = 0x1000000;

    public static byte[] Apply(RarFilter filter, byte[] data, int length,
        long fileOffset, ref byte[] scratch)
    {
        // Only the first length bytes are filtered; data may be longer than the block.
        var block = data.AsSpan(0, length);
        switch (filter.Type)
        {
            case RarFilterType.E8:
                E8(block, fileOffset, 0xE8, filter.Rar5);
                return data;
            case RarFilterType.E8E9:
                E8(block, fileOffset, 0xE9, filter.Rar5);
                return data;
            case RarFilterType.Arm:
                Arm(block, fileOffset);
                return data;
            case RarFilterType.Itanium:
                Itanium(block, fileOffset);
                return data;
            case RarFilterType.Delta:
                // The output span is the front of scratch, possibly after it was replaced, so
                // scratch is returned rather than data.
                Delta(block, Output(ref scratch, length), filter.Channels);
                return scratch;
            case RarFilterType.Rgb:
                Rgb(block, Output(ref scratch, length), filter.Width, filter.PosR);
                return scratch;
            case RarFilterType.Audio:
                Audio(block, Output(ref scratch, length), filter.Channels);
                return scratch;
            default:
                throw RarData.Unsupported("an unknown filter");
        }
    }

    // The scratch buffer grows to the longest filtered block and no further.
    private static Span<byte> Output(ref byte[] scratch, int length)
    {
        // A shorter buffer is replaced by an exact-length one; an equal or longer one is reused as
        // is.
        if (scratch.Length < length)
        {
            var bigger = new byte[length];
            // The old buffer's contents are cleared before it is dropped.
            Array.Clear(scratch);
            scratch = bigger;
        }
        return scratch.AsSpan(0, length);
    }

    /// <summary>The x86 CALL/JMP address translation both 2.9 filters share:
    /// absolute targets become offsets where still in file range.</summary>
    private static void E8(Span<byte> block, long fileOffset, byte second, bool rar5)
    {
        // offset tracks the output position of the byte after each opcode, so an operand is
        // converted relative to where it sits.
        int offset = unchecked((int)fileOffset);
        int i = 0;
        // A match needs the opcode plus a 4-byte operand, so scanning stops once fewer than 5
        // bytes remain.
        while (block.Length - i >= 5)
        {
            byte b = block[i++];
            offset++;
            if (b == 0xE8 || b == second)
            {
                // RAR 5 keeps the position modulo the 16 MiB translation range.
                if (rar5) offset = (int)((uint)offset % 0x1000000u);
                var target = block.Slice(i, 4);
                int absolute = BinaryPrimitives.ReadInt32LittleEndian(target);
                // With fileOffset 0 and an opcode at index 0, offset is 1 and a stored 0x50
                // becomes 0x4F. A stored -0x10 with offset 0x20 sums to 0x10, so it becomes
                // 0xFFFFF0. Values at or above 16 MiB, or negative with a negative sum, are left
                // alone.
                if (absolute < 0)
                {
                    if (absolute + offset >= 0)
                        BinaryPrimitives.WriteInt32LittleEndian(target, absolute + E8FileSize);
                }
                else if (absolute < E8FileSize)
                    BinaryPrimitives.WriteInt32LittleEndian(target, absolute - offset);
                // The operand is skipped so its bytes are never taken as opcodes, and offset moves
                // with it.
                offset += 4;
                i += 4;
            }
        }
    }

    private static void Arm(Span<byte> block, long fileOffset)
    {
        // Works on whole 4-byte words; a trailing partial word is left untouched.
        for (int i = 0; block.Length - i > 3; i += 4)
        {
            if (block[i + 3] == 0xEB)
            {
                // Only the low 24 bits change. At fileOffset 0 and i 8, a field of 0x10 becomes
                // 0x0E, and the top byte stays 0xEB.
                uint word = (uint)(block[i] | (block[i + 1] << 8) | (block[i + 2] << 16));
                word -= (uint)((fileOffset + i) / 4);
                block[i] = (byte)word;
                block[i + 1] = (byte)(word >> 8);
                block[i + 2] = (byte)(word >> 16);
            }
        }
    }

    // Itanium stores 5-bit slot masks per 16-byte bundle; each marked slot
    // holds a 41-bit little-endian field at a per-slot offset.
    private static readonly int[] s_itaniumMask = { 4, 4, 6, 6, 0, 0, 7, 7, 4, 4, 0, 0, 4, 4, 0, 0 };

    private static void Itanium(Span<byte> block, long fileOffset)
    {
        // offset counts 16-byte bundles from the member start, so it rises by one per bundle
        // below.
        uint offset = (uint)fileOffset >> 4;
        int i = 0;
        // The bound leaves room for GetBits, which reads 4 bytes from inside the bundle.
        while (block.Length - i > 21)
        {
            var bundle = block[i..];
            // Only low-5-bit values 16 to 31 index the mask table; smaller values skip the bundle.
            int bundleMask = (bundle[0] & 0x1F) - 16;
            if (bundleMask >= 0)
            {
                int mask = s_itaniumMask[bundleMask];
                if (mask != 0)
                {
                    for (int slot = 0; slot <= 2; slot++)
                    {
                        if ((mask & (1 << slot)) == 0) continue;
                        // Slot 1, for example, starts its field at bit 59 and has its 4-bit check
                        // at bit 83.
                        int bit = slot * 41 + 18;
                        if (GetBits(bundle, bit + 24, 4) == 5)
                        {
                            // The 20-bit field loses the bundle index and wraps within 20 bits
                            // when written back.
                            uint field = GetBits(bundle, bit, 20) - offset;
                            SetBits(bundle, bit, 20, field);
                        }
                    }
                }
            }
            i += 16;
            offset++;
        }
    }

    private static uint GetBits(Span<byte> b, int position, int count)
    {
        // Reads 4 bytes from the containing byte and shifts, so count plus the bit offset must fit
        // in 32 bits; 20 + 7 does.
        var field = BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(position >> 3, 4)) >> (position & 7);
        return field & ((1u << count) - 1);
    }

    private static void SetBits(Span<byte> b, int position, int count, uint bits)
    {
        // Only the masked bits are replaced; the other bits in the 4 bytes are written back
        // unchanged.
        uint mask = ((1u << count) - 1) << (position & 7);
        var target = b.Slice(position >> 3, 4);
        uint field = BinaryPrimitives.ReadUInt32LittleEndian(target);
        field = (field & ~mask) | ((bits << (position & 7)) & mask);
        BinaryPrimitives.WriteUInt32LittleEndian(target, field);
    }

    // Bytes arrive grouped by channel; each is subtracted from the previous
    // one of its channel (RAR's 8-bit delta, wrapping).
    private static void Delta(ReadOnlySpan<byte> input, Span<byte> output, int channels)
    {
        // With fewer input bytes than channels, the extra channels produce nothing.
        int count = Math.Min(channels, input.Length);
        int source = 0;
        for (int channel = 0; channel < count; channel++)
        {
            byte last = 0;
            for (int i = channel; i < output.Length; i += channels)
            {
                // Byte arithmetic wraps. With 2 channels and input 1, 2, 3, 4, output is 255, 253,
                // 253, 249, with channel 0 at indexes 0 and 2.
                last -= input[source++];
                output[i] = last;
            }
        }
    }

    // The predictive 24-bit colour filter.
    private static void Rgb(ReadOnlySpan<byte> input, Span<byte> output, int width, int posR)
    {
        int source = 0;
        for (int component = 0; component < 3; component++)
        {
            int last = 0;
            for (int i = component; i < output.Length; i += 3)
            {
                int predicted;
                // width is a byte distance, so above is the same component one row up.
                int above = i - width;
                if (above >= 3)
                {
                    int current = output[above];
                    int upperLeft = output[above - 3];
                    predicted = last + current - upperLeft;
                    int a = Math.Abs(predicted - last);
                    int b = Math.Abs(predicted - current);
                    int c = Math.Abs(predicted - upperLeft);
                    // Picks whichever of left, above and upper-left is nearest to left + above −
                    // upper-left, preferring left, then above. For 10, 20 and 15 the estimate is
                    // 15, and upper-left wins.
                    predicted = a <= b && a <= c ? last : (b <= c ? current : upperLeft);
                }
                else
                    predicted = last;
                // Differences are taken mod 256.
                last = (predicted - input[source++]) & 0xFF;
                output[i] = (byte)last;
            }
        }
        // Red and blue were stored as differences from green.
        for (int i = posR; i < output.Length - 2; i += 3)
        {
            // Starting at posR, each triple's red and blue gain the green byte, wrapping.
            byte g = output[i + 1];
            output[i] = (byte)(output[i] + g);
            output[i + 2] = (byte)(output[i + 2] + g);
        }
    }

    // The adaptive audio predictor, per channel.
    private static void Audio(ReadOnlySpan<byte> input, Span<byte> output, int channels)
    {
        int count = Math.Min(channels, input.Length);
        int source = 0;
        // errors[0] scores no change, and each later pair scores lowering or raising one weight.
        Span<int> errors = stackalloc int[7];
        Span<int> deltas = stackalloc int[3];
        Span<int> weights = stackalloc int[3];
        for (int channel = 0; channel < count; channel++)
        {
            int last = 0;
            int steps = 0;
            errors.Clear();
            deltas.Clear();
            weights.Clear();
            for (int i = channel; i < output.Length; i += channels)
            {
                // Prediction is in eighths: the previous sample times 8 plus weighted recent
                // deltas, then shifted and narrowed to a signed byte.
                int predicted = (last << 3) + weights[0] * deltas[0]
                    + weights[1] * deltas[1] + weights[2] * deltas[2];
                predicted = (sbyte)(predicted >> 3);
                int value = (sbyte)input[source++];
                predicted -= value;
                output[i] = (byte)predicted;
                int left = value << 3;
                errors[0] += Math.Abs(left);
                errors[1] += Math.Abs(left - deltas[0]);
                errors[2] += Math.Abs(left + deltas[0]);
                errors[3] += Math.Abs(left - deltas[1]);
                errors[4] += Math.Abs(left + deltas[1]);
                errors[5] += Math.Abs(left - deltas[2]);
                errors[6] += Math.Abs(left + deltas[2]);
                // The step is taken as a signed 8-bit change.
                int difference = (sbyte)(byte)(predicted - last);
                last = predicted;
                deltas[2] = deltas[1];
                deltas[1] = difference - deltas[0];
                deltas[0] = difference;
                // Adapts on the first sample and then every 32nd, after which all seven scores
                // restart from zero.
                if ((steps++ & 0x1F) == 0)
                {
                    int bestError = errors[0], bestIndex = 0;
                    errors[0] = 0;
                    for (int fi = 1; fi < errors.Length; fi++)
                    {
                        // Strict less-than keeps the earliest index on ties, so no change wins a
                        // tie with it.
                        if (errors[fi] < bestError)
                        {
                            bestError = errors[fi];
                            bestIndex = fi;
                        }
                        errors[fi] = 0;
                    }
                    // After this step, −1 means keep the weights; 0 lowers weights[0], 1 raises
                    // it, 2 lowers weights[1], and so on.
                    bestIndex--;
                    if (bestIndex >= 0)
                    {
                        int wi = bestIndex >> 1;
                        if ((bestIndex & 1) == 0)
                        {
                            if (weights[wi] >= -16) weights[wi]--;
                        }
                        else if (weights[wi] < 16)
                            weights[wi]++;
                    }
                }
            }
        }
    }
}
