namespace LanteZo.Core.Analysis;

/// <summary>State of a saved comparison's index.</summary>
public enum OwnedAnalysisComparisonIndexState
{
    Unavailable,
    Partial,
    Exact
}
