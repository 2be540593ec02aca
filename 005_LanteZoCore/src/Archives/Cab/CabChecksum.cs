using System.Buffers.Binary;

namespace LanteZo.Core.Archives.Cab;

/// <summary>The CFDATA checksum: little-endian 32-bit words XORed into the seed, with a short tail packed high to low.</summary>
internal static class CabChecksum
{
    internal static uint Compute(ReadOnlySpan<byte> bytes, uint seed)
    {
        uint checksum = seed;
        int words = bytes.Length / 4;
        for (int i = 0; i < words; i++)
            checksum ^= BinaryPrimitives.ReadUInt32LittleEndian(bytes[(i * 4)..]);
        var tail = bytes[(words * 4)..];
        uint last = tail.Length switch
        {
            3 => (uint)tail[0] << 16 | (uint)tail[1] << 8 | tail[2],
            2 => (uint)tail[0] << 8 | tail[1],
            1 => tail[0],
            _ => 0,
        };
        return checksum ^ last;
    }
}
