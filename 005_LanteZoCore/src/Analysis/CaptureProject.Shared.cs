/*
 * Builds a navigable chart tree from a captured analysis snapshot and its filter projection, then
 * answers navigation, aggregation and selection queries against it. Build turns the snapshot's
 * nodes into a folder hierarchy, credits charges and missing charges to nodes or to synthetic
 * directory and shared items, and rolls totals up from leaves to the root. BuildGrouped instead
 * files members into dimension groups through a per-group, per-owner ledger and checks the result
 * against the grouping's own totals. Both produce a frozen dictionary of items keyed by string.
 * ChildrenOf, ScopeValue, CaptureMembers, ClassifyMarks and CaptureMatchingFiles walk that
 * dictionary, expanding "other:" keys that stand for the tail of a sorted child list.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Item keys use fixed prefixes: RootKey for the top, "n:&lt;id&gt;" for captured nodes,
/// "directory:&lt;parent&gt;" and "shared:&lt;parent&gt;" for synthetic items in the folder tree,
/// "group-shared:&lt;group&gt;" and "group-reference:&lt;group&gt;:n:&lt;id&gt;" in grouped trees,
/// and "other:&lt;count&gt;:&lt;parent&gt;" for the tail of a child list. Navigation and selection
/// methods tell these apart by prefix, so a new kind of key must not start with "other:".
/// </summary>
public sealed class AnalysisTree : IAnalysisChartData
{
    /// <summary>
    /// Key of the top item; its builder has an empty parent, which is where the bottom-up rollup in
    /// Build stops.
    /// </summary>
    public const string RootKey = "scope";
    public AnalysisSnapshot Snapshot { get; }
    public DateTimeOffset ObservedUtc => Snapshot.Identity.ObservedUtc;
    public AnalysisProjection Projection { get; }
    public AnalysisMetric Metric => Projection.Metric;
    /// <summary>
    /// Recorded at build time; ClassifyMarks reports marks as hidden by the filter only when this
    /// is true, and CaptureMembers uses it to decide whether non-file items count as matches.
    /// </summary>
    public bool FilterApplied { get; }
    /// <summary>
    /// Assigned only by BuildGrouped after construction; FolderHierarchy is stored here yet still
    /// counts as ungrouped, so such a tree navigates exactly like one from Build.
    /// </summary>
    public AnalysisGroupingDimension GroupingDimension { get; private set; }
    /// <summary>Groups files by a dimension; the Folder hierarchy tree is the captured folder tree itself.</summary>
    private bool Grouped => GroupingDimension is not (AnalysisGroupingDimension.None or AnalysisGroupingDimension.FolderHierarchy);
    /// <summary>
    /// Populated only by BuildGrouped for dimensions other than FolderHierarchy, keyed by group
    /// definition key.
    /// </summary>
    public ImmutableDictionary<string, AnalysisGroupSummary> Groups { get; private init; } = ImmutableDictionary<string, AnalysisGroupSummary>.Empty;
    public string ComponentCoverageDescription { get; }
    /// <summary>
    /// Taken from the snapshot's coverage details when present, otherwise from a coverage record
    /// created for the snapshot with zero counts.
    /// </summary>
    public ulong BoundaryCount { get; }
    public ImmutableDictionary<string, AnalysisTreeItem> Items { get; }
    /// <summary>
    /// Lazy cache of ChildrenOf results keyed by the requested key; ConcurrentDictionary lets
    /// several readers fill it at once, and because Items never changes a cached list stays valid
    /// for the tree's lifetime.
    /// </summary>
    private readonly ConcurrentDictionary<string, ImmutableArray<AnalysisTreeItem>> _children = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only by BuildGrouped when a filter is applied; ClassifyMarks reads filter visibility for
    /// grouped trees from this set.
    /// </summary>
    private ImmutableHashSet<ulong>? FilterVisible { get; init; }
    private AnalysisTree(AnalysisSnapshot snapshot, AnalysisProjection projection, ImmutableDictionary<string, AnalysisTreeItem> items, bool filterApplied)
    { Snapshot = snapshot; Projection = projection; Items = items; FilterApplied = filterApplied; ComponentCoverageDescription = AnalysisComponents.Describe(snapshot); BoundaryCount = snapshot.CoverageDetails?.Boundaries ?? AnalysisCoverage.Create(snapshot, 0, 0, 0).Boundaries; }
    /// <summary>
    /// Node key, e.g. id 42 gives "n:42"; invariant culture keeps the digits free of locale
    /// formatting so keys round-trip through Other and lookups.
    /// </summary>
    public static string Key(ulong id) => "n:" + id.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Encodes the part of parent's sorted children after the first skipped entries, e.g.
    /// OtherKey("n:42", 10) gives "other:10:n:42"; the parent can itself be an other key, which
    /// nests the skips.
    /// </summary>
    public static string OtherKey(string parent, int skipped)
    {
        if (skipped <= 0) throw new ArgumentOutOfRangeException(nameof(skipped));
        return "other:" + skipped.ToString(CultureInfo.InvariantCulture) + ":" + parent;
    }
    /// <summary>
    /// Returns false with skipped 0 and an empty parent for ordinary keys; a key that starts with
    /// "other:" but is malformed throws rather than being treated as a node key.
    /// </summary>
    internal static bool Other(string key, out int skipped, out string parent)
    {
        skipped = 0; parent = "";
        if (!key.StartsWith("other:", StringComparison.Ordinal)) return false;
        // Index 6 is just past "other:", so this finds the colon that ends the count.
        int colon = key.IndexOf(':', 6);
        // NumberStyles.None accepts digits only, so signs, spaces and an empty count are rejected,
        // and a zero count is rejected as well.
        if (colon < 0 || !int.TryParse(key.AsSpan(6, colon - 6), NumberStyles.None, CultureInfo.InvariantCulture, out skipped)
            || skipped <= 0)
            throw new InvalidDataException("Invalid display aggregation key.");
        parent = key[(colon + 1)..];
        return true;
    }
    /// <summary>
    /// For an other key the encoded parent is returned; for a key absent from Items the root is
    /// assumed.
    /// </summary>
    public string ParentOf(string key) => Other(key, out _, out var nestedParent) ? nestedParent : Items.GetValueOrDefault(key)?.ParentKey ?? RootKey;
    /// <summary>
    /// Every other key shares one label; unknown keys fall back to a generic label instead of
    /// throwing.
    /// </summary>
    public string NameOf(string key) => key.StartsWith("other:", StringComparison.Ordinal) ? "Other small items" : Items.GetValueOrDefault(key)?.Name ?? "Analysis";
    /// <summary>
    /// Returns the visible children of key in display order. Other keys are unwrapped first:
    /// "other:3:other:2:n:5" sums to 5 skipped and resolves to n:5, so the result is n:5's list
    /// with its first 5 entries dropped. That sliced result is not cached, but the list of the real
    /// key it comes from is.
    /// </summary>
    public ImmutableArray<AnalysisTreeItem> ChildrenOf(string key)
    {
        if (_children.TryGetValue(key, out var cached)) return cached;
        string originalKey = key;
        int skipped = 0;
        while (Other(key, out int nested, out string parent))
        {
            // Checked so deeply nested skips cannot wrap around into a negative or small count.
            skipped = checked(skipped + nested);
            key = parent;
        }
        if (skipped > 0) return ChildrenOf(key).Skip(skipped).ToImmutableArray();
        // Unknown keys yield an empty list rather than an error.
        if (!Items.TryGetValue(key, out var item)) return ImmutableArray<AnalysisTreeItem>.Empty;
        // Synthetic shared and directory items in an ungrouped tree list their members in
        // ascending id order, as Freeze sorted them. Everything else puts unknown zero-value items
        // last, then sorts by value descending, then by key, so ties are stable across calls; e.g.
        // values 5, unknown 0 and 9 order as 9, 5, unknown 0.
        var built = !Grouped && item.Members.Length > 0
            ? item.Members.Select(id => Items[Key(id)]).Where(n => n.Visible).ToImmutableArray()
            : item.Children.Select(k => Items[k]).Where(n => n.Visible).OrderBy(n => n.Unknown && n.Value == 0).ThenByDescending(n => n.Value)
                .ThenBy(n => n.Key, StringComparer.Ordinal).ToImmutableArray();
        // The cache stops growing at 512 entries; later keys are recomputed on each call.
        if (_children.Count < 512) _ = _children.TryAdd(originalKey, built);
        return built;
    }
    /// <summary>
    /// Real items report their own rolled-up value; an other key has no item, so its value is the
    /// sum of the children it stands for.
    /// </summary>
    public UInt128 ScopeValue(string key)
    {
        if (Items.TryGetValue(key, out var item)) return item.Value;
        UInt128 sum = 0;
        foreach (var child in ChildrenOf(key)) sum = checked(sum + child.Value);
        return sum;
    }
    /// <summary>
    /// True when a key can be opened as a scope: the root, a folder or a synthetic item with
    /// members in the folder tree, or an item with a group definition in a grouped tree. Other keys
    /// are judged by the real key they wrap.
    /// </summary>
    public bool CanExplore(string key)
    {
        int hops = 0;
        while (Other(key, out _, out string parent))
        {
            // Caps unwrapping at 257 levels so a key with absurd nesting fails fast.
            if (++hops > 257) throw new InvalidDataException("Invalid grouped navigation depth.");
            key = parent;
        }
        if (key == RootKey) return true;
        if (!Items.TryGetValue(key, out var item)) return false;
        return Grouped
            ? item.GroupDefinition is not null
            : item.Kind == AnalysisKind.Directory || item.Members.Length > 0;
    }
    /// <summary>
    /// Walks the subtree under key depth-first and returns distinct node ids in first-seen order,
    /// expanding other keys into the children they stand for. With matchingOnly, hidden children
    /// are not entered and ids are kept only when they pass the match rules below. More than
    /// 100,000 ids throws rather than truncating.
    /// </summary>
    public ImmutableArray<ulong> CaptureMembers(string key, bool matchingOnly = true)
    {
        ImmutableArray<ulong>.Builder result = ImmutableArray.CreateBuilder<ulong>();
        HashSet<ulong> unique = [];
        // Ignores repeats, which occur because a shared item's members are also reached as nodes
        // under their folders; the limit check runs before the add, so the result never exceeds
        // 100,000.
        void Capture(ulong id)
        {
            if (!unique.Add(id)) return;
            if (result.Count == 100000) throw new InvalidOperationException("Refine this selection to at most 100,000 real paths.");
            result.Add(id);
        }
        Stack<string> stack = new();
        stack.Push(key);
        while (stack.TryPop(out var current))
        {
            // Other keys have no item; their children are pushed so the walk continues below the
            // real parent.
            if (current.StartsWith("other:", StringComparison.Ordinal))
            {
                foreach (var child in ChildrenOf(current)) stack.Push(child.Key);
                continue;
            }
            if (!Items.TryGetValue(current, out var item)) continue;
            // A single grouped item with more members than the limit fails before any of them is
            // scanned.
            if (Grouped && item.Members.Length > 100000)
                throw new InvalidOperationException("Refine this selection to at most 100,000 real paths.");
            // In the folder tree with no filter, non-file items count as matches even when the
            // projection lists only files; with a filter, only projected matches do. Grouped trees
            // take any visible item.
            if (item.NodeId is ulong id
                && (!matchingOnly || item.Visible && (Grouped
                    || (FilterApplied ? Projection.MatchingNodes.Contains(id) : item.Kind != AnalysisKind.File || Projection.MatchingNodes.Contains(id)))))
                Capture(id);
            foreach (ulong member in item.Members)
            {
                // Members are checked against the projection in an ungrouped tree, and through the
                // visibility of their n:<id> item in a grouped one.
                if (matchingOnly && !(!Grouped
                    ? Projection.MatchingNodes.Contains(member)
                    : Items.GetValueOrDefault(Key(member))?.Visible == true)) continue;
                Capture(member);
            }
            // Children are pushed only when visible under matchingOnly, so a hidden folder prunes
            // its whole subtree.
            foreach (var child in item.Children) if (!matchingOnly || Items[child].Visible) stack.Push(child);
            if (result.Count > 100000) throw new InvalidOperationException("Refine this selection to at most 100,000 real paths.");
        }
        return result.ToImmutable();
    }
    /// <summary>
    /// Builds the folder-hierarchy tree in passes: one item per captured node, then charges
    /// credited to single nodes or to synthetic directory and shared items, then missing charges,
    /// then a bottom-up rollup, then reference statistics for shared items. Nodes must be listed
    /// parent before child, since each node's parent builder has to exist already and the rollup
    /// relies on that order.
    /// </summary>
    public static AnalysisTree Build(AnalysisSnapshot snapshot, AnalysisProjection projection, bool filterApplied, CancellationToken cancellation = default, Func<AnalysisNode, bool>? namespaceVisible = null, bool retainReportStatistics = false)
    {
        // Session, epoch and revision must all agree, otherwise the projection's node ids and
        // charges would be read against a different capture.
        if (snapshot.Identity.SessionId != projection.SessionId || snapshot.Identity.Epoch != projection.Epoch || snapshot.Identity.Revision != projection.Revision)
            throw new InvalidOperationException("The projection belongs to another observation revision.");
        var objects = snapshot.Objects.ToDictionary(o => o.Id, StringComparer.Ordinal);
        var facts = snapshot.Facts.Where(f => f.ObjectId is not null).ToLookup(f => f.ObjectId!, StringComparer.Ordinal);
        // Excluded issues are ignored; any other issue on a node marks its namespace as unknown.
        HashSet<ulong> issueNodes = snapshot.Issues.Where(i => i.NodeId is not null && i.State is not MeasurementState.Excluded).Select(i => i.NodeId!.Value).ToHashSet();
        // The synthetic root is always visible, whatever the filter.
        var builders = new Dictionary<string, Builder>(StringComparer.Ordinal) { [RootKey] = new(RootKey, "", "All locations", null, AnalysisKind.Directory, true, true, "folder") };
        var order = new List<string> { RootKey };
        int checks = 0;
        foreach (var node in snapshot.Nodes)
        {
            // Checks cancellation on the first node and every 4096th after it (0, 4096, 8192 and
            // so on), keeping the per-node cost low.
            if ((checks++ & 4095) == 0) cancellation.ThrowIfCancellationRequested();
            string key = Key(node.Id); string parent = node.ParentId == 0 ? RootKey : Key(node.ParentId);
            // A parent id not yet seen means the hierarchy is out of order or broken, so building
            // stops.
            if (!builders.TryGetValue(parent, out var parentBuilder)) throw new InvalidDataException("Invalid analysis hierarchy.");
            bool matching = projection.MatchingNodes.Contains(node.Id);
            // Without a filter every node starts visible; with one, a node starts visible if it
            // matches, gives alias context, or is an included folder the namespaceVisible callback
            // accepts. Alias-context nodes that do not match are flagged as both filter context
            // and shared elsewhere.
            var item = new Builder(key, parent, AnalysisNames.DisplayName(node, 4096), node.Id, node.Kind, false, !filterApplied || matching || projection.AliasContextNodes.Contains(node.Id)
                || node.Kind == AnalysisKind.Directory && node.IncludedByPolicy && namespaceVisible?.Invoke(node) == true,
                node.Kind == AnalysisKind.Directory ? "folder" : AnalysisClassification.Family(node.Name))
            { MetadataState = node.MetadataState, IncludedByPolicy = node.IncludedByPolicy, CapturedNode = node,
                FilterContext = projection.AliasContextNodes.Contains(node.Id) && !matching, SharedElsewhere = projection.AliasContextNodes.Contains(node.Id) && !matching,
                ModifiedUtc = node.Times?.ModifiedUtc, ModifiedPrecisionTicks = node.Times?.ModifiedPrecisionTicks ?? 0 };
            // Nodes without their own times borrow the modification time of the object they point
            // to.
            if (node.Times is null
                && node.ObjectId is string objectId
                && objects.TryGetValue(objectId, out var sharedTimes))
            {
                item.ModifiedUtc = sharedTimes.ModifiedUtc;
                item.ModifiedPrecisionTicks = sharedTimes.ModifiedPrecisionTicks;
            }
            item.NameEvidence = AnalysisNames.NameEvidence(node);
            bool namespaceUnknown = issueNodes.Contains(node.Id) || (node.IncludedByPolicy && node.MetadataState != MeasurementState.Known);
            item.NamespaceUnknown = namespaceUnknown;
            // Unknown covers an incomplete namespace or a node the projection could not measure.
            item.Unknown = namespaceUnknown || projection.UnmeasuredStates.ContainsKey(node.Id);
            // Logical size is unknown for included nodes of unknown kind and for included folders
            // whose namespace is incomplete.
            item.LogicalUnknown = node.IncludedByPolicy && (node.Kind == AnalysisKind.Unknown || (node.Kind == AnalysisKind.Directory && namespaceUnknown));
            // Only matching files carry a file count and logical size, so unmatched files add
            // nothing to folder totals.
            if (node.Kind == AnalysisKind.File && matching)
            {
                item.Files = 1;
                AnalysisObject? obj = node.ObjectId is null ? null : objects.GetValueOrDefault(node.ObjectId);
                item.PathLogical = obj?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported);
                // A missing object or unknown length leaves Logical at zero and marks the size
                // unknown instead.
                if (obj?.LogicalLength is { IsKnown: true } length) item.Logical = length.Value!.Value; else item.LogicalUnknown = true;
                // Report statistics count each unknown logical length by its state, one per file.
                if (retainReportStatistics && !item.PathLogical.Value.IsKnown) item.AddLogicalMissing(item.PathLogical.Value.State, 1);
                // A file's value is unknown if the totals lack a compatible basis or the chosen
                // metric cannot be measured for it: OnDisk needs at least one fact and all facts
                // known, UniqueFileSize needs a verified identity and a known length, and the
                // Files metric needs nothing.
                item.Unknown = item.Unknown
                    || !projection.Totals.CompatibleBasis
                    || projection.UnmeasuredStates.ContainsKey(node.Id)
                    || projection.Metric switch
                    {
                        AnalysisMetric.Files => false,
                        AnalysisMetric.OnDisk => obj is null || !facts[obj.Id].Any() || facts[obj.Id].Any(f => !f.Measurement.IsKnown),
                        AnalysisMetric.UniqueFileSize => obj?.VerifiedIdentity is null || obj.LogicalLength is not { IsKnown: true },
                        _ => obj?.LogicalLength is not { IsKnown: true }
                    };
            }
            builders.Add(key, item); parentBuilder.Children.Add(key); order.Add(key);
        }
        foreach (var charge in projection.Charges.Concat(projection.UnverifiedCharges))
        {
            cancellation.ThrowIfCancellationRequested();
            // Only UniqueFileSize holds a charge with unverified identity out of Value; under
            // other metrics the charge still counts in Value and is also tracked in Unverified,
            // which Freeze subtracts for report totals.
            bool unverified = projection.Metric == AnalysisMetric.UniqueFileSize && charge.IdentityUnverified;
            string parent = charge.ParentId == 0 ? RootKey : Key(charge.ParentId);
            if (!builders.ContainsKey(parent)) throw new InvalidDataException("Invalid charge parent.");
            // A charge owned by exactly one path is credited straight to that node and makes it
            // visible, even if the filter had hidden it.
            if (!charge.Shared && !charge.DirectorySelf && charge.Aliases.Length == 1)
            {
                var original = builders[Key(charge.Aliases[0])];
                if (!unverified) original.Value = checked(original.Value + charge.Value);
                if (charge.IdentityUnverified) original.Unverified = checked(original.Unverified + charge.Value);
                original.Unknown |= unverified;
                original.Visible = true;
                continue;
            }
            // Other charges collect in one synthetic item per parent and kind, e.g. two shared
            // charges under node 7 both land in "shared:n:7"; its label comes from the first such
            // charge.
            string self = (charge.DirectorySelf ? "directory:" : "shared:") + parent;
            if (!builders.TryGetValue(self, out var selfBuilder))
            {
                selfBuilder = new Builder(self, parent, charge.Label, null, AnalysisKind.Special, true, true, charge.DirectorySelf ? "directory-allocation" : "shared")
                { PathMemberStatistics = !charge.DirectorySelf };
                builders.Add(self, selfBuilder); builders[parent].Children.Add(self); order.Add(self);
            }
            if (!unverified) selfBuilder.Value = checked(selfBuilder.Value + charge.Value);
            selfBuilder.Unknown |= unverified;
            if (charge.IdentityUnverified) selfBuilder.Unverified = checked(selfBuilder.Unverified + charge.Value);
            // Every alias becomes a member of the synthetic item, and alias nodes present in the
            // tree are flagged as shared elsewhere.
            foreach (ulong alias in charge.Aliases)
            {
                selfBuilder.Members.Add(alias);
                if (builders.TryGetValue(Key(alias), out var aliasNode))
                {
                    aliasNode.SharedElsewhere = true;
                    // Non-matching aliases of shared charges become visible as filter context; for
                    // directory allocations their visibility is left as it was.
                    if (!charge.DirectorySelf && !projection.MatchingNodes.Contains(alias))
                    {
                        aliasNode.Visible = true;
                        aliasNode.FilterContext = true;
                    }
                }
            }
        }
        // Built on first need only, when a shared missing charge has to find its aliases' common
        // parent.
        Dictionary<ulong, AnalysisNode>? capturedNodes = null;
        foreach (var missing in projection.MissingCharges)
        {
            cancellation.ThrowIfCancellationRequested();
            // Single-path missing charges only add to that node's report statistics; they get no
            // synthetic item.
            if (retainReportStatistics && missing.DirectoryId is null && missing.Aliases.Length == 1) builders[Key(missing.Aliases[0])].AddMissing(missing.State, 1);
            if (missing.DirectoryId is null && missing.Aliases.Length < 2) continue;
            // A directory missing charge belongs to its directory; a shared one belongs to the
            // aliases' common parent.
            ulong scopeId = missing.DirectoryId ?? AnalysisAggregate.CommonParent(
                missing.Aliases.Select(id => (capturedNodes ??= snapshot.Nodes.ToDictionary(node => node.Id)!)[id]).ToList(),
                capturedNodes);
            string parent = scopeId == 0 ? RootKey : Key(scopeId);
            string self = (missing.DirectoryId is not null ? "directory:" : "shared:") + parent;
            if (!builders.TryGetValue(self, out var selfBuilder))
            {
                selfBuilder = new Builder(self, parent, missing.DirectoryId is not null ? "Directory allocation" : "Shared hard-linked files", null, AnalysisKind.Special, true, true, missing.DirectoryId is not null ? "directory-allocation" : "shared")
                { PathMemberStatistics = missing.DirectoryId is null };
                builders.Add(self, selfBuilder);
                builders[parent].Children.Add(self);
                order.Add(self);
            }
            // A missing charge has no value, so it can only mark the synthetic item unknown.
            selfBuilder.Unknown = true;
            foreach (ulong alias in missing.Aliases) selfBuilder.Members.Add(alias);
            if (retainReportStatistics) selfBuilder.AddMissing(missing.State, 1);
            // Shared aliases get the same shared-elsewhere and filter-context treatment as in the
            // charge pass.
            if (missing.DirectoryId is null && missing.Aliases.Length >= 2)
                foreach (ulong alias in missing.Aliases)
                    if (builders.TryGetValue(Key(alias), out var node))
                    {
                        node.SharedElsewhere = true;
                        if (!projection.MatchingNodes.Contains(alias)) { node.Visible = true; node.FilterContext = true; }
                    }
        }
        // Items were appended parent first, so walking the list backwards finishes every child
        // before its parent. Each child's totals are therefore final when added upward: a file
        // worth 10 under folder B under folder A gives B 10, then A 10 plus its other children.
        foreach (string k in order.AsEnumerable().Reverse())
        {
            var item = builders[k];
            if (item.Parent.Length == 0) continue;
            var parent = builders[item.Parent];
            parent.Value = checked(parent.Value + item.Value); parent.Logical = checked(parent.Logical + item.Logical); parent.Files = checked(parent.Files + item.Files); parent.Unverified = checked(parent.Unverified + item.Unverified);
            // Flags spread upward by OR, so one visible or unknown descendant makes every ancestor
            // visible or unknown.
            parent.Unknown |= item.Unknown; parent.SharedElsewhere |= item.SharedElsewhere; parent.Visible |= item.Visible; parent.LogicalUnknown |= item.LogicalUnknown; parent.NamespaceUnknown |= item.NamespaceUnknown;
            if (retainReportStatistics)
            {
                if (item.Missing is not null) foreach (var pair in item.Missing) parent.AddMissing(pair.Key, pair.Value);
                if (item.LogicalMissing is not null) foreach (var pair in item.LogicalMissing) parent.AddLogicalMissing(pair.Key, pair.Value);
            }
        }
        // Runs after the rollup, so these reference statistics stay on the shared item and are not
        // added into its parent. They summarise the logical sizes of matching file members; the
        // shared item itself has no file count.
        foreach (var item in builders.Values.Where(i => i.PathMemberStatistics && i.Members.Count > 0))
            foreach (ulong id in item.Members)
            {
                cancellation.ThrowIfCancellationRequested();
                // Unmatched members and members with no file count are skipped.
                if (projection.MatchingNodes.Contains(id) && builders.TryGetValue(Key(id), out var member) && member.Files != 0)
                {
                    item.ReferenceLogical ??= new();
                    item.ReferenceLogical.Add(member.PathLogical ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported));
                    item.LogicalUnknown |= member.LogicalUnknown;
                }
            }
        // Freezing sorts each item's members and copies its child list into immutable arrays.
        return new(snapshot, projection, builders.ToImmutableDictionary(p => p.Key, p => p.Value.Freeze(retainReportStatistics, projection), StringComparer.Ordinal), filterApplied);
    }
    /// <summary>
    /// Mutable item used only while building; Freeze turns it into the immutable AnalysisTreeItem.
    /// </summary>
    private sealed class Builder(string key, string parent, string name, ulong? node, AnalysisKind kind, bool synthetic, bool visible, string family)
    {
        public readonly string Parent = parent;
        private string _key = key;
        private string _name = name;
        private ulong? _node = node;
        private AnalysisKind _kind = kind;
        private bool _synthetic = synthetic;
        private string _family = family;
        /// <summary>
        /// Value is in the projection metric's unit, rolled up from descendants; Logical and Files
        /// count matching files only.
        /// </summary>
        public UInt128 Value;
        public UInt128 Logical;
        /// <summary>
        /// Charge amounts whose identity is unverified, kept apart so report totals can separate
        /// them.
        /// </summary>
        public UInt128 Unverified;
        public ulong Files;
        public bool Unknown;
        public bool SharedElsewhere;
        public bool FilterContext;
        public bool Visible = visible;
        public bool NamespaceUnknown;
        public MeasurementState MetadataState;
        public bool IncludedByPolicy = true;
        public bool LogicalUnknown;
        /// <summary>
        /// Set on shared synthetic items, which receive reference statistics for their member paths
        /// after the rollup.
        /// </summary>
        public bool PathMemberStatistics;
        public AnalysisMeasurement? PathLogical;
        public AnalysisPathStatistics? ReferenceLogical;
        public string? NameEvidence;
        public AnalysisNode? CapturedNode;
        public DateTimeOffset? ModifiedUtc;
        public ulong ModifiedPrecisionTicks;
        public List<string> Children = [];
        public HashSet<ulong> Members = [];
        /// <summary>
        /// Counts of missing measurements by state, created only when report statistics are kept.
        /// </summary>
        public Dictionary<MeasurementState, ulong>? Missing;
        public Dictionary<MeasurementState, ulong>? LogicalMissing;
        /// <summary>
        /// Adds count to the state's tally, creating the map on first use; checked makes an
        /// overflow throw.
        /// </summary>
        public void AddMissing(MeasurementState state, ulong count)
        {
            Missing ??= [];
            Missing[state] = checked(Missing.GetValueOrDefault(state) + count);
        }
        public void AddLogicalMissing(MeasurementState state, ulong count)
        {
            LogicalMissing ??= [];
            LogicalMissing[state] = checked(LogicalMissing.GetValueOrDefault(state) + count);
        }
        /// <summary>
        /// Builds the immutable item. Report totals split Value into known and unverified: under
        /// UniqueFileSize unverified charges never entered Value, so it is used as is; under other
        /// metrics they did, so e.g. Value 100 with Unverified 30 reports 70 known and 30
        /// unverified.
        /// </summary>
        public AnalysisTreeItem Freeze(bool report, AnalysisProjection projection) => new(_key, Parent, _name, _node, _kind, _synthetic, Visible, Value, Logical, Files, Unknown,
            SharedElsewhere, _family, [.. Children], [.. Members.Order()])
        { IdentityUnverified = Unverified, MetadataState = MetadataState, IncludedByPolicy = IncludedByPolicy, IsFilterContext = FilterContext,
            ReferenceLogical = ReferenceLogical?.Export(), LogicalUnknown = LogicalUnknown, NameEvidence = NameEvidence,
            CapturedNode = CapturedNode, ModifiedUtc = ModifiedUtc, ModifiedPrecisionTicks = ModifiedPrecisionTicks,
            ReportTotals = report ? new(projection.Metric == AnalysisMetric.UniqueFileSize ? Value : checked(Value - Unverified), Unverified, Files,
                Missing?.ToImmutableDictionary() ?? ImmutableDictionary<MeasurementState, ulong>.Empty, projection.Totals.CompatibleBasis) : null,
            ReportLogical = report ? new(Logical, Files, LogicalMissing?.ToImmutableDictionary()
                ?? ImmutableDictionary<MeasurementState, ulong>.Empty) : null, NamespaceIncomplete = NamespaceUnknown };
    }
    /// <summary>
    /// Counts where each marked node id stands in this tree: absent from the revision, hidden by
    /// the filter, inside scope, or retained outside it.
    /// </summary>
    public AnalysisSelectionVisibility ClassifyMarks(ImmutableHashSet<ulong> marks, string scope = RootKey, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        using var counter = new AnalysisMarkCounter(marks);
        HashSet<ulong> current = [];
        // Scope membership is gathered once, and skipped entirely when there are no marks;
        // enumerating ScopeIds throws if the scope key is not in this revision.
        if (marks.Count > 0) foreach (ulong id in ScopeIds(scope, cancellation)) if (marks.Contains(id)) current.Add(id);
        while (counter.Next(out ulong id))
        {
            cancellation.ThrowIfCancellationRequested();
            // In a grouped tree, visibility under the filter is read from FilterVisible rather
            // than from the item's Visible flag.
            if (!Items.TryGetValue(Key(id), out var item)) counter.Count(AnalysisMarkPlace.Missing);
            else if (FilterApplied && (Grouped ? FilterVisible?.Contains(id) != true : !item.Visible))
                counter.Count(AnalysisMarkPlace.HiddenByFilter);
            else counter.Count(current.Contains(id) ? AnalysisMarkPlace.Current : AnalysisMarkPlace.RetainedElsewhere);
        }
        return counter.Result(Snapshot.Identity);
    }
    /// <summary>
    /// Collects the distinct matching, policy-included file ids in scope into a selection tied to
    /// this snapshot's session, epoch and revision.
    /// </summary>
    public AnalysisSelection CaptureMatchingFiles(string scope = RootKey, CancellationToken cancellation = default)
    {
        HashSet<ulong> matches = [];
        foreach (ulong id in ScopeIds(scope, cancellation)) if (Projection.MatchingNodes.Contains(id))
        {
            AnalysisTreeItem item = Items[Key(id)];
            // The count is checked only when an id is newly added, so repeats from ScopeIds do not
            // count; reaching 100,001 throws, and no partial selection is returned.
            if (item?.Kind == AnalysisKind.File && item.IncludedByPolicy && matches.Add(id) && matches.Count > 100000)
                throw new InvalidOperationException("Refine this scope to at most 100,000 matching file paths. No matches were added.");
        }
        // Ids are sorted ascending so equal scopes give equal selections.
        return new(Snapshot.Identity.SessionId, Snapshot.Identity.Epoch, Snapshot.Identity.Revision, [.. matches.Order()])
        {
            Kind = AnalysisSelectionKind.VisibleMatches,
            ScopeSummary = "Matching files in captured scope: " + NameOf(scope),
            FilterSummary = Projection.FilterText + (Projection.UsesPanelFilter ? " · captured panel filter" : "")
                + (Projection.IncludesUnknownFilterResults ? " · uncertain results" : "")
        };
    }
    /// <summary>
    /// Lazy depth-first walk yielding each item's node id and member ids; ids may repeat, so
    /// callers dedupe. Exceptions surface while enumerating, not when the method is called.
    /// </summary>
    private IEnumerable<ulong> ScopeIds(string scope, CancellationToken cancellation)
    {
        Stack<string> stack = new();
        stack.Push(scope);
        while (stack.TryPop(out var current))
        {
            cancellation.ThrowIfCancellationRequested();
            // Other keys are expanded through ChildrenOf, which applies the same skip as the
            // displayed tail.
            if (Other(current, out _, out _))
            {
                foreach (var child in ChildrenOf(current)) stack.Push(child.Key);
                continue;
            }
            // Any unknown key throws, including the scope itself, so a stale scope is reported
            // rather than treated as empty.
            if (!Items.TryGetValue(current, out var item))
                throw new InvalidOperationException("That captured scope is absent from this revision.");
            if (item.NodeId is ulong id) yield return id;
            foreach (ulong member in item.Members)
            {
                cancellation.ThrowIfCancellationRequested();
                yield return member;
            }
            foreach (string child in item.Children) stack.Push(child);
        }
    }
    /// <summary>
    /// Running total for one (group, owner) ledger entry: known and unverified bytes, charge count,
    /// and missing counts by state.
    /// </summary>
    private sealed class GroupAmount { internal UInt128 Known, Unverified; internal ulong Charges;
        internal AnalysisTotals Export(ulong files, bool compatible)
            => new(Known, Unverified, files, Missing.ToImmutableDictionary(), compatible);
        /// <summary>
        /// Merges another entry into this one; checked sums throw on overflow.
        /// </summary>
        internal void Add(GroupAmount other)
        {
            Known = checked(Known + other.Known);
            Unverified = checked(Unverified + other.Unverified);
            Charges = checked(Charges + other.Charges);
            foreach (var entry in other.Missing) Missing[entry.Key] = checked(Missing.GetValueOrDefault(entry.Key) + entry.Value);
        }
        internal readonly Dictionary<MeasurementState, ulong> Missing = []; }
    /// <summary>
    /// Builds a tree whose top-level children are groups for the chosen dimension, each holding
    /// member rows plus an optional shared row. Charges are booked per group and owner in a ledger,
    /// owner 0 meaning shared, and every group's booked totals and chart area must equal what the
    /// grouping reports, or the build throws.
    /// </summary>
    public static AnalysisTree BuildGrouped(AnalysisSnapshot snapshot, AnalysisProjection projection,
        AnalysisGroupingDimension dimension, bool filterApplied, CancellationToken cancellation = default,
        Func<AnalysisNode, bool>? namespaceVisible = null, bool retainReportStatistics = false)
    {
        // Folders are the captured namespace itself, so that grouping is the namespace tree.
        if (dimension == AnalysisGroupingDimension.FolderHierarchy)
        {
            // Delegates to Build; the dimension is stored afterwards, and Grouped stays false for
            // it.
            var folders = Build(snapshot, projection, filterApplied, cancellation, namespaceVisible, retainReportStatistics);
            folders.GroupingDimension = dimension;
            return folders;
        }
        var grouping = AnalysisGrouping.Project(snapshot, projection, dimension, cancellation);
        var nodes = snapshot.Nodes.ToDictionary(n => n.Id);
        var objects = snapshot.Objects.ToDictionary(o => o.Id, StringComparer.Ordinal);
        var groups = grouping.Groups.ToImmutableDictionary(g => g.Definition.Key, StringComparer.Ordinal);
        var definitions = new Dictionary<ulong, AnalysisGroupDefinition>();
        var depth = new Dictionary<ulong, int>();
        // Keyed by group key and owner node; owner 0 is the group's shared bucket. Member entries
        // are created up front, so SharedAmount rejects any other owner that is not a member of
        // that group.
        var ledger = new Dictionary<(string Group, ulong Owner), GroupAmount>();
        // Matching node ids referenced by some shared booking; member rows use it to flag shared
        // paths.
        var shared = new HashSet<ulong>();
        var references = new Dictionary<string, HashSet<ulong>>(StringComparer.Ordinal);
        var namespaceIncomplete = snapshot.Issues.Where(i => i.NodeId is not null && i.State is not MeasurementState.Excluded)
            .Select(i => i.NodeId!.Value).ToHashSet();
        foreach (var node in snapshot.Nodes)
        {
            cancellation.ThrowIfCancellationRequested();
            // Depth is 1 for top nodes and parent depth plus 1 otherwise, which requires parents
            // to be listed first.
            depth.Add(node.Id, node.ParentId == 0 ? 1 : checked(depth[node.ParentId] + 1));
            if (depth[node.Id] > 257) throw new InvalidDataException("Invalid captured grouping depth.");
            // Group definitions are kept for every included file so SharedGroup can place missing
            // shared charges later.
            if (node.Kind == AnalysisKind.File && node.IncludedByPolicy)
                definitions.Add(node.Id, AnalysisGroupingRules.Classify(dimension, node,
                           Logical(node), snapshot.Identity, snapshot.Roots));
        }

        foreach (var group in grouping.Groups)
        {
            foreach (var id in group.Members)
            {
                cancellation.ThrowIfCancellationRequested();
                var amount = new GroupAmount();
                ledger.Add((group.Definition.Key, id), amount);
                // Under UniqueFileSize, a known-group member with a known length but no verified
                // identity starts with that length booked as unverified.
                if (group.Kind == AnalysisGroupKind.Known && projection.Metric == AnalysisMetric.UniqueFileSize
                    && Logical(nodes[id]) is { VerifiedIdentity: null } logical && logical.LogicalLength is { IsKnown: true } value)
                    amount.Unverified = checked(amount.Unverified + value.Value!.Value);
            }
            foreach (var representative in group.Charges)
            {
                cancellation.ThrowIfCancellationRequested();
                var charge = representative.Charge;
                // Directory allocations belong to their directory, shared or multi-path charges to
                // the shared bucket (owner 0), and a single-path charge to its path.
                ulong owner = charge.DirectorySelf ? charge.ParentId
                    : charge.Shared || charge.Aliases.Length > 1 ? 0
                    : charge.Aliases.Single();
                var amount = SharedAmount(group.Definition.Key, owner);
                amount.Charges = checked(amount.Charges + 1);
                if (charge.IdentityUnverified) amount.Unverified = checked(amount.Unverified + charge.Value);
                else amount.Known = checked(amount.Known + charge.Value);
                if (owner == 0) Reference(group.Definition.Key, charge.Aliases);
            }
        }
        foreach (var missing in projection.MissingCharges)
        {
            cancellation.ThrowIfCancellationRequested();
            // Missing directory charges go to the directory group; shared ones to their files'
            // common group, or to the shared group when the files are classified differently.
            string group = missing.DirectoryId is not null ? AnalysisGroupingRules.Directory.Key : SharedGroup(missing.Aliases);
            ulong owner = missing.DirectoryId ?? (missing.Aliases.Length == 1 ? missing.Aliases[0] : 0);
            var amount = SharedAmount(group, owner);
            amount.Missing[missing.State] = checked(amount.Missing.GetValueOrDefault(missing.State) + 1);
            amount.Charges = checked(amount.Charges + 1);
            if (owner == 0) Reference(group, missing.Aliases);
        }

        // Every node first gets a hidden placeholder item so n:<id> keys resolve even for nodes
        // outside any group; member rows below that use the same key replace it.
        var nodeItems = new Dictionary<string, AnalysisTreeItem>(StringComparer.Ordinal);
        foreach (var node in snapshot.Nodes)
        {
            cancellation.ThrowIfCancellationRequested();
            var amount = new GroupAmount();
            nodeItems.Add(Key(node.Id), AnalysisGroupedChart.MemberItem(new AnalysisDatasetGroupRow(Row(node, false),
                amount.Export(node.Kind == AnalysisKind.File ? 1UL : 0UL, projection.Totals.CompatibleBasis), false), RootKey, projection.Metric) with
            { Visible = false, NameEvidence = AnalysisNames.NameEvidence(node), CapturedNode = node});
        }
        foreach (var group in grouping.Groups)
        {
            cancellation.ThrowIfCancellationRequested();
            var children = ImmutableArray.CreateBuilder<string>();
            UInt128 visibleArea = 0;
            var aggregate = new GroupAmount();
            foreach (var id in group.Members)
            {
                cancellation.ThrowIfCancellationRequested();
                var node = nodes[id]; var amount = SharedAmount(group.Definition.Key, id);
                aggregate.Add(amount);
                var member = new AnalysisDatasetGroupRow(Row(node, group.Kind != AnalysisGroupKind.Known),
                    amount.Export(node.Kind == AnalysisKind.File ? 1UL : 0UL, group.Totals.CompatibleBasis), shared.Contains(id));
                var memberItem = AnalysisGroupedChart.MemberItem(member, group.Definition.Key, projection.Metric);
                // Members of the shared-across-groups group get a group-specific key so their row
                // does not overwrite the same node's row in its own group.
                var item = memberItem with
                { Key = group.Kind == AnalysisGroupKind.SharedAcrossGroups ? "group-reference:" + group.Definition.Key + ":" + Key(id) : Key(id),
                    NameEvidence = AnalysisNames.NameEvidence(node), CapturedNode = node,
                    Unknown = memberItem.Unknown || node.MetadataState != MeasurementState.Known || namespaceIncomplete.Contains(id),
                    ReportTotals = retainReportStatistics ? member.Assigned : null,
                    ReportLogical = retainReportStatistics ? AnalysisReportGroupRows.Logical(member.Member) : null,
                    ReportAccountingReference = group.Kind == AnalysisGroupKind.SharedAcrossGroups,
                    NamespaceIncomplete = node.MetadataState is not (MeasurementState.Known or MeasurementState.Excluded)
                        || namespaceIncomplete.Contains(id)  };
                nodeItems[item.Key] = item; children.Add(item.Key); visibleArea = checked(visibleArea + item.Value);
            }
            // This lookup creates an empty shared bucket when none exists; the shared row appears
            // only if the bucket holds charges.
            var sharedAmount = SharedAmount(group.Definition.Key, 0);
            aggregate.Add(sharedAmount);
            if (sharedAmount.Charges != 0)
            {
                string sharedKey = "group-shared:" + group.Definition.Key;
                var sharedTotals = sharedAmount.Export(0, group.Totals.CompatibleBasis);
                var sharedArea = AnalysisGroupedChart.Area(sharedTotals, projection.Metric);
                nodeItems.Add(sharedKey, new(sharedKey, group.Definition.Key, "Shared files — charged once", null, AnalysisKind.Special,
                    true, true, sharedArea, 0, 0, sharedAmount.Missing.Count > 0 || (projection.Metric == AnalysisMetric.UniqueFileSize && sharedAmount.Unverified != 0), false, "shared", [], [.. references[group.Definition.Key].Order()])
                { IdentityUnverified = sharedAmount.Unverified, LogicalUnknown = true,
                    ReportTotals = retainReportStatistics ? sharedTotals : null,
                    ReportLogical = retainReportStatistics ? new(0, 0, ImmutableDictionary<MeasurementState, ulong>.Empty) : null});
                children.Add(sharedKey);
                visibleArea = checked(visibleArea + sharedArea);
            }
            // Member and shared amounts together must reproduce the group's totals exactly,
            // missing counts included, and the displayed areas must sum to the group's chart area;
            // any difference throws.
            if (aggregate.Known != group.Totals.Known || aggregate.Unverified != group.Totals.IdentityUnverified
                || aggregate.Missing.Count != group.Totals.Missing.Count
                || aggregate.Missing.Any(p => group.Totals.Missing.GetValueOrDefault(p.Key) != p.Value)
                || visibleArea != group.ChartArea(projection.Metric))
                throw new InvalidDataException("Grouped member display does not match its accounting scope.");
            var summary = new AnalysisDatasetGroup(group.Definition, group.Kind, group.Totals, group.Logical, (ulong)group.Members.Length, aggregate.Charges)
            {
                Shared = sharedAmount.Export(0, group.Totals.CompatibleBasis),
                SharedCharges = sharedAmount.Charges
            };
            // The shared-across-groups group also records the logical size of its included file
            // members for reference.
            if (group.Kind == AnalysisGroupKind.SharedAcrossGroups)
            {
                UInt128 referenceBytes = 0; ulong referenceFiles = 0;
                var referenceMissing = new Dictionary<MeasurementState, ulong>();
                foreach (var id in group.Members)
                {
                    cancellation.ThrowIfCancellationRequested();
                    var node = nodes[id];
                    // Only included files count; unknown lengths are tallied by state instead of
                    // adding bytes.
                    if (node.Kind != AnalysisKind.File || !node.IncludedByPolicy) continue;
                    var length = Logical(node)?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported);
                    referenceFiles = checked(referenceFiles + 1);
                    if (length.IsKnown) referenceBytes = checked(referenceBytes + length.Value!.Value);
                    else referenceMissing[length.State] = checked(referenceMissing.GetValueOrDefault(length.State) + 1);
                }
                summary = summary with { ReferenceLogical = new(referenceBytes, referenceFiles, referenceMissing.ToImmutableDictionary()) };
            }
            // Group items list their row keys as children and keep the full member list.
            nodeItems.Add(group.Definition.Key, AnalysisGroupedChart.GroupItem(summary, dimension, projection.Metric, RootKey) with
            {
                Children = [.. children], Members = group.Members,
                ReportTotals = retainReportStatistics ? group.Totals : null, ReportLogical = retainReportStatistics ? group.Logical : null,
                NamespaceIncomplete = snapshot.Coverage != default
            });
        }
        // Root members are the distinct ids of all groups, sorted ascending.
        var members = grouping.Groups.SelectMany(g => g.Members).Distinct().Order().ToImmutableArray();
        UInt128 knownBytes = 0; ulong files = 0, unknownFiles = 0;
        foreach (var group in grouping.Groups)
        {
            cancellation.ThrowIfCancellationRequested();
            knownBytes = checked(knownBytes + group.Logical.KnownBytes);
            files = checked(files + group.Logical.Files);
            unknownFiles = checked(unknownFiles + group.Logical.UnknownFiles);
        }
        // The root's area comes from the projection totals and its logical figures sum the
        // groups'. It is marked unknown when the totals lack a compatible basis, have missing
        // entries, coverage is not default, or there are unverified bytes under UniqueFileSize.
        nodeItems.Add(RootKey, new(RootKey, "", "All groups — " + AnalysisGroupingRules.Title(dimension), null, AnalysisKind.Directory, true, true,
            AnalysisGroupedChart.Area(projection.Totals, projection.Metric), knownBytes, files,
            !projection.Totals.CompatibleBasis || projection.Totals.Missing.Count > 0 || snapshot.Coverage != default
                || (projection.Metric == AnalysisMetric.UniqueFileSize && projection.Totals.IdentityUnverified != 0), false, "folder",
            [.. grouping.Groups.Select(g => g.Definition.Key)], members)
        { IdentityUnverified = projection.Totals.IdentityUnverified, LogicalUnknown = unknownFiles > 0,
            ReportTotals = retainReportStatistics ? projection.Totals : null,
            ReportLogical = retainReportStatistics ? AnalysisReportStatistics.Logical(grouping.Groups.Select(group => group.Logical)) : null,
            NamespaceIncomplete = snapshot.Coverage != default });
        // FilterVisible is computed only when a filter is applied.
        return new(snapshot, projection, nodeItems.ToImmutableDictionary(StringComparer.Ordinal), filterApplied)
        { GroupingDimension = dimension, Groups = groups, FilterVisible = filterApplied
            ? CaptureFilterVisibility(snapshot, projection, namespaceVisible, cancellation) : null };

        // Object the node points to, or null when it has none or it is not in the snapshot.
        AnalysisObject? Logical(AnalysisNode node) => node.ObjectId is null ? null : objects.GetValueOrDefault(node.ObjectId);
        // Prefers the node's own modification time and precision, falling back to its object's.
        AnalysisDatasetGroupMember Row(AnalysisNode node, bool reference)
        {
            var logical = Logical(node);
            return new(AnalysisPathMetadata.From(node), logical?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported), reference,
                node.Times is null ? logical?.ModifiedUtc : node.Times.ModifiedUtc, node.Times?.ModifiedPrecisionTicks ?? logical?.ModifiedPrecisionTicks ?? 0)
            { CapturedDepth = depth[node.Id] };
        }
        // Existing entries are returned; a new entry is only created for owner 0 of a group
        // present in the grouping, so any other unknown owner throws.
        GroupAmount SharedAmount(string group, ulong owner)
        {
            if (ledger.TryGetValue((group, owner), out var amount)) return amount;
            if (!groups.ContainsKey(group) || owner != 0) throw new InvalidDataException("The grouped owner is absent from its captured members.");
            ledger.Add((group, owner), amount = new());
            return amount;
        }
        // Only matching aliases are recorded, both for the group's shared row and for the
        // tree-wide shared set.
        void Reference(string group, ImmutableArray<ulong> aliases)
        {
            if (!references.TryGetValue(group, out var ids)) references.Add(group, ids = []);
            foreach (ulong id in aliases) if (projection.MatchingNodes.Contains(id)) { shared.Add(id); ids.Add(id); }
        }
        // Returns the group key all aliases share, or the shared group when any alias is
        // classified differently; an alias without a definition makes the lookup throw.
        string SharedGroup(ImmutableArray<ulong> aliases)
        {
            if (aliases.IsEmpty) throw new InvalidDataException("A grouped charge has no captured aliases.");
            var first = definitions[aliases[0]]; bool mixed = false;
            foreach (ulong id in aliases)
            {
                cancellation.ThrowIfCancellationRequested();
                mixed |= definitions[id].Key != first.Key;
            }
            return mixed ? AnalysisGroupingRules.Shared.Key : first.Key;
        }
    }
    /// <summary>
    /// Computes which node ids stay visible under the filter in a grouped tree: matches, included
    /// folders the callback accepts, and directories with allocation charges or missing directory
    /// charges, plus every ancestor of these.
    /// </summary>
    private static ImmutableHashSet<ulong> CaptureFilterVisibility(AnalysisSnapshot snapshot, AnalysisProjection projection,
        Func<AnalysisNode, bool>? namespaceVisible, CancellationToken cancellation)
    {
        var visible = projection.MatchingNodes.ToBuilder();
        foreach (var node in snapshot.Nodes)
        {
            cancellation.ThrowIfCancellationRequested();
            if (node.Kind == AnalysisKind.Directory && node.IncludedByPolicy && namespaceVisible?.Invoke(node) == true)
                visible.Add(node.Id);
        }
        foreach (var charge in projection.Charges)
            if (charge.DirectorySelf) visible.Add(charge.ParentId);
        foreach (var missing in projection.MissingCharges)
            if (missing.DirectoryId is ulong id) visible.Add(id);
        // Walking nodes backwards visits children before parents, so one pass carries visibility
        // to the top: for nodes 1, 2 under 1 and 3 under 2 with only 3 visible, index 2 adds 2,
        // index 1 adds 1, and index 0 stops at the root.
        for (int index = snapshot.Nodes.Length - 1; index >= 0; index--)
        {
            cancellation.ThrowIfCancellationRequested();
            var node = snapshot.Nodes[index];
            if (node.ParentId != 0 && visible.Contains(node.Id)) visible.Add(node.ParentId);
        }
        return visible.ToImmutable();
    }
}
