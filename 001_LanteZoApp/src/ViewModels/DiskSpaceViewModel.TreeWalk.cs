using LanteZo.Core.Analysis;

namespace LanteZo.App.ViewModels;

// Where a row stands in the published tree: inside a branch, a branch the table can open, and
// the folder a root of the snapshot stands for.
public sealed partial class DiskSpaceViewModel
{
    /// <summary>True when <paramref name="key"/> is <paramref name="branch"/> or lies below it.</summary>
    private static bool IsWithin(AnalysisTree tree, string key, string branch)
    {
        // Depth is capped as the breadcrumbs cap it, so a malformed chain ends the walk.
        for (int hops = 0; hops <= 257; hops++)
        {
            if (key == branch) return true;
            if (key == AnalysisTree.RootKey) return false;
            key = tree.ParentOf(key);
        }
        return false;
    }

    /// <summary>True when the table can expand the row in place: an explorable item with children.</summary>
    private static bool OpensInTable(AnalysisTree tree, AnalysisTreeItem item) =>
        !item.Synthetic && tree.CanExplore(item.Key) && (item.Children.Length != 0 || item.Members.Length != 0);

    /// <summary>The folder item of the snapshot root with the given id; null when that root is no shown folder.</summary>
    private static AnalysisTreeItem? RootFolder(AnalysisTree tree, string rootId) =>
        tree.Snapshot.Nodes.FirstOrDefault(node => node.ParentId == 0 && node.RootId == rootId) is { } node
            && tree.Items.GetValueOrDefault(AnalysisTree.Key(node.Id)) is { Kind: AnalysisKind.Directory } item
            && tree.CanExplore(item.Key)
            ? item : null;
}
