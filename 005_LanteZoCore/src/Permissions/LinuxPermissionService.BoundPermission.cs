/*
 * Binds a permission change to one held Linux file descriptor and keeps re-proving that the object
 * is still the one that was reviewed. Stamp is a compared snapshot of statx results, and a Stamp
 * taken before an operation is compared with one taken after, so any change shows up as a
 * mismatch. LinuxBoundPermission keeps the pinned handle, the name components and the ancestry
 * stamps. Its last stamp is the bound object itself. Tree listing, child reads, broker hand-off
 * and CheckCurrent all check live state against that stamp. They raise a ReadFailure, a binding
 * conflict or an IO error when the check fails.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using LanteZo.Core.Archives.Unix;

namespace LanteZo.Core.Permissions;

internal sealed partial class LinuxPermissionService : IPermissionService
{
    private sealed partial record Mount
    {
        /// <summary>
        /// Each property is init-only over its own readonly field, so a Mount cannot change after
        /// construction. Projection starts as null! and holds a real value only if an initializer
        /// sets it.
        /// </summary>
        private readonly ulong _id, _device; private readonly string _path = "", _fileSystem = ""; private readonly bool _readOnly, _posixAclDisabled; private readonly PermissionMountObservation _projection = null!;
        public ulong Id { get => _id; init => _id = value; }
        public ulong Device { get => _device; init => _device = value; }
        public string Path { get => _path; init => _path = value; }
        public string FileSystem { get => _fileSystem; init => _fileSystem = value; }
        public bool ReadOnly { get => _readOnly; init => _readOnly = value; }
        public bool PosixAclDisabled { get => _posixAclDisabled; init => _posixAclDisabled = value; }
        public PermissionMountObservation Projection { get => _projection; init => _projection = value; }
    }
    /// <summary>
    /// Record-struct equality compares every member, so two stamps are equal only if all of them
    /// match, including Size, ModifiedUtcTicks and the change time.
    /// </summary>
    private readonly record struct Stamp(uint Valid, ushort Mode, uint LinkCount, uint User, uint Group, ulong Device, ulong Inode, ulong Mount, long ChangeSeconds, uint ChangeNanos, long? Size, long? ModifiedUtcTicks, uint Protection, uint KnownProtection)
    {
        /// <summary>
        /// Tells whether protection is clear only when KnownProtection equals InodeProtection
        /// exactly. With any other known mask the answer is unknown and the property returns null.
        /// </summary>
        internal bool? ResetUnprotected => KnownProtection == InodeProtection ? Protection == 0 : null;
        /// <summary>
        /// Masks off everything but the file-type bits of Mode (61440 is 0xF000), so permission
        /// bits never affect kind comparisons.
        /// </summary>
        internal ushort FileKind => (ushort)(Mode & 61440);
        /// <summary>
        /// Is null when bit 4 of Valid is clear. When FileKind equals AtStatxDontSync and LinkCount
        /// is above 1, it reports 1; otherwise it reports LinkCount as read, so 3 links on another
        /// kind stays 3.
        /// </summary>
        internal uint? BindingLinks => (Valid & 4u) != 0 ? FileKind == AtStatxDontSync && LinkCount > 1 ? 1u : LinkCount : null;

        internal (ulong Device, ulong Inode, ulong Mount, ushort Kind) Identity => (Device, Inode, Mount, FileKind);
    }
    private sealed partial class LinuxBoundPermission : IBoundPermissionMutation, IDisposable
    {
        PermissionSubject subject;
        PermissionBinding binding;
        SafeFileHandle pin;
        string[] components;
        /// <summary>
        /// The last element is the stamp of the bound object itself; child, broker and flag checks
        /// compare against ancestry[^1].
        /// </summary>
        LinuxPermissionService.Stamp[] ancestry;
        bool defaultWrites, groupWrites, fileSystems, protectionWrites;
        LinuxPermissionService.Stamp[]? treeParent;
        Stamp? _checked;
        int? _resetFromDepth;
        LinuxGroupAuthority? _groupAuthority, _flagAuthority;
        SafeFileHandle? _flagsHandle;
        uint? _checkedFlags;

        public LinuxBoundPermission(
            PermissionSubject subject,
            PermissionBinding binding,
            SafeFileHandle pin,
            string[] names,
            Stamp[] ancestry,
            bool qualifyDefaultWrites,
            bool qualifyGroupWrites,
            bool additionalFileSystems,
            bool qualifyProtectionWrites,
            Stamp[]? treeParent)
        {
            this.subject = subject;
            this.binding = binding;
            this.pin = pin;
            components = names;
            this.ancestry = ancestry;
            defaultWrites = qualifyDefaultWrites;
            groupWrites = qualifyGroupWrites;
            fileSystems = additionalFileSystems;
            protectionWrites = qualifyProtectionWrites;
            this.treeParent = treeParent;
        }

        internal bool DefaultWritesEnabled => defaultWrites;

        internal Stamp[] TreeAncestry => ancestry;

        internal void PreserveTreeResetProtection(int sourceDepth) => _resetFromDepth = sourceDepth;

        /// <summary>
        /// Stamps the pinned directory before and after listing its names. If the two stamps
        /// differ, entries may have been added or removed mid-listing, and the method fails as
        /// Stale rather than return a partial set.
        /// </summary>
        internal Stamp EnumerateTree(
            Action<string, ulong> visit,
            CancellationToken ct)
        {
            Stamp listing = ReadStamp(pin, "");
            UnixArchiveNative.EnumerateSelectionNames(
                pin,
                visit,
                ct
            );
            if (ReadStamp(pin, "") != listing)
                throw new ReadFailure(
                    PermissionReadStatus.Stale,
                    "The directory changed while capturing its entries."
                );
            return listing;
        }

        /// <summary>
        /// Any read failure while re-stamping is treated the same as a mismatch, so callers only
        /// ever see a binding conflict here.
        /// </summary>
        internal void ConfirmTreeListing(Stamp listing)
        {
            try
            {
                if (ReadStamp(pin, "") == listing) return;
            }
            catch (ReadFailure)
            {
            }
            throw new PermissionBindingConflictException(
                "The directory changed while capturing its entries. Review the scope again."
            );
        }

        /// <summary>
        /// Reopens a listed name relative to the pin and rejects it unless it stays on the parent's
        /// mount and device and still has the inode recorded at listing time.
        /// </summary>
        internal Stamp ReadTreeChild(string name, ulong inode)
        {
            using SafeFileHandle child = OpenSameMountChild(
                pin,
                name,
                PinFlags,
                "Bind a captured directory entry"
            );
            Stamp current = ReadStamp(child, "");
            if (current.Mount != ancestry[^1].Mount
                || current.Device != ancestry[^1].Device)
                throw new ReadFailure(
                    PermissionReadStatus.Unsupported,
                    "The entry crosses a mount or Btrfs subvolume boundary.",
                    18
                );
            if (current.Inode != inode)
                throw new ReadFailure(
                    PermissionReadStatus.Stale,
                    "The directory entry changed during review."
                );
            return current;
        }

        internal LinuxAccessReport CheckEffectiveAccess(
            CancellationToken cancellation
        ) => CheckBoundAccess(
            pin,
            binding,
            components,
            ancestry,
            fileSystems,
            NamespaceMatches,
            cancellation
        );

        /// <summary>
        /// Before and after the raw statx read, the pinned object must still match the reviewed
        /// stamp and the mount namespace must still match. A descriptor is duplicated only after
        /// both checks pass.
        /// </summary>
        internal unsafe LinuxBrokerTarget DuplicateBrokerTarget(
            CancellationToken cancellation
        )
        {
            Stamp expected = ancestry[^1];
            using SafeFileHandle proc = OpenOwnProc(out string pid, cancellation);
            var mounts = ReadMounts(proc, pid, cancellation);
            if (!NamespaceMatches(mounts, cancellation, expected)
                || ReadStamp(pin, "") != expected)
                throw new PermissionBindingConflictException(
                    "The original item changed before it could be handed to the permissions broker.");
            byte* buffer = stackalloc byte[256];
            Span<byte> bytes = new(buffer, 256);
            // The buffer is zeroed so that fields the kernel leaves unwritten read as zero, which
            // the mount == 0 test relies on.
            bytes.Clear();
            if (Statx(pin, "", 0x1000,
                    0x4101u,
                    buffer) != 0)
                throw LinuxPermissionService.Failure(
                    "Read the unique held mount identity",
                    Marshal.GetLastPInvokeError());
            uint valid = BitConverter.ToUInt32(bytes[..4]);
            ulong mount = BitConverter.ToUInt64(bytes[144..152]);
            // Every requested mask bit must come back valid. A zero mount identity is also
            // rejected, because a zero value cannot tell mounts apart.
            if ((valid & 0x4101u) != 0x4101u
                || mount == 0)
                throw new NotSupportedException(
                    "The kernel did not return a unique mount identity for the broker.");
            var identity = new LinuxBrokerIdentity(
                mount,
                BitConverter.ToUInt64(bytes[32..40]),
                BitConverter.ToUInt32(bytes[136..140]),
                BitConverter.ToUInt32(bytes[140..144]),
                (ushort)(BitConverter.ToUInt16(bytes[28..30]) & 61440));
            if (identity.Inode != expected.Inode
                || identity.Kind != expected.FileKind
                || ((ulong)identity.DeviceMajor << 32 | identity.DeviceMinor) != expected.Device
                || ReadStamp(pin, "") != expected)
                throw new PermissionBindingConflictException(
                    "The held item changed while reading its broker identity.");
            // This is the last point where cancelling is checked; after the duplicate exists, the
            // method does not cancel but returns it.
            cancellation.ThrowIfCancellationRequested();
            int duplicate = DuplicateBrokerPin(pin, 1030, 3);
            if (duplicate < 0) throw LinuxPermissionService.Failure(
                "Duplicate the held descriptor for the broker",
                Marshal.GetLastPInvokeError());
            // A trailing slash is trimmed, so "/data/a/" becomes "/data/a", while a bare "/" stays
            // "/" instead of becoming empty.
            string scope = subject.RawLocator == "/"
                ? "/"
                : subject.RawLocator.TrimEnd('/');
            return new LinuxBrokerTarget(
                scope,
                identity,
                new SafeFileHandle(duplicate, true));
        }

        /// <summary>
        /// Admits an inode protection change: the writer must be qualified, and the credential and
        /// a descriptor for the flags ioctl are captured now, so the change binds to both.
        /// </summary>
        internal void AdmitProtectionReview(CancellationToken cancellation)
        {
            if (!protectionWrites)
                throw new NotSupportedException(
                    "The Linux inode protection writer awaits release qualification.");
            using SafeFileHandle proc = OpenOwnProc(out string pid, cancellation);
            _flagAuthority = ReadGroupAuthority(proc, pid);
            // The group authority is re-read on every call, but the flags handle is opened only
            // once and reused by later calls.
            _flagsHandle ??= OpenFlagHandle(proc, pid, pin, ancestry[^1], cancellation);
        }

        internal void AdmitGroupReview(LinuxGroupAuthority authority)
        {
            if (!groupWrites)
                throw new NotSupportedException(
                    "The Linux group writer awaits release qualification.");
            _groupAuthority = authority;
        }

        /// <summary>
        /// Reads the live state, enforces the namespace, owner and credential rules, and only then
        /// records the checked stamp and flags for a later write.
        /// </summary>
        public PermissionSnapshot CheckCurrent(
            PermissionSections sections,
            CancellationToken cancellation)
        {
            // Both values are cleared first, so any exception below leaves nothing marked as
            // checked.
            _checked = null;
            _checkedFlags = null;
            try
            {
                using SafeFileHandle proc = OpenOwnProc(out string pid, cancellation);
                // Each admitted credential is compared with a fresh read from proc. Authorities
                // that were never admitted are skipped.
                if (_groupAuthority is { } groupAuthority
                    && ReadGroupAuthority(proc, pid) != groupAuthority)
                    throw new PermissionBindingConflictException(
                        "LanteZo's group credentials changed since review.");
                if (_flagAuthority is { } flagAuthority
                    && ReadGroupAuthority(proc, pid) != flagAuthority)
                    throw new PermissionBindingConflictException(
                        "LanteZo's inode protection credentials changed since review.");
                var mounts = ReadMounts(proc, pid, cancellation);
                PermissionSnapshot snapshot = ReadBound(
                    sections,
                    proc,
                    pid,
                    mounts,
                    cancellation,
                    out Stamp current);
                if (!NamespaceMatches(mounts, cancellation, current))
                    throw new PermissionBindingConflictException(
                        "The original namespace changed after inspection.");
                if ((current.Valid & 8u) == 0)
                    throw new UnauthorizedAccessException(
                        "statx did not return the original object's owner.");
                // A caller running with effective uid 0 is refused even when it owns the object.
                // Any other caller must be the object's owner.
                if (GetEffectiveUid() == 0 || current.User != GetEffectiveUid())
                    throw new UnauthorizedAccessException(
                        "The original object is not owned by this LanteZo user.");
                // Flags are recorded only when a flags handle exists and all 32 bits were known; a
                // partly known set leaves _checkedFlags null.
                if (_flagsHandle != null
                    && snapshot.Flags.Value is { } flags
                    && flags.KnownBits == uint.MaxValue)
                    _checkedFlags = (uint)flags.Bits;
                _checked = current;
                return snapshot;
            }
            catch (ReadFailure failure) when (failure.Status is PermissionReadStatus.Stale or PermissionReadStatus.Missing)
            {
                throw new PermissionBindingConflictException(failure.Message);
            }
            catch (ReadFailure failure)
            {
                throw new IOException(failure.Message);
            }
        }
    }
}
