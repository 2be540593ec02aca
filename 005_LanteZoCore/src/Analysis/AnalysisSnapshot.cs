/*
 * Immutable records carry analysis results: a snapshot of roots, nodes, objects, facts and issues
 * with its policy, phase and coverage; a node selection pinned to a session epoch and revision;
 * and an integer charge tied to a parent id. Extra totals and details are init-only properties set
 * in object initializers or with-expressions.
 */
using System;
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisSnapshot(
    SessionIdentity Identity,
    ImmutableArray<RootBinding> Roots,
    ImmutableArray<AnalysisNode> Nodes,
    ImmutableArray<AnalysisObject> Objects,
    ImmutableArray<StorageFact> Facts,
    ImmutableArray<AnalysisIssue> Issues,
    ScanPolicy Policy,
    AnalysisPhase Phase,
    NamespaceCoverage Coverage,
    AnalysisFreshness Freshness = AnalysisFreshness.Observed,
    AnalysisOrigin Origin = AnalysisOrigin.LiveSession,
    AnalysisTaint Taint = AnalysisTaint.OrdinarySensitive)
{
    public AnalysisPersistence Persistence { get; init; }
    public AnalysisCoverageRecord CoverageDetails { get; init; }
    /// <summary>
    /// Both total maps start empty rather than null, so a lookup works when no initializer set
    /// them.
    /// </summary>
    public ImmutableDictionary<MeasurementState, ulong> IssueTotals { get; init; } =
        ImmutableDictionary<MeasurementState, ulong>.Empty;

    public ImmutableDictionary<AnalysisBoundaryKind, ulong> BoundaryTotals { get; init; } =
        ImmutableDictionary<AnalysisBoundaryKind, ulong>.Empty;
}

public sealed record AnalysisSelection(
    Guid SessionId,
    long Epoch,
    long Revision,
    ImmutableArray<ulong> NodeIds)
{
    // ObjectIds stays an empty dimension unless set explicitly.
    public ImmutableArray<string> ObjectIds { get; init; } = ImmutableArray<string>.Empty;
    public AnalysisSelectionKind Kind { get; init; }
    public string ScopeSummary { get; init; } = "";
    public string FilterSummary { get; init; } = "";
    /// <summary>
    /// Counts NodeIds alone and ignores ObjectIds, so three node ids and two object ids give 3.
    /// </summary>
    public ulong ExactMemberCount => (ulong)NodeIds.Length;
}

// Stores pure integer charges, including 128-bit raw sums.
public sealed record AnalysisCharge(
    ulong ParentId,
    string Label,
    UInt128 Value,
    ImmutableArray<ulong> Aliases,
    bool Shared,
    bool IdentityUnverified,
    bool DirectorySelf = false);
