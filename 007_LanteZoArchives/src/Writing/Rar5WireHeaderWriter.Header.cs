using LanteZo.Core.Archives;
using System.Buffers.Binary;

namespace LanteZo.Archives.Writing;

internal static partial class Rar5WireHeaderWriter
{
    /// <summary>
    /// Writes one plain RAR5 header: its CRC-32, its size, then type, flags, the extra-area size
    /// when there is one, the data size when the header has a data area, and the body (whose last
    /// <paramref name="extra"/> bytes are the extra area). Flags 0x01 and 0x02 follow from the
    /// extra area and the data area; given header flags keep their other bits.
    /// </summary>
    internal static void Header(Stream output, ReadOnlySpan<byte> body, int kind, long? packed, int extra, ulong? headerFlags = null)
    {
        if (kind < 0 || extra < 0 || extra > body.Length || packed < 0 || body.Length > ArchiveFormats.Rar5MaximumBodyBytes)
            throw new ArchiveWriteException(ArchiveWriteReason.HardBudget, "The RAR header exceeds its bounds.");
        ulong flags = (headerFlags ?? 0) & ~3UL | (extra > 0 ? 1UL : 0) | (packed is null ? 0 : 2UL);
        Span<byte> fields = stackalloc byte[40];
        int length = VarInt(fields, (ulong)kind);
        length += VarInt(fields[length..], flags);
        if (extra > 0) length += VarInt(fields[length..], (ulong)extra);
        if (packed is { } data) length += VarInt(fields[length..], (ulong)data);
        long size = (long)length + body.Length;
        Span<byte> prefix = stackalloc byte[8];
        int sizeBytes = VarInt(prefix[4..], (ulong)size);
        if (sizeBytes > 3) throw new ArchiveWriteException(ArchiveWriteReason.HardBudget, "The RAR header exceeds its encoded size bound.");
        var crc = new ArchiveCrc32();
        crc.Append(prefix.Slice(4, sizeBytes));
        crc.Append(fields[..length]);
        crc.Append(body);
        BinaryPrimitives.WriteUInt32LittleEndian(prefix, crc.Value);
        output.Write(prefix[..(4 + sizeBytes)]);
        output.Write(fields[..length]);
        output.Write(body);
    }
}
