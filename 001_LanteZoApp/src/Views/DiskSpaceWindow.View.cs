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
        /// The tuple carries either the captured text or, when that text is null, the status
        /// message to show instead.
        /// </summary>
        private async Task CopyCapturedTextAsync((string? text, string unavailable) captured, string what)
        {
            if (_disposed)
                return;
            // Registers the copy as outstanding work, so Dispose can wait for it through
            // _actualWork.CloseAsync.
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
                // The view may be disposed while the clipboard write is awaited, so the status is
                // set only if it is still alive.
                if (!_disposed)
                    Model.SetStatus(CopiedMessage(what));
            }
            else
                Model.SetStatus("The clipboard is unavailable.");
        }

        /// <summary>
        /// Shows a metadata summary for the focused item in the status bar. For an inspectable item
        /// in the active branch, it may instead publish a metadata merge. The loop makes at most
        /// two passes: the first mismatch retries with a fresh capture, and the second reports that
        /// a refresh is needed.
        /// </summary>
        private async Task InspectAsync()
        {
            if (_disposed || !Model.CanStopEntity)
                return;
            using var actualWork = _actualWork.Enter();
            Model.SetStatus("Inspecting metadata without following the item…");
            try
            {
                // An unopened recording is inspected read-only through the export explorer, and
                // the tree selection is not consulted.
                if (!string.IsNullOrEmpty(Model.UnopenedRecordingPath))
                {
                    var readonlyInspection = await Application.Current!.CreatePlatformApplicationBase().OpenExportExplorerAsync(
                        Model.UnopenedRecordingPath,
                        Model.RootToken,
                        false);
                    // Status text is capped at 150 characters, so a 400-character result shows
                    // only its first 150.
                    if (!_disposed)
                        Model.SetStatus(readonlyInspection[..Math.Min(150, readonlyInspection.Length)]);
                    return;
                }
                string? focus = Model.Selection.Focus;
                // Uses the default item when nothing is focused or no tree is loaded.
                var item = focus != null && Model.Tree != null ? Model.Tree.Items[focus] : default;
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    (AnalysisNode Node, ulong Revision, TaintSnapshot Taint) current;
                    bool branch;
                    // Recorded items carry their node directly, with revision 0 and an empty
                    // taint. Otherwise the node is captured from the branch, and disposing the
                    // capture releases it at the end of the pass.
                    if (item.CapturedNode != null)
                    {
                        current = (item.CapturedNode, 0, TaintSnapshot.Empty);
                        branch = false;
                    }
                    else
                    {
                        using var revision = (await Model.CaptureBranchRevisionsAsync(item.NodeId!.Value, 1, HistoryToken))[0];
                        current = (revision.Node, revision.ResolvedRevision, revision.Taint);
                        branch = true;
                    }
                    // Only an unavailable captured node is resolved. An unavailable branch node
                    // falls through to the final return without setting a status.
                    if (current.Node.Kind == AnalysisKind.Unavailable)
                    {
                        if (!branch)
                        {
                            bool resolved = await Model.ResolveUnavailableNodeAsync(
                                current.Node,
                                HistoryToken);
                            if (!_disposed)
                                Model.SetStatus(resolved ? current.Node.Problem!.ToString() : "This item is no longer present in the displayed result.");
                            return;
                        }
                    }
                    else if (IsInspectable(current.Node.Kind))
                    {
                        // This call awaits, so everything read from Model afterwards is checked
                        // against what was captured before it.
                        string inspection = await Application.Current!.CreatePlatformApplicationBase().InspectStoppedItemAsync(
                            current.Node.Name,
                            current.Node.Kind,
                            HistoryToken);
                        var recoveredCaptured = Model.BranchRuntime?.Snapshot;
                        if (!_disposed && !ReferenceEquals(Model.BranchRuntime, recoveredCaptured))
                        {
                            Model.SetStatus("Refresh required: the active result changed while inspecting.");
                            return;
                        }
                        // A merge is attempted only while the branch revision is still the one
                        // captured at the start of this pass.
                        if (!_disposed && Model.BranchRuntime is { } activeBranch
                            && recoveredCaptured != null
                            && activeBranch.CurrentRevision == current.Revision)
                        {
                            AnalysisNode? currentSubject;
                            // The node may have left the active snapshot during the await, and a
                            // missing key means no merge.
                            try { currentSubject = activeBranch.Snapshot.Nodes[item.NodeId!.Value]; }
                            catch (KeyNotFoundException) { currentSubject = null; }
                            AnalysisTreeItem currentItem = Model.Tree != null
                                && item.NodeId is { } subjectId
                                && Model.Tree.Items.TryGetValue(subjectId, out var treeItem)
                                    ? treeItem : default;
                            // Every condition must hold: same identity as captured, same root,
                            // same tree key, and the page revision still matching the node in the
                            // active snapshot. An item without a page is checked as a one-child
                            // page.
                            if (currentSubject != null
                                && item.NodeId is { } capturedSubjectId
                                && currentSubject.Identity.Equals(
                                    recoveredCaptured.Nodes[capturedSubjectId].Identity)
                                && currentSubject.RootId == item.RootId
                                && currentSubject.Identity.Equals(
                                    recoveredCaptured.Nodes[capturedSubjectId].Identity)
                                && currentItem.Key == item.Key
                                && (item.Page ?? NodePage.FromChildCount(1, false)) is { Revision: { } revision }
                                && DiskSpaceWindow.PageMatchesNode(
                                    activeBranch.Snapshot,
                                    currentSubject,
                                    new NodePage(revision, 0, 1)))
                            {
                                // Detaches only this node's branch, with taint derived from the
                                // taint captured at the start of the pass. It is then published
                                // under the current branch operation.
                                var branchPublication = Model.TryPublishMetadataMerge(
                                    activeBranch.DetachBranch(
                                        item.NodeId!.Value,
                                        activeBranch.DetachedBranchTaint(item.NodeId.Value, current.Taint)),
                                    Model.BranchOperation!.Value,
                                    [item.NodeId.Value]);
                                if (branchPublication.Published && !_disposed)
                                    Model.SetStatus("Applied metadata merge needs a fresh desired-action review.");
                                else if (!_disposed && branchPublication.SafeStatus != null)
                                    Model.SetStatus(DiskSpaceWindow.AppendState("Metadata recovery rejected.", branchPublication.SafeStatus));
                                return;
                            }
                            // The first mismatch retries the whole pass with a fresh capture; the
                            // second gives up.
                            if (attempt == 0)
                                continue;
                            Model.SetStatus("Metadata recovery rejected. Refresh required: the item or its branch changed while inspecting.");
                            return;
                        }
                        // Reached when no branch runtime is active or its revision has moved on,
                        // so the plain inspection text is shown.
                        if (!_disposed)
                            Model.SetStatus(inspection[..Math.Min(150, inspection.Length)]);
                    }
                    else if (!_disposed)
                        Model.SetStatus("This item has no metadata view.");
                    // Every path leaves after one pass; only the attempt-0 retry continues the
                    // loop.
                    return;
                }
            }
            catch (OperationCanceledException) when (_disposed)
            {
            }
            catch (Exception ex) when (DiskSpaceWindow.IndexedExpectedError(ex))
            {
                // A close that could not be confirmed is recorded on the window before the message
                // is shown.
                if (AnalysisCloseUnconfirmedException.IsPresent(ex))
                    _window.RecordIndexedCloseFailure(ex);
                Model.SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Returns false so the caller can treat the gesture as unhandled while comparing or when
        /// there is no history in that direction.
        /// </summary>
        public bool TryNavigateHistory(bool forward)
        {
            if (IsComparison || (forward ? Model.Selection.ForwardScope : Model.Selection.BackScope) == null)
                return false;
            if (forward)
                Model.Forward();
            else
                Model.Back();
            return true;
        }

        /// <summary>
        /// The order of checks matters. An open dialog takes only the review-cancel key, and a
        /// comparison takes only the filter key. A focused text box keeps every key except filter.
        /// </summary>
        public void HandleKeys(KeyEventArgs e)
        {
            if (e.Handled)
                return;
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
            // Focus is read before the filter check, so the filter shortcut still works while
            // typing but every later shortcut is skipped.
            bool editing = _window.FocusManager?.GetFocusedElement() is TextBox;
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
            if (editing)
                return;

            if (CleanupVerb(command) is { } cleanup)
            {
                // The cleanup review is started without awaiting, and the key is marked handled at
                // once.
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
                // Mark and Enter apply only when keyboard focus is within the list or one of the
                // charts.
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

        /// <summary>
        /// Repeated calls do nothing. Timers and the change subscription stop first so no refresh
        /// runs during teardown. The window then tracks the model close and outstanding work
        /// together.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _timer.Stop();
            _filterTimer.Stop();
            _scanTicker.Stop();
            Model.Changed -= Refresh;
            _startViewLoad?.Cancel();
            _markReviewCloser?.Close();
            _deferredReviewCloser?.Close();
            // CloseAsync starts before the model is disposed. Its task is combined with
            // Model.CloseCompletion so the window learns when both have finished.
            var actualClose = _actualWork.CloseAsync();
            _treemap.Clear();
            _sunburst.Clear();
            _list.ItemsSource = null;
            ReleaseComparisonView();
            Model.Dispose();
            _window.TrackIndexedClose(Task.WhenAll(Model.CloseCompletion, actualClose), _admission);
        }

        /// <summary>
        /// Returns a choice only for a non-live tree with history services, where the focused
        /// captured node is a file or folder under a root with the "file" scheme. Otherwise it
        /// returns null.
        /// </summary>
        private RecordedSourceChoice? RecordedChoice()
        {
            AnalysisNode? node = null;
            var tree = Model.Tree;
            if (tree != null && tree.Snapshot.Origin != AnalysisOrigin.Live
                && Model.HistoryServices != null)
            {
                node = tree.Items.GetValueOrDefault(Model.Selection.Focus ?? "")?.CapturedNode;
                if (node is not ({ Kind: AnalysisKind.Directory } or { Kind: AnalysisKind.File })
                    || !tree.Snapshot.Roots.Any(root =>
                        root.Id == node.RootId && root.Scheme == "file"))
                    return null;
            }
            return node == null
                ? null
                : new RecordedSourceChoice(node.Name, node.Kind);
        }

        /// <summary>
        /// Builds and shows the dialog that opens a recorded file or folder as a separate history
        /// copy.
        /// </summary>
        private async Task BindRecordedSourceAsync(RecordedSourceChoice choice)
        {
            if (_disposed || ((IAnalysisSessionView)this).Busy)
                return;
            var choiceSnapshot = Model.Tree;
            // The choice stays valid only while the same tree object is displayed and its running
            // state matches the model. It is checked before the dialog, after the recipe await,
            // and again after the dialog closes.
            Func<bool> choiceCurrent = () =>
            {
                var live = Model.Tree;
                return !_disposed && choiceSnapshot != null && live != null
                    && ReferenceEquals(live, choiceSnapshot)
                    && Model.Running == choiceSnapshot.Snapshot.Activity.Running;
            };
            if (!choiceCurrent() || RecordedChoice() != choice)
                return;
            var snapshot = choiceSnapshot!;
            bool running = snapshot.Snapshot.Activity.Running;
            // Dirty means the snapshot has safe changes or an applied observation index other than
            // 0.
            bool dirty = snapshot.SafeChanges
                || snapshot.Snapshot.Changes.AppliedObservationIndex != 0;
            // A running session never uses the default craft recipe.
            string? craftId = running
                ? null
                : _window.Settings.DefaultRecipeCraftId;
            RecipeValue? craftRecipe = craftId == null
                ? null
                : await _window.Settings.ResolveDefaultRecipeAsync();
            if (!choiceCurrent() || RecordedChoice() != choice)
                return;
            // An ineligible recipe is dropped, while craftId keeps its resolved value.
            if (craftRecipe != null
                && !LanteZo.Core.AnalysisJourney.CraftInputs.IsEligible(craftRecipe))
                craftRecipe = null;
            var intro = new StackPanel { Spacing = 8 };
            intro.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap,
                Text = choice.Kind == AnalysisKind.File
                    ? "The recorded inventory proves this file still has its recorded size and timestamp."
                    : "The recorded inventory proves this folder still exists. New current-source observations will be stored separately." });
            if (choice.HasName)
            {
                var name = new CheckBox { Content = "Require this exact recorded name" };
                AutomationProperties.SetName(name, "Require recorded name");
                name.IsCheckedChanged += (_, _) =>
                {
                    choice.RequireNameMatch = name.IsChecked == true;
                    // Changing either option withdraws AcceptManifest, so an earlier acceptance
                    // does not carry over to changed settings.
                    choice.AcceptManifest = false;
                };
                intro.Children.Add(name);
            }
            if (dirty)
            {
                var dirto = new CheckBox
                {
                    Content = choice.Kind == AnalysisKind.Directory
                        ? "Do not rescan changed folders"
                        : "Do not rescan different edited contents",
                };
                AutomationProperties.SetName(dirto, choice.Kind == AnalysisKind.Directory
                    ? "Do not rescan changed folders" : "Do not rescan different edited contents");
                dirto.IsCheckedChanged += (_, _) =>
                {
                    choice.PruneChanged = dirto.IsChecked == true;
                    choice.AcceptManifest = false;
                };
                intro.Children.Add(dirto);
            }
            else if (choice.Kind == AnalysisKind.File
                && choice.RequireExactContents == false)
                choice.RequireExactContents = true;
            ComboBox? visited = null;
            if (choice.Kind == AnalysisKind.Directory && dirty)
            {
                visited = new ComboBox { ItemsSource = DiskSpaceWindow.TreeChoices, SelectedItem = "Show it” as its saved row" };
                intro.Children.Add(new DialogField("What happens to changed material?", visited, "Saved rows are never deleted. The source names the current fact."));
            }
            // constrained is computed once, when the dialog is built. Later toggles do not
            // recompute it, so the width, the rescan default and the recipe note reflect the
            // initial state.
            bool constrained = dirty || !choice.RequireExactContents
                || (visited != null && (string)visited.SelectedItem! != "Keep the saved row exactly as recorded")
                || (choice.AcceptManifest && choice.HasName);
            CheckBox? rescan = null;
            if (running)
                intro.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = (Avalonia.Media.IBrush?)Avalonia.Media.Brushes.DarkSlateGray, Text = "This live session stays independent while the unexpanded items are separately indexed." });
            else
            {
                // The rescan box starts checked only when constrained and no default recipe is
                // set.
                rescan = new CheckBox { Content = "Let the separate indexed result’s Rescan recover uncertain or changed limits", IsChecked = constrained && craftId == null };
                RescanConstraintHint.Bind(rescan, choice);
                AutomationProperties.SetHelpText(rescan, "When checked, this copy’s Rescan starts uncertain or changed descendants again. Leave it unchecked when pruned or visited folders contain already-saved dirty descendants you may inspect independently.");
                intro.Children.Add(rescan);
            }
            if (craftId != null && !constrained)
                intro.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = (Avalonia.Media.IBrush?)Avalonia.Media.Brushes.DarkSlateGray, Text = choice.Kind == AnalysisKind.File
                    ? "Precise Recipe Craft still uses the unchanged-file rules."
                    : "Using the saved default to recover uncertain or changed limits. To re-show changed saved material as user-visited, drop this and press Edit filter, as you cannot combine both explicit craft and User-visited467143continuation at this time." });
            var plan = new DialogPlan<RootResult> { Title = "Open recorded result",
                Subtitle = running ? "Open another history copy" : "Open a constrained history copy",
                Intro = intro, AutomationId = "OpenRecordedHistoryCopy", DialogMaxWidth = constrained ? 660 : 520,
                ConfirmLabel = "Open", CancelLabel = "Cancel", KeyboardCancelLabel = "Cancel",
                ConfirmAccessibleText = "Open recorded result",
                CancelAccessibleText = "Cancel recorded result",
                Validate = _ => dirty && !choice.RequireExactContents || choice.AcceptManifest ? DialogValidation.Valid.WithWarning("Only matching recorded rows or current files can create this copy.") : DialogValidation.Valid,
                Commit = () => new RootResult(new BoundTarget(Model.RootToken, null), new RescanIntent(
                    !dirty ? CraftRescanPostAction.None : choice.Kind == AnalysisKind.Directory
                        ? ((string)visited!.SelectedItem! == "Keep the saved row exactly as recorded" ? CraftRescanPostAction.KeepMaterialVisible : CraftRescanPostAction.ShowChangedAsVisited)
                        : CraftRescanPostAction.None, craftId, choice.RequireExactContents,
                    choice.AcceptManifest && choice.HasName, axis: choice.Kind == AnalysisKind.Directory ? choice.Axis : null,
                    requireNameMatch: choice.HasName && (choice.RequireNameMatch || choice.AcceptManifest),
                    pruneChangedProven: choice.Kind == AnalysisKind.Directory && choice.PruneChanged,
                    rescanUnknowns: rescan?.IsChecked == true, analyzeUnknown: false,
                    craftRecipe: craftRecipe)) };
            ApplyUserPruneDefault(plan);
            var result = await _window.EditDialogAsync(plan);
            // The choice is checked again because the tree may have changed while the dialog was
            // open.
            if (result.Value != null && choiceCurrent() && RecordedChoice() == choice)
                Model.RequestOpenRecordedSource(result.Value);
        }
    }
}
