/*
 * Drives the indexed session view's selection tools and table header. It can start a rescan of a
 * runtime acquisition, which rebuilds the source and opens the refreshed result in a separate tab.
 * It wires the mark, basket and review buttons, plus keyboard and shift-click range selection in
 * the list. It also captures group members or matching files into marks, after checking that the
 * result's session, epoch and revision match the current source. After each change to marks, focus
 * or basket, RefreshSelection recomputes button availability and list checkboxes. The table header
 * buttons drive the sort selector and the descending toggle.
 */
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Threading;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PDFtoImage;
using System.Collections.Immutable;
using System.Threading.Channels;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView
    {
        private async Task RescanRuntimeAsync()
        {
            // Returns without doing anything if the view is disposed, a rescan or branch run is
            // active, a rescan was already issued, the acquisition lacks rescan context, or
            // services are missing.
            if (_disposed || _runtimeRescanCancel != null || _runtimeBranchCancel != null || _runtimeRescanIssued
                || _runtimeAcquisition is not { HasRuntimeRescanContext: true } original || _services == null)
                return;
            // The scope entered from _actualWork is held until the method returns, covering the
            // whole rebuild.
            using var view = _actualWork.Enter();
            // Linking to _selectionLifetime means ending that lifetime also cancels the rescan.
            // Storing the source in _runtimeRescanCancel makes the guard above refuse a second
            // start until the finally block clears it.
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_selectionLifetime.Token);
            _runtimeRescanCancel = cancel;
            // The phase stays Scanning until the rebuild callback reports a preparing device and
            // switches it to Indexing. Progress reports arriving before that are ignored.
            _runtimePhase = AnalysisPhase.Scanning;
            // Snapshot, scope and focus are read before any await, so the mapping for the new tab
            // uses this tab's state as it was when the rescan started.
            var captured = CapturePublishedView();
            var originalScope = _scope;
            var originalFocus = _focus;
            // Maps this tab's folder and focus onto the refreshed revision for the new tab.
            var rescan = new RuntimeRescan { view = this, captured = captured, scope = originalScope, focus = originalFocus };
            // These locals are written by the health handler and the rebuild callback. They are
            // read by the progress handler and the catch block.
            string? preparingDevice = null;
            var bindingUnresponsive = false;
            // A responsive device's root becomes the device named in progress text. A
            // non-responding report sets a flag that nothing resets during this run.
            void health(string root, DeviceHealth observed)
            {
                if (observed == DeviceHealth.Responsive)
                    preparingDevice = root;
                if (observed == DeviceHealth.NotResponding)
                    bindingUnresponsive = true;
            }
            // The handler is subscribed before the rebuild starts and removed in finally, so it
            // never outlives this call.
            _services.Io.HealthChanged += health;
            // Progress<T> posts each report to the synchronization context current at
            // construction, so the status text is set from that context.
            var observationProgress = new Progress<AnalysisProgress>(progress =>
            {
                if (_disposed || _runtimePhase != AnalysisPhase.Indexing)
                    return;
                // Example text: "Rescan: <phase label> · 12,345 observed paths · <device>." The
                // device name is shortened by AnalysisNames.Display to 120.
                _status.Text = bindingUnresponsive
                    ? "Rescan: the device is not responding. Waiting for its outstanding work; previous observations are kept."
                    : $"Rescan: {DiskSpaceViewModel.PhaseLabel(progress.Phase)} · {progress.ObservedPaths:N0} observed paths"
                        + (preparingDevice is { } device ? " · " + AnalysisNames.Display(device, 120, false) : "") + ".";
            });
            // Called after _runtimeRescanCancel is set, so the controls show a running rescan.
            RefreshRuntimeRescanControls();
            try
            {
                // The refreshed result opens in a separate tab, so this tab's result, marks and
                // basket stay untouched.
                // Once the replacement prepares its locations, its scan reports are shown.
                await _window.AddOwnedAcquisitionAsync(_services, token => original.RebuildAsync(token,
                    device => { preparingDevice = device; _runtimePhase = AnalysisPhase.Indexing; }, observationProgress),
                    captured with { Scope = "scope" }, cancel.Token, rescan.MapSavedViewAsync, rescan.Restored, "rescan");
                // Reached only when the new tab was added without an exception.
                if (!_disposed) _status.Text = "Refreshed observations opened in another tab. This result, marks and review basket were kept.";
            }
            catch (Exception ex) when (Expected(ex))
            {
                // Only exceptions accepted by Expected reach this block; any others propagate
                // after the finally block runs.
                RememberViewCloseFailure(ex);
                if (!_disposed) _status.Text = bindingUnresponsive
                    ? "Rescan unavailable: the device is not responding. Wait for its outstanding work to finish. Previous observations were kept."
                    : $"Rescan unavailable: {AnalysisNames.Display(ex.Message, 400)} Previous observations were kept.";
            }
            finally
            {
                // Clearing _runtimeRescanCancel re-enables the start guard. The controls are
                // refreshed only while the view is alive.
                _services.Io.HealthChanged -= health;
                _runtimeRescanCancel = null;
                _runtimeRefresh = null;
                if (!_disposed)
                    RefreshRuntimeRescanControls();
            }
        }

        internal void SetReviewedMarks(AnalysisSelection selection)
        {
            // Unlike the button handlers, an InvalidOperationException from MarkCaptured is not
            // caught here and passes to the caller.
            _selection.MarkCaptured(selection.NodeIds);
            RefreshSelection();
        }

        /// <summary>
        /// Builds the summary and action row, attaches every click handler, and sets up
        /// Space/Escape keys and shift-click range selection on the list. Each call adds handlers
        /// again.
        /// </summary>
        private void AddSelectionControls()
        {
            // The tip title is the button's text content, or empty when the content is not a
            // string.
            void Explain(Button button, string help)
            {
                AutomationProperties.SetHelpText(button, help);
                ToolTip.SetTip(button, new RichTip(button.Content as string ?? "", null, help));
            }
            AutomationProperties.SetAutomationId(_selectionSummary, "Indexed captured selection");
            ToolTip.SetTip(_selectionSummary, new RichTip("Focus, marks and the review basket", null, SelectionModelHelp));
            AutomationProperties.SetHelpText(_selectionSummary, SelectionModelHelp);
            AutomationProperties.SetLiveSetting(_selectionSummary, AutomationLiveSetting.Polite);
            var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            // The array order is the order buttons appear in the wrapping row; the panel-results
            // button is appended after them.
            foreach (var button in new[] { _markFocused, _markMembers, _markMatches, _clearMarks,
                _reviewMarked, _reviewDuplicates, _reviewCleanup, _stageBasket, _reviewBasket,
                _reviewBasketActions, _clearBasket, _recountMarks })
                actions.Children.Add(button);
            actions.Children.Add(_openPanelResults);
            _openPanelResults.Click += async (_, _) => await OpenPanelResultsAsync();
            _main.Children.Add(_selectionSummary);
            _main.Children.Add(actions);
            _showCapturedFolder.Click += async (_, _) => await ShowCapturedFolderAsync();
            Explain(_showCapturedFolder, "Find the selected entry in this inventory's recorded folder structure. No live location is opened. Display filters are cleared with an explanation if they hide the entry.");
            Explain(_markMembers, "Marks the captured real entries of the focused group or current group scope. Hidden aliases are excluded. Marks do not include entries observed later. At most 100,000 distinct paths can be marked.");
            Explain(_stageBasket, AddToBasketHelp);
            _markFocused.Click += (_, _) =>
            {
                // A focus of 0 means nothing is selected, so there is nothing to mark.
                if (_focus == 0) return;
                // Errors such as exceeding the mark limit are shown in the status line; the
                // selection is refreshed either way.
                try { _selection.MarkCaptured([_focus]); }
                catch (InvalidOperationException ex) { _status.Text = ex.Message; }
                RefreshSelection();
            };
            _markMembers.Click += async (_, _) => await MarkMembersAsync();
            Explain(_markMatches, "Marks regular-file matches in the current captured scope and query. Focus does not narrow the scope. Context folders, hidden aliases and future observations are excluded. At most 100,000 distinct paths can be marked.");
            _markMatches.Click += async (_, _) => await MarkMatchingFilesAsync();
            _clearMarks.Click += (_, _) =>
            {
                // Any in-progress table range is cancelled before the marks are cleared.
                CancelTableRange();
                _selection.ClearMarks();
                RefreshSelection();
            };
            // As its help says: the marks, or the focused entry when nothing is marked, join the basket.
            _stageBasket.Click += (_, _) =>
            {
                // Example: with marks {5, 9}, both are staged; with no marks and focus 42, only 42
                // is staged. RefreshSelection disables this button when there are no marks and no
                // focus.
                try { _selection.StageCaptured(_selection.Marks.Count != 0 ? _selection.Marks : [_focus]); }
                catch (InvalidOperationException ex) { _status.Text = ex.Message; }
                RefreshSelection();
            };
            _reviewBasket.Click += async (_, _) => await ReviewCapturedAsync(true);
            _reviewCleanup.Click += async (_, _) => await ReviewCleanupAsync(AnalysisVerb.Review);
            AutomationProperties.SetHelpText(_reviewCleanup, "Review marked entries, or the focused real entry when there are no marks.");
            _reviewBasketActions.Click += async (_, _) => await ReviewCleanupAsync(AnalysisVerb.ReviewBasket, basket: true);
            _reviewMarked.Click += async (_, _) => await ReviewCapturedAsync(false);
            _reviewDuplicates.Click += async (_, _) => await ReviewDuplicatesAsync();
            _recountMarks.Click += async (_, _) => await RecountMarksAsync();
            // Clearing the basket also ends the open-review state, so the review buttons can be
            // offered again.
            _clearBasket.Click += (_, _) => { CancelTableRange(); _selection.ClearBasket(); _reviewingBasket = false; RefreshSelection(); };
            // Registered for the tunnel phase, so Space and Escape are handled before the list
            // processes them itself. Space toggles the mark on the focused entry.
            _list.AddHandler(KeyDownEvent, async (_, e) =>
            {
                if (e.Key == Key.Space)
                {
                    e.Handled = true;
                    ToggleMark(_focus);
                }
                else if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    CancelTableRange();
                }
            }, RoutingStrategies.Tunnel);
            // These three locals are shared by the pointer handlers below to track one shift-click
            // range drag.
            var pressed = false;
            ListBoxItem? wired = null;
            IPointer? pointer = null;
            // Hit-tests the pointer in list coordinates and extends the range to the enclosing
            // enabled ListBoxItem that has a data context.
            void select(object? sender, PointerEventArgs e)
            {
                if (_list.InputHitTest(e.GetPosition(_list)) is Visual hit
                    && hit.FindAncestorOfType<ListBoxItem>(true) is { DataContext: { } row, IsEnabled: true })
                    SelectToRow(row);
            }
            _list.AddHandler(PointerPressedEvent, (_, e) =>
            {
                // Only a shift plus left mouse press counts, and only at 38 or more list pixels
                // from the top. Presses in the top 38 pixels pass through.
                if (e.KeyModifiers != KeyModifiers.Shift || e.Pointer.Type != PointerType.Mouse
                    || e.GetCurrentPoint(_list).Properties.PointerUpdateKind != PointerUpdateKind.LeftButtonPressed
                    || e.GetCurrentPoint(_list).Position.Y >= 38) return;
                // Marking the press handled in the tunnel phase, with handledEventsToo, keeps the
                // list from applying its own shift-click selection. The press only arms the drag;
                // selection happens on release.
                e.Handled = true;
                pressed = true;
            }, RoutingStrategies.Tunnel, handledEventsToo: true);
            _list.AddHandler(PointerReleasedEvent, (_, e) =>
            {
                // The flag is consumed here, so one press leads to at most one range start.
                if (!pressed) return;
                pressed = false;
                e.Handled = true;
                // The release must be at X ≥ 0 and Y ≥ 38, over an enabled row.
                if (e.GetCurrentPoint(_list).Position is { X: >= 0, Y: >= 38 } position
                    && _list.InputHitTest(position) is Visual hit && hit.FindAncestorOfType<ListBoxItem>(true) is { DataContext: { } row, IsEnabled: true } item)
                {
                    // Any earlier row's move handler is removed first, so only one item feeds
                    // select.
                    if (wired is not null) wired.PointerMoved -= select;
                    pointer = e.Pointer;
                    // Capturing the pointer to the row keeps its PointerMoved events arriving
                    // while the pointer moves over other rows, extending the range as it goes.
                    pointer.Capture(item);
                    item.PointerMoved += select;
                    wired = item;
                    SelectToRow(row);
                }
            }, RoutingStrategies.Bubble, handledEventsToo: true);
            // Losing capture ends the drag by detaching the move handler and clearing the tracked
            // pointer and item.
            _list.PointerCaptureLost += (_, _) =>
            {
                if (wired is null) return;
                wired.PointerMoved -= select;
                pointer = null;
                wired = null;
            };
            // Ranges are configured on each attach, and also once at the end of this method.
            _list.AttachedToVisualTree += (_, _) => ConfigureIndexedRanges();
            // On detach, any drag wiring is removed and a pending table range is cancelled.
            _list.DetachedFromVisualTree += (_, _) =>
            {
                if (wired is not null)
                {
                    wired.PointerMoved -= select;
                    pointer = null;
                    wired = null;
                }
                CancelTableRange();
            };
            ConfigureIndexedRanges();
        }

        private void ToggleMark(ulong path)
        {
            // Does nothing after disposal; otherwise a pending range is cancelled before the
            // single toggle.
            if (_disposed) return;
            CancelTableRange();
            try { _selection.ToggleMark(path); }
            catch (InvalidOperationException ex) { _status.Text = ex.Message; }
            RefreshSelection();
        }

        private void RefreshSelection()
        {
            if (_disposed) return;
            // Recomputes the action and button states from _focus, _selection, _grouping,
            // _capturingMembers and _reviewingBasket. Each Offer call receives a refusal text or
            // null.
            RefreshBranchAvailability();
            UpdatePreviewButton(_previewFile, PreviewRefusal(FocusedPreviewPath, _runtimeAcquisition));
            UpdateRevealButton(_revealInPanel, PanelRevealRefusal(_services, _runtimeAcquisition, FocusedRevealPath));
            // The count is the number of marks, or 1 when nothing is marked but an entry is
            // focused. For example, 0 marks with focus 7 gives 1, and 5 marks gives 5.
            UpdateResultsButton(_openPanelResults, _services, Math.Max(_selection.Marks.Count, _focus == 0 ? 0 : 1));
            RefreshClipboardButton();
            _bindIndexedSource.IsVisible = IndexedRecordedChoice() is not null;
            ScheduleMarkVisibility();
            var needsFocus = _focus == 0 ? "Select an entry in the chart or the list first." : null;
            var needsMark = _selection.Marks.Count == 0 ? "Mark entries first." : null;
            var needsBasket = _selection.Basket.Count == 0 ? "The review basket is empty. Add entries to review first." : null;
            var reviewOpen = _reviewingBasket ? "A review is open." : null;
            Offer(_markFocused, needsFocus);
            Offer(_showCapturedFolder, needsFocus);
            // Member marking needs a grouping and no capture in progress.
            Offer(_markMembers, _grouping == null ? "Group the entries first; members are marked by group." :
                _capturingMembers ? "Group members are being marked." : null);
            Offer(_markMatches, _capturingMembers ? "Group members are being marked." :
                _actualWork.HasUnconfirmedClose ? "Closing a source could not be confirmed. Keep these observations and restart LanteZo." : null);
            Offer(_clearMarks, _selection.Marks.Count == 0 && !_capturingMembers ? "Nothing is marked." : null);
            Offer(_stageBasket, _selection.Marks.Count == 0 && _focus == 0 ? "Mark entries, or select one, first." : null);
            // An empty basket is reported before an open review.
            Offer(_reviewBasket, needsBasket ?? reviewOpen);
            Offer(_reviewCleanup, _selection.Marks.Count == 0 && _focus == 0 ? "Mark entries, or select one, first." : null);
            Offer(_reviewBasketActions, needsBasket);
            Offer(_reviewMarked, needsMark ?? reviewOpen);
            Offer(_reviewDuplicates, needsMark ?? reviewOpen);
            // This reuses the empty-basket check but shows its own wording.
            Offer(_clearBasket, needsBasket == null ? null : "The review basket is already empty.");
            // The flag is raised while checkboxes are set from the marks and lowered in finally,
            // even if setting one fails.
            _updatingMarks = true;
            try
            {
                // Only checkboxes currently in the visual tree whose Tag holds a ulong id are
                // updated.
                foreach (var check in _list.GetVisualDescendants().OfType<CheckBox>())
                    if (check.Tag is ulong id)
                        check.IsChecked = _selection.Marks.Contains(id);
            }
            finally { _updatingMarks = false; }
            UpdateCharts();
        }

        private async Task MarkMembersAsync()
        {
            // Does nothing after disposal, during another capture, when a source close is
            // unconfirmed, or without a grouping.
            if (_disposed || _capturingMembers || _actualWork.HasUnconfirmedClose || _grouping is not { } view) return;
            CancelTableRange();
            // With a focused entry and no focused or scoped group, only that entry is marked.
            if (_focus != 0 && (_groupFocus ?? _groupKey) is null)
            {
                try { _selection.MarkCaptured([_focus]); }
                catch (InvalidOperationException ex) { _status.Text = ex.Message; }
                RefreshSelection();
                return;
            }
            using var actualWork = _actualWork.Enter();
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_selectionLifetime.Token);
            // The source is published so other code can cancel the capture. The flag makes
            // RefreshSelection disable the related buttons while the capture runs.
            _memberCaptureCancel = cancel;
            _capturingMembers = true;
            var key = _groupFocus ?? _groupKey!;
            _status.Text = "Capturing this group's observed members…";
            RefreshSelection();
            try
            {
                // At most 100,000 members are requested. ConfigureAwait(true) resumes on the
                // captured context, so the fields and status text below are touched there.
                var result = await view.CaptureMembersAsync(key, 100_000, cancel.Token).ConfigureAwait(true);
                // A cancellation that lands after the result arrives still discards the result, so
                // nothing is added.
                cancel.Token.ThrowIfCancellationRequested();
                if (_disposed) return;
                var current = _source.Descriptor.Identity;
                // A result is applied only when its session, epoch and revision all match the
                // current source identity; otherwise it goes to the error path below.
                if (result.SessionId != current.SessionId || result.Epoch != current.Epoch
                    || result.Revision != current.Revision)
                    throw new InvalidOperationException("The captured group belongs to another observation revision.");
                _selection.MarkCaptured(result.NodeIds);
                _status.Text = $"Captured {result.NodeIds.Length:N0} real group members. Existing marks are retained.";
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                if (!_disposed) _status.Text = "Member capture canceled. No captured members were added.";
            }
            catch (Exception ex) when (Expected(ex))
            {
                RememberViewCloseFailure(ex);
                if (!_disposed) _status.Text = $"Member capture was not applied. {AnalysisNames.Display(ex.Message, 500)}";
            }
            finally { _capturingMembers = false; if (ReferenceEquals(_memberCaptureCancel, cancel)) _memberCaptureCancel = null; RefreshSelection(); }
        }

        private async Task MarkMatchingFilesAsync()
        {
            // Unlike member marking, no grouping is required; matches come from the grouping if
            // present, otherwise from the explorer.
            if (_disposed || _capturingMembers || _actualWork.HasUnconfirmedClose) return;
            CancelTableRange();
            using var actualWork = _actualWork.Enter();
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(_selectionLifetime.Token);
            _memberCaptureCancel = cancel;
            _capturingMembers = true;
            // Grouping, explorer, group key and scope are copied before the await, so the capture
            // uses the scope displayed when it started. Focus plays no part.
            var view = _grouping;
            var explorer = _explorer;
            var key = _groupKey;
            var scope = _scope;
            _status.Text = "Capturing matching files in this displayed scope and revision…";
            RefreshSelection();
            try
            {
                var result = view != null
                    ? await view.CaptureMatchingFilesAsync(key!, 100_000, cancel.Token).ConfigureAwait(true)
                    : await explorer.CaptureMatchingFilesAsync(scope, 100_000, cancel.Token).ConfigureAwait(true);
                // As in member capture, a late cancellation discards the result, and a revision
                // mismatch rejects it.
                cancel.Token.ThrowIfCancellationRequested();
                if (_disposed) return;
                var current = _source.Descriptor.Identity;
                if (result.SessionId != current.SessionId || result.Epoch != current.Epoch
                    || result.Revision != current.Revision)
                    throw new InvalidOperationException("These captured matches belong to another observation revision.");
                _selection.MarkCaptured(result.NodeIds);
                _status.Text = $"Marked {result.NodeIds.Length:N0} matching file paths from this captured scope. Existing marks are retained; future entries are not selected.";
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                if (!_disposed) _status.Text = "Matching-file capture canceled. No captured matches were added.";
            }
            catch (Exception ex) when (Expected(ex))
            {
                RememberViewCloseFailure(ex);
                if (!_disposed) _status.Text = $"Matching-file capture was not applied. {AnalysisNames.Display(ex.Message, 500)}";
            }
            finally { _capturingMembers = false; if (ReferenceEquals(_memberCaptureCancel, cancel)) _memberCaptureCancel = null; RefreshSelection(); }
        }

        private void RefreshListShares(IEnumerable<AnalysisTreeItem> rows, bool wholeLevel,
            IEnumerable<AnalysisTreeItem> buckets, UInt128? levelTotal)
        {
            // With a whole level, shares are computed once over the rows together with the buckets
            // and looked up by key. Otherwise no shares are stored, and the level total is kept so
            // ListShare can compute each share on demand.
            var items = rows.ToArray();
            _listShares = wholeLevel ? DiskSpaceViewModel.Shares([.. items, .. buckets])
                : ImmutableDictionary<string, int>.Empty;
            _listLevelTotal = wholeLevel ? null : levelTotal;
            RefreshIndexedSortHeaders();
        }

        private int? ListShare(AnalysisTreeItem item)
        {
            // A precomputed share is used when present.
            if (_listShares.TryGetValue(item.Key, out var share)) return share;
            // Otherwise the share is in thousandths of the level total, rounded half up and capped
            // at 1000. Example: value 1, total 3 gives (1000 + 1) / 3 = 333. It is null without a
            // positive total or when the item has no amount.
            if (_listLevelTotal is {} total && total > 0 && DiskSpaceViewModel.HasAmount(item))
                return (int)UInt128.Min(1000, ((item.Value * 1000) + (total / 2)) / total);
            return null;
        }

        /// <summary>
        /// A bucket's share is appended only when one was precomputed for the whole level.
        /// </summary>
        private string BucketCaption(string title, string amount, AnalysisTreeItem bucket) =>
            title + " · " + amount + (_listShares.TryGetValue(bucket.Key, out var share)
                ? " · " + DiskSpaceViewModel.ShareText(share) : "");

        private Control IndexedTableHeader()
        {
            // Column 0 stays empty; buttons are built for columns 1 to 6.
            var grid = new RankedColumns(true) { Margin = new Thickness(8, 3, 24, 3) };
            _measureHeading.Text = DiskSpaceViewModel.MeasureHeading(_explorer.Metric);
            string[] texts = ["", "Name", "Measure", "% of parent", "File size", "Files", "State"];
            // The array runs parallel to texts. "Measure" and "% of parent" both map to
            // LargestFirst, and index 0 is null and never read.
            var sort = new[] { (AnalysisHierarchySort?)null, AnalysisHierarchySort.Name, AnalysisHierarchySort.LargestFirst,
                AnalysisHierarchySort.LargestFirst, AnalysisHierarchySort.FileSize, AnalysisHierarchySort.Items,
                AnalysisHierarchySort.State };
            for (var index = 1; index < texts.Length; index++)
            {
                var rightAligned = index is >= 2 and <= 5;
                // The Measure column reuses _measureHeading, so its title can follow the current
                // metric.
                var label = index == 2 ? _measureHeading : new TextBlock { Text = texts[index], FontWeight = FontWeight.SemiBold };
                label.TextAlignment = rightAligned ? TextAlignment.Right : TextAlignment.Left;
                var order = sort[index]!.Value;
                var button = new Button { Content = label, Padding = new Thickness(), MinHeight = 0, MinWidth = 0,
                    Background = Brushes.Transparent, BorderThickness = new Thickness(), HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = rightAligned ? HorizontalAlignment.Right : HorizontalAlignment.Left };
                ToolTip.SetTip(button, new RichTip($"Order by {texts[index]}", null, "Click again to reverse the order."));
                button.Click += (_, _) => SortIndexedBy(order);
                // Each header is kept with its order, button, label and base text for
                // RefreshIndexedSortHeaders.
                _indexedSortHeaders.Add((order, button, label, texts[index]));
                Grid.SetColumn(button, index);
                grid.Children.Add(button);
            }
            AutomationProperties.SetName(grid, "Indexed table columns");
            RefreshIndexedSortHeaders();
            return grid;
        }

        private void SortIndexedBy(AnalysisHierarchySort order)
        {
            // Returns while a change is being published, so a header click cannot re-enter a sort
            // update.
            if (_disposed || _publishing) return;
            // Clicking the active order again only flips the direction. Because two headers share
            // LargestFirst, clicking "% of parent" after "Measure" also flips the direction.
            if (_sort.SelectedIndex == (int)order)
            {
                _descending.IsChecked = !(_descending.IsChecked ?? false);
                return;
            }
            _publishing = true;
            // A new order starts descending, except Name, which starts ascending. The direction is
            // set under _publishing before the selector index changes.
            try { _descending.IsChecked = order != AnalysisHierarchySort.Name; } finally { _publishing = false; }
            // This relies on the selector's item indices matching the enum values.
            _sort.SelectedIndex = (int)order;
        }

        private void RefreshIndexedSortHeaders()
        {
            // The grouping's metric is used when grouped, otherwise the explorer's.
            var metric = _grouping?.Metric ?? _explorer.Metric;
            foreach (var header in _indexedSortHeaders)
            {
                var title = header.Text == "Measure" ? DiskSpaceViewModel.MeasureHeading(metric) : header.Text;
                var selected = _sort.SelectedIndex == (int)header.Order;
                var direction = _descending.IsChecked == true;
                // The active column gets ▼ for descending or ▲ for ascending; both LargestFirst
                // columns show the arrow together.
                var text = title + (selected ? (direction ? " ▼" : " ▲") : "");
                // The label is rewritten only when its text changes.
                if (header.Label.Text != text) header.Label.Text = text;
                AutomationProperties.SetName(header.Button, "Order by " + title + (selected
                    ? (direction ? ", now descending" : ", now ascending") : ""));
            }
        }
    }
}
