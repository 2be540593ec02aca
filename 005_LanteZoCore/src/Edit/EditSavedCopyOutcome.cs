namespace LanteZo.Core.Edit;

/// <summary>Explains how a requested extra target copy was declared complete.</summary>
public enum EditSavedCopyRecoveryState
{
    /// <summary>
    /// Values follow declaration order, so inserting or reordering members changes their numbers.
    /// </summary>
    RecoveryCommitted,
    SelectedTargetStaged,
    AlreadyCurrent,
    TargetAdded,
    AmbiguousOutcome,
}

/// <summary>An extra saved copy, its recovery state and the reason for it.</summary>
public sealed record EditSavedCopyRecovery(
    string Destination,
    EditSavedCopyRecoveryState State,
    string Reason);
