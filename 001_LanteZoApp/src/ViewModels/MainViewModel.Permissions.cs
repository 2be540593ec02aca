/*
 * The permission menu of a tab captures a PermissionSelection when it opens, and the inspect
 * methods later act on it only if the tab still shows the same listing. Reading runs on a worker
 * thread. On Windows the access and audit rules are inspected; elsewhere a macOS or Linux mode
 * review is captured. The dialog result then selects exactly one change: a mode change, a POSIX
 * ACL change, a Darwin ACL change or one Windows rule change. That change is prepared on the
 * worker and submitted as a job. Read and write failures of the caught kinds become notifications
 * rather than exceptions.
 */
using LanteZo.App.Services;
using LanteZo.App.Views;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;
using LanteZo.Core.Records;
using LanteZo.Platform.Windows.Permissions;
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
        // A tab without a location throws instead of producing a selection. Every other problem is
        // carried in Refusal, so the menu can still be built.
        var location = tab.Location ?? throw new InvalidOperationException("Nothing is listed.");
        // The listing generation is kept so that a relisting between opening the menu and choosing
        // the entry is detected later, even when the location is unchanged.
        int generation = tab.Listing.Generation;
        if (!location.IsFileSystem) return new(tab, location, generation, null, "Permissions can be shown for local files and folders only.");
        var selection = tab.Listing.GetSelection();
        // No selection and several selected items refuse with different messages. Only exactly one
        // item yields an ItemRef, and that item may still carry a refusal from PermissionRefusal.
        if (selection.Count != 1) return new(tab, location, generation, null,
            selection.Count == 0 ? "Select a file or folder first." : "Select one item to show its permissions.");
        return new(tab, location, generation, selection[0], PermissionRefusal(selection[0]));
    }

    /// <summary>Shows the permissions of the captured item, unless its tab has changed since.</summary>
    internal Task InspectPermissionsAsync(PermissionSelection selection)
    {
        // The refusal is reported before the staleness check, so a refused selection gives its own
        // reason even when the tab has since changed.
        if (selection.Refusal is { } refusal) { Notify(refusal, false); return Task.CompletedTask; }
        // Any of three things makes the capture stale: a disposed listing, a different location,
        // or a new generation. A refresh of the same folder raises the generation and is treated
        // as a change.
        if (selection.Tab.Listing.IsDisposed || !Equals(selection.Tab.Location, selection.Location) || selection.Tab.Listing.Generation != selection.Generation)
        {
            Notify("The location changed. Open its permissions again.", false);
            return Task.CompletedTask;
        }
        // Item cannot be null here. Every selection built without an item also carries a refusal,
        // so such selections return at the refusal check above.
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
        // The folder is addressed as a name inside its parent, so a trailing separator is trimmed
        // first: "/home/user/" gives the parent "/home" and the name "user". A root such as "/" or
        // "C:\" has no parent, GetDirectoryName returns null, and the root is refused.
        if (!location.IsFileSystem || Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path)) is not { } parent)
        {
            Notify(location.IsFileSystem ? "The permissions of a volume root cannot be changed here." : "Permissions can be shown for local folders only.", false);
            return Task.CompletedTask;
        }
        // The folder is built as a Directory entry inside its parent location, so it passes the
        // same refusal rules and display path as an item picked from a listing.
        var folder = new ItemRef(Location.FileSystem(parent), Path.GetFileName(Path.TrimEndingDirectorySeparator(path)), EntryKind.Directory);
        // PermissionRefusal checks in this order: no file system path, then an entry that is not a
        // plain file or folder or is a link, then an operating system other than Linux, macOS or
        // Windows.
        if (PermissionRefusal(folder) is { } refusal) { Notify(refusal, false); return Task.CompletedTask; }
        return ShowPermissionsAsync(folder);
    }

    /// <summary>Why the permissions of an item cannot be reviewed here; null when they can.</summary>
    private static string? PermissionRefusal(ItemRef item) =>
        item.FileSystemPath is null ? "Permissions can be shown for local files and folders only."
        : item.Kind is not (EntryKind.File or EntryKind.Directory) || item.Flags.HasFlag(EntryFlags.Link)
            ? "Select a regular file or folder; a symbolic link has no permissions of its own."
        : !OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS() && !OperatingSystem.IsWindows() ? "Permissions can be reviewed and changed here on Linux, macOS and Windows."
        : null;

    /// <summary>Reads the item's permissions, shows them, and submits a reviewed mode change as a job.</summary>
    private async Task ShowPermissionsAsync(ItemRef item)
    {
        // Windows takes its own path. Because PermissionRefusal lets only Linux, macOS and Windows
        // through, everything below runs on Linux or macOS.
        if (OperatingSystem.IsWindows()) { await ShowWindowsPermissionsAsync(item); return; }
        IUnixModeChangeReview review;
        // The review is captured on a thread pool thread. Only I/O, access and support errors are
        // turned into a notice; any other exception propagates to the caller.
        try { review = await Task.Run(() => CaptureModeReview(item)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or PlatformNotSupportedException)
        {
            Notify("The permissions could not be read: " + Formatters.SafeName(error.Message), true);
            return;
        }
        // The review stays alive through the dialog and through Prepare and Submit, and is
        // disposed only when this block ends.
        using (review)
        {
            var view = new PermissionInspectorView(review);
            // Apply is offered once the view has changes. Its validation also refuses an ACL entry
            // that is still being edited and a Darwin ACL that has an error.
            var apply = await Dialogs.ShowCustomAsync("Permissions of " + Formatters.SafeName(item.Name), view,
                new[]
                {
                    new DialogButton("Apply", true, true) { IsAvailable = () => view.HasChanges, Validate = () => view.HasChanges && !view.PendingAclEntry && view.RequestedDarwinAcl.Error is null },
                    new DialogButton("Close", false, false, true)
                }, resizable: true, allowScroll: true);
            // An ACL change takes precedence. If a mode change is pending at the same time,
            // nothing is applied and the user is asked to apply the two changes separately.
            if (apply is true && (view.RequestedAcl is not null || view.RequestedDarwinAcl.Delta is not null))
            {
                if (view.RequestedMode is not null) Notify("Apply the mode change and the ACL change one at a time.", true);
                else if (view.RequestedAcl is { } acl) await ApplyAclAsync(item, review.Snapshot, acl);
                else if (review is DarwinModeChangeReview darwin && view.RequestedDarwinAcl.Delta is { } delta) await ApplyDarwinAclAsync(item, darwin, delta);
                // Returning here keeps the mode branch below from running after any ACL path.
                return;
            }
            // A closed dialog, or an Apply with no mode bits, ends without a change.
            if (apply is not true || view.RequestedMode is not { } bits) return;
            try
            {
                // Prepare runs on the worker and returns the mode it expects to set; Submit then
                // hands that same prepared review to the job service. For example, an expected
                // value of 493 is formatted in octal as "755" and padded to "0755".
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

    /// <summary>Reads a Windows item's access and audit rules, shows their editors, and submits one reviewed rule change as a job.</summary>
    private async Task ShowWindowsPermissionsAsync(ItemRef item)
    {
        PermissionInspection inspection;
        try
        {
            // The snapshot is stamped with the current UTC time and a fresh Guid before the item's
            // rules are read.
            inspection = await Task.Run(() => WindowsTerminalPermissionReader.Inspect(item,
                new FileDetailsSnapshot(item.FileSystemPath!, DateTimeOffset.UtcNow, Guid.NewGuid()), CancellationToken.None));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or NotSupportedException or PlatformNotSupportedException)
        {
            Notify("The permissions could not be read: " + Formatters.SafeName(error.Message), true);
            return;
        }
        // The inspection is disposed only after the dialog has closed and the change has been
        // prepared from it.
        using (inspection)
        {
            var view = new PermissionInspectorView(inspection.Snapshot);
            var apply = await Dialogs.ShowCustomAsync("Permissions of " + Formatters.SafeName(item.Name), view,
                new[]
                {
                    new DialogButton("Apply", true, true) { IsAvailable = () => view.HasChanges, Validate = () => view.RequestedWindowsChange is { Delta: not null, Error: null } },
                    new DialogButton("Close", false, false, true)
                }, resizable: true, allowScroll: true);
            // The dialog's validation accepts only a delta without an error, so a cancelled dialog
            // or an empty delta ends here.
            if (apply is not true || view.RequestedWindowsChange.Delta is not { } change) return;
            try
            {
                // The single change is wrapped in a draft of scope Objects and prepared against
                // the inspection that was shown.
                var (operation, _) = await Task.Run(() => WindowsPermissionService.Prepare(inspection, item,
                    new PermissionDraft(PermissionScope.Objects, [change]), CancellationToken.None));
                // The prepared operation is disposed by the finally whether or not submission
                // throws.
                try { Services.Jobs.SubmitPermissions(operation); }
                finally { operation.Dispose(); }
                // A ChangeWindowsAuditAce is reported as a change of audit rules; every other
                // change is reported as a change of access rules.
                Notify($"Changing the {(change is ChangeWindowsAuditAce ? "audit rules" : "access rules")} of {Formatters.SafeName(item.Name)}.", false);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
            {
                Notify("The permissions were not changed: " + Formatters.SafeName(error.Message), true);
            }
        }
    }

    /// <summary>Captures the item's permissions for review: through the mode review of the platform it runs on.</summary>
    private static IUnixModeChangeReview CaptureModeReview(ItemRef item) => OperatingSystem.IsMacOS()
        ? DarwinModeChangeReview.Capture(item, UnixFiles.Stat(item.FileSystemPath!, false)?.Identity ?? throw new IOException("The item could not be read."),
            Environment.GetEnvironmentVariable("LANTEZO_QUALIFY_MAC_PARENT_WRITES") == "1",
            Environment.GetEnvironmentVariable("LANTEZO_QUALIFY_MAC_DESCRIPTOR_WRITES") == "1", CancellationToken.None)
        : LinuxModeChangeReview.Capture(item, null, CancellationToken.None);

    /// <summary>Prepares the edited extended ACL on the object the review holds and submits it as a job.</summary>
    private async Task ApplyDarwinAclAsync(ItemRef item, DarwinModeChangeReview review, DarwinAclDelta change)
    {
        try
        {
            // The ACL is prepared on the same review that was captured for the dialog, so it
            // applies to the object that was shown, and that review is then submitted.
            await Task.Run(() => review.PrepareAcl(change, CancellationToken.None));
            review.Submit(Services.Jobs);
            Notify($"Changing the ACL of {Formatters.SafeName(item.Name)}.", false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            Notify("The ACL was not changed: " + Formatters.SafeName(error.Message), true);
        }
    }

    /// <summary>Captures the reviewed object again for its ACL, prepares the edited ACL on it and submits it as a job.</summary>
    private async Task ApplyAclAsync(ItemRef item, PermissionSnapshot snapshot, ChangePosixAcl change)
    {
        string what = change.IsDefault ? "default ACL" : "ACL";
        try
        {
            // The identity bound when the permissions were read is required. Without it, the
            // InvalidOperationException is caught below and reported as an unchanged ACL.
            var identity = snapshot.Binding?.Identity.Object ?? throw new InvalidOperationException("The object is no longer bound.");
            using var review = await Task.Run(() =>
            {
                // The object is captured again by that identity. If PrepareChange fails, the new
                // review is disposed before rethrowing, because the using statement owns it only
                // once Task.Run has returned it.
                var captured = LinuxAclGrantReview.Capture(item, identity, CancellationToken.None);
                try { captured.PrepareChange(change, CancellationToken.None); return captured; }
                catch { captured.Dispose(); throw; }
            });
            // Submission happens on the calling thread after preparation, and the review is
            // disposed when the method leaves the using scope.
            review.Submit(Services.Jobs);
            Notify($"Changing the {what} of {Formatters.SafeName(item.Name)}.", false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException or NotSupportedException)
        {
            Notify($"The {what} was not changed: " + Formatters.SafeName(error.Message), true);
        }
    }
}
