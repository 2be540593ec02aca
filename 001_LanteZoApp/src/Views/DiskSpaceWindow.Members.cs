using System.Collections.Immutable;
using System.Runtime.ExceptionServices;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

// Members the session pieces call that no other piece of the window holds.
public sealed partial class DiskSpaceWindow
{
    /// <summary>
    /// Which way a horizontal arrow moves in the tree as the window reads: true for into a row
    /// (Right, or Left in right-to-left flow), false for out of it; null for any other key.
    /// </summary>
    internal bool? FlowRight(Key key) => key switch
    {
        Key.Right => FlowDirection != FlowDirection.RightToLeft,
        Key.Left => FlowDirection == FlowDirection.RightToLeft,
        _ => null,
    };

    /// <summary>
    /// The captured folder and Other subset a saved view's scope names in an indexed result: the
    /// top level for "scope", otherwise the folder of its "n:" key and the small items skipped
    /// there. A folder absent from the result, or a scope that names no folder, falls back to the
    /// top level with a notice.
    /// </summary>
    private static async Task<(ulong Target, int Subset, string? Notice)> RestoreIndexedScopeAsync(
        AnalysisDatasetLease dataset, string scope, CancellationToken cancellation)
    {
        const string Absent = "The saved folder is absent from these observations. Showing the captured top level.";
        int subset = 0;
        string key = scope;
        try
        {
            if (AnalysisTree.Other(scope, out var skipped, out var parent)) (subset, key) = (skipped, parent);
        }
        catch (InvalidDataException) { return (0, 0, Absent); }
        if (key == AnalysisTree.RootKey) return (0, subset, null);
        if (!key.StartsWith("n:", StringComparison.Ordinal)
            || !ulong.TryParse(key.AsSpan(2), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var id))
            return (0, 0, Absent);
        var folder = await dataset.FindPathAsync(id, cancellation);
        return folder is { Kind: AnalysisKind.Directory } ? (id, subset, null) : (0, 0, Absent);
    }

    /// <summary>
    /// A row of the primary-content results: its label, and as details the exact recorded path,
    /// what the read found and, for a full read, its digest evidence.
    /// </summary>
    private static DuplicateReadDisplay ReadDisplay(AnalysisDuplicateReadRow row, string label) =>
        new(row.Item, label, ExactDuplicatePath(row.Item) + "\n" + row.State switch
        {
            AnalysisDuplicateReadState.Read => "Primary bytes read",
            AnalysisDuplicateReadState.Changed => "Source changed · read refused",
            AnalysisDuplicateReadState.Unreadable => "Primary contents unreadable",
            _ => "Bound read unavailable",
        } + (row.Proof is { } proof
            ? $"\nSHA-256 {proof.Sha256} · {proof.BytesRead:N0} bytes read · {proof.ObservedUtc.ToLocalTime():g}"
            : ""));

    /// <summary>
    /// Closes what a partly opened tab still owns: the model first, awaited to its close, then the
    /// acquisition; each close is tried even when the other fails.
    /// </summary>
    private static async Task CleanupPartialTabAsync(AnalysisIndexedAcquisition? acquisition, DiskSpaceViewModel? model)
    {
        Exception? failure = null;
        if (model is not null)
        {
            try
            {
                model.Dispose();
                await model.CloseCompletion.ConfigureAwait(true);
            }
            catch (Exception error) { failure = error; }
        }
        if (acquisition is not null)
        {
            try { await acquisition.DisposeAsync().ConfigureAwait(true); }
            catch (Exception error) { failure = failure is null ? error : new AggregateException(failure, error); }
        }
        if (failure is not null) ExceptionDispatchInfo.Throw(failure);
    }

    /// <summary>
    /// What the import of a comparison still owns until its session takes it over: a model
    /// never handed to a session is closed here. A close that could not be confirmed is raised
    /// again, so the admission slot this close releases stays reserved.
    /// </summary>
    private sealed class ImportedSessionCleanup
    {
        internal DiskSpaceViewModel? model;
        internal Exception? unconfirmed;

        internal async Task CloseAsync()
        {
            if (Interlocked.Exchange(ref model, null) is { } owned)
            {
                owned.Dispose();
                await owned.CloseCompletion.ConfigureAwait(true);
            }
            if (unconfirmed is { } failure) ExceptionDispatchInfo.Throw(failure);
        }
    }

    /// <summary>
    /// What an indexed comparison still owns until its view takes it over: the comparison is
    /// closed first, then both retained observations, each close tried even when another fails.
    /// A close that could not be confirmed is raised again, so the slot stays reserved.
    /// </summary>
    private sealed class IndexedComparisonCleanup
    {
        internal AnalysisDatasetLease? previous, current;
        internal AnalysisIndexedComparison? result;
        internal Exception? unconfirmed;

        internal async Task CloseAsync()
        {
            var failures = new List<Exception>();
            IAsyncDisposable?[] owned = [Interlocked.Exchange(ref result, null),
                Interlocked.Exchange(ref previous, null), Interlocked.Exchange(ref current, null)];
            foreach (var item in owned)
            {
                if (item is null) continue;
                try { await item.DisposeAsync().ConfigureAwait(true); }
                catch (Exception error) { failures.Add(error); }
            }
            if (unconfirmed is { } failure) ExceptionDispatchInfo.Throw(failure);
            if (failures.Count == 1) ExceptionDispatchInfo.Throw(failures[0]);
            if (failures.Count > 1) throw new AggregateException(failures);
        }
    }

    private sealed partial class SessionView
    {
        /// <summary>
        /// Applies a modified click to the table after the list has focused the clicked row:
        /// Ctrl (Command on macOS) toggles its mark, Shift marks the range from the anchor, and a
        /// plain click that only registered movement just focuses it.
        /// </summary>
        private bool ApplyPointerSelection(KeyModifiers modifiers)
        {
            if (_disposed || _window._dialogs.IsOpen || _list.SelectedItem is not AnalysisTreeItem item) return false;
            bool toggle = (modifiers & (OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control)) != 0;
            if ((modifiers & KeyModifiers.Shift) != 0) return Model.FocusTableRange(item.Key, toggle);
            Model.Focus(item.Key, toggle);
            return true;
        }

        /// <summary>
        /// Shift with Up, Down, Home, End, Page Up or Page Down marks the table range from the
        /// anchor to the row reached, and moves there.
        /// </summary>
        private bool SelectionKey(KeyEventArgs e)
        {
            if (_disposed || e.KeyModifiers != KeyModifiers.Shift || Model.Rows is not { Length: > 0 } rows) return false;
            int current = -1;
            for (int i = 0; i < rows.Length; i++)
                if (rows[i].Key == Model.Selection.Focus) { current = i; break; }
            double rowHeight = _list.ContainerFromIndex(Math.Max(0, current))?.Bounds.Height is > 0 and var height ? height : 24;
            int page = Math.Max(1, (int)(_list.Bounds.Height / rowHeight) - 1);
            int? target = e.Key switch
            {
                Key.Up => current - 1,
                Key.Down => current + 1,
                Key.Home => 0,
                Key.End => rows.Length - 1,
                Key.PageUp => current - page,
                Key.PageDown => current + page,
                _ => null,
            };
            if (target is not { } wanted) return false;
            int index = Math.Clamp(wanted, 0, rows.Length - 1);
            if (Model.FocusTableRange(rows[index].Key)) { _list.ScrollIntoView(index); _list.ContainerFromIndex(index)?.Focus(); }
            return true;
        }

        /// <summary>
        /// Escape in the table stops this session's work: a branch refresh, the opening of the
        /// recorded result, or the running scan. False when nothing runs.
        /// </summary>
        private bool CancelSessionWork()
        {
            if (_disposed) return false;
            if (_branchRefresh is { } refresh) refresh.Cancel();
            else if (_recordedOpenCancel is { } opening) opening.Cancel();
            else if (Model.Running) Model.Stop();
            else return false;
            return true;
        }

        /// <summary>The current analysis as the volume capacity details show it beside the filesystem figures.</summary>
        private CapacityContext CurrentAnalysisCapacityContext()
        {
            var tree = Model.Tree;
            if (tree is null) return new("No analysis result yet", "", "", "Coverage is unknown", true);
            var snapshot = tree.Snapshot;
            return new(CapacityScope(_scope.Text ?? "All locations", Model.PublishedReportView), _summary.Text ?? "",
                _summaryDetails.Text ?? "", CoverageHeadline(snapshot.Coverage, snapshot.Freshness, false),
                HasCoverageWarning(snapshot.Coverage, snapshot.Freshness));
        }

        /// <summary>
        /// The known allocation of the whole result, offered for comparison with the volume's used
        /// space only while the result is finished and shown unfiltered, ungrouped and whole.
        /// </summary>
        private UInt128? FullVolumeAllocation()
        {
            if (_updating || Model.Running || Model.Tree is not { } tree) return null;
            return CanShowVolumeDifference(Model.PublishedReportView, tree.Snapshot.Phase, tree.Snapshot.Policy,
                    DiskSpaceViewModel.SingleRootFolder(tree))
                ? tree.Projection.Totals.Known : null;
        }

        /// <summary>
        /// Shows what the scan has read so far; the ticker keeps the elapsed time moving only while
        /// the scan reads.
        /// </summary>
        private void RefreshScanProgress()
        {
            if (_disposed || Model.ScanProgress is not { } progress)
            {
                _scanProgress.IsVisible = false;
                _scanTicker.Stop();
                return;
            }
            _scanProgress.IsVisible = true;
            _scanProgressBar.IsIndeterminate = progress.Percent is null;
            _scanProgressBar.Value = progress.Percent ?? 0;
            _scanProgressText.Text = progress.Progress;
            AutomationProperties.SetHelpText(_scanProgress, progress.Accessibility);
            if (Model.Running) _scanTicker.Start();
            else _scanTicker.Stop();
        }

        /// <summary>
        /// The entries the scan could not read, for the coverage details: folders first, each with
        /// its recorded reason and a way to show it in the table once the details close.
        /// </summary>
        private async Task<Control> UnreadItemsListAsync(DialogCloser closer)
        {
            var (visible, more) = await Model.UnreadItemsAsync(Model.HistoryLifetime);
            var list = new StackPanel { Spacing = 6 };
            list.Children.Add(SectionText(visible.IsEmpty ? "No unread entries were recorded." : "Entries that could not be read"));
            foreach (var item in visible)
            {
                var text = new TextBlock
                {
                    Text = (item.IsFolder ? "Folder · " : "File · ") + AnalysisNames.Display(item.Path, 400, false),
                    TextWrapping = TextWrapping.Wrap,
                };
                var show = new Button { Content = "Show in table" };
                AutomationProperties.SetName(show, "Show " + item.Name + " in table");
                ToolTip.SetTip(show, UnreadIssueTip(item.Issue));
                show.Click += (_, _) => closer.Close((Func<Task>)(() =>
                {
                    if (!_disposed) ActivateItem(item.Key, false, false);
                    return Task.CompletedTask;
                }));
                list.Children.Add(new StackPanel { Spacing = 2, Children = { text, show } });
            }
            if (more > 0)
                list.Children.Add(new TextBlock { Text = $"{more:N0} more unread entries are not listed.", TextWrapping = TextWrapping.Wrap });
            return list;
        }
    }

    private sealed partial class IndexedSessionView
    {
        /// <summary>
        /// Marks the newest keyboard range, one request at a time: the target row is read, then
        /// the range from the anchor to it is marked. A newer key press cancels the step in
        /// progress and is taken next.
        /// </summary>
        private async Task RunRangeKeysAsync()
        {
            if (_rangeKeysRunning) return;
            _rangeKeysRunning = true;
            try
            {
                while (!_disposed && _keyboardRange is { } request)
                {
                    _keyboardRange = null;
                    using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_selectionLifetime.Token);
                    _rangeKeyCancel = cancel;
                    try
                    {
                        var row = await ReadRangeRowAsync(request.Order, request.Position, cancel.Token);
                        cancel.Token.ThrowIfCancellationRequested();
                        await MarkTableRangeAsync(request.Order, row, request.Position, request.Additive, cancel.Token);
                    }
                    catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
                    catch (Exception exception) when (Expected(exception))
                    {
                        RememberViewCloseFailure(exception);
                        if (!_disposed) _status.Text = "The captured range was not applied. " + AnalysisNames.Display(exception.Message, 500, false);
                    }
                    finally { if (ReferenceEquals(_rangeKeyCancel, cancel)) _rangeKeyCancel = null; }
                }
            }
            finally { _rangeKeysRunning = false; }
        }

        /// <summary>
        /// Marks the captured table range from the anchor to a row of the shown page, as a Shift
        /// press on that row does.
        /// </summary>
        private void SelectToRow(object row)
        {
            if (_disposed || _window._dialogs.IsOpen || PublishedOrder() is not { } order) return;
            int index = _list.Items.IndexOf(row);
            if (index < 0) return;
            // A pending keyboard range is cancelled so it cannot race this one.
            _rangeKeyCancel?.Cancel();
            _keyboardRange = null;
            _ = MarkTableRangeAsync(order, row, PageOffset + (ulong)index, false);
        }

        /// <summary>An entry of a captured selection review: its id and how it reads.</summary>
        private sealed record AnalysisPathDisplay(ulong Path, string Text)
        {
            public override string ToString() => Text;
        }

        /// <summary>
        /// A page of a captured selection review: the ids of the captured array from the offset
        /// that are still in the basket or marked, with their recorded names and locations.
        /// </summary>
        private async Task<(int Offset, ImmutableArray<AnalysisPathDisplay> Entries, string Description)> LoadSelectionPageAsync(
            ulong[] captured, int offset, bool basket, CancellationToken token)
        {
            var live = basket ? _selection.Basket : _selection.Marks;
            var entries = ImmutableArray.CreateBuilder<AnalysisPathDisplay>();
            foreach (var id in captured.Skip(offset).Take(AnalysisSelectionReviewDialog.PageSize))
            {
                token.ThrowIfCancellationRequested();
                if (!live.Contains(id)) continue;
                var path = await _source.FindPathAsync(id, token);
                var root = path is null ? null : _source.Descriptor.Roots.FirstOrDefault(binding => binding.Id == path.RootId);
                entries.Add(new(id, path is null ? $"Entry {id:N0} · absent from this captured revision"
                    : AnalysisNames.DisplayName(new AnalysisNode(path.Id, path.RootId, path.ParentId, path.Name, path.Kind), 256)
                        + " · " + DiskSpaceViewModel.KindLabel(path.Kind)
                        + (root is null ? "" : " · " + AnalysisRecipeDialog.LocationLabel(root))));
            }
            int last = Math.Min(offset + AnalysisSelectionReviewDialog.PageSize, captured.Length);
            return (offset, entries.ToImmutable(), captured.Length == 0 ? "No captured entries."
                : $"Captured entries {offset + 1:N0}–{last:N0} of {captured.Length:N0} · {live.Count:N0} still {(basket ? "in the basket" : "marked")}.");
        }

        /// <summary>Inspects an entry the scan could not read, with its recorded metadata and issues.</summary>
        private Task RevealUnreadAsync(AnalysisDatasetUnreadItem item) => InspectAsync(item.Node.Id);

        /// <summary>Shows a non-file accounting bucket of the shown folder with its exact measurements.</summary>
        private void OpenDetails(AnalysisHierarchyBucket bucket)
        {
            if (_disposed) return;
            var metric = _explorer.Metric;
            var item = AnalysisIndexedChart.Bucket(bucket, metric);
            // The bucket replaces the inspection details, so nothing of an entry can be copied or paged.
            _shownInspection = null;
            SetClipboardInspection(null);
            foreach (var button in _evidence) button.IsEnabled = false;
            _details.Text = (bucket.Kind == AnalysisHierarchyBucketKind.HardLinkShared ? "Shared hard-linked files" : "Directory allocation")
                + "\n" + DiskSpaceViewModel.InspectorExactMeasurements(item, metric)
                + $"\nObjects: {bucket.Objects:N0} · observed aliases: {bucket.ObservedAliases:N0} · charges: {bucket.Charges:N0}"
                + "\nThese accounting records do not authorize filesystem actions.";
            _inspectorStatus.Text = "Captured accounting bucket ready.";
        }
    }
}
