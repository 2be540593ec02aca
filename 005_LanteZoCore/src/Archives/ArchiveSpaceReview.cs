using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives;

/// <summary>
/// The free space of one held destination directory, captured for one estimate. RequireAvailable
/// refuses the write when the estimate does not fit.
/// </summary>
internal sealed record ArchiveSpaceReview(
    string ParentIdentity,
    ArchiveSpaceEstimate Estimate,
    FileSystemCapacitySnapshot Capacity)
{
    internal void RequireAvailable()
    {
        if (Capacity.Available < Estimate.RequiredBytes)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.BudgetExceeded,
                "The destination does not have enough free space for this archive write.");
        }
    }
}
