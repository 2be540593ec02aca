namespace LanteZo.Core.Analysis;

/// <summary>Column a result table is ordered by.</summary>
public enum AnalysisTableSort
{
    ActiveMetric,
    Name,
    FileSize,
    FilePaths,
    MeasurementState,
    Default = ActiveMetric,
    DefaultMeasure = ActiveMetric,
    Amount = ActiveMetric,
    Size = FileSize,
    Files = FilePaths,
    Objects = FilePaths,
    State = MeasurementState,
    Completeness = MeasurementState,
    Metadata = MeasurementState,
    Reclaim,
    FileContents,
    Disposition,
    SelectionOrder,
    Modified,
    Accounted,
    Attributes
}
