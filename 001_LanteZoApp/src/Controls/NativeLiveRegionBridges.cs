using System;
using System.Reflection;
using Avalonia.Automation.Peers;
using LanteZo.Core.Diagnostics;

namespace LanteZo.App.Controls;

/// <summary>
/// Carries live-region announcements to the platform's accessibility layer: on Windows
/// through Avalonia's UIA provider nodes, and on macOS by invalidating the peers on the
/// path from the window to the announcing peer.
///
/// Avalonia's internal members are reached by reflection: if one is missing, the
/// bridge is disabled, reported once, and announcements fall back to Avalonia's own
/// behavior.
/// </summary>
static class NativeLiveRegionBridges
{
    /// <summary>
    /// Assembly-qualified, so Type.GetType resolves it through that assembly and gives null where
    /// the assembly or type cannot be found.
    /// </summary>
    internal const string UiaNodeType = "Avalonia.Win32.Automation.AutomationNode, Avalonia.Win32.Automation";
    internal const string UiaNodeMethod = "GetOrCreate";
    internal const string InvalidateChildrenMethod = "InvalidateChildren";

    /// <summary>
    /// Each flag turns its path off for the rest of the process after the first failure, so each
    /// warning is written once.
    /// </summary>
    static bool s_uiaDisabled;
    static bool s_macDisabled;
    static bool s_relinkDisabled;

    /// <summary>
    /// Splices <paramref name="peer"/> back into the window's tree by invalidating and
    /// re-reading each ancestor on the path whose child does not report it as its parent.
    /// False where the peer cannot be reached from the window, so the caller retries later.
    /// </summary>
    internal static bool Relink(AutomationPeer root, AutomationPeer peer)
    {
        if (s_relinkDisabled)
            return false;

        try
        {
            // Already reachable, so nothing is invalidated.
            if (AutomationPaths.Reaches(peer, root))
                return true;

            // A missing member is thrown into the catch below, so it disables relinking like any
            // other failure.
            var invalidateChildren = s_invalidateChildren ?? throw new MissingMethodException(
                nameof(ControlAutomationPeer), NativeLiveRegionBridges.InvalidateChildrenMethod);
            var path = AutomationPaths.FromWindow(root, peer);
            if (path is null)
                return false;

            // The peer is appended so the loop also compares its own parent link.
            path.Add(peer);
            // Starts at one: each entry is compared with the one before it, and the root has none.
            for (var i = 1; i < path.Count; i++)
                if (!ReferenceEquals(path[i].GetParent(), path[i - 1])
                    && path[i - 1] is ControlAutomationPeer ancestor)
                {
                    invalidateChildren.Invoke(ancestor, null);
                    // Reading the children right after invalidating them rebuilds the ancestor's
                    // list now rather than on the next read.
                    ancestor.GetChildren();
                }

            // Checked again rather than assumed, so false reports a splice that did not take.
            return AutomationPaths.Reaches(peer, root);
        }
        catch (Exception ex)
        {
            s_relinkDisabled = true;
            // Reflection wraps an exception thrown by the invoked member, so the inner message is
            // the useful one.
            AppLog.Warn("Focus links on macOS fall back to Avalonia's default behavior: "
                + (ex.InnerException ?? ex).Message);
            return false;
        }
    }

    /// <summary>
    /// Looked up on first use of the Windows path, not when the class is initialized.
    /// </summary>
    static readonly Lazy<MethodInfo?> s_uiaNode = new(static () =>
        UiaNodeMember(Type.GetType(UiaNodeType)));
    static readonly MethodInfo? s_invalidateChildren = InvalidateChildrenMember();

    /// <summary>Whether announcements go through the macOS bridge; on by default on macOS.</summary>
    internal static bool UseMacBridge { get; set; } = OperatingSystem.IsMacOS();

    /// <summary>The provider node factory, or null where it has another shape.</summary>
    internal static MethodInfo? UiaNodeMember(Type? nodeType)
    {
        // Only a public static method taking exactly one AutomationPeer matches.
        var method = nodeType?.GetMethod(UiaNodeMethod, BindingFlags.Public | BindingFlags.Static,
            [typeof(AutomationPeer)]);

        // Any other return type counts as another shape and disables the Windows path.
        return method?.ReturnType == nodeType ? method : null;
    }

    /// <summary>Marks the peer's children stale so the next read reflects every change since.</summary>
    internal static MethodInfo? InvalidateChildrenMember()
        => typeof(ControlAutomationPeer).GetMethod(InvalidateChildrenMethod,
            BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes);

    /// <summary>
    /// Returns the UIA provider node for the peer, creating it if needed, or null where
    /// it cannot be had.
    /// </summary>
    internal static object? TrackOnWindows(AutomationPeer peer)
    {
        if (s_uiaDisabled)
            return null;

        try
        {
            var uiaNode = s_uiaNode.Value ?? throw new MissingMethodException(
                UiaNodeType, UiaNodeMethod);
            // Static method, so the target is null.
            return uiaNode.Invoke(null, [peer]);
        }
        catch (Exception ex)
        {
            s_uiaDisabled = true;
            AppLog.Warn("Live regions on Windows fall back to Avalonia's default behavior: "
                + (ex.InnerException ?? ex).Message);
            return null;
        }
    }

    /// <summary>
    /// Invalidates the children of every control peer along the window-to-peer path, so
    /// the next read of the tree picks up the peer.
    /// </summary>
    internal static void TrackOnMac(AutomationPeer root, AutomationPeer peer)
    {
        if (s_macDisabled)
            return;

        try
        {
            var invalidateChildren = s_invalidateChildren ?? throw new MissingMethodException(
                nameof(ControlAutomationPeer), NativeLiveRegionBridges.InvalidateChildrenMethod);
            foreach (var peerInPath in AutomationPaths.FromWindow(root, peer) ?? [])
                if (peerInPath is ControlAutomationPeer ancestor)
                    invalidateChildren.Invoke(ancestor, null);
        }
        catch (Exception ex)
        {
            s_macDisabled = true;
            AppLog.Warn("Live regions on macOS fall back to Avalonia's default behavior: "
                + (ex.InnerException ?? ex).Message);
        }
    }
}
