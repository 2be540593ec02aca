using System.Collections.Immutable;
using LanteZo.App.Services;
using LanteZo.Core.Analysis;

namespace LanteZo.App.ViewModels;

public sealed partial class DiskSpaceViewModel : IDisposable, IAnalysisSavedReferenceTarget
{
    /// <summary>
    /// The snapshot a rebuild draws from: the live session's (its final result once finished),
    /// else the captured owner, else the lease already shown, else the opened inventory. Null when
    /// only a plain observation is held.
    /// </summary>
    private AnalysisSnapshotLease? AcquireProjectionLease()
        => _session is { } session ? session.AcquireSnapshot() : (_capturedOwner ?? _lease)?.Retain() ?? _inventory?.Retain();

    /// <summary>
    /// Builds the tree for the query, root, panel filter and grouping, then the table of the
    /// scope it resolves to, with the expanded rows opened.
    /// </summary>
    private (AnalysisTree Tree, TableTree Order, string Scope)? BuildProjection(
        AnalysisSnapshot? snapshot, string query, string scope, string? root, AnalysisMetric metric,
        bool caseSensitive, AnalysisTableSort sort, bool descending, ImmutableHashSet<string> expanded,
        AnalysisGroupingDimension grouping, AnalysisGroupingDimension? previousGrouping,
        HierarchyTarget? hierarchyTarget, string? panelFilter, bool showUnknown,
        AnalysisRootDisplayIds? rootDisplayIds, CancellationToken token)
    {
        if (snapshot is null) return null;
        var view = new AnalysisSavedView(metric, AnalysisSavedView.Default.Chart, query, root, scope,
            caseSensitive, showUnknown, sort, descending)
        {
            Grouping = grouping,
            RootDisplayIds = rootDisplayIds,
            PanelFilter = panelFilter
        };
        var tree = BuildCapturedTree(snapshot, view, _zone, token);
        var requested = ProjectionScope(tree, scope, previousGrouping, hierarchyTarget);
        return (tree, BuildTable(tree, requested, expanded, sort, descending, token), requested);
    }
}
