/*
 * Summarises an analysis snapshot into a coverage record and describes a dataset by its counts.
 * Create checks the enumeration counters, splits policy-included file nodes by whether their
 * object has a verified identity, and takes issue and boundary totals from the snapshot's recorded
 * totals, tallying sampled issues only when none were recorded. Boundary tallies rely on
 * BoundaryKind, and stale node and root ids come from IsStaleEvidence.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

internal sealed record AnalysisStaleEvidence(
    ulong Events,
    ImmutableArray<string> RootIds,
    bool Unlocated
);

/// <summary>
/// IsStaleIssue also counts "device-not-responding", which IsStaleEvidence does not.
/// </summary>
public static class AnalysisCoverage
{
    // Unknown codes never count as a particular boundary kind.
    internal static bool IsStaleIssue(string code, MeasurementState state) =>
        state == MeasurementState.Changed
        || code is "source-changed-or-boundary"
            or "changed-during-observation"
            or "device-not-responding";

    /// <summary>
    /// Mount and volume codes both map to Mount; any other code yields null.
    /// </summary>
    public static AnalysisBoundaryKind? BoundaryKind(string code) => code switch
    {
        "source-mount-boundary" or "source-volume-boundary" => AnalysisBoundaryKind.Mount,
        "navigation-link-not-followed" => AnalysisBoundaryKind.NavigationLink,
        "cloud-directory-not-enumerated" => AnalysisBoundaryKind.CloudDirectory,
        "special-entry-not-traversed" => AnalysisBoundaryKind.SpecialEntry,
        "root-overlap-unverified" => AnalysisBoundaryKind.UnverifiedRootOverlap,
        "folder-excluded-by-scan-policy" => AnalysisBoundaryKind.FolderExclusion,
        _ => null,
    };

    /// <summary>
    /// Only codes with a kind are counted, so absent kinds have no key; for example, two
    /// "source-mount-boundary" issues and one "source-volume-boundary" issue give Mount = 3.
    /// </summary>
    public static ImmutableDictionary<AnalysisBoundaryKind, ulong> SampledBoundaries(
        AnalysisSnapshot snapshot
    ) =>
        snapshot.Issues
            .Select(i => BoundaryKind(i.Code))
            .Where(k => k is not null)
            .Select(k => k!.Value)
            .GroupBy(k => k)
            .ToImmutableDictionary(g => g.Key, g => (ulong)g.Count());

    public static AnalysisCoverageRecord Create(
        AnalysisSnapshot snapshot,
        ulong requested = 0,
        ulong completed = 0,
        ulong failed = 0
    )
    {
        // The subtraction runs only after completed ≤ requested holds, so it cannot wrap; for
        // example, requested 10 and completed 7 allow at most 3 failed. The all-zero defaults
        // pass.
        if (completed > requested || failed > requested - completed)
            throw new InvalidDataException("Invalid enumeration coverage.");

        // ToDictionary throws on a duplicate object id.
        var objects = snapshot.Objects.ToDictionary(
            o => o.Id,
            StringComparer.Ordinal
        );
        ulong verified = 0,
            unverified = 0;
        // A node without an ObjectId, or whose id matches no object, counts as unverified.
        foreach (var node in snapshot.Nodes.Where(n =>
            n.Kind == AnalysisKind.File && n.IncludedByPolicy
        ))
        {
            if (
                node.ObjectId is not null
                && objects.GetValueOrDefault(node.ObjectId)?.VerifiedIdentity is not null
            )
                verified++;
            else
                unverified++;
        }

        // Integrity counters come from the snapshot's recorded issue totals,
        // or are tallied from the sampled issues when none were recorded.
        var issueTotals =
            snapshot.IssueTotals.Count > 0
                ? snapshot.IssueTotals
                : snapshot
                    .Issues.GroupBy(i => i.State)
                    .ToImmutableDictionary(g => g.Key, g => (ulong)g.Count());
        // Recorded totals win outright, even when sampled issues would give different counts.
        var boundaries =
            snapshot.BoundaryTotals.Count > 0
                ? snapshot.BoundaryTotals
                : SampledBoundaries(snapshot);

        // Complete is true only for a finished phase with policy-complete coverage. The checked
        // sums throw OverflowException instead of wrapping. Failed and Changed issues share one
        // counter, and facts are counted per measurement state.
        return new AnalysisCoverageRecord(
            requested,
            completed,
            failed,
            snapshot.Phase == AnalysisPhase.Finished
                && snapshot.Coverage == NamespaceCoverage.CompleteUnderPolicy,
            boundaries.Values.Aggregate(0ul, (sum, value) => checked(sum + value)),
            Get(issueTotals, MeasurementState.Excluded),
            checked(
                Get(issueTotals, MeasurementState.Failed)
                    + Get(issueTotals, MeasurementState.Changed)
            ),
            Get(issueTotals, MeasurementState.Pending),
            snapshot
                .Facts.GroupBy(f => f.Measurement.State)
                .ToImmutableDictionary(g => g.Key, g => (ulong)g.Count()),
            verified,
            unverified,
            // Explicitly stale nodes, distinct per node, in snapshot order.
            [.. snapshot
                .Issues.Where(i => i.NodeId is ulong && IsStaleEvidence(i))
                .Select(i => (ulong)i.NodeId!)
                .Distinct()]
        )
        {
            // The summed boundary count above comes from this same dictionary, so the two agree.
            BoundaryTotals = boundaries,
            // Explicitly stale roots, distinct by ordinal id.
            StaleRootIds =
            [
                .. snapshot
                    .Issues.Where(i =>
                        i.RootId is not null && IsStaleEvidence(i))
                    .Select(i => i.RootId!)
                    .Distinct(StringComparer.Ordinal),
            ],
        };
    }

    /// <summary>
    /// An issue in the Changed state is stale whatever its code.
    /// </summary>
    internal static bool IsStaleEvidence(AnalysisIssue issue) =>
        issue.State == MeasurementState.Changed
        || issue.Code is "source-changed-or-boundary"
            or "changed-during-observation";

    /// <summary>
    /// A state missing from the totals reads as 0.
    /// </summary>
    private static ulong Get(
        ImmutableDictionary<MeasurementState, ulong> values,
        MeasurementState state
    ) => values.GetValueOrDefault(state);
}

/// <summary>
/// Issues sums IssueTotals with a checked sum and is 0 when they are empty. SampledIssues counts
/// only the issues carried in detail.
/// </summary>
public sealed record AnalysisDatasetDescriptor(
    SessionIdentity Identity,
    ImmutableArray<RootBinding> Roots,
    ScanPolicy Policy,
    AnalysisPhase Phase,
    NamespaceCoverage Coverage,
    AnalysisFreshness Freshness,
    AnalysisOrigin Origin,
    AnalysisTaint Taint,
    AnalysisPersistence Persistence,
    ulong Paths,
    ulong Objects,
    ulong Facts,
    ulong SampledIssues,
    ImmutableDictionary<MeasurementState, ulong> IssueTotals,
    ImmutableDictionary<AnalysisBoundaryKind, ulong> BoundaryTotals,
    AnalysisDatasetCoverage CoverageDetails
)
{
    /// <summary>Exact tallied size of issues; use <see cref="SampledIssues" /> to decide whether details are complete.</summary>
    public ulong Issues => IssueTotals.Values.Aggregate(0ul, (sum, value) => checked(sum + value));
}
