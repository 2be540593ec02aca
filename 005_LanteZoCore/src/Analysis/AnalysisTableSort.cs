namespace LanteZo.Core.Analysis;

/// <summary>Column a result table is ordered by.</summary>
public enum AnalysisTableSort
{
    ActiveMetric,
    Name,
    FileSize,
    FilePaths,
    MeasurementState
}
