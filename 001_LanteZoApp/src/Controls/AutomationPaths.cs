using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.VisualTree;

namespace LanteZo.App.Controls;

/// <summary>Where a peer stands in a window's automation tree, and the way to it through the controls.</summary>
internal static class AutomationPaths
{
    /// <summary>Whether the peer's automation parents lead up to the root.</summary>
    internal static bool Reaches(AutomationPeer peer, AutomationPeer root)
    {
        // A cycle or a runaway chain stops the walk instead of looping.
        var seen = new HashSet<AutomationPeer>(ReferenceEqualityComparer.Instance);
        for (AutomationPeer? current = peer; current is not null && seen.Add(current); current = current.GetParent())
            if (ReferenceEquals(current, root)) return true;
        return false;
    }

    /// <summary>
    /// The peers of the controls from the window down to the peer's owner's parent, in that
    /// order, the root first; null when the peer's owner is not in the root's window.
    /// </summary>
    internal static List<AutomationPeer>? FromWindow(AutomationPeer root, AutomationPeer peer)
    {
        if (root is not ControlAutomationPeer { Owner: var window } || peer is not ControlAutomationPeer { Owner: var owner })
            return null;
        var path = new List<AutomationPeer>();
        foreach (Visual ancestor in owner.GetVisualAncestors())
        {
            if (ancestor is not Control control) continue;
            if (ReferenceEquals(control, window))
            {
                path.Add(root);
                path.Reverse();
                return path;
            }
            path.Add(ControlAutomationPeer.CreatePeerForElement(control));
        }
        return null;
    }
}
