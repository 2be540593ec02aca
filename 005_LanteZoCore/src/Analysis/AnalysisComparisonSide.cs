namespace LanteZo.Core.Analysis;

/// <summary>Which side of a comparison a test reads.</summary>
public enum AnalysisComparisonSide
{
    CurrentOrPrevious,
    Current,
    Previous,
    Either,
    Both = CurrentOrPrevious,
    Any = CurrentOrPrevious
}
