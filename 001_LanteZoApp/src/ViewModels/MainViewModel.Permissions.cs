using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using Location = LanteZo.Core.Resources.Location;

namespace LanteZo.App.ViewModels;

// "Permissions and ownership": the item the menu was opened on is captured with the menu, its
// permissions are read, shown for review and changed through a job.
public sealed partial class MainViewModel
{
    /// <summary>The item a permission menu entry acts on, captured when the menu opened; Refusal tells why it cannot.</summary>
    internal sealed record PermissionSelection(TabViewModel Tab, Location Location, int Generation, ItemRef? Item, string? Refusal);

    /// <summary>Captures the focused or single marked item of a tab for the permission inspector.</summary>
    internal static PermissionSelection CapturePermissionsSelection(TabViewModel tab)
    {
        var location = tab.Location ?? throw new InvalidOperationException("Nothing is listed.");
        int generation = tab.Listing.Generation;
        if (!location.IsFileSystem) return new(tab, location, generation, null, "Permissions can be shown for local files and folders only.");
        var selection = tab.Listing.GetSelection();
        if (selection.Count != 1) return new(tab, location, generation, null,
            selection.Count == 0 ? "Select a file or folder first." : "Select one item to show its permissions.");
        return new(tab, location, generation, selection[0], PermissionRefusal(selection[0]));
    }

    /// <summary>Shows the permissions of the captured item, unless its tab has changed since.</summary>
    internal Task InspectPermissionsAsync(PermissionSelection selection)
    {
        if (selection.Refusal is { } refusal) { Notify(refusal, false); return Task.CompletedTask; }
        if (selection.Tab.Listing.IsDisposed || !Equals(selection.Tab.Location, selection.Location) || selection.Tab.Listing.Generation != selection.Generation)
        {
            Notify("The location changed. Open its permissions again.", false);
            return Task.CompletedTask;
        }
        return ShowPermissionsAsync(selection.Item!);
    }

    /// <summary>Shows the permissions of a tab's folder itself, unless the tab has changed since the menu opened.</summary>
    internal Task InspectFolderPermissionsAsync(TabViewModel tab, Location location, int generation)
    {
        if (tab.Listing.IsDisposed || !Equals(tab.Location, location) || tab.Listing.Generation != generation)
        {
            Notify("The location changed. Open its permissions again.", false);
            return Task.CompletedTask;
        }
        string path = location.Path;
        if (!location.IsFileSystem || Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) is not { } parent)
        {
            Notify(location.IsFileSystem ? "The permissions of a volume root cannot be changed here." : "Permissions can be shown for local folders only.", false);
            return Task.CompletedTask;
        }
        var folder = new ItemRef(Location.FileSystem(parent), Path.GetFileName(Path.TrimEndingDirectorySeparator(path)), EntryKind.Directory);
        if (PermissionRefusal(folder) is { } refusal) { Notify(refusal, false); return Task.CompletedTask; }
        return ShowPermissionsAsync(folder);
    }

    /// <summary>Why the permissions of an item cannot be reviewed here; null when they can.</summary>
    private static string? PermissionRefusal(ItemRef item) =>
        item.FileSystemPath is null ? "Permissions can be shown for local files and folders only."
        : item.Kind is not (EntryKind.File or EntryKind.Directory) || item.Flags.HasFlag(EntryFlags.Link)
            ? "Select a regular file or folder; a symbolic link has no permissions of its own."
        : !OperatingSystem.IsLinux() ? "Permissions can be reviewed and changed here on Linux."
        : null;

    /// <summary>Reads the item's permissions, shows them, and submits a reviewed mode change as a job.</summary>
    private async Task ShowPermissionsAsync(ItemRef item)
    {
        LinuxModeChangeReview review;
        try { review = await Task.Run(() => LinuxModeChangeReview.Capture(item, null, CancellationToken.None)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or PlatformNotSupportedException)
        {
            Notify("The permissions could not be read: " + Formatters.SafeName(error.Message), true);
            return;
        }
        using (review)
        {
            var view = new PermissionInspectorView(review);
            var apply = await Dialogs.ShowCustomAsync("Permissions of " + Formatters.SafeName(item.Name), view,
                new[]
                {
                    new DialogButton("Apply", true, true) { IsAvailable = () => view.HasChanges, Validate = () => view.HasChanges },
                    new DialogButton("Close", false, false, true)
                }, resizable: true);
            if (apply is not true || view.RequestedMode is not { } bits) return;
            try
            {
                var expected = await Task.Run(() => review.Prepare(bits, CancellationToken.None));
                review.Submit(Services.Jobs);
                Notify($"Changing the permissions of {Formatters.SafeName(item.Name)} to {Convert.ToString(expected, 8).PadLeft(4, '0')}.", false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
            {
                Notify("The permissions were not changed: " + Formatters.SafeName(error.Message), true);
            }
        }
    }
}
