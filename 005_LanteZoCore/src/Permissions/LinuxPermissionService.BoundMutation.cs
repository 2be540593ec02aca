/*
 * Applies one reviewed permission change to a Linux object held through a pinned descriptor, then
 * reads the object back. Apply uses the stamp and inode flags saved by an earlier recheck and
 * refuses to write if either has moved since. Otherwise it routes the change to one native call on
 * the pinned handle: a mode change, a group change, a timestamp write, an xattr write reached
 * through the process's own proc entry, or an inode-flag ioctl. NativeResult turns every native
 * return into an error code plus a flag for expected refusals. Observe flushes the filesystem,
 * checks identity and mount policy again, rereads the requested sections, and reports whether the
 * original path still reaches the same object.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;
using static LanteZo.Core.FileSystem.LinuxOpenFlags;

namespace LanteZo.Core.Permissions;

internal sealed partial class LinuxPermissionService : IPermissionService
{
    private sealed partial class LinuxBoundPermission : IBoundPermissionMutation
    {
        public PermissionMutationReturn Apply(PermissionDelta change)
        {
            // Both recheck values are cleared before any test, so one recheck authorizes at most
            // one Apply, even when that Apply returns early or throws.
            var checkedStamp = _checked;
            _checked = null;
            var checkedFlags = _checkedFlags;
            _checkedFlags = null;
            if (checkedStamp is null)
                throw new InvalidOperationException("The original permissions must be rechecked before a call.");
            try
            {
                // A fresh stamp that differs from the checked one ends the call with no error code
                // and nothing written.
                var stamp = ReadStamp(pin, "", false);
                if (checkedStamp != stamp)
                    return new(null, true, false, null, false, false);
                if (_flagsHandle is not null)
                {
                    if (!HasImmutableCapability())
                        return new(1, true, false, null, false, false);
                    // The stamp is read again after the flags, so a change that lands between the
                    // first stamp read and the flag read is still caught.
                    if (ReadInodeFlags(_flagsHandle) != checkedFlags ||
                        ReadStamp(pin, "", false) != checkedStamp)
                        return new(null, true, true, "The reviewed inode flags or security state changed.", false, false);
                }
                stamp = checkedStamp.Value;
                // While any protection is set, only an inode-flag change may go ahead; every other
                // change returns code 1 without a native call.
                if (stamp.Protection != 0 && change is not ChangePermissionFlags)
                    return new(1, true, false, null, false, false);
                // Each arm has exact preconditions. A mode change must touch all twelve bits and
                // stay within them. A default ACL is written only when DefaultWritesEnabled. A
                // group change needs a non-owner principal whose gid the group authority includes,
                // and passes uint.MaxValue so the owner is left alone. A time change must carry a
                // modified time and no created time. Any other change throws.
                var result = change switch
                {
                    ChangePermissionFlags flags when _flagsHandle is not null && checkedFlags is uint checkedValue =>
                        ApplyInodeFlags(_flagsHandle, checkedValue, flags),
                    ChangePermissionMode { Bits: <= 0b111_111_111_111, TouchedBits: 0b111_111_111_111 } mode =>
                        NativeResult(FchmodAt2(452, pin, "", mode.Bits, 4096)),
                    ChangePosixAcl acl when !acl.IsDefault || DefaultWritesEnabled =>
                        ApplyAcl(acl, checkedStamp.Value),
                    AssignPermissionPrincipal group when !group.IsOwner && _groupAuthority is { } groups &&
                        TryGroupId(group.Principal, subject.Authority.Id, out var gid) &&
                        groups.Includes(gid) =>
                        NativeResult(FchownAt(pin, "", uint.MaxValue, gid, 4096)),
                    ChangePermissionTimes { Modified: { } modified, Created: null } =>
                        ApplyTime(modified),
                    _ => throw new InvalidOperationException("This change was not prepared for the held Linux descriptor."),
                };
                return result;
            }
            catch (ReadFailure failure)
            {
                // A ReadFailure from any stamp read becomes a failed result that carries the
                // failure's own error.
                return new(failure.Error, true, false, null, false, false);
            }
        }

        private static unsafe PermissionMutationReturn ApplyInodeFlags(
            SafeFileHandle handle, uint current, ChangePermissionFlags change)
        {
            // TouchedBits must be non-empty and lie within 0x30, and Bits must be a subset of
            // TouchedBits.
            if (change.TouchedBits == 0 ||
                (change.TouchedBits & ~0x30UL) != 0 ||
                (change.Bits & ~change.TouchedBits) != 0)
            {
                throw new InvalidOperationException("Only reviewed immutable and append-only bits can be written.");
            }

            // Bits outside the touched mask are kept. For example, current 0x80010, touched 0x30
            // and bits 0x20 give (0x80010 & ~0x30) | 0x20 = 0x80020.
            uint target = (current & ~(uint)change.TouchedBits) | (uint)change.Bits;
            return NativeResult(InodeFlagIoctl(handle, SetInodeFlags, &target));
        }

        private unsafe PermissionMutationReturn ApplyAcl(ChangePosixAcl change, Stamp checkedStamp)
        {
            // This default is returned when the callback never writes, for example after a stamp
            // mismatch inside it, and reports failure without an error code.
            var requestedResult = new PermissionMutationReturn(null, true);
            // Only an empty default ACL removes the attribute; an empty access ACL is still
            // encoded and written.
            bool removal = change.IsDefault && change.Entries.IsEmpty;
            string attribute = change.IsDefault ? DefaultAttribute : AccessAttribute;
            PosixAcl? encoded = removal ? null : LinuxPermissionAcl.Encode(change.Entries, subject.Authority.Id);
            using var proc = OpenOwnProc(out string pid, CancellationToken.None);
            WithProcPin(proc, pid, pin, checkedStamp, CancellationToken.None, entry =>
            {
                // The stamp is checked once more inside the proc pin, just before the xattr call.
                if (ReadStamp(pin, "", false) != checkedStamp)
                    return;
                if (encoded is null)
                    requestedResult = NativeResult(RemoveXattr(entry, attribute));
                else
                {
                    // The fixed statement pins the encoded bytes during the native call, and their
                    // length is passed explicitly.
                    fixed (byte* value = &encoded.Bytes.AsSpan().GetPinnableReference())
                        requestedResult = NativeResult(SetXattr(
                            entry, attribute, value, (nuint)encoded.Bytes.Length, 0));
                }
            });
            return requestedResult;
        }

        private unsafe PermissionMutationReturn ApplyTime(DateTimeOffset modified)
        {
            long seconds = modified.ToUnixTimeSeconds();
            // Slot 0 is access time, left unchanged through UtimeOmit; slot 1 is modification
            // time.
            TimeSpec* times = stackalloc TimeSpec[2];
            *times = new() { Nanoseconds = UtimeOmit };
            times[1] = new()
            {
                Seconds = seconds,
                Nanoseconds = modified.UtcTicks % 10_000_000 * 100,
            };
            return NativeResult(UtimensAt(pin, "", times, 4096));
        }

        private static PermissionMutationReturn NativeResult(long result)
        {
            if (result == 0)
                return new(null, false);
            int error = Marshal.GetLastPInvokeError();
            // A zero return is success. Otherwise the last errno is reported, and its second field
            // is true only for the listed codes.
            return new(error, error is 1 or 7 or 13 or 22 or 28 or 30 or 34 or 38 or 95 or 122);
        }

        public PermissionReadBack Observe(PermissionSections sections)
        {
            using var proc = OpenOwnProc(out string pid, CancellationToken.None);
            var mounts = ReadMounts(proc, pid, CancellationToken.None);
            // The flush runs before the readback. If it fails, the snapshot is still returned but
            // marked Unavailable.
            string? flushRefusal = FlushRefusal(mounts);
            var snapshot = ReadBound(sections, proc, pid, mounts, CancellationToken.None, out _);
            if (flushRefusal is not null)
                return new(snapshot, PermissionVerification.Unavailable, false, flushRefusal);
            // A changed path marks the placement stale but still reports SameObject, because the
            // object was verified through the held descriptor.
            bool stalePlacement = !NamespaceMatches(mounts, CancellationToken.None);
            return new(snapshot, PermissionVerification.SameObject, stalePlacement,
                stalePlacement ? "The original object was verified on its held descriptor. " +
                    "Its name or folder changed during the call." : null);
        }

        private string? FlushRefusal(Dictionary<ulong, Mount> mounts)
        {
            var to = ancestry[^1];
            // Only a failed syncfs produces a message. An unknown mount, a failed open or a
            // mismatched root stamp all return null.
            if (!mounts.TryGetValue(to.Mount, out var claimed))
                return null;
            var (directory, noFollow) = LinuxOpenFlags.Current;
            int root = Open(claimed.Path, directory | noFollow | LinuxOpenFlags.CloseOnExec);
            if (root < 0)
                return null;

            using var rootHandle = new SafeFileHandle(root, true);
            try
            {
                var publishedRoot = ReadStamp(rootHandle, "", false);
                if (publishedRoot.Mount != to.Mount || publishedRoot.Device != to.Device)
                    return null;
            }
            catch (Exception ex) when (ex is IOException or ReadFailure)
            {
                return null;
            }
            if (SyncFs(rootHandle) == 0)
                return null;
            int error = Marshal.GetLastPInvokeError();
            return "The filesystem could not write its pending changes to the device " +
                $"(error {error}). The change may not persist; inspect the object again once its device is available.";
        }

        private PermissionSnapshot ReadBound(
            PermissionSections sections, SafeFileHandle proc, string pid,
            Dictionary<ulong, Mount> mounts, CancellationToken ct,
            out Stamp stamp)
        {
            stamp = ReadStamp(pin, "", false);
            var (mount, device, inode, gid) = stamp.Identity;
            var (mount0, device0, inode0, gid0) = ancestry[^1].Identity;
            // Mount, device, inode and gid must all equal the last ancestry entry, and the stamp
            // must carry a valid change time.
            if (mount0 != mount || device0 != device || inode0 != inode || gid0 != gid ||
                (stamp.Valid & ChangeTime) == 0)
            {
                throw new PermissionBindingConflictException(
                    "The held object could not corroborate its reviewed identity or security revision.");
            }
            var validatedMount = AdmitMount(pin, stamp, mounts, this.binding.MountRoot, fileSystems);
            if (validatedMount.FileSystem != this.binding.FileSystem ||
                validatedMount.PosixAclDisabled != this.binding.PosixAclDisabled)
            {
                throw new PermissionBindingConflictException(
                    "The mounted filesystem or its ACL policy changed after review.");
            }
            // Only ReadOnly may differ from review; filesystem type or ACL policy changes throw
            // instead.
            var binding = this.binding with { ReadOnly = validatedMount.ReadOnly };
            var snapshot = ReadSnapshot(subject, binding, pin, stamp, proc, pid, sections, ct, _flagsHandle, protectionWrites);
            // A stamp that changes while the snapshot is read means the snapshot may mix two
            // states, so it is rejected.
            if (ReadStamp(pin, "", false) != stamp)
            {
                throw new PermissionBindingConflictException(
                    "The held object changed while reading the requested section.");
            }
            return snapshot;
        }

        private bool NamespaceMatches(Dictionary<ulong, Mount> mounts, CancellationToken ct, Stamp? stamp = null)
        {
            try
            {
                using var handle = Walk(components, mounts, fileSystems, ct, out var current, out _,
                    treeParent, false);
                // The walk must yield the same identities at every depth, match the stamp if one
                // is given, and from _resetFromDepth on every entry must have ResetUnprotected
                // true; a ReadFailure counts as a mismatch.
                return (stamp is null || current[^1] == stamp) &&
                    ancestry.Select(value => value.Identity).SequenceEqual(current.Select(value => value.Identity)) &&
                    (_resetFromDepth is not { } reset || current.Skip(reset).All(value => value.ResetUnprotected == true));
            }
            catch (ReadFailure)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // The flags handle is optional; the pinned handle is always disposed.
            _flagsHandle?.Dispose();
            pin.Dispose();
        }
    }

    private struct OpenHow
    {
        public ulong Flags;
        public ulong Mode;
        public ulong Resolve;
    }

    /// <summary>
    /// Field order matters, because UtimensAt reads an array of these as seconds followed by
    /// nanoseconds.
    /// </summary>
    private struct TimeSpec
    {
        public long Seconds;
        public long Nanoseconds;
    }
}
