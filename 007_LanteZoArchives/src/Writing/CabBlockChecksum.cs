using System.Buffers.Binary;

namespace LanteZo.Archives.Writing;

/// <summary>
/// The CFDATA checksum: the XOR of the data's little-endian 32-bit words, seeded with seed; 1 to 3
/// trailing bytes form one more word with the first of them in the highest used byte. A block's
/// checksum is that of its packed bytes, then of its two 16-bit size fields seeded with it.
/// </summary>
internal static class CabBlockChecksum
{
    internal static uint Compute(ReadOnlySpan<byte> data, uint seed)
    {
        uint sum = seed;
        int whole = data.Length & ~3;
        for (int i = 0; i < whole; i += 4) sum ^= BinaryPrimitives.ReadUInt32LittleEndian(data[i..]);
        uint tail = 0;
        var rest = data[whole..];
        for (int i = 0; i < rest.Length; i++) tail |= (uint)rest[i] << (8 * (rest.Length - 1 - i));
        return sum ^ tail;
    }
}
