/*
 * Holds one comparison row that pairs the previous and current entities with their change,
 * evidence, optional delta and explanation.
 */
namespace LanteZo.Core.Analysis;

internal sealed record AnalysisIndexedComparisonRow(
    ulong Id,
    AnalysisComparisonAccountingEntity? Previous,
    AnalysisComparisonAccountingEntity? Current,
    AnalysisChange Change,
    AnalysisComparisonEvidence Evidence,
    AnalysisDelta? Delta,
    string? Explanation)
{
    /// <summary>
    /// Null unless there is a delta and the previous value is known.
    /// </summary>
    internal double? RelativePercent => Delta is { } delta && Previous?.Value is { IsKnown: true } previous
        ? delta.RelativePercent(previous.Value.Value)
        : null;
}
