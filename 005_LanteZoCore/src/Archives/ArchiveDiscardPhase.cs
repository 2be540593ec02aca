namespace LanteZo.Core.Archives;

/// <summary>The recorded phase of discarding an unpublished transaction's artifacts.</summary>
public enum ArchiveDiscardPhase
{
    Prepared,
    Cataloged,
    DeleteIntent,
    Deleted,
    Absent,
    Completed,
    NeedsReview,
}
