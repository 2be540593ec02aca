namespace LanteZo.Core.Analysis;

/// <summary>Whether a path lies under a scan root.</summary>
public enum AnalysisRootContainment
{
    Unavailable,
    Contained,
    Disjoint,
    Covered
}
