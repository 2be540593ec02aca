using Avalonia.Input;
using LanteZo.App.ViewModels;
using LanteZo.Core.Listing;
using LanteZo.Core.Resources;

namespace LanteZo.App.Services;

internal static class DropTargetAdmission
{
    internal const string ChangedTargetMessage =
        "The drop target changed during the drag. Drop again onto the folder you want to use.";
    internal const string ExternalMoveRefusal =
        "Moving files by dragging from another app is not available here. Release Shift to copy them, or use F5 in LanteZo to choose a destination.";
    internal const string StagedMoveRefusal =
        "These items were copied out of an archive, a server or a device to be dragged, so dragging cannot move them. Release Shift to copy them, or use F6 to move them.";

    // Admission is re-evaluated while the pointer moves, so it reads capability flags and a
    // destination; it never awaits the network it represents.
    internal static (Offer? Offer, string? Refusal) Check(
        PanelViewModel panel, bool hasFilePayload, bool move,
        bool ownDrag = false, bool ownItems = false, Location? ownSource = null,
        IReadOnlyList<ItemRef>? sourceItems = null)
    {
        if (!hasFilePayload)
            return (null, "This drop contains no files or folders. Select items and drop them onto a supported folder.");
        // This is checked before the panel, so the refusal text is the same everywhere. DragIntent
        // recognises it by that text.
        if (move && !ownDrag)
            return (null, ExternalMoveRefusal);
        var tab = panel.ActiveTab;
        // A disposed listing or a tab without a location cannot take a drop.
        if (tab is not { Listing.IsDisposed: false } || tab.Location is not { } destination)
            return (null, "This panel has no available destination. Open a local folder and try again.");
        if (ownSource?.Scheme == "reg")
        {
            if (move) return (null, "Registry drag copies or exports only. Release Shift and try again.");
            if (!destination.IsFileSystem && destination.Scheme != "reg")
                return (null, "Drop Registry items onto a local folder to export .reg, or onto another Registry key to copy.");
        }
        else if (ownSource?.Scheme == "computer")
        {
            if (move) return (null, "A whole drive can be copied, not moved. Release Shift and try again.");
            if (!destination.IsFileSystem || sourceItems is not { Count: 1 } || sourceItems[0].Kind != EntryKind.Drive)
                return (null, "Select one drive and drop it onto a local folder for a reviewed copy of its contents.");
        }
        else if (destination.Scheme == "reg" && ownSource is not null)
            return (null, "Drop Registry items here to review a Registry copy. Import .reg files through File → Import .reg.");
        if (destination.Scheme == "reg" && !ownItems)
            return (null, "Use File → Import .reg to review files before changing the Registry, or choose a local folder with F5.");
        // An empty path is the Registry root, which cannot take items.
        if (destination.Scheme == "reg" && destination.Path.Length == 0)
            return (null, "Open a Registry key before dropping Registry items here, or choose a local folder with F5.");
        // Servers and the Registry pass here even though they are not file-system locations.
        if (!destination.IsFileSystem && destination.Scheme is not ("ftp" or "sftp" or "reg"))
            return (null, "This panel cannot receive a file drop. Use F5 to choose a local folder or supported server.");
        if (tab.Listing.State != ListingState.Loaded || tab.Listing.IsPartial || tab.Listing.LastRefreshError is not null)
            return (null, "This folder is not available for a drop. Reconnect or refresh it, then try again; F5 also lets you choose another destination.");
        var provider = panel.Services.Providers.For(destination);
        // The Registry skips the Write capability check. Its drops are only reviewed copies.
        if (destination.Scheme != "reg" && !provider.GetCapabilities(destination).HasFlag(LocationCapabilities.Write))
            return (null, provider.ExplainUnavailable(destination, LocationCapabilities.Write) + " Choose a supported folder with F5 instead.");
        return (new Offer(tab, destination, move ? DragDropEffects.Move : DragDropEffects.Copy), null);
    }

    // The user moved to another panel or folder while the drag was in progress: confirming then
    // would operate on a destination they never targeted.
    internal static bool SameTarget(Offer offered, Offer current) =>
        ReferenceEquals(offered.Tab, current.Tab) && offered.Destination == current.Destination;

    /// <summary>
    /// All or nothing. For example, 3 advertised but 2 resolved are refused, and so are 0
    /// advertised or any relative path.
    /// </summary>
    internal static (IReadOnlyList<string>? Paths, string? Refusal) CompletePaths(int advertisedCount, IReadOnlyList<string> paths)
    {
        // One entry can be accepted, but never when another dropped item could not be resolved.
        if (advertisedCount == 0 || advertisedCount != paths.Count || paths.Any(path =>
                path is null || !Path.IsPathFullyQualified(path)))
            return (null, $"No items were accepted from the {advertisedCount:N0} dropped: some files have no usable local path. Copy them to a local folder first, then use F5.");
        // Copying detaches the result from the caller's list.
        string[] accepted = [.. paths];
        return (accepted, null);
    }

    internal sealed record Offer(TabViewModel Tab, Location Destination, DragDropEffects Effect);

    // Drag callbacks are separate events but belong to one shell operation: the outcome is shown
    // once the user releases Shift or drops, and every event while the pointer leaves the root
    // keeps that outcome instead of blinking a blanket change-your-modifier message.
    internal sealed class DragIntent
    {
        internal Offer? Original { get; private set; }
        internal bool TargetChanged { get; private set; }
        internal bool MoveRefused { get; private set; }

        internal (Offer? Offer, string? Refusal) Hover(Offer? current, string? refusal)
        {
            // A move from another app can be refused on every hover, so the flag stays set through
            // hovers that end in other refusals and clears only once an offer is admitted.
            if (refusal == ExternalMoveRefusal) MoveRefused = true;
            else if (current is not null) MoveRefused = false;
            // Leaving the target must not clear the refusal. The user needs it at their current
            // position while deciding to release Shift or cancel, not after the pointer returned.
            if (TargetChanged) return (null, ChangedTargetMessage);
            // The first differing offer latches TargetChanged. Every later hover, even one back
            // over the original folder, reports the change until Reset.
            if (Original is not null && current is not null && !SameTarget(Original, current))
            {
                TargetChanged = true;
                return (null, ChangedTargetMessage);
            }
            // Only the first admitted offer is captured. Hovers that were refused leave Original
            // empty, so they never count as a target change.
            Original ??= current;
            return (current, refusal);
        }

        /// <summary>
        /// Call between drags. Otherwise a latched change or refusal from the last drag would block
        /// the next one.
        /// </summary>
        internal void Reset()
        {
            Original = null;
            TargetChanged = false;
            MoveRefused = false;
        }
    }
}
