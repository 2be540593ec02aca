using System.Buffers.Binary;
using System.Globalization;

namespace LanteZo.Recovery;

/// <summary>
/// Finds FAT, exFAT and NTFS volumes that no partition table lists, in the space no listed volume
/// holds. The quick search looks only where partitions usually start; the full one checks every
/// megabyte boundary and every old cylinder boundary, and reads a damaged first sector from the
/// file system's backup (FAT32 sector 6, exFAT sector 12, NTFS at the volume's end).
/// </summary>
public static class PartitionSearch
{
    private const long Sector = 512, Megabyte = 1 << 20, Cylinder = 255 * 63 * Sector;

    /// <summary>Where a found partition starts, in the words a volume's details use: "1 MB (sector 2,048)".</summary>
    public static string Place(long offset, IFormatProvider? numbers) =>
        RecoveryItem.Bytes(offset, numbers) + " (sector " + (offset / Sector).ToString("N0", numbers ?? CultureInfo.CurrentCulture) + ")";

    /// <summary>The byte ranges no listed volume holds, each at least a megabyte.</summary>
    public static IReadOnlyList<(long Offset, long Length)> Gaps(long length, IEnumerable<VolumeSlot> slots)
    {
        var gaps = new List<(long, long)>();
        // The first megabyte holds the tables themselves, and no partition starts inside it but at sector 63.
        var at = 63 * Sector;
        foreach (var slot in slots.OrderBy(s => s.Offset))
        {
            if (slot.Offset - at >= Megabyte) gaps.Add((at, slot.Offset - at));
            at = Math.Max(at, slot.Offset + slot.Length);
        }
        // A GPT's backup takes the disk's last 33 sectors.
        var end = length - 33 * Sector;
        if (end - at >= Megabyte) gaps.Add((at, end - at));
        return gaps;
    }

    /// <summary>Volumes found where partitions usually start: sector 63, 1 MB, and the first megabyte boundary after each listed volume.</summary>
    public static IReadOnlyList<VolumeSlot> Quick(IBlockSource source, IReadOnlyList<VolumeSlot> slots, CancellationToken ct)
    {
        var candidates = new SortedSet<long> { 63 * Sector, Megabyte };
        foreach (var slot in slots) candidates.Add((slot.Offset + slot.Length + Megabyte - 1) / Megabyte * Megabyte);
        return Search(source, slots, candidates, false, null, ct);
    }

    /// <summary>Every megabyte boundary and old cylinder boundary in the gaps, and the disk's start and end (a volume imaged alone), reporting (bytes searched, bytes to search).</summary>
    public static IReadOnlyList<VolumeSlot> Full(IBlockSource source, IReadOnlyList<VolumeSlot> slots, Action<long, long>? progress, CancellationToken ct)
    {
        var candidates = new SortedSet<long> { 0, source.Length };
        foreach (var (offset, length) in Gaps(source.Length, slots))
        {
            for (var at = (offset + Megabyte - 1) / Megabyte * Megabyte; at < offset + length; at += Megabyte) candidates.Add(at);
            for (var at = offset / Cylinder * Cylinder; at < offset + length; at += Cylinder)
            {
                if (at >= offset) candidates.Add(at);
                if (at + 63 * Sector >= offset && at + 63 * Sector < offset + length) candidates.Add(at + 63 * Sector);
            }
        }
        return Search(source, slots, candidates, true, progress, ct);
    }

    private static IReadOnlyList<VolumeSlot> Search(IBlockSource source, IReadOnlyList<VolumeSlot> slots, SortedSet<long> candidates,
        bool backups, Action<long, long>? progress, CancellationToken ct)
    {
        var found = new List<VolumeSlot>();
        bool Free(long offset) => offset >= 0 && offset <= source.Length &&
            !slots.Concat(found).Any(s => offset >= s.Offset && offset < s.Offset + s.Length);
        var total = candidates.Count;
        var done = 0;
        foreach (var at in candidates)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Invoke(done++, total);
            if (!Free(at)) continue;
            if (FileSystemProbe.At(source, at) is { } probe)
            {
                found.Add(new VolumeSlot(at, Math.Min(probe.Length, source.Length - at), VolumeOrigin.Search,
                    probe.FileSystem + " boot sector at " + Place(at, CultureInfo.InvariantCulture)));
                continue;
            }
            if (!backups) continue;
            // A damaged first sector: FAT32 keeps a copy 6 sectors in, exFAT 12.
            if (FileSystemProbe.At(source, at + 6 * Sector) is { FileSystem: "FAT32" } fat)
                found.Add(new VolumeSlot(at, Math.Min(fat.Length, source.Length - at), VolumeOrigin.Search,
                    "FAT32 backup boot sector at " + Place(at + 6 * Sector, CultureInfo.InvariantCulture), true));
            else if (FileSystemProbe.At(source, at + 12 * Sector) is { FileSystem: "exFAT" } exfat)
                found.Add(new VolumeSlot(at, Math.Min(exfat.Length, source.Length - at), VolumeOrigin.Search,
                    "exFAT backup boot sector at " + Place(at + 12 * Sector, CultureInfo.InvariantCulture), true));
            // NTFS keeps its copy in the volume's last sector, just before a boundary.
            else if (FileSystemProbe.At(source, at - Sector) is { FileSystem: "NTFS" } ntfs)
            {
                var sector = source.ReadBytes(at - Sector, (int)Sector);
                var bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(sector.AsSpan(11));
                var start = at - ntfs.Length;
                if (bytesPerSector == Sector && Free(start) && FileSystemProbe.At(source, start) is null)
                    found.Add(new VolumeSlot(start, ntfs.Length, VolumeOrigin.Search,
                        "NTFS backup boot sector at " + Place(at - Sector, CultureInfo.InvariantCulture), true));
            }
        }
        progress?.Invoke(total, total);
        return found;
    }
}
