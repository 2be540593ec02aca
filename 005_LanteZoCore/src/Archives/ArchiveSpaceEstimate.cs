namespace LanteZo.Core.Archives;

/// <summary>
/// The bytes one archive write may need beside its destination: the original it keeps until
/// publication, the stage it writes, the metadata envelope, a content snapshot, and any further
/// retained and reserve bytes. Equal estimates compare equal.
/// </summary>
public readonly record struct ArchiveSpaceEstimate(
    long OriginalBytes,
    long StageBytes,
    long MetadataBytes,
    long SnapshotBytes,
    long RetainedBytes,
    long ReserveBytes)
{
    /// <summary>The new bytes the write creates before anything is released.</summary>
    public long RequiredBytes => checked(StageBytes + MetadataBytes + SnapshotBytes + RetainedBytes + ReserveBytes);
}
