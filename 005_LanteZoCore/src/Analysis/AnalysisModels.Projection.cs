/*
 * Immutable records that carry an analysis result. A projection stamped with a session, epoch and
 * revision holds charges, totals and node sets, while the totals and missing-charge records
 * summarise what was measured and what was not. Every collection property declared in the body
 * starts as an empty immutable collection.
 */
namespace LanteZo.Core.Analysis;

/// <summary>
/// DirectoryId stays null unless the creator passes one.
/// </summary>
public sealed record AnalysisMissingCharge(
    MeasurementState State,
    System.Collections.Immutable.ImmutableArray<ulong> Aliases,
    ulong? DirectoryId = null);

/// <summary>
/// The two sums are UInt128, giving headroom beyond ulong, while Missing holds a count for each
/// measurement state.
/// </summary>
public sealed record AnalysisTotals(
    System.UInt128 Known,
    System.UInt128 IdentityUnverified,
    ulong MatchingPaths,
    System.Collections.Immutable.ImmutableDictionary<MeasurementState, ulong> Missing,
    bool CompatibleBasis);

/// <summary>
/// Record equality compares the immutable collections by reference, not by their contents.
/// </summary>
public sealed record AnalysisProjection(
    System.Guid SessionId,
    long Epoch,
    long Revision,
    AnalysisMetric Metric,
    System.Collections.Immutable.ImmutableArray<AnalysisCharge> Charges,
    AnalysisTotals Totals,
    System.Collections.Immutable.ImmutableHashSet<ulong> MatchingNodes)
{
    /// <summary>
    /// Starting at Empty rather than default lets readers enumerate it without checking IsDefault.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<AnalysisMissingCharge> MissingCharges { get; init; }
        = System.Collections.Immutable.ImmutableArray<AnalysisMissingCharge>.Empty;

    public System.Collections.Immutable.ImmutableArray<AnalysisCharge> UnverifiedCharges { get; init; }
        = System.Collections.Immutable.ImmutableArray<AnalysisCharge>.Empty;

    internal AnalysisReportBases MeasurementBases { get; init; }

    internal System.Collections.Immutable.ImmutableArray<AnalysisCharge> ComparisonCharges { get; init; }
        = System.Collections.Immutable.ImmutableArray<AnalysisCharge>.Empty;

    public System.Collections.Immutable.ImmutableDictionary<ulong, MeasurementState> UnmeasuredStates { get; init; }
        = System.Collections.Immutable.ImmutableDictionary<ulong, MeasurementState>.Empty;

    public AnalysisTaint Taint { get; init; }
        = AnalysisTaint.OrdinarySensitive;

    public System.Collections.Immutable.ImmutableHashSet<ulong> UnknownFilterNodes { get; init; }
        = System.Collections.Immutable.ImmutableHashSet<ulong>.Empty;

    public System.Collections.Immutable.ImmutableHashSet<ulong> AliasContextNodes { get; init; }
        = System.Collections.Immutable.ImmutableHashSet<ulong>.Empty;

    public bool IncludesUnknownFilterResults { get; init; }

    /// <summary>
    /// Holds an empty string, not null, when no text is set.
    /// </summary>
    public string FilterText { get; init; } = string.Empty;

    internal bool UsesPanelFilter { get; init; }
}
