using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>Immutable page of bucket children plus every ancestor from the selected node to the volume root.</summary>
/// <param name="ParentId">Current bucket identifier.</param>
/// <param name="Scope">Exact or aggregate row describing the selected bucket or current directory.</param>
/// <param name="Sort">Stable order used by this page.</param>
/// <param name="Children">Bounded names within the current bucket and next resume token.</param>
/// <param name="Buckets">Exact sizes of each child representation band.</param>
/// <param name="Ancestors">Path components needed to display a full path without reading the current page twice.</param>
/// <param name="AncestorsComplete">True only when the selected node still reaches the volume root.</param>
public sealed record AnalysisExplorerPage(
    ulong ParentId,
    AnalysisHierarchyRow Scope,
    AnalysisHierarchySort Sort,
    AnalysisDatasetPage<AnalysisHierarchyRow> Children,
    ImmutableArray<AnalysisHierarchyBucket> Buckets,
    ImmutableArray<AnalysisPathMetadata> Ancestors,
    bool AncestorsComplete)
{
    /// <summary>True for largest-first byte ordering.</summary>
    public bool Descending { get; init; } = true;

    /// <summary>Rows omitted only after byte ordering could not represent their finite width.</summary>
    public int GeometrySkipped { get; init; }
}

/// <summary>Immutable answer to "why is this object this large?".</summary>
/// <param name="Row">Exact selected bucket or aggregate root.</param>
/// <param name="Object">Exact metadata copied only for an object row; nil for buckets and volume roots.</param>
/// <param name="Ancestors">Bounded parent path ending at the selected object's containing directory.</param>
/// <param name="AncestorsComplete">False when the bounded parent chain stopped before the volume root.</param>
/// <param name="Aliases">Bounded names that reference the same object or file bytes.</param>
/// <param name="Facts">Content classifications, package claims, and other storage justification facts.</param>
/// <param name="Issues">Traversal, measurement, ownership, and uncertainty explanations attached to this object.</param>
public sealed record AnalysisExplorerInspection(
    AnalysisHierarchyRow Row,
    AnalysisObjectMetadata? Object,
    ImmutableArray<AnalysisPathMetadata> Ancestors,
    bool AncestorsComplete,
    AnalysisDatasetPage<AnalysisPathMetadata> Aliases,
    AnalysisDatasetPage<StorageFact> Facts,
    AnalysisDatasetPage<AnalysisIssue> Issues);
