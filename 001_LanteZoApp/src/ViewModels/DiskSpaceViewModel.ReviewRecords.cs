/*
 * Records used when reviewing analysis results. An unread item exposes its node's id, display name
 * and folder flag. A deferred selection review holds a snapshot lease so its captured revision
 * stays readable until the review is disposed.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanteZo.App.Services;
using LanteZo.Core;
using LanteZo.Core.Analysis;
using LanteZo.Platform.Windows.Analysis;
using System.Collections.Immutable;

namespace LanteZo.App.ViewModels;

internal sealed record FastNtfsScopeReview(
    string Selection,
    string Volume,
    AnalysisComponentPreset Components);

public sealed record AnalysisUnreadItem(
    string Key,
    AnalysisNode Node,
    string Path,
    AnalysisIssue Issue)
{
    public ulong NodeId => Node.Id;
    public string Name => AnalysisNames.DisplayName(Node, 256);
    public bool IsFolder => Node.Kind == AnalysisKind.Directory;
}

internal sealed class AnalysisDeferredSelectionReview(
    Guid request,
    AnalysisSelection selection,
    AnalysisSavedView view,
    string scopeLabel,
    LanteZo.Core.Analysis.AnalysisSnapshotLease owner) : IDisposable
{
    /// <summary>
    /// This review owns the lease, and Dispose releases it.
    /// </summary>
    private LanteZo.Core.Analysis.AnalysisSnapshotLease _owner = owner;
    internal Guid Request => request;
    internal LanteZo.Core.Analysis.AnalysisSelection Selection => selection;
    internal LanteZo.Core.Analysis.AnalysisSavedView View => view;
    internal LanteZo.Core.Analysis.AnalysisSnapshot Snapshot => _owner.Snapshot;
    internal string ScopeLabel => scopeLabel;
    /// <summary>
    /// Binary search by Id, which requires Snapshot.Nodes to be sorted ascending by Id. For
    /// example, with ids [3,7,9] and a search for 9, middle 1 holds 7, so low becomes 2, and middle
    /// 2 matches. A missing id throws instead of returning null.
    /// </summary>
    internal LanteZo.Core.Analysis.AnalysisNode Node(ulong id)
    {
        var nodes = Snapshot.Nodes;
        var low = 0;
        var high = nodes.Length - 1;
        while (low <= high)
        {
            // This midpoint form cannot overflow for large indices.
            var middle = low + ((high - low) / 2);
            var candidate = nodes[middle];
            if (candidate.Id == id)
                return candidate;
            if (candidate.Id < id)
                low = middle + 1;
            else
                high = middle - 1;
        }
        throw new InvalidDataException("The reviewed path is absent from its captured revision.");
    }

    /// <summary>
    /// Retain returns a separate review holding its own retained lease, so each copy must be
    /// disposed on its own.
    /// </summary>
    internal AnalysisDeferredSelectionReview Retain() => new(Request, Selection, View, ScopeLabel, _owner.Retain());

    public void Dispose() => _owner.Dispose();
}
