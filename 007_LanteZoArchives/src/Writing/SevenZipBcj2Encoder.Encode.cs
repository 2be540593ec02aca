using System.Buffers.Binary;

namespace LanteZo.Archives.Writing;

internal static partial class SevenZipBcj2Encoder
{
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
}
