/*
 * Maps Darwin numeric user and group ids to UUIDs and back through the libc membership calls.
 * UserUuid turns a uid into a DarwinUuid principal. LookUp parses such a principal's UUID and asks
 * libc for the numeric id and its kind. It then has the supplied IOwnership name that id, and
 * accepts the name only if converting the id back yields the same 16 UUID bytes.
 */
using LanteZo.Core.FileSystem;
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Permissions;

internal static partial class DarwinPrincipalNames
{
    [LibraryImport("libc", EntryPoint = "mbr_uid_to_uuid")]
    private static unsafe partial int UserToUuid(uint user, byte* uuid);

    [LibraryImport("libc", EntryPoint = "mbr_gid_to_uuid")]
    private static unsafe partial int GroupToUuid(uint group, byte* uuid);

    [LibraryImport("libc", EntryPoint = "mbr_uuid_to_id")]
    private static unsafe partial int UuidToId(byte* uuid, out uint id, out int type);

    internal static unsafe Principal? UserUuid(uint user, string authority)
    {
        // The buffer is read big-endian so that the "D" text keeps the byte order libc wrote,
        // matching how LookUp writes it back.
        var uuid = stackalloc byte[16];
        return UserToUuid(user, uuid) == 0
            ? new(PrincipalKind.DarwinUuid, new Guid(new ReadOnlySpan<byte>(uuid, 16), bigEndian: true).ToString("D"), authority)
            : null;
    }

    internal static unsafe PrincipalName LookUp(Principal principal, IOwnership accounts)
    {
        // Off macOS, for any other principal kind, or for an id that is not "D"-formatted, the
        // result is Unavailable without calling libc.
        if (!OperatingSystem.IsMacOS() || principal.Kind != PrincipalKind.DarwinUuid || !Guid.TryParseExact(principal.Id, "D", out var uuid))
            return new(NameStatus.Unavailable, null, null, "This account does not have an available Darwin UUID lookup.");
        var identity = stackalloc byte[16];
        uuid.TryWriteBytes(new Span<byte>(identity, 16), bigEndian: true, out _);
        var result = UuidToId(identity, out var numeric, out var type);
        if (result == 2) return new(NameStatus.NotFound, null, null, null);
        // A type of 0 is treated as a user and 1 as a group; any other type, or a nonzero result
        // other than 2, is reported as Unavailable.
        if (result != 0 || type is not 0 and not 1)
            return new(NameStatus.Unavailable, null, null, "The Darwin account service could not identify this UUID.");
        var name = accounts.LookUp(new(type == 0 ? PrincipalKind.User : PrincipalKind.Group, numeric.ToString(CultureInfo.InvariantCulture), ""));
        if (name.Status != NameStatus.Resolved) return name;
        var counter = stackalloc byte[16];
        var counterResult = type == 0 ? UserToUuid(numeric, counter) : GroupToUuid(numeric, counter);
        // A name is returned only when the id converts back to the identical UUID; a failed or
        // mismatched round trip is reported as NotFound.
        return counterResult != 0 || !new ReadOnlySpan<byte>(identity, 16).SequenceEqual(new ReadOnlySpan<byte>(counter, 16))
            ? new(NameStatus.NotFound, null, null, null)
            : name;
    }
}
