/*
 * Reads and changes Darwin file security metadata through libc attribute, volume, mode and
 * ownership calls on held descriptors, and checks the results against an expected entry before
 * trusting them. ReadAcl fetches an attribute block, checks that it still matches the expected
 * filesystem, kind, inode and change time, then decodes any ACL. If no ACL is present, it asks
 * SupportsAcl whether the volume can carry one. NativeFailure turns errno values into read
 * statuses that callers report. The group and HFS+ helpers gate mutations: each must pass its
 * admission or ownership check before any descriptor is changed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

internal sealed partial class DarwinPermissionService : IPermissionService
{
    [LibraryImport("libc", EntryPoint = "fgetattrlist", SetLastError = true)]
    private static unsafe partial int GetHeldAttributes(
        SafeFileHandle handle, AttrList* attributes, byte* data, nuint length, nuint options);

    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static unsafe partial int StatFileSystem(SafeFileHandle handle, byte* data);

    [LibraryImport("libc", EntryPoint = "fchmod", SetLastError = true)]
    private static partial int Fchmod(SafeFileHandle handle, ushort mode);

    [LibraryImport("libc", EntryPoint = "fsetattrlist", SetLastError = true)]
    private static unsafe partial int SetHeldAttributes(
        SafeFileHandle handle, AttrList* attributes, void* data, nuint length, uint options);

    [LibraryImport("libc", EntryPoint = "fchown", SetLastError = true)]
    private static partial int SetHeldGroup(SafeFileHandle handle, uint owner, uint group);

    /// <summary>
    /// Null leaf reads the held handle itself; otherwise the named child of parent is read. Denied
    /// and Unsupported failures become observations, while Gone, Failed and IOException failures
    /// reach the caller.
    /// </summary>
    private static PermissionObservation<PermissionAclValue> ReadAcl(
        SafeFileHandle parent, string? leaf, Entry expected, string authority, DateTimeOffset now)
    {
        string source = leaf is null ? "Darwin fgetattrlist" : Source;
        var request = new AttrList { Count = 5, Common = 0x8240080c };
        var data = new byte[98416];
        try
        {
            ReadAt(parent, leaf, request, data);
            // The first word is the returned length and the second is the returned-attributes
            // bitmap.
            uint total = UInt(data, 0), valid = UInt(data, 4);
            bool access = (valid & 0x00400000) != 0;
            // When the access bit is returned, an 8-byte reference sits at 52 and pushes the inode
            // from 52 to 60, so a reply then needs at least 68 bytes.
            int parentEnd = 52 + (access ? 8 : 0);
            if (total < parentEnd + 8u || total > data.Length || (valid & AclIdentity) != AclIdentity)
                throw new ReadFailure(PermissionReadStatus.Failed, "The ACL observation lacks the required identity evidence.");
            uint type = expected.Kind == PermissionObjectKind.File ? 1u : 2u;
            if (ULong(data, 24) != expected.FileSystem || UInt(data, 32) != type || ULong(data, parentEnd) != expected.Inode ||
                Long(data, 36) != expected.Changed || Long(data, 44) != expected.ChangedNanos)
                throw new ReadFailure(PermissionReadStatus.Gone, "The security observation did not identify the original Darwin entry.");
            // With no ACL attribute returned, "absent" is only reported if the volume is shown
            // able to hold one.
            if (!access) return SupportsAcl(parent)
                ? new(PermissionReadStatus.Absent, source, now, null)
                : new(PermissionReadStatus.Unsupported, source, now, null, "Extended security support could not be verified for this volume.");
            uint dataStart = UInt(data, 52), dataSize = UInt(data, 56);
            // The reference offset counts from byte 52, so total 200 allows dataStart up to 148
            // and dataSize up to 148 minus dataStart; total is at least 60 here, so the unsigned
            // subtraction cannot wrap.
            if (dataStart < 16 || dataStart > total - 52 || dataSize > total - 52 - dataStart) throw new InvalidDataException("The Darwin ACL reference is outside the returned metadata.");
            var acl = DarwinPermissionAcl.Decode(data.AsSpan(52 + (int)dataStart, (int)dataSize), authority);
            return new(acl is null ? PermissionReadStatus.Absent : PermissionReadStatus.Present, source, now, acl is null ? null : new PermissionAclValue(acl));
        }
        catch (ReadFailure failure) when (failure.Status is PermissionReadStatus.Denied or PermissionReadStatus.Unsupported)
        {
            return new(failure.Status, source, now, null, failure.Message, failure.NativeError);
        }
        catch (OverflowException failure)
        {
            return new(PermissionReadStatus.Failed, source, now, null, failure.Message);
        }
        catch (InvalidDataException failure)
        {
            return new(PermissionReadStatus.Invalid, source, now, null, failure.Message);
        }
    }

    /// <summary>
    /// Returns true only if the reply has exactly 56 bytes, the bit at offset 8 is set, and offsets
    /// 28 and 44 share the tested bit. Errno 11 is rethrown as IOException through NativeFailure;
    /// any other error means "not verified".
    /// </summary>
    private static unsafe bool SupportsAcl(SafeFileHandle parent)
    {
        var request = new AttrList
        {
            Count = 5,
            Common = 0x80000000,
            Volume = 0x80020000,
        };
        Span<byte> data = stackalloc byte[56];
        fixed (byte* destination = data)
            if (GetHeldAttributes(parent, &request, destination, (nuint)data.Length, 0) != 0)
            {
                int error = Marshal.GetLastPInvokeError();
                if (error == 11) throw NativeFailure("Read ACL volume capabilities", error);
                return false;
            }
        return UInt(data, 0) == (uint)data.Length &&
               (UInt(data, 8) & 0x00020000) != 0 && (UInt(data, 28) & UInt(data, 44) & 0x00000400) != 0;
    }

    /// <summary>
    /// Option 1 is passed only on the path-relative call; the held-handle call uses 0.
    /// </summary>
    private static unsafe void ReadAt(SafeFileHandle handle, string? leaf, AttrList request, Span<byte> data)
    {
        fixed (byte* destination = data)
            if ((leaf is null ? GetHeldAttributes(handle, &request, destination, (nuint)data.Length, 0) :
                GetAttributesAt(handle, leaf, &request, destination, (nuint)data.Length, 1)) != 0)
                throw NativeFailure("Read the exact Darwin entry", Marshal.GetLastPInvokeError());
    }

    /// <summary>
    /// Refuses volumes whose flags lack 0x1000, whose type is neither apfs nor hfs, or whose mount
    /// path is not absolute, before any fields are returned.
    /// </summary>
    private static unsafe Mount ReadMount(SafeFileHandle parent)
    {
        Span<byte> data = stackalloc byte[2168];
        fixed (byte* destination = data)
            if (StatFileSystem(parent, destination) != 0)
                throw NativeFailure("Read the held Darwin volume", Marshal.GetLastPInvokeError());
        string type = Text(data.Slice(72, 16)), path = Text(data.Slice(88, 1024));
        uint flags = UInt(data, 64);
        if ((flags & 0x1000) == 0 || type is not ("apfs" or "hfs") || !path.StartsWith('/'))
            throw new ReadFailure(PermissionReadStatus.Unsupported, "This reader requires a local APFS or HFS+ filesystem.");
        return new(ULong(data, 48), type, path, flags, UInt(data, 56));
    }

    /// <summary>
    /// A field with no NUL terminator yields an empty string instead of the whole buffer.
    /// </summary>
    private static string Text(ReadOnlySpan<byte> bytes)
    {
        int length = bytes.IndexOf((byte)0);
        return length < 0 ? string.Empty : Encoding.UTF8.GetString(bytes[..length]);
    }

    /// <summary>
    /// Rejects seconds outside the range DateTimeOffset can hold and nanoseconds outside
    /// 0..999,999,999, returning null rather than throwing. Nanoseconds are truncated to 100 ns
    /// ticks, so 999,999,999 becomes 9,999,999 ticks.
    /// </summary>
    private static DateTimeOffset? Time(ReadOnlySpan<byte> data, int offset)
    {
        long seconds = Long(data, offset), nanoseconds = Long(data, offset + 8);
        return seconds is < -62135596800 or > 253402300799 || nanoseconds is < 0 or >= 1000000000
            ? null
            : DateTimeOffset.FromUnixTimeSeconds(seconds).AddTicks(nanoseconds / 100);
    }

    private static uint UInt(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]);

    private static ulong ULong(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt64LittleEndian(data[offset..]);

    private static long Long(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadInt64LittleEndian(data[offset..]);

    /// <summary>
    /// Errno 11 becomes a plain IOException so ReadAcl's filters let it through; every other code
    /// becomes a ReadFailure that keeps the errno, and unlisted codes map to Failed.
    /// </summary>
    private static Exception NativeFailure(string action, int error)
    {
        return error == 11
            ? new IOException(action, error)
            : new ReadFailure(
                error switch
                {
                    2 or 20 => PermissionReadStatus.Gone,
                    1 or 13 => PermissionReadStatus.Denied,
                    45 or 62 or 102 => PermissionReadStatus.Unsupported,
                    _ => PermissionReadStatus.Failed,
                },
                $"{action} failed (errno {error}).",
                error);
    }

    /// <summary>
    /// Directories always qualify. A regular file qualifies if any owner, group or other execute
    /// bit is set, or if a non-inherit-only allow rule grants a right in the tested mask. Other
    /// kinds never qualify.
    /// </summary>
    private static bool CanOpenMetadataDescriptor(Entry entry, PermissionObservation<PermissionAclValue> access)
    {
        return entry.Kind switch
        {
            PermissionObjectKind.Directory => true,
            PermissionObjectKind.File when (entry.Mode & 0b001001001) != 0 => true,
            PermissionObjectKind.File when access.Value?.Acl is DarwinAcl allow => allow.Entries.Any(
                rule => rule.Kind == DarwinAceKind.Allow && (rule.Flags & InheritOnly) == 0 &&
                    (rule.Rights & 0x00600008) != 0),
            _ => false,
        };
    }

    /// <summary>
    /// The returned handle owns the descriptor and closes it when disposed.
    /// </summary>
    private static SafeFileHandle OpenMetadataDescriptor(SafeFileHandle parent, string leaf, PermissionObjectKind kind)
    {
        int access = kind switch
        {
            PermissionObjectKind.File => NoFollowCloseOnExec | ExecuteFile,
            PermissionObjectKind.Directory => NoFollowCloseOnExec | SearchDirectory,
            _ => throw new NotSupportedException("Only a directory or an executable regular file can be opened for reviewed metadata."),
        };
        int descriptor = OpenAt(parent, leaf, access);
        if (descriptor < 0) throw NativeFailure("Open the reviewed Darwin metadata descriptor", Marshal.GetLastPInvokeError());
        return new SafeFileHandle(descriptor, true);
    }

    /// <summary>
    /// Applies only to HFS+ regular files and returns silently otherwise. It refuses when group or
    /// other mode bits give both read and write. It also refuses when an ACL rule could give
    /// another account both kinds of access.
    /// </summary>
    private static void CheckExchangeAdmission(PermissionSnapshot snapshot)
    {
        if (snapshot.Binding is not { FileSystem: "hfs", Identity.Kind: PermissionObjectKind.File })
            return;
        bool autoRead = (snapshot.Mode.Value.GetValueOrDefault() & 0b100100) != 0;
        bool autoWrite = (snapshot.Mode.Value.GetValueOrDefault() & 0b010010) != 0;
        if (autoRead && autoWrite) throw ExchangeRefusal();
        // A confirmed absent ACL adds no access beyond the mode bits already checked.
        if (snapshot.Access.Status == PermissionReadStatus.Absent) return;
        // Any other non-Darwin or missing ACL value cannot be proven harmless, so it is refused.
        if (snapshot.Access.Value?.Acl is not DarwinAcl acl) throw ExchangeRefusal();
        Principal? user = null, wheel = null;
        bool owner = false;
        foreach (var rule in acl.Entries)
        {
            // Inherit-only rules do not apply to this file, and deny rules cannot widen access, so
            // both are skipped; any kind other than allow or deny is refused.
            if ((rule.Flags & InheritOnly) != 0 || rule.Kind == DarwinAceKind.Deny) continue;
            if (rule.Kind != DarwinAceKind.Allow) throw ExchangeRefusal();
            if ((rule.Rights & 0x01a03006) == 0) continue;
            // Principal UUIDs are resolved once, and only when a rule with relevant rights first
            // appears.
            if (!owner)
            {
                user = DarwinPrincipalNames.UserUuid(EffectiveUser(), snapshot.Subject.Authority.Id);
                wheel = DarwinPrincipalNames.UserUuid(0, snapshot.Subject.Authority.Id);
                owner = true;
            }
            // Rules for the effective user or uid 0 are tolerated; every other principal adds to
            // the read and write flags, which carry over from the mode bits.
            if (rule.Principal == user || rule.Principal == wheel) continue;
            if ((rule.Rights & 0x00a03000) != 0)
                throw ExchangeRefusal();
            autoRead |= (rule.Rights & 0x01000002) != 0;
            autoWrite |= (rule.Rights & 0x00000004) != 0;
            if (autoRead && autoWrite) throw ExchangeRefusal();
        }
    }

    private static NotSupportedException ExchangeRefusal()
    {
        return new NotSupportedException(
            "An HFS+ regular-file descriptor requires proof that other accounts cannot obtain both read-data and write-data access.");
    }

    /// <summary>
    /// Writes a single uint of flags, derived from the previous flags with the hidden bit set or
    /// cleared, and returns the native result instead of throwing.
    /// </summary>
    private static unsafe int SetHidden(SafeFileHandle handle, uint before, bool hidden)
    {
        var request = new AttrList { Count = 5, Common = SystemAppendOnly };
        uint flags = MacFinderHidden.WithFlag(before, hidden);
        return SetHeldAttributes(handle, &request, &flags, sizeof(uint), 0);
    }

    /// <summary>
    /// True only if an available Change capability exists for the Group section; null entries are
    /// ignored.
    /// </summary>
    internal static bool CanEditGroup(PermissionSnapshot snapshot) => snapshot.Capabilities.Any(
        capability => capability is not null && capability.Section == PermissionSections.Group &&
            capability.Action == PermissionAction.Change && capability.Availability == PermissionAvailability.Available);

    /// <summary>
    /// Refuses root and any process whose real and effective user or group IDs differ. The
    /// effective group is added to the supplementary list, then deduplicated and sorted.
    /// </summary>
    internal static DarwinGroupAuthority ReadGroupAuthority(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        uint user = EffectiveUser(), current = EffectiveGroup();
        if (user == 0 || user != RealUser() || current != RealGroup())
            throw new UnauthorizedAccessException("This group edit requires an ordinary macOS user with matching real and effective IDs.");
        var groups = ReadGroupIds().Append(current).Distinct().Order().ToImmutableArray();
        return new DarwinGroupAuthority(user, current, groups);
    }

    /// <summary>
    /// Requires an editable snapshot and ownership by the authority's user. The new group must
    /// parse for this authority and belong to the credential, and the original group must also
    /// parse. It returns both numeric IDs.
    /// </summary>
    private static (uint Original, uint Replacement) ReviewGroup(PermissionSnapshot original, AssignPermissionPrincipal assignment, DarwinGroupAuthority? authority)
    {
        if (!CanEditGroup(original)) throw new NotSupportedException("This group change requires a qualified Darwin file or directory binding.");
        if (authority is null || original.Owner.Value?.Id != authority.User.ToString(CultureInfo.InvariantCulture))
            throw new UnauthorizedAccessException("The original object is no longer owned by the ordinary macOS user.");
        if (!TryGroupId(assignment.Principal, original.Subject.Authority, out uint replacement) || !authority.Includes(replacement))
            throw new UnauthorizedAccessException("Choose a group in LanteZo's ordinary macOS credential.");
        Principal? originalGroup = original.Group.Value;
        if (originalGroup is null || !TryGroupId(originalGroup.Value, original.Subject.Authority, out uint originalId))
            throw new NotSupportedException("The original Darwin group could not be verified.");
        return (originalId, replacement);
    }

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace. A value equal to PreserveOwner is refused
    /// because SetGroup passes PreserveOwner as the owner argument.
    /// </summary>
    private static bool TryGroupId(Principal principal, PermissionAuthority authority, out uint group)
    {
        group = 0;
        return principal.Kind == PrincipalKind.UnixGroup && principal.Authority == authority.Id &&
            uint.TryParse(principal.Id, NumberStyles.None, CultureInfo.InvariantCulture, out group) && group != PreserveOwner;
    }

    /// <summary>
    /// A null authority counts as matching and skips re-reading the process credentials.
    /// </summary>
    private static bool GroupAuthorityMatches(DarwinGroupAuthority? authority, CancellationToken cancellation = default)
        => authority is null || authority.Matches(ReadGroupAuthority(cancellation));

    /// <summary>
    /// Only the group is changed; the owner argument is always PreserveOwner, and the named-entry
    /// path uses AtNoFollowAny.
    /// </summary>
    private static int SetGroup(SafeFileHandle handle, string? leaf, PermissionSubject subject, AssignPermissionPrincipal change)
    {
        if (change.IsOwner || !TryGroupId(change.Principal, subject.Authority, out uint group))
            throw new InvalidOperationException("The reviewed Darwin mutation requires a group ID.");
        return leaf is null
            ? SetHeldGroup(handle, PreserveOwner, group)
            : SetNamedGroup(handle, leaf, PreserveOwner, group, AtNoFollowAny);
    }

    /// <summary>
    /// Null means the mode change may proceed. A binding problem takes precedence, then a missing
    /// capability, then an unavailable one with its own reason or a default message.
    /// </summary>
    internal static string? ModeRefusal(PermissionSnapshot snapshot)
    {
        var capability = snapshot.Capabilities.FirstOrDefault(
            capability => capability is not null && capability.Section == PermissionSections.Mode && capability.Action == PermissionAction.Change);
        return snapshot.BindingProblem ?? (capability is null
            ? "The Darwin mode change was not inspected."
            : capability.Availability != PermissionAvailability.Available
                ? capability.Reason ?? "The Darwin mode change is unavailable."
                : null);
    }
}
