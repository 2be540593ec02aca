namespace LanteZo.Core.Archives;

/// <summary>The recorded phase of one in-place content update.</summary>
public enum ArchiveContentUpdatePhase
{
    Ready,
    SnapshotReserved,
    SnapshotCreated,
    SnapshotSealed,
    OutputPrepared,
    TransactionOpened,
    CommitIntent,
    Committed,
    CommittedWithRetainedArtifacts,
    RollbackUnavailableCommitted,
    RolledBackWithRetainedArtifacts,
    OriginalRetained,
    NeedsReview,
}
