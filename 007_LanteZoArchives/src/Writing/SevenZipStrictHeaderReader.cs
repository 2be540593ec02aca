/*
 * Forward-only cursor over a 7z metadata span that consumes fields from the front and throws a
 * malformed-archive error when a field runs past the end. Number decodes the variable-length
 * integer that Size, Count and Tag narrow with range checks. Require and End enforce record order
 * and exact consumption, and Bits reads bit vectors.
 */
using System.Buffers.Binary;
using LanteZo.Core.Archives;
namespace LanteZo.Archives.Writing;

internal ref struct SevenZipStrictHeaderReader
{
    private ReadOnlySpan<byte> _remaining;

    public SevenZipStrictHeaderReader(ReadOnlySpan<byte> bytes) => _remaining = bytes;

    internal int Remaining => _remaining.Length;

    internal byte Byte()
    {
        if (_remaining.IsEmpty) throw Invalid("The 7z metadata ends inside a field.");
        byte value = _remaining[0];
        _remaining = _remaining[1..];
        return value;
    }

    internal ReadOnlySpan<byte> Bytes(int count)
    {
        if (count < 0 || count > _remaining.Length)
            throw Invalid("The 7z metadata field exceeds its containing record.");
        var field = _remaining[..count];
        _remaining = _remaining[count..];
        return field;
    }

    internal ulong Number()
    {
        // Each leading one-bit of the first byte adds one little-endian byte, and the first byte's
        // remaining low bits form the top; 0x81 0x05 decodes to 0x100 | 0x05 = 261.
        byte first = Byte();
        byte mask = 0x80;
        ulong value = 0;
        for (int i = 0; i < 8; i++)
        {
            if ((first & mask) == 0) return value | ((ulong)(first & (mask - 1)) << (i * 8));
            value |= (ulong)Byte() << (i * 8);
            mask >>= 1;
        }
        // Reached only when the first byte is 0xFF: eight bytes follow and the first byte
        // contributes no value bits.
        return value;
    }

    internal long Size()
    {
        ulong value = Number();
        if (value > (ulong)long.MaxValue)
            throw new ArchiveWriteException(ArchiveWriteReason.BudgetExceeded,
                "A 7z extent exceeds the strict write profile's supported range.");
        return (long)value;
    }

    internal int Count(int maximum)
    {
        ulong value = Number();
        if (value > (ulong)(long)maximum)
            throw new ArchiveWriteException(ArchiveWriteReason.BudgetExceeded,
                "A 7z metadata count exceeds the strict write profile budget.");
        return (int)value;
    }

    internal uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4));

    internal ulong UInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));

    internal byte Tag()
    {
        ulong value = Number();
        // Identifiers above 255 are reported as unsupported rather than malformed.
        if (value > byte.MaxValue)
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedMetadataProfile,
                "The 7z record identifier needs a preservation implementation.");
        return (byte)value;
    }

    internal void Require(byte tag)
    {
        if (Tag() != tag) throw Invalid("The 7z metadata records are missing, repeated or out of order.");
    }

    internal void End()
    {
        if (Remaining != 0) throw Invalid("The 7z metadata record contains unaccounted bytes.");
    }

    internal bool[] Bits(int count, bool optional = false)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        if (optional)
        {
            // With the optional prefix, a flag of 1 means every item is defined and no vector
            // follows; only 0 and 1 are accepted.
            byte allDefined = Byte();
            if (allDefined > 1) throw Invalid("The 7z defined-vector flag is invalid.");
            if (allDefined == 1)
            {
                var all = new bool[count];
                Array.Fill(all, true);
                return all;
            }
        }
        // Bits are packed most significant first, so count 10 reads 2 bytes and item 8 is the top
        // bit of the second byte.
        var packed = Bytes((count + 7) / 8);
        var bits = new bool[count];
        for (int i = 0; i < count; i++)
            bits[i] = (packed[i / 8] & (0x80 >> (i & 7))) != 0;
        return bits;
    }

    private static ArchiveWriteException Invalid(string message) =>
        new(ArchiveWriteReason.MalformedArchive, message);
}
