/*
 * Runs a single streaming validation over an indexed analysis graph and returns a copy of its
 * header with recomputed identity, issue, boundary, freshness and coverage fields. Each pass walks
 * one or more sorted indexes or row tables by cursor, in batches handed to `AnalysisIo.Run`, and
 * throws `AnalysisIndexedGraph.Invalid()` on the first broken ordering, reference or range rule.
 * Later passes join sorted streams the way a merge does: aliases against objects and object facts,
 * then facts against objects, so each index is read once in key order. A shared
 * `AnalysisIndexedCoverage` collects what every pass sees and produces the final coverage details.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Verifies the indexed graph by a bounded sequential pass comparable to an external sort and merge.
/// </summary>
internal static class AnalysisIndexedGraphValidation
{

    /// <summary>
    /// Batches are capped at 512 entries or at an estimated 262144 bytes, whichever comes first;
    /// the byte figures are rough per-entry costs rather than exact sizes. For example, index 6
    /// keys of 1012 bytes cost 1024 each, so a batch stops after 256 entries. Cursor variables live
    /// outside the lambdas, so the next batch resumes where the last one stopped.
    /// </summary>
    internal static async Task<AnalysisIndexedGraphHeader> ValidateAsync(AnalysisIndexedGraphReader reader,
        DeviceIoScheduler io, AnalysisIoDevices device, System.Threading.CancellationToken cancellation)
    {
        // Header checks run before any index is read, so later passes can rely on the header's
        // roots, time window and totals.
        reader.Header.Validate();
        // Every pass feeds this one accumulator, and its `Complete` call at the end depends on all
        // of them having run.
        var coverage = new AnalysisIndexedCoverage(reader.Header);
        // Duplicate keys in index 6 are allowed but clear this flag, which is copied into the
        // returned header as `UniqueObjectIdentities`.
        var uniqueIdentities = true;
        byte[]? previousIdentity = null;
        // Index positions are 1-based, so the cursor starts at 1 and the loop runs while it is at
        // most the count.
        ulong identityAt = 1, identityCount = reader.IndexCount(6);
        while (identityAt <= identityCount) {
            if (await AnalysisIo.Run(io, device, token => {
                int groups = 0, bytes = 0;
                while (identityAt <= identityCount
                    && groups++ < 512 && bytes < 262144) {
                    var value = reader.ReadIndex(6, identityAt++, token);
                    if (previousIdentity is not null) {
                        // A key smaller than the one before it means index 6 is out of order,
                        // which is invalid. Equal keys are accepted and only mark identities as
                        // non-unique.
                        int cmp = ((ReadOnlySpan<byte>)previousIdentity).SequenceCompareTo(value.Key);
                        if (cmp > 0) throw AnalysisIndexedGraph.Invalid();
                        if (cmp == 0) uniqueIdentities = false;
                    }
                    previousIdentity = value.Key;
                    // The extra 12 bytes per entry stand for its fixed overhead in the batch
                    // estimate.
                    bytes += value.Key.Length + 12;
                }
                return true;
            }, cancellation).ConfigureAwait(false)) { }
        }
        // Unlike index 6, these indexes require strictly increasing keys, so a repeated key is
        // invalid as well.
        foreach (var index in new[] { 0, 1, 4, 7 }) {
            var count = reader.IndexCount(index);
            byte[]? previous = null;
            for (ulong next = 1; next <= count;) {
                if (await AnalysisIo.Run(io, device, token => {
                    int groups = 0, bytes = 0;
                    while (next <= count && groups++ < 512 && bytes < 262144) {
                        token.ThrowIfCancellationRequested();
                        var value = reader.ReadIndex(index, next++, token);
                        if (previous is not null && ((ReadOnlySpan<byte>)previous).SequenceCompareTo(value.Key) >= 0)
                            throw AnalysisIndexedGraph.Invalid();
                        previous = value.Key;
                        bytes += value.Key.Length + 12;
                    }
                    return true;
                }, cancellation).ConfigureAwait(false)) { }
            }
        }
        // Path rows are read in row order. A parent must have a smaller row number than its child,
        // so one forward pass can check every parent link.
        ulong path = 1, pathCount = reader.Count(0);
        // Marks which header roots already have a root row, so that a second row with parent id 0
        // for the same root is rejected.
        var roots = new bool[reader.Header.Roots.Length];
        // A second retained reader serves the random parent lookups while `reader` walks rows in
        // order; the finally block releases it even when validation throws.
        var parents = await AnalysisIo.Run(io, device, _ => reader.Retain(), cancellation).ConfigureAwait(false);
        try {
            for (; path <= pathCount; ) {
                if (await AnalysisIo.Run(io, device, token => {
                    for (int groups = 0, bytes = 0;
                        path <= pathCount && groups < 512 && bytes < 262144; ) {
                        token.ThrowIfCancellationRequested();
                        ulong index = path++;
                        var record = reader.ReadPathRowRecord(index, token);
                        var value = record.Node;
                        // With dense path ids, the row number and the node id must agree; for
                        // example, row 5 must hold id 5.
                        if (reader.Header.DensePathIds && value.Id != index) throw AnalysisIndexedGraph.Invalid();
                        coverage.Path(value);
                        var times = value.Times;
                        // Observation times must lie inside the header's window from `StartedUtc`
                        // to `ObservedUtc`; nodes without times skip this check.
                        if (times is not null && (times.ObservedUtc < reader.Header.Identity.StartedUtc
                            || times.ObservedUtc > reader.Header.Identity.ObservedUtc))
                            throw AnalysisIndexedGraph.Invalid();
                        if (value.ParentId == 0) {
                            if (roots[record.RootIndex]) throw AnalysisIndexedGraph.Invalid();
                            roots[record.RootIndex] = true;
                        } else {
                            // The parent must resolve to a row and must come before this one,
                            // which also rules out self-parenting and cycles.
                            if (reader.FindPathRow(value.ParentId, token) is not ulong parent || parent >= index)
                                throw AnalysisIndexedGraph.Invalid();
                            var parentRecord = parents.ReadPathRecord(value.ParentId, token);
                            // A child must share its parent's root and sit exactly one level
                            // deeper. The parent must be a directory that policy includes and
                            // whose metadata was observed.
                            if (parentRecord.RootIndex != record.RootIndex || parentRecord.Depth + 1 != record.Depth
                                || parentRecord.Node.Kind != AnalysisKind.Directory
                                || !parentRecord.Node.IncludedByPolicy
                                || parentRecord.Node.MetadataState != MeasurementState.Observed)
                                throw AnalysisIndexedGraph.Invalid();
                        }
                        // Names with no raw bytes are estimated at two bytes per character; for
                        // example, a 10-character name costs 10 * 2 + 128 = 148. The multiply is
                        // checked, so an overflow throws instead of wrapping.
                        ++groups; bytes += value.RawName.IsEmpty ? checked(value.Name.Length * 2 + 128)
                            : value.RawName.Length + 128;
                    }
                    return true;
                }, cancellation).ConfigureAwait(false)) { }
            }
        } finally {
            // The retained reader is released only after the path pass has finished with it.
            await AnalysisIo.ReleaseScratchAsync(io, device, parents).ConfigureAwait(false);
        }
        // Three cursors run in step here: aliases in index 2, objects in index 1 and object facts
        // in index 3, all ordered by object key.
        ulong alias = 1, aliases = reader.IndexCount(2);
        ulong objectAt = 1, objects = reader.IndexCount(1);
        // Holds the object entry under the cursor across batches so it is read only once; null
        // means read the next one.
        AnalysisSortEntry? objectEntry = null;
        // The object whose aliases are being checked, or null when no alias has matched the entry
        // under the cursor yet.
        AnalysisObject? currentObject = null;
        bool changedFacts = false;
        ulong objectFact = 1, objectFactCount = reader.IndexCount(3);
        AnalysisSortEntry? objectFactEntry = null;
        while (alias <= aliases) {
            if (await AnalysisIo.Run(io, device, token => {
                int groups = 0, bytes = 0;
                while (alias <= aliases && groups < 512 && bytes < 262144) {
                    token.ThrowIfCancellationRequested();
                    // Running out of objects while aliases remain means an alias key has no
                    // matching object.
                    if (objectAt > objects) throw AnalysisIndexedGraph.Invalid();
                    var next = reader.ReadIndex(2, alias, token);
                    objectEntry ??= reader.ReadIndex(1, objectAt, token);
                    int comparison = ((ReadOnlySpan<byte>)objectEntry.Value.Key).SequenceCompareTo(next.Key);
                    // An object key below the alias key means that object has no more aliases. If
                    // none ever matched it, `currentObject` is null and it is recorded as
                    // unaliased; otherwise it was already recorded on its first match.
                    if (comparison < 0) {
                        if (currentObject is null) {
                            var skipped = reader.ReadObject(objectEntry.Value.Value, token);
                            coverage.Object(skipped, false);
                            bytes += (skipped.VerifiedIdentity?.Length ?? 0) * 2
                                + (skipped.VersionEvidence?.Length ?? 0) * 2;
                        }
                        bytes += objectEntry.Value.Key.Length + 1024;
                        objectAt++;
                        objectEntry = null;
                        currentObject = null;
                        groups++;
                        continue;
                    }
                    // An object key above the alias key means the alias names an object that is
                    // not in index 1.
                    if (comparison > 0) throw AnalysisIndexedGraph.Invalid();
                    // On the first alias of an object, the object is loaded and its changed-fact
                    // flag is reset. The loop then continues without advancing `alias`, so the
                    // same alias is compared again with `currentObject` set.
                    if (currentObject is null) {
                        currentObject = reader.ReadObject(objectEntry.Value.Value, token);
                        changedFacts = false;
                        coverage.Object(currentObject, true);
                        groups++;
                        bytes += 1024 + (currentObject.VerifiedIdentity?.Length ?? 0) * 2
                            + (currentObject.VersionEvidence?.Length ?? 0) * 2;
                        continue;
                    }
                    if (objectFact <= objectFactCount) {
                        objectFactEntry ??= reader.ReadIndex(3, objectFact, token);
                        // Only fact keys whose first byte is 0 carry an object key after that
                        // byte. Any other first byte counts as greater, which stops fact
                        // consumption for this object. For example, key [0, k...] with k equal to
                        // the object key compares as 0, so the fact is read.
                        int observationComparison = objectFactEntry.Value.Key[0] != 0 ? 1
                            : ((ReadOnlySpan<byte>)objectFactEntry.Value.Key.AsSpan(1))
                                .SequenceCompareTo(objectEntry.Value.Key);
                        // Facts for smaller keys are skipped, and facts for the current object are
                        // read, before its aliases are checked, so `changedFacts` is complete for
                        // every alias passed to coverage.
                        if (observationComparison <= 0) {
                            if (observationComparison == 0) {
                                var fact = reader.ReadFact(objectFactEntry.Value.Value, token);
                                // One fact measured as changed marks the whole object as changed.
                                changedFacts |= fact.Measurement.State == MeasurementState.Changed;
                                bytes += 1024 + fact.Includes.Sum(value => value.Length * 3 + 4);
                            }
                            bytes += objectFactEntry.Value.Key.Length + 12;
                            groups++;
                            objectFact++;
                            objectFactEntry = null;
                            continue;
                        }
                    }
                    var aliasNode = reader.ReadPathRow(next.Value, token);
                    // By operator precedence, an alias is invalid if it points at another object,
                    // or if its observed identity differs from the object's verified one. When its
                    // metadata was not observed, it is also invalid if either identity is present
                    // or if the object's length state differs from the alias's metadata state.
                    if (aliasNode.ObjectId != currentObject.Id || aliasNode.ObservedIdentity is not null
                        && currentObject.VerifiedIdentity != aliasNode.ObservedIdentity
                        || aliasNode.MetadataState != MeasurementState.Observed
                        && (aliasNode.ObservedIdentity is not null || currentObject.VerifiedIdentity is not null
                            || currentObject.LogicalLength.State != aliasNode.MetadataState))
                        throw AnalysisIndexedGraph.Invalid();
                    coverage.Alias(aliasNode, currentObject, changedFacts);
                    alias++; groups++;
                    bytes += next.Key.Length + aliasNode.Name.Length * 2 + aliasNode.RawName.Length + 128;
                }
                return true;
            }, cancellation).ConfigureAwait(false)) { }
        }
        // The last matched object was already recorded as aliased, so the cursor moves past it
        // before the remaining objects are recorded as unaliased.
        if (currentObject is not null) objectAt++;
        while (objectAt <= objects) {
            if (await AnalysisIo.Run(io, device, token => {
                int groups = 0, bytes = 0;
                while (objectAt <= objects && groups++ < 512 && bytes < 262144) {
                    token.ThrowIfCancellationRequested();
                    var next = reader.ReadIndex(1, objectAt++, token);
                    var value = reader.ReadObject(next.Value, token);
                    coverage.Object(value, false);
                    bytes += 1024 + next.Key.Length + (value.VerifiedIdentity?.Length ?? 0) * 2
                        + (value.VersionEvidence?.Length ?? 0) * 2;
                }
                return true;
            }, cancellation).ConfigureAwait(false)) { }
        }
        // This fact pass restarts the object cursor at 1 and groups consecutive facts that share a
        // key under one owner.
        ulong factAt = 1, facts = reader.IndexCount(3);
        byte[]? owner = null;
        var components = new List<StorageFact>();
        objectAt = 1;
        objectEntry = null;
        while (factAt <= facts) {
            if (await AnalysisIo.Run(io, device, token => {
                int groups = 0, bytes = 0;
                while (factAt <= facts && groups < 512 && bytes < 262144) {
                    token.ThrowIfCancellationRequested();
                    var next = reader.ReadIndex(3, factAt, token);
                    // A new owner starts whenever the key differs from the previous fact's key,
                    // and at the first fact.
                    bool changed = owner is null || !((ReadOnlySpan<byte>)owner).SequenceEqual(next.Key);
                    // A new owner key starting with byte 0 must match an object key after that
                    // byte. Smaller object keys are skipped, and a larger one means the fact names
                    // an object that is missing from index 1.
                    if (changed && next.Key[0] == 0) {
                        if (objectAt > objects) throw AnalysisIndexedGraph.Invalid();
                        objectEntry ??= reader.ReadIndex(1, objectAt, token);
                        int objectIdentity = ((ReadOnlySpan<byte>)objectEntry.Value.Key)
                            .SequenceCompareTo(next.Key.AsSpan(1));
                        if (objectIdentity < 0) {
                            bytes += objectEntry.Value.Key.Length + 12;
                            objectAt++;
                            objectEntry = null;
                            groups++;
                            continue;
                        }
                        if (objectIdentity > 0) throw AnalysisIndexedGraph.Invalid();
                    }
                    var fact = reader.ReadFact(next.Value, token);
                    AnalysisNode? directory = null;
                    if (fact.DirectoryId is ulong directoryId) {
                        if (reader.FindPathRow(directoryId, token) is null)
                            throw AnalysisIndexedGraph.Invalid();
                        directory = reader.ReadPath(directoryId, token);
                    }
                    // The last argument is false only for a changed measurement on an object that
                    // has no aliases.
                    coverage.Fact(fact, directory, fact.Measurement.State != MeasurementState.Changed
                        || fact.ObjectId is null || reader.Aliases(fact.ObjectId, token).Count != 0);
                    if (fact.ObservedUtc < reader.Header.Identity.StartedUtc
                        || fact.ObservedUtc > reader.Header.Identity.ObservedUtc)
                        throw AnalysisIndexedGraph.Invalid();
                    // When the owner changes, the finished group is passed to `ValidateComponents`
                    // before it is cleared. The new owner's directory, if it has one, must be a
                    // directory node.
                    if (changed) {
                        ValidateComponents(components);
                        components.Clear();
                        owner = next.Key;
                        if (fact.DirectoryId is ulong ownerDirectoryId
                            && reader.ReadPath(ownerDirectoryId, token).Kind != AnalysisKind.Directory)
                            throw AnalysisIndexedGraph.Invalid();
                    }
                    // An owner may have at most 256 facts; the 257th is invalid.
                    if (components.Count >= 256)
                        throw AnalysisIndexedGraph.Invalid();
                    components.Add(fact);
                    bytes += next.Key.Length + fact.Includes.Sum(value => value.Length * 3 + 4) + 1024;
                    factAt++; groups++;
                }
                return true;
            }, cancellation).ConfigureAwait(false)) { }
        }
        // The last owner group has no following key change to trigger it, so it is checked here.
        ValidateComponents(components);
        // Issues are tallied by measurement state and by boundary kind, with checked increments,
        // so that the tallies can be compared with the header totals.
        var sampledIssues = new Dictionary<MeasurementState, ulong>();
        var sampledBoundaries = new Dictionary<AnalysisBoundaryKind, ulong>();
        ulong issueAt = 1, issues = reader.Count(3);
        while (issueAt <= issues) {
            if (await AnalysisIo.Run(io, device, token => {
                int groups = 0, bytes = 0;
                while (issueAt <= issues && groups++ < 512 && bytes < 262144) {
                    token.ThrowIfCancellationRequested();
                    var value = reader.ReadIssue(issueAt++, token);
                    sampledIssues[value.State] = checked(sampledIssues.GetValueOrDefault(value.State) + 1);
                    if (AnalysisCoverage.BoundaryKind(value.Code) is
                        { } boundary) sampledBoundaries[boundary] = checked(sampledBoundaries.
                            GetValueOrDefault(boundary) + 1);
                    bytes += value.Code.Length * 3 + (value.RootId?.Length ?? 0) * 3 + 32;
                    // An issue tied to a node must resolve to a path row, and any root it names
                    // must be that node's root. An issue without a node may only name a root
                    // listed in the header.
                    if (value.NodeId is ulong nodeId) {
                        if (reader.FindPathRow(nodeId, token) is null)
                            throw AnalysisIndexedGraph.Invalid();
                        var issueNode = reader.ReadPath(nodeId, token);
                        if (value.RootId is not null && issueNode.RootId != value.RootId)
                            throw AnalysisIndexedGraph.Invalid();
                        coverage.Issue(value, issueNode.RootId);
                    } else {
                        if (value.RootId is string root && !reader.Header.Roots.Any(entry => entry.Id == root))
                            throw AnalysisIndexedGraph.Invalid();
                        coverage.Issue(value, null);
                    }
                }
                return true;
            }, cancellation).ConfigureAwait(false)) { }
        }
        // Header totals, when present, must list every sampled key with a total at least as large
        // as its sampled count. For example, 3 sampled issues in state X against a header total of
        // 2 is invalid.
        if (reader.Header.IssueTotals.Count != 0 && sampledIssues.Any(
            pair => !reader.Header.IssueTotals.TryGetValue(pair.Key, out var total) || total < pair.Value)
            || reader.Header.BoundaryTotals.Count != 0 && sampledBoundaries.Any(
                pair => !reader.Header.BoundaryTotals.TryGetValue(pair.Key, out var total) || total < pair.Value))
            throw AnalysisIndexedGraph.Invalid();
        // Empty header totals are replaced by the sampled counts; otherwise the header's own
        // totals are kept.
        var issueTotals = reader.Header.IssueTotals.Count == 0
            ? sampledIssues.ToImmutableDictionary() : reader.Header.IssueTotals;
        var boundaryTotals = reader.Header.BoundaryTotals.Count == 0
            ? sampledBoundaries.ToImmutableDictionary() : reader.Header.BoundaryTotals;
        // A header that claims to be fresh is downgraded to possibly stale when coverage saw
        // changed data; any other freshness is kept.
        var freshness = coverage.Changed && reader.Header.Freshness == AnalysisFreshness.Fresh
            ? AnalysisFreshness.PossiblyStale : reader.Header.Freshness;
        // The result is a copy of the header, with only the fields derived during validation
        // replaced.
        return reader.Header with {
            UniqueObjectIdentities = uniqueIdentities,
            IssueTotals = issueTotals, BoundaryTotals = boundaryTotals, Freshness = freshness,
            CoverageDetails = coverage.Complete(issueTotals, boundaryTotals, issues, freshness)
        };
    }

    /// <summary>
    /// Passes a non-empty group of facts that share one owner key to
    /// `AnalysisAggregate.SelectComponents`; an empty group, as before the first owner, is skipped.
    /// </summary>
    static void ValidateComponents(List<StorageFact> facts)
    {
        if (facts.Count != 0) AnalysisAggregate.SelectComponents([.. facts]);
    }
}
