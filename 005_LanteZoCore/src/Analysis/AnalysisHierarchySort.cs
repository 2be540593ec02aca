/*
 * Names the orders a hierarchy level can be sorted by, with many aliases sharing one value.
 */
namespace LanteZo.Core.Analysis;

/// <summary>Order of a hierarchy level.</summary>
public enum AnalysisHierarchySort
{
    Metric,
    Name,
    FileSize,
    Files,
    State,
    Default = Metric,
    LargestFirst = Metric,
    Size = Metric,
    Order = Metric,
    AllocatedBytes = Metric,
    AllocatedProduct = Metric,
    Items = Files,
    Objects = Files,
    MetadataState = State,
    Completeness = State,
    /// <summary>
    /// Reclaim follows Completeness, which equals State, so Reclaim, FileContents and Disposition
    /// take the three values after State.
    /// </summary>
    Reclaim,
    FileContents,
    Disposition
}
