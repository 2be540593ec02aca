/*
 * Turns an immutable analysis snapshot into totals and per-node charges for one metric. Project
 * first walks the file nodes: it groups them by verified identity into hard-link groups, applies
 * the filter, and charges file counts or logical lengths. For the OnDisk and UniqueFileSize
 * metrics it then charges each matched group once, and for OnDisk it also charges directory
 * allocations. SelectComponents resolves storage facts into a set of components that do not
 * overlap, and CompatibleAllocation sums that set. When roots disagree on measurement bases,
 * OnDisk totals are zeroed.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Analysis;

/// <summary>Exact analysis aggregation and namespace projection.</summary>
public static class AnalysisAggregate
{
    /// <summary>Sums compatible local extents once under their transitive component coverage.</summary>
    public static AnalysisMeasurement CompatibleAllocation(IEnumerable<StorageFact> observations)
    {
        // SelectComponents throws InvalidDataException on conflicting duplicates or cyclic
        // includes. Those errors propagate to the caller.
        var selected = SelectComponents([.. observations]);
        // An acyclic input always leaves at least one component uncovered, so an empty selection
        // only happens with no facts at all. That case reports Unsupported rather than a known
        // zero.
        if (selected.Count == 0) return AnalysisMeasurement.Missing(MeasurementState.Unsupported);
        UInt128 total = 0;
        foreach (var fact in selected)
        {
            // The first unknown measurement is returned unchanged, so a partial sum is never
            // reported as known.
            if (!fact.Measurement.IsKnown) return fact.Measurement;
            // Checked arithmetic throws OverflowException rather than wrapping past
            // UInt128.MaxValue.
            total = checked(total + fact.Measurement.Value!.Value);
        }
        return AnalysisMeasurement.Known(total);
    }

    /// <summary>Projects one already captured immutable graph without returning or exposing ranked paths.</summary>
    public static AnalysisProjection Project(
        AnalysisSnapshot snapshot,
        AnalysisMetric metric,
        Func<AnalysisNode, AnalysisObject?, bool>? filter = null,
        System.Threading.CancellationToken cancellation = default,
        Func<AnalysisNode, bool>? directoryFilter = null)
    {
        // ToDictionary throws if the snapshot repeats a node id or an object id.
        var nodes = snapshot.Nodes.ToDictionary(n => n.Id);
        var objects = snapshot.Objects.ToDictionary(o => o.Id, StringComparer.Ordinal);
        // Maps a grouping key to the included file nodes that share one observed object identity.
        var paths = new Dictionary<string, List<AnalysisNode>>(StringComparer.Ordinal);
        // Holds the ids of files that passed the filter.
        var matching = ImmutableHashSet.CreateBuilder<ulong>();
        // Holds unmatched files that sit in the same group as a matched file.
        var aliasContext = ImmutableHashSet.CreateBuilder<ulong>();
        var charges = ImmutableArray.CreateBuilder<AnalysisCharge>();
        var unverifiedCharges = ImmutableArray.CreateBuilder<AnalysisCharge>();
        var missing = new Dictionary<MeasurementState, ulong>();
        var missingCharges = ImmutableArray.CreateBuilder<AnalysisMissingCharge>();
        // For each node id, keeps the most severe missing state seen for it.
        var unmeasured = ImmutableDictionary.CreateBuilder<ulong, MeasurementState>();
        UInt128 known = 0;
        UInt128 unverified = 0;
        var matched = 0UL;
        var step = 0;
        bool ObjectFilter(AnalysisNode p) => matching.Contains(p.Id);
        AnalysisObject ObjectOf(AnalysisNode p) => objects[p.ObjectId!];
        void AddMissing(AnalysisMeasurement measurement, IEnumerable<ulong> ids, ulong? directory = null)
        {
            // A None state is recorded as Unsupported. A directory entry stores its directory id
            // and an empty allocation list.
            var state = measurement.State == MeasurementState.None ? MeasurementState.Unsupported : measurement.State;
            missing[state] = checked(missing.GetValueOrDefault(state) + 1);
            var allocations = ids.ToImmutableArray();
            missingCharges.Add(new(state, directory == null ? allocations : [], directory));
            // A later state replaces an earlier one only if its Hierarchy rank is higher. For
            // example, Pending (3) followed by Changed (5) ends as Changed, while Excluded (2)
            // after Failed (4) stays Failed.
            foreach (var id in allocations) if (!unmeasured.TryGetValue(id, out var existing) || Hierarchy(state) > Hierarchy(existing)) unmeasured[id] = state;
        }
        void AddCharge(ulong parent,
                       string label,
                       UInt128 value,
                       ImmutableArray<ulong> ids,
                       bool shared,
                       bool uncertain,
                       bool directory = false)
        {
            if (uncertain) unverified = checked(unverified + value);
            else known = checked(known + value);
            // For OnDisk this only forces an overflow check on the combined total. The sum itself
            // is discarded.
            if (metric == AnalysisMetric.OnDisk) _ = checked(known + unverified);
            // Uncertain UniqueFileSize charges go to a separate list and never enter the main
            // charges.
            if (metric == AnalysisMetric.UniqueFileSize && uncertain)
                unverifiedCharges.Add(new(parent, label, value, ids, shared, true, directory));
            else charges.Add(new(parent, label, value, ids, shared, uncertain, directory));
        }
        foreach (var p in snapshot.Nodes)
        {
            // The step counter is shared with the second loop, so cancellation is checked at steps
            // 0, 4096, 8192 and so on.
            if ((step++ & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            if (p.Kind == AnalysisKind.File && p.IncludedByPolicy)
            {
                var observed = p.ObjectId is not null ? objects.GetValueOrDefault(p.ObjectId) : null;
                if (observed is not null)
                {
                    // Files with a verified identity share a group. Any other file gets a key of
                    // its own. The prefixes keep the two kinds of key from colliding, and files
                    // with no observed object are never grouped.
                    var key = observed.VerifiedIdentity is { } link ? "verified:" + link : "node:" + p.Id;
                    if (!paths.TryGetValue(key, out var list))
                        paths.Add(key, list = []);
                    list.Add(p);
                }
                // Grouping runs before filtering, so unmatched files still sit in groups and can
                // later become alias context.
                if (filter is null || filter(p, observed))
                {
                    matching.Add(p.Id);
                    matched = checked(matched + 1);
                    // Files charges 1 per file and FileSize charges the logical length here. The
                    // other metrics defer charging to the group pass and only record files that
                    // have no object.
                    if (metric == AnalysisMetric.Files)
                        AddCharge(p.ParentId, p.Name, 1, [p.Id], false, false);
                    else if (metric == AnalysisMetric.FileSize)
                    {
                        var measurement = observed?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported);
                        if (measurement.IsKnown) AddCharge(p.ParentId, p.Name, measurement.Value!.Value, [p.Id], false, false);
                        else AddMissing(measurement, [p.Id]);
                    }
                    else if (observed is null) AddMissing(AnalysisMeasurement.Missing(MeasurementState.Unsupported), [p.Id]);
                }
            }
        }
        // Stays true unless the OnDisk basis comparison below sets it to false.
        var hardLinks = true;
        AnalysisReportBases? reportBases = null;
        if (metric is AnalysisMetric.OnDisk or AnalysisMetric.UniqueFileSize)
        {
            var byObject = snapshot.Facts.Where(f => f.ObjectId is not null).ToLookup(
                f => f.ObjectId!,
                StringComparer.Ordinal);
            // Maps each root id to the basis ids of the facts charged under it.
            var roots = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (var links in paths.Values)
            {
                if ((step++ & 4095) == 0) cancellation.ThrowIfCancellationRequested();
                // Groups with no matched member are skipped entirely.
                if (!links.Any(ObjectFilter)) continue;
                foreach (var node in links) if (!matching.Contains(node.Id)) _ = aliasContext.Add(node.Id);
                var verified = objects[links[0].ObjectId!];
                var observed = links.Select(ObjectOf).DistinctBy(o => o.Id).ToArray();
                // A group is marked Changed when its distinct objects differ in logical length or
                // in non-null version evidence. For example, lengths 10 and 12 give two distinct
                // values, so Skip(1).Any() is true.
                if (observed.Select(o => o.LogicalLength).Distinct().Skip(1).Any()
                    || observed.Select(o => o.VersionEvidence).Where(v => v is not null).Distinct(StringComparer.Ordinal).Skip(1).Any())
                    AddMissing(AnalysisMeasurement.Missing(MeasurementState.Changed), links.Select(p => p.Id));
                else
                {
                    // This flag is true when the first object has no verified identity. It is
                    // passed as the uncertain argument, so those charges go to the unverified
                    // total.
                    var hasLink = verified.VerifiedIdentity is null;
                    // Charges are attributed to the deepest common ancestor of the group's paths.
                    var exemplar = CommonParent(links, nodes);
                    var allocations = links.Select(p => p.Id).ToImmutableArray();
                    if (metric == AnalysisMetric.UniqueFileSize)
                    {
                        var value = verified.LogicalLength;
                        if (value.IsKnown)
                            AddCharge(exemplar, links.Count > 1 ? "Shared hard-linked files" : links[0].Name, value.Value!.Value,
                                      allocations, links.Count > 1, hasLink);
                        else AddMissing(verified.LogicalLength, allocations);
                    }
                    else
                    {
                        // Facts from every distinct object in the group are resolved together, so
                        // the group's allocation is charged once rather than once per link.
                        var facts = SelectComponents([.. observed.SelectMany(o => byObject[o.Id])]);
                        if (facts.Count == 0) AddMissing(AnalysisMeasurement.Missing(MeasurementState.Unsupported), allocations);
                        foreach (var fact in facts)
                        {
                            // Each fact's basis is recorded under every root the group spans.
                            foreach (var root in links.Select(p => p.RootId).Distinct())
                            {
                                if (!roots.TryGetValue(root, out var bases)) roots[root] = bases = new(StringComparer.Ordinal);
                                _ = bases.Add(fact.BasisId);
                            }
                            if (fact.Measurement.IsKnown)
                                AddCharge(exemplar, links.Count > 1 ? "Shared hard-linked files" : links[0].Name,
                                          fact.Measurement.Value!.Value, allocations, links.Count > 1, hasLink);
                            else AddMissing(fact.Measurement, allocations);
                        }
                    }
                }
            }

            if (metric == AnalysisMetric.OnDisk)
            {
                foreach (var group in snapshot.Facts.Where(f => f.DirectoryId is not null).GroupBy(f => f.DirectoryId!.Value))
                    foreach (var fact in SelectComponents([.. group]))
                    {
                        // Directory facts are skipped when the directory is unknown or excluded by
                        // policy. Without a directoryFilter, any file filter suppresses them; with
                        // a directoryFilter, that filter alone decides.
                        if (!nodes.TryGetValue(fact.DirectoryId!.Value, out var directory) || !directory.IncludedByPolicy
                            || (directoryFilter is null ? filter is not null : !directoryFilter(directory))) continue;
                        var root = nodes[fact.DirectoryId.Value].RootId;
                        if (!roots.TryGetValue(root, out var bases)) roots[root] = bases = new(StringComparer.Ordinal);
                        _ = bases.Add(fact.BasisId);
                        if (fact.Measurement.IsKnown)
                            AddCharge(fact.DirectoryId.Value, "Directory allocation",
                                      fact.Measurement.Value!.Value,
                                      [], false, directory.ObservedIdentity is null, directory: true);
                        else AddMissing(fact.Measurement, [fact.DirectoryId.Value], fact.DirectoryId.Value);
                    }
                var sets = roots.Values.ToArray();
                // True when there are fewer than two roots or every root has the same basis set.
                // For example, root A {b1} against root B {b1, b2} gives false.
                hardLinks = sets.Length < 2 || sets.Skip(1).All(s => s.SetEquals(sets[0]));
                reportBases = AnalysisReportBases.Capture(roots.Values.SelectMany(values => values));
            }
        }
        var charged = charges.ToImmutable();
        // When bases disagree, the totals are zeroed and the main charge list is empty, but
        // ComparisonCharges still carries every charge.
        if (!hardLinks) { known = 0; unverified = 0; }
        // The matched count, the missing counts and the matching set are reported whether or not
        // the totals were zeroed.
        return new(snapshot.Identity.SessionId, snapshot.Identity.Epoch, snapshot.Identity.Revision, metric,
                   hardLinks ? charged : [], new(known, unverified, matched, missing.ToImmutableDictionary(), hardLinks),
                   matching.ToImmutable())
        {
            ComparisonCharges = charged,
            UnmeasuredStates = unmeasured.ToImmutable(),
            MissingCharges = missingCharges.ToImmutable(),
            UnverifiedCharges = unverifiedCharges.ToImmutable(),
            MeasurementBases = reportBases,
            AliasContextNodes = aliasContext.ToImmutable(),
            Taint = AnalysisPrivacy.Join(snapshot.Taint)
        };
    }

    /// <summary>
    /// For each further path, collects the ancestor chain of its parent, then walks the running
    /// result upward until it lands in that chain. For example, parents 5 (5→3→0) and 7 (7→3) give
    /// the chain {0, 7, 3}, and the result moves from 5 to 3.
    /// </summary>
    internal static ulong CommonParent(List<AnalysisNode> paths, Dictionary<ulong, AnalysisNode> nodes)
    {
        var result = paths[0].ParentId;
        foreach (var link in paths.Skip(1))
        {
            // Zero is pre-seeded as the top sentinel, so an upward walk that stays on known nodes
            // stops at 0 at the latest.
            var values = new HashSet<ulong> { 0 };
            var cursor = link.ParentId;
            for (var steps = 0; cursor != 0; steps++)
            {
                // A chain deeper than 256 steps, a repeated node or an unknown parent is treated
                // as corrupt ancestry.
                if (steps > 256 || !values.Add(cursor) || !nodes.TryGetValue(cursor, out var ancestor))
                    throw new InvalidDataException("Invalid analysis ancestry.");
                cursor = ancestor.ParentId;
            }

            for (var result_steps = 1; !values.Contains(result); result_steps++)
            {
                // The running result must itself resolve to a node at each step, with the same
                // 256-step cap.
                if (result_steps > 256 || !nodes.TryGetValue(result, out var ancestor))
                    throw new InvalidDataException("Invalid analysis ancestry.");
                result = ancestor.ParentId;
            }
        }
        return result;
    }

    /// <summary>
    /// Selects a non-overlapping covering set deterministically. Transitive includes may span batches:
    /// ordinary components remain anchored at their individually measured basis, while a broader wrapper
    /// supersedes them without producing an order-dependent alternate total. Circular evidence is rejected
    /// rather than counted twice.
    /// </summary>
    internal static List<StorageFact> SelectComponents(StorageFact[] facts)
    {
        var byComponent = new Dictionary<string, StorageFact>(StringComparer.Ordinal);
        foreach (var fact in facts)
        {
            // Repeated observations of a component must agree on basis, measurement, method and
            // includes, with include order ignored. Otherwise the whole selection throws.
            if (byComponent.TryGetValue(fact.ComponentId, out var existing))
            { if (existing.BasisId != fact.BasisId || existing.Measurement != fact.Measurement || existing.Method != fact.Method
                    || !existing.Includes.Order(StringComparer.Ordinal).SequenceEqual(fact.Includes.Order(StringComparer.Ordinal)))
                    throw new InvalidDataException("Conflicting component observations."); }
            else byComponent.Add(fact.ComponentId, fact);
        }
        // The visiting set holds the current depth-first path to detect cycles, the visited set
        // stops a component being expanded twice, and the covered set collects every component
        // named in any Includes.
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        var covered = new HashSet<string>(StringComparer.Ordinal);
        void Visit(string component, int depth)
        {
            if (depth > 256 || !visiting.Add(component)) throw new InvalidDataException("Cyclic component coverage.");
            // An included id with no fact of its own is still marked covered but has nothing to
            // expand.
            if (!visited.Contains(component) && byComponent.TryGetValue(component, out var fact))
                foreach (var included in fact.Includes) { covered.Add(included); Visit(included, depth + 1); }
            visiting.Remove(component);
            visited.Add(component);
        }
        foreach (var component in byComponent.Keys) Visit(component, 0);
        // Only components that no other fact includes survive. For example, A includes B and B
        // includes C, so only A is returned.
        return [.. byComponent.Values.Where(f => !covered.Contains(f.ComponentId))];
    }

    /// <summary>
    /// Ranks missing states by severity for the per-node merge. None, Unsupported and any other
    /// state all rank 1.
    /// </summary>
    internal static int Hierarchy(MeasurementState state) => state switch
    {
        MeasurementState.Changed => 5, MeasurementState.Failed => 4,
        MeasurementState.Pending => 3, MeasurementState.Excluded => 2, _ => 1
    };
}
