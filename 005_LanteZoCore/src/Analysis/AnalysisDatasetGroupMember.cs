/*
 * Immutable records describing one path's membership in a dataset group, and a result row pairing
 * that member with its assigned totals.
 */
namespace LanteZo.Core.Analysis;

public sealed record AnalysisDatasetGroupMember(
    AnalysisPathMetadata Path,
    AnalysisMeasurement LogicalLength,
    bool AccountingReference,
    DateTimeOffset? ModifiedUtc = null,
    ulong ModifiedPrecisionTicks = 0)
{
    public int? CapturedDepth { get; init; }
}

public sealed record AnalysisDatasetGroupRow(
    AnalysisDatasetGroupMember Member,
    AnalysisTotals Assigned,
    bool SharedElsewhere);
