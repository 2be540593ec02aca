namespace LanteZo.Core.Analysis;

/// <summary>Which side of a comparison a test reads.</summary>
public enum AnalysisComparisonSide
{
    Current,
    Previous,
    Either,
    Both,
    CurrentOrPrevious = Either,
    Any = Either
}
