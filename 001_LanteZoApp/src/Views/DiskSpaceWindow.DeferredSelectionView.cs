/*
 * Wires up and refreshes the controls for asking a running scan to capture a selection when it
 * ends, and runs the duplicate-content review over marked entries. AddDeferredSelectionControls
 * puts the request button in the mark menu, and the cancel and review buttons plus a summary in
 * the basket host, sending each click to the model. RefreshDeferredSelection then works out
 * visibility, availability reasons, tooltips and summary text from model state on each refresh.
 * ReviewDuplicatesAsync captures the displayed revision, estimates duplicate reads with a progress
 * dialog, and opens the duplicate review, keeping the model's interaction flag set for the whole
 * run.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using LanteZo.App.Controls;
using LanteZo.Core.Analysis;
using static LanteZo.App.Views.DiskSpaceWindow;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class SessionView
    {
        private void AddDeferredSelectionControls()
        {
            _markMenu.Commands.Children.Add(_deferSelection);
            var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
            buttons.Children.Add(_cancelDeferredSelection);
            buttons.Children.Add(_reviewDeferredSelection);
            _deferredSelectionHost.Children.Add(buttons);
            _deferredSelectionHost.Children.Add(_deferredSelectionSummary);
            _basketHost.Children.Add(_deferredSelectionHost);
            AutomationProperties.SetAutomationId(_deferredSelectionSummary, "Deferred selection summary");
            // The polite live setting lets assistive tools announce summary changes without
            // interrupting the user.
            AutomationProperties.SetLiveSetting(_deferredSelectionSummary, AutomationLiveSetting.Polite);
            _deferSelection.Click += (_, _) => Model.RequestSelectionAfterScan();
            _cancelDeferredSelection.Click += (_, _) => Model.CancelDeferredSelection();
            _reviewDeferredSelection.Click += async (_, _) => await ReviewDeferredSelectionAsync();
        }

        private void RefreshDeferredSelection()
        {
            // Leaves a 48-pixel margin but never drops below 120: a width of 400 gives 352, while
            // 150 gives 102, which is raised to 120.
            _deferredSelectionHost.MaxWidth = Math.Max(120, Bounds.Width - 48);
            // The host stays visible while any one of three things holds: a pending request,
            // matches ready to review, or a message to report.
            _deferredSelectionHost.IsVisible = Model.HasDeferredSelection
                || Model.CanReviewDeferredSelection || Model.DeferredSelectionText != null;
            // Requests can only be made while a scan runs and it is not a rescan.
            _deferSelection.IsVisible = Model.Running && !Model.IsRescanning;
            // When a request is not allowed, the second argument is the model's reason, or a fixed
            // fallback if the model gives none; when it is allowed, the argument is null.
            DiskSpaceWindow.Offer(_deferSelection,
                !Model.CanRequestDeferredSelection ? Model.DeferredSelectionUnavailableReason
                    ?? "A selection is already requested for the end of this scan." : null,
                "Request matching regular-file paths from this displayed query, location and scope after the scan finishes. " + "Other small items uses the final observed ranking. Later edits do not change this request. " + "At most 100,000 paths; review is required before marks change.");
            _cancelDeferredSelection.IsVisible = Model.HasDeferredSelection;
            _reviewDeferredSelection.IsVisible = Model.CanReviewDeferredSelection;
            // Either indexed flag switches the review tooltip to the wording about opening marks
            // in a new recorded-result tab.
            bool indexed = Model.HasIndexedDeferredReview || Model.IsIndexedRuntimePreview;
            // The "not ready" reason is checked first, so it wins even when a review is already
            // open.
            DiskSpaceWindow.Offer(_reviewDeferredSelection,
                !Model.CanReviewDeferredSelection ? "The requested matches are not ready for review yet."
                : _reviewingDeferredSelection ? "A review of the requested matches is open."
                : null,
                indexed
                    ? "Inspect the exact captured matches, then explicitly open them as marks in a new recorded-result tab. This preview's marks and review basket stay unchanged. No files are changed."
                    : "Inspect the exact bounded set captured after this scan completes. " + "Applying adds only these reviewed paths to marks. The review basket and " + "filesystem remain unchanged.");
            // The summary shows the model's text first, then its unavailable reason, then a fixed
            // prompt.
            string text = Model.DeferredSelectionText
                ?? Model.DeferredSelectionUnavailableReason
                ?? "Capture this displayed query and scope, then review its matches after the scan completes.";
            // The text is assigned only when it differs, so refreshes that change nothing leave
            // the summary alone.
            if (_deferredSelectionSummary.Text != text)
                _deferredSelectionSummary.Text = text;
        }

        private async Task ReviewDuplicatesAsync()
        {
            // Returns without doing any work when the view is disposed, a dialog is open, no tree
            // is loaded or nothing is marked.
            if (_disposed || _window._dialogs.IsOpen || Model.Tree == null
                || Model.Selection.Marks.Count == 0)
                return;
            using var actualWork = _actualWork.Enter();
            // Paired with Interaction(false) in the finally block, so the flag is cleared on every
            // exit path, including cancellation and errors.
            Model.Interaction(true);
            try
            {
                AnalysisDuplicateEstimate estimate;
                AnalysisSelection marks;
                try
                {
                    // The revision is disposed only when this block ends, which is after the
                    // review dialog returns, so the snapshot serves both the estimate and the
                    // review.
                    using var source = Model.CaptureDisplayedRevision();
                    var snapshot = source.Snapshot;
                    // The marks are captured once against the snapshot identity, and that same set
                    // is passed to both the estimate and the review.
                    marks = DiskSpaceWindow.CaptureDuplicateMarks(snapshot.Identity, Model.Selection.Marks);
                    var lifetime = Model.HistoryLifetime;
                    estimate = await _window.IndexedComparisonProgressAsync(
                        "Estimating duplicate content reads",
                        token => AnalysisDuplicateEstimates.FromSnapshotAsync(source, marks, token),
                        lifetime,
                        "Working with captured observations. Cancel requests a stop and waits for outstanding work to finish.");
                    // A null estimate ends the run without opening the review.
                    if (estimate is null) return;
                    // The branch runtime is passed only for a completed snapshot; for any other
                    // phase the review gets null.
                    await _window.ShowDuplicateReviewAsync(
                        estimate, snapshot.Roots,
                        (id, token) => ReadRecipeMemoryPathAsync(snapshot, id, token),
                        snapshot.Phase == AnalysisPhase.Completed ? Model.BranchRuntime : null, marks,
                        lifetime);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the review silently, with no status message.
                    return;
                }
                catch (Exception ex) when (DiskSpaceWindow.IndexedExpectedError(ex))
                {
                    // A close failure is recorded with the window before the status is set.
                    if (AnalysisCloseUnconfirmedException.IsPresent(ex))
                        _window.RecordIndexedCloseFailure(ex);
                    if (!_disposed)
                        Model.SetStatus("Duplicate review unavailable. "
                            + LanteZo.Core.Analysis.AnalysisNames.Display(ex.Message));
                    return;
                }
                return;
            }
            finally
            {
                Model.Interaction(false);
            }
        }
    }
}
