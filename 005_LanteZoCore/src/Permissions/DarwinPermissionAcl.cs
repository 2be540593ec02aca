/*
 * Reads, edits and rebuilds Darwin file-security ACL payloads. Each payload is a 44-byte header,
 * with a magic value at offset 0, the entry count at 36 and the flags at 40, followed by 24-byte
 * entries made of a big-endian UUID, a flags word and a rights word. Decode turns a payload into
 * DarwinAcl entries. Change, DeriveChild and SingleEntryPayload build new payloads, mostly by
 * copying raw entry bytes from existing ones, so bits this class does not interpret are carried
 * along. A count of 0xffffffff marks a payload with no ACL at all.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

internal static class DarwinPermissionAcl
{
    const uint Magic = 0x012cc16d;
    const uint NoAcl = 0xffff_ffff;
    const int FileSecurityHeader = 44;
    const int EntrySize = 24;
    internal const int NativeEntryLimit = 128;
    /// <summary>
    /// Equals the header plus NativeEntryLimit entries: 44 + 128 × 24 = 3116 bytes.
    /// </summary>
    internal const int NativePayloadLimit = 3116;

    internal const uint Inherited = 0x10;
    internal const uint FileInherit = 0x20;
    internal const uint DirectoryInherit = 0x40;
    internal const uint LimitInherit = 0x80;
    internal const uint InheritOnly = 0x100;
    internal const uint InheritanceFlags = FileInherit | DirectoryInherit | LimitInherit | InheritOnly;
    internal const uint DeferredInheritance = 0x10000;
    internal const uint NoInheritance = 0x20000;
    internal const uint EditableRights = 0x0010_3ffe;

    internal static DarwinAcl? Decode(ReadOnlySpan<byte> bytes, string authority)
    {
        if (bytes.Length < FileSecurityHeader ||
            BinaryPrimitives.ReadUInt32LittleEndian(bytes) != Magic)
            throw new InvalidDataException("The Darwin file security header is invalid.");
        var raw = BinaryPrimitives.ReadUInt32LittleEndian(bytes[36..]);
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(bytes[40..]);
        // Decoding accepts up to 32 times the write limit (4096 entries), while Change and
        // DeriveChild refuse to write more than 128.
        if (raw != NoAcl && raw > NativeEntryLimit * 32u)
            throw new OverflowException("The Darwin ACL exceeds the entry limit.");
        var count = raw == NoAcl ? 0 : (int)raw;
        // The length must match exactly, even for the no-ACL marker: two entries need 44 + 2 × 24
        // = 92 bytes, and a no-ACL payload must be exactly 44 bytes.
        if (bytes.Length != FileSecurityHeader + count * EntrySize)
            throw new InvalidDataException("The Darwin ACL entry count and payload size do not match.");
        // Null means no ACL, which is distinct from an ACL whose count is zero.
        if (raw == NoAcl) return null;
        var rules = ImmutableArray.CreateBuilder<DarwinAce>(count);
        for (var i = 0; i < count; i++)
        {
            var record = bytes.Slice(FileSecurityHeader + i * EntrySize, EntrySize);
            var id = new Guid(record[..16], bigEndian: true);
            var rightsFlags = BinaryPrimitives.ReadUInt32LittleEndian(record[16..]);
            var rights = BinaryPrimitives.ReadUInt32LittleEndian(record[20..]);
            // The low four bits of the flags word select allow (1) or deny (2); any other value
            // becomes Opaque, and its flags word is kept unchanged.
            var kind = (rightsFlags & 0xf) switch
            {
                1 => DarwinAceKind.Allow,
                2 => DarwinAceKind.Deny,
                _ => DarwinAceKind.Opaque,
            };
            rules.Add(new(new(PrincipalKind.DarwinUuid, id.ToString("D"), authority),
                          kind, rightsFlags, rights));
        }
        // Keeps the raw payload next to the parsed entries so that later edits can copy untouched
        // bytes as they are.
        return new(flags, rules.MoveToImmutable(), [.. bytes]);
    }

    internal static byte[] Change(DarwinAcl? baseline, DarwinAclDelta change,
                                  string authority, bool directory)
    {
        var count = baseline?.Entries.Length ?? 0;
        if (count > NativeEntryLimit)
            throw new NotSupportedException("The Darwin ACL exceeds the native write limit.");
        if (change is RemoveDarwinAcl) return Header(NoAcl);

        int index;
        DarwinAce? replacement;
        switch (change)
        {
            // Insertion may target any position from 0 to count inclusive, where count appends,
            // and only while there is room for one more entry.
            case AddDarwinAce addition when addition.Index >= 0 && addition.Index <= count &&
                                            count < NativeEntryLimit:
                index = addition.Index;
                replacement = addition.Entry;
                Validate(addition.Entry, null, authority, directory);
                break;
            // An edit applies only if the entry at that index still equals the expected one, so a
            // stale index fails instead of altering a different entry.
            case ChangeDarwinAce update when update.Index >= 0 && update.Index < count &&
                                             baseline!.Entries[update.Index] == update.Expected:
                index = update.Index;
                replacement = update.Replacement;
                if (update.Expected.Kind is not (DarwinAceKind.Allow or DarwinAceKind.Deny))
                    throw new NotSupportedException("Only a known allow or deny entry can be edited individually.");
                // A null replacement removes the entry, and no validation runs.
                if (replacement is { } updated)
                    Validate(updated, update.Expected, authority, directory);
                break;
            default: throw new NotSupportedException("The reviewed ACL occurrence or insertion position is unavailable.");
        }

        var inserting = change is AddDarwinAce;
        var removing = replacement is null;
        // Example: removing index 1 of three entries writes count 2, copies the first 24 entry
        // bytes, then copies the old bytes from entry offset 48 onward to result offset 68.
        var result = Header((uint)(count + (inserting ? 1 : removing ? -1 : 0)),
                            baseline?.Flags ?? 0);
        // Header bytes 4 to 36 and the ACL flags come from the baseline; with no baseline they
        // stay zero.
        if (baseline is not null)
            baseline.FileSecurity.AsSpan()[4..36].CopyTo(result.AsSpan(4));
        var previous = baseline is null ? [] : baseline.FileSecurity.AsSpan()[FileSecurityHeader..];
        var prefix = index * EntrySize;
        previous[..prefix].CopyTo(result.AsSpan(FileSecurityHeader));
        if (replacement is { } entry)
            WriteEntry(result.AsSpan(FileSecurityHeader + prefix, EntrySize), entry);
        previous[(prefix + (inserting ? 0 : EntrySize))..].CopyTo(
            result.AsSpan(FileSecurityHeader + prefix + (removing ? 0 : EntrySize)));
        return result;
    }

    /// <summary>
    /// Builds a child payload from its explicit entries first, dropped when reset is true, followed
    /// by the parent entries that inherit to this kind of object.
    /// </summary>
    internal static byte[] DeriveChild(DarwinAcl? parent, DarwinAcl? child,
                                       bool directory, bool reset)
    {
        var local = child?.Entries ?? [];
        var inherited = parent?.Entries ?? [];
        // These are DirectoryInherit and FileInherit.
        var inherit = (uint)(directory ? 0x40 : 0x20);
        // Child entries already marked Inherited are never kept; freshly derived parent entries
        // take their place.
        var count = (reset ? 0
                           : local.Count(rule => (rule.Flags & Inherited) == 0))
                    + inherited.Count(rule => (rule.Flags & inherit) != 0);
        if (count > NativeEntryLimit)
            throw new NotSupportedException("The inherited ACL exceeds the native entry limit.");
        // With nothing to write and no child ACL, the result is the no-ACL marker; an existing
        // child ACL instead yields a zero-count ACL.
        if (count == 0 && child is null) return Header(NoAcl);
        var result = Header((uint)count, child?.Flags ?? 0);
        var site = FileSecurityHeader;
        if (child is not null)
        {
            child.FileSecurity.AsSpan()[4..36].CopyTo(result.AsSpan(4));
            for (var i = 0; !reset && i < local.Length; i++)
                if ((local[i].Flags & Inherited) == 0)
                {
                    child.FileSecurity.AsSpan()[(FileSecurityHeader + i * EntrySize)..][..EntrySize]
                        .CopyTo(result.AsSpan(site));
                    site += EntrySize;
                }
        }
        for (var i = 0; i < inherited.Length; i++)
        {
            var flags = inherited[i].Flags;
            if ((flags & inherit) == 0) continue;
            var destination = result.AsSpan(site, EntrySize);
            parent!.FileSecurity.AsSpan()[(FileSecurityHeader + i * EntrySize)..][..EntrySize]
                .CopyTo(destination);
            // Example: parent flags 0x1C1 on a directory child become 0x1D1, then 0xD1, and
            // LimitInherit strips them to 0x11, so the entry stops propagating further.
            flags = (flags | Inherited) & ~InheritOnly;
            if (!directory || (flags & LimitInherit) != 0) flags &= ~InheritanceFlags;
            BinaryPrimitives.WriteUInt32LittleEndian(destination[16..], flags);
            site += EntrySize;
        }
        return result;
    }

    /// <summary>
    /// Accepts an entry only if its principal is a non-empty UUID from the same authority, its kind
    /// is allow or deny, and at least one right is set.
    /// </summary>
    static void Validate(DarwinAce rule, DarwinAce? before, string authority, bool directory)
    {
        if (rule.Principal.Kind != PrincipalKind.DarwinUuid ||
            rule.Principal.Authority != authority ||
            !Guid.TryParseExact(rule.Principal.Id, "D", out var identifier) ||
            identifier == Guid.Empty ||
            rule.Kind is not (DarwinAceKind.Allow or DarwinAceKind.Deny) ||
            rule.Rights == 0)
            throw new NotSupportedException("Choose a valid Darwin UUID, allow or deny, and at least one right.");
        var oldFlags = before?.Flags ?? 0u;
        // Rights outside EditableRights, and flag bits other than inheritance and the kind nibble,
        // must stay unchanged; for a new entry they must be zero, so it cannot carry Inherited.
        if (((rule.Rights & ~EditableRights) != ((before?.Rights ?? 0) & ~EditableRights) ||
            ((oldFlags ^ rule.Flags) & ~(InheritanceFlags | 0x0fu)) != 0))
            throw new NotSupportedException("The reviewed edit must preserve inherited markers and unrecognized ACL bits.");
        var inheritance = rule.Flags & InheritanceFlags;
        // Changing inheritance bits requires a directory, and LimitInherit or InheritOnly also
        // need FileInherit or DirectoryInherit; for a new entry, any inheritance bit counts as a
        // change.
        if (((oldFlags ^ rule.Flags) & InheritanceFlags) != 0 &&
            (!directory ||
            ((inheritance & (LimitInherit | InheritOnly)) != 0 && (inheritance & (DirectoryInherit | FileInherit)) == 0)))
            throw new NotSupportedException("Inheritance modifiers require a directory and a file or directory inheritance target.");
    }

    /// <summary>
    /// Bytes 4 to 36 are left zero; callers starting from an existing ACL copy them over
    /// afterwards.
    /// </summary>
    internal static byte[] Header(uint count, uint flags = 0)
    {
        var result = new byte[FileSecurityHeader + (count == NoAcl ? 0 : count * 24)];
        BinaryPrimitives.WriteUInt32LittleEndian(result, Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(36), count);
        BinaryPrimitives.WriteUInt32LittleEndian(result.AsSpan(40), flags);
        return result;
    }

    static void WriteEntry(Span<byte> bytes, DarwinAce rule)
    {
        Guid.ParseExact(rule.Principal.Id, "D").TryWriteBytes(bytes[..16], bigEndian: true, out _);
        // The kind nibble is rewritten: Allow becomes 1 and any other kind becomes 2.
        BinaryPrimitives.WriteUInt32LittleEndian(bytes[16..],
            (rule.Flags & ~0x0fu) | (rule.Kind is DarwinAceKind.Allow ? 1u : 2u));
        BinaryPrimitives.WriteUInt32LittleEndian(bytes[20..], rule.Rights);
    }

    /// <summary>
    /// Wraps one raw entry of a full payload in a fresh one-entry header with zero flags; an index
    /// outside the payload makes Slice throw.
    /// </summary>
    internal static byte[] SingleEntryPayload(ReadOnlySpan<byte> payload, int index)
    {
        var result = Header(1);
        payload.Slice(FileSecurityHeader + index * EntrySize, EntrySize)
            .CopyTo(result.AsSpan(FileSecurityHeader));
        return result;
    }
}

/// <summary>
/// Pairs a raw file-security payload with a removal switch as a change to the Access permission
/// section.
/// </summary>
internal sealed record ApplyDarwinAcl(ImmutableArray<byte> FileSecurity, bool Remove)
    : PermissionDelta(PermissionSections.Access);
