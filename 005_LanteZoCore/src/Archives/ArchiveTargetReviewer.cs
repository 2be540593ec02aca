using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives;

/// <summary>
/// Reviews a specific native archive against its already decoded manifest.
/// </summary>
internal sealed class ArchiveTargetReviewer
{
    // Opens the existing archive for reading.
    private readonly Func<string, CancellationToken, IArchiveTargetReadLease> _open;
    private readonly ArchiveAssessmentClient _assessor;

    public ArchiveTargetReviewer(
        Func<string, CancellationToken, IArchiveTargetReadLease> open,
        ArchiveAssessmentClient assessor)
    {
        _open = open;
        _assessor = assessor;
    }

    internal T ReadRetained<T>(
        ArchiveTargetReview review, Func<IArchiveRetainedFile, T> read, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(review);
        ArgumentNullException.ThrowIfNull(read);
        ct.ThrowIfCancellationRequested();
        using IArchiveTargetReadLease lease = _open(review.Path, ct);
        // The opened file is matched against the reviewed native object before any bytes are
        // handed to read.
        lease.File.Review(review.Native, ct);
        // Cancellation is checked again, because review can take time and read may be costly.
        ct.ThrowIfCancellationRequested();
        return read(lease.File);
    }

    /// <summary>
    /// Maps a protection-mode refusal back to the mode it names. Any other reason gives null.
    /// </summary>
    private static ArchiveEncryptionMode? ProtectionMismatch(ArchiveWriteReason reason) => reason switch
    {
        ArchiveWriteReason.ProtectionModeNone => ArchiveEncryptionMode.None,
        ArchiveWriteReason.ProtectionModeData => ArchiveEncryptionMode.Data,
        ArchiveWriteReason.ProtectionModeDataAndNames => ArchiveEncryptionMode.DataAndNames,
        _ => null
    };
}
