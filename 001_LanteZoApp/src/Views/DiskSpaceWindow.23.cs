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
            // The flag blocks a second review from starting while one is already open.
            if (_disposed || _reviewingDeferredSelection || !Model.CanReviewDeferredSelection) return;
            // The indexed path has its own guards and work scope, so it is taken before this
            // method enters its own.
            if (Model.HasIndexedDeferredReview) { await ReviewIndexedDeferredSelectionAsync(); return; }
            using IDisposable actualWork = _actualWork.Enter();
            // The captured review is disposed in the outer finally on every path, including the
            // early return below.
            var review = Model.CaptureDeferredSelectionReview();
            try { _reviewingDeferredSelection = true; var closer = new DialogCloser(); _deferredReviewCloser = closer; Model.Interaction(true);
                try {
                    RefreshDeferredSelection();
                    AnalysisSnapshot snapshot = review.Snapshot; (long Id, ulong After)[] ids = review.Selection.NodeIds;
                    // This return still runs the inner finally, which clears the reviewing flag
                    // and ends the interaction.
                    if (_disposed || _window._dialogs.IsOpen) return;
                    int offset = 0; TextBlock label = new() { TextWrapping = TextWrapping.Wrap }, error = new() { TextWrapping = TextWrapping.Wrap };
                    var list = new ListBox { MinHeight = 100, MaxHeight = 300, ItemTemplate = DialogLayout.WrappingListText }; ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled); AutomationProperties.SetName(list, "Deferred captured matches");
                    var previous = new Button { Content = "Previous deferred matches" }; Button next = new Button { Content = "Next deferred matches" }, apply = new() { Content = "Add reviewed matches to marks" };
                    Control content = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = $"{ids.Length:N0} matching file paths · final captured revision {review.Selection.Revision:N0}\nScope: {AnalysisNames.Display(review.ScopeLabel, 240)}\nQuery: {(review.Selection.FilterSummary.Length == 0 ? "All captured matches" : AnalysisNames.Display(review.Selection.FilterSummary))}{(snapshot.Coverage == NamespaceCoverage.Complete ? "\nComplete under the recorded scan policy." : "\nPartial results: unread or excluded locations remain unknown; this set covers only recorded matches.")}\nAdding marks changes no files and leaves the independent review basket unchanged.", TextWrapping = TextWrapping.Wrap }, label, list, new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { previous, next } }, error, apply } };
                    // Selected entries are carried across pages by their (Id, After) pair. Only
                    // pairs present in ids survive. With 250 ids and a page size of 100, offset
                    // 200 gives 50 items labelled 201–250. An empty set reads "0–0 of 0".
                    void Page(int requested) { (long, ulong)[] marked = [.. list.SelectedItems.OfType<DeferredSelectionItem>().Select(item => (item.Id, item.After)).Intersect(ids)]; offset = requested; DeferredSelectionItem[] page = new DeferredSelectionItem[Math.Min(AnalysisPage.DefaultSize, Math.Max(0, ids.Length - offset))]; for (int i = 0; i < page.Length; i++) { (long id, ulong after) = ids[offset + i]; page[i] = new DeferredSelectionItem(offset + i + 1, id, after, AnalysisNames.Display(snapshot.ShowFullPaths ? snapshot.State.FullPath.Render(id) : snapshot.State.Label.Read(id), 4096)); if (marked.Contains((id, after))) list.SelectedItems.Add(page[i]); } list.ItemsSource = page; label.Text = $"{(page.Length == 0 ? 0 : offset + 1):N0}–{offset + page.Length:N0} of {ids.Length:N0} paths"; previous.IsEnabled = offset > 0; next.IsEnabled = offset + AnalysisPage.DefaultSize < ids.Length; }
                    // Any model change rebuilds the current page at the same offset.
                    void OnChanged() => Page(offset);
                    previous.Click += (_, _) => Page(offset - AnalysisPage.DefaultSize); next.Click += (_, _) => Page(offset + AnalysisPage.DefaultSize); apply.Click += (_, _) => { Model.ApplyDeferredSelection(review); closer.Close(); }; Page(0);
                    // The handler is subscribed only after the first page is built, and it is
                    // removed when the dialog closes.
                    Model.Changed += OnChanged;
                    try { await _window._dialogs.ShowCustomAsync("Review selection after scan", content, [new DialogButton("Keep marks unchanged / Close review", false, true, true)], onClose: closer); }
                    finally { Model.Changed -= OnChanged; }
                } finally { closer.Close(); if (ReferenceEquals(_deferredReviewCloser, closer)) _deferredReviewCloser = null; _reviewingDeferredSelection = false; Model.Interaction(false); if (!_disposed) Refresh(); }
            }
            finally { review?.Dispose(); }
        }
        private async Task ReviewIndexedDeferredSelectionAsync()
        {
            // This refuses to start while another dialog is open, before anything is captured.
            if (_disposed || _reviewingDeferredSelection || !Model.HasIndexedDeferredReview || _window._dialogs.IsOpen) return;
            using IDisposable actualWork = _actualWork.Enter();
            var review = Model.CaptureIndexedDeferredSelectionReview();
            try {
                // The token is linked to the history lifetime and cancelled during cleanup. That
                // stops a pending page load before it is awaited.
                using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Model.HistoryLifetime);
                // Apply only records approval and closes the dialog. The new tab opens later, so
                // nothing happens if the dialog closes any other way.
                _reviewingDeferredSelection = true; var closer = new DialogCloser(); _deferredReviewCloser = closer; bool approved = false, closed = false, loading = false;
                var pageAvailable = false;
                int offset = 0; Task load = Task.CompletedTask;
                TextBlock label = new() { Text = "Loading captured matches… No marks have changed.", TextWrapping = TextWrapping.Wrap }, error = new() { TextWrapping = TextWrapping.Wrap };
                var list = new ListBox { MinHeight = 100, MaxHeight = 300, ItemTemplate = DialogLayout.WrappingListText }; ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
                var previous = new Button { Content = "Previous deferred matches" }; Button next = new Button { Content = "Next deferred matches" }, apply = new() { Content = "Open reviewed matches in a new tab" };
                AutomationProperties.SetName(list, "Deferred captured matches"); AutomationProperties.SetAutomationId(label, "Deferred recorded page status"); AutomationProperties.SetLiveSetting(label, AutomationLiveSetting.Polite); AutomationProperties.SetAutomationId(error, "Deferred recorded page error"); AutomationProperties.SetLiveSetting(error, AutomationLiveSetting.Assertive);
                ToolTip.SetTip(apply, new RichTip("Open reviewed matches", null, "Open the full recorded result with exactly these reviewed matching paths marked. Keep the earlier preview's marks and review basket unchanged. No files are changed.", null)); ToolTip.SetTip(previous, new RichTip("Previous captured matches", null, "Inspect the previous page of this fixed, completed selection.", null)); ToolTip.SetTip(next, new RichTip("Next captured matches", null, "Inspect the next page of this fixed, completed selection.", null));
                Control content = new StackPanel { Spacing = 8, Children = { new TextBlock { Text = $"{review.Selection.NodeIds.Length:N0} matching file paths · final captured revision {review.Selection.Revision:N0}\nScope: {AnalysisNames.Display(review.ScopeLabel, 240)}\nQuery: {(review.Selection.FilterSummary.Length == 0 ? "All captured matches" : AnalysisNames.Display(review.Selection.FilterSummary))}{(review.Dataset.Descriptor.Coverage == NamespaceCoverage.Complete ? "\nComplete under the recorded scan policy." : "\nPartial results: unread or excluded locations remain unknown. This set covers recorded matches only.")}\nAfter review, open these marks in a new recorded-result tab. This preview's marks and basket stay unchanged. No files are changed.", TextWrapping = TextWrapping.Wrap }, label, list, new WrapPanel { ItemSpacing = 8, LineSpacing = 8, Children = { previous, next } }, error, apply } };
                // Next stays disabled while a page loads. It is only re-evaluated when the
                // admission pool admits user-initiated work, so otherwise it keeps its last state.
                Action indexedChanged = () => { if (_window._admissionPool.Admits(WorkPriority.UserInitiated)) next.IsEnabled = loading ? false : offset + AnalysisPage.DefaultSize < review.Selection.NodeIds.Length; };
                // Only the most recent page task is kept in load, so the cleanup can await it
                // after cancelling. Apply is ignored until a page has loaded successfully.
                previous.Click += (_, _) => load = IndexPage(offset - AnalysisPage.DefaultSize); next.Click += (_, _) => load = IndexPage(offset + AnalysisPage.DefaultSize); apply.Click += (_, _) => { if (pageAvailable) { approved = true; closer.Close(); } };
                async Task<int> IndexPage(int requested) {
                    // Clearing pageAvailable here keeps apply inert while a page is loading or
                    // after a load fails.
                    loading = true; pageAvailable = false; offset = requested; AutomationProperties.SetHelpText(label, string.Empty); label.Text = "Loading captured matches… No marks have changed.\nOriginal captured revision " + review.Selection.Revision.ToString("N0"); indexedChanged();
                    // After the await, a closed dialog or a cancelled token returns before any
                    // control is touched. Selections whose (Id, After) pair is not on the newly
                    // loaded page are dropped, so the count shown covers this page only.
                    try { IReadOnlyList<DeferredSelectionItem> page = await Model.LoadIndexedDeferredSelectionPageAsync(review, offset, cancel.Token); if (closed || cancel.IsCancellationRequested) return 0; (long Id, ulong After)[] wanted = [.. page.Select(item => (item.Id, item.After))]; foreach (DeferredSelectionItem old in list.SelectedItems.OfType<DeferredSelectionItem>().Where(item => !wanted.Contains((item.Id, item.After))).ToArray()) list.SelectedItems.Remove(old); list.ItemsSource = page; int selectedCount = page.Count(item => list.SelectedItems.Contains(item)); pageAvailable = true; label.Text = $"{(page.Count == 0 ? 0 : offset + 1):N0}–{offset + page.Count:N0} of {review.Selection.NodeIds.Length:N0} recorded paths · {selectedCount:N0} selected for opening"; list.Focus(); AutomationProperties.SetHelpText(label, list.Focusable && list.IsEffectivelyEnabled ? "Focused list: use Up or Down to move; press Space to add or remove a match." : string.Empty); previous.IsEnabled = offset > 0; return page.Count; }
                    catch (Exception ex) when (!cancel.IsCancellationRequested) { error.Text = ex.Message; return 0; }
                    finally { if (!closed) loading = false; indexedChanged(); }
                }
                // Apply stays enabled only while the model still accepts this review.
                void OnChanged() => apply.IsEnabled = Model.CanApplyIndexedDeferredSelection(review);
                Model.Interaction(true);
                try {
                    try {
                        RefreshDeferredSelection(); load = IndexPage(0);
                        // An early return here still runs the outer finally, which cancels and
                        // awaits the page load already started.
                        if (_disposed || cancel.IsCancellationRequested || _window._dialogs.IsOpen) return;
                        Model.Changed += OnChanged; _window._admissionPool.Changed += indexedChanged;
                        try { await _window._dialogs.ShowCustomAsync("Review selection after scan", content, [new DialogButton("Keep preview unchanged / Close review", false, true, true)], onClose: closer); }
                        finally { Model.Changed -= OnChanged; _window._admissionPool.Changed -= indexedChanged; }
                    } finally { closed = true; closer.Close(); }
                    // The model can change while the dialog is open, so the apply check is
                    // repeated after it closes. The tab opens only after the dialog is gone, and
                    // the token is still live until the outer finally cancels it.
                    if (approved && !_disposed && Model.CanApplyIndexedDeferredSelection(review)) await OpenIndexedDeferredResultAsync(review, cancel.Token);
                } finally { closed = true; cancel.Cancel(); closer.Close(); Model.Interaction(false); await load; if (ReferenceEquals(_deferredReviewCloser, closer)) _deferredReviewCloser = null; _reviewingDeferredSelection = false; if (!_disposed) Refresh(); }
            } finally { review?.Dispose(); }
        }
    }
}
