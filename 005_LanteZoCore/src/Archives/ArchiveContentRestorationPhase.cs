namespace LanteZo.Core.Archives;

/// <summary>The recorded phase of restoring an archive from its content snapshot.</summary>
public enum ArchiveContentRestorationPhase
{
    Prepared,
    RestoreIntent,
    CommitIntent,
    Committed,
    CommitUncertain,
    NeedsReview,
}
