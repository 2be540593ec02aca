/*
 * Reads a local macOS arm64 file or directory's owner, group, mode, flags, times, ACL and volume
 * policy into a permission snapshot, and prepares native ACL edits. Inspect checks the platform,
 * then runs InspectWithPolicy, which opens the parent directory, reads the entry by name and
 * re-reads both after building the snapshot, so a concurrent rename or remount fails as Stale. On
 * success the parent handle and any descriptor opened on a mount root go into an InspectionPin
 * that the returned inspection owns. PrepareAcl builds a libc ACL from the observed ACL plus one
 * edit, then requires its exported bytes to match the projected payload exactly.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Microsoft.Win32.SafeHandles;
using System.Formats.Asn1;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

internal sealed unsafe partial class DarwinPermissionService : IPermissionService
{
    /// <summary>
    /// Per-capability switches, all false by default; only the parent and descriptor switches feed
    /// WritesEnabled in this part of the class.
    /// </summary>
    private readonly bool _qualifyParentWrites, _qualifyDescriptorWrites, _qualifyProtectionWrites, _qualifyAclWrites, _qualifyGroupWrites, _qualifyAccessChecks, _qualifyModeTrees, _qualifyAclTrees;

    public DarwinPermissionService(
        bool qualifyParentWrites = false,
        bool qualifyDescriptorWrites = false,
        bool qualifyProtectionWrites = false,
        bool qualifyAclWrites = false,
        bool qualifyGroupWrites = false,
        bool qualifyAccessChecks = false,
        bool qualifyModeTrees = false,
        bool qualifyAclTrees = false)
    {
        _qualifyParentWrites = qualifyParentWrites;
        _qualifyDescriptorWrites = qualifyDescriptorWrites;
        _qualifyProtectionWrites = qualifyProtectionWrites;
        _qualifyAclWrites = qualifyAclWrites;
        _qualifyGroupWrites = qualifyGroupWrites;
        _qualifyAccessChecks = qualifyAccessChecks;
        _qualifyModeTrees = qualifyModeTrees;
        _qualifyAclTrees = qualifyAclTrees;
    }

    /// <summary>
    /// True when either write route, parent-relative or retained descriptor, has been enabled.
    /// </summary>
    internal bool WritesEnabled => _qualifyParentWrites || _qualifyDescriptorWrites;

    /// <summary>
    /// Decodes an ACL payload against the subject's authority and swaps it into the Access section
    /// of a copy of the snapshot; a payload that fails to decode becomes an Incomplete section with
    /// no value.
    /// </summary>
    private static PermissionSnapshot ProjectAclPayload(
        PermissionSnapshot snapshot,
        ReadOnlySpan<byte> payload,
        bool verifyExchange = true)
    {
        var acl = DarwinPermissionAcl.Decode(payload, snapshot.Subject.Authority.Id);
        var after = snapshot with
        {
            Access = snapshot.Access with
            {
                Status = acl == null ? PermissionReadStatus.Incomplete : PermissionReadStatus.Complete,
                Value = acl == null ? null : new PermissionAclValue(acl)
            }
        };
        // Only snapshots bound through a retained descriptor go through exchange admission, and
        // callers can skip it by passing verifyExchange false.
        if (verifyExchange && snapshot.Binding.DarwinRoute == DarwinBindingRoute.Descriptor)
            CheckExchangeAdmission(after);
        return after;
    }

    public PermissionInspection Inspect(
        PermissionSubject subject,
        PermissionSections sections,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Any non-macOS, non-arm64 or non-local subject is refused before any native call is made.
        if (!OperatingSystem.IsMacOS() || RuntimeInformation.ProcessArchitecture != Architecture.Arm64 ||
            !PermissionSnapshots.IsLocal(subject))
            return PermissionSnapshots.Unavailable(subject, sections, PermissionReadStatus.Unsupported,
                "This reader requires a local macOS arm64 subject.", "LanteZo");

        InspectionPin? retained = null;
        try
        {
            // The fallback lambda turns a policy refusal into an Unsupported snapshot that carries
            // the policy's reason.
            var result = MacMaterializationPolicy.Run(cancellationToken,
                () => InspectWithPolicy(subject, sections, cancellationToken, out retained),
                (_, reason) => Unavailable(subject, sections, PermissionReadStatus.Unsupported, reason));
            // The pin goes to the inspection only when the snapshot has a binding; clearing the
            // local afterwards hands ownership over, so the finally block releases the pin only on
            // unbound results or exceptions.
            var inspection = new PermissionInspection(result,
                result.Binding is null ? null : retained);
            if (result.Binding != null) retained = null;
            return inspection;
        }
        finally
        {
            retained?.Dispose();
        }
    }

    private PermissionSnapshot InspectWithPolicy(
        PermissionSubject subject,
        PermissionSections sections,
        CancellationToken ct,
        out InspectionPin? pin)
    {
        pin = null;
        // The locator must already be in canonical absolute form apart from a trailing separator,
        // and may hold at most 256 slashes. For example, "/Volumes/Data/" trims to
        // "/Volumes/Data", giving leaf "Data" and parent "/Volumes".
        var raw = Path.TrimEndingDirectorySeparator(subject.RawLocator);
        if (PathUtil.HasAmbiguousUnixName(raw) || !Path.IsPathFullyQualified(raw) ||
            Path.GetFullPath(raw) != raw || raw.Count(character => character == '/') > 256)
            return Unavailable(subject, sections, PermissionReadStatus.Unsupported,
                "This reader requires an exact filesystem path.");
        // For "/" the directory name is null, so the parent falls back to "/" and the leaf becomes
        // "." to read the root through itself.
        var leaf = raw == "/" ? "." : Path.GetFileName(raw);
        var parentPath = Path.GetDirectoryName(raw) ?? "/";
        SafeFileHandle? parent = null, expected = null;
        try
        {
            // Everything below reads relative to this one parent handle, so later path changes
            // cannot redirect the reads.
            parent = OpenDirectory(parentPath);
            UnixStat? trusted = UnixFiles.Stat(parent) ??
                throw new ReadFailure(PermissionReadStatus.Incomplete, "The parent identity is unavailable.");
            var parentIdentity = trusted.Value.Identity;
            var parentMount = ReadMount(parent);
            var mount = parentMount;
            var actual = ReadEntry(parent, leaf);
            // A file-system id that differs from the parent's mount means the leaf is a mount
            // point. Only directories are accepted, and the mount root must equal the path, with
            // the entry read through its own descriptor matching the entry read by name.
            if (actual.FileSystem != mount.Id)
            {
                if (actual.Kind != PermissionObjectKind.Directory)
                    throw new ReadFailure(PermissionReadStatus.Unsupported, "The original crossed a mount boundary without a directory binding.");
                expected = OpenMetadataDescriptor(parent, leaf, actual.Kind);
                mount = ReadMount(expected);
                if (mount.Root != raw || actual.FileSystem != mount.Id ||
                    ReadEntry(expected, null) != actual)
                    throw new ReadFailure(PermissionReadStatus.Stale,
                        "The original mount root could not be corroborated.");
            }
            // The identity key joins the mount id as 16 hex digits with the mount root, e.g. id
            // 0x2A on "/" gives "darwin:000000000000002A:/". Reading the root of a mount reports
            // VolumeRoot instead of the entry kind.
            var identity = new PermissionIdentity(
                actual.Object,
                $"darwin:{mount.Id:X16}:{mount.Root}",
                raw == mount.Root ? PermissionObjectKind.VolumeRoot : actual.Kind,
                subject.Authority);
            // The freshly read identity, size and modification ticks must match what the subject
            // was listed with, otherwise the snapshot would describe a different object.
            if (!PermissionSnapshots.Matches(subject, identity) ||
                !PermissionSnapshots.MatchesListing(subject, actual.Size,
                    actual.Modified?.UtcTicks))
                throw new ReadFailure(PermissionReadStatus.Stale,
                    "The original object or listing metadata changed.");

            var binding = new PermissionBinding(identity, mount.Type, mount.Root,
                actual.Links, (mount.Flags & 0x0000_0001) != 0);
            // When a mount descriptor was opened, sections are read through it with no leaf;
            // otherwise they are read by name under the parent.
            var snapshot = expected is null
                ? ReadSnapshot(subject, binding, sections, parent, leaf, actual, mount)
                : ReadSnapshot(subject, binding, sections, expected, null, actual, mount);
            // Requesting Mode also works out write availability, which may open or replace the
            // expected descriptor, hence the ref.
            if (sections.HasFlag(PermissionSections.Mode))
                snapshot = PrepareWriteAvailability(snapshot, sections, parent, parentIdentity,
                    leaf, mount, actual, ref expected);
            else
                snapshot = PermissionSnapshots.WithCapabilities(snapshot, sections);
            ct.ThrowIfCancellationRequested();
            // A second, independent open of the parent path confirms that parent identity, mount,
            // and entry, plus the mount descriptor's view if there is one, all still equal the
            // first reads.
            using var check = OpenDirectory(parentPath);
            trusted = UnixFiles.Stat(check);
            if (trusted is null || trusted.Value.Identity != parentIdentity ||
                ReadMount(check) != parentMount || ReadEntry(check, leaf) != actual ||
                (expected is not null && (ReadMount(expected) != mount ||
                    ReadEntry(expected, null) != actual)))
                throw new ReadFailure(PermissionReadStatus.Stale,
                    "The original entry or namespace changed during inspection.");
            ct.ThrowIfCancellationRequested();
            pin = new InspectionPin(parent, parentPath, leaf, parentIdentity, parentMount,
                mount, actual, expected);
            // Nulling both handles after building the pin keeps the finally block from disposing
            // handles the pin now owns.
            parent = null;
            expected = null;
            return snapshot;
        }
        catch (ReadFailure denial)
        {
            return Unavailable(subject, sections, denial.Status, denial.Message, denial.NativeError);
        }
        catch (Exception exception) when (exception is EntryPointNotFoundException or DllNotFoundException)
        {
            return Unavailable(subject, sections, PermissionReadStatus.Unsupported,
                "Required Darwin metadata calls are unavailable.");
        }
        finally
        {
            expected?.Dispose();
            parent?.Dispose();
        }
    }

    private static PermissionSnapshot Unavailable(
        PermissionSubject subject,
        PermissionSections sections,
        PermissionReadStatus status,
        string reason,
        int? error = null)
    {
        // Only the snapshot is kept; the wrapping inspection is disposed at once.
        using var inspection = PermissionSnapshots.Unavailable(subject, sections, status, reason,
            Source, error);
        return inspection.Snapshot;
    }

    private static PermissionSnapshot ReadSnapshot(
        PermissionSubject subject,
        PermissionBinding binding,
        PermissionSections sections,
        SafeFileHandle handle,
        string? leaf,
        Entry entry,
        Mount mount)
    {
        // Every requested section starts as Unsupported with a shared reason, and each supported
        // section then replaces its default with an observation timestamped with this one instant.
        var now = DateTimeOffset.UtcNow;
        var authority = subject.Authority.Id;
        // Descriptor reads (no leaf) label their observations "Darwin fgetattrlist"; name-based
        // reads use the class's Source.
        var source = leaf == null ? "Darwin fgetattrlist" : Source;
        var snapshot = PermissionSnapshots.Create(
            subject, PermissionModel.DarwinAcl, binding, sections, now, source,
            PermissionReadStatus.Unsupported, "This section is unavailable on the active permissions route.");
        if (sections.HasFlag(PermissionSections.Owner)) snapshot = snapshot with
        {
            Owner = Observe(PrincipalKind.UnixUser, entry.Owner, authority, now, source)
        };
        if (sections.HasFlag(PermissionSections.Group)) snapshot = snapshot with
        {
            Group = Observe(PrincipalKind.UnixGroup, entry.Group, authority, now, source)
        };
        if (sections.HasFlag(PermissionSections.Mode)) snapshot = snapshot with
        {
            Mode = Observe(entry.Mode, now, source)
        };
        if (sections.HasFlag(PermissionSections.Flags)) snapshot = snapshot with
        {
            Flags = Observe(new PermissionFlagsValue(entry.Flags, uint.MaxValue, 0), now, source)
        };
        if (sections.HasFlag(PermissionSections.Times)) snapshot = snapshot with
        {
            Times = Observe(new PermissionTimesValue(entry.Modified, entry.Created), now, source)
        };
        if (sections.HasFlag(PermissionSections.Access)) snapshot = snapshot with
        {
            Access = ReadAcl(handle, leaf, entry, authority, now)
        };
        if (sections.HasFlag(PermissionSections.VolumePolicy)) snapshot = snapshot with
        {
            VolumePolicy = Observe(new PermissionVolumePolicy((mount.Flags & 0x0020_0000) == 0), now, "Darwin fstatfs")
        };
        return snapshot;
    }

    private static SafeFileHandle OpenDirectory(string path)
    {
        // A negative result is treated as failure and carries errno; otherwise the SafeFileHandle
        // owns and will close the descriptor.
        var handle = Open(path, SearchNoFollow);
        if (handle < 0) throw NativeFailure("Open the original parent for search",
            Marshal.GetLastPInvokeError());
        return new SafeFileHandle(handle, true);
    }

    private static Entry ReadEntry(SafeFileHandle parent, string? leaf)
    {
        // Requests a fixed attribute set into a 124-byte stack buffer; the reply's first four
        // bytes hold its length and the next four its returned-attribute mask.
        var list = new AttrList { Count = 5,
            Common = 0x8207_8E0E,
            Directory = 0x0000_0001,
            File = 0x0000_0201
        };
        Span<byte> internalReply = stackalloc byte[124];
        ReadAt(parent, leaf, list, internalReply);
        var reply = internalReply;
        // A reply shorter than 116 or longer than 124 bytes, or one missing any bit of Metadata,
        // is rejected.
        if ((UInt(reply, 4) & Metadata) != Metadata ||
            UInt(reply, 0) is < 116 or > 124)
            throw new ReadFailure(PermissionReadStatus.Incomplete,
                "The original did not return all required identity and security metadata.");
        var type = UInt(reply, 36);
        // The type word at offset 36 maps 1 to File and 2 to Directory; every other type is
        // refused.
        var kind = type switch
        {
            1 => PermissionObjectKind.File,
            2 => PermissionObjectKind.Directory,
            _ => throw new ReadFailure(PermissionReadStatus.Unsupported,
                "Darwin permission inspection here requires a regular file or directory.")
        };
        // Directories and files read this word from different offsets, 12 and 16; bit 1 must be
        // set, and name-based reads also need a nonzero value at offset 112.
        var linkCount = UInt(reply, kind == PermissionObjectKind.Directory ? 12 : 16);
        if ((linkCount & 1) == 0 || (leaf != null && UInt(reply, 112) == 0))
            throw new ReadFailure(PermissionReadStatus.Incomplete,
                "The original link count is unavailable.");
        var inode = ULong(reply, 104);
        // The identity string is the inode as 16 hex digits followed by 16 zero digits, e.g. inode
        // 0x1F gives "000000000000001F0000000000000000".
        var identity = new FileIdentity(
            UInt(reply, 24), $"{inode:X16}{0UL:X16}");
        // Size is read at offset 116 only for files, only when bit 0x200 is set in the word read
        // above, and only in a full 124-byte reply.
        long? size = kind == PermissionObjectKind.File && (linkCount & 0x0000_0200) != 0 &&
            UInt(reply, 0) == 124 ? Long(reply, 116) : null;
        // The mode word is masked to its low 12 bits, e.g. 0x81A4 becomes 0x1A4.
        return new(identity, ULong(reply, 28), inode, kind, UInt(reply, 112), UInt(reply, 88),
            UInt(reply, 92), (ushort)(UInt(reply, 96) & 0xFFF), UInt(reply, 100),
            Time(reply, 40), Time(reply, 56), Long(reply, 72), Long(reply, 80), size);
    }

    [LibraryImport("libc", EntryPoint = "acl_copy_int_native", SetLastError = true)]
    private static partial nint NativeCopyInternalAcl(void* bytes);

    [LibraryImport("libc", EntryPoint = "acl_copy_ext_native", SetLastError = true)]
    private static partial nint NativeCopyExternalAcl(void* bytes, nint acl, nint size);

    [LibraryImport("libc", EntryPoint = "acl_get_entry", SetLastError = true)]
    private static partial int GetAclEntry(nint acl, int index, out nint entry);

    [LibraryImport("libc", EntryPoint = "acl_create_entry_np", SetLastError = true)]
    private static partial int CreateAclEntry(
        ref nint acl, out nint entry, int index);

    [LibraryImport("libc", EntryPoint = "acl_delete_entry", SetLastError = true)]
    private static partial int DeleteAclEntry(nint acl, nint entry);

    [LibraryImport("libc", EntryPoint = "acl_copy_entry", SetLastError = true)]
    private static partial int CopyAclEntry(nint destination, nint source);

    private static ApplyDarwinAcl PrepareAcl(PermissionSnapshot original,
        DarwinAclDelta change, byte[] projected)
    {
        // Removal needs no native edit: the projected bytes are returned as they are, marked with
        // true.
        if (change is RemoveDarwinAcl)
            return new(ImmutableArray.Create(projected), true);
        var observed = original.Access.Value?.Acl as DarwinAcl;
        // With no observed Darwin ACL, the edit starts from an empty header instead.
        var bytes = CloneAcl(observed != null ? observed.FileSecurity.AsSpan() :
            (ReadOnlySpan<byte>)DarwinPermissionAcl.Header(0, 0));
        try
        {
            switch (change)
            {
                case AddDarwinAce add:
                    // The new entry is created at the requested index and then filled with the
                    // projected entry at that same index.
                    CheckAclCall(CreateAclEntry(ref bytes, out var created, add.Index));
                    CopyProjectedEntry(created, projected, add.Index);
                    break;
                case ChangeDarwinAce modify:
                    // A change with no replacement deletes the entry at that index.
                    var entry = FindAclEntry(bytes, modify.Index);
                    if (modify.Replacement.HasValue)
                        CopyProjectedEntry(entry, projected, modify.Index);
                    else
                        CheckAclCall(DeleteAclEntry(bytes, entry));
                    break;
                default:
                    throw new InvalidOperationException("The ACL edit needs one reviewed occurrence.");
            }
            // The clone is released in the finally block even when verification throws.
            return VerifyNativeAcl(bytes, projected);
        }
        finally
        {
            ReleaseAcl(bytes);
        }
    }

    private static unsafe ApplyDarwinAcl VerifyNativeAcl(nint clone, byte[] projected)
    {
        // The buffer is sized to the projected payload, so a native export of any other length
        // fails the check.
        var actual = new byte[projected.Length];
        fixed (byte* destination = actual)
        {
            if (NativeCopyExternalAcl(destination, clone, actual.Length) != actual.Length ||
                !actual.AsSpan().SequenceEqual(projected))
                throw new NotSupportedException("Darwin's native ACL clone differs from the reviewed ACL.");
        }
        // The returned bytes come from the native export, marked false as an edit instead of a
        // removal.
        return new(ImmutableArray.Create(actual), false);
    }

    /// <summary>
    /// Builds a label for the native route, e.g. a descriptor removal reads "fchmodx_np remove
    /// extended ACL (retained descriptor)".
    /// </summary>
    private static string DescribeAclCall(DarwinAclDelta acl, bool descriptor) =>
        (!descriptor ? "setattrlistat " : acl is RemoveDarwinAcl ? "fchmodx_np " : "acl_set_fd_np ") +
        (acl is RemoveDarwinAcl ? "remove extended ACL" : "edit ordered ACL") +
        (!descriptor ? " (checked parent and name)" : " (retained descriptor)");

    private static unsafe nint CloneAcl(ReadOnlySpan<byte> bytes)
    {
        fixed (byte* source = &bytes.GetPinnableReference())
        {
            // A zero handle is routed through CheckAclCall(-1), so it raises the same IOException
            // with errno as other failed ACL calls.
            var acl = NativeCopyInternalAcl(source);
            if (acl == 0) CheckAclCall(-1);
            return acl;
        }
    }

    private static void CopyProjectedEntry(
        nint entry, byte[] projected, int index)
    {
        // The projected entry is isolated into a one-entry temporary ACL, so its first entry can
        // be copied over the target entry; the temporary is always released.
        var acl = CloneAcl(DarwinPermissionAcl.SingleEntryPayload(projected, index));
        try
        {
            CheckAclCall(CopyAclEntry(entry, FindAclEntry(acl, 0)));
        }
        finally
        {
            ReleaseAcl(acl);
        }
    }

    private static nint FindAclEntry(nint acl, int index)
    {
        // Walks from the first entry (0), then takes one more entry (-1) per step, so index 2
        // makes three calls in all.
        CheckAclCall(GetAclEntry(acl, 0, out var entry));
        for (var remaining = 0; remaining < index; remaining++)
            CheckAclCall(GetAclEntry(acl, -1, out entry));
        return entry;
    }

    [LibraryImport("libc", EntryPoint = "acl_set_fd_np", SetLastError = true)]
    private static partial int SetNativeAcl(SafeFileHandle handle, nint acl, int type);

    [LibraryImport("libc", EntryPoint = "filesec_init", SetLastError = true)]
    private static partial nint NewFileSecurity();

    [LibraryImport("libc", EntryPoint = "filesec_set_property", SetLastError = true)]
    private static partial int SetFileSecurityProperty(
        nint security, int property, nint value);

    [LibraryImport("libc", EntryPoint = "fchmodx_np", SetLastError = true)]
    private static partial int ChangeFileSecurity(SafeFileHandle handle, nint security);

    private static void CheckAclCall(int result)
    {
        // Any nonzero result becomes an IOException carrying the last P/Invoke errno.
        if (result != 0)
            throw new IOException($"The native Darwin ACL could not be prepared (errno {Marshal.GetLastPInvokeError()}).");
    }
}
