namespace LanteZo.Core.Analysis;

/// <summary>Outcome of replacing a stored analysis.</summary>
public enum OwnedAnalysisReplacementState
{
    NotStarted,
    Completed,
    Replaced,
    ReplacedPreviousKept,
    Kept,
    Incomplete,
    Cancelled,
    Uncertain,
    Unconfirmed = Uncertain
}
