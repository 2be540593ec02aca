/*
 * Filters materialized comparison rows to one cohort of change kinds and sorts them by the chosen
 * order. The argument checks run at once, while filtering and sorting stay deferred until the
 * result is enumerated.
 */
namespace LanteZo.Core.Analysis;

/// Chooses a materialized cohort of the completed root-global comparison.
public static class AnalysisComparisonProjection
{
    public static IEnumerable<AnalysisComparisonRow> Apply(
        IEnumerable<AnalysisComparisonRow> rows,
        AnalysisComparisonCohort cohort,
        AnalysisComparisonOrder order)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Undefined enum values are rejected before any row is touched.
        if(!Enum.IsDefined(cohort)||!Enum.IsDefined(order))throw new ArgumentOutOfRangeException(nameof(cohort));
        rows=rows.Where(r=>InCohort(r.Change,cohort));
        // RelativeChange puts rows that have a percentage first, largest absolute value first;
        // CurrentAmount puts known current values first, largest first; Path sorts ordinally by
        // the first current path, or the first previous path when there is no current side; any
        // other order sorts by delta magnitude, with a missing delta counted as zero.
        return order switch
        {
            AnalysisComparisonOrder.RelativeChange=>rows.OrderByDescending(r=>r.RelativePercent is not null)
                .ThenByDescending(r=>double.Abs(r.RelativePercent??0)),
            AnalysisComparisonOrder.CurrentAmount=>rows.OrderByDescending(r=>r.Current?.Value.IsKnown??false)
                .ThenByDescending(r=>r.Current?.Value.Value??UInt128.Zero),
            AnalysisComparisonOrder.Path=>rows.OrderBy(r=>r.Current?.Paths[0]??r.Previous.Paths[0],StringComparer.Ordinal),
            _=>rows.OrderByDescending(r=>r.Delta?.Magnitude??UInt128.Zero)
        };
    }
    /// <summary>
    /// The Unknown cohort gathers four change kinds whose size or existence is uncertain; every
    /// other cohort matches exactly one kind.
    /// </summary>
    internal static bool InCohort(AnalysisChange change,AnalysisComparisonCohort cohort)=>cohort switch
    {
        AnalysisComparisonCohort.All=>true,
        AnalysisComparisonCohort.Unknown=>change is AnalysisChange.Unknown or AnalysisChange.PreviouslyUnknown or AnalysisChange.UnverifiedAdded or AnalysisChange.UnverifiedDeleted,
        AnalysisComparisonCohort.Growing=>change==AnalysisChange.Growing,
        AnalysisComparisonCohort.Shrinking=>change==AnalysisChange.Shrinking,
        AnalysisComparisonCohort.Added=>change==AnalysisChange.Added,
        AnalysisComparisonCohort.Removed=>change==AnalysisChange.Removed,
        AnalysisComparisonCohort.Moved=>change==AnalysisChange.Moved,
        AnalysisComparisonCohort.Attribution=>change==AnalysisChange.Attribution,
        AnalysisComparisonCohort.Replaced=>change==AnalysisChange.Replaced,
        AnalysisComparisonCohort.MetadataChanged=>change==AnalysisChange.MetadataChanged,
        AnalysisComparisonCohort.NoObservedMetadataChange=>change==AnalysisChange.NoObservedMetadataChange,
        _=>throw new ArgumentOutOfRangeException(nameof(cohort))
    };
}
