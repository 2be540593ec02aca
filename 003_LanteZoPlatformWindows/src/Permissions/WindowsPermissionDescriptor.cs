/*
 * Parses and rebuilds self-relative Windows security descriptors, turning the DACL and SACL into
 * ACE lists with textual SIDs while keeping the original bytes next to the parsed view. Control
 * checks the header, and Offset, Dacl and Sacl call it before reading. So every entry point
 * rejects a buffer under 20 bytes, a revision other than 1, or a clear self-relative bit. ReadAcl
 * and ReadAce bound each slice to its declared length before any ACE is decoded. The projection
 * helpers build a 20-byte header with the ACL at offset 20 and parse it again through Dacl or
 * Sacl, so built descriptors pass the same checks as received ones.
 */
namespace LanteZo.Platform.Windows.Permissions;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;

/// Decodes the security descriptors exchanged with Windows.
internal static class WindowsPermissionDescriptor
{
    /// <summary>
    /// Control-word bits tested or kept below; SaclControlFlags is the mask of control bits carried
    /// onto rebuilt audit descriptors.
    /// </summary>
    private const ushort SelfRelative = 0x8000;
    private const ushort DaclPresent = 0x0004;
    private const ushort SaclPresent = 0x0010;
    private const ushort ResourceManagerControlValid = 0x4000;
    private const ushort SaclControlFlags = 0x6A30;

    /// Reads the complete descriptor control and revision without losing unknown bits.
    internal static WindowsAclControl Control(ReadOnlySpan<byte> descriptor)
    {
        // The header holds the revision in byte 0, a second byte, the little-endian control at
        // bytes 2–3, then four 32-bit offsets (owner, group, SACL, DACL) ending at byte 20, so 20
        // bytes is the smallest readable header.
        if (descriptor.Length < 20 || descriptor[0] != 1 || (Flags(descriptor) & SelfRelative) == 0)
        {
            throw new InvalidDataException("Windows did not return a self-relative security descriptor.");
        }

        // The raw 16-bit control is returned whole, so unknown bits survive, with the revision
        // byte this check has pinned to 1.
        return new WindowsAclControl(Flags(descriptor), descriptor[0]);
    }

    /// Reads an optional object SID, rejecting an offset that extends past the descriptor.
    internal static Principal? PrincipalAt(ReadOnlySpan<byte> descriptor, int fieldOffset,
        string authority)
    {
        // Offset validates the field; a zero offset means no SID for that field and yields null
        // rather than an error.
        var sidOffset = Offset(descriptor, fieldOffset);
        return sidOffset == 0 ? null : ReadSid(descriptor[sidOffset..], authority);
    }

    /// Reads a DACL together with its complete security control.
    internal static WindowsDacl Dacl(ReadOnlySpan<byte> descriptor, string authority)
    {
        var control = Control(descriptor).Flags;
        // The whole input is copied so the result keeps the received bytes even for the Absent and
        // Null forms.
        var preserved = ImmutableArray.Create(descriptor);
        // A clear present bit gives Absent, a set bit with a zero offset gives Null, and anything
        // else is parsed into Entries.
        if ((control & DaclPresent) == 0)
        {
            return new WindowsDacl(WindowsDaclForm.Absent, null,
                ImmutableArray<WindowsAce>.Empty, preserved);
        }

        var offset = Offset(descriptor, 16);
        if (offset == 0)
        {
            return new WindowsDacl(WindowsDaclForm.Null, null,
                ImmutableArray<WindowsAce>.Empty, preserved);
        }

        // ReadAcl trims the span to the ACL's declared size, so ReadAce cannot walk past the ACL;
        // the cursor starts at 8, just after the ACL header.
        var acl = ReadAcl(descriptor[offset..], out var count);
        var entries = ImmutableArray.CreateBuilder<WindowsAce>(count);
        var cursor = 8;
        for (var index = 0; index < count; index++)
        {
            var ace = ReadAce(acl, ref cursor);
            // Only types 0 and 1 are decoded; any other type stays Unclassified with no mask or
            // trustee but keeps its raw bytes.
            var kind = ace[0] switch
            {
                0 => WindowsAceKind.Allow,
                1 => WindowsAceKind.Deny,
                _ => WindowsAceKind.Unclassified
            };
            uint? mask = null;
            Principal? trustee = null;
            if (kind is not WindowsAceKind.Unclassified)
            {
                // A simple ACE is a 4-byte header, a 4-byte mask and a SID whose subauthority
                // count sits at ace[9]; the size must match exactly, e.g. two subauthorities need
                // 16 + 8 = 24 bytes.
                if (ace.Length < 16 || ace.Length != 16 + 4 * ace[9])
                {
                    throw new InvalidDataException("A simple Windows ACE has an invalid SID length.");
                }

                mask = BinaryPrimitives.ReadUInt32LittleEndian(ace[4..]);
                trustee = ReadSid(ace[8..], authority);
            }

            entries.Add(new WindowsAce(ace[0], ace[1], kind, mask, trustee,
                ImmutableArray.Create(ace)));
        }

        // acl[0] is the ACL revision byte, kept apart from the descriptor revision.
        return new WindowsDacl(WindowsDaclForm.Entries, acl[0],
            entries.MoveToImmutable(), preserved);
    }

    /// Reads a SACL including a well-formed empty SACL.
    internal static WindowsSacl Sacl(ReadOnlySpan<byte> descriptor, string authority)
    {
        var control = Control(descriptor);
        // Only the control bits in SaclControlFlags are kept for the audit side.
        var preservedFlags = (ushort)(control.Flags & SaclControlFlags);
        var preservedRevision = control.DescriptorRevision;
        // Byte 1 is reported only when ResourceManagerControlValid is set; otherwise the value is
        // null.
        var saclRevision = (control.Flags & ResourceManagerControlValid) == 0
            ? (byte?)null : descriptor[1];
        var saclControl = new WindowsSaclControl(preservedFlags, preservedRevision, saclRevision);
        var preserved = ImmutableArray.Create(descriptor);
        // The first constructor argument separates "no SACL" from "SACL present with a zero
        // offset", which has no entries and no ACL bytes.
        if ((control.Flags & SaclPresent) == 0)
        {
            return new WindowsSacl(false, null, saclControl, ImmutableArray<WindowsAuditAce>.Empty,
                ImmutableArray<byte>.Empty, preserved);
        }

        var offset = Offset(descriptor, 12);
        if (offset == 0)
        {
            return new WindowsSacl(true, null, saclControl, ImmutableArray<WindowsAuditAce>.Empty,
                ImmutableArray<byte>.Empty, preserved);
        }

        var acl = ReadAcl(descriptor[offset..], out var count);
        var entries = ImmutableArray.CreateBuilder<WindowsAuditAce>(count);
        var cursor = 8;
        for (var index = 0; index < count; index++)
        {
            var ace = ReadAce(acl, ref cursor);
            uint? mask = null;
            Principal? trustee = null;
            // Only type 2 is decoded, with the same exact-length rule as simple DACL entries;
            // other types keep type, flags and raw bytes only.
            if (ace[0] == 2)
            {
                if (ace.Length < 16 || ace.Length != 16 + 4 * ace[9])
                {
                    throw new InvalidDataException("A simple Windows audit ACE has an invalid SID length.");
                }

                mask = BinaryPrimitives.ReadUInt32LittleEndian(ace[4..]);
                trustee = ReadSid(ace[8..], authority);
            }

            entries.Add(new WindowsAuditAce(ace[0], ace[1], mask, trustee,
                ImmutableArray.Create(ace)));
        }

        // The raw ACL bytes are returned separately so SaclDescriptor and SaclWriteDescriptor can
        // embed them again.
        return new WindowsSacl(true, acl[0], saclControl, entries.MoveToImmutable(),
            ImmutableArray.Create(acl), preserved);
    }

    /// <summary>
    /// Reads the 8-byte ACL header: size at bytes 2–3 and entry count at bytes 4–5. Each ACE takes
    /// at least 4 bytes, so a declared size of 28 allows at most 5 entries. Counts above 4096 raise
    /// OverflowException.
    /// </summary>
    private static ReadOnlySpan<byte> ReadAcl(ReadOnlySpan<byte> acl, out int count)
    {
        if (acl.Length < 8)
        {
            throw new InvalidDataException("The Windows ACL header is incomplete.");
        }

        var declared = BinaryPrimitives.ReadUInt16LittleEndian(acl[2..]);
        count = BinaryPrimitives.ReadUInt16LittleEndian(acl[4..]);
        if (declared < 8 || declared > acl.Length || count > (declared - 8) / 4)
        {
            throw new InvalidDataException("The Windows ACL length or entry count is invalid.");
        }

        if (count > 4096)
        {
            throw new OverflowException("The Windows ACL exceeds the entry limit.");
        }

        return acl[..declared];
    }

    /// <summary>
    /// Takes the ACE size from bytes 2–3 of its header; it must be at least 4, a multiple of 4 and
    /// fit in the rest of the ACL, and the cursor then advances to the next ACE.
    /// </summary>
    private static ReadOnlySpan<byte> ReadAce(ReadOnlySpan<byte> acl, ref int cursor)
    {
        if (acl.Length - cursor < 4)
        {
            throw new InvalidDataException("A Windows ACE header is incomplete.");
        }

        var length = BinaryPrimitives.ReadUInt16LittleEndian(acl[(cursor + 2)..]);
        if (length < 4 || (length & 3) != 0 || length > acl.Length - cursor)
        {
            throw new InvalidDataException("A Windows ACE length is invalid.");
        }

        var ace = acl.Slice(cursor, length);
        cursor += length;
        return ace;
    }

    private static ushort Flags(ReadOnlySpan<byte> descriptor) =>
        BinaryPrimitives.ReadUInt16LittleEndian(descriptor[2..]);

    /// <summary>
    /// A non-zero offset must be at or after the 20-byte header, 4-byte aligned and inside the
    /// buffer; calling Control first guarantees the fields up to byte 16 can be read.
    /// </summary>
    private static int Offset(ReadOnlySpan<byte> descriptor, int field)
    {
        _ = Control(descriptor);
        var offset = BinaryPrimitives.ReadUInt32LittleEndian(descriptor[field..]);
        if (offset != 0 && (offset < 20 || (offset & 3) != 0 || offset >= descriptor.Length))
        {
            throw new InvalidDataException("A Windows security descriptor offset is invalid.");
        }

        return checked((int)offset);
    }

    /// Reads an exact SID without normalizing, merging, expanding, or translating it.
    internal static Principal ReadSid(ReadOnlySpan<byte> sid, string authority)
    {
        // Revision 1, no more than fifteen subauthorities and a complete SID length.
        if (sid.Length < 8 || sid[0] != 1 || sid[1] > 15 ||
            sid.Length < 8 + sid[1] * 4)
        {
            throw new InvalidDataException("Windows returned an invalid security identifier.");
        }

        // Bytes 2–7 are the identifier authority, most significant byte first; e.g. 00 00 00 00 00
        // 05 gives 5.
        ulong identifier = 0;
        foreach (var value in sid.Slice(2, 6))
        {
            identifier = identifier << 8 | value;
        }

        var text = new StringBuilder("S-1-").Append(identifier.ToString(CultureInfo.InvariantCulture));
        // Each subauthority is a little-endian 32-bit value from byte 8 on, printed in decimal, so
        // authority 5 with subauthorities 32 and 544 reads S-1-5-32-544.
        for (var index = 0; index < sid[1]; index++)
        {
            text.Append('-').Append(BinaryPrimitives
                .ReadUInt32LittleEndian(sid[(8 + 4 * index)..])
                .ToString(CultureInfo.InvariantCulture));
        }

        // Every SID becomes a User principal tagged with the caller's authority, which SidBytes
        // checks when converting back.
        return new Principal(PrincipalKind.User, text.ToString(), authority);
    }

    /// Rebuilds a SID from its original authority and subauthority values.
    internal static byte[] SidBytes(Principal principal, string authority)
    {
        if (principal.Kind != PrincipalKind.User || principal.Authority != authority ||
            string.IsNullOrEmpty(principal.Id))
        {
            throw new ArgumentException("The SID belongs to a different permissions authority.",
                nameof(principal));
        }

        // parts[1] is the revision, parts[2] the identifier authority and each later part one
        // subauthority; NumberStyles.None rejects signs and spaces, and the authority must fit six
        // bytes.
        var parts = principal.Id.Split('-');
        if (parts[1] != "1" || !ulong.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture,
            out var authorityValue) || authorityValue > 0xffffffffffff)
        {
            throw new ArgumentException("The SID has an invalid revision or identifier authority.",
                nameof(principal));
        }

        // S-1-5-32-544 splits into five parts, so two subauthorities and 8 + 8 = 16 bytes.
        var bytes = new byte[8 + 4 * (parts.Length - 3)];
        bytes[0] = 1;
        bytes[1] = (byte)(parts.Length - 3);
        // Writes the authority big-endian into bytes 7 down to 2, the reverse of the loop in
        // ReadSid.
        for (var index = 7; index >= 2; index--)
        {
            bytes[index] = (byte)authorityValue;
            authorityValue >>= 8;
        }

        for (var index = 3; index < parts.Length; index++)
        {
            if (!uint.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture,
                out var subauthority))
            {
                throw new ArgumentException("The SID has an out-of-range subauthority.", nameof(principal));
            }

            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8 + 4 * (index - 3)), subauthority);
        }

        return bytes;
    }

    internal static WindowsDacl ProjectDacl(WindowsAclControl control, ImmutableArray<byte> acl,
        string authority)
    {
        // The DACL sits at offset 20 via the field at byte 16; the 0x150C bits of the control are
        // kept and self-relative and DACL-present are forced.
        var descriptor = new byte[20 + acl.Length];
        descriptor[0] = control.DescriptorRevision;
        BinaryPrimitives.WriteUInt16LittleEndian(descriptor.AsSpan(2),
            (ushort)(control.Flags & 0x150C | SelfRelative | DaclPresent));
        descriptor[16] = 20;
        acl.AsSpan().CopyTo(descriptor.AsSpan(20));
        return Dacl(descriptor, authority);
    }

    internal static WindowsSacl ProjectSacl(WindowsSaclControl control, ImmutableArray<byte> acl,
        string authority)
    {
        // A neutral audit descriptor always has a valid selector, which may be an empty SACL.
        control = control with { Flags = (ushort)(control.Flags | SaclPresent) };
        // SaclDescriptor leaves the SACL offset at zero for an empty ACL, so Sacl reports it as
        // present with no entries.
        return Sacl(SaclDescriptor(control, acl), authority);
    }

    /// A neutral descriptor preserving only the complete audit side.
    internal static byte[] AuditOnly(ReadOnlySpan<byte> descriptor, string authority)
    {
        // The rebuilt descriptor has zero owner, group and DACL offsets and keeps only the SACL
        // bytes and audit control.
        var source = Sacl(descriptor, authority);
        return SaclDescriptor(source.Control, source.Bytes);
    }

    /// Serializes audit ACEs, writes a valid empty SACL, and never leaves a DACL.
    internal static ImmutableArray<byte> SaclWriteDescriptor(WindowsSacl projected)
    {
        var control = projected.Control;
        // Keeps the 0x2800 bits of the projected control and adds 0x0200 when IsAutoInherited is
        // set.
        var flags = (ushort)(SelfRelative | SaclPresent | control.Flags & 0x2800 |
            (control.IsAutoInherited ? 0x0200 : 0));
        var os6Only = new[] { (byte)17, (byte)18, (byte)19, (byte)20 };
        // Entries whose type byte is 17 through 20 are left out of the ACE list handed to
        // Serialize.
        var aces = projected.Entries.Where(entry => Array.IndexOf(os6Only, entry.Type) < 0)
            .Select(entry => entry.Bytes).ToImmutableArray();
        var acl = WindowsPermissionAclPatch.Serialize(projected.Bytes.AsSpan(),
            8 + projected.Entries.Sum(entry => entry.Bytes.Length), aces);
        var descriptor = new byte[20 + acl.Length];
        descriptor[0] = control.DescriptorRevision;
        BinaryPrimitives.WriteUInt16LittleEndian(descriptor.AsSpan(2), flags);
        // The SACL offset is always 20, pointing at the serialized ACL right after the header.
        descriptor[12] = 20;
        acl.AsSpan().CopyTo(descriptor.AsSpan(20));
        return ImmutableArray.Create(descriptor);
    }

    private static byte[] SaclDescriptor(WindowsSaclControl control, ImmutableArray<byte> acl)
    {
        // Byte 1 takes the resource-manager value or 0, and the control keeps only
        // SaclControlFlags plus self-relative.
        var descriptor = new byte[20 + acl.Length];
        descriptor[0] = control.DescriptorRevision;
        descriptor[1] = control.ResourceManagerControl ?? 0;
        BinaryPrimitives.WriteUInt16LittleEndian(descriptor.AsSpan(2),
            (ushort)(control.Flags & SaclControlFlags | SelfRelative));
        if (!acl.IsEmpty)
        {
            descriptor[12] = 20;
            acl.AsSpan().CopyTo(descriptor.AsSpan(20));
        }

        return descriptor;
    }
}
