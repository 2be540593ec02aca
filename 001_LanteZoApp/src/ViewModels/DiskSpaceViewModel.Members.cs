using System.Collections.Immutable;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;

namespace LanteZo.App.ViewModels;

// Members the disk usage window calls that no other piece of the model holds.
public sealed partial class DiskSpaceViewModel
{
    /// <summary>
    /// Holds the published view: no rebuild runs until the returned hold is disposed, and the hold
    /// is granted only once a build in progress has finished. Null when the model is disposed.
    /// </summary>
    internal async Task<IDisposable?> HoldViewUpdatesAsync(CancellationToken cancellation)
    {
        if (_disposed) return null;
        _viewHolds++;
        var hold = new ViewHold(this);
        try
        {
            while (_building && !_disposed)
            {
                var idle = _buildIdle ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                await idle.Task.WaitAsync(cancellation).ConfigureAwait(true);
            }
        }
        catch
        {
            hold.Dispose();
            throw;
        }
        if (!_disposed) return hold;
        hold.Dispose();
        return null;
    }

    /// <summary>
    /// The entries the scan could not read, folders first as the indexed dataset lists them: at
    /// most <see cref="UnreadItemsShown"/>, and how many more there are.
    /// </summary>
    private (ImmutableArray<AnalysisUnreadItem> Visible, int More) UnreadItems(AnalysisTree tree, CancellationToken cancellation)
    {
        var nodes = tree.Snapshot.Nodes.ToDictionary(node => node.Id);
        var seen = new HashSet<ulong>();
        var folders = new List<(AnalysisNode Node, AnalysisIssue Issue)>();
        var files = new List<(AnalysisNode Node, AnalysisIssue Issue)>();
        foreach (var issue in tree.Snapshot.Issues)
        {
            cancellation.ThrowIfCancellationRequested();
            if (!AnalysisRecipePreviews.QualifyingIssue(issue) || issue.NodeId is not { } id
                || AnalysisCoverage.BoundaryKind(issue.Code) is not null || !seen.Add(id)
                || !nodes.TryGetValue(id, out var node) || !tree.Items.ContainsKey(AnalysisTree.Key(id))
                || node.Kind is not (AnalysisKind.File or AnalysisKind.Directory)) continue;
            (node.Kind == AnalysisKind.Directory ? folders : files).Add((node, issue));
        }
        var all = folders.Concat(files).ToArray();
        var visible = all.Take(UnreadItemsShown).Select(entry =>
        {
            // The literal recorded path when its names are lossless; otherwise the entry's name.
            var root = tree.Snapshot.Roots.FirstOrDefault(binding => binding.Id == entry.Node.RootId);
            var path = root is null ? null : AnalysisClipboardPath.Format(root, ClipboardAncestry(entry.Node, nodes)).Text;
            return new AnalysisUnreadItem(AnalysisTree.Key(entry.Node.Id), entry.Node, path ?? entry.Node.Name, entry.Issue);
        }).ToImmutableArray();
        return (visible, all.Length - visible.Length);
    }

    /// <summary>
    /// The reading of the displayed scope: its amount in the metric, and its file size and file
    /// paths (left out when narrow). Empty while nothing is published.
    /// </summary>
    internal (string Total, string Detail) ScopeReading(bool narrow)
    {
        if (_disposed || Tree is not { } tree || tree.Items.GetValueOrDefault(Selection.Scope) is not { } scope)
            return ("", "");
        var (_, amount, details) = InspectorReading(scope, tree.Metric);
        return (amount, narrow ? "" : details.Replace("\n", " · "));
    }

    /// <summary>The displayed scope's measurements as plain text, one per line, as the inspector copies them.</summary>
    internal string ScopeSummary =>
        !_disposed && Tree is { } tree && tree.Items.GetValueOrDefault(Selection.Scope) is { } scope
            ? InspectorMeasurements(scope, tree.Metric) : "";

    /// <summary>
    /// A retained copy of the indexed selection captured after the scan, for review; the caller
    /// disposes it. Throws when none is ready.
    /// </summary>
    internal AnalysisDeferredIndexedReview CaptureIndexedDeferredSelectionReview()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _deferredIndexedReady?.Retain()
            ?? throw new InvalidOperationException("No completed deferred selection is ready for review.");
    }

    /// <summary>
    /// A node the captured graph holds without an entry of the scanned namespace behind it (a
    /// virtual node). A namespace-only filter that hides unknown results keeps real folders
    /// browsable, but not these.
    /// </summary>
    private static bool IsLeaseSynthetic(AnalysisNode node) => node.Kind == AnalysisKind.Virtual;

    /// <summary>
    /// Why a selection after the scan cannot be requested now; null when it can, or when one is
    /// already requested.
    /// </summary>
    internal string? DeferredSelectionUnavailableReason =>
        _disposed ? "This analysis is closed."
        : !Running || IsRescanning ? "A selection after the scan can be requested only while a scan is running."
        : _actualWork.HasUnconfirmedClose ? "Captured storage cleanup is unconfirmed. A selection after the scan is unavailable."
        : Tree is null || _publishedView is null ? "Wait for the first displayed result."
        : null;

    internal bool CanRequestDeferredSelection =>
        DeferredSelectionUnavailableReason is null && !HasDeferredSelection && !CanReviewDeferredSelection;

    /// <summary>
    /// Fixes the displayed query, location and scope now; once the scan finishes, the matching
    /// regular-file paths of its final result are captured for review. No mark changes before
    /// the review is applied.
    /// </summary>
    internal void RequestSelectionAfterScan()
    {
        if (!CanRequestDeferredSelection || _session is not { } session || Tree is not { } tree || _publishedView is not { } view) return;
        RetireDeferredRequest();
        var request = new DeferredRequest(session, tree.Snapshot.Identity, view with { Scope = Selection.Scope },
            tree.NameOf(Selection.Scope));
        _deferredRequest = request;
        DeferredSelectionText = "Matching file paths of this view will be captured when the scan finishes. Marks change only after review.";
        Changed?.Invoke();
        _ = CaptureDeferredSelectionAsync(request);
    }

    /// <summary>
    /// Waits for the scan, then captures the request's matches in its final result and holds that
    /// revision for review. A withdrawn or replaced request captures nothing.
    /// </summary>
    private async Task CaptureDeferredSelectionAsync(DeferredRequest request)
    {
        using var work = _actualWork.Enter();
        _deferredActive = request;
        var token = request.Cancellation.Token;
        AnalysisSnapshotLease? owner = null;
        try
        {
            await request.Session!.Completion.WaitAsync(token).ConfigureAwait(true);
            // An indexed preview holds only part of the result in memory: its matches are read
            // from the full recorded dataset, and reviewed there.
            if (IsIndexedRuntimePreview && request.Session.DatasetDescriptor is not null)
            {
                await CaptureDeferredIndexedSelectionAsync(request, token).ConfigureAwait(true);
                return;
            }
            owner = request.Session.AcquireSnapshot();
            var snapshot = owner.Snapshot;
            var selection = await Task.Run(() =>
            {
                var tree = BuildCapturedTree(snapshot, request.View, _zone, token);
                // A scope absent from the final result falls back to the whole result.
                string scope = tree.Items.ContainsKey(request.View.Scope) ? request.View.Scope : AnalysisTree.RootKey;
                return tree.CaptureMatchingFiles(scope, token);
            }, token).ConfigureAwait(true);
            if (_disposed || !ReferenceEquals(_deferredRequest, request)) return;
            if (selection.NodeIds.Length > 100_000)
                throw new InvalidOperationException("More than 100,000 matching file paths were captured. Narrow the view and request again.");
            _deferredReady = new AnalysisDeferredSelectionReview(request.Id, selection, request.View, request.Label, owner);
            owner = null;
            DeferredSelectionText = $"{selection.NodeIds.Length:N0} matching file paths of the final revision are ready for review.";
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or OverflowException
            or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            if (!_disposed && ReferenceEquals(_deferredRequest, request))
            {
                RetireDeferredRequest();
                DeferredSelectionText = "The selection after the scan was not captured: "
                    + AnalysisNames.Display(error.Message, 400, false) + " Marks are unchanged.";
            }
        }
        finally
        {
            owner?.Dispose();
            if (ReferenceEquals(_deferredActive, request)) _deferredActive = null;
            if (!_disposed) Changed?.Invoke();
        }
    }

    /// <summary>
    /// A new model for the next observation epoch of this result's locations, with its components
    /// and display settings: the acquisition's rescan is started in it, and it publishes its own
    /// result when that completes. This result stays as it is.
    /// </summary>
    internal async Task<DiskSpaceViewModel?> CreateRescannedAsync()
    {
        if (RescanUnavailableReason is { } reason) throw new InvalidOperationException(reason);
        var successor = new DiskSpaceViewModel(_services!, _indexedStorage)
        {
            Components = _runtimeComponents, Metric = Metric, Chart = Chart, ColorDimension = ColorDimension,
            Query = Query, CaseSensitive = CaseSensitive, ShowUnknownFilterResults = ShowUnknownFilterResults,
            RootFilter = RootFilter, Sort = Sort, SortDescending = SortDescending,
        };
        // Issued before the await, so a second request is refused while this one starts.
        _rescanIssued = true;
        Changed?.Invoke();
        try
        {
            var progress = new LatestProgress(_services!.Ui, successor.OnScanProgress);
            successor.StartScanProgress();
            var acquisition = await _acquisition!.RebuildAsync(_selectionLifetime.Token, successor.RememberPreparationDevice, progress);
            successor._acquisition = acquisition;
            successor._privateStorageUnavailable = acquisition.MemoryPreparationNotice is not null;
            _ = successor.FollowScanAsync(acquisition, acquisition.RuntimeSession, _runtimeRoots, "Rescanning…");
        }
        catch
        {
            _rescanIssued = false;
            successor.Dispose();
            if (!_disposed) Changed?.Invoke();
            throw;
        }
        if (!_disposed) return successor;
        successor.Dispose();
        return null;
    }

    /// <summary>
    /// Captures the request's matches in the completed recorded dataset and holds that dataset
    /// for review; the reviewed marks open in a new tab.
    /// </summary>
    private async Task CaptureDeferredIndexedSelectionAsync(DeferredRequest request, CancellationToken token)
    {
        AnalysisDatasetLease? dataset = await request.Session!.AcquireDatasetAsync(token).ConfigureAwait(true)
            ?? throw new InvalidOperationException("The full recorded result is unavailable.");
        try
        {
            var selection = await AnalysisDeferredIndexedMatches.CaptureAsync(dataset, request.Identity, request.View, token).ConfigureAwait(true);
            if (_disposed || !ReferenceEquals(_deferredRequest, request)) return;
            if (selection.NodeIds.Length > 100_000)
                throw new InvalidOperationException("More than 100,000 matching file paths were captured. Narrow the view and request again.");
            _deferredIndexedReady = new AnalysisDeferredIndexedReview(request.Id, selection, request.View, request.Label, dataset, _actualWork);
            dataset = null;
            DeferredSelectionText = $"{selection.NodeIds.Length:N0} matching file paths of the recorded result are ready for review.";
        }
        finally
        {
            if (dataset is not null) await dataset.DisposeAsync().ConfigureAwait(true);
        }
    }
}
