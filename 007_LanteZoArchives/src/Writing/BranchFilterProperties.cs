using System.Buffers.Binary;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>The properties of 7z's ARM64 and RISC-V branch filters.</summary>
internal static class BranchFilterProperties
{
    /// <summary>
    /// The start position the filter counts addresses from: none means 0, otherwise four
    /// little-endian bytes. The position must be aligned to the filter's instruction size
    /// (alignmentMask 3 for ARM64, 1 for RISC-V) and fit an int.
    /// </summary>
    internal static int InitialPosition(ReadOnlySpan<byte> properties, uint alignmentMask)
    {
        if (properties.IsEmpty) return 0;
        if (properties.Length != 4)
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidConfiguration,
                "The 7z branch filter properties are invalid.");
        uint position = BinaryPrimitives.ReadUInt32LittleEndian(properties);
        if ((position & alignmentMask) != 0 || position > int.MaxValue)
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                "The 7z branch filter start position is not supported.");
        return (int)position;
    }
}
