/*
 * Regroups an already computed hierarchy projection for one snapshot revision along a chosen
 * dimension, then proves the grouped sums reproduce the projection's totals. A first pass
 * classifies every included file node through AnalysisGroupingRules.Classify and records the
 * definition per node id. Matching files become members, with file counts and logical lengths.
 * Later passes route each charge and each missing charge to a directory-allocation group, to the
 * group its aliases share, or to a shared group when they disagree. This routing relies on the
 * definitions map from the first pass, so the passes must stay in this order. Summaries are
 * sorted, summed again and compared with the projection's totals, and any mismatch throws.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

public static class AnalysisGrouping
{
    public static AnalysisGroupingProjection Project(
        AnalysisSnapshot snapshot,
        AnalysisProjection projection,
        AnalysisGroupingDimension dimension,
        CancellationToken cancellation = default)
    {
        // Enum.IsDefined rejects numeric casts outside the enum. FolderHierarchy passes this
        // check, but Classify throws for it as soon as an included file is reached.
        if (dimension == AnalysisGroupingDimension.None
            || !Enum.IsDefined(dimension)) throw new ArgumentOutOfRangeException(nameof(dimension));
        // All three identity parts must match, so the node ids in the projection's matching set
        // and charges refer to this snapshot's nodes.
        if (snapshot.Identity.SessionId != projection.SessionId ||
            snapshot.Identity.Epoch != projection.Epoch ||
            snapshot.Identity.Revision != projection.Revision)
            throw new InvalidOperationException("The grouping belongs to another observation revision.");
        var nodes = snapshot.Nodes.ToDictionary(n => n.Id);
        var objects = snapshot.Objects.ToDictionary(o => o.Id, StringComparer.Ordinal);
        var groups = new Dictionary<string, Group>(StringComparer.Ordinal);
        var definitions = new Dictionary<ulong, AnalysisGroupDefinition>();
        foreach (var node in snapshot.Nodes)
        {
            cancellation.ThrowIfCancellationRequested();
            // Every included file is classified, not only matching ones, so that AddCharge can
            // resolve aliases that lie outside the match set.
            if (node.Kind != AnalysisKind.File || !node.IncludedByPolicy) continue;
            var obj = node.ObjectId is not null && objects.TryGetValue(node.ObjectId, out var value) ? value : null;
            var definition = AnalysisGroupingRules.Classify(dimension, node, obj, snapshot.Identity, snapshot.Roots);
            definitions.Add(node.Id, definition);
            // Only matching files add members, file counts and logical lengths.
            if (!projection.MatchingNodes.Contains(node.Id)) continue;
            var group = Add(definition, AnalysisGroupKind.Entries);
            group.Members.Add(node.Id);
            group.Files = checked(group.Files + 1);
            if (obj?.LogicalLength is { IsKnown: true, Value: var logical })
                group.Logical = checked(group.Logical + logical!.Value);
            else
            {
                // A file with no object counts as NotVisited, and NotApplicable is folded into
                // Unsupported. Two NotApplicable files plus one with no object give {Unsupported:
                // 2, NotVisited: 1}.
                var state = obj?.LogicalLength.State ?? MeasurementState.NotVisited;
                if (state == MeasurementState.NotApplicable) state = MeasurementState.Unsupported;
                group.LogicalMissing[state] = checked(group.LogicalMissing.GetValueOrDefault(state) + 1);
            }
            // Under UniqueFileSize, the known logical length of an object without verified
            // identity is also added to the group's unverified total.
            if (projection.Metric == AnalysisMetric.UniqueFileSize && obj is not null &&
                obj.VerifiedIdentity is null && obj.LogicalLength.IsKnown)
                group.Unverified = checked(group.Unverified + obj.LogicalLength.Value!.Value);
        }
        foreach (var charge in projection.Charges)
        {
            cancellation.ThrowIfCancellationRequested();
            // Self charges of a directory all land in the one fixed directory-allocation group,
            // with the parent as member. File charges pick their group from their aliases.
            var group = charge.DirectorySelf
                ? Add(AnalysisGroupingRules.Directory, AnalysisGroupKind.DirectoryAllocation)
                : AddCharge(charge.Aliases);
            if (charge.DirectorySelf) group.Members.Add(charge.ParentId);
            if (charge.IdentityUnverified)
                group.Unverified = checked(group.Unverified + charge.Value);
            else
                group.Known = checked(group.Known + charge.Value);
            group.Charges.Add(new(charge, group.Definition.Key));
            // A shared group gets no members from the first pass, so its matching aliases are
            // added here.
            if (group.Kind == AnalysisGroupKind.SharedAcrossGroups)
                foreach (var node in charge.Aliases)
                    if (projection.MatchingNodes.Contains(node)) group.Members.Add(node);
        }
        // Missing charges only add to per-state counts; no size is added.
        foreach (var missing in projection.MissingCharges)
        {
            cancellation.ThrowIfCancellationRequested();
            var group = missing.DirectoryId is not null
                ? Add(AnalysisGroupingRules.Directory, AnalysisGroupKind.DirectoryAllocation)
                : AddCharge(missing.Aliases);
            if (missing.DirectoryId is ulong directory) group.Members.Add(directory);
            group.Missing[missing.State] = checked(group.Missing.GetValueOrDefault(missing.State) + 1);
            if (group.Kind == AnalysisGroupKind.SharedAcrossGroups)
                foreach (var node in missing.Aliases)
                    if (projection.MatchingNodes.Contains(node)) group.Members.Add(node);
        }
        // Groups are ordered by chart area, largest first, with the ordinal key as a tie-break, so
        // equal areas still come out in a fixed order.
        var summaries = groups.Values.Select(g => new AnalysisGroupSummary(
            g.Definition, g.Kind, new(g.Known, g.Unverified, g.Files, g.Missing.ToImmutableDictionary(), projection.Totals.CompatibleBasis),
            new(g.Logical, g.Files, g.LogicalMissing.ToImmutableDictionary()),
            g.Members.Order().ToImmutableArray(), g.Charges.ToImmutableArray()))
            .OrderByDescending(g => g.ChartArea(projection.Metric))
            .ThenBy(g => g.Definition.Key, StringComparer.Ordinal)
            .ToImmutableArray();
        // The sums are rebuilt from the finished summaries rather than from the accumulators, so
        // the check covers what is actually returned.
        var known = UInt128.Zero;
        var unverified = UInt128.Zero;
        ulong paths = 0;
        var missingTotals = new Dictionary<MeasurementState, ulong>();
        foreach (var group in summaries)
        {
            cancellation.ThrowIfCancellationRequested();
            known = checked(known + group.Totals.Known);
            unverified = checked(unverified + group.Totals.IdentityUnverified);
            paths = checked(paths + group.Totals.MatchingPaths);
            foreach (var pair in group.Totals.Missing)
                missingTotals[pair.Key] = checked(missingTotals.GetValueOrDefault(pair.Key) + pair.Value);
        }
        // The missing maps must have the same number of states and equal counts for each state.
        // For example, {Stale: 2} against {Stale: 2, Denied: 1} fails on the count.
        if (known != projection.Totals.Known ||
            unverified != projection.Totals.IdentityUnverified ||
            paths != projection.Totals.MatchingPaths ||
            missingTotals.Count != projection.Totals.Missing.Count ||
            missingTotals.Any(p => projection.Totals.Missing.GetValueOrDefault(p.Key) != p.Value))
            throw new InvalidDataException("Grouped accounting does not match the captured hierarchy projection.");
        return new(snapshot.Identity, dimension, projection.Metric, projection.Totals, summaries, 1)
        { Taint = AnalysisPrivacy.Join(snapshot.Taint, projection.Taint) };

        // Returns the existing group for a key. The same key arriving with a different value or
        // kind throws instead of merging.
        Group Add(AnalysisGroupDefinition definition, AnalysisGroupKind kind)
        {
            if (groups.TryGetValue(definition.Key, out var existing))
            {
                if (existing.Definition.Value != definition.Value || existing.Kind != kind)
                    throw new InvalidDataException("Conflicting group keys.");
                return existing;
            }
            var created = new Group(definition, kind);
            groups.Add(definition.Key, created);
            return created;
        }

        // Every alias must be a snapshot node that was classified in the first pass. If all
        // aliases share one value, the charge goes to that group. Otherwise it goes to the shared
        // group: under Extension, aliases a.txt and b.log split and are charged as shared.
        Group AddCharge(ImmutableArray<ulong> aliases)
        {
            if (aliases.IsEmpty) throw new InvalidDataException("A file charge has no captured aliases.");
            AnalysisGroupDefinition? first = null;
            var mixed = false;
            foreach (var alias in aliases)
            {
                cancellation.ThrowIfCancellationRequested();
                if (!nodes.ContainsKey(alias) || !definitions.TryGetValue(alias, out var definition))
                    throw new InvalidDataException("The charge alias is absent or excluded.");
                if (first is null) first = definition;
                else if (first.Value != definition.Value) mixed = true;
            }
            return mixed ? Add(AnalysisGroupingRules.Shared, AnalysisGroupKind.SharedAcrossGroups) : Add(first!, AnalysisGroupKind.Entries);
        }
    }

    /// <summary>
    /// Mutable accumulator for one group; the byte sums are UInt128 and every addition is checked.
    /// </summary>
    private sealed class Group(AnalysisGroupDefinition definition, AnalysisGroupKind kind)
    {
        public readonly AnalysisGroupDefinition Definition = definition;
        public readonly AnalysisGroupKind Kind = kind;
        public UInt128 Known;
        public UInt128 Unverified;
        public UInt128 Logical;
        public ulong Files;
        public readonly HashSet<ulong> Members = [];
        public readonly List<AnalysisGroupedCharge> Charges = [];
        public readonly Dictionary<MeasurementState, ulong> Missing = [];
        public readonly Dictionary<MeasurementState, ulong> LogicalMissing = [];
    }
}
