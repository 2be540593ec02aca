/*
 * Computes read-only cleanup totals for a chosen set of captured path IDs in an analysis snapshot.
 * Read validates the ID set and walks the snapshot's nodes through one
 * AnalysisCleanupTotalsBuilder, which counts folders, exclusions and files. Files with a verified
 * object ID are grouped per object. Read then gathers each such object's storage facts and passes
 * its logical length and allocation to the builder, and Finish turns the accumulated counters into
 * AnalysisCleanupTotals. A separate exception type marks an analysis resource that could not be
 * confirmed closed, and it can be detected inside wrapped or aggregated errors.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Read-only exact-path total for a still-current cleanup basis.
/// Allocation rows are physical-graph observations using decimal bytes.
/// </summary>
internal sealed record AnalysisCleanupAllocation(string Basis, string Component, System.Numerics.BigInteger Bytes);

/// <summary>
/// Accumulates counters and per-(basis, component) allocation bytes across calls. A label budget of
/// 256 keys and 262144 label bytes guards the allocation rows.
/// </summary>
internal sealed class AnalysisCleanupTotalsBuilder
{
    private readonly Dictionary<(string Basis, string Component), System.Numerics.BigInteger> _allocation
        = new();
    private System.Numerics.BigInteger _logicalBytes;
    private int _measured, _unknownSizes, _folders, _excluded;
    private int _allocationObjects, _incompleteAllocation;
    /// <summary>
    /// Running estimate of label storage; each new key costs twice its combined basis and component
    /// length plus 96.
    /// </summary>
    private int _labelBytes;
    /// <summary>
    /// Once set, the allocation dictionary has been cleared and stays empty for the rest of the
    /// build.
    /// </summary>
    private bool _labelLimit;

    /// <summary>
    /// Returns true only for an included file whose object ID is set and whose metadata is
    /// complete, so the caller can defer its sizing to the object pass; every other included file
    /// is counted here at once.
    /// </summary>
    internal bool CountPath(AnalysisNode path)
    {
        if (path.Kind == AnalysisKind.Directory) _folders++;
        if (!path.IncludedByPolicy) { _excluded++; return false; }
        if (path.Kind != AnalysisKind.File) return false;
        // A hard-link alias is not spent twice when its durable identity is
        // verified. Otherwise it retains its own read-only contribution.
        if (path.ObjectId is not null
            && path.MetadataState == MeasurementState.Complete) return true;
        // Counts one path with a default length and allocation marked incomplete.
        AddFile(default, false, 1);
        return false;
    }
    /// <summary>
    /// Applies one object's measurement to all of its paths, so a known length of 10 shared by 3
    /// paths adds 30 logical bytes and 3 measured paths.
    /// </summary>
    internal void AddFile(AnalysisMeasurement length, bool allocationComplete, int paths)
    {
        if (length.IsKnown) { _logicalBytes += (System.Numerics.BigInteger)length.Value!.Value * paths;
            _measured += paths; }
        else _unknownSizes += paths;
        if (!allocationComplete) _incompleteAllocation += paths;
    }
    internal bool AddAllocation(List<StorageFact> observations)
    {
        // Observation sets whose summed fact bytes exceed 262144 are rejected whole and report
        // incomplete allocation without touching any counter.
        if (observations.Sum(AnalysisDatasetLease.FactBytes)
            > 262144L) return false;
        var components = AnalysisAggregate.SelectComponents(observations.ToArray());
        if (components.Any(fact => fact.Measurement.IsKnown)) _allocationObjects++;
        // An empty component selection is never complete; any unknown component also makes it
        // incomplete.
        var complete = components.Count > 0;
        foreach (var fact in components)
        {
            if (!fact.Measurement.IsKnown) { complete = false; continue; }
            if (_labelLimit) continue;
            var key = (fact.BasisId, fact.ComponentId);
            if (!_allocation.TryGetValue(key, out var current))
            {
                // For example, basis "ab" with component "cde" costs 2*(2+3)+96 = 106 bytes.
                var label = 2L * (fact.BasisId.Length + fact.ComponentId.Length) + 96;
                // Hitting either cap drops all rows gathered so far rather than keeping a partial
                // table.
                if (_allocation.Count == 256
                    || label > 262144 - _labelBytes)
                { _labelLimit = true; _allocation.Clear(); continue; }
                _labelBytes += (int)label;
            }
            _allocation[key] = current + fact.Measurement.Value!.Value;
        }
        return complete;
    }
    /// <summary>
    /// Rows are sorted ordinally by basis, then component, so output order does not depend on
    /// dictionary order.
    /// </summary>
    internal AnalysisCleanupTotals Finish(SessionIdentity identity, int selected) =>
        new(identity, selected, _logicalBytes, _measured, _unknownSizes, _folders, _excluded,
            _allocationObjects, _incompleteAllocation,
            ImmutableCollectionsMarshal.AsImmutableArray(_allocation.Select(pair => new AnalysisCleanupAllocation(
                pair.Key.Basis, pair.Key.Component, pair.Value))
                .OrderBy(row => row.Basis, StringComparer.Ordinal)
                .ThenBy(row => row.Component, StringComparer.Ordinal).ToArray()),
            _labelLimit);
    /// <summary>
    /// Accepts 1 to 100000 IDs; an ID of 0 is rejected as not a real captured path.
    /// </summary>
    internal static void Validate(ImmutableHashSet<ulong> paths)
    {
        var count = paths.Count;
        if (count < 1 || count > 100000
            || paths.Contains(0))
            throw new ArgumentException(
                "Cleanup totals require a bounded set of real captured path IDs.", nameof(paths));
    }
}
internal static class AnalysisMemoryCleanupTotals
{
    internal static AnalysisCleanupTotals Read(AnalysisSnapshot snapshot,
        ImmutableHashSet<ulong> paths, CancellationToken token)
    {
        AnalysisCleanupTotalsBuilder.Validate(paths);
        var builder = new AnalysisCleanupTotalsBuilder();
        var countsByObject = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var path in snapshot.Nodes)
        {
            token.ThrowIfCancellationRequested();
            // Only paths that CountPath defers reach here, so their ObjectId is non-null.
            if (!paths.Contains(path.Id) || !builder.CountPath(path)) continue;
            countsByObject[path.ObjectId!] = countsByObject.GetValueOrDefault(path.ObjectId!) + 1;
        }
        // Exact retained paths need not equal every graph node to an object.
        // Keep only the encountered object rows,
        // not a second O(snapshot objects) lookup table.
        var objectsById = new Dictionary<string, AnalysisObject>(StringComparer.Ordinal);
        var countsByVerifiedIdentity = new Dictionary<string, int>(StringComparer.Ordinal);
        // Only objects reached by a selected path are kept; their verified identities start at a
        // count of 0.
        foreach (var storageObject in snapshot.Objects)
        {
            token.ThrowIfCancellationRequested();
            if (!countsByObject.ContainsKey(storageObject.Id)) continue;
            objectsById.Add(storageObject.Id, storageObject);
            if (storageObject.VerifiedIdentity is string verifiedIdentity)
                countsByVerifiedIdentity.TryAdd(verifiedIdentity, 0);
        }
        // Verified identity may stitch paths to continue across read
        // generations. Hard-link counts therefore may not share one fact-cache
        // entry under an exact-path/object key.
        foreach (var storageObject in snapshot.Objects)
        {
            // This pass counts every object in the snapshot that shares one of the registered
            // identities, not only the selected ones.
            token.ThrowIfCancellationRequested();
            if (storageObject.VerifiedIdentity is string identity
                && countsByVerifiedIdentity.TryGetValue(identity, out var currentNameCount))
                countsByVerifiedIdentity[identity] = currentNameCount + 1;
        }
        var factsByObject = new Dictionary<string, List<StorageFact>>(StringComparer.Ordinal);
        // Snapshot facts are globally canonical. Their encounter order is the
        // scanner's fact sequence.
        foreach (var fact in snapshot.Facts)
        {
            token.ThrowIfCancellationRequested();
            if (fact.ObjectId is not string objectId
                || !objectsById.TryGetValue(objectId, out var sourceObject)) continue;
            // Objects with no verified identity, or whose identity is shared by more than one
            // object, collect no facts and so end up with incomplete allocation.
            if (sourceObject.VerifiedIdentity is not string identity
                || countsByVerifiedIdentity[identity] != 1) continue;
            if (!factsByObject.TryGetValue(objectId, out var facts))
                factsByObject.Add(objectId, facts = new List<StorageFact>());
            // Appending while the count is at most 256 lets a list reach 257, which the later
            // check treats as too many.
            if (facts.Count <= 256) facts.Add(fact);
        }
        foreach (var (objectId, count) in countsByObject)
        {
            token.ThrowIfCancellationRequested();
            // An object ID missing from snapshot.Objects gets a default length and no facts.
            var logical = objectsById.TryGetValue(objectId, out var storageObject)
                ? storageObject.LogicalLength : default;
            // An object without retained facts cannot fabricate complete
            // allocation. More than 256 retained facts likewise cannot enumerate
            // all physical allocation cheaply, so keep those totals incomplete.
            var allocationIsComplete = factsByObject.TryGetValue(objectId, out var facts)
                && facts.Count <= 256
                && builder.AddAllocation(facts);
            builder.AddFile(logical, allocationIsComplete, count);
        }
        return builder.Finish(snapshot.Identity, paths.Count);
    }
}
/// <summary>
/// Thrown when a resource's close cannot be confirmed; From avoids double-wrapping an instance of
/// this type.
/// </summary>
public sealed class AnalysisCloseUnconfirmedException : IOException
{
    public AnalysisCloseUnconfirmedException(Exception inner)
        : base("An analysis resource could not be confirmed closed.", inner) { }

    internal static AnalysisCloseUnconfirmedException From(Exception error) =>
        error as AnalysisCloseUnconfirmedException ?? new AnalysisCloseUnconfirmedException(error);

    /// <summary>
    /// Searches every inner exception of an AggregateException and otherwise follows the
    /// InnerException chain; null yields false.
    /// </summary>
    public static bool IsPresent(Exception? error)
    {
        if (error is AnalysisCloseUnconfirmedException) return true;
        if (error is AggregateException aggregate)
            return aggregate.InnerExceptions.Any(IsPresent);
        return error?.InnerException is { } inner && IsPresent(inner);
    }
}
