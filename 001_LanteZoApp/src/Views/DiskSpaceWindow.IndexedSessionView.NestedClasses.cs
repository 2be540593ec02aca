/*
 * Helper objects for IndexedSessionView hold the state that one event handler or async callback
 * needs and send the result back to the owning view. The largest, CapturedEntriesReview, shows a
 * fixed array of captured ids one page at a time, reading each path from the owner's source. It
 * checks each id against the owner's current basket or marks and lets the user inspect or drop an
 * entry. The smaller holders carry one value, such as a sort order, row id, unread item, metric or
 * cancellation source, and call into the owner with it. BindIndexedSourceAsync binds the recorded
 * source through the window with the bind button disabled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;
using LanteZo.Core.Commands;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class IndexedSessionView
        : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {

        /// <summary>
        /// Dialog state for reviewing captured ids, filled through public fields by its creator.
        /// The captured array never changes, so rows whose id has left the current set are
        /// relabelled rather than removed, and page offsets stay aligned with it.
        /// </summary>
        internal sealed class CapturedEntriesReview
        {
            /// <summary>
            /// With 300 captured ids, pages start at 0, 128 and 256, and the last page holds 44
            /// rows.
            /// </summary>
            private const int PageSize = 128;

            public DialogCloser closer = null!;
            public bool loading;
            public int offset;
            public ulong[] captured = [];
            public ListBox list = null!;
            /// <summary>
            /// True reviews the basket and false the marks; this picks both the set that CurrentIds
            /// reads and the removal action.
            /// </summary>
            public bool basket;
            public IndexedSessionView owner = null!;
            /// <summary>
            /// Checked together with owner._disposed after every await, so a closed dialog or a
            /// disposed owner is never written to.
            /// </summary>
            public bool closed;
            public CancellationToken reviewToken;
            public TextBlock label = null!;
            public Button previous = null!;
            public Button next = null!;
            public Button inspect = null!;
            public Button remove = null!;

            internal void List_SelectionChanged(object? sender, SelectionChangedEventArgs e)
            {
                UpdateButtons();
            }

            internal void CloseLater()
            {
                // Queues the close on the UI thread instead of closing inside the current call.
                Dispatcher.UIThread.Post(() => closer.Close(null));
            }

            internal async void Previous_Click(object? sender, RoutedEventArgs e)
            {
                // Clicks during a load are ignored; Math.Max clamps the start, so offset 128 goes
                // back to 0.
                if (!loading && offset != 0)
                    await LoadPageAsync(Math.Max(0, offset - PageSize));
            }

            internal async void Next_Click(object? sender, RoutedEventArgs e)
            {
                // Moves on only if ids remain past this page: at offset 256 with 300 ids, 384 is
                // not below 300, so nothing loads.
                if (!loading && offset + PageSize < captured.Length)
                    await LoadPageAsync(offset + PageSize);
            }

            internal void Remove_Click(object? sender, RoutedEventArgs e)
            {
                // Entries already gone from the current set are ignored, which matters for marks
                // because ToggleMark on a missing id would add it back.
                if (list.SelectedItem is not BasketEntry entry || !CurrentIds().Contains(entry.Id)) return;
                if (basket)
                {
                    owner._selection.RemoveFromBasket(entry.Id);
                }
                else
                {
                    owner.CancelTableRange();
                    owner._selection.ToggleMark(entry.Id);
                }
                // The row keeps its place and only gains the removed suffix, so the page still
                // lines up with captured.
                BasketEntry replacement = entry with { Label = entry.Label + RemovedSuffix() };
                // A new array with the relabelled row is assigned, and the replacement is selected
                // again so UpdateButtons sees it is no longer removable.
                list.ItemsSource = list.Items.OfType<BasketEntry>()
                    .Select(row => row.Id == entry.Id ? replacement : row)
                    .ToArray();
                list.SelectedItem = replacement;
                owner.RefreshSelection();
                UpdateLabel();
                UpdateButtons();
            }

            internal void Inspect_Click(object? sender, RoutedEventArgs e)
            {
                if (list.SelectedItem is not BasketEntry entry) return;
                // The dialog closes first, then the owner's inspection fields are set and its
                // group selection and focus are cleared before InspectAsync starts without being
                // awaited.
                closer.Close(null);
                owner._basketInspection = entry.Id;
                owner._referenceInspectionLabel = basket ? "basket" : "marked";
                owner._selectedGroupedItem = null;
                owner._groupFocus = null;
                owner.InspectAsync(entry.Id, 0, 0, 0);
            }

            internal async Task LoadPageAsync(int requestedOffset)
            {
                if (closed || owner._disposed) return;
                // The work scope is held for the whole load, including every path read.
                using var work = owner._actualWork.Enter();
                loading = true;
                // All four buttons stay disabled while the page loads; the finally block restores
                // them through UpdateButtons.
                previous.IsEnabled = next.IsEnabled = inspect.IsEnabled = remove.IsEnabled = false;
                try
                {
                    try
                    {
                        List<BasketEntry> rows = [];
                        // Paths are read one at a time; from offset 256 with 300 ids, i runs from
                        // 256 to 299.
                        for (int i = requestedOffset; i < Math.Min(captured.Length, requestedOffset + PageSize); i++)
                        {
                            // Returning here leaves offset and the list untouched, while finally
                            // still clears loading.
                            if (closed || owner._disposed) return;
                            AnalysisPathMetadata path = await owner._source.ReadPathAsync(captured[i], reviewToken);
                            rows.Add(new BasketEntry(path.Id,
                                AnalysisNames.DisplayName(path, 256)
                                + " · captured location " + AnalysisNames.Display(path.RootId, 64, false)
                                + " · entry " + path.Id.ToString()
                                + (CurrentIds().Contains(path.Id) ? "" : RemovedSuffix())));
                        }
                        if (closed || owner._disposed) return;
                        // Offset and rows are committed only after the whole page has been read,
                        // so a failed read keeps the previous page and offset.
                        offset = requestedOffset;
                        list.ItemsSource = rows;
                        UpdateLabel();
                    }
                    catch (Exception ex) when (Expected(ex))
                    {
                        owner.RememberViewCloseFailure(ex);
                        if (!closed && !owner._disposed)
                            label.Text = "This page is unavailable. " + AnalysisNames.Display(ex.Message, 500, false);
                    }
                }
                finally
                {
                    loading = false;
                    if (!closed && !owner._disposed) UpdateButtons();
                }
            }

            internal ImmutableHashSet<ulong> CurrentIds() =>
                basket ? owner._selection.Basket : owner._selection.Marks;

            internal string RemovedSuffix() =>
                basket ? " · removed from basket" : " · no longer marked";

            internal void UpdateLabel()
            {
                // At offset 128 with 128 rows and 300 ids this reads "Captured entries 129–256 of
                // 300.", followed by the live size of the current set.
                label.Text = $"Captured entries {offset + 1:N0}–{offset + list.ItemCount:N0} of {captured.Length:N0}. "
                    + (basket ? $"Current basket: {CurrentIds().Count:N0}." : $"Currently marked: {CurrentIds().Count:N0}.");
            }

            internal void UpdateButtons()
            {
                previous.IsEnabled = !loading && offset != 0;
                // Enabled when captured holds ids beyond the rows now shown.
                next.IsEnabled = !loading && offset + list.ItemCount < captured.Length;
                inspect.IsEnabled = !loading && list.SelectedItem is BasketEntry;
                // Remove needs a selected row whose id is still in the current set.
                remove.IsEnabled = !loading && list.SelectedItem is BasketEntry entry && CurrentIds().Contains(entry.Id);
            }
        }

        internal sealed class SortChoice
        {
            public AnalysisHierarchySort order;
            public IndexedSessionView owner = null!;

            internal void Click(object? sender, RoutedEventArgs e)
            {
                owner.SortIndexedBy(order);
            }
        }

        /// <summary>
        /// Holds one ranked row's id and grid; AddCell skips null text, leaving that column empty,
        /// and right-aligns the rest.
        /// </summary>
        internal sealed class RankedRow
        {
            public IndexedSessionView owner = null!;
            public ulong id;
            public RankedColumns grid = null!;

            internal void AddCell(string? text, int column)
            {
                if (text is null) return;
                TextBlock cell = new()
                {
                    Text = KeepMeasurementUnits(text),
                    TextAlignment = TextAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
            }
        }

        internal sealed class RankedRowCheck
        {
            public RankedRow row = null!;
            public CheckBox check = null!;

            internal void Check_Click(object? sender, RoutedEventArgs e)
            {
                // Nothing happens while the owner's _updatingMarks flag is set or after disposal.
                // The mark is toggled only when the box state differs from the mark set, so a
                // click that already matches it changes nothing.
                if (row.owner._updatingMarks || row.owner._disposed) return;
                bool marked = row.owner._selection.Marks.Contains(row.id);
                if (check.IsChecked != marked) row.owner.ToggleMark(row.id);
            }
        }

        internal sealed class UnreadChoice
        {
            public DialogCloser closer = null!;
            public IndexedSessionView owner = null!;
            public AnalysisDatasetUnreadItem item = null!;

            internal void Reveal_Click(object? sender, RoutedEventArgs e)
            {
                // Each action closes the dialog and hands the follow-up work to the closer as a
                // callback.
                closer.Close(() => owner.RevealUnreadAsync(item));
            }

            internal void OpenFolder_Click(object? sender, RoutedEventArgs e)
            {
                closer.Close(() => owner.ShowCapturedFolderAsync(item.Node.Id, true));
            }

            internal void Rescan_Click(object? sender, RoutedEventArgs e)
            {
                // When UnreadRescanFolder yields no value, the default of its value type is passed
                // on.
                closer.Close(() => owner.StartBranchRefreshAsync(UnreadRescanFolder(item).GetValueOrDefault()));
            }
        }

        internal sealed class RecipePreviewSource
        {
            public AnalysisMetric metric;
            public IndexedSessionView owner = null!;

            internal Task<AnalysisRecipePreview> PreviewAsync(AnalysisRecipeRequest choice, CancellationToken token)
            {
                // The open explorer already ranks the unfiltered largest folders for this metric.
                if (choice.Recipe == AnalysisMetadataRecipe.LargestFolders
                    && owner._explorer is { ReportIsSubset: false, Filter: null } explorer
                    && explorer.Metric == metric)
                    return explorer.PreviewLargestFoldersAsync(choice, token);
                // Any other recipe, a filtered or subset explorer, or a different metric is
                // previewed by the source using this metric.
                return owner._source.PreviewRecipeAsync(choice, metric, token);
            }
        }

        internal sealed class ReportCapture
        {
            public IndexedSessionView owner = null!;
            public CancellationTokenSource cancel = null!;
            public ReportOptions options = null!;
            public AnalysisDatasetLease source = null!;
            public AnalysisSavedView savedView = null!;
            public AnalysisFilterRequest filter = null!;
            public ImmutableArray<ulong> marks;

            internal async Task<AnalysisCapturedReport> CaptureAsync()
            {
                // A current-view report comes from the grouping when one exists, using the saved
                // sort as is; otherwise it comes from the explorer with the sort mapped by
                // SavedIndexedSort.
                if (options.Scope == AnalysisReportScope.CurrentView)
                {
                    AnalysisCapturedViewReport viewReport = owner._grouping is not null
                        ? await source.CaptureViewReportAsync(owner._grouping, owner._groupKey, options.CaptureFormat,
                            savedView.Sort, savedView.SortDescending, cancel.Token)
                        : await source.CaptureViewReportAsync(owner._explorer, owner._scope, options.CaptureFormat,
                            SavedIndexedSort(savedView.Sort), savedView.SortDescending, cancel.Token);
                    return viewReport;
                }
                // Other scopes are titled with the shown page's scope path, or with "All captured
                // locations" when no page or scope exists.
                AnalysisHierarchyRow? scope = owner._shownPage?.Scope;
                return await source.CaptureReportAsync(savedView.Metric, options.CaptureFormat, options.Scope, filter,
                    owner._scope, marks,
                    scope is not null ? AnalysisNames.DisplayName(scope.Path, 4096) : "All captured locations",
                    SavedIndexedSort(savedView.Sort), savedView.SortDescending, cancel.Token);
            }
        }

        internal sealed class ReportExport
        {
            public AnalysisCapturedChart? image;
            public AnalysisCapturedReport report = null!;
            public ReportCapture capture = null!;

            /// <summary>
            /// Exports the chart when an image was captured and the report otherwise, with path
            /// redaction taken from the capture options in both cases.
            /// </summary>
            internal Task<AnalysisExportReceipt> ExportAsync(AnalysisIndexedAcquisition prepared, string folder,
                string name, CancellationToken token) =>
                image is null
                    ? prepared.ExportReportAsync(report, folder, name, capture.options.RedactPaths, token)
                    : prepared.ExportChartAsync(image, folder, name, capture.options.RedactPaths, token);
        }

        internal sealed class BranchStatus
        {
            public IndexedSessionView owner = null!;
            /// <summary>
            /// Identifies one refresh run; Show compares it by reference with the owner's current
            /// branch cancellation source.
            /// </summary>
            public CancellationTokenSource cancel = null!;

            internal void Show(string text)
            {
                // Only the refresh that still owns the branch may report.
                if (!owner._disposed && owner._runtimeBranchCancel == cancel)
                    owner._status.Text = text;
            }
        }

        /// <summary>
        /// Returns early if the view is disposed, has no services or has no recorded choice. The
        /// bind reports progress to the inspector status and is cancelled through the selection
        /// lifetime token.
        /// </summary>
        private async Task BindIndexedSourceAsync()
        {
            if (_disposed) return;
            AppServices? services = _services;
            if (services is null) return;
            RecordedSourceChoice? recent = IndexedRecordedChoice();
            if (recent is null) return;
            // The work scope is held for the whole bind.
            using var _ = _actualWork.Enter();
            _bindIndexedSource.IsEnabled = false;
            try
            {
                await _window.BindCurrentSourceAsync(services, recent,
                    text => _inspectorStatus.Text = text, _selectionLifetime.Token);
            }
            finally
            {
                // A bind that attached the live sibling can have disposed this older
                // control in its completion handler. No instance UI is reenabled then.
                if (!_disposed) _bindIndexedSource.IsEnabled = true;
            }
        }
    }
}
