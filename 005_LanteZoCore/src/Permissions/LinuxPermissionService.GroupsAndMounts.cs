/*
 * Plans and prepares group changes on Linux objects the current user owns, reads file-capability
 * attributes, and classifies mounted filesystems for permission display. ReadGroupAuthority reads
 * this process's credentials. PreviewGroupChange checks a draft against them and turns it into
 * ordered stages. PrepareGroupTarget links each stage's revision to the one before it and binds
 * the result, and Prepare picks among the target preparers. On the mount side,
 * ObserveMountProjection labels a filesystem type and its options, ProjectionForPath refines GVfs
 * SMB mounts per path, and ReadProjectedMount builds a snapshot from a held statx stamp.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Network;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Permissions;

internal sealed partial class LinuxPermissionService : IPermissionService
{
    /// <summary>
    /// Each import sets SetLastError, so errno can be read with Marshal.GetLastPInvokeError right
    /// after the call.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static unsafe partial int FStatFs(SafeFileHandle handle, byte* buffer);
    [LibraryImport("libc", EntryPoint = "syncfs", SetLastError = true)]
    private static partial int SyncFs(SafeFileHandle handle);
    [LibraryImport("libc", EntryPoint = "unshare", SetLastError = true)]
    private static partial int Unshare(int flags);
    [LibraryImport("libc", EntryPoint = "fchdir", SetLastError = true)]
    private static partial int Fchdir(SafeFileHandle directory);

    /// <summary>
    /// Opens this process's own proc entry and reads its credentials; a ReadFailure is rethrown as
    /// IOException with the original kept as the inner exception.
    /// </summary>
    internal static LinuxGroupAuthority ReadGroupAuthority(CancellationToken ct)
    {
        try
        {
            // The proc handle is disposed when the read returns or throws.
            using var proc = OpenOwnProc(out var pid, ct);
            return ReadGroupAuthority(proc, pid);
        }
        catch (ReadFailure e) { throw new IOException(e.Message, e); }
    }

    /// <summary>
    /// Accepts only a non-root user whose effective and filesystem user and group IDs match. The
    /// IDs are compared as text, so root is the string "0". The capability field is parsed as
    /// hexadecimal into a 64-bit mask.
    /// </summary>
    private static LinuxGroupAuthority ReadGroupAuthority(SafeFileHandle proc, string pid)
    {
        var access = ReadAccessCredentials(proc, pid);
        if (access.EffectiveUid == "0" ||
            access.EffectiveUid != access.FileSystemUid ||
            access.EffectiveGid != access.FileSystemGid)
            throw new UnauthorizedAccessException(
                "This group edit requires an ordinary user with matching effective and filesystem IDs.");
        return new(access.EffectiveUid, access.EffectiveGid, access.Groups,
            ulong.Parse(access.Capabilities, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Validates a group-change draft and forecasts each native step in order, without touching the
    /// object. The returned plan holds the final expected snapshot, the stages, and whether any
    /// set-ID bit would be cleared or newly requested alongside a group change.
    /// </summary>
    internal static PermissionChangePlan PreviewGroupChange(
        PermissionSnapshot original, PermissionDraft draft, LinuxGroupAuthority authority)
    {
        RequireUnprotected(original);
        if (!IsWritableObject(original))
            throw new NotSupportedException("Group changes require a retained file or directory on a qualified writable Linux filesystem.");
        if (original.Owner.Value?.Id != authority.UserId)
            throw new UnauthorizedAccessException("The original object is not owned by this LanteZo user.");
        // The draft may hold at most two changes, exactly one non-owner assignment, and otherwise
        // only a mode change whose bits stay within 0x0FFF. That leaves at most one mode change,
        // which is why SingleOrDefault below cannot find two.
        if (draft.Scope != PermissionScope.Object || draft.Changes.IsDefaultOrEmpty ||
            draft.Changes.Length > 2 || draft.Changes.Count(change => change is AssignPermissionPrincipal { IsOwner: false }) != 1 ||
            draft.Changes.Any(change => change is not (AssignPermissionPrincipal { IsOwner: false }
                or ChangePermissionMode { Bits: <= 0x0FFF, TouchedBits: <= 0x0FFF })))
            throw new NotSupportedException("Review one group assignment and an optional mode change for this object.");
        var group = draft.Changes.OfType<AssignPermissionPrincipal>().Single();
        // The target must be a Unix group of the same authority as the subject and must be one of
        // the groups in the caller's credential.
        if (!TryGroupId(group.Principal, original.Subject.Authority.Id, out var target) || !authority.Includes(target))
            throw new UnauthorizedAccessException("Choose a group in LanteZo's ordinary credential.");
        if (original.Group.Value is not { } originalGroup || !TryGroupId(
            originalGroup, original.Subject.Authority.Id, out var current))
            throw new NotSupportedException("The original group could not be verified.");
        ValidateKnownAcl(original);
        // Throws if the original snapshot's revision cannot be established for the sections a
        // group change touches.
        RequireRevision(original, GroupChangeSections(original));
        var modeChange = draft.Changes.OfType<ChangePermissionMode>().SingleOrDefault();

        // The local functions below capture and advance expected, so each stage is forecast from
        // the result of the previous one.
        var expected = original;
        var stages = ImmutableArray.CreateBuilder<PermissionChangeStage>();
        var setIdConsent = false;
        // Skips empty masks. It adds a stage only when the forecast mode actually differs, so a
        // no-op step produces no native call.
        void ModeStep(ChangePermissionMode change, uint group)
        {
            if (change.TouchedBits == 0) return;
            var updated = ForecastMode(expected, change, true, out var requested,
                authority.CanKeepSetGroupId(group));
            if (updated.Mode.Value != expected.Mode.Value)
                AddStage(new ChangePermissionMode(requested, 0x0FFF), updated, "fchmodat2 (held descriptor)");
        }
        // Flags consent when this stage clears a set-ID bit (mask 0x0C00) that was set before it.
        void AddStage(PermissionDelta change, PermissionSnapshot updated, string nativeCall)
        {
            setIdConsent |= ((expected.Mode.Value!.Value & 0x0C00) & ~updated.Mode.Value!.Value) != 0;
            stages.Add(new(change, updated, nativeCall));
            expected = updated;
        }

        // When the group really changes, the draft's set-ID clears run before the chown, evaluated
        // against the current group. Example: original mode 0x05ED with the draft touching 0x0C00
        // and setting 0 gives lead = 0x0400, so setgid is cleared first.
        if (target != current)
        {
            if (modeChange is not null)
            {
                var lead = (ushort)(original.Mode.Value!.Value & modeChange.TouchedBits & ~modeChange.Bits);
                ModeStep(new ChangePermissionMode(0, lead), current);
            }
            var withGroup = expected;
            var resultingMode = withGroup.Mode.Value!.Value;
            var capabilities = withGroup.FileCapabilities;
            // For regular files the chown forecast drops setuid and drops setgid when
            // group-execute (0x0008) is set or the authority cannot keep setgid for the current
            // group. It also marks file capabilities as absent, matching what chown does on Linux
            // for an unprivileged caller.
            if (original.Binding.Identity.Kind == PermissionObjectKind.File)
            {
                resultingMode &= 0xF7FF;
                if ((resultingMode & 0x0008) != 0 || !authority.CanKeepSetGroupId(current)) resultingMode &= 0xFBFF;
                capabilities = capabilities with
                {
                    Status = PermissionReadStatus.Absent,
                    Value = null,
                    NativeError = null
                };
            }
            AddStage(group, withGroup with
            {
                Group = withGroup.Group with { Value = group.Principal },
                Mode = withGroup.Mode with { Value = resultingMode },
                FileCapabilities = capabilities
            }, "fchownat (held descriptor)");
            // Requesting set-ID bits together with a group change also requires consent, even if
            // no stage clears one.
            setIdConsent |= modeChange is not null && (modeChange.TouchedBits & modeChange.Bits & 0x0C00) != 0;
        }
        // The rest of the mode change becomes two stages against the target group: first the nine
        // permission bits (511), then the bits above them. Each is emitted only if it changes the
        // forecast mode.
        if (modeChange is not null)
        {
            ModeStep(new ChangePermissionMode(modeChange.Bits,
                (ushort)(modeChange.TouchedBits & 511)), target);
            ModeStep(new ChangePermissionMode(modeChange.Bits,
                (ushort)(modeChange.TouchedBits & 0xFE00)), target);
        }
        return new(expected, stages.ToImmutable(), setIdConsent);
    }

    /// <summary>
    /// A group change also covers file capabilities, because chown on a file can remove them.
    /// </summary>
    internal static PermissionSections GroupChangeSections(PermissionSnapshot snapshot) =>
        SecuritySections(snapshot.Binding) | PermissionSections.FileCapabilities;

    /// <summary>
    /// Checks for cancellation and process-level refusal, and requires that the draft still targets
    /// the inspected path. It then rebuilds the plan and turns each stage into a component that
    /// runs from the previous revision to that stage's forecast revision.
    /// </summary>
    private static (ReviewedPermissionTarget Target, PermissionSnapshot Expected) PrepareGroupTarget(
        PermissionInspection inspection, ItemRef source, PermissionDraft draft,
        LinuxGroupAuthority authority, bool acceptSetIdClear, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (ReviewedPermissionOperation.ProcessRefusal() is { } process)
            throw new UnauthorizedAccessException(process);
        var original = inspection.Snapshot;
        if (original.Subject.RawLocator != source.FileSystemPath)
            throw new NotSupportedException("This group change requires the original inspected object.");
        var plan = PreviewGroupChange(original, draft, authority);
        // Set-ID effects found by the preview must have been explicitly accepted by the caller.
        if (plan.NeedsSetIdConsent && !acceptSetIdClear)
            throw new InvalidOperationException("Accept the reviewed set-ID effects before applying the group change.");
        if (plan.Stages.IsEmpty)
            throw new InvalidOperationException("The requested group and mode already match.");
        var sections = GroupChangeSections(original);
        // The chain starts at the original snapshot's revision. Each later link comes from the
        // prior stage's expected snapshot, so the stages must run in plan order.
        var revision = RequireRevision(original, sections);
        var previous = revision;
        var components = ImmutableArray.CreateBuilder<ReviewedPermissionComponent>(plan.Stages.Length);
        foreach (var stage in plan.Stages)
        {
            var next = RequireRevision(stage.Expected, sections);
            components.Add(new(stage.Change, previous, next, stage.NativeCall));
            previous = next;
        }
        return BindPreparedTarget(inspection, source, plan.Expected, components.MoveToImmutable(),
            revision, ct, false, authority, false);
    }

    /// <summary>
    /// group is 0 whenever this returns false. It succeeds only for a Unix group in the given
    /// authority whose ID parses.
    /// </summary>
    private static bool TryGroupId(Principal principal, string authority, out uint group)
    {
        group = 0;
        return principal.Kind == PrincipalKind.UnixGroup && principal.Authority == authority &&
               PosixAclEvaluation.TryParseId(principal.Id, out group);
    }

    /// <summary>
    /// The result starts as Failed and is replaced inside the callback. It stays Failed only if the
    /// callback ends without assigning a result; a ReadFailure becomes an observation carrying its
    /// status and error.
    /// </summary>
    private static unsafe PermissionObservation<PermissionFileCapabilities> ReadFileCapabilities(
        SafeFileHandle proc, string pid, SafeFileHandle pin, Stamp stamp, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var observation = new PermissionObservation<PermissionFileCapabilities>(
            PermissionReadStatus.Failed, CapabilitiesSource, now, null, default, default);
        try
        {
            WithProcPin(proc, pid, pin, stamp, ct, entry =>
            {
                // A 24-byte stack buffer holds the largest accepted value. Only 12, 20 or 24 bytes
                // count as Present. Any other successful size, or errno 34 (ERANGE, value larger
                // than the buffer), is reported as Unsupported.
                Span<byte> bytes = stackalloc byte[24];
                nint size;
                int error;
                fixed (byte* buffer = &bytes.GetPinnableReference())
                {
                    size = GetXattr(entry, CapabilitiesAttribute, buffer, (nuint)bytes.Length);
                    // errno is read while still inside the fixed block, directly after the call,
                    // so no later interop call can overwrite it.
                    error = size < 0 ? Marshal.GetLastPInvokeError() : 0;
                }
                observation = error switch
                {
                    0 when size is 12 or 20 or 24 => new(PermissionReadStatus.Present, CapabilitiesSource,
                        now, new PermissionFileCapabilities(ImmutableArray.Create(bytes[..(int)size])), default, default),
                    0 or 34 => new(PermissionReadStatus.Unsupported, CapabilitiesSource, now, null,
                        "The file capability size is unrecognized.", default),
                    NoAttribute => new(PermissionReadStatus.Absent, CapabilitiesSource, now, null, default, default),
                    _ => new(ErrorStatus(error), CapabilitiesSource, now, null,
                        "The kernel did not return file capabilities.", error)
                };
            });
            return observation;
        }
        catch (ReadFailure e) { return new(e.Status, CapabilitiesSource, now, null, e.Message, e.Error); }
    }

    /// <summary>
    /// Splits the mount options on commas and maps known filesystem types to a description, a
    /// public source if one is allowed, and a change refusal. Returns null for any type not matched
    /// here. The specific FUSE types must stay above the generic FUSE arm to be reached.
    /// </summary>
    internal static PermissionMountObservation? ObserveMountProjection(
        string fileSystem, string source, string root, string options)
    {
        var settings = options.Split(',');
        return fileSystem switch
        {
            "vfat" or "msdos" or "exfat" => new(PermissionMountPresentation.Synthetic,
                PublicMountSource(source), root, null, null, false,
                "This format presents mount-derived IDs and mode. LanteZo cannot edit persistent per-item ownership or ACLs here.", null),
            "cifs" or "smb3" => new(PermissionMountPresentation.Translated,
                source.StartsWith("//", StringComparison.Ordinal) ? PublicMountSource(source) : null,
                root, MountProtocol(settings, "SMB"),
                settings.Contains("noperm")
                    ? "The CIFS client skips its Unix permission check. The server still checks access."
                    : "The CIFS client and server can each enforce access.",
                true, "LanteZo has no verified server ACL writer for this Linux SMB mount.", null),
            "nfs4" or "nfs" => ObserveNfsMount(fileSystem, source, root, settings),
            "zfs" => ObserveZfsMount(source, root, settings),
            "fuse.gvfsd-fuse" or "fuse.sshfs" => new(PermissionMountPresentation.Translated,
                null, root, null, "The userspace mount presents these fields for the mounted connection.",
                true, "LanteZo has no verified server ACL writer through this userspace mount.", null),
            _ when IsFuseMount(fileSystem) => new(PermissionMountPresentation.Unidentified,
                null, root, null, "The userspace filesystem determines which permission fields it exposes.",
                false, "The mounted filesystem's permission model could not be verified.", null),
            _ => null
        };
    }

    /// <summary>
    /// Matches plain fuse and fuseblk and any subtype written with a "fuse." or "fuseblk." prefix.
    /// </summary>
    private static bool IsFuseMount(string type) =>
        type is "fuse" or "fuseblk" || type.StartsWith("fuse.", StringComparison.Ordinal) ||
        type.StartsWith("fuseblk.", StringComparison.Ordinal);

    /// <summary>
    /// Returns the source unchanged only if it is 1 to 4096 characters long and has no '@', '?',
    /// '#' or control character; otherwise it returns null and the source is not shown.
    /// </summary>
    private static string? PublicMountSource(string? source) =>
        source is not null && source.Length is > 0 and <= 4096 &&
            source.IndexOfAny(['@', '?', '#']) < 0 && !source.Any(char.IsControl)
        ? source : null;

    /// <summary>
    /// Both posixacl and noacl, or neither of them, yields Conflicted. Example: "rw,noacl" gives
    /// Native with the ACLs-disabled text.
    /// </summary>
    private static PermissionMountObservation ObserveZfsMount(string source, string root, string[] settings)
    {
        var posixAcl = settings.Contains("posixacl");
        var noAcl = settings.Contains("noacl");
        var acl = posixAcl switch
        {
            true when !noAcl => "The kernel reports POSIX ACLs on this ZFS mount.",
            false when noAcl => "The kernel reports ACLs disabled on this ZFS mount.",
            _ => "The kernel did not establish the effective ACL type on this ZFS mount."
        };
        return new(posixAcl == noAcl ? PermissionMountPresentation.Conflicted : PermissionMountPresentation.Native,
            PublicMountSource(source), root, null,
            acl + " Dataset mode and inheritance policies are unverified.", false,
            "LanteZo has no verified permission editor for this ZFS mount.", null);
    }

    /// <summary>
    /// Treats the mount as NFSv4 by type or by a vers of 4 or 4.x. Only the first sec= option sets
    /// the flavor text. A source is kept only if it contains ":/".
    /// </summary>
    private static PermissionMountObservation ObserveNfsMount(
        string fileSystem, string source, string root, string[] settings)
    {
        var protocol = MountProtocol(settings, "NFS");
        var nfs4 = fileSystem == "nfs4" || protocol == "NFS 4" ||
                   protocol.StartsWith("NFS 4.", StringComparison.Ordinal);
        var security = settings.FirstOrDefault(option => option.StartsWith("sec=", StringComparison.Ordinal));
        var flavor = security switch
        {
            "sec=sys" => "The client uses AUTH_SYS numerical user and group IDs.",
            "sec=krb5" => "The client uses Kerberos authentication.",
            "sec=krb5i" => "The client uses Kerberos authentication and integrity protection.",
            "sec=krb5p" => "The client uses Kerberos authentication and privacy protection.",
            "sec=none" => "The mount reports unauthenticated RPC requests.",
            _ => "The RPC security flavor is unverified."
        };
        return new(PermissionMountPresentation.Translated,
            source.Contains(":/", StringComparison.Ordinal) ? PublicMountSource(source) : null, root, protocol,
            flavor + " The server's export policy and identity mapping govern access.", true,
            nfs4 ? "Full NFSv4 ACL inspection and editing require a verified server adapter."
               : "LanteZo has no verified ACL writer for this NFS mount.", null);
    }

    /// <summary>
    /// Uses only the first vers= option, and only if it is 6 to 10 characters long with
    /// dot-separated, non-empty ASCII digit parts. Example: "vers=4.2" gives "NFS 4.2", while
    /// "vers=4." falls back to "NFS".
    /// </summary>
    private static string MountProtocol(string[] settings, string protocol)
    {
        var option = settings.FirstOrDefault(option => option.StartsWith("vers=", StringComparison.Ordinal));
        return option is { Length: >= 6 and <= 10 } &&
            option[5..].Split('.').All(component => component.Length > 0 && component.All(char.IsAsciiDigit))
            ? $"{protocol} {option[5..]}"
            : protocol;
    }

    /// <summary>
    /// Refines only GVfs FUSE mounts. The first path component is read from the mount root, or from
    /// the path below the mount point, and is parsed as a GVfs connection name.
    /// </summary>
    internal static PermissionMountObservation ProjectionForPath(
        PermissionMountObservation observation, string fileSystem, string mountedAt, string path)
    {
        if (fileSystem != "fuse.gvfsd-fuse")
            return observation;
        var mount = mountedAt.EndsWith('/') ? mountedAt : mountedAt + "/";
        var relative = observation.Root != "/"
            ? observation.Root.TrimStart('/')
            : path.StartsWith(mount, StringComparison.Ordinal) ? path[mount.Length..] : "";
        // Both parts of the parsed name must be non-empty and free of slashes and backslashes, and
        // the rebuilt //x/y source must pass PublicMountSource. The connection key is the hex
        // SHA-256 of the raw component name.
        var name = relative.Split('/', 2)[0];
        if (SmbTools.ParseGvfsName(name) is { } connection &&
            connection.Item1.Length > 0 && connection.Item2.Length > 0 &&
            connection.Item1.IndexOfAny(['/', '\\']) < 0 && connection.Item2.IndexOfAny(['/', '\\']) < 0 &&
            PublicMountSource($"//{connection.Item1}/{connection.Item2}") is { } source)
        {
            return observation with
            {
                Source = source,
                Protocol = "SMB via GVfs",
                ConnectionKey = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(name)))
            };
        }
        return observation;
    }

    /// <summary>
    /// Calls statx on the held descriptor with an empty path. It requires every requested mask bit
    /// and a nonzero mount instance, then confirms that device, inode and file type still match the
    /// stamp so the instance belongs to the same object.
    /// </summary>
    private static unsafe ulong ReadProjectedMountInstance(SafeFileHandle file, Stamp expected)
    {
        Span<byte> bytes = stackalloc byte[256];
        bytes.Clear();
        fixed (byte* buffer = bytes) if (Statx(file, "", 0x5000, 0x4101, buffer) != 0)
            throw Failure("Read the unique projected mount identity", Marshal.GetLastPInvokeError(), false);
        var mask = Unsafe.ReadUnaligned<uint>(ref bytes[0]);
        var instance = Unsafe.ReadUnaligned<ulong>(ref bytes[144]);
        // The device value puts the 32-bit field at 136 in the high half and the one at 140 in the
        // low half. Example: 8 and 1 give 0x0000000800000001.
        var device = ((ulong)Unsafe.ReadUnaligned<uint>(ref bytes[136]) << 32) |
            Unsafe.ReadUnaligned<uint>(ref bytes[140]);
        if ((mask & 0x4101) != 0x4101 || instance == 0)
            throw new ReadFailure(PermissionReadStatus.Incomplete, "statx did not establish the unique mount identity.");
        if (device != expected.Device || Unsafe.ReadUnaligned<ulong>(ref bytes[32]) != expected.Inode ||
            (Unsafe.ReadUnaligned<ushort>(ref bytes[28]) & 0xF000) != expected.FileKind)
            throw new ReadFailure(PermissionReadStatus.Stale,
                "The projected object's identity changed while reading the mount.");
        return instance;
    }

    /// <summary>
    /// Every section starts as Unsupported. Owner, group and mode are then filled from the stamp
    /// only when they are requested, and the mount observation and observation time are attached.
    /// </summary>
    private static PermissionSnapshot ReadProjectedMount(
        PermissionSubject subject, PermissionBinding binding, Stamp stamp,
        PermissionMountObservation observation, PermissionSections sections)
    {
        var now = DateTimeOffset.UtcNow;
        var model = observation.IsServerProjection ? "Linux mountinfo and held statx (client cache allowed)" : "Linux mountinfo and held statx";
        subject = subject with { LastMountObservation = now };
        var snapshot = PermissionSnapshots.Create(subject, PermissionModel.Projected, binding, sections, now,
            model, PermissionReadStatus.Unsupported, "This mount does not expose a verified value for this section.", null) with
        { Mount = observation };
        if ((sections & PermissionSections.Owner) != 0)
            snapshot = snapshot with { Owner = Principal(stamp, 0x08, stamp.User, PrincipalKind.UnixUser, subject.Authority.Id, now, model) };
        if ((sections & PermissionSections.Group) != 0)
            snapshot = snapshot with { Group = Principal(stamp, 0x10, stamp.Group, PrincipalKind.UnixGroup, subject.Authority.Id, now, model) };
        if ((sections & PermissionSections.Mode) != 0)
            snapshot = snapshot with
            {
                Mode = (stamp.Valid & 0x02) != 0
                    ? new(PermissionReadStatus.Present, model, now, (ushort)(stamp.Mode & 0x0FFF), null, null)
                    : new(PermissionReadStatus.Incomplete, model, now, null, "statx did not return permission bits.", null)
            };
        return snapshot;
    }

    /// <summary>
    /// Drafts that contain any ChangePermissionFlags go to the protection preparer. Other drafts go
    /// to the group path only when a group authority is given.
    /// </summary>
    internal static (ReviewedPermissionOperation Operation, PermissionSnapshot Expected) Prepare(
        PermissionInspection inspection, ItemRef source, PermissionDraft draft,
        bool acceptSetIdClear, CancellationToken ct, LinuxGroupAuthority? groupAuthority = null)
    {
        var prepared = draft.Changes.IsDefaultOrEmpty ||
            !draft.Changes.Any(change => change is ChangePermissionFlags)
            ? groupAuthority is null
                ? PrepareTarget(inspection, source, draft, acceptSetIdClear, ct)
                : PrepareGroupTarget(inspection, source, draft, groupAuthority, acceptSetIdClear, ct)
            : PrepareProtectionTarget(
                inspection, source, draft, groupAuthority, acceptSetIdClear, ct);
        // AsImmutableArray wraps the new array without copying it. If building the operation
        // throws, the prepared target's mutation is disposed before rethrowing, so it does not
        // outlive the failed call.
        try { return new(new(draft.Scope, ImmutableCollectionsMarshal.AsImmutableArray([prepared.Target])), prepared.Item2); }
        catch { prepared.Target.Mutation.Dispose(); throw; }
    }

    /// <summary>
    /// Returns the first reason mode review must stop, in fixed order, or null when review may go
    /// on. For a projected mount the mount's own refusal is returned as is. Only
    /// NotSupportedException and InvalidDataException are turned into messages; others propagate.
    /// </summary>
    internal static string? ModeReviewRefusal(PermissionSnapshot snapshot)
    {
        if (ReviewedPermissionOperation.ProcessRefusal() is { } process)
            return process;
        if (snapshot.BindingProblem is { } binding)
            return binding;
        if (snapshot.Mount is { } projection)
            return projection.ChangeRefusal;
        if (!IsWritableObject(snapshot))
            return "Changing mode requires a bound file or directory on a qualified writable Linux filesystem.";
        if (!snapshot.Owner.Value.HasValue)
            return "LanteZo could not read the original object's owner.";
        if (!IsEffectiveOwner(snapshot))
            return "The original object is not owned by this LanteZo user.";
        var sections = SecuritySections(snapshot.Binding);
        try
        {
            ValidateKnownAcl(snapshot);
            RequireRevision(snapshot, sections);
            return null;
        }
        catch (Exception e) when (e is NotSupportedException or InvalidDataException) { return e.Message; }
    }

    /// <summary>
    /// Forwards to ProjectMode with the flag set to true and discards the requested-mode output.
    /// </summary>
    internal static ushort PreviewMode(PermissionSnapshot snapshot, ChangePermissionMode change) =>
        ProjectMode(snapshot, change, true, out _);
}
