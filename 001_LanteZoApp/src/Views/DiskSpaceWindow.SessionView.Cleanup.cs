/*
 * Captures the selection, snapshot, scope, branch runtime and history lifetime token up front,
 * then marks the model as interacting. It passes the review dialog callbacks that search paths,
 * read evidence, classify marks and total the selection over that one captured snapshot. After the
 * dialog, a copy choice runs the reviewed-copy flow with the same runtime and token. A results
 * choice is only remembered, and opened after the interaction flag has been cleared.
 */
using LanteZo.App.Services;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class SessionView
    {
        /// <summary>
        /// Opens the cleanup review of the basket, or of the marks, or of the focused entry, over
        /// the displayed revision. The review reads the captured snapshot only; its copy and
        /// results choices continue from here once the review has closed.
        /// </summary>
        private async Task ReviewCleanupAsync(AnalysisVerb verb, bool basket)
        {
            // Returns silently when the view is disposed, any dialog is already open, or no tree
            // is displayed.
            if (_disposed || _window._dialogs.IsOpen || Model.Tree is not { } tree) return;
            // The captured selection comes from the marks, the focused path or the basket. An
            // empty result sets a status that matches the source that was asked for.
            var selection = CleanupSelection.Capture(Model.Selection, FocusedCleanupPath, basket);
            if (selection.Paths.Count == 0)
            {
                Model.SetStatus(basket ? "Add captured entries to the review basket first." : "Mark entries or focus a real captured path to review.");
                return;
            }
            // Both usings last to the end of the method, so the work scope and the retained
            // revision also cover the results panel opened at the end.
            using var work = _actualWork.Enter();
            // The displayed revision stays alive while the review reads it.
            using var owner = Model.RetainDisplayedOwner();
            AnalysisSnapshot snapshot = tree.Snapshot;
            string scope = Model.Selection.Scope;
            AnalysisIndexedAcquisition? runtime = Model.BranchRuntime;
            // The history lifetime token governs the dialog, its callbacks and the copy flow
            // alike.
            CancellationToken token = Model.HistoryLifetime;
            bool showInResults = false;
            Model.Interaction(true);
            try
            {
                var outcome = await AnalysisCleanupReviewDialog.ShowAsync(_window._dialogs, verb, selection.Paths,
                    snapshot.Roots, basket, snapshot.Origin, snapshot.Taint, snapshot.Phase, snapshot.Freshness,
                    runtime?.HasRuntimeRescanContext ?? false, snapshot.Identity, selection.Label, snapshot.Coverage,
                    CopyReviewRefusal(runtime!, selection.Paths.Count), PanelResultsRefusal(Model.HistoryServices!, selection.Paths.Count),
                    (id, findToken) => FindCapturedMemoryPathAsync(tree, snapshot, id, findToken),
                    (id, readToken) => FindMemoryPathAsync(snapshot, id, readToken),
                    (path, evidenceToken) => ReadMemoryCleanupEvidenceAsync(snapshot, path, evidenceToken),
                    classifyToken => ClassifyMarksAsync(tree, selection, scope, classifyToken),
                    totalsToken => ReadMemoryCleanupTotalsAsync(snapshot, selection, totalsToken),
                    token);
                // A copy choice sets the status from the returned message, unless the message is
                // null or the view was disposed meanwhile.
                if (outcome == AnalysisCleanupReviewDialog.Outcome.ChooseCopy)
                {
                    string? message = await _window.ChooseReviewedCopyAsync(runtime!, snapshot.Identity, selection.Paths, token);
                    if (message is not null && !_disposed) Model.SetStatus(message);
                }
                else showInResults = outcome == AnalysisCleanupReviewDialog.Outcome.ShowInResults;
            }
            catch (OperationCanceledException) { }
            catch (Exception error) when (IndexedExpectedError(error))
            {
                // Expected errors are recorded against the work as an unconfirmed close. If the
                // error carries a close that was not confirmed, it is also recorded on the window.
                // Cancellation, caught just above, ends quietly with no status.
                _actualWork.RecordUnconfirmedClose(error);
                if (AnalysisCloseUnconfirmedException.IsPresent(error)) _window.RecordIndexedCloseFailure(error);
                if (!_disposed) Model.SetStatus("Cleanup review unavailable. " + AnalysisNames.Display(error.Message, 320, false));
            }
            finally { Model.Interaction(false); }
            // This runs after finally, so the results panel opens only once the interaction flag
            // is off.
            if (showInResults && !_disposed) await OpenPanelResultsAsync(selection);
        }
    }
}
