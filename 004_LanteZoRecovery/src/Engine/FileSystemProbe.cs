using System.Buffers.Binary;

namespace LanteZo.Recovery;

/// <summary>A boot sector recognised: which file system starts there and how long it says it is.</summary>
internal sealed record FileSystemProbe(string FileSystem, long Length)
{
    /// <summary>Reads the sector at <paramref name="offset"/> as an NTFS, exFAT or FAT boot sector; null for anything else.</summary>
    public static FileSystemProbe? At(IBlockSource source, long offset)
    {
        if (offset < 0 || offset + 512 > source.Length) return null;
        return Parse(source.ReadBytes(offset, 512));
    }

    /// <summary>The same reading from a sector already in hand.</summary>
    public static FileSystemProbe? Parse(ReadOnlySpan<byte> sector)
    {
        if (sector.Length < 512) return null;
        if (sector.Slice(3, 8).SequenceEqual("NTFS    "u8))
        {
            var bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(sector[11..]);
            var total = BinaryPrimitives.ReadInt64LittleEndian(sector[0x28..]);
            if (!SectorSize(bytesPerSector) || sector[13] == 0 || total <= 0) return null;
            // The sector count leaves out the backup boot sector at the volume's end.
            return new("NTFS", (total + 1) * bytesPerSector);
        }
        if (sector.Slice(3, 8).SequenceEqual("EXFAT   "u8))
        {
            var shift = sector[0x6C];
            var length = BinaryPrimitives.ReadInt64LittleEndian(sector[0x48..]);
            if (shift is < 9 or > 12 || sector[0x6D] > 25 - shift || length <= 0) return null;
            return new("exFAT", length << shift);
        }
        return Fat(sector) is { } fat ? new(fat.Kind, fat.Length) : null;
    }

    /// <summary>The FAT variant and length a BIOS parameter block states, or null when it is none.</summary>
    public static (string Kind, long Length, long Clusters)? Fat(ReadOnlySpan<byte> sector)
    {
        if (sector[510] != 0x55 || sector[511] != 0xAA || (sector[0] != 0xEB && sector[0] != 0xE9)) return null;
        int bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(sector[11..]);
        int perCluster = sector[13];
        int reserved = BinaryPrimitives.ReadUInt16LittleEndian(sector[14..]);
        int fats = sector[16];
        int rootEntries = BinaryPrimitives.ReadUInt16LittleEndian(sector[17..]);
        long total = BinaryPrimitives.ReadUInt16LittleEndian(sector[19..]);
        if (total == 0) total = BinaryPrimitives.ReadUInt32LittleEndian(sector[32..]);
        long fatSize = BinaryPrimitives.ReadUInt16LittleEndian(sector[22..]);
        if (fatSize == 0) fatSize = BinaryPrimitives.ReadUInt32LittleEndian(sector[36..]);
        if (!SectorSize(bytesPerSector) || perCluster == 0 || (perCluster & (perCluster - 1)) != 0 ||
            reserved == 0 || fats is < 1 or > 2 || total == 0 || fatSize == 0 || sector[21] < 0xF0) return null;
        var rootSectors = (rootEntries * 32L + bytesPerSector - 1) / bytesPerSector;
        var dataSectors = total - reserved - fats * fatSize - rootSectors;
        if (dataSectors <= 0) return null;
        var clusters = dataSectors / perCluster;
        var kind = clusters < 4085 ? "FAT12" : clusters < 65525 ? "FAT16" : "FAT32";
        // FAT32 keeps its root in clusters; a fixed root directory says FAT12 or FAT16.
        if ((kind == "FAT32") != (rootEntries == 0)) return null;
        return (kind, total * bytesPerSector, clusters);
    }

    private static bool SectorSize(int bytes) => bytes is 512 or 1024 or 2048 or 4096;
}
