/*
 * Runs the indexed exploration view of the disk space window, which browses a private index of
 * captured metadata. Navigation goes through NavigateAsync, and each published explorer result
 * reaches Publish, which fills the list, charts, breadcrumbs, coverage text and bucket buttons.
 * Buttons then sets command availability from the same shared fields: _scope, _offset, _past,
 * _future, _pageOffsets and _focus. When _grouping is set, history, publishing and button state go
 * to the group counterparts instead. Keyboard commands are resolved through the owning window and
 * sent to the same navigation, inspection and cleanup methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Animation;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Core.Commands;
using LanteZo.Core.Diagnostics;

namespace LanteZo.App.Views;

public partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        /// <summary>
        /// Starts as an already completed task, so awaiting it before any close has begun returns
        /// at once.
        /// </summary>
        internal Task CloseCompletion { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// The back or forward button's effective enablement gates the command. True means history
        /// navigation was started fire-and-forget, not that it finished.
        /// </summary>
        public bool TryNavigateHistory(bool forward)
        {
            if (!(forward ? _forward : _back).IsEffectivelyEnabled) return false;
            _ = HistoryAsync(forward);
            return true;
        }

        private async Task HistoryAsync(bool forward)
        {
            // Grouped views keep their own history, so the scope stacks below are left untouched.
            if (_grouping is not null)
            {
                await GroupHistoryAsync(forward);
                return;
            }
            var stack = forward ? _future : _past;
            if (stack.Count == 0) return;
            var target = stack[^1];
            // The stack count and the position being left are captured now, because both can
            // change while the navigation is awaited.
            var count = stack.Count;
            var previous = (_scope, _offset, _explorer.GeometrySkipped);
            await NavigateAsync(target.Scope, target.Offset, false, geometrySkipped: target.Skipped, onPublished: () =>
                {
                    // The target is popped only if the stack still has the same count and top when
                    // the result publishes, so a racing history change cannot lose the wrong
                    // entry. For example, with _past [A, B] at C, going back shows B, leaves _past
                    // as [A] and pushes C onto _future.
                    if (stack.Count == count && stack[^1] == target)
                    {
                        stack.RemoveAt(stack.Count - 1);
                        Push(forward ? _past : _future, previous);
                    }
                });
        }

        private async Task NextPageAsync()
        {
            // Folder mode reads the shown page's children and group mode reads the group page.
            // Null means there is no further page.
            ulong? next = _grouping is null
                ? _shownPage?.Children is { HasMore: true } page ? page.NextOffset : null
                : _groupPage?.HasMore == true ? _groupPage.NextOffset : null;
            if (next is not { } offset) return;
            var previous = _offset;
            // The previous offset is recorded only after navigation succeeds, and the stack keeps
            // at most 128 offsets by dropping the oldest.
            if (await NavigateAsync(_scope, offset, false))
            {
                if (_pageOffsets.Count == 128) _pageOffsets.RemoveAt(0);
                _pageOffsets.Add(previous);
                Buttons();
            }
        }

        private async Task PreviousPageAsync()
        {
            if (_offset == 0) return;
            // With an empty offset stack but a nonzero offset, for example after more than 128
            // forward pages, this falls back to the first page.
            var offset = _pageOffsets.Count > 0 ? _pageOffsets[^1] : 0UL;
            if (await NavigateAsync(_scope, offset, false))
            {
                // Popped only after success, so a failed navigation leaves the stack as it was for
                // a retry.
                if (_pageOffsets.Count > 0) _pageOffsets.RemoveAt(_pageOffsets.Count - 1);
                Buttons();
            }
        }

        /// <summary>
        /// Builds a headline and a " · "-joined detail line. The paths argument equal to "files"
        /// switches the count label from reference paths to files.
        /// </summary>
        private static (string Primary, string Detail) PlainReading(AnalysisTotals totals, AnalysisLogicalTotals logical, AnalysisMetric metric,
            string paths, bool unknown)
        {
            static string Count(ulong count, string one, string many) =>
                count.ToString("N0", CultureInfo.CurrentCulture) + " " + (count == 1 ? one : many);

            var area = AnalysisGroupedChart.Area(totals, metric);
            // && binds tighter than ||, so unverified identities count only for the on-disk
            // metric. Either way, the measure is unknown only when the area is zero.
            bool unknownMeasure = area == 0 &&
                (totals.Missing.Count > 0 || metric == AnalysisMetric.OnDisk && totals.IdentityUnverified > 0);
            // Checked in this order: incompatible allocation basis, unknown measure, file count,
            // then a byte size with its measure noun.
            string primary =
                !totals.CompatibleBasis ? "No combined size on disk: the locations measure allocation differently" :
                unknownMeasure ? metric == AnalysisMetric.Files ? "File count unknown" : "Size unknown" :
                metric == AnalysisMetric.Files ? Count((ulong)area, "file", "files") :
                $"{DiskSpaceViewModel.Bytes(area)} {DiskSpaceViewModel.MeasureNoun(metric)}";
            var parts = new List<string>();
            // The detail skips whichever figure the headline already shows. Files omits the count,
            // FileSize omits the logical byte total, and OnDisk lists both.
            if (metric != AnalysisMetric.Files)
                parts.Add(paths == "files" ? Count(logical.Files, "file", "files") : Count(logical.Files, "reference path", "reference paths"));
            if (metric != AnalysisMetric.FileSize)
                parts.Add($"{DiskSpaceViewModel.Bytes(logical.KnownBytes)} {DiskSpaceViewModel.MeasureNoun(AnalysisMetric.FileSize)}");
            // Not repeated when the headline already says the size or count is unknown.
            if (!unknownMeasure && (unknown || logical.UnknownFiles > 0))
                parts.Add("some sizes unknown");
            return (primary, string.Join(" · ", parts));
        }

        /// <summary>
        /// The same test as unknownMeasure in PlainReading, but without requiring a zero area.
        /// </summary>
        private static bool MeasureUnknown(AnalysisTotals totals, AnalysisMetric metric) =>
            totals.Missing.Count > 0 || metric == AnalysisMetric.OnDisk && totals.IdentityUnverified > 0;

        private void Publish(AnalysisDatasetExplorer explorer)
        {
            _explorer = explorer;
            RefreshIndexedSortHeaders();
            RefreshDraftMarker();
            _exploreGroup.IsVisible = _grouping is not null;
            _exploreFolder.IsVisible = _grouping is null;
            _groupEvidence.IsVisible = _grouping is not null;
            if (_grouping is not null && _groupPage is { } grouped)
            {
                // Grouped results are published by PublishGroup, and none of the folder controls
                // below are touched.
                PublishGroup(_grouping, grouped);
                return;
            }
            (_firstCharges.IsEnabled, _moreCharges.IsEnabled, _groupCharges.IsEnabled) = (false, false, false);
            // Without a page, only the headers, draft marker and panel visibility change.
            if (explorer.Page is not { } page) return;
            _shownPage = page;
            _shownChart = explorer.Chart;
            _shownInspection = null;
            SetClipboardInspection(null);
            // Keyboard focus is sampled before ItemsSource is replaced, so it can be given back to
            // the list afterwards.
            bool hadFocus = _list.IsKeyboardFocusWithin;
            // _publishing is true only while the rows and selection are swapped, and the finally
            // clears it even if an assignment throws.
            _publishing = true;
            var visibleRows = page.Children.Rows.Cast<object>().Select(DisplayItem).OfType<AnalysisTreeItem>();
            // True only when this page holds every child: it starts at offset 0 and reports no
            // more rows.
            bool completeRootEnumeration = page.Children.Offset == 0 && !page.Children.HasMore;
            var visibleBuckets = page.Buckets.Select(bucket => AnalysisIndexedChart.Bucket(bucket, explorer.Metric));
            // The scope area is null when the page has no scope totals.
            RefreshListShares(visibleRows, completeRootEnumeration, visibleBuckets, page.Scope?.Totals is { } scopeTotal ? AnalysisGroupedChart.Area(scopeTotal, explorer.Metric) : null);
            // Reselects the row whose path id equals _focus, or clears the selection when that row
            // is not on this page.
            try { _list.ItemsSource = page.Children.Rows; _list.SelectedItem = page.Children.Rows.FirstOrDefault(row => row.Path.Id == _focus); }
            finally { _publishing = false; }
            if (hadFocus) _list.Focus();
            var total = page.Scope?.Totals ?? explorer.Totals;
            var logical = page.Scope?.Logical ?? explorer.LogicalTotals;
            // A scoped page is uncertain if it has unmeasured evidence, an incomplete namespace or
            // an unknown measure. Without a scope, only the overall totals are tested.
            var observationUnknown = page.Scope is { } observed
                ? observed.HasUnmeasuredEvidence || observed.NamespaceIncomplete || MeasureUnknown(observed.Totals, explorer.Metric)
                : MeasureUnknown(total, explorer.Metric);
            var reading = PlainReading(total, logical, explorer.Metric, "files", observationUnknown);
            var (primary, detail) = reading;
            if (total.IdentityUnverified > 0)
                detail += " · " + DiskSpaceViewModel.IdentityNote(total.IdentityUnverified, explorer.Metric);
            // Falls back to the single root's label, or to "All locations" when there are several
            // roots.
            string scopeName = page.Scope?.Path.Name ?? (explorer.Descriptor.Roots.Length == 1 ? explorer.Descriptor.Roots[0].Label : "All locations");
            UpdateIndexedReading(page.GeometrySkipped == 0 ? scopeName : "Other small items · " + scopeName, primary, detail,
                explorer.Descriptor.Coverage, explorer.Descriptor.Freshness, explorer.Filter?.Request.UnknownOnly == true);
            // Uses checked addition, so an overflowing sum throws instead of wrapping.
            ulong missing = total.Missing.Values.Aggregate(0UL, (sum, count) => checked(sum + count));
            // Clears only the loading or rebuild messages, so any other status text stays visible.
            if (_status.Text is "Loading captured entries…" || _status.Text == _rebuildStatus) _status.Text = "";
            _coverageLine.Text = CoverageHeadline(explorer.Descriptor.Coverage, explorer.Descriptor.Freshness, false) + ".";
            if (explorer.Filter is { } filter)
                _coverageLine.Text += $" {filter.DefinitePaths:N0} definite matches; {filter.UnknownPaths:N0} uncertain results.";
            _coverageDetail = $"Missing measurements: {missing:N0}.{(explorer.Chart?.DetailLimited == true ? " Small chart items are summarized; use the table for every entry." : "")} This result uses a private index of captured metadata.";
            if (explorer.Filter?.Request.UnknownOnly == true) _coverageLine.Text += " Showing uncertain filter results.";
            if (explorer.Filter?.Request.PanelFilter is not null) _coverageLine.Text += " Panel filter applied to results.";
            int exclusionRules = AnalysisFolderExclusions.RuleCount(explorer.Descriptor.Policy);
            if (exclusionRules != 0)
                _coverageLine.Text += $" Folder exclusion rules: {exclusionRules:N0}. Folders skipped: {explorer.Descriptor.BoundaryTotals.GetValueOrDefault(AnalysisBoundaryKind.FolderExclusion):N0}.";
            // Entries are 1-based, from Offset + 1 to NextOffset. For example, offset 0,
            // NextOffset 100 and total 250 read "Entries 1–100 of 250".
            _range.Text = page.Children.Total == 0 ? "No entries"
                : $"Entries {page.Children.Offset + 1:N0}–{page.Children.NextOffset:N0} of {page.Children.Total:N0}";
            // Sorts not named here, including the metric sort, are labelled with the metric's
            // heading.
            _range.Text += $" · {page.Sort switch { AnalysisHierarchySort.AllocatedBytes => "File size", AnalysisHierarchySort.Files => "Files", AnalysisHierarchySort.Name => "Name", AnalysisHierarchySort.State => "State", _ => DiskSpaceViewModel.MeasureHeading(explorer.Metric) }}{(page.Descending ? " · Descending" : " · Ascending")}";
            _breadcrumbs.Children.Clear();
            // Navigation history is recorded only when the current scope is not already the root.
            _breadcrumbs.Children.Add(ActionButton("All locations", () => _ = NavigateAsync(0, record: _scope != 0), "Explore captured locations."));
            if (!page.AncestorsComplete) _breadcrumbs.Children.Add(new TextBlock { Text = "…" });
            // The current scope is appended after its ancestors. Each crumb navigates with
            // geometrySkipped 0, which leaves the Other small items subset.
            foreach (var ancestor in page.Ancestors.AddRange(page.Scope is null ? Array.Empty<AnalysisPathMetadata>() : new[] { page.Scope.Path }))
                _breadcrumbs.Children.Add(ActionButton(AnalysisNames.DisplayName(ancestor, 80), () =>
                    _ = NavigateAsync(ancestor.Id, geometrySkipped: 0), "Explore this captured directory."));
            if (page.GeometrySkipped != 0)
            {
                _breadcrumbs.Children.Add(new TextBlock { Text = "Other small items", TextWrapping = TextWrapping.Wrap });
                // Prepended after all other coverage text has been assembled, so it leads the
                // line.
                _coverageLine.Text = "Exact Other subset. " + _coverageLine.Text;
                _range.Text += " · exact geometry subset";
            }
            AppendPersistenceNotice();
            _details.Text = "Choose a table entry or chart item to inspect its captured metadata. Related evidence is paged.";
            _inspectorStatus.Text = "No entry selected.";
            _buckets.Children.Clear();
            // Adds one inspect button for each non-file bucket: shared hard-linked files or
            // directory allocation.
            foreach (var bucket in page.Buckets)
            {
                var bucketItem = AnalysisIndexedChart.Bucket(bucket, explorer.Metric);
                string title = bucket.Kind == AnalysisHierarchyBucketKind.HardLinkShared ? "Shared hard-linked files" : "Directory allocation";
                string value = DiskSpaceViewModel.ValueText(bucketItem, explorer.Metric, false);
                var preview = ActionButton(BucketCaption(title, value, bucketItem), () => OpenDetails(bucket),
                    "Inspect this non-file accounting bucket and its exact measurements.");
                AutomationProperties.SetName(preview, "Inspect " + title);
                _buckets.Children.Add(preview);
            }
            // Evidence buttons get a reason text that depends on whether an entry is focused.
            foreach (var button in _evidence) Offer(button, _focus == 0 ? "Select an entry in the chart or the list first." : "The selected entry's details are being read.");
            UpdateCharts();
            Buttons();
            // Re-reads the focused entry's details, because the inspection was cleared above.
            if (_focus != 0) _ = InspectAsync(_focus);
        }

        private void Buttons()
        {
            // Persistence and selection state are refreshed first, for both folder and grouped
            // mode.
            RefreshIndexedPersistence();
            RefreshSelection();
            if (_grouping is not null)
            {
                GroupButtons();
                return;
            }
            Offer(_previous, _offset <= 0 ? "This is the first page of entries." : null);
            Offer(_next, _shownPage?.Children.HasMore == true ? null : "This is the last page of entries.");
            // The parent command exists only below the root or inside the Other small items
            // subset.
            _parent.IsEnabled = _parent.IsVisible = _scope != 0 || _explorer.GeometrySkipped != 0;
            Offer(_back, _past.Count > 0 ? null : "There is no earlier scope to return to.");
            Offer(_forward, _future.Count > 0 ? null : "There is no later scope to return to.");
            // Back and forward are hidden together until either history stack has an entry.
            _back.IsVisible = _forward.IsVisible = _past.Count != 0 || _future.Count != 0;
        }

        private void UpdateCharts()
        {
            // Chart mode 0 shows the treemap and mode 1 the sunburst. Mode 2 hides both and the
            // legend.
            _treemap.IsVisible = _chartMode.SelectedIndex == 0;
            _sunburst.IsVisible = _chartMode.SelectedIndex == 1;
            _legend.IsVisible = _chartMode.SelectedIndex != 2;
            if ((_grouping is null ? (IAnalysisChartData)_shownChart : _groupPage?.Chart) is not { } chartData) return;
            string scope = _grouping is null ? _shownChart.Scope : _groupPage!.Chart.Scope;
            // The focus key comes from the explicit chart focus first. With no focused entry, the
            // group focus is used. Otherwise it is the selected grouped item's key when that item
            // matches the focus, or else the tree key of the focused path.
            string focus = _chartFocusKey ??
                (_focus == 0 ? _groupFocus
                    : _grouping is not null && _selectedGroupedItem?.NodeId == _focus ? _selectedGroupedItem.Key : AnalysisTree.Key(_focus));
            // Clamped to 0–2, so an unselected color box (-1) maps to the first dimension.
            var dimension = (AnalysisColorDimension)Math.Clamp(_color.SelectedIndex, 0, 2);
            _legend.SetView(dimension, chartData.ObservedUtc);
            _treemap.SetView(chartData, scope, focus, _selection.Marks, dimension);
            _sunburst.SetView(chartData, scope, focus, _selection.Marks, dimension);
        }

        /// <summary>
        /// Keeps the latest inspection task in _inspecting, replacing any earlier one.
        /// </summary>
        internal Task InspectAsync(ulong path, ulong alias = 0, ulong fact = 0, ulong issue = 0) => _inspecting = ShowSelectedAsync(path, alias, fact, issue);

        private Task EvidenceAsync(int action)
        {
            var inspection = _shownInspection;
            if (inspection is null || _focus == 0) return Task.CompletedTask;
            // Even actions restart a section at offset 0 and odd actions move it to its next
            // offset: 0–1 aliases, 2–3 facts, 4–5 issues. The other sections keep their current
            // offsets. For example, action 3 keeps the alias and issue offsets and advances facts.
            ulong alias = action switch { 0 => 0, 1 => inspection.Aliases.NextOffset, _ => inspection.Aliases.Offset };
            ulong fact = action switch { 2 => 0, 3 => inspection.Facts.NextOffset, _ => inspection.Facts.Offset };
            ulong issue = action switch { 4 => 0, 5 => inspection.Issues.NextOffset, _ => inspection.Issues.Offset };
            return InspectAsync(_focus, alias, fact, issue);
        }

        public void HandleKeys(KeyEventArgs args)
        {
            if (_disposed || args.Handled) return;
            // While dialogs are open, only the review-cancel command acts. Every other key is left
            // unhandled.
            if (_window._dialogs.IsOpen)
            {
                if (_window.ResolveAnalysisKey(args, CommandContext.DiskSpaceReview) == "diskSpace.reviewCancel")
                {
                    _window._dialogs.CancelAll(); args.Handled = true;
                }
                return;
            }
            string command = _window.ResolveAnalysisKey(args, CommandContext.DiskSpaceDrill);
            // The filter command is checked before the text box test, so it works even while
            // typing.
            if (command == "diskSpace.filter")
            {
                _query.Focus(); args.Handled = true; return;
            }
            // Any other command is not intercepted while a text box has focus, so typing goes
            // through.
            if (_window.FocusManager?.GetFocusedElement() is TextBox) return;
            if (CleanupVerb(command) is { } cleanupVerb)
            {
                _ = ReviewCleanupAsync(cleanupVerb); args.Handled = true; return;
            }
            bool collection = _list.IsKeyboardFocusWithin || _treemap.IsKeyboardFocusWithin || _sunburst.IsKeyboardFocusWithin;
            bool handled = true;
            switch (command)
            {
                case "diskSpace.back": _ = HistoryAsync(false); break;
                case "diskSpace.forward": _ = HistoryAsync(true); break;
                case "diskSpace.parent": _ = ParentAsync(); break;
                case "diskSpace.preview": _ = PreviewFocusedAsync(); break;
                // Marking needs focus in the list or a chart, and not on a checkbox.
                case "diskSpace.mark" when collection && _window.FocusManager?.GetFocusedElement() is not CheckBox:
                    if (_focus != 0) ToggleMark(_focus); break;
                case "diskSpace.enter" when _list.IsKeyboardFocusWithin:
                    OpenEntry(); break;
                // In grouped charts, Enter uses the focused key. Without one, it falls back to the
                // first child of the chart's scope.
                case "diskSpace.enter" when _grouping is not null && (_treemap.IsKeyboardFocusWithin || _sunburst.IsKeyboardFocusWithin) && _groupPage is { } groupPage:
                    var key = (_focus == 0 ? _groupFocus : AnalysisTree.Key(_focus))
                        ?? groupPage.Chart.ChildrenOf(groupPage.Chart.Scope).FirstOrDefault()?.Key;
                    if (key is not null) ActivateGroupChart(key, true, false);
                    break;
                // Unrecognized commands are reported as unhandled.
                default: handled = false; break;
            }
            args.Handled = handled;
        }

        private static void Push(List<(ulong, ulong, int)> history, (ulong, ulong, int) value)
        {
            // History is capped at 128 entries, with the oldest dropped first.
            if (history.Count == 128) history.RemoveAt(0);
            history.Add(value);
        }

        private static bool Expected(Exception error) => IndexedExpectedError(error);

        private void RememberViewCloseFailure(Exception error)
        {
            // Every close failure is recorded as unconfirmed. The window is told as well only when
            // the error contains AnalysisCloseUnconfirmedException.
            _actualWork.RecordUnconfirmedClose(error);
            if (AnalysisCloseUnconfirmedException.IsPresent(error)) _window.RecordIndexedCloseFailure(error);
        }
    }
}
