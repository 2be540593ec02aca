namespace LanteZo.Core.Analysis;

/// <summary>Choice offered to finish an interrupted replacement.</summary>
public enum OwnedAnalysisRecoveryAction
{
    Restore,
    CopyPrevious,
    FinishIncoming,
    RestorePrevious = Restore,
    CopyPreviousToNewName = CopyPrevious,
    KeepIncomingAndFinish = FinishIncoming,
    Finalize = FinishIncoming
}
