namespace LanteZo.Core.Archives;

/// <summary>The recorded phase of removing the private artifacts of a published creation.</summary>
public enum ArchiveCreationCleanupPhase
{
    Cataloged,
    DeleteIntent,
    Deleted,
    Absent,
    Completed,
    NeedsReview,
}
