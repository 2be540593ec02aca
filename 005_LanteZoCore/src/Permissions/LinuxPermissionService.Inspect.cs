using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

/// <summary>Inspection of one local object on the Linux permissions route.</summary>
internal sealed partial class LinuxPermissionService
{
    /// <summary>
    /// Resolves the subject from the root one checked component at a time (links, special files
    /// and unqualified mounts refuse), reads the requested sections through the held descriptor
    /// and qualifies the change capabilities of this route. The returned inspection owns the held
    /// binding until a change takes it. With a captured tree ancestry (treeParent) every component
    /// above the object must keep its captured identity; names are the path components when the
    /// caller already has them.
    /// </summary>
    private PermissionInspection InspectCore(PermissionSubject subject, PermissionSections sections,
        CancellationToken ct, Stamp[]? treeParent, string[]? names)
    {
        ct.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsLinux())
            return PermissionSnapshots.Unavailable(subject, sections, PermissionReadStatus.Unsupported,
                "This permissions reader requires Linux.", Source);
        var path = subject.RawLocator == "/" ? "/" : Path.TrimEndingDirectorySeparator(subject.RawLocator);
        if (!PermissionSnapshots.IsFileSystemSubject(subject) || !IsExactPath(path) || Path.GetFullPath(path) != path)
            return PermissionSnapshots.Unavailable(subject, sections, PermissionReadStatus.Unsupported,
                "This reader requires an exact local filesystem path.", Source);
        names ??= path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        SafeFileHandle? pin = null;
        try
        {
            using var proc = OpenOwnProc(out var pid, ct);
            var mounts = ReadMounts(proc, pid, ct);
            pin = Walk(names, mounts, qualifyAdditionalFileSystems, ct, out var ancestry, out var mount, treeParent,
                qualifyMountProjections);
            var stamp = ancestry[^1];
            var kind = stamp.FileKind != DirectoryType ? PermissionObjectKind.File
                : path == mount.Path ? PermissionObjectKind.VolumeRoot : PermissionObjectKind.Directory;
            var identity = new PermissionIdentity(
                new FileIdentity(stamp.Device, stamp.Inode.ToString("X16") + new string('0', 16)),
                $"linux:{stamp.Mount:X16}:{mount.Path}", kind, subject.Authority);
            if (!PermissionSnapshots.Matches(subject, identity) ||
                !PermissionSnapshots.MatchesListing(subject, stamp.Size, stamp.ModifiedUtcTicks))
                throw new ReadFailure(PermissionReadStatus.Stale, "The original object or listing metadata changed.");
            var binding = new PermissionBinding(identity, mount.FileSystem, mount.Path, stamp.BindingLinks, mount.ReadOnly)
            {
                PosixAclDisabled = mount.PosixAclDisabled,
            };
            var snapshot = mount.Projection is { } projection
                ? ReadProjectedMount(subject, binding, stamp, ProjectionForPath(projection, mount.FileSystem, mount.Path, path), sections)
                : ReadSnapshot(subject, binding, pin, stamp, proc, pid, sections, ct, null, qualifyProtectionWrites);
            snapshot = Qualify(PermissionSnapshots.WithCapabilities(snapshot, sections));
            ct.ThrowIfCancellationRequested();
            // The object must not have changed while its sections were read, and its name must
            // still lead to it.
            if (ReadStamp(pin, "", false) != stamp)
                throw new ReadFailure(PermissionReadStatus.Stale, "The original object changed during inspection.");
            var lease = new LinuxBoundPermission(subject, snapshot.Binding, pin, names, ancestry, qualifyDefaultWrites,
                qualifyGroupWrites, qualifyAdditionalFileSystems, qualifyProtectionWrites, treeParent);
            pin = null;
            return new PermissionInspection(snapshot, lease);
        }
        catch (ReadFailure failure)
        {
            return PermissionSnapshots.Unavailable(subject, sections, failure.Status, failure.Message, Source, failure.Error);
        }
        catch (Exception exception) when (exception is EntryPointNotFoundException or DllNotFoundException)
        {
            return PermissionSnapshots.Unavailable(subject, sections, PermissionReadStatus.Unsupported,
                "Required Linux metadata calls are unavailable.", Source);
        }
        finally
        {
            pin?.Dispose();
        }
    }

    /// <summary>
    /// Turns the Change capabilities this route can serve from NotQualified into Available: mode
    /// and times on a reviewable object, the access ACL, the default ACL, the group and inode
    /// protection where each writer is qualified. Everything else keeps its read answer.
    /// </summary>
    private PermissionSnapshot Qualify(PermissionSnapshot snapshot)
    {
        var modeRefusal = snapshot.Binding is null ? snapshot.BindingProblem : ModeReviewRefusal(snapshot);
        return snapshot with
        {
            Capabilities = [.. snapshot.Capabilities.Select(capability =>
            {
                if (capability.Action != PermissionAction.Change || capability.Availability != PermissionAvailability.NotQualified)
                    return capability;
                var available = capability.Section switch
                {
                    PermissionSections.Mode or PermissionSections.Times => modeRefusal is null,
                    PermissionSections.Access => CanEditAccessAcl(snapshot),
                    PermissionSections.Defaults => CanEditDefaults(snapshot),
                    PermissionSections.Group => CanEditGroup(snapshot),
                    PermissionSections.Flags => CanEditProtection(snapshot),
                    _ => false,
                };
                return available
                    ? capability with { Availability = PermissionAvailability.Available, Reason = null }
                    : capability with { Reason = modeRefusal ?? capability.Reason };
            })],
        };
    }
}
