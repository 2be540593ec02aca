using System.Globalization;

namespace LanteZo.Recovery;

/// <summary>
/// One file or folder a volume scan found, live or deleted, with where its content lies (extents in
/// image offsets, or the bytes its record holds) and what that evidence says of it.
/// </summary>
public sealed class RecoveryItem
{
    public required string Name { get; init; }
    public bool IsFolder { get; init; }
    /// <summary>The file system marks the item deleted (or it was found only in free space).</summary>
    public bool Deleted { get; init; }
    /// <summary>The name's first character or more is a guess (a FAT short name whose first byte deletion overwrote).</summary>
    public bool NameUncertain { get; init; }
    /// <summary>LanteZo's own grouping row (lost records), not an item of the file system.</summary>
    public bool Pseudo { get; init; }
    /// <summary>Bytes of content; -1 for folders.</summary>
    public long Size { get; init; } = -1;
    /// <summary>Bytes the file system vouches for; past it the content reads as zeros.</summary>
    public long ValidLength { get; set; } = long.MaxValue;
    public long Modified { get; init; }
    public long Created { get; init; }
    public RecoveryItem? Parent { get; set; }
    public List<RecoveryItem> Children { get; } = [];
    /// <summary>Where the content lies, in file order; image offsets.</summary>
    public List<Extent> Extents { get; } = [];
    /// <summary>Content held in the record itself (an NTFS resident attribute).</summary>
    public byte[]? Resident { get; set; }
    /// <summary>An NTFS-compressed file's units; its extents then hold the raw clusters.</summary>
    public CompressedLayout? Compressed { get; set; }
    /// <summary>Past the first cluster the run is LanteZo's guess (a FAT chain deletion cleared).</summary>
    public bool RunGuessed { get; set; }
    /// <summary>The file system's own name for the record: "MFT record 42", "directory entry at 0x5000".</summary>
    public string Record { get; init; } = "";
    /// <summary>A deleted folder's list of contents may go on past what was read.</summary>
    public bool OpenListing { get; set; }
    public RecoveryState? State { get; set; }
    public RecoveryLoss? Loss { get; set; }
    public string Reasons { get; set; } = "";
    public string Notes { get; set; } = "";

    /// <summary>Deleted items at any depth below this one.</summary>
    public int DeletedBelow => Children.Sum(child => (child.Deleted && !child.Pseudo ? 1 : 0) + child.DeletedBelow);

    /// <summary>Items at any depth below this one.</summary>
    public int CountBelow => Children.Sum(child => (child.Pseudo ? 0 : 1) + child.CountBelow);

    /// <summary>Whether content can be read back at all.</summary>
    public bool HasContent => !IsFolder && State is not (RecoveryState.Overwritten or RecoveryState.NameOnly);

    /// <summary>The file ranges that read as zeros because other data, a bad read or nothing stands there now.</summary>
    public IReadOnlyList<(long Offset, long Length)> ZeroFilled
    {
        get
        {
            if (IsFolder || Resident is not null || Compressed is not null) return [];
            var ranges = new List<(long, long)>();
            long at = 0;
            foreach (var extent in Extents)
            {
                if (at >= Size) break;
                var length = Math.Min(extent.Length, Size - at);
                if (extent.State is ExtentState.Claimed or ExtentState.Unreadable or ExtentState.Lost)
                {
                    if (ranges.Count > 0 && ranges[^1].Item1 + ranges[^1].Item2 == at) ranges[^1] = (ranges[^1].Item1, ranges[^1].Item2 + length);
                    else ranges.Add((at, length));
                }
                at += length;
            }
            if (at < Size && Deleted) ranges.Add((at, Size - at));
            return ranges;
        }
    }

    /// <summary>A byte count the way volume titles and details show it: "512 bytes", "1.5 KB", "2 GB".</summary>
    public static string Bytes(long bytes) => Bytes(bytes, CultureInfo.CurrentCulture);

    /// <summary>The same, with numbers in the given culture's form.</summary>
    public static string Bytes(long bytes, IFormatProvider? numbers)
    {
        numbers ??= CultureInfo.CurrentCulture;
        if (bytes < 1024) return bytes.ToString("N0", numbers) + (bytes == 1 ? " byte" : " bytes");
        string[] units = ["KB", "MB", "GB", "TB", "PB", "EB"];
        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }
        return value.ToString(value < 10 ? "0.#" : "0", numbers) + " " + units[unit];
    }
}
