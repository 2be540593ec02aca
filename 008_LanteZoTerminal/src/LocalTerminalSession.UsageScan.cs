using LanteZo.Core.Analysis;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    private static readonly TimeSpan UsageRefreshInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// On the owner's loop: starts the analysis of a run whose backend is ready. A run discarded
    /// meanwhile only releases the backend. While the scan reads, the table is folded again every
    /// half second; when it ends the run is finished and folded one last time, which makes its
    /// final tree.
    /// </summary>
    private void StartUsageScan(UsageRun run, IAnalysisBackend source)
    {
        if (_disposed || run.Released || run.Stop.IsCancellationRequested || !ReferenceEquals(_usage, run))
        {
            source.Dispose();
            return;
        }
        AnalysisSession session;
        try { session = new AnalysisCoordinator(_io).Start([source], run); }
        catch (Exception exception) when (exception is InvalidOperationException or ArgumentException or IOException)
        {
            source.Dispose();
            run.Problem = TerminalText.Reason(exception);
            Changed?.Invoke();
            return;
        }
        run.Session = session;
        run.Refresh = new Timer(_ => _owner.TryPost(() =>
        {
            if (_disposed || run.Released || run.Finished) return;
            RebuildUsage(run);
            if (ReferenceEquals(_usage, run)) Changed?.Invoke();
        }), null, UsageRefreshInterval, UsageRefreshInterval);
        _ = session.Completion.ContinueWith(done => _owner.TryPost(() =>
        {
            if (_disposed || run.Released) return;
            run.Finished = true;
            run.Took = run.Clock.Elapsed;
            run.Refresh?.Dispose();
            run.Refresh = null;
            if (done.Exception?.InnerException is { } failure and not OperationCanceledException)
                run.Problem = TerminalText.Reason(failure);
            RebuildUsage(run);
            if (ReferenceEquals(_usage, run)) Changed?.Invoke();
        }), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// E on the disk usage page: the report is made from the final estimate only, held by a
    /// lease on exactly the snapshot that estimate was folded from. Until the final fold lands the
    /// request waits (ExportWhenReady) and opens by itself once it does.
    /// </summary>
    private void OpenDiskUsageExport(UsageRun run)
    {
        if (_usageExport is { Started: true })
        {
            _status = "A disk usage report is still being saved. Wait for it before starting another.";
            return;
        }
        if (run.Problem is not null && run.Tree is null)
        {
            _status = "Nothing was read, so there is no report to save.";
            return;
        }
        if (!run.Finished || run.Building != 0 || run.FinalTree is not { } tree || !ReferenceEquals(run.Tree, tree))
        {
            run.ExportWhenReady = true;
            _status = run.Finished
                ? "The final estimate is being summarized; the report opens when it is ready."
                : "The report opens when the scan ends (C stops it and keeps what was read).";
            return;
        }
        if (run.Session is not { } session)
        {
            _status = "This kept analysis no longer holds its scan, so it cannot be saved. R reads it again.";
            return;
        }
        AnalysisSnapshotLease lease;
        try { lease = session.AcquireSnapshot(); }
        catch (ObjectDisposedException) { _status = "The analysis was closed meanwhile."; return; }
        if (!ReferenceEquals(lease.Snapshot, tree.Snapshot))
        {
            lease.Dispose();
            run.ExportWhenReady = true;
            RebuildUsage(run);
            return;
        }
        DropDiskUsageExport();
        var scopePath = UsagePath(run, tree, 0) ?? run.Root;
        _usageExport = new UsageExportScreen(lease, tree, run.Scope, scopePath);
        // The target panel's folder is suggested when it is local.
        var folder = Target.Location is { IsFileSystem: true } target ? target.Path : "";
        _field.Set(folder.Length == 0 ? "" : Path.Join(folder, "disk-usage.md"), 4096);
        _page = Page.DiskUsageExportPath;
    }

    /// <summary>
    /// The files under the shown scope, with how many of them have metadata that could not be
    /// settled (failed, changed, unread...) and how many the file system cannot measure at all.
    /// The whole snapshot counts when the scope names no single folder.
    /// </summary>
    private static (long Files, long Indeterminate, long Unsupported) CountCoverage(UsageRun run, AnalysisTree tree)
    {
        var nodes = tree.Snapshot.Nodes;
        IEnumerable<AnalysisNode> scope = nodes;
        if (tree.Items.TryGetValue(run.Scope, out var item) && item.NodeId is { } root)
        {
            var children = nodes.ToLookup(node => node.ParentId);
            var found = new List<AnalysisNode>();
            var pending = new Stack<ulong>([root]);
            while (pending.Count > 0)
                foreach (var child in children[pending.Pop()])
                {
                    found.Add(child);
                    pending.Push(child.Id);
                }
            scope = found;
        }
        long files = 0, indeterminate = 0, unsupported = 0;
        foreach (var node in scope)
        {
            if (node.Kind != AnalysisKind.File) continue;
            files++;
            if (node.MetadataState == MeasurementState.Unsupported) unsupported++;
            else if (node.MetadataState is not (MeasurementState.Known or MeasurementState.Excluded)) indeterminate++;
        }
        return (files, indeterminate, unsupported);
    }
}
