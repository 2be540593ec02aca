/*
 * Manages the indexed analysis view's lifetime, its filter draft, clipboard offers, entry context
 * menus and asynchronous construction. Dispose does the synchronous teardown: it cancels pending
 * work, clears marks and visuals, then hands an ordered asynchronous disposal chain to
 * CloseCompletion, which the window tracks together with the admission slot. The query controls
 * form a draft that is compared against the requested or applied filter to drive the "not applied"
 * marker and rejection text. Chart and list controls share one rebuilt-on-open context menu each,
 * fed from the same command buttons. CreateAsync optionally prepares a grouped explorer and its
 * first page before constructing the view, disposing that explorer if construction never
 * completes.
 */
using LanteZo.App.Controls;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Collections;
using System.Collections.Immutable;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        /// <summary>
        /// Runs the synchronous part of closing; the awaited disposals are chained in CloseAsync
        /// and published through CloseCompletion.
        /// </summary>
        public void Dispose()
        {
            // The timer is stopped before the guard, so a repeated Dispose still stops it, while
            // everything below runs only once.
            _runtimeChangeTimer.Stop();
            if (_disposed) return;
            _disposed = true;
            // Incrementing these counters makes their values differ from any snapshot taken before
            // closing.
            _navigation++;
            _inspection++;
            _buildCancel?.Cancel();
            _navigationCancel?.Cancel();
            // Untracking only happens when services were supplied; without them nothing was
            // registered through this path.
            _services?.AnalysisSavedReferences.Untrack(this);
            _memberCaptureCancel?.Cancel();
            _selectionLifetime.Cancel();
            _selection.ClearMarks();
            _selection.ClearBasket();
            _markVisibilityCancel?.Cancel();
            _visibilityMarks = null;
            _markVisibility = null;
            _visibilityOwner = null;
            CancelTableRange();
            _inventoryCancel?.Cancel();
            _inventoryCloser?.Close(false);
            _runtimeRescanCancel?.Cancel();
            StopRuntimeRescan();

            // Closing the actual-work tracker starts here, but its task is awaited inside
            // CloseAsync only after the build and the explorer have been dealt with.
            Task actualWork = _actualWork.CloseAsync();
            _treemap.Clear();
            _sunburst.Clear();
            _list.ItemsSource = null;
            _details.Text = "";
            _breadcrumbs.Children.Clear();
            _buckets.Children.Clear();
            _shownPage = null;
            _shownChart = null;
            _shownInspection = null;
            _clipboardPath = null;
            _groupPage = null;
            _selectedGroupedItem = null;
            _chargePage = null;
            // The window receives the completion together with the admission slot, so it can
            // follow this view's asynchronous teardown.
            CloseCompletion = CloseAsync(actualWork);
            _window.TrackIndexedClose(CloseCompletion, _admission);
        }

        /// <summary>
        /// Each step sits in the finally of the previous one, so every later disposal still runs
        /// when an earlier await throws. The order is build task, explorer, actual work, grouping,
        /// source, history owner, and last the selection lifetime. When several steps fail, the
        /// exception from the latest failing step is the one the returned task carries, because a
        /// throwing finally replaces the pending exception.
        /// </summary>
        private async Task CloseAsync(Task actualWork)
        {
            // A failed opener must finish before this view's lease is released.
            try { await _buildTask; }
            finally
            {
                try { await _explorer.DisposeAsync(); }
                finally
                {
                    try { await actualWork; }
                    finally
                    {
                        try { if (_grouping != null) await _grouping.DisposeAsync(); }
                        finally
                        {
                            try { await _source.DisposeAsync(); }
                            finally
                            {
                                try { if (_historyOwner != null) await _historyOwner.DisposeAsync(); }
                                finally { _selectionLifetime.Dispose(); }
                            }
                        }
                    }
                }
            }
        }

        private void CancelRequestedFolder()
        {
            // Nothing is cancelled when no folder request is pending.
            if (_requestedFolder == null) return;
            _requestedFolder = null;
            _again = false;
            // A clean, cancelable rebuild must not continue after another mode or folder was chosen.
            _buildCancel?.Cancel();
        }

        /// <summary>
        /// The draft is stored as the requested filter before the marker refresh, so the marker
        /// compares the controls with this new request and hides.
        /// </summary>
        private void ApplyDraft()
        {
            _requestedFilter = DraftFilter();
            RefreshDraftMarker();
            RebuildAsync(null, RebuildChange.Query);
        }

        /// <summary>
        /// The grouping explorer's filter takes precedence over the plain explorer's. An applied
        /// request is copied with the current root. Without any applied filter, the draft controls
        /// are used with text, case and unknown-only cleared, so only the root and the panel filter
        /// carry over.
        /// </summary>
        private AnalysisFilterRequest AppliedFilter() =>
            (_grouping?.Filter?.Request ?? _explorer.Filter?.Request) is { } applied
                ? applied with { RootId = _rootId }
                : DraftFilter() with { Text = "", CaseSensitive = false, UnknownOnly = false };

        private void RefreshDraftMarker()
        {
            // A pending requested filter wins over the applied one, so the marker reflects the
            // last request even before a rebuild finishes.
            var applied = _requestedFilter ?? _grouping?.Filter?.Request ?? _explorer.Filter?.Request;
            // Nulls are coalesced to "" and false, so an empty query with no applied filter counts
            // as unchanged.
            bool changed = (_query.Text ?? "") != (applied?.Text ?? "") ||
                (_case.IsChecked ?? false) != (applied?.CaseSensitive ?? false) ||
                (_unknown.IsChecked ?? false) != (applied?.UnknownOnly ?? false);
            _draftMarker.IsVisible = changed;
            // Rejection is matched on text, case and unknown-only only; the root and panel filter
            // are not compared.
            var draft = DraftFilter();
            // Rejected draft wording is valid only for the exact request being edited.
            bool rejected = changed && _failedQuery is { } failed &&
                failed.Request.Text == draft.Text &&
                failed.Request.CaseSensitive == draft.CaseSensitive &&
                failed.Request.UnknownOnly == draft.UnknownOnly;
            _draftError.IsVisible = rejected;
            _draftError.Text = rejected ? _failedQuery!.Value.Error : "";
            // The help text has three states: the rejection message, a prompt to apply the edited
            // query, or null when the draft matches.
            AutomationProperties.SetHelpText(_query, rejected
                ? "Not applied: " + _draftError.Text
                : changed ? "Not applied: press Enter or Apply filter to show this query." : null);
        }

        /// <summary>
        /// Root display ids are copied from whichever filter is applied; the panel filter comes
        /// from the view's own field rather than a control.
        /// </summary>
        private AnalysisFilterRequest DraftFilter() => new(_query.Text ?? "",
            _case.IsChecked ?? false, _unknown.IsChecked ?? false, _rootId)
        {
            RootDisplayIds = (_grouping?.Filter?.Request ?? _explorer.Filter?.Request)?.RootDisplayIds,
            PanelFilter = _panelFilter
        };

        private Task ShowCapturedFolderAsync(ulong? selected = null, bool inParent = false)
        {
            // A zero target means no entry is focused, so nothing is rebuilt; the same holds after
            // disposal or while a close is unconfirmed.
            ulong target = selected ?? _focus;
            if (_disposed || target == 0 || _actualWork.HasUnconfirmedClose) return Task.CompletedTask;
            CancelTableRange();
            // Both the applied filter and the current draft are captured, so
            // ApplyCapturedFolderControls can later tell whether the user edited the controls
            // meanwhile.
            var captured = new CapturedFolderRequest(
                _source.Descriptor.Identity,
                target,
                _grouping?.Metric ?? _explorer.Metric,
                _grouping?.Filter?.Request ?? _explorer.Filter?.Request ?? new AnalysisFilterRequest("", false, false, null),
                DraftFilter(),
                _groupPage is { } page ? SavedIndexedSort(page.Sort) : _shownPage?.Sort ?? AnalysisHierarchySort.Default,
                _groupPage?.Descending ?? _shownPage?.Descending ?? true,
                false) { InParent = inParent };
            return RebuildAsync(captured, RebuildChange.Query);
        }

        private bool ApplyCapturedFolderControls(CapturedFolderRequest captured, AnalysisFilterRequest effective)
        {
            // Comparing the live draft with the captured one reveals edits made while the rebuild
            // was running.
            bool edited = DraftFilter() != captured.Draft;
            _requestedFilter = effective;
            // The flag stays set for every control change below and is cleared in finally even if
            // an assignment throws.
            _publishing = true;
            try
            {
                _metric.SelectedIndex = (int)captured.Metric;
                _group.SelectedIndex = 0;
                _sort.SelectedIndex = (int)captured.Sort;
                _descending.IsChecked = captured.Descending;
                _rootId = effective.RootId;
                // Index 0 stands for all roots and the roots follow it, so a root at position 2 in
                // the descriptor selects index 3.
                _roots.SelectedIndex = effective.RootId == null
                    ? 0 : 1 + Array.FindIndex(_source.Descriptor.Roots.ToArray(), root => root.Id == effective.RootId);
                // An edited draft keeps the user's wording; only an untouched draft is overwritten
                // with the effective filter.
                if (!edited)
                {
                    _query.Text = effective.Text;
                    _case.IsChecked = effective.CaseSensitive;
                    _unknown.IsChecked = effective.UnknownOnly;
                    _panelFilter = effective.PanelFilter;
                }
            }
            finally { _publishing = false; }
            return edited;
        }

        private void SetClipboardInspection(AnalysisExplorerInspection? detail)
        {
            // A null detail hides the reading indicator and falls through to the last arm below.
            if (detail == null) _inspectionReading.IsVisible = false;
            (string? Path, string? Refusal) path = detail switch
            {
                { AncestorsComplete: false } => (Path: (string?)null, Refusal: "The full captured ancestry exceeds the inspector limit. The inventory retains its raw names."),
                { } current when _explorer.Descriptor.Roots.SingleOrDefault(
                    root => root.Id == current.Row.Path.RootId) is { } root =>
                    AnalysisClipboardPath.Format(root, ClipboardAncestry(current)),
                { } => (Path: (string?)null, Refusal: "No location was recorded for this entry."),
                _ => (Path: (string?)null, Refusal: "Choose a captured entry with a literal path.")
            };
            // Only a formatted path clears the refusal; otherwise the refusal text is kept for the
            // copy button's reason.
            _clipboardPath = path.Path;
            _clipboardRefusal = path.Path == null ? path.Refusal : null;
            RefreshClipboardButton();
        }

        /// <summary>
        /// The first matching reason wins. A path and the details are offered only when the shown
        /// inspection belongs to the focused entry.
        /// </summary>
        private void RefreshClipboardButton()
        {
            // The reasons are checked in order: closed view, no focused entry, then an inspection
            // that belongs to another entry.
            string? entry = _disposed ? "This analysis is closed."
                : _focus == 0 ? "Select an entry in the chart or the list first."
                : _shownInspection?.Row.Path.Id != _focus ? "The selected entry's details are being read."
                : null;
            // The path button also needs a recorded path; it falls back to the stored refusal,
            // then to a generic message.
            Offer(_copyCapturedPath, entry ?? (_clipboardPath == null ? _clipboardRefusal ?? "This entry has no recorded path to copy." : null),
                "Copy the literal path from the captured inventory.");
            Offer(_copyInspectorDetails, entry, "Copy the selected entry's captured details.");
        }

        /// <summary>
        /// Yields the entry itself first, then walks Ancestors from the last index to the first;
        /// with Ancestors [a, b, c] the parts are entry, c, b, a. A part is flagged as a root when
        /// its ParentId is 0.
        /// </summary>
        private static IEnumerable<AnalysisClipboardPath.Part> ClipboardAncestry(AnalysisExplorerInspection detail)
        {
            var row = detail.Row.Path;
            yield return new(row.Name, row.NameEncoding, row.RawName, row.ParentId == 0);
            var ancestors = detail.Ancestors;
            for (var index = ancestors.Length - 1; index >= 0; index--)
            {
                var ancestor = detail.Ancestors[index];
                yield return new(ancestor.Name, ancestor.NameEncoding, ancestor.RawName, ancestor.ParentId == 0);
            }
        }

        private async Task OpenIndexedComparisonSavedAsync()
        {
            // Returns early while closed, while another persistence action is busy, or when no
            // inventory store exists.
            if (_disposed || _persistenceBusy || !HasInventoryStore) return;
            // The actual-work entry is held for the whole await and released by the using
            // declaration, even on failure.
            using var actual = _actualWork.Enter();
            _persistenceBusy = true;
            // The busy state is set and shown before the await so the persistence controls reflect
            // it while the comparison opens.
            RefreshIndexedPersistence();
            try { await _window.OpenIndexedComparisonAsync(_services!, _selectionLifetime.Token, _actualWork); }
            catch (OperationCanceledException) { }
            catch (Exception error) when (Expected(error))
            {
                // Expected failures are recorded; the status text is written only if the view is
                // still open.
                RememberViewCloseFailure(error);
                if (!_disposed) _status.Text = "Comparison was not opened: " +
                    AnalysisNames.Display(error.Message);
            }
            finally
            {
                _persistenceBusy = false;
                if (!_disposed) RefreshIndexedPersistence();
            }
        }

        /// <summary>
        /// Each of the treemap, sunburst and list gets its own menu, registered in _entryMenus for
        /// OpenEntryMenu.
        /// </summary>
        private void AddEntryMenus()
        {
            // Entity actions and their disabled reasons live in one per-view menu.
            foreach (var target in new Control[] { _treemap, _sunburst, _list })
            {
                var menu = new ContextMenu();
                AutomationProperties.SetName(menu, "Entry actions");
                menu.Opening += (_, args) =>
                {
                    // The items are rebuilt on every opening so enabled states and reasons are
                    // current, and an empty list cancels the opening.
                    var rows = EntryMenuItems(menu);
                    menu.ItemsSource = rows;
                    if (rows.Count == 0) args.Cancel = true;
                };
                target.ContextMenu = menu;
                _entryMenus[target] = menu;
                // Preserve the Shift+F10/context-key gesture and, separately, request a menu on the released button.
                target.AddHandler(Control.ContextRequestedEvent, (_, args) =>
                {
                    // Requests without a pointer position are left unhandled and fall through to
                    // the default menu opening.
                    if (!args.TryGetPosition(target, out var position)) return;
                    args.Handled = true;
                    // A pointer request is handled here; the menu opens only if an entry sits
                    // under the pointer, and then only after its details are read.
                    if (FocusEntryAt(target, position)) _ = OpenEntryMenuWhenReadAsync(target);
                }, RoutingStrategies.Tunnel);
                target.AddHandler(InputElement.KeyDownEvent, (_, args) =>
                {
                    // Passes only the Apps key or F10 with exactly Shift; && binds tighter than
                    // ||, so any other key returns early.
                    if (args.Handled || args.Key != Key.Apps && (args.Key != Key.F10 || args.KeyModifiers != KeyModifiers.Shift)) return;
                    args.Handled = true;
                    OpenEntryMenu(target);
                }, RoutingStrategies.Tunnel);
            }
        }

        internal void OpenEntryMenu(Control target)
        {
            // No menu opens while closed, while a dialog is open, or for a control that was never
            // registered.
            if (_disposed || _window._dialogs.IsOpen ||
                !_entryMenus.TryGetValue(target, out var menu)) return;
            var rows = EntryMenuItems(menu);
            if (rows.Count == 0) return;
            menu.ItemsSource = rows;
            menu.Open(target);
        }

        private async Task OpenEntryMenuWhenReadAsync(Control target)
        {
            // The current read task is snapshotted so a newer read can be detected after the wait.
            var reading = _inspecting;
            try { await reading.WaitAsync(IndexedEntryMenuWait); }
            catch (TimeoutException)
            {
                // On timeout the status is updated only if that same read is still current.
                if (!_disposed && ReferenceEquals(reading, _inspecting))
                    _inspectorStatus.Text = EntryMenuStillReading;
                return;
            }
            catch (OperationCanceledException) { return; }
            // A read replaced during the wait means the focus moved, so the menu is abandoned.
            if (!ReferenceEquals(reading, _inspecting)) return;
            // A completed Task<string?> with a non-null result reports an unread group, which is
            // shown as status instead of opening the menu.
            if (reading is Task<string?> unread && unread.Result != null)
            {
                if (!_disposed) _inspectorStatus.Text = EntryMenuUnreadGroup;
                return;
            }
            OpenEntryMenu(target);
        }

        private bool FocusEntryAt(Control target, Point point)
        {
            if (_disposed || _window._dialogs.IsOpen) return false;
            // On charts, grouped mode needs an item with a group definition or node id; ungrouped
            // mode needs a non-synthetic item with a node id, where a null Synthetic also counts
            // as synthetic.
            if (target is AnalysisChartControl chart)
            {
                var key = chart.KeyAt(point);
                if (key == null) return false;
                var item = _grouping != null
                    ? _groupPage?.Chart.Items.GetValueOrDefault(key)
                    : _shownChart?.Items.GetValueOrDefault(key);
                if (_grouping != null
                        ? item?.GroupDefinition == null && item?.NodeId == null
                        : item?.Synthetic != false || item.NodeId == null) return false;
                ActivateChart(key, false, false);
                return true;
            }
            // Use the actual rendered ListBoxItem that owns the point, not a proportional row guess.
            if (_list.InputHitTest(point) is not Visual visual || visual.GetSelfAndVisualAncestors()
                .OfType<ListBoxItem>()
                .FirstOrDefault() is not { } container ||
                _list.ItemFromContainer(container) is not { } row) return false;
            // The row is reassigned only when it differs, so clicking the current row does not
            // reselect it.
            if (_list.SelectedItem != row) _list.SelectedItem = row;
            container.Focus();
            return true;
        }

        // Both the context-menu key and right-click path use the item/focus affected by this command set.
        private List<Control> EntryMenuItems(ContextMenu menu)
        {
            var rows = new List<Control>();
            // An empty list is returned when closed or when there is no focused id, no group focus
            // and no list selection.
            if (_disposed || _focus == 0 && _groupFocus == null && _list.SelectedItem == null) return rows;
            Control[][] groups =
            [
                [_previewFile, _revealInPanel, _showCapturedFolder, _bindIndexedSource],
                [_copyCapturedPath, _copyInspectorDetails],
                [_markFocused, _markMatches, _markMembers, _stageBasket],
                [_runtimeBranch, _reviewCleanup]
            ];
            foreach (var group in groups)
            {
                // Only mirrors that come back as MenuItem are kept, and each closes the menu
                // through the callback.
                var mirrors = group.Select(command => AnalysisCommandMenu.Mirror(command, () => menu.Close()))
                    .OfType<MenuItem>().ToArray();
                if (mirrors.Length == 0) continue;
                // Separators go only between non-empty groups, so the menu never starts or ends
                // with one.
                if (rows.Count != 0) rows.Add(new Separator());
                rows.AddRange(mirrors);
            }
            return rows;
        }

        /// <summary>
        /// The local groups variable owns the group explorer until the view is constructed; it is
        /// set to null after that, so the finally disposes it only on failure or cancellation.
        /// </summary>
        internal static async Task<IndexedSessionView> CreateAsync(DiskSpaceWindow window,
            AnalysisDatasetLease source, AnalysisDatasetExplorer explorer, AnalysisFilterRequest filter,
            AnalysisSessionAdmission.Slot admission, AnalysisSavedView? saved, string? notice, CancellationToken cancellation,
            AppServices? services = null)
        {
            string? openNotice = notice;
            AnalysisDatasetGroupExplorer? groups = null;
            try
            {
                GroupPage? groupPage = null;
                // Without a saved view, or with No grouping or Folder hierarchy, the view opens on
                // the captured folders and has no group explorer.
                if (saved is not null && !AnalysisGroupingRules.UsesNamespaceProjection(saved.Grouping))
                {
                    groups = await AnalysisDatasetGroupExplorer.CreateAsync(source, saved.Metric,
                        saved.Grouping, filter, cancellation);
                    var (scopeKey, uncommitted) = AnalysisSavedCatalog.SplitAggregationScope(saved.Scope);
                    // The literal key "scope" denotes the top level and maps to a null key.
                    string? key = scopeKey == "scope" ? null : scopeKey;
                    try
                    {
                        // Reading the group checks that the saved key still exists; a missing key
                        // throws KeyNotFoundException and skips the subset step.
                        if (key != null) await groups.ReadGroupAsync(key, cancellation);
                        if (uncommitted != 0)
                        {
                            // The scoped explorer replaces the unscoped one, which is disposed
                            // only after the swap, so the finally always holds the live instance.
                            var scoped = await groups.CreateScopeAsync(key, uncommitted, cancellation);
                            var previous = groups;
                            groups = scoped;
                            await previous.DisposeAsync();
                        }
                    }
                    catch (KeyNotFoundException)
                    {
                        // Falling back to a null key shows all groups instead of failing the open.
                        key = null;
                        Advise("The saved group is absent from these matching observations. Showing all groups.");
                    }
                    catch (ArgumentOutOfRangeException) when (uncommitted != 0)
                    {
                        // Here the key is kept and the unscoped explorer stays in use, so the
                        // captured parent group is shown.
                        Advise("The saved Other subset is absent. Showing its captured parent; no selection was restored.");
                    }
                    void Advise(string value) => openNotice = Join(openNotice, value);
                    groupPage = await LoadGroupedPageAsync(groups, key, 0, saved.Sort, saved.SortDescending, cancellation);
                }
                // Both checks run after the awaits, so a cancellation or window close during
                // loading still prevents construction.
                cancellation.ThrowIfCancellationRequested();
                ObjectDisposedException.ThrowIf(window._closed, window);
                var view = new IndexedSessionView(window, source, explorer, filter, admission, saved, openNotice, groups, groupPage, services);
                groups = null;
                return view;
            }
            finally { if (groups != null) await groups.DisposeAsync(); }
        }

        private static async Task<GroupPage> LoadGroupedPageAsync(
            AnalysisDatasetGroupExplorer groups, string? key, ulong offset,
            AnalysisTableSort sort, bool descending, CancellationToken cancellation)
        {
            // A null key loads a page of groups with a chart over all of them; a key loads that
            // group's scope, its member rows and its segment chart. Pages hold up to 128 rows
            // starting at offset.
            if (key == null)
            {
                var rows = await groups.ReadGroupsAsync(offset, 128, cancellation, sort, descending);
                var chart = await AnalysisGroupedChart.BuildAsync(groups, null, cancellation);
                return new GroupPage(null, rows.Offset, rows.Total, ImmutableArray.ToImmutableArray<object>(rows.Rows.Cast<object>()), chart, sort, descending);
            }
            var scope = await groups.ReadGroupAsync(key, cancellation);
            var members = await groups.ReadMemberRowsAsync(key, offset, 128, sort, descending, cancellation);
            var segments = await AnalysisGroupedChart.BuildAsync(groups, key, cancellation);
            return new GroupPage(scope, members.Offset, members.Total, ImmutableArray.ToImmutableArray<object>(members.Rows.Cast<object>()),
                segments, sort, descending);
        }

        /// <summary>
        /// Follows the Order choices (Measure, Name, File size, Files, State). Unlisted indices,
        /// including -1 when nothing is selected, fall back to the measure.
        /// </summary>
        private AnalysisTableSort GroupSort() => _sort.SelectedIndex switch
        {
            1 => AnalysisTableSort.Name,
            2 => AnalysisTableSort.FileSize,
            3 => AnalysisTableSort.FilePaths,
            4 => AnalysisTableSort.MeasurementState,
            _ => AnalysisTableSort.ActiveMetric
        };

        /// <summary>
        /// Hierarchy rows always map through the explorer's metric; groups and member rows map only
        /// while grouping is active, with group items using _groupKey or "scope" when none is set.
        /// Any other row yields null.
        /// </summary>
        private AnalysisTreeItem? DisplayItem(object row) => row switch
        {
            AnalysisHierarchyRow hierarchy => AnalysisIndexedChart.Row(hierarchy, _explorer.Metric),
            AnalysisDatasetGroup group when _grouping is { } grouping => AnalysisGroupedChart.GroupItem(group, grouping.Dimension, grouping.Metric, _groupKey ?? "scope"),
            AnalysisDatasetGroupRow grouped when _grouping is { } grouping => GroupMemberItem(grouped, grouping.Metric),
            _ => null
        };
    }
}
