/*
 * Reads a file's permission state on Linux through a descriptor held on the object rather than
 * through its path. Walk opens the path from the root one component at a time, checks each step's
 * file kind, identity and mount against the table ReadMounts parses, and returns the held handle
 * together with a Stamp for every step. ReadSnapshot turns one Stamp plus the handle into a
 * PermissionSnapshot, filling only the requested sections. ACL reads go through WithProcPin, which
 * runs the xattr call on a worker thread against the held descriptor's procfs name. Failures
 * travel as ReadFailure, whose status comes from ErrorStatus.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

// Held-object reads for the Linux route.  A path is walked one component at a time with O_PATH
// descriptors that refuse symlinks.  ACLs are read as extended attributes through the descriptor's
// procfs entry, and that entry's identity is checked against the held object first.
internal sealed partial class LinuxPermissionService : IPermissionService
{
    /// <summary>
    /// All four conditions must hold: resets are enabled for this instance, the bound object is a
    /// directory, ModeReviewRefusal finds nothing to refuse, and the default ACL was read as
    /// Present with a PosixAcl value. An absent, opaque or failed default ACL therefore rules a
    /// tree reset out.
    /// </summary>
    internal Boolean CanResetAclTree(PermissionSnapshot snapshot) => this.qualifyAclResets && snapshot.Binding?.Identity.Kind == PermissionObjectKind.Directory && LinuxPermissionService.ModeReviewRefusal(snapshot) is null && snapshot.Defaults is { Status: PermissionReadStatus.Present, Value: { Acl: PosixAcl } };

    /// <summary>
    /// Public entry point; it passes no extra arguments to InspectCore for the two trailing
    /// parameters.
    /// </summary>
    public PermissionInspection Inspect(PermissionSubject subject, PermissionSections sections, CancellationToken cancellationToken) => this.InspectCore(subject, sections, cancellationToken, null, null);


    /// <summary>
    /// Expects a handle and Stamp that Walk already verified; no path is resolved again here.
    /// </summary>
    private static PermissionSnapshot ReadSnapshot(PermissionSubject subject, PermissionBinding binding, SafeFileHandle file, Stamp stamp, SafeFileHandle proc, String pid, PermissionSections sections, CancellationToken ct, SafeFileHandle? flagsHandle = null, Boolean protectionWrites = false)
    {
        var now = DateTimeOffset.UtcNow;
        // Starts with every requested section marked Unsupported, so a section the steps below
        // skip keeps that status and message instead of being left empty.
        var result = PermissionSnapshots.Create(
            subject, binding.PosixAclDisabled ? PermissionModel.PosixAclDisabled : PermissionModel.Posix,
            binding with { LinkCount = stamp.BindingLinks }, sections, now,
            LinuxPermissionService.Source, PermissionReadStatus.Unsupported,
            "This section is unavailable on the active permissions route.");
        if ((sections & PermissionSections.Owner) != 0)
            result = result with { Owner = LinuxPermissionService.Principal(stamp, 0x0000_0008, stamp.User, LanteZo.Core.FileSystem.PrincipalKind.UnixUser, subject.Authority.Id, now) };
        if ((sections & PermissionSections.Group) != 0)
            result = result with { Group = LinuxPermissionService.Principal(stamp, 0x0000_0010, stamp.Group, LanteZo.Core.FileSystem.PrincipalKind.UnixGroup, subject.Authority.Id, now) };
        if ((sections & PermissionSections.Mode) != 0)
        {
            result = result with
            {
                Mode = (stamp.Valid & LinuxPermissionService.Mode) != 0
                    ? new(PermissionReadStatus.Present, LinuxPermissionService.Source, now, (UInt16)(stamp.Mode & 0x0FFF), null)
                    : new PermissionObservation<UInt16>(PermissionReadStatus.Incomplete, LinuxPermissionService.Source, now, null, "statx did not return permission bits.")
            };
        }
        // When ReadStamp could not produce modification ticks, Times keeps the Unsupported
        // baseline rather than holding an invented time.
        if ((sections & PermissionSections.Times) != 0 && stamp.ModifiedUtcTicks is { } modifiedUtcTicks)
        {
            var times = new PermissionTimesValue(new DateTimeOffset(modifiedUtcTicks, TimeSpan.Zero), null);
            result = result with { Times = new PermissionObservation<PermissionTimesValue>(PermissionReadStatus.Present, LinuxPermissionService.Source, now, times, null) };
        }
        var wantsAccess = (sections & PermissionSections.Access) != 0;
        // Default ACLs exist only on directories.
        var wantsDefaults = (sections & PermissionSections.Defaults) != 0 && stamp.FileKind == 0x4000;
        // A Btrfs mount flagged noacl in mountinfo is reported as Unsupported with mountinfo as
        // the source, and no xattr read is attempted.
        if (binding.PosixAclDisabled)
        {
            var disabled = new PermissionObservation<PermissionAclValue>(PermissionReadStatus.Unsupported, "Linux mountinfo",
                now, null, "This Btrfs filesystem has POSIX ACLs disabled (noacl). Mode bits govern discretionary access.");
            if (wantsAccess)
                result = result with { Access = disabled };
            if (wantsDefaults)
                result = result with { Defaults = disabled };
        }
        else if (wantsAccess || wantsDefaults)
        {
            // Both ACLs are read in one procfs pass, so the held descriptor's identity is checked
            // once for the pair.
            var (access, defaults) = LinuxPermissionService.ReadAclSections(proc, pid, file, stamp, subject.Authority.Id, wantsAccess, wantsDefaults, ct);
            if (wantsAccess)
                result = result with { Access = access };
            if (wantsDefaults)
                result = result with { Defaults = defaults };
        }
        if ((sections & PermissionSections.FileCapabilities) != 0)
            result = result with { FileCapabilities = ReadFileCapabilities(proc, pid, file, stamp, ct) };
        if ((sections & PermissionSections.Flags) != 0)
            result = result with { Flags = ObserveProtection(binding, proc, pid, file, stamp, flagsHandle, protectionWrites, now, ct) };
        return result;
    }

    // The kernel's 4096-byte path limit includes the terminating NUL.  Reject a path of
    // 4096+ CLR chars before UTF-8 conversion; the byte check after conversion independently
    // catches 2- and 3-byte characters.  The UTF-8 byte counter is built with strict
    // EncoderFallback throws, so a lone surrogate is rejected instead of becoming '?'.
    private static Boolean IsExactPath(String path)
    {
        // The path must be absolute, non-empty, free of NUL characters and free of names that
        // HasAmbiguousUnixName flags. For example, 4095 ASCII characters pass the length test and
        // are 4095 bytes; 2000 three-byte characters pass the length test but are 6000 bytes, so
        // the byte check rejects them.
        if (path.Length is > 4095 or 0 || path[0] != '/' || LanteZo.Core.FileSystem.PathUtil.HasAmbiguousUnixName(path) || path.Contains('\0'))
            return false;
        try { return LinuxPermissionService.StrictUtf8.GetByteCount(path) < 4096; } catch (EncoderFallbackException) { return false; }
    }

    // An identifier the read did not return is reported as incomplete, not invented.
    private static PermissionObservation<LanteZo.Core.FileSystem.Principal> Principal(Stamp stamp, UInt32 mask, UInt32 id, LanteZo.Core.FileSystem.PrincipalKind kind, String authority, DateTimeOffset now, String source = LinuxPermissionService.Source)
    {
        // The all-ones identifier is also rejected, so it is never reported as a real user or
        // group.
        if ((stamp.Valid & mask) == 0 || id == UInt32.MaxValue)
            return new(PermissionReadStatus.Incomplete, source, now, null, "statx did not return a representable principal.");
        // The identifier is rendered in invariant decimal, so uid 1000 becomes "1000" whatever the
        // current culture.
        return new(PermissionReadStatus.Present, source, now,
            new(kind, id.ToString(CultureInfo.InvariantCulture), authority), null);
    }

    // Resolve from the root one checked component at a time.  Every step refuses symlinks and
    // special files, and each mount entered is admitted against the mount table and its measured
    // kernel filesystem magic.  With a captured tree ancestry, every component must keep its
    // captured identity.
    private static Microsoft.Win32.SafeHandles.SafeFileHandle Walk(String[] names, Dictionary<UInt64, Mount> mounts, Boolean additionalFileSystems, CancellationToken ct, out Stamp[] ancestry, out Mount mount, Stamp[]? treeParent = null, Boolean allowProjection = false)
    {
        // The root is opened with the directory pin flags and becomes ancestry[0]; each loop pass
        // adds one entry, so the array ends with names.Length + 1 stamps.
        var current = LinuxPermissionService.OpenHandle(null, "/", LinuxPermissionService.DirectoryPinFlags);
        ancestry = new Stamp[names.Length + 1];
        try
        {
            var path = "/";
            ancestry[0] = LinuxPermissionService.ReadStamp(current);
            // treeParent is the captured ancestry of the parent: root plus every component except
            // the last, so its length equals names.Length. For names ["home","a","f"] it holds
            // root, home and a, and "f" itself is never compared.
            if (treeParent is not null && (treeParent.Length != names.Length || treeParent[0].Identity != ancestry[0].Identity))
                throw new ReadFailure(PermissionReadStatus.Stale, "The captured tree ancestry changed.");
            // The root mount counts as an ancestor whenever there is at least one name to walk.
            mount = LinuxPermissionService.AdmitMount(current, ancestry[0], mounts, path, additionalFileSystems, allowProjection, names.Length > 0);
            // The variable records whether any admitted mount failed SupportsMount; it is only
            // consulted after the loop, where a projected final mount clears the objection.
            var supported = !LinuxPermissionService.SupportsMount(mount.FileSystem, additionalFileSystems);
            for (var index = 0; index < names.Length; index++)
            {
                ct.ThrowIfCancellationRequested();
                if (index > 0) path += "/";
                path += names[index];
                var ancestor = index < names.Length - 1;
                // A mount entry at the next path that may not be entered stops the walk before the
                // component is opened. Only the last component is treated as a non-ancestor, so
                // tmpfs is allowed only above it.
                if (mounts.Values.Any(candidate => candidate.Path == path && !LinuxPermissionService.CanEnterMount(candidate, additionalFileSystems, allowProjection, ancestor)))
                    throw new ReadFailure(PermissionReadStatus.Unsupported, "This path crosses a filesystem outside the qualified Linux permissions route.");
                var parent = current;
                // With captured ancestry, the last component is opened with openat2 that refuses
                // symlinks and mount crossings. Every other component goes through plain openat
                // with the pin flags.
                current = treeParent is not null && index == names.Length - 1 ? OpenSameMountChild(parent, names[index], LinuxPermissionService.PinFlags, "Open the captured tree entry") : LinuxPermissionService.OpenHandle(parent, names[index], LinuxPermissionService.PinFlags);
                // The parent is released only after the child open succeeds; if the open throws,
                // current still refers to the parent, and the finally block disposes it.
                parent.Dispose();
                var allowCachedProjectionMetadata = mount.Projection is not null || allowProjection && mounts.Values.Any(candidate => candidate.Path == path && candidate.Projection is not null);
                // On a projected mount, statx is allowed to return cached attributes instead of
                // forcing a sync.
                var stamp = LinuxPermissionService.ReadStamp(current, cached: allowCachedProjectionMetadata);
                if (treeParent is not null && index + 1 < treeParent.Length && (treeParent[index + 1].Identity != stamp.Identity))
                    throw new ReadFailure(PermissionReadStatus.Stale, "The captured tree ancestry changed.");
                // Every component must be a directory (0x4000), except the last, which may also be
                // a regular file (0x8000). Links and device, FIFO or socket nodes are refused at
                // any depth.
                if ((stamp.FileKind != 0x4000 && (index != names.Length - 1 || stamp.FileKind != 0x8000)))
                    throw new ReadFailure(PermissionReadStatus.Unsupported, "A path component is a link or a special file.");
                // A new mount id means a mount point was crossed, and it is admitted like the
                // root. The same mount id with a different device means a boundary such as a Btrfs
                // subvolume that mountinfo does not list, and that is refused.
                if (stamp.Mount != mount.Id)
                {
                    mount = LinuxPermissionService.AdmitMount(current, stamp, mounts, path, additionalFileSystems, allowProjection, ancestor);
                    supported |= !LinuxPermissionService.SupportsMount(mount.FileSystem, additionalFileSystems);
                }
                else if (stamp.Device != mount.Device)
                {
                    throw new ReadFailure(PermissionReadStatus.Unsupported, "The held object crosses a filesystem or Btrfs subvolume boundary.");
                }
                ancestry[index + 1] = stamp;
            }
            if (supported && mount.Projection is null)
                throw new ReadFailure(PermissionReadStatus.Unsupported, "This path crosses a mount that has no qualified binding for permission changes.");
            // Clearing current hands ownership of the handle to the caller, so the finally block
            // does not close it.
            var result = current;
            current = null;
            return result;
        }
        finally { current?.Dispose(); }
    }

    private static Mount AdmitMount(SafeFileHandle handle, Stamp stamp, Dictionary<UInt64, Mount> mounts, String path, Boolean additionalFileSystems, Boolean allowProjection = false, Boolean ancestor = false)
    {
        // The entry must exist under the stamp's mount id and sit at exactly the walked path.
        // Device equality is not required for Btrfs, whose held device can differ from the
        // mountinfo device.
        if (!mounts.TryGetValue(stamp.Mount, out var mount) || mount.Path != path || (mount.FileSystem != "btrfs" && stamp.Device != mount.Device))
            throw new ReadFailure(PermissionReadStatus.Stale, "The mounted filesystem did not match the held path and device.");
        if (!LinuxPermissionService.CanEnterMount(mount, additionalFileSystems, allowProjection, ancestor))
            throw new ReadFailure(PermissionReadStatus.Unsupported, "The mounted filesystem is outside the qualified Linux permissions route.");
        var flags = LinuxPermissionService.VerifiedMountFlags(handle, mount.FileSystem, mount.Projection?.IsServerProjection == true);
        // The returned copy takes the device seen by statx, so Walk's same-mount device check
        // compares against what was actually held. Read-only is set if mountinfo said so or if the
        // lowest statfs flag bit is set.
        return mount with { Device = stamp.Device, ReadOnly = mount.ReadOnly || (flags & 1) != 0 };
    }

    /// <summary>
    /// ext4 is always accepted; xfs and btrfs are accepted only when additional filesystems are
    /// enabled.
    /// </summary>
    private static Boolean SupportsMount(String fileSystem, Boolean additionalFileSystems) => fileSystem == "ext4" || (additionalFileSystems && fileSystem is "xfs" or "btrfs");
    /// <summary>
    /// Besides supported filesystems, projection allows a mount that carries a projection, and a
    /// tmpfs mount only when it lies above the final component.
    /// </summary>
    private static Boolean CanEnterMount(Mount mount, Boolean additionalFileSystems, Boolean allowProjection, Boolean ancestor) => LinuxPermissionService.SupportsMount(mount.FileSystem, additionalFileSystems) || (allowProjection && (mount.Projection is not null || (ancestor && mount.FileSystem == "tmpfs")));

    private static unsafe UInt64 VerifiedMountFlags(SafeFileHandle handle, String fileSystem, Boolean mountedClient = false)
    {
        // The expected filesystem magic is chosen from the mountinfo type name; FUSE types
        // recognised by IsFuseMount share one value.
        var magic = fileSystem switch
        {
            "ext4" => 0xEF53L,
            "xfs" => 0x58465342L,
            "btrfs" => 0x9123683EL,
            "vfat" or "msdos" => 0x4D44L,
            "exfat" => 0x2011BAB0L,
            "nfs4" or "nfs" => 0x6969L,
            "cifs" or "smb3" => 0xFF534D42L,
            "zfs" => 0x2FC12FC1L,
            "tmpfs" => 0x01021994L,
            _ when LinuxPermissionService.IsFuseMount(fileSystem) => 0x65735546L,
            _ => 0L,
        };
        var buffer = stackalloc Byte[256];
        // An unmapped type is refused before any syscall is made.
        if (magic == 0) throw new ReadFailure(PermissionReadStatus.Unsupported, "This mount has no verified Linux filesystem magic.");
        if (FStatFs(handle, buffer) != 0) throw LinuxPermissionService.Failure("Read held filesystem identity", Marshal.GetLastPInvokeError(), mountedClient);
        // The first eight bytes of the fstatfs result hold the filesystem type, which must match
        // the expected magic. cifs and smb3 also accept one alternate value.
        var observed = *(Int64*)buffer;
        if (observed != magic && !((fileSystem is "cifs" or "smb3") && observed == unchecked((Int64)0xFE534D42L)))
            throw new ReadFailure(PermissionReadStatus.Stale, "The held filesystem did not corroborate its mount entry.");
        // Returns the flags word read at a fixed offset of the same buffer; AdmitMount treats its
        // lowest bit as read-only.
        return (UInt64)(*(Int64*)(buffer + 80));
    }

    private static Dictionary<UInt64, Mount> ReadMounts(SafeFileHandle proc, String pid, CancellationToken ct)
    {
        // mountinfo escapes space, tab, newline and backslash as octal sequences, and these four
        // are turned back into characters.
        String DecodeMountField(String value) => value.Replace("\\040", " ").Replace("\\011", "\t").Replace("\\012", "\n").Replace("\\134", "\\");

        using var directory = LinuxPermissionService.OpenProcChild(proc, pid, LinuxPermissionService.DirectoryPinFlags);
        using var entry = LinuxPermissionService.OpenProcChild(directory, "mountinfo", unchecked((Int32)LanteZo.Core.FileSystem.LinuxOpenFlags.CloseOnExec | LanteZo.Core.FileSystem.LinuxOpenFlags.Current.NoFollow));
        var buffer = new Byte[64 * 1024];
        var used = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Reads continue at the running offset until a read returns zero bytes.
            var read = RandomAccess.Read(entry, ((Span<Byte>)buffer).Slice(used), used);
            if (read == 0) break;
            used += read;
            if (used > 1024 * 1024) throw new ReadFailure(PermissionReadStatus.Incomplete, "The mount table exceeds the inspection byte limit.");
            // The buffer grows from 64 KiB by doubling up to 1 MiB + 1 byte: 64K, 128K, 256K,
            // 512K, 1M, then 1M+1. One byte past the limit is enough for the check above to detect
            // an oversized table instead of stopping at exactly 1 MiB.
            if (used == buffer.Length) Array.Resize(ref buffer, Math.Min(buffer.Length * 2, 1024 * 1024 + 1));
        }
        var mounts = new Dictionary<UInt64, Mount>();
        foreach (var line in Encoding.UTF8.GetString(buffer, 0, used).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            ct.ThrowIfCancellationRequested();
            var fields = line.Split(' ');
            var separator = Array.IndexOf(fields, "-");
            // mountinfo lines have six fixed fields, optional tags, a lone "-" and then type,
            // source and super options. A separator before index 6, fewer than three trailing
            // fields, or a non-numeric mount id fails the whole table.
            if (separator < 6 || separator + 3 >= fields.Length || !UInt64.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                throw new ReadFailure(PermissionReadStatus.Failed, "Procfs returned an invalid mount table entry.");
            var deviceParts = fields[2].Split(':');
            // The major:minor pair is packed as major << 32 | minor, the same layout ReadStamp
            // uses, so 8:1 becomes 0x0000000800000001 and the two values compare directly.
            if (deviceParts.Length != 2 || !UInt32.TryParse(deviceParts[0], out var major) || !UInt32.TryParse(deviceParts[1], out var minor))
                throw new ReadFailure(PermissionReadStatus.Failed, "Procfs returned an invalid mount device number.");
            var path = DecodeMountField(fields[4]);
            var fileSystem = fields[separator + 1];
            var superOptions = fields[separator + 3];
            var noAccessControlEntries = fileSystem == "btrfs" && superOptions.Split(',').Contains("noacl");
            var projection = LinuxPermissionService.ObserveMountProjection(fileSystem, DecodeMountField(fields[separator + 2]), DecodeMountField(fields[3]), superOptions);
            // A mount counts as read-only if either the per-mount options or the superblock
            // options contain "ro".
            var readOnly = fields[5].Split(',').Contains("ro") || superOptions.Split(',').Contains("ro");
            // A repeated mount id fails the whole read rather than letting one entry replace
            // another.
            if (!mounts.TryAdd(id, new(id, ((UInt64)major << 32) | minor, path, fileSystem, readOnly, noAccessControlEntries, projection)))
                throw new ReadFailure(PermissionReadStatus.Failed, "Procfs returned a duplicate mount identifier.");
        }
        return mounts;
    }

    private static (PermissionObservation<PermissionAclValue> Access, PermissionObservation<PermissionAclValue> Default) ReadAclSections(
        SafeFileHandle proc, String pid, SafeFileHandle pin, Stamp expected, String authority, Boolean access, Boolean defaults, CancellationToken ct)
    {
        // The placeholder carries the default status and is returned unchanged for a section that
        // was not requested.
        var accessResult = new PermissionObservation<PermissionAclValue>(default(PermissionReadStatus), LinuxPermissionService.AclSource, DateTimeOffset.UtcNow, null, null);
        var defaultResult = accessResult;
        try
        {
            // ReadAcl reports kernel and decode errors as observations. A ReadFailure reaching the
            // catch comes from pinning the procfs entry, so every requested section gets the same
            // failure. Other exceptions propagate.
            LinuxPermissionService.WithProcPin(proc, pid, pin, expected, ct, entry =>
            {
                if (access)
                    accessResult = LinuxPermissionService.ReadAcl(entry, "system.posix_acl_access", authority, ct);
                if (defaults)
                    defaultResult = LinuxPermissionService.ReadAcl(entry, "system.posix_acl_default", authority, ct);
            });
        }
        catch (ReadFailure failure)
        {
            var observation = new PermissionObservation<PermissionAclValue>(failure.Status, LinuxPermissionService.AclSource, DateTimeOffset.UtcNow, null, failure.Message, failure.Error);
            if (access)
                accessResult = observation;
            if (defaults)
                defaultResult = observation;
        }
        return (accessResult, defaultResult);
    }

    // Runs the read on a dedicated thread whose filesystem context is unshared and whose working
    // directory is this process's procfs fd directory, so the held descriptor is reachable by its
    // number.  The entry must resolve to the held object's identity before it is used.
    private static void WithProcPin(SafeFileHandle proc, String pid, SafeFileHandle pin, Stamp expected, CancellationToken ct, Action<String> use)
    {
        // An exception on the worker is captured with its stack and rethrown on the calling thread
        // after Join.
        ExceptionDispatchInfo? unexpected = null;
        var worker = new Thread(() =>
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                using var directory = LinuxPermissionService.OpenProcChild(proc, pid, LinuxPermissionService.DirectoryPinFlags);
                using var descriptors = LinuxPermissionService.OpenProcChild(directory, "fd", LinuxPermissionService.DirectoryPinFlags);
                // The working directory change happens only on this unshared thread, so the rest
                // of the process keeps its own working directory.
                if (LinuxPermissionService.Unshare(0x200) != 0 || LinuxPermissionService.Fchdir(descriptors) != 0)
                    throw new ReadFailure(PermissionReadStatus.Unsupported, "Could not isolate the metadata worker's descriptor directory.", Marshal.GetLastPInvokeError());
                // The entry name is the held descriptor's decimal number, resolved relative to the
                // fd directory that is now the working directory.
                var entry = pin.DangerousGetHandle().ToInt64().ToString(CultureInfo.InvariantCulture);
                // The statx here follows the procfs link; a mismatch with the held identity means
                // the number no longer names the pinned object.
                if (LinuxPermissionService.ReadStamp(descriptors, entry).Identity != expected.Identity)
                    throw new ReadFailure(PermissionReadStatus.Stale, "The procfs entry did not resolve to the held object.");
                use(entry);
            }
            catch (Exception exception)
            {
                unexpected = ExceptionDispatchInfo.Capture(exception);
            }
        }) { IsBackground = true, Name = "LanteZo Linux metadata worker" };
        worker.Start();
        // The caller blocks until the worker ends; cancellation is checked again afterwards,
        // because the worker may finish without observing the token.
        worker.Join();
        unexpected?.Throw();
        ct.ThrowIfCancellationRequested();
    }

    private static unsafe PermissionObservation<PermissionAclValue> ReadAcl(String entry, String name, String authority, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var buffer = new Byte[32772];
        var now = DateTimeOffset.UtcNow;
        nint length;
        Int32 error;
        fixed (Byte* pointer = buffer)
        {
            // The relative entry name resolves through the worker's working directory, so this
            // must run inside WithProcPin.
            length = LinuxPermissionService.GetXattr(entry, name, pointer, (nuint)buffer.Length);
            error = length < 0 ? Marshal.GetLastPInvokeError() : 0;
        }
        ct.ThrowIfCancellationRequested();
        if (error == 0)
        {
            try
            {
                var acl = LinuxPermissionAcl.Decode(buffer.AsSpan(0, (Int32)length), authority);
                // An opaque ACL is still Present, but it carries a note saying that its format is
                // opaque.
                return new(PermissionReadStatus.Present, LinuxPermissionService.AclSource, now, new PermissionAclValue(acl), acl is OpaquePermissionAcl ? "This ACL format is opaque." : null);
            }
            catch (InvalidDataException exception)
            {
                return new(PermissionReadStatus.Failed, LinuxPermissionService.AclSource, now, null, exception.Message);
            }
            catch (OverflowException exception)
            {
                return new(PermissionReadStatus.Incomplete, LinuxPermissionService.AclSource, now, null, exception.Message);
            }
        }
        // A missing attribute is Absent with no message, meaning no extended ACL exists. A value
        // larger than the buffer is Incomplete, and any other errno is mapped by ErrorStatus.
        var status = error switch
        {
            LinuxPermissionService.NoAttribute => PermissionReadStatus.Absent,
            LinuxPermissionService.Range => PermissionReadStatus.Incomplete,
            _ => LinuxPermissionService.ErrorStatus(error),
        };
        return new(status, LinuxPermissionService.AclSource, now, null, error == LinuxPermissionService.NoAttribute ? null : "The kernel did not return the ACL attribute.", error);
    }

    private static SafeFileHandle OpenHandle(SafeFileHandle? parent, String name, Int32 flags)
    {
        // With no parent the name is opened as given, otherwise relative to the parent; the
        // returned SafeFileHandle owns and closes the descriptor.
        var descriptor = parent is null ? LinuxPermissionService.Open(name, flags) : LinuxPermissionService.OpenAt(parent, name, flags);
        if (descriptor < 0)
            throw LinuxPermissionService.Failure("Open the original entry", Marshal.GetLastPInvokeError());
        return new SafeFileHandle(descriptor, true);
    }

    private static SafeFileHandle OpenProcChild(SafeFileHandle directory, String name, Int32 flags) =>
        LinuxPermissionService.OpenSameMountChild(directory, name, flags, "Open an entry on the verified procfs mount");

    // openat2 (syscall 437) with RESOLVE_NO_XDEV | RESOLVE_NO_SYMLINKS.
    private static unsafe SafeFileHandle OpenSameMountChild(SafeFileHandle directory, String name, Int32 flags, String action)
    {
        // The open_how structure passes the open flags together with the resolve restrictions, and
        // its size is given to the syscall.
        var how = new OpenHow { Flags = (UInt32)flags, Resolve = 5 };
        var descriptor = LinuxPermissionService.OpenAt2(437, directory, name, &how, (nuint)sizeof(OpenHow));
        if (descriptor < 0)
            throw LinuxPermissionService.Failure(action, Marshal.GetLastPInvokeError());
        return new SafeFileHandle((nint)descriptor, true);
    }

    private static unsafe Stamp ReadStamp(SafeFileHandle handle, String name = "", Boolean cached = false)
    {
        var buffer = stackalloc Byte[256];
        // Zeroing the buffer makes any field the kernel does not fill read as zero, which the
        // mount-id check below relies on.
        new Span<Byte>(buffer, 256).Clear();
        // An empty name targets the handle itself; a non-empty name is resolved relative to it
        // without triggering automounts, and cached mode adds the don't-sync flag.
        var flags = (name.Length == 0 ? 0x1000 : LinuxPermissionService.AtNoAutomount) | (cached ? LinuxPermissionService.AtStatxDontSync : 0);
        if (LinuxPermissionService.Statx(handle, name, flags, LinuxPermissionService.Fields, buffer) != 0)
            throw LinuxPermissionService.Failure("Read held file identity", Marshal.GetLastPInvokeError());
        // Only the validity bits this code requested are kept. The identity bits must all be
        // present, and a zero mount id is treated as unestablished.
        var valid = *(UInt32*)buffer & LinuxPermissionService.Fields;
        if ((valid & LinuxPermissionService.IdentityFields) != LinuxPermissionService.IdentityFields || *(Int64*)(buffer + 144) == 0)
            throw new ReadFailure(PermissionReadStatus.Incomplete, "statx did not establish the type, inode and mount identity.");
        // The attribute bit tested here marks an automount point, which is refused rather than
        // followed.
        if ((*(Int64*)(buffer + 8) & 0x1000) != 0)
            throw new ReadFailure(PermissionReadStatus.Unsupported, "An automount trigger cannot be inspected in this route.");
        var device = ((UInt64)(*(UInt32*)(buffer + 136)) << 32) | *(UInt32*)(buffer + 140);
        var size = (UInt64)(*(Int64*)(buffer + 40));
        Int64? modifiedUtcTicks = null;
        var seconds = *(Int64*)(buffer + 112);
        var nanoseconds = *(UInt32*)(buffer + 120);
        // The seconds bounds keep the result inside DateTime's range; for example, 1 second and
        // 500 ns give UnixEpoch.Ticks + 10,000,000 + 5.
        if ((valid & LinuxPermissionService.ModifyTime) != 0 && seconds >= -62135596800L && seconds <= 253402300799L && nanoseconds < 1_000_000_000u)
            modifiedUtcTicks = DateTime.UnixEpoch.Ticks + seconds * 10_000_000L + nanoseconds / 100u;
        // Only the attribute bits inside this mask are copied, and the mask itself is stored, so
        // callers can tell an unset bit from one the kernel did not report.
        var protectionMask = (UInt32)(*(Int64*)(buffer + 56) & 0x30);
        return new Stamp(
            valid,
            *(UInt16*)(buffer + 28),
            *(UInt32*)(buffer + 16),
            *(UInt32*)(buffer + 20),
            *(UInt32*)(buffer + 24),
            device,
            (UInt64)(*(Int64*)(buffer + 32)),
            (UInt64)(*(Int64*)(buffer + 144)),
            *(Int64*)(buffer + 96),
            *(UInt32*)(buffer + 104),
            (valid & 0x200) == 0 || size > Int64.MaxValue ? (Int64?)null : (Int64)size,
            modifiedUtcTicks,
            (UInt32)(*(Int64*)(buffer + 8) & protectionMask),
            protectionMask);
    }

    /// <summary>
    /// Linux errno values are mapped as follows: EPERM and EACCES become Denied; ENOENT, ENOTDIR
    /// and ESTALE become Gone; ENOSYS, ELOOP and EOPNOTSUPP become Unsupported, so a symlink
    /// refused by the no-follow opens is reported as Unsupported.
    /// </summary>
    private static PermissionReadStatus ErrorStatus(Int32 error) => error switch
    {
        1 or 13 => PermissionReadStatus.Denied,
        2 or 20 or 116 => PermissionReadStatus.Gone,
        38 or 40 or 95 => PermissionReadStatus.Unsupported,
        _ => PermissionReadStatus.Failed,
    };

    /// <summary>
    /// The message names the action and the raw errno, which is also kept on the failure;
    /// mountedClient marks failures from network or client mounts.
    /// </summary>
    private static ReadFailure Failure(String action, Int32 error, Boolean mountedClient = false) =>
        new(LinuxPermissionService.ErrorStatus(error), $"{action} failed (errno {error}).", error) { MountedClient = mountedClient };
}
