namespace LanteZo.Core.Analysis;

/// <summary>Which changes a comparison view shows.</summary>
public enum AnalysisComparisonCohort
{
    All,
    Growing,
    Shrinking,
    Added,
    Removed,
    Moved,
    Attribution,
    Replaced,
    MetadataChanged,
    NoObservedMetadataChange,
    Unknown
}
