namespace LanteZo.Core.Analysis;

/// <summary>Outcome of planning a rolling-history capture.</summary>
public enum AnalysisHistoryPlanState
{
    Ready,
    Disabled,
    IncomingTooLarge,
    ClockUncertain,
    IncomingExpired,
    ProtectedEntries
}
