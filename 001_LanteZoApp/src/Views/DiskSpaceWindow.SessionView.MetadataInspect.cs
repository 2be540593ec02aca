/*
 * Inspects the metadata of the focused analysis item and reports the outcome through the model's
 * status line. A pending unopened recording is inspected read-only instead. Otherwise the item's
 * node comes either from its captured copy or from a freshly captured branch revision. When the
 * live branch still holds that revision, the item is checked against the current snapshot and
 * tree. On a match, its detached branch is published as a metadata merge.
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
        /// Does nothing once the view is disposed or while the model cannot stop the entity. Every
        /// other path ends in a status message, an early return or one of the handled exceptions.
        /// </summary>
        private async Task InspectAsync()
        {
            if (_disposed || !Model.CanStopEntity)
                return;
            // The entered scope lasts until the method leaves by any path, including the early
            // returns and the caught exceptions.
            using var actualWork = _actualWork.Enter();
            Model.SetStatus("Inspecting metadata without following the item…");
            try
            {
                // A recording path that is not yet opened takes precedence: it is inspected on its
                // own, and the selection and tree are not consulted.
                if (!string.IsNullOrEmpty(Model.UnopenedRecordingPath))
                {
                    var readonlyInspection = await Application.Current!.CreatePlatformApplicationBase().OpenExportExplorerAsync(
                        Model.UnopenedRecordingPath,
                        Model.RootToken,
                        false);
                    // Only the first 150 characters reach the status line: a 400-character report
                    // shows characters 0 to 149, while a 90-character one is shown whole.
                    if (!_disposed)
                        Model.SetStatus(readonlyInspection[..Math.Min(150, readonlyInspection.Length)]);
                    return;
                }
                string? focus = Model.Selection.Focus;
                // With no focus or no tree, the item is the default value. It is read once, so a
                // second attempt works with the same item.
                var item = focus != null && Model.Tree != null ? Model.Tree.Items[focus] : default;
                // At most two passes run. The first may be abandoned when the live branch no
                // longer matches the item, and the second then either merges or reports the
                // rejection.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    (AnalysisNode Node, ulong Revision, TaintSnapshot Taint) current;
                    bool branch;
                    // A captured node has no revision or taint of its own, so it is treated as
                    // revision 0 with an empty taint and as not coming from the branch.
                    if (item.CapturedNode != null)
                    {
                        current = (item.CapturedNode, 0, TaintSnapshot.Empty);
                        branch = false;
                    }
                    else
                    {
                        // One revision of the item's branch is captured. The revision object is
                        // disposed as soon as this block ends, after its node, revision and taint
                        // were copied out.
                        using var revision = (await Model.CaptureBranchRevisionsAsync(item.NodeId!.Value, 1, HistoryToken))[0];
                        current = (revision.Node, revision.ResolvedRevision, revision.Taint);
                        branch = true;
                    }
                    if (current.Node.Kind == AnalysisKind.Unavailable)
                    {
                        // Only an unavailable captured node is resolved. An unavailable node from
                        // the branch falls through to the final return without changing the
                        // status.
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
                        // A merge is considered only while the live branch is still at the
                        // revision captured before the inspection awaited.
                        if (!_disposed && Model.BranchRuntime is { } activeBranch
                            && recoveredCaptured != null
                            && activeBranch.CurrentRevision == current.Revision)
                        {
                            AnalysisNode? currentSubject;
                            try { currentSubject = activeBranch.Snapshot.Nodes[item.NodeId!.Value]; }
                            catch (KeyNotFoundException) { currentSubject = null; }
                            AnalysisTreeItem currentItem = Model.Tree != null
                                && item.NodeId is { } subjectId
                                && Model.Tree.Items.TryGetValue(subjectId, out var treeItem)
                                    ? treeItem : default;
                            // The node must still have the same identity in the live snapshot as
                            // in the captured one, under the same root and tree key. Its page, or
                            // a one-child page when it has none, must also match the node.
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
                                // The item's node is detached from the live branch with a taint
                                // derived from the captured one and offered as a merge over that
                                // single item. The publication result picks the status.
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
                            // A mismatch on the first pass retries the capture. On the second pass
                            // it is reported as a rejection.
                            if (attempt == 0)
                                continue;
                            Model.SetStatus("Metadata recovery rejected. Refresh required: the item or its branch changed while inspecting.");
                            return;
                        }
                        if (!_disposed)
                            Model.SetStatus(inspection[..Math.Min(150, inspection.Length)]);
                    }
                    else if (!_disposed)
                        Model.SetStatus("This item has no metadata view.");
                    return;
                }
            }
            catch (OperationCanceledException) when (_disposed)
            {
            }
            catch (Exception ex) when (DiskSpaceWindow.IndexedExpectedError(ex))
            {
                // Expected errors go to the status line, and a close that was not confirmed is
                // recorded on the window first. Other exceptions leave the method.
                if (AnalysisCloseUnconfirmedException.IsPresent(ex))
                    _window.RecordIndexedCloseFailure(ex);
                Model.SetStatus(ex.Message);
            }
        }
    }
}
