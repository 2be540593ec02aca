/*
 * Builds an in-memory report from one retained analysis snapshot and the tree that is shown for
 * it, within a 64 MiB byte budget shared by every instance. CaptureAsync checks the request and
 * reserves an estimated size from that budget. On a thread-pool task it rebuilds the tree, indexes
 * the nodes, orders the rows and builds the header. It then hands the lease, the row order and the
 * reservation to a new report. ReleaseAsync later gives them back. RowsAsync streams group or path
 * rows up to the header's row count, and DisplayLocation builds a path's location text when one is
 * asked for.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Threading;
namespace LanteZo.Core.Analysis;
public sealed class AnalysisCapturedMemoryReport : AnalysisCapturedReport {
    /// <summary>
    /// Budget is 64 &lt;&lt; 20 = 67,108,864 bytes. s_reserved is the static running total that all
    /// instances take from, and _reservation is this instance's share, which goes back to the total
    /// when the report is released.
    /// </summary>
    const long Budget = 64L << 20; static long s_reserved; long _reservation; AnalysisSnapshotLease? _source; AnalysisTree? _tree;
    Dictionary<ulong, AnalysisNode>? _nodes; AnalysisOrderedRows? _order; ImmutableArray<ulong> _selected;
    readonly AnalysisReportScope _scope; readonly bool _referenceScope;
    /// <summary>
    /// The constructor is private, so instances come only from CaptureAsync, which has already
    /// reserved the budget and retained the lease that the new instance now owns.
    /// </summary>
    AnalysisCapturedMemoryReport(AnalysisSnapshotLease source, AnalysisTree tree, Dictionary<ulong,AnalysisNode> nodes, AnalysisOrderedRows order,
        ImmutableArray<ulong> selected, long reservation, DeviceIoScheduler io, AnalysisReportHeader header, AnalysisReportFormat format, AnalysisReportScope scope, bool referenceScope)
        : base(io, null, header, format) {
        _source=source; _tree=tree; _nodes=nodes; _order=order; _selected=selected; _reservation=reservation; _scope=scope; _referenceScope=referenceScope; }
    /// <summary>
    /// A failed check throws before anything is retained or reserved. After that point, any
    /// exception or cancellation releases whatever has not yet been handed to the new report.
    /// </summary>
    public static async Task<AnalysisCapturedMemoryReport> CaptureAsync(AnalysisSnapshotLease source, AnalysisTree published,
        DeviceIoScheduler io, AnalysisReportFormat format, AnalysisReportScope scope, string folder = "scope",
        ImmutableArray<ulong> selected = default, AnalysisTableSort sort = AnalysisTableSort.ActiveMetric, bool descending = true,
        CancellationToken cancellation = default, AnalysisFilterRequest? context = null) {
        ArgumentNullException.ThrowIfNull(source); ArgumentNullException.ThrowIfNull(published); ArgumentNullException.ThrowIfNull(io);
        if (!Enum.IsDefined(format)||!Enum.IsDefined(scope)||!Enum.IsDefined(sort)) throw new ArgumentOutOfRangeException(nameof(scope));
        if (!ReferenceEquals(source.Snapshot,published.Snapshot)) throw new InvalidOperationException("The displayed tree and report owner must share the exact captured snapshot.");
        if (selected.IsDefault) selected=ImmutableArray<ulong>.Empty;
        // The current filtered view is the displayed folder or group, captured as Scope is.
        bool folderScope=scope is AnalysisReportScope.Scope or AnalysisReportScope.CurrentFilteredView;
        // A selection is rejected if it has more than 100,000 ids, if any id is 0 (the value
        // parent links use to mark the root), or if it holds duplicates.
        if (selected.Length>100000||selected.Any(id=>id==0)||selected.Distinct().Count()!=selected.Length) throw new InvalidDataException("Choose at most 100,000 distinct captured real paths.");
        if (scope==AnalysisReportScope.SelectedRows&&format!=AnalysisReportFormat.Csv&&selected.Length>5000) throw new InvalidOperationException("Choose CSV for all marked paths or at most 5,000 human-report rows.");
        if (folderScope&&!published.CanExplore(folder)) throw new InvalidOperationException("Choose a captured view that can be explored.");
        (string key,int requestedPage)=AnalysisSavedCatalog.SplitAggregationScope(folderScope?folder:"scope");
        // A nonzero page must fall inside the group's children. For example, with 3 children,
        // pages 1 and 2 pass and page 3 throws.
        if (folderScope&&(!published.Items.TryGetValue(key,out AnalysisTreeItem? requestedGroup) || !requestedGroup.Visible||(requestedPage!=0&&requestedPage>=published.ChildrenOf(key).Length))) throw new InvalidOperationException("That captured display scope is absent from this revision.");
        // The extra lease keeps the snapshot alive while the capture runs, even if the caller
        // releases its own lease.
        AnalysisSnapshotLease retained=source.Retain(); long reservation=0; AnalysisOrderedRows? capturedOrder=null; Exception? captureFailure=null;
        try { // A canceled or failed capture cannot leak the retained revision or its report-budget reservation.
            AnalysisSnapshot snapshot=retained.Snapshot;
            // Conservative per-element estimate of the captured structures, names and raw names.
            // Budget rejection is not corruption.
            long next=checked(64L*1024+snapshot.Objects.Length*128L+snapshot.Facts.Length*128L+selected.Length*16L);
            // With 8,192 nodes, the token is checked when i is 0 and 4096, so cancellation is seen
            // within 4,096 nodes.
            int i=0; foreach(AnalysisNode node in snapshot.Nodes) {
                if ((i++&4095)==0) cancellation.ThrowIfCancellationRequested();
                // A node with a 10-character name and a 10-unit raw name adds 2048 + 20 + 10 =
                // 2,078 bytes to the estimate.
                next=checked(next+2048L+node.Name.Length*2L+node.RawName.Length); }
            // This is a compare-and-swap loop. If another capture changes s_reserved between the
            // read and the swap, the loop reads again and re-checks. With 60 MiB already reserved,
            // a 5 MiB request throws because 5 MiB is more than the 4 MiB left.
            long observed; do { observed=Volatile.Read(ref s_reserved); if (next>Budget-observed) throw new InvalidOperationException("The shared memory-report budget is in use or this result exceeds it. The analysis remains available; export the entire inventory instead.");
            } while (Interlocked.CompareExchange(ref s_reserved,observed+next,observed)!=observed); reservation=next;
            // The task starts without a token. The delegate checks cancellation itself, so a
            // canceled capture fails with the token's exception, and the finally block below still
            // runs after the work has stopped.
            Task<AnalysisCapturedMemoryReport> captureTask=Task.Run(()=> {
            cancellation.ThrowIfCancellationRequested();
            // A folder or view scope reuses the published projection. Other scopes project the
            // snapshot again with the published metric.
            AnalysisProjection projection=folderScope?published.Projection:AnalysisAggregate.Project(snapshot,published.Metric,null,cancellation,null);
            Func<AnalysisNode,bool>? allVisible=!folderScope?null:node=>published.Items.GetValueOrDefault(AnalysisTree.Key(node.Id))?.Visible==true;
            // Scope exports rebuild the tree against the items visible in the displayed publication.
            bool groupedScope=folderScope&&!AnalysisGroupingRules.UsesNamespaceProjection(published.GroupingDimension);
            AnalysisTree tree=groupedScope
                ? AnalysisTree.BuildGrouped(snapshot,projection,published.GroupingDimension,published.FilterApplied,cancellation,allVisible,true)
                : AnalysisTree.Build(snapshot,projection,
                folderScope&&published.FilterApplied,cancellation,allVisible,true);
            // ToDictionary throws on a duplicate node id, so every id the report looks up later
            // maps to exactly one node.
            Dictionary<ulong,AnalysisNode> nodes=snapshot.Nodes.ToDictionary(node=>node.Id);
            foreach(ulong id in selected) { cancellation.ThrowIfCancellationRequested(); if (!nodes.ContainsKey(id)) throw new InvalidDataException("A marked report path is absent from this captured revision."); }
            (string navigationKey,int navigationPage)=(key,requestedPage); string navigationScope=folderScope?folder:"scope";
            // navigationKey names the group without its page, while rows come from the full scope
            // string, so a page lists only that page's children.
            AnalysisTreeItem displayRoot = tree.Items[navigationKey]; bool pageScope=navigationPage!=0; IReadOnlyList<AnalysisTreeItem> rows=tree.ChildrenOf(navigationScope);
            bool referenceScope=displayRoot.ReferenceLogical!=null;
            AnalysisTotals headerTotals=pageScope?AnalysisReportStatistics.Active(rows):displayRoot.ReportTotals;
            AnalysisLogicalTotals headerLogical=pageScope?AnalysisReportStatistics.Logical(rows.Select(item=>item.ReportLogical)):(displayRoot.ReferenceLogical??displayRoot.ReportLogical);
            // For a page of a grouped tree, logical totals are recomputed from the exact matching
            // files. A node whose object is missing counts as an unsupported measurement, and
            // MatchingPaths is set to the resulting file count.
            if (pageScope&&groupedScope) { AnalysisSelection exactMatches=tree.CaptureMatchingFiles(navigationScope,cancellation); Dictionary<string,AnalysisObject> objects=snapshot.Objects.ToDictionary(value=>value.Id,StringComparer.Ordinal); AnalysisPathStatistics exactPaths=new(); foreach(ulong id in exactMatches.NodeIds) { cancellation.ThrowIfCancellationRequested(); AnalysisNode node=nodes[id]; exactPaths.Add(node.ObjectId!=null&&objects.TryGetValue(node.ObjectId,out AnalysisObject? value)?value.LogicalLength:AnalysisMeasurement.Missing(MeasurementState.Unsupported)); } headerLogical=exactPaths.Export(); headerTotals=headerTotals with { MatchingPaths=headerLogical.Files }; }
            bool navigationTruncatedLocal=false;
            // A non-CSV report of the entire result always uses the active metric, sorted
            // descending, whatever sort the caller asked for.
            if (scope==AnalysisReportScope.EntireResult && format!=AnalysisReportFormat.Csv){
                sort=AnalysisTableSort.ActiveMetric;
                descending=true;
            }
            ulong coveredRows;
            if (scope==AnalysisReportScope.SelectedRows) {
                coveredRows=(ulong)selected.Length;
            }
            else if (scope==AnalysisReportScope.EntireResult&&format==AnalysisReportFormat.Csv) {
                coveredRows=(ulong)snapshot.Nodes.Length;
            }
            else {
                // Only items that point to a node or carry a group definition become table rows.
                ImmutableArray<AnalysisTreeItem> reportItems=ImmutableArray.ToImmutableArray(rows.Where(item=>item.NodeId!=null||item.GroupDefinition!=null));
                // Human formats are capped at 5,000 rows. For example, 12,000 ordered rows give
                // 5,000 covered rows and set the truncated flag, while CSV covers all 12,000.
                capturedOrder = AnalysisTableOrder.Apply(reportItems,sort,descending,cancellation);coveredRows=format==AnalysisReportFormat.Csv
                    ?(ulong)capturedOrder.Rows.Length
                    :Math.Min((ulong)capturedOrder.Rows.Length,5000UL);
                navigationTruncatedLocal = coveredRows<(ulong)capturedOrder.Rows.Length||scope==AnalysisReportScope.EntireResult;
            }
            AnalysisReportHeader header=new(tree.Metric,scope,snapshot.Identity.StartedUtc,snapshot.Identity.ObservedUtc,
                snapshot.Coverage,snapshot.Freshness,snapshot.Taint,headerTotals,headerLogical,folderScope?
                (pageScope?"Other small items in ":"")+tree.NameOf(navigationKey):"All captured locations",
                coveredRows,navigationTruncatedLocal)
            { SummaryDescribesSourceScope=scope==AnalysisReportScope.SelectedRows };
            // Rows are limited to namespace rows except for a grouped tree shown at its top-level
            // scope.
            header.NamespaceRowsOnly=!groupedScope||navigationKey!="scope";
            header.IncludesAccountingReferences=groupedScope||referenceScope;
            header.ViewKind=(groupedScope?(navigationKey=="scope"?
                (pageScope?AnalysisReportViewKind.TopLevelTruncatedPage:AnalysisReportViewKind.TopLevelPage):(pageScope?AnalysisReportViewKind.FolderChildTruncatedPage:AnalysisReportViewKind.FolderChildPage)):
                (pageScope?AnalysisReportViewKind.GroupTruncatedPage:AnalysisReportViewKind.Current));
            // No table order is recorded when rows follow the selection order or the snapshot's
            // node order.
            header.TableOrder=scope==AnalysisReportScope.SelectedRows||(scope==AnalysisReportScope.EntireResult&&format==AnalysisReportFormat.Csv)?
                null:new AnalysisReportOrder(sort,descending);
            header.FilterTimeZone=snapshot.Identity.TimeZoneId;
            header.HasUnmeasuredEvidence=pageScope?rows.Any(item=>item.Unknown):displayRoot.Unknown;
            header.HasUnmeasuredLogicalEvidence=headerLogical.UnknownFiles!=0||(pageScope?rows.Any(item=>item.LogicalUnknown):displayRoot.LogicalUnknown);
            header.MeasurementBases=projection.MeasurementBases; header.DetailedAllocation=snapshot.Policy.ComponentPreset=="detailed";
            // Filter context is copied only for a filtered display-scope export.
            header.FilterContext=folderScope&&published.FilterApplied
                ?new AnalysisReportFilterContext(context?.Text??projection.FilterText,context?.CaseSensitive,projection.IncludesUnknownFilterResults,context is null?null:context.RootId!=null)
                {UsesPanelFilter=context?.PanelFilter!=null}:null;
            // capturedOrder stays null for selected-row and entire-result CSV reports. RowsAsync
            // never reads _order in those two cases.
            AnalysisCapturedMemoryReport report=new(retained,tree,nodes,capturedOrder!,selected,reservation,io,header,format,scope,referenceScope);
            // The delegate shares these locals with the outer method. Clearing them after the
            // report is built hands ownership to the report, so the finally block does not dispose
            // or give back what the report now holds. If the constructor throws, they are still
            // set and get released below.
            retained=null!; capturedOrder=null; reservation=0; return report; },CancellationToken.None); AnalysisCapturedMemoryReport captured=await captureTask.ConfigureAwait(false);
            return captured; }
        catch (Exception error) { captureFailure=error; throw; }
        finally { Exception? cleanupFailure=null; try { capturedOrder?.Dispose(); } catch(Exception cleanupError) { cleanupFailure=cleanupError; }
                try { retained?.Dispose(); } catch(Exception cleanupError) { cleanupFailure=cleanupFailure is null?cleanupError:new AggregateException(cleanupFailure,cleanupError); } finally { if (reservation!=0) Interlocked.Add(ref s_reserved,-reservation); }
            if (cleanupFailure is not null) throw AnalysisCloseUnconfirmedException.From(captureFailure is null?cleanupFailure:new AggregateException(captureFailure,cleanupFailure)!); }
    }
    /// <summary>
    /// Builds the location text from the root down to the path. For example, parent links from a
    /// file through its folder up to the root give the parts [file, folder], which are reversed to
    /// [folder, file] and appended to the matching root.
    /// </summary>
    string DisplayLocation(AnalysisPathMetadata path, AnalysisSnapshot snapshot) {
        // Walks parent links up to the root sentinel; both the number of elements and the joined length are bounded.
        List<string> parts = [];
        AnalysisNode node=_nodes![path.Id]; int characters=0;
        while (node.ParentId != 0) {
            // More than 256 ancestors is treated as corrupt data, while more than 262,144
            // characters (each part counting its length plus one) only replaces the text with a
            // notice.
            if (parts.Count>=256) throw new InvalidDataException("The captured report lineage exceeds its bound.");
            string each=AnalysisNames.DisplayName(node,4096); characters=checked(characters+each.Length+1);
            if (characters>262144) return "[Displayed location exceeds the report bound; use the full inventory for raw names.]";
            parts.Add(each);
            node=_nodes[node.ParentId];
            if (node.RootId!=path.RootId) throw new InvalidDataException("The captured report lineage changed roots."); }
        // Single throws unless exactly one captured root has the path's root id.
        parts.Reverse(); return AnalysisReportLocations.Append(snapshot.Roots.Single(value=>value.Id==path.RootId),parts);
    }
    /// <summary>
    /// Fields are cleared first. The nested finally blocks mean the lease is disposed and the
    /// budget given back even when an earlier disposal throws. Interlocked.Exchange gives the
    /// reservation back at most once.
    /// </summary>
    protected override ValueTask ReleaseAsync() {
        // Ordered disposal, then scalar erasure: byte-array, address-reference and dictionary ownership is released
        // before the owner is marked unavailable, preventing a partial close from becoming a hidden use-after-release.
        AnalysisSnapshotLease? source=_source; _source=null; _tree=null; _nodes=null; _selected=ImmutableArray<ulong>.Empty;
        try { _order?.Dispose(); } finally { _order=null;
            try { source?.Dispose(); } finally { long owned=Interlocked.Exchange(ref _reservation,0); if (owned!=0) Interlocked.Add(ref s_reserved,-owned); } }
        return ValueTask.CompletedTask;
    }
    protected override async IAsyncEnumerable<AnalysisReportRow> RowsAsync(bool locations, [EnumeratorCancellation] CancellationToken cancellation) {
        // The method has no real asynchronous work; rows come straight from data already in
        // memory.
        await Task.CompletedTask;
        AnalysisTree tree=_tree!; AnalysisSnapshot snapshot=_source!.Snapshot;
        // Rows come from the retained selection, the captured node order or the retained table order.
        IEnumerable<AnalysisTreeItem> ordered=_scope==AnalysisReportScope.SelectedRows
            ? _selected.Select(id=>tree.Items[AnalysisTree.Key(id)])
            : _scope==AnalysisReportScope.EntireResult&&Format==AnalysisReportFormat.Csv ? snapshot.Nodes.Select(node=>tree.Items[AnalysisTree.Key(node.Id)]) : _order!.Rows;
        long emitted=0; foreach (AnalysisTreeItem item in ordered) { cancellation.ThrowIfCancellationRequested();
            // The count is checked before it goes up, so exactly Header.Rows rows are yielded. For
            // example, with 5,000 rows the 5,001st item stops the loop.
            if ((ulong)emitted++==Header.Rows) break;
            // A group row takes its member and charge counts from the tree's group summary. When
            // the item has no reference logical totals, zero totals are used.
            if (item.GroupDefinition is not null) { AnalysisGroupSummary group=tree.Groups[item.Key]; yield return AnalysisReportGroupRows.Group(new AnalysisDatasetGroup(group.Definition,group.Kind,
                    item.ReportTotals,item.ReportLogical,(ulong)group.Members.Length,(ulong)group.Charges.Length){ReferenceLogical=item.ReferenceLogical??new AnalysisLogicalTotals(0,0,ImmutableDictionary<MeasurementState,ulong>.Empty)}); continue; }
            // Any item that is not a group row has a node id, so it is looked up in the captured
            // node index.
            AnalysisPathMetadata path=AnalysisPathMetadata.From(_nodes![item.NodeId!.Value]);
            // In a grouped tree, only file items carry applicable logical sizes; the Folder hierarchy tree is the folder tree itself.
            yield return new AnalysisReportRow(path,locations?DisplayLocation(path,snapshot):null,item.ReportTotals,item.ReportLogical,item.NamespaceIncomplete,item.SharedElsewhere,item.IsFilterContext){HasUnmeasuredEvidence=item.Unknown,HasUnmeasuredLogicalEvidence=item.LogicalUnknown,IsAccountingReference=_referenceScope||item.ReportAccountingReference,LogicalNotApplicable=tree.GroupingDimension is not (AnalysisGroupingDimension.None or AnalysisGroupingDimension.FolderHierarchy)&&item.Kind!=AnalysisKind.File};
        }
    }
}
