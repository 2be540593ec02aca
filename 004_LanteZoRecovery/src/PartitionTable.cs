/*
 * Finds the byte ranges of a device's volumes, starting from its first sector. Find reads sector 0
 * once and picks a path from it. A recognised boot sector ends the search. A protective MBR, or a
 * sector without the boot signature, goes to Gpt at sector 1 and then at the last sector. A plain
 * MBR goes to Mbr, which hands container entries to Extended. Gpt checks both of its CRC-32 values
 * through Crc32 before it uses any entry.
 */
using System.Buffers.Binary;

namespace LanteZo.Recovery;

/// <summary>
/// Reads where a device's volumes lie: a GPT (the primary one, or the backup at the disk's end when
/// the primary is damaged), an MBR with its extended partitions, or, where the first sector is
/// itself a boot sector, the whole device as one volume.
/// </summary>
public static class PartitionTable
{
    /// <summary>
    /// Every LBA read from either table becomes a byte offset by multiplying with this size.
    /// </summary>
    private const int Sector = 512;

    /// <summary>The volumes the device's tables list, in table order. What was wrong with the tables goes to <paramref name="warnings"/>.</summary>
    public static IReadOnlyList<VolumeSlot> Find(IBlockSource source, List<string> warnings)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(warnings);
        // A device shorter than one sector can hold neither table, so it yields no volumes and no
        // warning.
        if (source.Length < Sector) return [];
        var first = source.ReadBytes(0, Sector);
        // A boot sector at the very start means a file system without a partition table.
        if (FileSystemProbe.Parse(first) is { } bare)
            return [new VolumeSlot(0, Math.Min(bare.Length, source.Length), VolumeOrigin.None, "the whole image is one file system")];
        // Bytes 510 and 511 hold the boot signature; without it the sector is treated as having no
        // MBR at all.
        var mbr = first[510] == 0x55 && first[511] == 0xAA;
        // The four primary entries are 16 bytes each from offset 446, with the type at byte 4; any
        // entry of type 0xEE marks the MBR as protective.
        var protective = mbr && Enumerable.Range(0, 4).Any(i => first[446 + i * 16 + 4] == 0xEE);
        // When a protective MBR's GPT copies both fail, control falls through to the MBR entries,
        // the protective entry included; a sector with no signature stops with no volumes instead.
        if (protective || !mbr)
        {
            if (Gpt(source, 1, VolumeOrigin.None, out var slots)) return slots;
            // The backup header sits in the last whole sector: a 1 MiB image has 2048 sectors, so
            // last is 2047; last > 1 keeps sectors 0 and 1 from being read as a backup.
            var last = source.Length / Sector - 1;
            if (last > 1 && Gpt(source, last, VolumeOrigin.BackupTable, out slots))
            {
                warnings.Add("The GPT at the disk's start is damaged or erased; its backup at the end was read instead.");
                return slots;
            }
            if (protective) warnings.Add("The protective MBR names a GPT, but neither GPT copy is readable.");
            if (!mbr) return [];
        }
        return Mbr(source, first, warnings);
    }

    private static bool Gpt(IBlockSource source, long lba, VolumeOrigin origin, out IReadOnlyList<VolumeSlot> slots)
    {
        slots = [];
        // Every failed check returns false with slots left empty, so the caller can go on to the
        // other copy.
        var header = source.ReadBytes(lba * Sector, Sector);
        if (!header.AsSpan(0, 8).SequenceEqual("EFI PART"u8)) return false;
        var size = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
        // The header's stated size bounds its CRC and must fit the sector read: at least 92, at
        // most 512.
        if (size is < 92 or > Sector) return false;
        var stated = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(16));
        var copy = header.AsSpan(0, size).ToArray();
        // The CRC is computed with its own field zeroed, so the stored value at offset 16 is
        // cleared in a copy first.
        copy.AsSpan(16, 4).Clear();
        if (Crc32(copy) != stated) return false;
        var entriesAt = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(72));
        var count = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(80));
        var entrySize = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(84));
        // These bounds limit the entry read to 1024 × 1024 bytes and keep each entry long enough
        // for the offsets read below.
        if (count is <= 0 or > 1024 || entrySize is < 128 or > 1024 || entriesAt <= 0) return false;
        // The entry array is found through the header's own LBA, so a backup header leads to its
        // own copy of the entries.
        var entries = source.ReadBytes(entriesAt * Sector, count * entrySize);
        if (Crc32(entries) != BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(88))) return false;
        var list = new List<VolumeSlot>();
        for (var i = 0; i < count; i++)
        {
            var entry = entries.AsSpan(i * entrySize, entrySize);
            // An entry whose 16-byte type GUID is all zero is unused and skipped, but it still
            // counts in the entry numbers shown.
            if (entry[..16].IndexOfAnyExcept((byte)0) < 0) continue;
            var start = BinaryPrimitives.ReadInt64LittleEndian(entry[32..]);
            var end = BinaryPrimitives.ReadInt64LittleEndian(entry[40..]);
            // Start and end LBAs are inclusive: start 2048 and end 4095 give 2048 sectors, a 1 MiB
            // volume at byte 1,048,576; an entry starting at 0 or ending before its start is
            // dropped.
            if (start <= 0 || end < start) continue;
            list.Add(new VolumeSlot(start * Sector, (end - start + 1) * Sector, origin,
                (origin == VolumeOrigin.None ? "GPT" : "backup GPT") + " entry " + (i + 1)));
        }
        slots = list;
        return true;
    }

    private static IReadOnlyList<VolumeSlot> Mbr(IBlockSource source, byte[] first, List<string> warnings)
    {
        var list = new List<VolumeSlot>();
        for (var i = 0; i < 4; i++)
        {
            var entry = first.AsSpan(446 + i * 16, 16);
            var type = entry[4];
            // Both are 32-bit sector numbers widened to long, so the byte multiplications below
            // cannot overflow.
            long start = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
            long count = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
            if (type == 0 || count == 0) continue;
            // These types count as extended containers: their logical partitions come from the
            // chain, and the container itself is not listed.
            if (type is 0x05 or 0x0F or 0x85)
            {
                Extended(source, start, list, warnings);
                continue;
            }
            list.Add(new VolumeSlot(start * Sector, count * Sector, VolumeOrigin.None, $"MBR entry {i + 1} (type 0x{type:X2})"));
        }
        return list;
    }

    /// <summary>Follows the chain of extended boot records; each names one logical partition and the next record.</summary>
    private static void Extended(IBlockSource source, long extended, List<VolumeSlot> list, List<string> warnings)
    {
        var next = extended;
        var seen = new HashSet<long>();
        // Logical partitions are numbered from 5, after the four primary slots; only listed
        // entries use up a number.
        var logical = 5;
        // The loop stops at a sector it has already visited or after 128 records, so a chain that
        // loops or runs long still ends.
        while (seen.Add(next) && seen.Count <= 128)
        {
            var record = source.ReadBytes(next * Sector, Sector);
            if (record[510] != 0x55 || record[511] != 0xAA)
            {
                warnings.Add($"An extended boot record at sector {next} is damaged; logical partitions after it are not listed.");
                return;
            }
            var entry = record.AsSpan(446, 16);
            // The first entry's start is relative to this record's sector: a record at 2148 with
            // an entry starting at 63 puts the partition at sector 2211.
            long start = BinaryPrimitives.ReadUInt32LittleEndian(entry[8..]);
            long count = BinaryPrimitives.ReadUInt32LittleEndian(entry[12..]);
            if (entry[4] != 0 && count > 0)
                list.Add(new VolumeSlot((next + start) * Sector, count * Sector, VolumeOrigin.None,
                    $"logical partition {logical++} (type 0x{entry[4]:X2})"));
            var link = record.AsSpan(462, 16);
            // The second entry links onward only when it has an extended type; any other type ends
            // the chain.
            if (link[4] is not (0x05 or 0x0F or 0x85)) return;
            // The link is relative to the container's start, not the current record: a container
            // at 2048 with a link of 100 puts the next record at sector 2148.
            next = extended + BinaryPrimitives.ReadUInt32LittleEndian(link[8..]);
        }
    }

    /// <summary>
    /// Each of the 256 entries is its index run through eight shift-and-xor rounds with the fixed
    /// constant; the table is built once, at class initialisation.
    /// </summary>
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>The CRC-32 a GPT header and its entry array carry.</summary>
    internal static uint Crc32(ReadOnlySpan<byte> data)
    {
        var crc = 0xFFFFFFFFu;
        // The low byte of the running value, xored with the input byte, picks the table entry; the
        // value starts as all ones and is inverted at the end.
        foreach (var b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }
}
