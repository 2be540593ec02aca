/*
 * Handles range marking in an indexed session view's table, runs inventory reads behind a
 * cancellable dialog, and drives the runtime rescan controls. Pointer and Shift-key handlers turn
 * a row into an absolute position in the published order (page offset plus row index), and
 * MarkTableRangeAsync captures the rows between the anchor and that position and merges them into
 * the selection marks. Shared fields link successive range steps: the anchor, the range owner with
 * its baseline and published marks, the keyboard position and a generation counter.
 * CancelTableRange or a newer range bumps the generation, so a capture still in flight is dropped
 * when it returns.
 */
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        private async Task<AnalysisCatalogSnapshot> ReadInventoryCatalogAsync(CancellationToken cancellation)
        {
            // Set only after the catalog has been read, so the catch below has something to
            // release only when a later step fails, such as disposing the acquisition.
            AnalysisCatalogSnapshot? result = null;
            try
            {
                AnalysisIndexedAcquisition? prepared = await AnalysisIndexedAcquisition.PrepareAsync(_services, cancellation, false, null, true);
                try
                {
                    result = await prepared.ReadCatalogAsync(cancellation);
                    return result;
                }
                finally
                {
                    // The acquisition is disposed whether the read succeeded or threw; a failure
                    // here reaches the outer catch, which then disposes the catalog already read.
                    if (prepared is not null) await prepared.DisposeAsync();
                }
            }
            catch
            {
                result?.Dispose();
                throw;
            }
        }

        private async Task<T> InventoryProgressAsync<T>(
            string title,
            Func<CancellationToken, Task<T>> run,
            CancellationTokenSource cancel)
        {
            // The work starts before any dialog, so work that finishes synchronously returns
            // without showing one.
            Task<T> work = run(cancel.Token);
            if (work.IsCompleted) return await work;
            DialogCloser closer = new();
            // The closer is kept in _inventoryCloser so other code can close this dialog.
            _inventoryCloser = closer;
            Task<object?> dismissed = _window._dialogs.ShowCustomAsync(
                title,
                new TextBlock
                {
                    Text = "Working in the private inventory store. Cancel requests a stop; outstanding native work remains owned until it returns.",
                    TextWrapping = TextWrapping.Wrap
                },
                new[] { new LanteZo.App.ViewModels.DialogButton("Cancel", false, true, true, false) },
                null,
                null,
                closer);
            try
            {
                // Cancellation is requested only when the dialog finishes before the work and
                // yields false. The work is still awaited afterwards, so this method returns or
                // throws only once the work itself has ended.
                bool cancelled = await Task.WhenAny(work, dismissed) == dismissed && await dismissed is false;
                if (cancelled) cancel.Cancel();
                return await work;
            }
            finally
            {
                // Closes the dialog once the work has ended, whether it completed, was cancelled
                // or threw.
                closer.Close();
            }
        }

        /// <summary>
        /// Returns the order the table currently shows, or null when no page is shown. A grouped
        /// page takes precedence and uses folder 0, while a plain folder page maps its hierarchy
        /// sort to a table sort.
        /// </summary>
        private IndexedOrder? PublishedOrder()
        {
            if (_grouping is { } group && _groupPage is { } page)
                return new IndexedOrder(group, _groupKey, 0, page.Sort, page.Descending, page.Total);
            return _shownPage is { } plain
                ? new IndexedOrder(_explorer, null, plain.ParentId, TableSort(plain.Sort), plain.Descending, plain.Children.Total)
                : null;
        }

        /// <summary>
        /// The table order of a folder page's order; SavedIndexedSort turns it back, so a range
        /// is read again in the order it was shown. Core orders folder pages by these five only.
        /// </summary>
        private static AnalysisTableSort TableSort(AnalysisHierarchySort sort) => sort switch
        {
            AnalysisHierarchySort.Name => AnalysisTableSort.Name,
            AnalysisHierarchySort.AllocatedProduct => AnalysisTableSort.ActiveMetric,
            AnalysisHierarchySort.FileSize => AnalysisTableSort.FileSize,
            AnalysisHierarchySort.Files => AnalysisTableSort.FilePaths,
            AnalysisHierarchySort.Completeness => AnalysisTableSort.MeasurementState,
            _ => throw new ArgumentOutOfRangeException(nameof(sort), "This folder order has no table order.")
        };

        /// <summary>
        /// Matches list rows against the focus keys: hierarchy rows and group members use their
        /// tree key, groups use their definition key, and any other row gets an empty key.
        /// </summary>
        private static string RowKey(object? row) => row switch
        {
            AnalysisHierarchyRow child => AnalysisTree.Key(child.Path.Id),
            AnalysisDatasetGroupRow member => AnalysisTree.Key(member.Member.Path.Id),
            AnalysisDatasetGroup group => group.Definition.Key,
            _ => ""
        };

        /// <summary>
        /// Only hierarchy rows and group members carry a node id; a group row yields null, so
        /// Ctrl-clicking a group toggles no mark.
        /// </summary>
        private static ulong? RowId(object? row) => row switch
        {
            AnalysisHierarchyRow child => child.Path.Id,
            AnalysisDatasetGroupRow member => member.Member.Path.Id,
            _ => null
        };

        /// <summary>
        /// Start of the shown page within the whole order; adding a row's list index gives its
        /// absolute position, e.g. offset 200 with index 5 gives 205.
        /// </summary>
        private ulong PageOffset => _grouping is null ? _shownPage?.Children.Offset ?? 0 : _groupPage?.Offset ?? 0;

        /// <summary>
        /// Makes the clicked row the fixed end of later Shift ranges. Clearing the owner, baseline
        /// and keyboard position means the next range starts from the current marks and the next
        /// key step starts from the focused row.
        /// </summary>
        private void SetRangeAnchor(object? row)
        {
            IndexedOrder? order = PublishedOrder();
            int local = _list.Items.IndexOf(row);
            // Nothing is anchored when no page is published or the row is no longer in the list.
            if (order is null || local < 0) return;
            _rangeAnchor = new RangeAnchor(order, PageOffset + (ulong)local);
            _rangeOwner = null;
            _rangeBaseline = _rangePublishedMarks = null;
            _keyboardOwner = null;
            _keyboardPosition = null;
        }

        private void CancelTableRange()
        {
            // Bumping the generation makes any capture still running discard its result when it
            // returns.
            _rangeGeneration++;
            _tableRangeCancel?.Cancel();
            _rangeKeyCancel?.Cancel();
            _keyboardRange = null;
            _keyboardOwner = null;
            _keyboardPosition = null;
            _rangeOwner = null;
            _rangeBaseline = _rangePublishedMarks = null;
        }

        private void ConfigureIndexedRanges()
        {
            // Click handling is split: plain click focuses, Ctrl or Meta toggles one mark, Shift
            // marks a range, and Ctrl+Shift adds the range to existing marks.
            AutomationProperties.SetHelpText(
                _list,
                "Click focuses a row. Ctrl or Command-click toggles its real captured mark. Shift-click or Shift with arrows, Home, End or Page keys marks a captured range across pages. Accounting groups are not expanded; use Mark current members explicitly. The review basket stays separate.");
            // True while a modified click holds pointer capture on the list; the release handler
            // frees it, and handledEventsToo makes it run even when the release was handled
            // elsewhere.
            bool captured = false;
            _list.AddHandler(PointerReleasedEvent, (_, args) =>
            {
                if (!captured) return;
                captured = false;
                args.Pointer.Capture(null);
            }, RoutingStrategies.Bubble, handledEventsToo: true);
            _list.PointerCaptureLost += (_, _) => captured = false;
            // Registered as a tunnel handler, so it runs before the list's own click handling;
            // marking Shift and Ctrl clicks handled stops the list from changing the selection
            // itself.
            _list.AddHandler(PointerPressedEvent, (_, args) =>
            {
                if (_disposed || _window._dialogs.IsOpen) return;
                // Only the left button is accepted, and any modifier other than Ctrl, Shift or
                // Meta, such as Alt, leaves the click alone.
                if (!args.GetCurrentPoint(_list).Properties.IsLeftButtonPressed ||
                    (args.KeyModifiers & ~(KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0 ||
                    args.Source is not Visual pointedAt) return;
                // Clicks on a check box inside a row are left to that check box.
                if (pointedAt is CheckBox || pointedAt.GetVisualAncestors().OfType<CheckBox>().Any()) return;
                ListBoxItem? item = pointedAt as ListBoxItem ?? pointedAt.GetVisualAncestors().OfType<ListBoxItem>().FirstOrDefault();
                object? row = item?.Content;
                if (row is null || _list.Items.IndexOf(row) < 0 || PublishedOrder() is not { } order) return;
                // Absolute position in the whole order, not in the visible page, so the range can
                // span pages.
                ulong position = PageOffset + (ulong)_list.Items.IndexOf(row);
                if ((args.KeyModifiers & KeyModifiers.Shift) != 0)
                {
                    args.Handled = true;
                    captured = true;
                    args.Pointer.Capture(_list);
                    // A pointer range replaces any pending keyboard range.
                    _rangeKeyCancel?.Cancel();
                    _keyboardRange = null;
                    // Adding Ctrl or Meta to Shift makes the range additive, keeping the existing
                    // marks as its baseline.
                    _ = MarkTableRangeAsync(order, row, position, (args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0);
                    item!.Focus();
                    return;
                }
                if ((args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0)
                {
                    args.Handled = true;
                    captured = true;
                    args.Pointer.Capture(_list);
                    SelectRangeRow(row);
                    if (RowId(row) is { } rowId) ToggleMark(rowId);
                    item!.Focus();
                    return;
                }
                // A plain click is not marked handled, so the list still selects the row normally;
                // any running range is cancelled and the row becomes the new anchor.
                CancelTableRange();
                SetRangeAnchor(row);
            }, RoutingStrategies.Tunnel);
            _list.AddHandler(KeyDownEvent, (_, args) =>
            {
                // Only Shift combinations act here, and Total must be above zero, so that Total -
                // 1 below cannot wrap around.
                if (_disposed || _window._dialogs.IsOpen || (args.KeyModifiers & KeyModifiers.Shift) == 0 ||
                    (args.KeyModifiers & ~(KeyModifiers.Control | KeyModifiers.Shift | KeyModifiers.Meta)) != 0 ||
                    PublishedOrder() is not { Total: > 0 } order) return;
                switch (args.Key)
                {
                    case Key.End:
                    case Key.Home:
                    case Key.PageDown:
                    case Key.PageUp:
                    case Key.Down:
                    case Key.Up:
                        break;
                    default:
                        return;
                }
                args.Handled = true;
                string focus = _focus != 0 ? AnalysisTree.Key(_focus) : _groupFocus;
                int local = -1;
                for (int i = 0; i < _list.ItemCount; i++)
                    if (RowKey(_list.Items[i]) == focus) { local = i; break; }
                // Consecutive key steps in the same order continue from the last proposed
                // position, which may lie off the shown page; otherwise the focused row's absolute
                // position is used, or null when it is not on this page.
                ulong? position = _keyboardOwner == order ? _keyboardPosition : local >= 0 ? PageOffset + (ulong)local : null;
                // The first key step in a new order anchors the range at its starting position.
                if (_rangeAnchor?.Order != order && position is { } firstAnchor) _rangeAnchor = new RangeAnchor(order, firstAnchor);
                // The page step is the visible height divided by one row's height, clamped to
                // 1..128, e.g. 400 / 25 gives 16 rows; without a measured row it falls back to 1.
                double rowHeight = _list.ContainerFromIndex(Math.Max(0, local))?.Bounds.Height ?? 0;
                long pageStep = rowHeight > 0 && double.IsFinite(rowHeight) && double.IsFinite(_list.Bounds.Height)
                    ? (long)Math.Clamp(_list.Bounds.Height / rowHeight, 1, 128) : 1;
                ulong pageRows = (ulong)pageStep;
                // With no known position, Up, PageUp and End go to the last row, while Down,
                // PageDown and Home go to the first. PageDown stops at the last row: Total 100,
                // position 95 and 16 rows give 95 + min(16, 4) = 99. PageUp at position 10 with 16
                // rows gives 0.
                ulong proposed = args.Key switch
                {
                    Key.Home => 0,
                    Key.End => order.Total - 1,
                    Key.Up => position is { } upCurrent ? (upCurrent == 0 ? 0 : upCurrent - 1) : order.Total - 1,
                    Key.Down => position is not null ? Math.Min(order.Total - 1, position.Value + 1) : 0,
                    Key.PageUp => position is { } pageUpCurrent
                        ? (pageUpCurrent > pageRows ? pageUpCurrent - pageRows : 0) : order.Total - 1,
                    _ => position is not null
                        ? position.Value + Math.Min(pageRows, order.Total - 1 - position.Value)
                        : 0
                };
                _keyboardOwner = order;
                _keyboardPosition = proposed;
                // Only the latest target is kept in _keyboardRange; the running key step is
                // cancelled, and a runner is started only when _rangeKeysRunning is false.
                _keyboardRange = new KeyboardRange(order, proposed, (args.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0);
                _rangeKeyCancel?.Cancel();
                if (!_rangeKeysRunning) _ = RunRangeKeysAsync();
            }, RoutingStrategies.Tunnel);
        }

        private void SelectRangeRow(object? row)
        {
            // The flag stays raised for the length of the assignment and is cleared even if the
            // assignment throws.
            _rangeSelectionChanging = true;
            try
            {
                bool alreadySelected = ReferenceEquals(_list.SelectedItem, row);
                _list.SelectedItem = row;
                // Assigning the row that is already selected changes nothing, so the entry is
                // selected explicitly.
                if (alreadySelected) SelectEntry();
            }
            finally { _rangeSelectionChanging = false; }
        }

        /// <summary>
        /// Reads exactly one row at an absolute position; Single throws unless exactly one row
        /// comes back. A grouped order with no group reads group rows, one with a group reads its
        /// members, and a folder order reads children with the table sort mapped back.
        /// </summary>
        private static async Task<object> ReadRangeRowAsync(IndexedOrder order, ulong position, CancellationToken token)
        {
            if (order.Owner is AnalysisDatasetGroupExplorer grouping)
                return order.Group is null
                    ? (await grouping.ReadGroupsAsync(position, 1, token, order.Sort, order.Descending)).Rows.Single()
                    : (await grouping.ReadMemberRowsAsync(order.Group, position, 1, order.Sort, order.Descending, token)).Rows.Single();
            return (await ((AnalysisDatasetExplorer)order.Owner).ReadChildRowsAsync(order.Folder!, SavedIndexedSort(order.Sort), position, 1, token, order.Descending)).Rows.Single();
        }

        private async Task MarkTableRangeAsync(IndexedOrder order, object row, ulong target, bool additive, CancellationToken cancellation = default)
        {
            // Holding _actualWork for the whole call keeps this capture counted as outstanding
            // work until it ends.
            if (_disposed || _actualWork.HasUnconfirmedClose) return;
            using IDisposable actualWork = _actualWork.Enter();
            int generation = ++_rangeGeneration;
            _tableRangeCancel?.Cancel();
            using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _selectionLifetime.Token);
            _tableRangeCancel = cancel;
            // Without an anchor in this order, the range is just the target row.
            ulong anchor = _rangeAnchor?.Order == order ? _rangeAnchor.Position : target;
            // A replacing range keeps extending from the marks that existed before its first step,
            // as long as nothing changed the marks since the last range published them; a shorter
            // second range can then drop rows the first one added. An additive range, or marks
            // changed in between, starts from the current marks.
            ImmutableHashSet<ulong> baseline = !additive && _rangeOwner == order && _rangePublishedMarks == _selection.Marks
                ? _rangeBaseline! : _selection.Marks;
            // The clicked row is selected only if its page is still the one shown.
            if (PublishedOrder() == order && _list.Items.Cast<object?>().Any(item => ReferenceEquals(item, row)))
                SelectRangeRow(row);
            try
            {
                // Min and Max let the anchor lie on either side, e.g. anchor 50 and target 10
                // capture rows 10 to 50.
                AnalysisCapturedTableRange captured = order.Owner is AnalysisDatasetGroupExplorer grouping
                    ? await grouping.CaptureTableRangeAsync(order.Group, Math.Min(anchor, target), Math.Max(anchor, target), order.Sort, order.Descending, cancel.Token)
                    : await ((AnalysisDatasetExplorer)order.Owner).CaptureTableRangeAsync(order.Folder!, Math.Min(anchor, target), Math.Max(anchor, target), SavedIndexedSort(order.Sort), order.Descending, cancel.Token);
                cancel.Token.ThrowIfCancellationRequested();
                // A newer range or a cancellation bumped the generation while awaiting, so this
                // result is dropped.
                if (_disposed || generation != _rangeGeneration) return;
                SessionIdentity identity = _source.Descriptor.Identity;
                AnalysisSelection selection = captured.Selection;
                // A capture from a different session, epoch or revision is refused rather than
                // mixed into these marks.
                if (selection.SessionId != identity.SessionId || selection.Epoch != identity.Epoch || selection.Revision != identity.Revision)
                    throw new InvalidOperationException("The table range belongs to another captured revision.");
                _selection.MarkRangeCaptured(baseline, selection.NodeIds);
                _rangeAnchor = new RangeAnchor(order, anchor);
                _rangeOwner = order;
                _rangeBaseline = baseline;
                _rangePublishedMarks = _selection.Marks;
                _status.Text = $"Marked captured rows: {selection.NodeIds.Length:N0}. Existing marks outside this range are retained." +
                    (captured.SyntheticRows == 0 ? "" : $" Accounting groups not expanded: {captured.SyntheticRows:N0}. Use Mark current members explicitly.");
                RefreshSelection();
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
            catch (Exception exception) when (Expected(exception))
            {
                RememberViewCloseFailure(exception);
                if (!_disposed) _status.Text = "The captured range was not applied. " + AnalysisNames.Display(exception.Message, 500, false);
            }
            finally { if (ReferenceEquals(_tableRangeCancel, cancel)) _tableRangeCancel = null; }
        }

        private void AddRuntimeRescanControls(WrapPanel bar)
        {
            // The rescan button sits inside a wrapper, and the help text and tooltip are set on
            // that wrapper.
            _runtimeRescanHelp.Child = _runtimeRescan;
            FocusFrameWhileOff(_runtimeRescanHelp, _runtimeRescan);
            bar.Children.Add(_runtimeRescanHelp);
            bar.Children.Add(_runtimePause);
            bar.Children.Add(_runtimeStop);
            AddBranchRefreshControls(bar);
            AutomationProperties.SetName(_runtimeRescanHelp, "Rescan captured locations");
            _runtimeRescan.Click += async (_, _) => await RescanRuntimeAsync();
            _runtimePause.Click += (_, _) =>
            {
                // Pause and continue act only once a refresh session exists; before that only Stop
                // is meaningful.
                if (_runtimeRefresh is null) return;
                try
                {
                    // A paused or stopped rescan is resumed, any other phase is paused, matching
                    // the button's caption below.
                    if (_runtimePhase is AnalysisPhase.Paused or AnalysisPhase.Stopped)
                        _runtimeRefresh.RuntimeSession.Resume();
                    else _runtimeRefresh.RuntimeSession.Pause();
                }
                catch (ObjectDisposedException) { }
            };
            _runtimeStop.Click += (_, _) => StopRuntimeRescan();
            ToolTip.SetTip(_runtimePause, new RichTip(
                "Pause or continue the rescan",
                null,
                "Pause new work in the current rescan. The previous result remains available."));
            ToolTip.SetTip(_runtimeStop, new RichTip(
                "Stop the rescan",
                null,
                "Stop scheduling new work and keep partial observations. Native requests remain owned until they return."));
            RefreshRuntimeRescanControls();
        }

        internal void RefreshRuntimeRescanControls()
        {
            if (_disposed) return;
            RefreshVolumeCapacityRibbon(_volumeCapacityRibbon, CurrentCapacity);
            RefreshBranchAvailability();
            // Compare… also waits for a free analysis place, which an admission change can give back.
            RefreshIndexedPersistence();
            // The reasons are checked in order and the first one that applies is shown; null means
            // the rescan is offered.
            string? reason = _runtimeAcquisition is null
                ? "These captured observations have no runtime source context. Choose New analysis to scan locations."
                : _runtimeRescanIssued
                    ? "This epoch has started a successor. Rescan from its tab, or choose New analysis if it could not be opened."
                    : _runtimeAcquisition.RuntimeHasSuccessor
                        ? "This epoch already has a successor. Rescan from the newer result."
                        : _runtimeRescanCancel is not null || _runtimeBranchCancel is not null ? "An analysis refresh is already in progress."
                        : !_runtimeAcquisition.HasRuntimeRescanContext
                            ? "Wait for actual source closure. Unconfirmed source cleanup prevents another scan."
                            : !_window._admissionPool.HasCapacity
                                ? _window._admissionPool.Refusal
                                : _actualWork.HasUnconfirmedClose
                                    ? "An owner could not close. Preserve this result and restart LanteZo."
                                    : null;
            Offer(
                _runtimeRescan,
                reason,
                "Scan the same captured locations and component policy again. Keep this result, marks and review basket; open refreshed observations in another tab.");
            string help = reason ?? "Scan the same captured locations and component policy again. Keep this result, marks and review basket; open refreshed observations in another tab.";
            AutomationProperties.SetHelpText(_runtimeRescanHelp, help);
            ToolTip.SetTip(_runtimeRescanHelp, new RichTip("Rescan captured locations", null, help));
            // Stop is visible while a rescan's cancellation source exists, and Pause additionally
            // needs its refresh session.
            bool active = _runtimeRescanCancel is not null;
            _runtimeStop.IsVisible = active;
            _runtimePause.IsVisible = active && _runtimeRefresh is not null;
            _runtimePause.Content = _runtimePhase is AnalysisPhase.Paused or AnalysisPhase.Stopped
                ? "Continue rescan" : "Pause rescan";
        }

        private void StopRuntimeRescan()
        {
            // Before the refresh session exists, only the cancellation source can stop the rescan.
            if (_runtimeRefresh is null)
            {
                _runtimeRescanCancel?.Cancel();
                return;
            }
            try { _runtimeRefresh.RuntimeSession.Stop(); }
            catch (ObjectDisposedException) { }
        }
    }
}
