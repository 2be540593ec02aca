/*
 * Checks an imported inventory's declared coverage record against its graph header and against the
 * coverage recomputed during import, and throws InvalidDataException on any contradiction. The
 * constructor validates the record's shape, the caller then reports stale evidence through Node,
 * Unlocated and Issue, and Complete runs last to cross-check the totals and build the result.
 * There are two modes. A record with a Qualification has its declared stale nodes and roots
 * checked as the evidence arrives. A legacy record without one has its stale lists rebuilt from
 * changed issues and compared in order at the end.
 */
using System.Collections.Immutable;
using System.IO;

namespace LanteZo.Core.Analysis;

internal sealed class AnalysisIndexedImportedCoverage
{
    private readonly AnalysisIndexedGraphHeader _header;
    private readonly AnalysisCoverageRecord _declared;
    /// <summary>
    /// Declared stale nodes; _remaining starts as a copy and Node removes each reported id, so in
    /// qualified mode Complete rejects any declared node that was never reported.
    /// </summary>
    private readonly HashSet<ulong> _nodes;
    private readonly HashSet<ulong> _remaining;
    private readonly HashSet<string> _roots;
    /// <summary>
    /// Legacy stale lists keep first-seen order, while the paired seen-sets drop duplicates,
    /// because Complete compares them with SequenceEqual against the declared arrays.
    /// </summary>
    private readonly List<ulong> _legacyNodes = [];
    private readonly List<string> _legacyRoots = [];
    private readonly HashSet<ulong> _legacySeen = [];
    private readonly HashSet<string> _legacyRootsSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Set by any stale evidence at all; Complete uses it to reject stale evidence under Unknown
    /// freshness, or a missing one under changed freshness.
    /// </summary>
    private bool _knownStale;
    private bool _unlocated;

    internal AnalysisIndexedImportedCoverage(
        AnalysisIndexedGraphHeader header,
        AnalysisCoverageRecord declared)
    {
        _header = header;
        _declared = declared;
        // Rejects default arrays, null maps, more than 10,000 stale nodes and more stale roots
        // than the header has. The failed-count subtraction cannot underflow because the
        // short-circuit has already ensured completed ≤ requested; for example, requested 10 and
        // completed 7 allows at most 3 failed.
        if (declared.StaleScopeNodes.IsDefault
            || declared.StaleRootIds.IsDefault
            || declared.BoundaryTotals is null
            || declared.MeasurementStates is null
            || declared.StaleScopeNodes.Length > 10_000
            || declared.StaleRootIds.Length > header.Roots.Length
            || declared.EnumerationCompleted > declared.EnumerationRequested
            || declared.EnumerationFailed > declared.EnumerationRequested
                - declared.EnumerationCompleted)
        {
            throw Invalid();
        }
        _nodes = declared.StaleScopeNodes.ToHashSet();
        _remaining = [.. _nodes];
        _roots = declared.StaleRootIds.ToHashSet(StringComparer.Ordinal);
        // A set smaller than its source array means the array held duplicates; every stale root
        // must also name a header root.
        if (_nodes.Count != declared.StaleScopeNodes.Length
            || _roots.Count != declared.StaleRootIds.Length
            || _roots.Any(id => !header.Roots.Any(root => root.Id == id)))
        {
            throw Invalid();
        }
        AnalysisCoverageQualification? qualification = declared.Qualification;
        // Only qualified records must be sorted ascending and must not claim complete stale scopes
        // while also having unlocated ones; legacy lists are matched in observed order instead.
        if (qualification is not null && (qualification.StaleScopesComplete
            && qualification.HasUnlocatedStaleScopes
            || !declared.StaleScopeNodes.SequenceEqual(declared.StaleScopeNodes.Order())
            || !declared.StaleRootIds.SequenceEqual(
                declared.StaleRootIds.Order(StringComparer.Ordinal))))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// In legacy mode this only marks stale; in qualified mode the root must be declared stale, and
    /// so must the node when scopes are claimed complete. Reporting the same id twice is harmless.
    /// </summary>
    internal void Node(ulong id, string root)
    {
        _knownStale = true;
        if (_declared.Qualification is not { } qualification)
        {
            return;
        }
        if (!_roots.Contains(root) || qualification.StaleScopesComplete && !_nodes.Contains(id))
        {
            throw Invalid();
        }
        _remaining.Remove(id);
    }

    internal void Unlocated()
    {
        _knownStale = true;
        _unlocated = true;
    }

    /// <summary>
    /// Changed issues feed the legacy lists even when IsStaleIssue rejects them; only stale issues
    /// go on to Node and the root checks.
    /// </summary>
    internal void Issue(AnalysisIssue issue, string? resolvedRoot)
    {
        if (issue.State == MeasurementState.Changed
            || issue.Code is "source-changed-or-boundary"
                or "changed-during-observation")
        {
            if (issue.NodeId is { } id && _legacySeen.Add(id))
            {
                _legacyNodes.Add(id);
            }
            if (issue.RootId is { } boundaryRoot
                && _legacyRootsSeen.Add(boundaryRoot))
            {
                _legacyRoots.Add(boundaryRoot);
            }
        }
        if (!AnalysisCoverage.IsStaleIssue(issue.Code, issue.State))
        {
            return;
        }
        _knownStale = true;
        if (issue.NodeId is { } staleId)
        {
            // The root comes from the resolved root first, then from the issue's own root; a node
            // with neither is a contradiction.
            Node(staleId, resolvedRoot ?? issue.RootId ?? throw Invalid());
        }
        // The issue's own root is still checked here, even when Node used a different resolved
        // root.
        if (_declared.Qualification is not null
            && issue.RootId is { } root
            && !_roots.Contains(root))
        {
            throw Invalid();
        }
        // Stale evidence that names neither a node nor a root counts as unlocated.
        if (issue.NodeId is null && issue.RootId is null)
        {
            Unlocated();
        }
    }

    internal AnalysisDatasetCoverage Complete(
        AnalysisCoverageRecord computed,
        ulong directories,
        ulong eligible,
        bool complete,
        bool unlocated)
    {
        AnalysisCoverageRecord declared = _declared;
        // Requested enumerations may not exceed the directories counted, and every issue, path and
        // boundary count must match the recomputed record exactly.
        if (declared.EnumerationRequested > directories
            || declared.Boundaries != computed.Boundaries
            || declared.ExcludedIssues != computed.ExcludedIssues
            || declared.FailedIssues != computed.FailedIssues
            || declared.PendingIssues != computed.PendingIssues
            || declared.IdentityVerifiedPaths != computed.IdentityVerifiedPaths
            || declared.IdentityUnverifiedPaths != computed.IdentityUnverifiedPaths
            || !Equal(declared.BoundaryTotals!, computed.BoundaryTotals!)
            || !Equal(declared.MeasurementStates!, computed.MeasurementStates!))
        {
            throw Invalid();
        }
        // A finished, complete-under-policy header is the only case where the denominator may be
        // final.
        bool claimFinished = _header.Phase == AnalysisPhase.Finished
            && _header.Coverage == NamespaceCoverage.CompleteUnderPolicy;
        if (declared.Qualification is { } own)
        {
            // With enumeration unknown, all enumeration counts must be zero. A finished,
            // complete-under-policy claim needs every eligible directory requested and completed
            // with none failed. Stale evidence contradicts Unknown freshness. Freshness other than
            // Unchanged with no stale evidence of any kind is rejected, as AnalysisIndexedCoverage
            // marks such a graph's stale scopes unlocated.
            if (own.EligibleDirectories != eligible
                || declared.EnumerationRequested > eligible
                || !own.EnumerationKnown && (
                    declared.EnumerationRequested != 0
                    || declared.EnumerationCompleted != 0
                    || declared.EnumerationFailed != 0)
                || own.EnumerationKnown && claimFinished && (
                    declared.EnumerationRequested != eligible
                    || declared.EnumerationCompleted != eligible
                    || declared.EnumerationFailed != 0)
                || declared.DenominatorFinal != (own.EnumerationKnown && claimFinished)
                || _remaining.Count != 0
                || _knownStale && _header.Freshness == AnalysisFreshness.Unknown
                || _unlocated && !own.HasUnlocatedStaleScopes
                || _header.Freshness != AnalysisFreshness.Unchanged
                    && !_knownStale
                    && declared.StaleScopeNodes.IsEmpty
                    && declared.StaleRootIds.IsEmpty
                    && !own.HasUnlocatedStaleScopes)
            {
                throw Invalid();
            }
            // The qualified result reuses the declared record and takes its flags from its own
            // qualification, not from the complete and unlocated arguments.
            return new(declared, own.EnumerationKnown, eligible,
                own.StaleScopesComplete, own.HasUnlocatedStaleScopes);
        }
        // In the legacy mode a finished claim with zero requested passes, but any nonzero
        // requested count must cover every eligible directory with none failed.
        if (declared.DenominatorFinal != claimFinished
            || !declared.StaleScopeNodes.SequenceEqual(_legacyNodes)
            || !declared.StaleRootIds.SequenceEqual(_legacyRoots)
            || declared.EnumerationRequested > eligible
            || claimFinished && declared.EnumerationRequested != 0
                && (declared.EnumerationRequested != eligible
                    || declared.EnumerationCompleted != eligible
                    || declared.EnumerationFailed != 0))
        {
            throw Invalid();
        }
        // Enumeration counts as known when something was requested or nothing was eligible; for
        // example, eligible 5 and requested 0 gives unknown, so DenominatorFinal becomes false
        // even under a finished claim.
        bool known = declared.EnumerationRequested != 0 || eligible == 0;
        AnalysisCoverageQualification qualification = new(
            known, eligible, complete, unlocated);
        // The recomputed record is kept, but the enumeration counts come from the declared record,
        // and a qualification is synthesized from the arguments.
        return new(computed with
        {
            EnumerationRequested = declared.EnumerationRequested,
            EnumerationCompleted = declared.EnumerationCompleted,
            EnumerationFailed = declared.EnumerationFailed,
            DenominatorFinal = known && claimFinished,
            Qualification = qualification
        }, known, eligible, complete, unlocated);
    }

    /// <summary>
    /// Equal counts plus every key of a matching with equal values means b has no extra keys.
    /// </summary>
    private static bool Equal<T>(ImmutableDictionary<T, ulong> a, ImmutableDictionary<T, ulong> b)
        => a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out ulong value)
            && value == pair.Value);

    private static InvalidDataException Invalid()
        => new("Imported inventory coverage contradicts its graph.");
}
