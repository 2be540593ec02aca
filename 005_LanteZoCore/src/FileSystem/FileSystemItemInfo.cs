namespace LanteZo.Core.FileSystem;

/// <summary>
/// Metadata of one local item, read without following a final link: IsLink is set for a symbolic
/// link or a name-surrogate reparse point, and Size is 0 for folders.
/// </summary>
public sealed record FileSystemItemInfo(
    string Path,
    string Name,
    bool IsDirectory,
    bool IsLink,
    long Size,
    DateTime ModifiedUtc,
    DateTime CreatedUtc,
    FileAttributes Attributes)
{
    /// <summary>The stored target of a link, as written; null for anything else.</summary>
    public string? LinkTarget { get; init; }
}

/// <summary>The kind of link a copy or a user asks to create.</summary>
public enum LinkKind
{
    Symbolic,
    SymbolicLink = Symbolic,
    HardLink,
    JunctionPoint,
}

/// <summary>Options of one file copy.</summary>
public sealed record FileCopyOptions
{
    /// <summary>Whether an existing destination may be replaced.</summary>
    public bool Overwrite { get; init; }
    /// <summary>Whether times and attributes are carried to the copy.</summary>
    public bool PreserveMetadata { get; init; } = true;
    /// <summary>Whether the copy is flushed to disk before it is published.</summary>
    public bool WriteThrough { get; init; } = true;
    /// <summary>Whether an EFS-protected source may arrive as an unprotected copy (Windows).</summary>
    public bool AllowDecryptedDestination { get; init; }
}

/// <summary>Reports bytes copied so far out of the total.</summary>
public delegate void CopyProgressCallback(long copied, long total);

/// <summary>The volume holding a path: its capacity and the file-system facts copies rely on.</summary>
public sealed record VolumeInfo(
    string Root,
    string FileSystem,
    long TotalBytes,
    long FreeBytes,
    bool CaseSensitive,
    bool SupportsLinks,
    TimeSpan TimestampPrecision);

/// <summary>How a recycle request went for one item.</summary>
public enum RecycleOutcome
{
    Recycled,
    Aborted,
    ReviewRequired,
    Failed,
}

/// <summary>One item sent to the recycle bin or trash; RecycledId is where it now lies.</summary>
public sealed record RecycleResult(string Path, RecycleOutcome Outcome, string? RecycledId, string? Reason);

/// <summary>Whether and how an item can reach the recycle bin or trash.</summary>
public enum RecycleClassification
{
    /// <summary>The platform's own bin or trash takes it.</summary>
    Native,
    /// <summary>The trash takes it with a sidecar record (XDG .trashinfo).</summary>
    Sidecar,
    Eligible,
    Unavailable,
    NoRecycleBin,
    TooLarge,
    Large,
    NameTooLong,
    Long,
}

/// <summary>Result of an identity-bound tree deletion: items removed, items kept, and why.</summary>
public sealed record BoundTreeDeletion(int Done, int Failed, IReadOnlyList<string> Problems)
{
    /// <summary>Read-only items kept because the caller declined to remove them.</summary>
    public int ReadOnlyKept { get; init; }
    /// <summary>Items kept because another program held them open.</summary>
    public int InUse { get; init; }
}
