/*
 * Gathers coverage evidence while a captured analysis graph is walked. Path, Object, Alias, Fact
 * and Issue are fed nodes, objects, facts and issues: they count directories and file paths, tally
 * measurement states, and collect stale node and root ids. Complete is then called to check these
 * tallies against the header's enumeration progress and stale-event totals and to build the
 * dataset coverage. When the header carries imported coverage, each stale hint and the final
 * result go through that object instead. The header's stale-evidence roots and unlocated flag seed
 * the starting state.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

sealed class AnalysisIndexedCoverage
{
    private readonly AnalysisIndexedGraphHeader _header;
    private readonly Dictionary<MeasurementState, ulong> _measurements = [];
    /// <summary>
    /// Stale node ids, capped at 10000 by AddNode.
    /// </summary>
    private readonly HashSet<ulong> _nodes = [];
    private readonly HashSet<string> _roots;
    /// <summary>
    /// Turns false when the stale nodes pass the cap, or when the header's stale-event count is
    /// larger than the stale issues sampled.
    /// </summary>
    private bool _complete = true;
    /// <summary>
    /// Set when a change cannot be tied to any node or root.
    /// </summary>
    private bool _unlocated;
    /// <summary>
    /// Stale issues seen so far; Complete checks this against the header's exact event count.
    /// </summary>
    private ulong _sampledStale;
    private readonly AnalysisIndexedImportedCoverage? _imported;

    internal ulong Directories;
    internal ulong EligibleDirectories;
    internal ulong VerifiedPaths;
    internal ulong UnverifiedPaths;
    internal bool Changed;

    public AnalysisIndexedCoverage(AnalysisIndexedGraphHeader header)
    {
        _header = header;
        _roots = [.. _header.StaleEvidence?.RootIds ?? []];
        _unlocated = _header.StaleEvidence?.Unlocated ?? false;
        AnalysisCoverageRecord? source = _header.ImportedCoverage;
        _imported = source is null ? null : new AnalysisIndexedImportedCoverage(_header, source);
        // Recorded stale events mark the dataset as changed before any input is seen.
        Changed = _header.StaleEvidence?.Events > 0;
    }

    internal void Path(AnalysisNode node)
    {
        if (node.Kind is AnalysisKind.Directory)
            Directories++;
        // Only included, observed-metadata, non-cloud directories are eligible. Complete compares
        // this count with the requested enumeration count.
        if (node.Kind is AnalysisKind.Directory && node.IncludedByPolicy && node.MetadataState is MeasurementState.Observed && node.Cloud != true)
            EligibleDirectories++;
        if (node.MetadataState is MeasurementState.Changed)
            Stale(node.Id, node.RootId);
    }

    internal void Object(AnalysisObject value, bool hasAliases)
    {
        if (value.LogicalLength.State is MeasurementState.Changed || value.LinkCount.State is MeasurementState.Changed)
        {
            Changed = true;
            // A changed object with no alias paths has no place in the tree, so only the unlocated
            // flag records it.
            if (!hasAliases)
            {
                _unlocated = true;
                _imported?.Unlocated();
            }
        }
    }

    internal void Alias(AnalysisNode node, AnalysisObject value, bool changedFacts)
    {
        if (node.Kind is AnalysisKind.File && node.IncludedByPolicy)
        {
            if (value.VerifiedIdentity is null)
                UnverifiedPaths++;
            else
                VerifiedPaths++;
        }

        if (changedFacts || value.LogicalLength.State is MeasurementState.Changed || value.LinkCount.State is MeasurementState.Changed)
            Stale(node.Id, node.RootId);
    }

    internal void Fact(StorageFact fact, AnalysisNode? directory, bool hasAliases)
    {
        MeasurementState state = fact.Measurement.State;
        // checked makes a count overflow throw instead of wrapping.
        _measurements[state] = checked(_measurements.GetValueOrDefault(state) + 1UL);
        if (state is MeasurementState.Changed)
        {
            Changed = true;
            // The enclosing directory is used as the stale location. Without one, and without
            // aliases, the change is unlocated.
            if (directory is not null)
                Stale(directory.Id, directory.RootId);
            else if (!hasAliases)
            {
                _unlocated = true;
                _imported?.Unlocated();
            }
        }
    }

    internal void Issue(AnalysisIssue issue, string? resolvedRoot = null)
    {
        // Imported coverage sees every issue, stale or not.
        _imported?.Issue(issue, resolvedRoot);
        if (!AnalysisCoverage.IsStaleIssue(issue.Code, issue.State))
            return;

        _sampledStale++;
        if (issue.NodeId is { } node)
            AddNode(node);
        // resolvedRoot is used only when the issue carries no root of its own.
        if ((issue.RootId ?? resolvedRoot) is { } root)
            _roots.Add(root);
        if (issue.NodeId is null && issue.RootId is null)
            _unlocated = true;
        Changed = true;
    }

    internal void Stale(ulong node, string root)
    {
        Changed = true;
        _imported?.Node(node, root);
        AddNode(node);
        _roots.Add(root);
    }

    private void AddNode(ulong node)
    {
        if (_nodes.Contains(node))
            return;
        // Once 10000 distinct nodes are stored, new ids are dropped and completeness is cleared. A
        // repeated id never affects completeness.
        if (_nodes.Count < 10000)
        {
            _nodes.Add(node);
            return;
        }

        _complete = false;
    }

    internal AnalysisDatasetCoverage Complete(
        ImmutableDictionary<MeasurementState, ulong> issues,
        ImmutableDictionary<AnalysisBoundaryKind, ulong> boundaries,
        ulong sampledIssues,
        AnalysisFreshness freshness)
    {
        AnalysisEnumerationProgress? progress = _header.Enumeration;
        progress?.Validate();
        // For example, 5 requested against 4 eligible directories throws. For a finished
        // complete-under-policy run, requested must equal eligible, all must be completed and none
        // failed.
        if (progress is not null && (progress.Requested > EligibleDirectories
            || (_header.Coverage is NamespaceCoverage.CompleteUnderPolicy && _header.Phase is AnalysisPhase.Finished
            && (progress.Requested != EligibleDirectories || progress.Completed != progress.Requested || progress.Failed != 0))))
            throw new InvalidDataException("Enumeration coverage contradicts the captured directory graph.");

        ulong observableIssues = issues.Values.Aggregate(0UL, static (sum, value) => checked(sum + value));
        if (_header.StaleEvidence is { } exactStale)
        {
            // More sampled stale issues than the exact event total is a contradiction. Fewer means
            // the node and root lists are partial.
            if (exactStale.Events < _sampledStale)
                throw new InvalidDataException("Stale-event coverage understates its samples.");
            if (exactStale.Events > _sampledStale)
                _complete = false;
        }
        else if (observableIssues > sampledIssues)
        {
            _complete = false;
            _unlocated = true;
        }
        // A dataset reported as not unchanged, but with no change recorded anywhere, has an
        // unlocated change.
        if (freshness is not AnalysisFreshness.Unchanged && !Changed && _roots.Count == 0 && _nodes.Count == 0)
            _unlocated = true;

        var totals = new AnalysisCoverageRecord(
            progress?.Requested ?? 0,
            progress?.Completed ?? 0,
            progress?.Failed ?? 0,
            progress is not null && _header.Phase is AnalysisPhase.Finished && _header.Coverage is NamespaceCoverage.CompleteUnderPolicy,
            boundaries.Values.Aggregate(0UL, static (sum, value) => checked(sum + value)),
            issues.GetValueOrDefault(MeasurementState.Excluded),
            checked(issues.GetValueOrDefault(MeasurementState.Failed) + issues.GetValueOrDefault(MeasurementState.Changed)),
            issues.GetValueOrDefault(MeasurementState.Pending),
            _measurements.ToImmutableDictionary(),
            VerifiedPaths,
            UnverifiedPaths,
            [.._nodes.Order()])
        {
            BoundaryTotals = boundaries,
            StaleRootIds = [.._roots.Order(StringComparer.Ordinal)],
        };
        // Coverage counts as exact only when it is complete and no change is unlocated.
        return _imported is not null
            ? _imported.Complete(totals, Directories, EligibleDirectories, _complete && !_unlocated, _unlocated)
            : new AnalysisDatasetCoverage(totals, progress is not null, EligibleDirectories, _complete && !_unlocated, _unlocated);
    }
}
