namespace LanteZo.Core.Analysis;

/// <summary>Whether a path lies under a scan root. The backends answer Covered, their callers ask for Contained: one value.</summary>
public enum AnalysisRootContainment
{
    Unavailable,
    Contained,
    Disjoint,
    Covered = Contained
}
