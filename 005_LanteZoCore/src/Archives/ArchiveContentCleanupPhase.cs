namespace LanteZo.Core.Archives;

/// <summary>The recorded phase of removing the artifacts of a content update.</summary>
public enum ArchiveContentCleanupPhase
{
    Prepared,
    Cataloged,
    DeleteIntent,
    Deleted,
    Completed,
    NeedsReview,
}
