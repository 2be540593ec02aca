namespace LanteZo.Core.Analysis;

/// <summary>Which changes a comparison view shows.</summary>
public enum AnalysisComparisonCohort
{
    All,
    Unknown,
    Added,
    Removed,
    Moved,
    Replaced,
    Growing,
    Shrinking,
    MetadataChanged,
    NoObservedMetadataChange,
    Attribution
}
