using System.Globalization;

namespace LanteZo.Recovery;

/// <summary>
/// Reads one volume's file system from a device: its live and deleted items with where their
/// content lies, and, where the file system allows it, a search of its free space. One reader per
/// volume is kept for as long as its scan is shown.
/// </summary>
internal abstract class VolumeReader
{
    protected VolumeReader(IBlockSource source, VolumeSlot slot)
    {
        Source = source;
        Slot = slot;
    }

    protected IBlockSource Source { get; }
    public VolumeSlot Slot { get; }
    public abstract string FileSystem { get; }
    public abstract int ClusterSize { get; }

    /// <summary>Bytes the free-space search would read, or null when this file system offers none.</summary>
    public virtual long? FreeSpaceSearchBytes => null;

    /// <summary>Lists the whole file system into a volume.</summary>
    public abstract RecoveryVolume Read(CancellationToken ct);

    /// <summary>
    /// Reads the free space for what the scan of <paramref name="volume"/> could not reach; returns
    /// a grouping row holding the finds, which the caller adds to the volume. The volume itself is
    /// not changed, so it can be listed while the search runs.
    /// </summary>
    public virtual RecoveryItem? SearchFreeSpace(RecoveryVolume volume, Action<long, long>? progress, CancellationToken ct) =>
        throw new NotSupportedException(FileSystem + " free space is not searched.");

    /// <summary>Deleted folders at any depth whose lists of contents may go on past what was read.</summary>
    public static int OpenListings(RecoveryItem item) => (item.OpenListing ? 1 : 0) + item.Children.Sum(OpenListings);

    /// <summary>The reader for the file system at <paramref name="slot"/>, or null when none is recognised there.</summary>
    public static VolumeReader? Open(IBlockSource source, VolumeSlot slot)
    {
        // A damaged first sector is read from the backup the search found it by.
        var probe = FileSystemProbe.At(source, slot.Offset);
        var boot = slot.Offset;
        if (probe is null && slot.DamagedStart)
        {
            foreach (var backup in new[] { slot.Offset + 6 * 512, slot.Offset + 12 * 512, slot.Offset + slot.Length - 512 })
                if (FileSystemProbe.At(source, backup) is { } found)
                {
                    probe = found;
                    boot = backup;
                    break;
                }
        }
        return probe?.FileSystem switch
        {
            "NTFS" => new NtfsReader(source, slot, source.ReadBytes(boot, 512)),
            "exFAT" => new ExFatReader(source, slot, source.ReadBytes(boot, 512)),
            "FAT12" or "FAT16" or "FAT32" => new FatReader(source, slot, source.ReadBytes(boot, 512)),
            _ => null,
        };
    }

    protected RecoveryVolume NewVolume(RecoveryItem root, string? label) => new()
    {
        FileSystem = FileSystem,
        Label = label,
        Offset = Slot.Offset,
        Length = Slot.Length,
        ClusterSize = ClusterSize,
        Root = root,
        Origin = Slot.Origin,
        Found = Slot.Found,
        DamagedStart = Slot.DamagedStart,
    };

    /// <summary>Adds the run [<paramref name="offset"/>, +<paramref name="length"/>) to the item's extents, joining it to the last one when they touch and agree.</summary>
    protected static void AddExtent(RecoveryItem item, long offset, long length, ExtentState state)
    {
        if (length <= 0) return;
        if (item.Extents.Count > 0)
        {
            var last = item.Extents[^1];
            if (last.State == state && (state is ExtentState.Hole or ExtentState.Lost || last.Offset + last.Length == offset))
            {
                item.Extents[^1] = last with { Length = last.Length + length };
                return;
            }
        }
        item.Extents.Add(new Extent(offset, length, state));
    }

    /// <summary>Adds <paramref name="count"/> clusters from <paramref name="first"/>, each told by what holds it now.</summary>
    protected void AddClusters(RecoveryItem item, long first, long count, Func<long, long> offsetOf, Func<long, bool?> allocated, long clusters, long firstCluster)
    {
        for (var i = 0L; i < count; i++)
        {
            var cluster = first + i;
            var inside = cluster >= firstCluster && cluster < firstCluster + clusters;
            var offset = inside ? offsetOf(cluster) : 0;
            var state = !inside || offset + ClusterSize > Source.Length ? ExtentState.Unreadable
                : !item.Deleted ? ExtentState.Live
                : allocated(cluster) switch { false => ExtentState.Free, true => ExtentState.Claimed, null => ExtentState.Unreadable };
            AddExtent(item, inside ? offset : -1, ClusterSize, state);
        }
    }

    /// <summary>
    /// Concludes a deleted file's state from its extents: whole when nothing else holds any of it,
    /// overwritten when other data holds all of it, partial in between; name-only when no record
    /// says where it was. Live items and folders keep no state.
    /// </summary>
    protected static void Assess(RecoveryItem item, string evidence)
    {
        item.Reasons = evidence;
        if (!item.Deleted || item.IsFolder) return;
        if (item.Resident is not null || item.Size == 0)
        {
            item.State = RecoveryState.Recoverable;
            item.Notes = item.Size == 0 ? "The file is empty; recovering it restores its name." : "Its bytes are kept inside its file-system entry, so they survive whole.";
            return;
        }
        if (item.Extents.Count == 0)
        {
            item.State = RecoveryState.NameOnly;
            item.Notes = "No record says where its content was; only the name survives.";
            return;
        }
        long total = 0, lost = 0;
        bool claimed = false, unreadable = false;
        var limit = item.Compressed is null ? item.Size : long.MaxValue;
        foreach (var extent in item.Extents)
        {
            var length = Math.Min(extent.Length, limit - total);
            if (length <= 0) break;
            total += length;
            if (extent.State is ExtentState.Claimed or ExtentState.Unreadable or ExtentState.Lost)
            {
                lost += length;
                claimed |= extent.State == ExtentState.Claimed;
                unreadable |= extent.State != ExtentState.Claimed;
            }
        }
        if (item.Compressed is null && total < item.Size)
        {
            lost += item.Size - total;
            unreadable = true;
            total = item.Size;
        }
        if (lost == 0)
        {
            item.State = RecoveryState.Recoverable;
            item.Notes = item.RunGuessed
                ? "Its clusters are free; the file system no longer records which follow the first, so they are taken in order. Verify the recovered bytes."
                : "Every cluster it used is free, so its content should be whole.";
        }
        else if (lost >= total && claimed && !unreadable)
        {
            item.State = RecoveryState.Overwritten;
            item.Notes = "Other data uses all of its space now; its content is gone.";
        }
        else
        {
            item.State = RecoveryState.Partial;
            item.Loss = new RecoveryLoss(lost, total, claimed, unreadable, item.RunGuessed);
            item.Notes = $"{RecoveryItem.Bytes(lost, CultureInfo.CurrentCulture)} of {RecoveryItem.Bytes(total, CultureInfo.CurrentCulture)} " +
                (claimed ? "lie in space other data uses now" : "could not be read") + "; those ranges read as zeros.";
        }
    }

    /// <summary>A FAT or exFAT date and time (local time, no zone unless <paramref name="offsetMinutes"/> says) as UTC ticks; 0 when invalid.</summary>
    protected static long DosTime(ushort date, ushort time, int tenMs = 0, int? offsetMinutes = null)
    {
        int year = 1980 + (date >> 9), month = (date >> 5) & 15, day = date & 31;
        int hour = time >> 11, minute = (time >> 5) & 63, second = (time & 31) * 2;
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 59) return 0;
        var stamp = new DateTime(year, month, day, hour, minute, second).AddMilliseconds(tenMs * 10);
        if (offsetMinutes is { } offset) return DateTime.SpecifyKind(stamp.AddMinutes(-offset), DateTimeKind.Utc).Ticks;
        return DateTime.SpecifyKind(stamp, DateTimeKind.Local).ToUniversalTime().Ticks;
    }
}
