/*
 * Holds the SessionView members for copying captured text, history navigation, keyboard command
 * routing, disposal and choosing a recorded source. HandleKeys works through the cases in a fixed
 * order: open dialogs, then comparison mode, then the filter key, then text editing, then cleanup
 * verbs, then navigation and entry commands. Dispose marks the view disposed, stops its timers and
 * reviews, starts the actual-work close, releases views and the model, and hands both closes to
 * the window to track.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.App.Controls.DiskSpace;
using LanteZo.Core.Analysis;
using LanteZo.Core.Commands;
using LanteZo.Platform.Windows;
using static LanteZo.App.Views.DiskSpaceWindow;

namespace LanteZo.App.Views;

public sealed partial class DiskSpaceWindow
{
    private sealed partial class SessionView : Grid, IAnalysisSessionView, IDisposable
    {
        /// <summary>
        /// The tuple holds either the text to copy or a reason to show when there is none.
        /// </summary>
        private async Task CopyCapturedTextAsync((string? text, string unavailable) captured, string what)
        {
            if (_disposed)
                return;
            using var actualWork = _actualWork.Enter();
            if (captured.text is not { } text)
            {
                Model.SetStatus(captured.unavailable);
                return;
            }
            var clipboard = _window.Clipboard;
            if (clipboard != null)
            {
                await clipboard.SetTextAsync(text);
                // The status is set after the await only if the view was not disposed meanwhile.
                if (!_disposed)
                    Model.SetStatus(CopiedMessage(what));
            }
            else
                Model.SetStatus("The clipboard is unavailable.");
        }

        public bool TryNavigateHistory(bool forward)
        {
            // Comparison views and missing scopes return false, so the caller knows nothing was
            // navigated.
            if (IsComparison || (forward ? Model.Selection.ForwardScope : Model.Selection.BackScope) == null)
                return false;
            if (forward)
                Model.Forward();
            else
                Model.Back();
            return true;
        }

        public void HandleKeys(KeyEventArgs e)
        {
            if (e.Handled)
                return;
            // While a dialog is open, only the review-cancel key acts, and it cancels every
            // dialog; every other key passes through unhandled.
            if (_window._dialogs.IsOpen)
            {
                if (_window.ResolveAnalysisKey(e, CommandContext.Review) == "diskSpace.reviewCancel")
                {
                    _window._dialogs.CancelAll();
                    e.Handled = true;
                }
                return;
            }

            string? command = _window.ResolveAnalysisKey(e, CommandContext.Workspace);
            bool editing = _window.FocusManager?.GetFocusedElement() is TextBox;
            // In comparison mode, only the filter key is handled, and it focuses the comparison
            // query.
            if (Model.Comparison != null)
            {
                if (command == "diskSpace.filter")
                {
                    _comparisonQuery?.Focus();
                    e.Handled = true;
                }
                return;
            }
            if (command == "diskSpace.filter")
            {
                _query.Focus();
                e.Handled = true;
                return;
            }
            // The filter key is honoured even while editing, but every other command is left to
            // the focused text box.
            if (editing)
                return;

            // Cleanup verbs are handled before the switch, and their review runs without being
            // awaited.
            if (CleanupVerb(command) is { } cleanup)
            {
                _ = ReviewCleanupAsync(cleanup, false);
                e.Handled = true;
                return;
            }
            bool handled = true;
            switch (command)
            {
                case "diskSpace.back": Model.Back(); break;
                case "diskSpace.forward": Model.Forward(); break;
                case "diskSpace.parent": Model.Parent(); break;
                case "diskSpace.preview": _ = PreviewFocusedAsync(); break;
                // Mark and enter apply only while keyboard focus is inside one of the three views;
                // otherwise they fall to default and stay unhandled.
                case "diskSpace.mark" when _list.IsKeyboardFocusWithin || _treemap.IsKeyboardFocusWithin || _sunburst.IsKeyboardFocusWithin:
                    Model.ToggleFocusedMark();
                    break;
                case "diskSpace.enter" when _list.IsKeyboardFocusWithin || _treemap.IsKeyboardFocusWithin || _sunburst.IsKeyboardFocusWithin:
                    if (Model.Selection.Focus is { } enter)
                        ActivateItem(enter, false, true);
                    break;
                default: handled = false; break;
            }
            e.Handled = handled;
        }

        public void Dispose()
        {
            // The flag makes repeated calls do nothing.
            if (_disposed)
                return;
            _disposed = true;
            _timer.Stop();
            _filterTimer.Stop();
            _scanTicker.Stop();
            // Unsubscribes before the model is disposed so later changes no longer refresh this
            // view.
            Model.Changed -= Refresh;
            _startViewLoad?.Cancel();
            _markReviewCloser?.Close();
            _deferredReviewCloser?.Close();
            // The close is started here and not awaited; the window tracks it together with the
            // model's close completion.
            var actualClose = _actualWork.CloseAsync();
            _treemap.Clear();
            _sunburst.Clear();
            _list.ItemsSource = null;
            ReleaseComparisonView();
            Model.Dispose();
            _window.TrackIndexedClose(Task.WhenAll(Model.CloseCompletion, actualClose), _admission);
        }

        private RecordedSourceChoice? RecordedChoice()
        {
            AnalysisNode? node = null;
            var tree = Model.Tree;
            if (tree != null && tree.Snapshot.Origin != AnalysisOrigin.Live
                && Model.HistoryServices != null)
            {
                // An empty key is used when nothing is focused, which finds no item and leaves
                // node null.
                node = tree.Items.GetValueOrDefault(Model.Selection.Focus ?? "")?.CapturedNode;
                // Only a file or directory node whose root uses the "file" scheme qualifies; live
                // trees and trees without history services yield null.
                if (node is not ({ Kind: AnalysisKind.Directory } or { Kind: AnalysisKind.File })
                    || !tree.Snapshot.Roots.Any(root =>
                        root.Id == node.RootId && root.Scheme == "file"))
                    return null;
            }
            return node == null
                ? null
                : new RecordedSourceChoice(node.Name, node.Kind);
        }
    }
}
