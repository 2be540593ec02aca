namespace LanteZo.Recovery;

/// <summary>
/// A deeper search a recovery location offers: a FAT volume's free space, or a disk's space in no
/// partition; how many bytes it would read and whether it has run.
/// </summary>
public sealed class RecoverySearchState(RecoverySearchKind kind, long bytes, bool searched, int openListings = 0)
{
    public RecoverySearchKind Kind { get; } = kind;

    /// <summary>The search has run; its finds are listed.</summary>
    public bool Searched { get; } = searched;

    /// <summary>The volume's free bytes a free-space search reads.</summary>
    public long FreeBytes => Kind == RecoverySearchKind.FreeSpace ? bytes : 0;

    /// <summary>The disk's bytes in no partition a disk search reads.</summary>
    public long Unpartitioned => Kind == RecoverySearchKind.DiskGaps ? bytes : 0;

    /// <summary>Deleted folders whose lists of contents may go on in free space.</summary>
    public int OpenListings { get; } = openListings;
}
