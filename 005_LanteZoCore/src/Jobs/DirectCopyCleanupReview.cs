namespace LanteZo.Core.Jobs;


/// <summary>
/// Cleanup review pairing a receipt with the length observed for it.
/// </summary>
public sealed record DirectCopyCleanupReview(
    CopyArtifactReceipt Receipt,
    long ObservedLength);
