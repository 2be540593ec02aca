/*
 * Runs the indexed session view's review flows: restoring list focus after a predecessor view,
 * paging through captured basket or marked entries, a cleanup review and a duplicate-content
 * review. Each review returns early when the view is disposed, then enters _actualWork for its
 * whole run. Each review also ties its work to _selectionLifetime's token, so ending that lifetime
 * cancels or closes it. Expected failures go to RememberViewCloseFailure and appear as a shortened
 * message in _status, and cancellation is swallowed rather than reported. The cleanup and
 * duplicate reviews bracket their dialogs with Interaction(true) and Interaction(false).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class IndexedSessionView : StackPanel, IAnalysisSessionView, IDisposable, IAnalysisSavedReferenceTarget
    {
        /// <summary>
        /// Selects the row whose path id equals focus in the shown page, scrolls to it and then
        /// opens that id in the inspector.
        /// </summary>
        internal async Task RestoreFocusAfterPredecessorAsync(ulong focus)
        {
            // _publishing stays raised only while the list selection is assigned from code, and
            // the finally block lowers it even if selecting or scrolling throws.
            _publishing = true;
            try
            {
                // When no page is shown or no row matches, the selection becomes null and nothing
                // is scrolled, but the inspector is still opened for focus.
                _list.SelectedItem = _shownPage?.Children.Rows.FirstOrDefault(row => row.Path.Id == focus);
                object? selected = _list.SelectedItem;
                if (selected is not null) _list.ScrollIntoView(selected);
            }
            finally
            {
                _publishing = false;
            }
            await InspectAsync(focus);
        }

        /// <summary>
        /// Shows a paged dialog over a sorted snapshot of either the review basket (basket true) or
        /// the marked entries, where entries can be removed or unmarked, or one entry opened in the
        /// inspector.
        /// </summary>
        private async Task ReviewCapturedAsync(bool basket)
        {
            // Reads the live collection each time, whereas captured below is a fixed copy taken
            // once.
            IReadOnlyCollection<ulong> CapturedEntries() => basket ? _selection.Basket : _selection.Marks;

            // _reviewingBasket keeps a second review from opening while one is running, and a
            // pending unconfirmed close blocks starting one.
            if (_disposed || _reviewingBasket || CapturedEntries().Count == 0 || _actualWork.HasUnconfirmedClose) return;
            using IDisposable actualWork = _actualWork.Enter();

            _reviewingBasket = true;
            RefreshSelection();
            using CancellationTokenSource reviewLifetime = CancellationTokenSource.CreateLinkedTokenSource(_selectionLifetime.Token);
            // The linked token ends either when the selection lifetime ends or when the finally
            // block cancels it, which stops page loads still in flight.
            CancellationToken reviewToken = reviewLifetime.Token;
            // Sorted once, so page offsets keep pointing at the same order even when entries are
            // removed during the review.
            ulong[] captured = [.. CapturedEntries().Order()];
            int offset = 0;
            bool closed = false;
            bool loading = false;
            var closer = new DialogCloser();
            var list = new ListBox { MinHeight = 120, MaxHeight = 320 };
            AutomationProperties.SetName(list, basket ? "Captured basket entries" : "Captured marked entries");
            var label = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            var previous = new Button { Content = basket ? "Previous basket entries" : "Previous marked entries" };
            var next = new Button { Content = basket ? "Next basket entries" : "Next marked entries" };
            var remove = new Button { Content = basket ? "Remove selected from basket" : "Unmark selected entry" };
            var inspect = new Button { Content = basket ? "Inspect captured basket entry" : "Inspect captured marked entry" };

            // Loads the page at requestedOffset, then resets the list, label and button states
            // from it. loading is raised for the whole load so SelectionChanged cannot enable
            // buttons mid-update.
            async Task LoadSelectionAsync(int requestedOffset)
            {
                if (closed) return;
                loading = true;
                try
                {
                    var page = await LoadSelectionPageAsync(captured, requestedOffset, basket, reviewToken);
                    // The dialog may have closed during the await. The page is then dropped
                    // unused so nothing is shown in a closed review.
                    if (closed || reviewToken.IsCancellationRequested)
                        return;
                    {
                        // An empty page past the start steps back one page size and retries, for
                        // example offset 2×PageSize then PageSize then 0. The requestedOffset > 0
                        // test ends the recursion at offset 0.
                        if (page.Entries.Length == 0 && captured.Length > 0 && requestedOffset > 0)
                        {
                            await LoadSelectionAsync(Math.Max(0, requestedOffset - AnalysisSelectionReviewDialog.PageSize));
                            return;
                        }
                        // The page's own Offset is used rather than requestedOffset, so paging
                        // follows whatever offset the loader settled on.
                        offset = page.Offset;
                        list.ItemsSource = page.Entries;
                        list.SelectedItem = null;
                        label.Text = page.Description;
                        previous.IsEnabled = offset > 0;
                        // With a page size of 10 and 25 captured entries, offsets 0, 10 and 20 are
                        // reachable. At 20, 30 < 25 fails, so Next is disabled.
                        next.IsEnabled = offset + AnalysisSelectionReviewDialog.PageSize < captured.Length;
                        remove.IsEnabled = false;
                        inspect.IsEnabled = false;
                    }
                }
                finally
                {
                    loading = false;
                }
            }

            // Ignored while a page is loading, because the load itself clears the selection and
            // sets both buttons to disabled.
            list.SelectionChanged += (_, _) =>
            {
                if (loading) return;
                var selected = list.SelectedItem as AnalysisPathDisplay;
                // Remove needs a selected entry and, whenever any dialog is open, no pending
                // unconfirmed close.
                remove.IsEnabled = selected is not null
                    && (!_window._dialogs.IsOpen || !_actualWork.HasUnconfirmedClose);
                inspect.IsEnabled = selected is not null;
            };
            var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            actions.Children.Add(previous);
            actions.Children.Add(next);
            actions.Children.Add(remove);
            actions.Children.Add(inspect);
            var content = new StackPanel { Spacing = 8 };
            content.Children.Add(new TextBlock
            {
                Text = "Captured entries for review, including entries hidden by the current scope or filters. "
                     + "No files are changed here. "
                     + (basket ? "Removing an entry changes only this basket." : "Unmarking an entry does not change the review basket."),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            });
            content.Children.Add(label);
            content.Children.Add(list);
            content.Children.Add(actions);

            using CancellationTokenRegistration stop = _selectionLifetime.Token.Register(() =>
            {
                // closed is set before the dialog is closed so that any page load finishing
                // afterwards drops its result.
                closed = true;
                closer.Close(null);
            });
            try
            {
                await LoadSelectionAsync(0);
                // Handlers are attached only after the first page has loaded, and the finally
                // block still runs on this early return.
                if (_disposed) return;
                // Paging loads are started without awaiting, and the closed check keeps a click
                // after closing from starting a load.
                previous.Click += (_, _) => { if (!closed && offset > 0) _ = LoadSelectionAsync(Math.Max(0, offset - AnalysisSelectionReviewDialog.PageSize)); };
                next.Click += (_, _) => { if (!closed && offset + AnalysisSelectionReviewDialog.PageSize < captured.Length) _ = LoadSelectionAsync(offset + AnalysisSelectionReviewDialog.PageSize); };
                remove.Click += async (_, _) =>
                {
                    // The offset is kept so the list reloads at the same page after the change,
                    // stepping back if that page became empty.
                    if (closed || list.SelectedItem is not AnalysisPathDisplay current) return;
                    int currentOffset = offset;
                    try
                    {
                        // An entry is unmarked only if it is still marked, since ToggleMark on an
                        // unmarked path would change its state the other way.
                        if (basket) _selection.RemoveFromBasket(current.Path);
                        else if (_selection.Marks.Contains(current.Path)) _selection.ToggleMark(current.Path);
                        RefreshSelection();
                        await LoadSelectionAsync(currentOffset);
                    }
                    catch (OperationCanceledException) when (closed) { }
                    catch (Exception exception) when (_ownsSession && exception is InvalidOperationException)
                    {
                        // An InvalidOperationException while this view owns the session restarts
                        // paging from the first page and explains the refresh in the label.
                        if (closed) return;
                        offset = 0;
                        await LoadSelectionAsync(0);
                        label.Text = basket ? "Selection changed before this entry could be removed. Basket and selected scope/group were refreshed." : "Selection changed before this entry could be unmarked. Scope and selected group were refreshed.";
                    }
                };
                inspect.Click += async (_, _) =>
                {
                    if (closed || list.SelectedItem is not AnalysisPathDisplay current) return;
                    // The review closes and the entry's captured metadata opens in this view's
                    // inspector.
                    closer.Close(null);
                    await InspectAsync(current.Path);
                };

                // The dialog has a single close button, and closer lets the lifetime registration,
                // the inspect action and the finally block close it from code.
                Task dialogTask = _window._dialogs.ShowCustomAsync(
                    basket ? "Review captured basket" : "Review marked entries", content,
                    [new("Keep files / Close review", false, true, true)], closer: closer, input: false);
                await dialogTask;
            }
            catch (OperationCanceledException) when (reviewToken.IsCancellationRequested) { }
            catch (Exception exception) when (Expected(exception))
            {
                RememberViewCloseFailure(exception);
                if (!_disposed) _status.Text = $"Captured selection review is unavailable. {AnalysisNames.Display(exception.Message, 500, false)}";
            }
            finally
            {
                // Teardown order matters: closed and the cancelled token stop pending loads, the
                // dialog is closed even if it is already shut, and only then is the review flag
                // cleared and the selection display refreshed.
                closed = true;
                reviewLifetime.Cancel();
                closer.Close(null);
                _reviewingBasket = false;
                RefreshSelection();
            }
        }

        /// <summary>
        /// Captures the marked entries, the basket or the focused path, then runs the cleanup
        /// review dialog for verb. Depending on the outcome, it either opens the reviewed-copy flow
        /// or shows the captured selection in panel results.
        /// </summary>
        private async Task ReviewCleanupAsync(AnalysisVerb verb, bool basket = false)
        {
            if (_disposed || _window._dialogs.IsOpen) return;
            // A _focus of 0 is passed as null, meaning there is no focused path to include.
            CleanupSelection selection = CleanupSelection.Capture(
                _selection, _focus == 0 ? null : _focus, basket);
            if (selection.Paths.Count == 0)
            {
                _status.Text = basket ? "Add captured entries to the review basket first." : "Mark entries or focus a real captured path to review.";
                return;
            }

            // Disposed by hand in the finally block rather than with using, so the work scope and
            // Interaction end before panel results are opened below.
            IDisposable actualWork = _actualWork.Enter();
            CancellationToken token = _selectionLifetime.Token;
            // Copied into locals, so the review callbacks keep the explorer and the scope that
            // were current when the review began.
            AnalysisDatasetExplorer explorer = _explorer;
            AnalysisDatasetGroupExplorer? grouping = _grouping;
            ulong scope = _scope;
            string? group = _groupKey;
            bool showInResults = false;
            Interaction(true);
            try
            {
                AnalysisDatasetDescriptor dataset = _source.Descriptor;
                AnalysisIndexedAcquisition? acquisition = _runtimeAcquisition;
                // The classify callback uses the group explorer with the captured group key when
                // grouping exists, and otherwise the dataset explorer with the captured scope.
                AnalysisCleanupReviewDialog.Outcome outcome = await AnalysisCleanupReviewDialog.ShowAsync(
                    _window._dialogs, verb, selection.Paths, dataset.Roots, basket,
                    dataset.Origin, dataset.Taint, dataset.Phase, dataset.Freshness,
                    acquisition?.HasRuntimeRescanContext ?? false, dataset.Identity, selection.Label, dataset.Coverage,
                    CopyReviewRefusal(acquisition, selection.Paths.Count), PanelResultsRefusal(_services, selection.Paths.Count),
                    _source.FindPathAsync, _source.ReadPathAsync,
                    (path, evidenceToken) => ReadIndexedCleanupEvidenceAsync(_source, path, evidenceToken),
                    classifyToken => grouping is not null
                        ? grouping.ClassifyMarksAsync(selection.Paths, group, classifyToken)
                        : explorer.ClassifyMarksAsync(selection.Paths, scope, classifyToken),
                    totalsToken => _source.ReadCleanupTotalsAsync(selection.Paths, totalsToken),
                    token);
                // ChooseCopy hands the same paths and acquisition to the window's copy flow, and
                // any returned message is shown only if the view still exists.
                if (outcome == AnalysisCleanupReviewDialog.Outcome.ChooseCopy)
                {
                    string? message = await _window.ChooseReviewedCopyAsync(
                        acquisition, dataset.Identity, selection.Paths, token);
                    if (message is not null && !_disposed) _status.Text = message;
                }
                else
                {
                    showInResults = outcome == AnalysisCleanupReviewDialog.Outcome.ShowInResults;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception) when (Expected(exception))
            {
                RememberViewCloseFailure(exception);
                if (!_disposed) _status.Text = $"Cleanup review unavailable. {AnalysisNames.Display(exception.Message, 320, false)}";
            }
            finally
            {
                Interaction(false);
                actualWork.Dispose();
            }
            // Panel results open only after the dialog has finished and the work scope is
            // released, and never when an exception or cancellation left showInResults false.
            if (showInResults && !_disposed)
                await OpenPanelResultsAsync(selection);
        }

        /// <summary>
        /// Estimates the content reads for a duplicate comparison of the marked entries behind a
        /// progress dialog, then shows the duplicate review for that estimate.
        /// </summary>
        private async Task ReviewDuplicatesAsync()
        {
            if (_disposed || _window._dialogs.IsOpen || _selection.Marks.Count == 0) return;
            using IDisposable actualWork = _actualWork.Enter();
            Interaction(true);
            try
            {
                AnalysisDatasetDescriptor dataset = _source.Descriptor;
                // The marks are captured together with the dataset identity, so the estimate and
                // the review both work on the same fixed set.
                AnalysisSelection marks = CaptureDuplicateMarks(dataset.Identity, _selection.Marks);
                CancellationToken token = _selectionLifetime.Token;
                AnalysisDuplicateEstimate estimate = await _window.IndexedComparisonProgressAsync(
                    "Estimating duplicate content reads",
                    comparisonToken => _source.EstimateDuplicatesAsync(marks, comparisonToken),
                    token, "Working with captured observations. Cancel requests a stop and waits for outstanding work to finish.");
                // A null estimate ends the review without showing anything.
                if (estimate is null) return;
                // The runtime acquisition is passed only for a current-phase dataset with no
                // pending unconfirmed close, and otherwise null is passed.
                await _window.ShowDuplicateReviewAsync(
                    estimate, dataset.Roots, _source.ReadPathAsync,
                    dataset.Phase == AnalysisPhase.Current && !_actualWork.HasUnconfirmedClose
                        ? _runtimeAcquisition : null, marks, token);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) when (Expected(exception))
            {
                RememberViewCloseFailure(exception);
                if (!_disposed) _status.Text = $"Duplicate review unavailable. {AnalysisNames.Display(exception.Message, 400, false)}";
            }
            finally
            {
                // Every OperationCanceledException here is swallowed, whatever token caused it,
                // and the using on actualWork releases the work scope after this block.
                Interaction(false);
            }
        }
    }
}
