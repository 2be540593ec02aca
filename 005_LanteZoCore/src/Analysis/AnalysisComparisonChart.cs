/*
 * Builds a one-sided comparison view: for the previous or current side of a recorded comparison,
 * it projects that side's snapshot into a tree and tags every tree item with the change of the
 * comparison rows mapped to its nodes. Build claims a process-wide single-chart slot, retains both
 * leases, checks a memory estimate, maps node ids to row indexes, then merges changes bottom-up
 * through the tree. The finished chart owns the leases until Dispose releases them and frees the
 * slot for the next Build. RowFor and FocusKey use the node-to-row map to translate between
 * clicked tree keys and comparison rows.
 */
using System.Collections.Immutable;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>One bounded side of a comparison, drawn as a chart and usable as a report source.</summary>
public sealed class AnalysisComparisonChart : IAnalysisComparisonChartData, IAnalysisChartData, IDisposable
{
    // Only one comparison chart exists at a time; its graph estimate is bounded
    // to at most 24 MiB.
    private static int s_active;
    /// <summary>
    /// Dispose clears this first, and every accessor treats a null tree as disposed.
    /// </summary>
    private AnalysisTree? _tree;
    private AnalysisSnapshotLease? _snapshot;
    private AnalysisComparisonResult.ReadLease? _reader;

    public AnalysisMetric Metric { get; }
    public DateTimeOffset ObservedUtc { get; }
    public bool Previous { get; }
    /// <summary>
    /// Returns a copy of the reader's context with PreviousSide set to this chart's side.
    /// </summary>
    public AnalysisComparisonChartContext Context =>
        (_reader ?? throw new ObjectDisposedException(nameof(AnalysisComparisonChart)))
            .Context with { PreviousSide = Previous };
    internal SessionIdentity Identity =>
        (_snapshot ?? throw new ObjectDisposedException(nameof(AnalysisComparisonChart))).Snapshot.Identity;

    /// <summary>
    /// Copies of the tree's items with ComparisonChange filled in; ChildrenOf returns children
    /// through this map, not the raw tree.
    /// </summary>
    public ImmutableDictionary<string, AnalysisTreeItem> Items { get; private set; }

    /// <summary>
    /// Maps a node id to an index in the reader's Rows; -1 marks a node claimed by two different
    /// rows.
    /// </summary>
    private ImmutableDictionary<ulong, int> _rowByNode = ImmutableDictionary<ulong, int>.Empty;

    private AnalysisComparisonChart(
        AnalysisSnapshotLease snapshot,
        AnalysisComparisonResult.ReadLease reader,
        AnalysisTree tree,
        bool previous,
        ImmutableDictionary<ulong, int> rowByNode,
        ImmutableDictionary<string, AnalysisTreeItem> items)
    {
        _snapshot = snapshot;
        _reader = reader;
        _tree = tree;
        Previous = previous;
        Metric = tree.Metric;
        ObservedUtc = tree.ObservedUtc;
        _rowByNode = rowByNode;
        Items = items;
    }

    /// <summary>Build bounded shared/removed/added tokens.</summary>
    public static AnalysisComparisonChart Build(
        AnalysisSnapshotLease input,
        AnalysisComparisonResult.ReadLease rows,
        AnalysisMetric metric,
        bool previous,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(rows);
        cancellation.ThrowIfCancellationRequested();
        // A second Build while a chart is live fails here without touching the slot; only the
        // caller that wins the exchange reaches the try block, whose catch gives the slot back.
        if (Interlocked.CompareExchange(ref s_active, 1, 0) != 0)
        {
            throw new InvalidOperationException("The bounded comparison chart budget is in use. Close the other chart first.");
        }

        // These locals hold the retained leases until the chart takes them; the finally disposes
        // whatever is still set.
        AnalysisSnapshotLease? owned = null;
        AnalysisComparisonResult.ReadLease? ownedRows = null;
        try
        {
            owned = input.Retain();
            ownedRows = rows.Retain();
            AnalysisSnapshot snapshot = owned.Snapshot;
            // Both leases must describe the same data: the rows' metric must equal the requested
            // one, and the identity recorded for the chosen side must equal the snapshot's.
            if (ownedRows.Metric != metric || ownedRows.Identity(previous) != snapshot.Identity)
            {
                throw new InvalidOperationException("The comparison chart input does not match the recorded side and metric.");
            }

            // Budgets 2048 bytes per node and 256 per fact, so 10,000 nodes and 10,000 facts give
            // 20,480,000 + 2,560,000 = 23,040,000, under the 25,165,824 limit; checked turns an
            // overflow into an exception rather than a wrapped value.
            long estimated = checked(snapshot.Nodes.Length * 2048L + snapshot.Facts.Length * 256L);
            if (estimated > 24L * 1024 * 1024)
            {
                throw new InvalidOperationException("This comparison exceeds the bounded chart fallback. The complete comparison table remains available.");
            }

            AnalysisProjection projection = AnalysisAggregate.Project(snapshot, metric, null, cancellation);
            AnalysisTree tree = AnalysisTree.Build(snapshot, projection, false, cancellation);
            var rowByNode = ImmutableDictionary.CreateBuilder<ulong, int>();
            var changeByNode = new Dictionary<ulong, AnalysisChange>();
            var exactRows = ownedRows.Rows;
            // Each row contributes the node ids of the chosen side; rows without that side are
            // skipped.
            for (int index = 0; index < exactRows.Length; index++)
            {
                cancellation.ThrowIfCancellationRequested();
                var row = exactRows[index];
                var side = previous ? row.Previous : row.Current;
                if (side is null)
                {
                    continue;
                }

                foreach (ulong nodeId in side.NodeIds)
                {
                    // A node mapped by more than one row is ambiguous; the
                    // committed comparison itself remains the complete truth.
                    if (rowByNode.TryGetValue(nodeId, out int existing) && existing != index)
                    {
                        // Once set to -1, a node stays ambiguous, because every later row index
                        // differs from -1. A row that lists the same node twice keeps its mapping,
                        // because existing equals index.
                        rowByNode[nodeId] = -1;
                        changeByNode[nodeId] = AnalysisChange.Unknown;
                    }
                    else
                    {
                        rowByNode[nodeId] = index;
                        changeByNode[nodeId] = row.Change;
                    }
                }
            }

            // Post-order: grouped and synthetic items take the common change of
            // their members and children; other items keep their own mapped change.
            var items = tree.Items.ToBuilder();
            // Each key is pushed twice: first unfinished, which pushes its children, then
            // finished, so every child is rewritten before its parent reads the child's
            // ComparisonChange.
            var postOrder = new Stack<(string Key, bool Finished)>();
            postOrder.Push(("scope", false));
            while (postOrder.TryPop(out var frame))
            {
                cancellation.ThrowIfCancellationRequested();
                AnalysisTreeItem item = items[frame.Key];
                if (!frame.Finished)
                {
                    postOrder.Push((frame.Key, true));
                    foreach (string childKey in item.Children)
                    {
                        postOrder.Push((childKey, false));
                    }

                    continue;
                }

                // Plain items take their node's mapped change, or Unknown when that node is
                // unmapped. An item with no node gets null here, which becomes Unknown when the
                // item is stored.
                AnalysisChange? change = item.NodeId is ulong itemNodeId
                    ? changeByNode.GetValueOrDefault(itemNodeId, AnalysisChange.Unknown)
                    : null;
                // Merge keeps a single agreeing change and collapses any disagreement to Unknown:
                // A then A stays A, A then B becomes Unknown, and Unknown then absorbs every later
                // value.
                void Merge(AnalysisChange candidate) => change = change is null
                    ? candidate
                    : change == candidate ? change : AnalysisChange.Unknown;
                if (item.Kind is AnalysisKind.Directory || item.Synthetic)
                {
                    // Grouped items start from null, so their result comes only from members,
                    // children and their own node; unmapped members and children count as Unknown.
                    change = null;
                    foreach (ulong member in item.Members)
                    {
                        Merge(changeByNode.GetValueOrDefault(member, AnalysisChange.Unknown));
                    }

                    foreach (string childKey in item.Children)
                    {
                        Merge(items[childKey].ComparisonChange ?? AnalysisChange.Unknown);
                    }

                    // The item's own mapped node also takes part in the merge.
                    if (item.NodeId is ulong nodeId && changeByNode.TryGetValue(nodeId, out AnalysisChange exact))
                    {
                        Merge(exact);
                    }
                }

                // An item with no inputs at all, such as a directory with no members or children,
                // ends as Unknown.
                items[frame.Key] = item with { ComparisonChange = change ?? AnalysisChange.Unknown };
            }

            // Nulling the locals after construction hands both leases to the chart, so on success
            // the finally releases nothing.
            var chart = new AnalysisComparisonChart(owned, ownedRows, tree, previous, rowByNode.ToImmutable(), items.ToImmutable());
            owned = null;
            ownedRows = null;
            return chart;
        }
        catch
        {
            // Any failure after the slot is claimed, including cancellation, frees the slot before
            // rethrowing.
            Interlocked.Exchange(ref s_active, 0);
            throw;
        }
        finally
        {
            // On success, the committed chart owns both exact generations. On
            // failure, this undoes the temporary retains made above.
            ownedRows?.Dispose();
            owned?.Dispose();
        }
    }

    /// <summary>
    /// Lookups go through this property so they raise ObjectDisposedException after Dispose.
    /// </summary>
    private AnalysisTree Tree => _tree ?? throw new ObjectDisposedException(nameof(AnalysisComparisonChart));

    /// <summary>
    /// Captures an HTML report of the visible scope, sorted by the active metric, from this chart's
    /// own snapshot and tree.
    /// </summary>
    internal Task<AnalysisCapturedMemoryReport> CaptureReportAsync(
        DeviceIoScheduler io,
        string scope,
        CancellationToken cancellation) =>
        AnalysisCapturedMemoryReport.CaptureAsync(
            _snapshot ?? throw new ObjectDisposedException(nameof(AnalysisComparisonChart)),
            Tree,
            io,
            AnalysisReportFormat.Html,
            AnalysisReportScope.Visible,
            scope,
            default(ImmutableArray<ulong>),
            AnalysisTableSort.ActiveMetric,
            true,
            cancellation);
    public string? ParentOf(string key) => Tree.ParentOf(key);
    public string NameOf(string key) => Tree.NameOf(key);
    public UInt128 ScopeValue(string key) => Tree.ScopeValue(key);
    /// <summary>
    /// Children come from the tree but are replaced by their annotated copies in Items, so they
    /// carry ComparisonChange.
    /// </summary>
    public ImmutableArray<AnalysisTreeItem> ChildrenOf(string key) => Tree.ChildrenOf(key).Select(item => Items[item.Key]).ToImmutableArray();
    public bool CanExplore(string key) => Tree.CanExplore(key);
    public string? FocusKey(AnalysisComparisonRow row)
    {
        _ = Tree; // enforce disposal
        var side = Previous ? row.Previous : row.Current;
        if (side is null)
        {
            return null;
        }

        // Prefer a matching shared aggregate, then the first mapped file.
        foreach (var item in Items.Values)
        {
            // Returns the first shared-family item found that has a member among the side's node
            // ids. Otherwise it returns the key of the first mapped node present in Items, or
            // null.
            if (item.Family == "shared" && item.Members.Any(side.NodeIds.Contains))
            {
                return item.Key;
            }
        }

        return side.NodeIds.Select(AnalysisTree.Key).FirstOrDefault(Items.ContainsKey);
    }

    /// <summary>The exact mapped row for a clicked token, including synthetic buckets.</summary>
    public AnalysisComparisonRow? RowFor(string key)
    {
        _ = Tree;
        if (!Items.TryGetValue(key, out AnalysisTreeItem? item))
        {
            return null;
        }

        // owner starts from the item's own node mapping, and every mapped member must then agree
        // with it.
        int owner = -1;
        if (item.NodeId is ulong exact && _rowByNode.TryGetValue(exact, out int first))
        {
            owner = first;
        }

        foreach (ulong memberId in item.Members)
        {
            if (!_rowByNode.TryGetValue(memberId, out int candidate))
            {
                continue;
            }

            // A member mapped to -1, or to a row other than the owner found so far, makes the
            // token ambiguous: with the own node on row 3 and a member on row 4, this returns
            // null.
            if (candidate < 0 || (owner >= 0 && owner != candidate))
            {
                return null;
            }

            owner = candidate;
        }

        // If neither the own node nor any member is mapped, owner stays -1 and the result is null.
        return owner >= 0 ? _reader!.Rows[owner] : null;
    }

    public void Dispose()
    {
        // The exchange lets only the first call release resources; later calls return here.
        if (Interlocked.Exchange(ref _tree, null) is null)
        {
            return;
        }

        Items = ImmutableDictionary<string, AnalysisTreeItem>.Empty;
        _rowByNode = ImmutableDictionary<ulong, int>.Empty;
        _reader?.Dispose();
        _reader = null;
        _snapshot?.Dispose();
        _snapshot = null;
        // The slot is freed last, so the next Build can succeed only after this chart has released
        // its leases.
        Interlocked.Exchange(ref s_active, 0);
    }
}
