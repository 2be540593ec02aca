/*
 * Converts between permission snapshots, mode bits, POSIX ACL entry lists and a binary layout: a
 * 4-byte little-endian header that must equal 2, then one 8-byte row per entry holding tag, rights
 * and a numeric qualifier. Decode validates rows and their order, and keeps any unknown header or
 * tag as an opaque ACL. Encode writes the bytes and then runs them back through Decode, so both
 * share one set of checks. WithMode and ProjectMode move the owner, group and other triads between
 * mode bits and ACL rows.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

internal static class LinuxPermissionAcl
{
    /// <summary>
    /// Returns the decoded ACL when there is one. Otherwise it builds three rows from the mode, but
    /// only when ACLs are disabled on a Unix-mode object or access rules are absent. Any other case
    /// throws.
    /// </summary>
    internal static ImmutableArray<PosixAclEntry> AccessRows(PermissionSnapshot snapshot)
    {
        if (snapshot.Access.Value?.Acl is PosixAcl acl) return acl.Entries;
        if ((snapshot.Model == PermissionModel.UnixMode && snapshot.Binding?.PosixAclDisabled == true ||
            snapshot.Access.Status == PermissionReadStatus.Absent) && snapshot.Mode.Value is { } derived)
        {
            // Example: mode 0o754 gives Owner 7, OwningGroup 5, Other 4.
            return ImmutableCollectionsMarshal.AsImmutableArray<PosixAclEntry>([
                new(PosixAclTag.Owner, (byte)((derived >> 6) & 7)),
                new(PosixAclTag.OwningGroup, (byte)((derived >> 3) & 7)),
                new(PosixAclTag.Other, (byte)(derived & 7))]);
        }
        throw new NotSupportedException("Current access rules could not be established.");
    }

    /// <summary>
    /// Rejects a default array or more than 4096 entries. Three entries produce 4 + 3 * 8 = 28
    /// bytes.
    /// </summary>
    internal static PosixAcl Encode(ImmutableArray<PosixAclEntry> entries, string authority)
    {
        if (entries.IsDefault || entries.Length > 4096) throw new InvalidDataException("The POSIX ACL exceeds the entry limit.");
        var buffer = new byte[4 + entries.Length * 8];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, 2);
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            var row = buffer.AsSpan(4 + i * 8, 8);
            uint value = uint.MaxValue;
            if (entry.Tag is PosixAclTag.NamedUser or PosixAclTag.NamedGroup)
            {
                var kind = entry.Tag == PosixAclTag.NamedUser ? PrincipalKind.User : PrincipalKind.Group;
                // Named rows need a principal of the matching kind and authority, with a plain
                // decimal id other than uint.MaxValue. Unnamed rows keep uint.MaxValue as their
                // qualifier.
                if (entry.Principal is not { } principal || principal.Kind != kind || principal.Authority != authority || !uint.TryParse(principal.Id, NumberStyles.None, CultureInfo.InvariantCulture, out value) || value == uint.MaxValue)
                    throw new InvalidDataException("The POSIX ACL principal is invalid for this authority.");
            }
            else if (entry.Principal is not null) throw new InvalidDataException("This POSIX ACL row does not take a principal.");
            BinaryPrimitives.WriteUInt16LittleEndian(row, (ushort)entry.Tag);
            BinaryPrimitives.WriteUInt16LittleEndian(row[2..], entry.Rights);
            BinaryPrimitives.WriteUInt32LittleEndian(row[4..], value);
        }
        // The round trip enforces entry order and the required rows, and an unknown tag value is
        // rejected.
        return Decode(buffer, authority) as PosixAcl ?? throw new InvalidDataException("The POSIX ACL contains an unsupported row.");
    }

    /// <summary>
    /// When a Mask row exists, the group triad goes to the mask and the owning group keeps its
    /// rights. Example: 0o640 gives Owner 6, Mask 4, Other 0. Bits above 0o777 are ignored.
    /// </summary>
    internal static PosixAcl WithMode(PosixAcl acl, ushort mode, string authority)
    {
        var hasMask = acl.Entries.Any(entry => entry.Tag == PosixAclTag.Mask);
        return Encode(acl.Entries.Select(entry => entry with { Rights = entry.Tag switch
        {
            PosixAclTag.Owner => (byte)((mode >> 6) & 7),
            PosixAclTag.Mask => (byte)((mode >> 3) & 7),
            PosixAclTag.OwningGroup when !hasMask => (byte)((mode >> 3) & 7),
            PosixAclTag.Other => (byte)(mode & 7),
            _ => entry.Rights
        } }).ToImmutableArray(), authority);
    }

    /// <summary>
    /// Only the set-id and sticky bits (0xe00) of specialBits survive. The group triad comes from
    /// the last OwningGroup or Mask row in list order. Example: Owner 7, Mask 5, Other 0 with
    /// special 0x800 gives 0o4750.
    /// </summary>
    internal static ushort ProjectMode(PosixAcl acl, ushort specialBits)
    {
        byte owner = 0, group = 0, other = 0;
        foreach (var entry in acl.Entries)
            switch (entry.Tag)
            {
                case PosixAclTag.Owner: owner = entry.Rights; break;
                case PosixAclTag.OwningGroup: group = entry.Rights; break;
                case PosixAclTag.Mask: group = entry.Rights; break;
                case PosixAclTag.Other: other = entry.Rights; break;
            }
        return (ushort)((specialBits & 0xe00) | (owner << 6) | (group << 3) | other);
    }

    internal static PermissionAcl Decode(ReadOnlySpan<byte> bytes, string authority)
    {
        if (bytes.Length < 4 || (bytes.Length - 4) % 8 != 0) throw new InvalidDataException("The POSIX ACL attribute has an invalid length.");
        var count = (bytes.Length - 4) / 8;
        if (count > 4096) throw new OverflowException("The POSIX ACL exceeds the entry limit.");
        // An unrecognised header is kept as raw bytes instead of failing.
        if (BinaryPrimitives.ReadUInt32LittleEndian(bytes) != 2) return new OpaquePermissionAcl(ImmutableArray.Create(bytes));
        var builder = ImmutableArray.CreateBuilder<PosixAclEntry>(count);
        PosixAclTag previous = 0;
        uint previousValue = 0;
        bool hadNamed = false, hadMask = false, hadGroup = false;
        for (var i = 0; i < count; i++)
        {
            var row = bytes[(4 + i * 8)..];
            var tag = (PosixAclTag)BinaryPrimitives.ReadUInt16LittleEndian(row);
            if (tag is not (PosixAclTag.Owner or PosixAclTag.NamedUser or PosixAclTag.OwningGroup or PosixAclTag.NamedGroup or PosixAclTag.Mask or PosixAclTag.Other)) return new OpaquePermissionAcl(ImmutableArray.Create(bytes));
            var rights = BinaryPrimitives.ReadUInt16LittleEndian(row[2..]);
            var value = BinaryPrimitives.ReadUInt32LittleEndian(row[4..]);
            var named = tag is PosixAclTag.NamedUser or PosixAclTag.NamedGroup;
            // Rights must be at most 7, and only named rows may carry a real id. Tags must not
            // decrease, and a repeated tag is allowed only for named rows with strictly increasing
            // ids.
            if (rights > 7 || named == (value == uint.MaxValue) || tag < previous || (tag == previous && (!named || value <= previousValue))) throw new InvalidDataException("The POSIX ACL has an invalid qualifier, rights mask, or entry order.");
            Principal? principal = named ? new Principal(tag == PosixAclTag.NamedUser ? PrincipalKind.User : PrincipalKind.Group, value.ToString(CultureInfo.InvariantCulture), authority) : null;
            builder.Add(new(tag, (byte)rights, principal));
            previous = tag;
            previousValue = value;
            hadNamed |= named;
            hadGroup |= tag == PosixAclTag.OwningGroup;
            hadMask |= tag == PosixAclTag.Mask;
        }
        // Requires at least three rows, Owner first, an OwningGroup row and Other last. Any named
        // row also requires a Mask row.
        if (count < 3 || builder[0].Tag != PosixAclTag.Owner || !hadGroup || previous != PosixAclTag.Other || hadNamed && !hadMask) throw new InvalidDataException("The POSIX ACL is missing a required entry.");
        return new PosixAcl(builder.MoveToImmutable(), ImmutableArray.Create(bytes));
    }
}
