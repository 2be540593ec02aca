/*
 * Edits file audit entries in a Windows system ACL: it builds typed audit entries, applies one
 * reviewed replace, remove or add, and re-serializes the SACL. The baseline is re-parsed through
 * WindowsPermissionDescriptor, and the trailing block of policy entries is kept at the end. Added
 * entries go before any inherited audit entries. The byte layout is shared with
 * WindowsPermissionAclPatch, and the finished bytes go back through ProjectSacl together with the
 * observed control value.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Linq;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;

namespace LanteZo.Platform.Windows.Permissions;

internal static partial class WindowsPermissionAuditPatch
{
    internal const byte Success = 0x40;
    internal const byte Failure = 0x80;
    private const byte Inherited = 0x10;
    private const byte AuditType = 2;

    internal static WindowsAuditAce FileEntry(
        Principal principal,
        uint mask,
        byte flags)
    {
        // The mask must be nonzero with no bits outside the allowed file-rights set, and the flags
        // must include success, failure or both, with no other bit set.
        if (mask == 0 || (mask & ~0x001F01FFu) != 0
            || flags == 0 || (flags & ~(Success | Failure)) != 0)
        {
            throw new ArgumentException(
                "Choose supported file rights and at least one of success or failure.");
        }
        return new(
            AuditType,
            flags,
            mask,
            principal,
            WindowsPermissionAclPatch.SimpleEntryBytes(
                AuditType,
                flags,
                mask,
                principal));
    }

    /// <summary>
    /// Applies one reviewed change to a SACL. An occurrence means replace or, with a null
    /// replacement, remove; no occurrence means add a new entry.
    /// </summary>
    internal static WindowsSacl ProjectFile(
        WindowsSacl baseline,
        ChangeWindowsAuditAce change,
        string authority)
    {
        var observed = WindowsPermissionDescriptor.Sacl(
            baseline.SecurityDescriptor.AsSpan(),
            authority);
        // A null revision means no SACL exists yet; that case is allowed and gets a new empty
        // header when serialized.
        if (observed.Revision is not (null or 2 or 4))
        {
            throw new NotSupportedException(
                "This system ACL revision is unavailable for editing.");
        }
        var entries = observed.Entries;
        var policyStart = PolicyStart(entries);
        // Policy-type entries may only form the trailing block; one found earlier blocks the edit.
        if (entries.Take(policyStart).Any(IsPolicyEntry))
        {
            throw new NotSupportedException(
                "Label or policy entries precede audit entries in this system ACL, so Windows may reorder it.");
        }

        var replacement = change.Replacement is null
            ? null
            : ValidReplacement(change.Replacement, authority);
        // The occurrence must be in range, have an expected value, and still match that value byte
        // for byte; otherwise the change counts as a conflict.
        if (change.Occurrence is { } occurrence)
        {
            if ((uint)occurrence >= (uint)entries.Length
                || change.Expected is null
                || !entries[occurrence].Bytes.AsSpan().SequenceEqual(
                    change.Expected.Bytes.AsSpan()))
            {
                throw new PermissionBindingConflictException(
                    "The reviewed audit entry occurrence changed.");
            }
            if (!CanEditFileEntry(entries[occurrence]))
            {
                throw new NotSupportedException(
                    "Select a known explicit file audit entry to change it.");
            }
            entries = replacement is null
                ? entries.RemoveAt(occurrence)
                : entries.SetItem(occurrence, replacement);
        }
        else
        {
            // An add needs a new rule and must not carry an expected entry.
            if (change.Expected is not null || replacement is null)
            {
                throw new InvalidDataException(
                    "Adding an audit entry requires one explicit new rule.");
            }
            // Inserts before the first inherited entry in the non-policy part, or just ahead of
            // the policy block when none is inherited. For [explicit, inherited, policy], the new
            // entry lands at index 1.
            var insertion = policyStart;
            for (var index = 0; index < policyStart; index++)
            {
                var entry = entries[index];
                if ((entry.Flags & Inherited) != 0)
                {
                    insertion = Math.Min(insertion, index);
                    continue;
                }
                // Explicit entries of these listed types that follow an inherited one mean the
                // order is already mixed, so the add is refused.
                if (index >= insertion && entry.Type is AuditType or 7 or 13 or 15)
                {
                    throw new NotSupportedException(
                        "The audit ACL has explicit entries after inherited entries.");
                }
            }
            entries = entries.Insert(insertion, replacement);
        }

        // When no SACL existed, this synthesizes an empty revision-2 header with declared size 8
        // and no entries.
        var bytes = WindowsPermissionAclPatch.Serialize(
            observed.Revision is null
                ? [AuditType, 0, 8, 0, 0, 0, 0, 0]
                : observed.Bytes.AsSpan(),
            8 + observed.Entries.Sum(entry => entry.Bytes.Length),
            [.. entries.Select(entry => entry.Bytes)]);
        return WindowsPermissionDescriptor.ProjectSacl(
            observed.Control,
            bytes,
            authority);
    }

    private static bool IsPolicyEntry(WindowsAuditAce entry)
        => entry.Type is 17 or 18 or 19 or 20;

    /// <summary>
    /// Walks back from the end over consecutive policy entries; with none, the result is the entry
    /// count.
    /// </summary>
    private static int PolicyStart(ImmutableArray<WindowsAuditAce> entries)
    {
        var index = entries.Length;
        while (index > 0 && IsPolicyEntry(entries[index - 1]))
        {
            index -= 1;
        }
        return index;
    }

    /// <summary>
    /// Accepts a proposal only if it is editable and names a principal of this authority, then
    /// rebuilds it with FileEntry and requires identical bytes.
    /// </summary>
    private static WindowsAuditAce ValidReplacement(
        WindowsAuditAce proposed,
        string authority)
    {
        if (!CanEditFileEntry(proposed)
            || proposed.Principal is not { } principal
            || principal.Authority != authority)
        {
            throw new NotSupportedException(
                "The replacement requires a known explicit audit entry for this authority.");
        }
        var entry = FileEntry(
            principal,
            proposed.Mask!.Value,
            proposed.Flags);
        // The rebuilt bytes also pass FileEntry's mask and flag checks, so the returned entry is
        // the rebuilt one and not the proposal.
        if (!entry.Bytes.AsSpan().SequenceEqual(proposed.Bytes.AsSpan()))
        {
            throw new InvalidDataException(
                "The typed audit entry differs from its native bytes.");
        }
        return entry;
    }
}
