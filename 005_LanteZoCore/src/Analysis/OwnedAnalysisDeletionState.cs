namespace LanteZo.Core.Analysis;

/// <summary>Outcome of deleting a stored analysis.</summary>
public enum OwnedAnalysisDeletionState
{
    Unchanged,
    Deleted,
    Kept,
    Restored,
    Uncertain,
    RecoveryRequired,
    Unconfirmed,
    Aborted,
    Completed = Deleted,
    CatalogRestoreConfirmed = Restored
}
