namespace LanteZo.Core.Jobs;

/// <summary>What became of one undo step.</summary>
public enum UndoOutcomeKind
{
    Restored,
    Removed,
    Kept,
    Failed,
    NotAttempted,
}
