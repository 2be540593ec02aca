namespace LanteZo.Core.Archives;

/// <summary>The recorded phase of recovering an interrupted content update.</summary>
public enum ArchiveContentRecoveryPhase
{
    Reviewed,
    DeleteIntent,
    Deleted,
    Absent,
    Completed,
    NeedsReview,
}
