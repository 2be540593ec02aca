using LanteZo.App.Services;
using LanteZo.Core.Analysis;

namespace LanteZo.App.ViewModels;

public sealed partial class DiskSpaceViewModel
{
    /// <summary>
    /// The literal captured path of the focused entry, joined from its recorded names up to its
    /// root's locator; when there is none, a null path and the reason to show instead.
    /// </summary>
    internal (string? Path, string Reason) FocusedClipboardPath()
    {
        var tree = Tree;
        if (_disposed || tree is null) return (null, "This analysis is closed.");
        // Groups and other accounting buckets have no path of their own.
        if (Selection.Focus is not { } key || tree.Items.GetValueOrDefault(key) is not { Synthetic: false, NodeId: { } id })
            return (null, "Choose a captured entry with a literal path.");
        var nodes = tree.Snapshot.Nodes.ToDictionary(node => node.Id);
        if (!nodes.TryGetValue(id, out var focused)
            || tree.Snapshot.Roots.FirstOrDefault(root => root.Id == focused.RootId) is not { } binding)
            return (null, "No location was recorded for this entry.");
        var (text, reason) = AnalysisClipboardPath.Format(binding, ClipboardAncestry(focused, nodes));
        return (text, reason ?? "");
    }

    /// <summary>The entry, then each recorded parent up to the top-level name (ParentId 0).</summary>
    private static IEnumerable<AnalysisClipboardPath.Part> ClipboardAncestry(AnalysisNode node, Dictionary<ulong, AnalysisNode> nodes)
    {
        for (AnalysisNode? current = node; current is not null;
             current = current.ParentId == 0 ? null : nodes.GetValueOrDefault(current.ParentId))
            yield return new(current.Name, current.NameEncoding, current.RawName, current.ParentId == 0);
    }
}
