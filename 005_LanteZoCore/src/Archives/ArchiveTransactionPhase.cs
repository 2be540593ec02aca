namespace LanteZo.Core.Archives;

/// <summary>
/// The recorded phase of one journaled archive write transaction. Preparing names the reserved
/// phase in which the stage and sidecars are created; CleanupUnavailable names a commit whose
/// private artifacts stay for review. The discard rule names the preparation phases before
/// publication as intents: DeleteIntent is Reserved, RetireIntent is Rebuilding and PublishIntent
/// is Verifying.
/// </summary>
public enum ArchiveTransactionPhase
{
    Reserved,
    Rebuilding,
    Verifying,
    Finalizing,
    ReadyToPublish,
    Publishing,
    Reconciling,
    Activated,
    Cleaning,
    Committed,
    CommittedWithRetainedArtifacts,
    NotCommitted,
    RolledBack,
    NeedsReview,
    PublishIntent = Verifying,
    RetireIntent = Rebuilding,
    DeleteIntent = Reserved,
    Preparing = Reserved,
    CleanupUnavailable = CommittedWithRetainedArtifacts,
}
