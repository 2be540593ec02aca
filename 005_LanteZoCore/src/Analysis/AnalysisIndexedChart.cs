/*
 * Builds and serves a bounded, read-only snapshot of a hierarchy chart. A build starts from one
 * scope row (or a synthetic "All locations" or "Other small items" root), adds its ancestor chain,
 * then reads child pages breadth-first down to three levels below the scope, folding whatever is
 * not shown into remainder rows. A per-build budget caps every step. Once built, the chart answers
 * parent, name, value and child lookups from its tables, and WithItems swaps in updated items
 * while keeping the same tree shape.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>
/// A bounded, immutable chart tree. Children that do not fit are folded into
/// remainder rows; its Items table is bounded in count and estimated size.
/// </summary>
public sealed class AnalysisIndexedChart : IAnalysisChartData
{
    /// <summary>
    /// Child lists keyed by parent key. A parent gets an entry only if its geometry page was
    /// actually read.
    /// </summary>
    private readonly ImmutableDictionary<string, ImmutableArray<AnalysisTreeItem>> _children;

    public AnalysisMetric Metric { get; }
    public DateTimeOffset ObservedUtc { get; }
    public string Scope { get; }
    public ImmutableDictionary<string, AnalysisTreeItem> Items { get; }
    public ImmutableDictionary<string, AnalysisChartRemainder> Remainders { get; }
    /// <summary>
    /// True when the budget skipped a page or ancestor, or cut a page short, or when any parent
    /// ended in a remainder row.
    /// </summary>
    public bool DetailLimited { get; }

    private AnalysisIndexedChart(
        AnalysisMetric metric,
        DateTimeOffset observedUtc,
        string scope,
        Dictionary<string, AnalysisTreeItem> items,
        Dictionary<string, ImmutableArray<AnalysisTreeItem>> children,
        Dictionary<string, AnalysisChartRemainder> remainders,
        bool limited)
    {
        Metric = metric;
        ObservedUtc = observedUtc;
        Scope = scope;
        Items = items.ToImmutableDictionary(StringComparer.Ordinal);
        _children = children.ToImmutableDictionary(StringComparer.Ordinal);
        Remainders = remainders.ToImmutableDictionary(StringComparer.Ordinal);
        DetailLimited = limited;
    }

    /// <summary>
    /// Keys that AnalysisTree.Other parses take their parent from the key itself. Unknown keys fall
    /// back to the "scope" root key.
    /// </summary>
    public string ParentOf(string key) =>
        AnalysisTree.Other(key, out _, out var parent) ? parent : Items.GetValueOrDefault(key)?.ParentKey ?? "scope";

    public string NameOf(string key) =>
        AnalysisTree.Other(key, out _, out _) ? "Other small items" : Items.GetValueOrDefault(key)?.Name ?? "All locations";

    /// <summary>
    /// Indexed items report their stored value. Any other key sums its resolved children, and a
    /// checked add throws on overflow instead of wrapping.
    /// </summary>
    public UInt128 ScopeValue(string key) =>
        Items.GetValueOrDefault(key)?.Value ?? ChildrenOf(key).Aggregate((UInt128)0, static (sum, item) => checked(sum + item.Value));

    /// <summary>Walks only collapsed display rows, bounded by the indexed depth.</summary>
    public ImmutableArray<AnalysisTreeItem> ChildrenOf(string key)
    {
        var skip = 0;
        for (var depth = 0; ; depth++)
        {
            if (_children.TryGetValue(key, out var exact))
                return exact.Skip(skip).ToImmutableArray();
            // Remainder rows built here are stored with family "other", so they resolve to no
            // children rather than walking up.
            if (Items.TryGetValue(key, out var current) && current.Family == "other")
                return ImmutableArray<AnalysisTreeItem>.Empty;
            if (!AnalysisTree.Other(key, out var hidden, out var parent))
                return ImmutableArray<AnalysisTreeItem>.Empty;
            // Caps the climb, so a chain of folded keys cannot loop without end.
            if (depth >= 256)
                throw new InvalidDataException("Display aggregation nesting limit.");
            skip = checked(skip + hidden);
            key = parent;
        }
    }

    internal static async Task<AnalysisIndexedChart> BuildAsync(
        AnalysisDatasetHierarchy hierarchy,
        ulong scope,
        CancellationToken cancellation)
    {
        // Scope 0 means the whole dataset, so no row is read and the dataset totals stand in for
        // it.
        AnalysisHierarchyRow? row = scope == 0 ? null : await hierarchy.ReadAsync(scope, cancellation).ConfigureAwait(false);
        if (row != null && (row.Path.Kind != AnalysisKind.Directory || !row.IsVisible))
            throw new InvalidOperationException("Choose a visible directory for the chart.");
        var scopeKey = scope == 0 ? "scope" : AnalysisTree.Key(scope);
        var totals = row?.Totals ?? hierarchy.Totals;
        var logical = row?.Logical ?? hierarchy.LogicalTotals;
        var root = row != null
            ? AnalysisIndexedChart.Row(row, hierarchy.Metric)
            : ScopeItem(scopeKey, "", "All locations", totals, logical, hierarchy.Metric, hierarchy.HasUnmeasuredEvidence, hierarchy.HasUnmeasuredLogicalEvidence);
        return await BuildGeometryAsync(
            hierarchy.Metric,
            hierarchy.Descriptor.Identity.ObservedUtc,
            scope,
            0,
            root,
            row?.Path.ParentId ?? 0,
            (id, token) => hierarchy.ReadAsync(id, token),
            (id, first, token) => hierarchy.ReadGeometryAsync(id, 0, 128, token),
            cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds a chart whose root stands for rows already folded away under ParentId. Skipped is
    /// carried forward, so the remainder records below count past those rows too.
    /// </summary>
    internal static Task<AnalysisIndexedChart> BuildAsync(AnalysisDatasetHierarchy.Subset subset, CancellationToken cancellation)
    {
        var parent = subset.ParentId == 0 ? "scope" : AnalysisTree.Key(subset.ParentId);
        var root = ScopeItem(subset.ScopeKey, parent, "Other small items", subset.Totals, subset.LogicalTotals, subset.Metric,
            subset.HasUnmeasuredEvidence, subset.HasUnmeasuredLogicalEvidence);
        return BuildGeometryAsync(subset.Metric, subset.Descriptor.Identity.ObservedUtc, subset.ParentId, subset.Skipped, root, subset.ParentId,
            (id, token) => subset.ReadSnapshotRowAsync(id, token),
            (id, first, token) => first ? subset.ReadGeometryAsync(0, 128, token)
                : subset.ReadSnapshotGeometryAsync(id, 128, token),
            cancellation);
    }

    private static AnalysisTreeItem ScopeItem(
        string key,
        string parent,
        string name,
        AnalysisTotals totals,
        AnalysisLogicalTotals logical,
        AnalysisMetric metric,
        bool unknown = false,
        bool logicalUnknown = false) =>
        new(
            key,
            parent,
            name,
            null,
            AnalysisKind.Directory,
            true,
            true,
            AnalysisGroupedChart.Area(totals, metric),
            logical.KnownBytes,
            logical.Files,
            unknown || totals.Missing.Count != 0 || !totals.CompatibleBasis,
            false,
            "folder",
            [],
            []) { LogicalUnknown = logicalUnknown || logical.UnknownFiles != 0, IdentityUnverified = totals.IdentityUnverified };

    private static async Task<AnalysisIndexedChart> BuildGeometryAsync(
        AnalysisMetric metric,
        DateTimeOffset observed,
        ulong scope,
        int skipped,
        AnalysisTreeItem root,
        ulong ancestor,
        Func<ulong, CancellationToken, Task<AnalysisHierarchyRow>> readRow,
        Func<ulong, bool, CancellationToken, Task<AnalysisDatasetPage<AnalysisTreeItem>>> readGeometry,
        CancellationToken cancellation)
    {
        var items = new Dictionary<string, AnalysisTreeItem>(StringComparer.Ordinal);
        var children = new Dictionary<string, ImmutableArray<AnalysisTreeItem>>(StringComparer.Ordinal);
        var remainders = new Dictionary<string, AnalysisChartRemainder>(StringComparer.Ordinal);
        var remaining = new Queue<(ulong ParentId, string ParentKey, int Level, int Skipped)>();
        var limited = false;
        long bytes = 0;
        // Returns false only when the 5000-item or 2 MiB estimate budget would be exceeded. A
        // duplicate key is kept as first added, and it returns true without being charged.
        bool Add(AnalysisTreeItem item, long reserve = 0)
        {
            // Fixed 640 bytes per item plus two bytes per UTF-16 character. For example, a 10-char
            // key, 5-char parent and 20-char name give 640 + 20 + 10 + 40 = 710. The reserve is
            // kept free for a row that must follow this one.
            var estimate = 640L + item.Key.Length * 2L + item.ParentKey.Length * 2L + item.Name.Length * 2L
                + (item.NameEvidence?.Length ?? 0) * 2L;
            if (items.Count >= 5000 || bytes + estimate + reserve > 2L * 1024 * 1024)
                return false;
            if (items.TryAdd(item.Key, item))
                bytes += estimate;
            return true;
        }
        // Nothing can be drawn without the root, so this fails rather than returning an empty
        // chart.
        if (!Add(root))
            throw new IOException("The bounded chart root could not fit.");
        // Adds up to 256 ancestors so ParentOf and NameOf can name the path above the scope. The
        // first one that does not fit stops the climb and marks the chart limited.
        for (var depth = 0; ancestor != 0 && depth < 256; depth++)
        {
            var row = await readRow(ancestor, cancellation).ConfigureAwait(false);
            if (!Add(AnalysisIndexedChart.Row(row, metric)))
            {
                limited = true;
                break;
            }
            ancestor = row.Path.ParentId;
        }
        remaining.Enqueue((scope, root.Key, 0, skipped));
        while (remaining.TryDequeue(out var request))
        {
            cancellation.ThrowIfCancellationRequested();
            // A page needs room for up to 128 rows plus a few extra items and 64 KiB. When that
            // room is gone, each queued request is dropped unread, so it gets no child entry.
            if (items.Count + 128 + 3 > 5000 ||
                bytes + 64L * 1024 > 2L * 1024 * 1024)
            {
                limited = true;
                continue;
            }
            var parent = items[request.ParentKey];
            // A zero-value parent has nothing to divide, so it is never read and keeps no child
            // list.
            if (parent.Value == 0)
                continue;
            var page = await readGeometry(request.ParentId, request.Level == 0, cancellation).ConfigureAwait(false);
            var builder = ImmutableArray.CreateBuilder<AnalysisTreeItem>();
            UInt128 shown = 0, shownLogical = 0, shownUnknown = 0;
            ulong shownFiles = 0;
            var visible = 0;
            foreach (var child in page.Rows)
            {
                var normalized = child with { ParentKey = request.ParentKey };
                // Rows from the first zero-value one onward are not shown or folded.
                if (normalized.Value == 0)
                    break;
                // While the parent's value is not yet shown, a row leaves room for the remainder row
                // that would follow it, so a page cut short by the budget still ends in that row.
                var reserve = shown + normalized.Value < parent.Value
                    ? 640L + (AnalysisTree.OtherKey(request.ParentKey, visible + 1).Length + request.ParentKey.Length + "Other small items".Length) * 2L
                    : 0;
                // A failed add stops the page. The value not yet shown still goes into the
                // remainder row built below.
                if (!Add(normalized, reserve))
                {
                    limited = true;
                    break;
                }
                builder.Add(normalized);
                shown = checked(shown + normalized.Value);
                shownLogical = checked(shownLogical + normalized.LogicalSize);
                shownUnknown = checked(shownUnknown + normalized.IdentityUnverified);
                shownFiles = checked(shownFiles + normalized.Files);
                visible++;
                // Only directories with a node id are queued, and only while the level is below 3.
                // Levels 0 to 3 under the scope are read in the order they were queued.
                if (request.Level < 3 && normalized.Kind == AnalysisKind.Directory && normalized.NodeId is { } childId)
                    remaining.Enqueue((childId, normalized.Key, request.Level + 1, 0));
            }
            // Shown sums beyond the parent's captured totals mean inconsistent data, so the build
            // fails rather than drawing negative remainders.
            if (shown > parent.Value || shownLogical > parent.LogicalSize || shownFiles > parent.Files || shownUnknown > parent.IdentityUnverified)
                throw new InvalidDataException("Chart children exceed their captured parent.");
            if (shown < parent.Value)
            {
                // A parent whose first row could not fit leaves no room to make progress. The
                // build throws instead of producing a chart made only of a remainder.
                if (visible == 0)
                    throw new IOException("The bounded geometry page made no progress. The previous view remains displayed.");
                var otherKey = AnalysisTree.OtherKey(request.ParentKey, visible);
                // The remainder gets the parent's value minus what was shown, for value, logical
                // size, files and unverified identity. It copies the parent's unknown flags.
                var remainder = new AnalysisTreeItem(otherKey, request.ParentKey, "Other small items", null, AnalysisKind.Special, true, true,
                    parent.Value - shown, parent.LogicalSize - shownLogical, parent.Files - shownFiles, parent.Unknown, false, "other", [], [])
                { IdentityUnverified = parent.IdentityUnverified - shownUnknown, LogicalUnknown = parent.LogicalUnknown };
                if (!Add(remainder))
                    throw new IOException("The bounded chart remainder could not fit. The previous view remains displayed.");
                builder.Add(remainder);
                // Records where the folded rows continue. This is the parent id and the number of
                // rows already passed, which is earlier skips plus the rows shown here.
                remainders.Add(otherKey, new AnalysisChartRemainder(request.ParentId, checked((ulong)(request.Skipped + visible))) { GeometryScope = true });
                limited = true;
            }
            children.Add(request.ParentKey, builder.ToImmutable());
        }
        return new AnalysisIndexedChart(metric, observed, root.Key, items, children, remainders, limited);
    }

    public static AnalysisTreeItem Bucket(AnalysisHierarchyBucket bucket, AnalysisMetric metric) => AnalysisGeometryOrder.Bucket(bucket, metric);

    public static AnalysisTreeItem Row(AnalysisHierarchyRow row, AnalysisMetric metric)
    {
        var path = row.Path;
        // An incompatible basis yields 0, so the row is later treated as empty. On-disk adds
        // unverified-identity bytes to the known ones, and a checked add guards that sum against
        // overflow.
        var value = !row.Totals.CompatibleBasis
            ? 0UL
            : metric == AnalysisMetric.OnDisk
                ? checked(row.Totals.Known + row.Totals.IdentityUnverified)
                : row.Totals.Known;
        return new AnalysisTreeItem(
            AnalysisTree.Key(path.Id),
            path.ParentId == 0 ? "scope" : AnalysisTree.Key(path.ParentId),
            AnalysisNames.DisplayName(path, 256),
            path.Id,
            path.Kind,
            false,
            row.IsVisible,
            value,
            row.Logical.KnownBytes,
            row.Logical.Files,
            row.HasUnmeasuredEvidence || row.NamespaceIncomplete || row.Totals.Missing.Count != 0 || metric == AnalysisMetric.UniqueFileSize && row.Totals.IdentityUnverified != 0,
            row.HasChargesElsewhere,
            path.Kind == AnalysisKind.Directory ? "folder" : AnalysisClassification.Family(path.Name),
            [],
            [])
            {
                IdentityUnverified = row.Totals.IdentityUnverified,
                LogicalUnknown = row.HasUnmeasuredLogicalEvidence || row.Logical.UnknownFiles != 0,
                MetadataState = path.MetadataState,
                IncludedByPolicy = path.IncludedByPolicy,
                ModifiedUtc = row.ModifiedUtc,
                ModifiedPrecisionTicks = row.ModifiedPrecisionTicks,
                NameEvidence = AnalysisNames.NameEvidence(path),
                IsFilterContext = row.IsFilterContext,
                NamespaceIncomplete = row.NamespaceIncomplete
            };
    }

    /// <summary>
    /// Every child key must exist in the new items, since the indexer throws for a missing one.
    /// Child arrays take the new item objects in their old order.
    /// </summary>
    internal AnalysisIndexedChart WithItems(ImmutableDictionary<string, AnalysisTreeItem> items) =>
        new(Metric, ObservedUtc, Scope, items.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal),
            _children.ToDictionary(pair => pair.Key, pair => ImmutableArray.CreateRange(pair.Value, item => items[item.Key]), StringComparer.Ordinal),
            Remainders.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal), DetailLimited);
}
