namespace LanteZo.Core.Jobs;


/// <summary>
/// Receipt under review, its pending cleanup state and observed length.
/// </summary>
public sealed record PendingDirectCopyCleanupReview(
    CopyArtifactReceipt Receipt,
    CopyCleanupPending Pending,
    long ObservedLength)
{
    /// <summary>The object exactly as it was observed for this review.</summary>
    public required DirectCopyCleanupObservation Exact { get; init; }
}
