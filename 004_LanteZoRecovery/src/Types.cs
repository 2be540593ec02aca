namespace LanteZo.Recovery;

/// <summary>A byte range on one volume, with how it is known.</summary>
public readonly record struct Extent(long Offset, long Length, ExtentState State);

/// <summary>How much of a file was lost, and whether what is left is trustworthy.</summary>
public readonly record struct RecoveryLoss(long Lost, long Total, bool InUse, bool Unreadable, bool Guessed = false);

/// <summary>One read unit of a compressed file and its map onto the volume.</summary>
public sealed record CompressedUnit(IReadOnlyList<(long Offset, long Length)> Pieces, CompressedUnitKind Kind, bool Lost);

/// <summary>A compressed file's unit size and map.</summary>
public sealed record CompressedLayout(int UnitBytes, IReadOnlyList<CompressedUnit> Units);

/// <summary>What a recovery scan may do with the time it is given.</summary>
public sealed record RecoveryScanOptions
{
    /// <summary>Also search free space.</summary>
    public bool SearchFreeSpace { get; init; }
    /// <summary>Called with (bytes swept, bytes to sweep).</summary>
    public Action<long, long>? Progress { get; init; }
    /// <summary>Also search the whole device for file systems where no partition table says there is one.</summary>
    public bool SearchDisk { get; init; }
    /// <summary>Called with (bytes scanned, bytes to scan).</summary>
    public Action<long, long>? DiskProgress { get; init; }
}

/// <summary>A volume found on the device. <see cref="Root"/> is the volume as readable; <see cref="Orphans"/> is a
/// tree of the records not reachable from that root.</summary>
public sealed class RecoveryVolume
{
    public required string FileSystem { get; init; }
    public string? Label { get; set; }
    public long Offset { get; init; }
    public long Length { get; init; }
    public int ClusterSize { get; init; }
    public required RecoveryItem Root { get; init; }
    public RecoveryItem? Orphans { get; set; }
    /// <summary>
    /// The list is never null. It starts empty and is added to, not replaced.
    /// </summary>
    public List<string> Warnings { get; } = [];
    /// <summary>Bytes the file system itself counts as free, when it states that.</summary>
    public long? FreeBytes { get; set; }
    public int OpenListings { get; set; }
    /// <summary>The free-space search has been run.</summary>
    public bool FreeSpaceSearched { get; set; }
    /// <summary>How the volume was found; <see cref="VolumeOrigin.None"/> when it is not lost.</summary>
    public VolumeOrigin Origin { get; set; }
    public string? Found { get; set; }
    /// <summary>
    /// A volume counts as lost as soon as any origin other than None is recorded.
    /// </summary>
    public bool Lost => Origin != VolumeOrigin.None;
    public bool DamagedStart { get; set; }
    /// <summary>
    /// This is true for every lost volume and also for a found one whose start is damaged.
    /// </summary>
    public bool WholeFileSystem => Lost || DamagedStart;

    /// <summary>
    /// A blank or whitespace-only label is left out and any other is trimmed. So a label of " Data
    /// " on NTFS gives "NTFS Data", then the length in parentheses as RecoveryItem.Bytes formats
    /// it.
    /// </summary>
    public string Title => $"{FileSystem}{(string.IsNullOrWhiteSpace(Label) ? "" : " " + Label.Trim())} ({RecoveryItem.Bytes(Length)})";
}
