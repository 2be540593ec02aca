namespace LanteZo.Core.Jobs;


/// <summary>
/// Cleanup review pairing a receipt with the length observed for it.
/// </summary>
public sealed record DirectCopyCleanupReview(
    CopyArtifactReceipt Receipt,
    long ObservedLength)
{
    /// <summary>The object exactly as it was observed for this review.</summary>
    public required DirectCopyCleanupObservation Exact { get; init; }
}
