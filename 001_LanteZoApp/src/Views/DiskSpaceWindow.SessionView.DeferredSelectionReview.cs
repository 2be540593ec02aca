/*
 * Runs the after-scan review dialog for a deferred selection in one of two forms. The plain form
 * shows captured matches from a snapshot and can add them to marks. The indexed form loads pages
 * from a recorded dataset and, once approved, opens them in a new tab. Both forms share the
 * _reviewingDeferredSelection flag and _deferredReviewCloser, and hold an _actualWork scope and
 * Model.Interaction(true) while the dialog is up. Finally blocks undo all of these before the
 * captured review is disposed.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LanteZo.App.Controls;
using LanteZo.App.Services;
using LanteZo.App.ViewModels;
using LanteZo.Core;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow : Window
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView
    {
        private async Task ReviewDeferredSelectionAsync()
        {
            // _reviewingDeferredSelection blocks re-entry. An indexed review is handed off before
            // any work scope is entered here, because the indexed method enters its own scope.
            if (_disposed || _reviewingDeferredSelection || !Model.CanReviewDeferredSelection) return;
            if (Model.HasIndexedDeferredReview) { await ReviewIndexedDeferredSelectionAsync(); return; }
            using IDisposable actualWork = _actualWork.Enter();
            // The review is captured once and owned by this method, and the outer finally disposes
            // it on every exit, including the early return below.
            var review = Model.CaptureDeferredSelectionReview();
            // The flag and Interaction(true) are set inside the try so the inner finally always
            // resets them. That finally clears _deferredReviewCloser only if it still holds this
            // closer, so a newer review's closer is not dropped.
            try { _reviewingDeferredSelection = true; var closer = new DialogCloser(); _deferredReviewCloser = closer; Model.Interaction(true);
                try {
                    RefreshDeferredSelection();
                    AnalysisSnapshot snapshot = review.Snapshot; var ids = review.Selection.NodeIds;
                    // This check runs after the refresh. If the view was disposed or another
                    // dialog is already open, returning here still runs the full cleanup.
                    if (_disposed || _window._dialogs.IsOpen) return;
                    TextBlock label = new() { TextWrapping = TextWrapping.Wrap }, error = new() { TextWrapping = TextWrapping.Wrap };
                    var list = new ListBox { MinHeight = 100, MaxHeight = 300, ItemTemplate = DialogLayout.WrappingListText }; ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled); AutomationProperties.SetName(list, "Deferred captured matches");
                    var previous = new Button { Content = "Previous deferred matches" }; Button next = new Button { Content = "Next deferred matches" }, apply = new() { Content = "Add reviewed matches to marks" };
                    // In an English culture, 1234 ids at revision 7 with an empty FilterSummary
                    // read "1,234 matching file paths · final captured revision 7" and "Query: All
                    // captured matches". Any coverage other than Complete adds the partial-results
                    // note instead.
                    Control content = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = $"{ids.Length:N0} matching file paths · final captured revision {review.Selection.Revision:N0}\nScope: {AnalysisNames.Display(review.ScopeLabel, 240)}\nQuery: {(review.Selection.FilterSummary.Length == 0 ? "All captured matches" : AnalysisNames.Display(review.Selection.FilterSummary))}{(snapshot.Coverage == NamespaceCoverage.Complete ? "\nComplete under the recorded scan policy." : "\nPartial results: unread or excluded locations remain unknown; this set covers only recorded matches.")}\nAdding marks changes no files and leaves the independent review basket unchanged.", TextWrapping = TextWrapping.Wrap }, label, list, new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { previous, next } }, error, apply } };
                    // Pages of the captured matches, and Apply, come from the reviewed write view of this selection.
                    WireDeferredWriteReview(review, closer, ids, list, label, error, previous, next, apply);
                    // Any model change re-checks whether the review can still be applied.
                    void OnChanged() => apply.IsEnabled = ids.Length != 0 && Model.CanApplyDeferredSelection(review);
                    // The handler is removed in finally, so once the dialog closes its Apply
                    // button stops tracking model changes.
                    Model.Changed += OnChanged;
                    // This awaits until the dialog closes, either by its button or through the
                    // closer passed as onClose.
                    try { await _window._dialogs.ShowCustomAsync("Review selection after scan", content, [new DialogButton("Keep marks unchanged / Close review", false, true, true)], onClose: closer); }
                    finally { Model.Changed -= OnChanged; }
                } finally { closer.Close(); if (ReferenceEquals(_deferredReviewCloser, closer)) _deferredReviewCloser = null; _reviewingDeferredSelection = false; Model.Interaction(false); if (!_disposed) Refresh(); }
            }
            finally { review?.Dispose(); }
        }
        /// <summary>
        /// Unlike the plain path, this method checks for an open dialog before anything is captured
        /// or any scope is entered.
        /// </summary>
        private async Task ReviewIndexedDeferredSelectionAsync()
        {
            if (_disposed || _reviewingDeferredSelection || !Model.HasIndexedDeferredReview || _window._dialogs.IsOpen) return;
            using IDisposable actualWork = _actualWork.Enter();
            var review = Model.CaptureIndexedDeferredSelectionReview();
            try {
                // The linked source stops page loads and the new-tab open when the model's history
                // lifetime ends, or when the final cleanup cancels it.
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Model.HistoryLifetime);
                _reviewingDeferredSelection = true; var closer = new DialogCloser(); _deferredReviewCloser = closer;
                // load starts as a completed task so that the final await is valid even if the
                // method returns before the first page load starts.
                Task load = Task.CompletedTask;
                TextBlock label = new() { Text = "Loading captured matches… No marks have changed.", TextWrapping = TextWrapping.Wrap }, error = new() { TextWrapping = TextWrapping.Wrap };
                var list = new ListBox { MinHeight = 100, MaxHeight = 300, ItemTemplate = DialogLayout.WrappingListText }; ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
                var previous = new Button { Content = "Previous deferred matches" }; Button next = new Button { Content = "Next deferred matches" }, apply = new() { Content = "Open reviewed matches in a new tab" };
                // Screen readers announce page status changes politely and errors assertively,
                // since page loads update these two blocks while the dialog is open.
                AutomationProperties.SetName(list, "Deferred captured matches"); AutomationProperties.SetAutomationId(label, "Deferred recorded page status"); AutomationProperties.SetLiveSetting(label, AutomationLiveSetting.Polite); AutomationProperties.SetAutomationId(error, "Deferred recorded page error"); AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
                ToolTip.SetTip(apply, new RichTip("Open reviewed matches", null, "Open the full recorded result with exactly these reviewed matching paths marked. Keep the earlier preview's marks and review basket unchanged. No files are changed.", null)); ToolTip.SetTip(previous, new RichTip("Previous captured matches", null, "Inspect the previous page of this fixed, completed selection.", null)); ToolTip.SetTip(next, new RichTip("Next captured matches", null, "Inspect the next page of this fixed, completed selection.", null));
                Control content = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = $"{review.Selection.NodeIds.Length:N0} matching file paths · final captured revision {review.Selection.Revision:N0}\nScope: {AnalysisNames.Display(review.ScopeLabel, 240)}\nQuery: {(review.Selection.FilterSummary.Length == 0 ? "All captured matches" : AnalysisNames.Display(review.Selection.FilterSummary))}{(review.Dataset.Descriptor.Coverage == NamespaceCoverage.Complete ? "\nComplete under the recorded scan policy." : "\nPartial results: unread or excluded locations remain unknown. This set covers recorded matches only.")}\nAfter review, open these marks in a new recorded-result tab. This preview's marks and basket stay unchanged. No files are changed.", TextWrapping = TextWrapping.Wrap }, label, list, new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { previous, next } }, error, apply } };
                // Paging and Apply run through the indexed review of this selection; Apply only records
                // approval, and any model or admission change re-checks the buttons on the UI thread.
                var pages = new IndexedDeferredReview(this, review, closer, list, label, error, previous, next, apply, cancel);
                Model.Interaction(true);
                try {
                    try {
                        // The first page load starts before the dialog opens and is not awaited
                        // here. The outer finally awaits it.
                        RefreshDeferredSelection(); load = pages.LoadAsync(0);
                        if (_disposed || cancel.IsCancellationRequested || _window._dialogs.IsOpen) return;
                        // Changes in the model and in the admission pool both post a button
                        // re-check. Both handlers are removed once the dialog closes.
                        Model.Changed += pages.PostUpdate; _window._admissionPool.Changed += pages.PostUpdate;
                        try { await _window._dialogs.ShowCustomAsync("Review selection after scan", content, [new DialogButton("Keep preview unchanged / Close review", false, true, true)], onClose: closer); }
                        finally { Model.Changed -= pages.PostUpdate; _window._admissionPool.Changed -= pages.PostUpdate; }
                    } finally { pages.Closed = true; closer.Close(); }
                    // Apply only records approval, so the new tab opens after the dialog has
                    // closed, and only if the view is alive and the model still accepts this
                    // review. The cleanup that follows marks the pages closed, cancels, and then
                    // awaits the first load and any later page load. This way no load is still
                    // running when the review is disposed.
                    if (pages.Approved && !_disposed && Model.CanApplyIndexedDeferredSelection(review)) await OpenIndexedDeferredResultAsync(review, cancel.Token);
                } finally { pages.Closed = true; cancel.Cancel(); closer.Close(); Model.Interaction(false); await load; if (pages.Load is { } later) await later; if (ReferenceEquals(_deferredReviewCloser, closer)) _deferredReviewCloser = null; _reviewingDeferredSelection = false; if (!_disposed) Refresh(); }
            } finally { review?.Dispose(); }
        }
    }
}
