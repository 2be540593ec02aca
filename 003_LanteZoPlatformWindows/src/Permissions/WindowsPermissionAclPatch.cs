/*
 * Rewrites the raw bytes of a Windows discretionary ACL to carry out one reviewed edit: replacing
 * or removing an entry, inserting an entry at its canonical position, or converting or dropping
 * inherited entries. Each public path first re-parses the baseline descriptor through
 * WindowsPermissionDescriptor and refuses unsupported forms. Typed entries are round-tripped
 * through that same parser so their fields and bytes are checked against each other. The shared
 * Serialize step then rebuilds the ACL: it keeps the original header and any bytes after the old
 * entries, and rewrites only the size, the count and the entry list.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Linq;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// Projects typed access-entry edits onto the exact native ACL on the bound route.
/// </summary>
internal static class WindowsPermissionAclPatch
{
    /// <summary>
    /// Flag bit in the entry header that marks an entry as inherited; an entry without it is
    /// treated as explicit.
    /// </summary>
    private const byte Inherited = 0x10;

    /// <summary>
    /// Ignores unknown and inherited entries and groups the rest by type, flags and principal;
    /// returns true as soon as any group holds two or more entries, regardless of their masks.
    /// </summary>
    internal static bool HasRepeatedExplicitRules(WindowsDacl dacl)
        => dacl.Entries
            .Where(entry => entry.Kind != WindowsAceKind.Unknown && (entry.Flags & Inherited) == 0)
            .GroupBy(entry => (entry.Type, entry.Flags, entry.Principal))
            .Any(rules => rules.Skip(1).Any());

    /// <summary>
    /// Builds a typed allow or deny entry whose raw bytes come from SimpleEntryBytes, so the typed
    /// fields and the native bytes agree from the start.
    /// </summary>
    internal static WindowsAce SimpleEntry(
        WindowsAceKind kind,
        Principal principal,
        uint mask,
        byte flags = 0)
    {
        // Only allow and deny map to a type byte (0 and 1); any other kind throws before any bytes
        // are built.
        var type = kind switch
        {
            WindowsAceKind.Allow => (byte)0x00,
            WindowsAceKind.Deny => (byte)0x01,
            _ => throw new NotSupportedException("Create a known allow or deny access entry.")
        };
        return new(type, flags, kind, mask, principal, SimpleEntryBytes(
            type, flags, mask, principal));
    }

    /// <summary>
    /// Lays out one entry: type, flags, a 16-bit total size and a 32-bit access mask, all
    /// little-endian in an 8-byte header, followed by the principal's SID.
    /// </summary>
    internal static ImmutableArray<byte> SimpleEntryBytes(
        byte type,
        byte flags,
        uint mask,
        Principal principal)
    {
        var sid = WindowsPermissionDescriptor.SidBytes(principal, principal.Authority);
        // The size field counts the header too, so a 12-byte SID yields a 20-byte entry whose size
        // field reads 20.
        var result = new byte[8 + sid.Length];
        result[0] = type;
        result[1] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(2), (ushort)result.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(4), mask);
        sid.CopyTo(result, 8);
        return [.. result];
    }

    /// <summary>
    /// Applies one reviewed change to a single DACL position; a null replacement deletes that
    /// entry, and any other value overwrites it in place.
    /// </summary>
    internal static ImmutableArray<byte> Replace(
        WindowsDacl baseline,
        ChangeWindowsAce change,
        string authority)
    {
        var observed = RequireExplicitAcl(baseline, authority);
        // The unsigned comparison also rejects a negative occurrence, since it wraps to a very
        // large value.
        if ((uint)change.Occurrence >= (uint)observed.Entries.Length)
        {
            throw new PermissionBindingConflictException(
                "The reviewed Windows ACL occurrence is no longer present.");
        }

        var entry = observed.Entries[change.Occurrence];
        // Compares the current bytes at that position with the reviewed bytes, so any edit made
        // since review surfaces as a binding conflict and is not overwritten.
        if (!entry.Bytes.AsSpan().SequenceEqual(change.Expected.Bytes.AsSpan()))
        {
            throw new PermissionBindingConflictException(
                "The bytes of the reviewed Windows ACL occurrence changed.");
        }
        // Unknown and inherited entries cannot be edited here, even when their bytes still match.
        if (entry.Kind == WindowsAceKind.Unknown || (entry.Flags & Inherited) != 0)
        {
            throw new NotSupportedException(
                "Only a known explicit access entry can be changed here.");
        }

        var entries = observed.Entries;
        if (change.Replacement is null)
        {
            entries = entries.RemoveAt(change.Occurrence);
        }
        else
        {
            var replacement = ValidateSimpleEntry(change.Replacement, authority);
            // A replacement must keep the original flags, so this path cannot change inheritance
            // behaviour.
            if (replacement.Flags != entry.Flags)
            {
                throw new NotSupportedException(
                    "Inheritance flags require their own review.");
            }
            entries = entries.SetItem(change.Occurrence, replacement);
        }
        return Serialize(observed, entries);
    }

    /// <summary>
    /// Adds one validated entry at its canonical position. With ensure set, an identical entry
    /// makes this a no-op, while a same-type entry for the same principal with different bytes is
    /// refused.
    /// </summary>
    internal static ImmutableArray<byte> InsertCanonical(
        WindowsDacl baseline,
        WindowsAce entry,
        string authority,
        bool directory = false,
        bool ensure = false)
    {
        var observed = RequireExplicitAcl(baseline, authority);
        var addition = ValidateSimpleEntry(entry, authority);
        // Files accept no flags at all; directories accept only the two lowest flag bits, and any
        // other bit throws.
        if ((!directory && addition.Flags != 0)
            || (directory && (addition.Flags & ~0x03) != 0))
        {
            throw new NotSupportedException(
                "This access entry has inheritance flags outside the reviewed scope.");
        }
        // An exact byte match returns the existing entries re-serialized without any change.
        if (ensure && observed.Entries.Any(
            rule => rule.Bytes.AsSpan().SequenceEqual(addition.Bytes.AsSpan())))
        {
            return Serialize(observed, observed.Entries);
        }
        // Reached only when no entry matches byte for byte, so a hit here has the same type, flags
        // and principal but different rights or bytes.
        if (ensure && observed.Entries.Any(
            rule => rule.Type == addition.Type
                && rule.Flags == addition.Flags
                && rule.Principal == addition.Principal))
        {
            throw new NotSupportedException(
                "A similar explicit rule already exists. Review its rights separately.");
        }

        // Defaults to appending at the end, which applies when there are no inherited entries and
        // no explicit allow that a deny addition must precede.
        var insertion = observed.Entries.Length;
        var policyKind = -1;
        for (var index = 0; index < observed.Entries.Length; index++)
        {
            var current = observed.Entries[index];
            if (current.Kind == WindowsAceKind.Unknown)
            {
                throw new NotSupportedException(
                    "An opaque rule prevents choosing a canonical insertion position.");
            }
            // Ranks entries as explicit deny 0, explicit allow 1 and inherited 2; canonical order
            // requires these ranks never to decrease.
            var currentKind = (current.Flags & Inherited) != 0
                ? 2
                : current.Kind == WindowsAceKind.Deny ? 0 : 1;
            // A rank lower than the one before it means the list is already out of canonical
            // order, and insertion is refused rather than picking a position.
            if (currentKind < policyKind)
            {
                throw new NotSupportedException(
                    "Review the existing noncanonical order before adding a rule.");
            }
            policyKind = currentKind;
            // Records the first inherited entry, or for a deny addition the first explicit allow.
            // For [deny, allow, inherited], an allow goes to index 2 and a deny to index 1.
            if (insertion == observed.Entries.Length
                && (currentKind == 2
                    || (currentKind == 1 && addition.Kind == WindowsAceKind.Deny)))
            {
                insertion = index;
            }
        }

        return Serialize(observed, observed.Entries.Insert(insertion, addition));
    }

    /// <summary>
    /// Reworks the inherited entries of the DACL according to the chosen action and leaves explicit
    /// entries untouched.
    /// </summary>
    internal static ImmutableArray<byte> ConvertInheritance(
        WindowsDacl baseline,
        string authority,
        WindowsInheritanceAction action)
    {
        var observed = RequireExplicitAcl(baseline, authority);
        switch (action)
        {
            case WindowsInheritanceAction.CopyInheritedEntriesAsExplicit:
                return Serialize(observed, [.. observed.Entries.Select(entry =>
                {
                    if ((entry.Flags & Inherited) == 0)
                    {
                        return entry;
                    }
                    if (entry.Kind == WindowsAceKind.Unknown)
                    {
                        throw new NotSupportedException(
                            "An inherited rule uses a format LanteZo cannot convert to an explicit rule.");
                    }
                    // Clears the inherited bit both in the typed flags and at byte 1 of the raw
                    // bytes, the header flags byte, so the two stay consistent when serialized.
                    var flags = (byte)(entry.Flags & ~Inherited);
                    return entry with
                    {
                        Flags = flags,
                        Bytes = entry.Bytes.SetItem(1, flags)
                    };
                })]);
            case WindowsInheritanceAction.RemoveInheritedEntries:
            // Both remove actions yield the same ACL bytes here, because this method returns only
            // the ACL and leaves descriptor control flags alone.
            case WindowsInheritanceAction.DisableInheritanceAndRemoveInheritedEntries:
                return Serialize(observed, [.. observed.Entries
                    .Where(entry => (entry.Flags & Inherited) == 0)]);
            default:
                throw new ArgumentOutOfRangeException(nameof(action));
        }
    }

    /// <summary>
    /// Re-parses the baseline descriptor and accepts only a DACL present as real ACL bytes with
    /// revision 2 or 4.
    /// </summary>
    private static WindowsDacl RequireExplicitAcl(WindowsDacl baseline, string authority)
    {
        var observed = WindowsPermissionDescriptor.Dacl(
            baseline.SecurityDescriptor.AsSpan(),
            authority);
        if (observed.Form != WindowsDaclForm.AclBytes
            || observed.Revision is not (2 or 4))
        {
            throw new NotSupportedException(
                "Replacing an absent, NULL or unsupported DACL requires separate review.");
        }
        return observed;
    }

    /// <summary>
    /// Checks that a typed entry's fields match what the shared parser reads from its bytes, and
    /// returns the parsed copy. The 16 to 76 byte range is an 8-byte header plus a SID of 8 to 68
    /// bytes.
    /// </summary>
    private static WindowsAce ValidateSimpleEntry(WindowsAce entry, string authority)
    {
        if (entry.Kind == WindowsAceKind.Unknown
            || (entry.Flags & Inherited) != 0
            || entry.Bytes.Length is < 16 or > 76)
        {
            throw new NotSupportedException(
                "A replacement must be a known explicit allow or deny entry.");
        }

        // Wraps the entry in a minimal self-relative descriptor whose DACL starts at offset 20,
        // with a 28-byte prefix covering the descriptor header and the ACL header.
        var singleton = new byte[28 + entry.Bytes.Length];
        singleton[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(singleton.AsSpan(2), 0x8004);
        singleton[16] = 20;
        singleton[20] = 2;
        BinaryPrimitives.WriteUInt16LittleEndian(
            singleton.AsSpan(22),
            (ushort)(singleton.Length - 20));
        singleton[24] = 1;
        entry.Bytes.AsSpan().CopyTo(singleton.AsSpan(28));
        // Parses the wrapped ACL with the same code used for real descriptors, so a single parser
        // judges both.
        var observed = WindowsPermissionDescriptor.Dacl(singleton, authority).Entries[0];
        // A mismatch in any field, or in byte length, means the typed view and the native bytes
        // disagree.
        if (observed.Kind != entry.Kind
            || observed.Type != entry.Type
            || observed.Flags != entry.Flags
            || observed.Mask != entry.Mask
            || observed.Principal != entry.Principal
            || observed.Bytes.Length != entry.Bytes.Length)
        {
            throw new InvalidDataException(
                "The typed Windows access entry differs from its native bytes.");
        }
        return observed;
    }

    private static ImmutableArray<byte> Serialize(
        WindowsDacl observed,
        ImmutableArray<WindowsAce> entries)
    {
        var prefix = observed.SecurityDescriptor.AsSpan();
        // Reads the DACL offset stored at byte 16 of the self-relative descriptor, then passes the
        // ACL slice along with the end of the old entries.
        var bodyOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(prefix[16..]);
        return Serialize(
            prefix[bodyOffset..],
            8 + observed.Entries.Sum(entry => entry.Bytes.Length),
            [.. entries.Select(entry => entry.Bytes)]);
    }

    /// <summary>
    /// Rebuilds an ACL from the original header, a new entry list and whatever bytes lay between
    /// the old entries' end and the declared ACL size.
    /// </summary>
    internal static ImmutableArray<byte> Serialize(
        ReadOnlySpan<byte> acl,
        int previousEnd,
        ImmutableArray<ImmutableArray<byte>> entries)
    {
        var size = BinaryPrimitives.ReadUInt16LittleEndian(acl[2..]);
        // Example: a declared size of 100 with two old 20-byte entries gives previousEnd 48, so 52
        // trailing bytes are kept and appended after the new entries.
        var unknown = acl.Slice(previousEnd, size - previousEnd);
        var length = 8 + entries.Sum(entry => entry.Length) + unknown.Length;
        // The size field is 16 bits, so the total must fit in a ushort; the entry count is capped
        // at 4096.
        if (length > ushort.MaxValue || entries.Length > 4096)
        {
            throw new OverflowException(
                "The patched Windows ACL exceeds its native size or entry limit.");
        }

        var result = new byte[length];
        // Copies the whole 8-byte header to keep the revision and reserved bytes, then overwrites
        // only the size and the count.
        acl[..8].CopyTo(result);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(2), (ushort)length);
        BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(4), (ushort)entries.Length);
        var offset = 8;
        foreach (var entry in entries)
        {
            entry.AsSpan().CopyTo(result.AsSpan(offset));
            offset += entry.Length;
        }
        unknown.CopyTo(result.AsSpan(offset));
        return [.. result];
    }
}
