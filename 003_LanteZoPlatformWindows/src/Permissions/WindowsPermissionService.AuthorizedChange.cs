/*
 * Checks a reviewed, elevated change to a held file's Windows security descriptor against what is
 * on disk now. It also turns permission deltas into the change records that get reviewed.
 * CheckAuthorizedChange reads a fresh snapshot and confirms that its digest still matches the
 * reviewed "before" digest. It then rebuilds the delta from the reviewed operation, checking that
 * any indexed entry still matches the old rule field by field. Next it projects the delta and
 * requires the projected digest to equal the reviewed "expected" digest. AuthorizedDelta builds
 * the record that this check later consumes, so the two must stay in step.
 */
using System.Collections.Immutable;
using System.Buffers;
using System.IO;
using System.Text.Json;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Analysis;

namespace LanteZo.Platform.Windows.Permissions;

internal sealed partial class WindowsPermissionService : IPermissionService
{
    /// <summary>
    /// Returns the pre-change snapshot, the mask and descriptor bytes from the projection, and
    /// whether the audit section should be verified. It throws a conflict exception whenever the
    /// on-disk state or the projection drifts from the review.
    /// </summary>
    private static (
        PermissionSnapshot Before,
        uint Flags,
        ImmutableArray<byte> Descriptor,
        bool VerifyAudit) CheckAuthorizedChange(
            ElevatedFileSecurityScope reviewed,
            string? requesterSid,
            Principal? assignedOwner,
            PermissionSubject subject,
            SafeFileHandle file,
            PermissionBinding binding,
            FileStamp[] chain,
            CancellationToken cancellation)
    {
        RequireReviewedTarget(reviewed, chain, binding);
        // The comparison with false lets through only a binding known to be writable.
        if (binding.ReadOnly != false)
            throw new NotSupportedException("The reviewed Windows volume is read-only.");
        // The audit path is taken only when the reviewed sections are exactly Audit; any other
        // value edits the owner or the access list.
        bool audit = reviewed.Sections == PermissionSections.Audit;
        var before = ReadAuthorizedChangeSnapshot(
            subject, binding, file, chain[^1], audit, cancellation);
        var change = reviewed.Change;
        // The revision covers only the reviewed sections, so a change elsewhere in the descriptor
        // does not count as drift.
        var current = RequireAuthorizedRevision(before, reviewed.Sections);
        if (current.Digest != change.Before) throw new PermissionBindingConflictException(
            "The reviewed security descriptor changed.");
        // The owner read here, before any edit, is what the hard-link rule below compares with the
        // requester.
        if (before.Owner.Value?.Id is not { } expectedOwner) throw new IOException(
            "The reviewed owning SID could not be read.");
        PermissionDelta delta;
        if (change.Operation == ElevatedFileSecurityOperation.AssignOwner)
        {
            // The owner must come from the caller and its SID must equal the reviewed OwnerSid; a
            // missing owner fails the same way as a different one.
            if (assignedOwner is not { } owner || owner.Id != change.OwnerSid)
                throw new UnauthorizedAccessException(
                    "This operation requires the independently reviewed owner from the requesting token.");
            delta = new AssignPermissionPrincipal(true, owner);
        }
        else if (audit)
        {
            if (before.Audit.Value?.Acl is not WindowsSacl sacl) throw new NotSupportedException(
                "The complete system ACL is required to edit an audit entry.");
            // A null NewRule means removal, so the replacement stays null.
            var replacement = change.NewRule is null ? null
                : WindowsPermissionAuditPatch.FileEntry(
                    new Principal(PrincipalKind.Account, change.NewRule.Sid,
                        subject.Authority.Id), change.NewRule.Rights, change.NewRule.Flags);
            WindowsAuditAce? expected = null;
            // With an index, the change edits or removes an existing entry, and OldRule describes
            // that entry as reviewed.
            if (change.Index is { } occurrence)
            {
                var rule = change.OldRule!;
                // Casting to uint makes a negative index fail this bound check too; for example,
                // -1 becomes 4294967295.
                if ((uint)occurrence >= sacl.Entries.Length) throw new PermissionBindingConflictException(
                    "The reviewed audit entry occurrence is no longer present.");
                var original = sacl.Entries[occurrence];
                if (!WindowsPermissionAuditPatch.CanEditFileEntry(original)
                    || original.Flags != rule.Flags
                    || original.Mask != rule.Rights
                    || original.Principal?.Id != rule.Sid)
                {
                    throw new PermissionBindingConflictException(
                        "The reviewed audit entry occurrence changed.");
                }
                expected = original;
            }
            // A null index with a null expected entry describes an added audit entry, which
            // AuthorizedDelta maps back to AddRule.
            delta = new ChangeWindowsAuditAce(change.Index, expected, replacement);
        }
        else
        {
            if (before.Access.Value?.Acl is not WindowsDacl dacl
                || dacl.Form != WindowsDaclForm.KnownEntries) throw new NotSupportedException(
                    "A readable discretionary ACL with known entry structure is required.");
            var replacement = change.NewRule is null ? null
                : WindowsPermissionAclPatch.SimpleEntry(
                    change.NewRule.Type == ElevatedFileSecurityRuleType.Allow
                        ? WindowsAceKind.Allowed : WindowsAceKind.Denied,
                    new Principal(PrincipalKind.Account, change.NewRule.Sid, subject.Authority.Id),
                    change.NewRule.Rights,
                    change.NewRule.Flags);
            if (change.Index is { } occurrence)
            {
                var rule = change.OldRule!;
                if ((uint)occurrence >= dacl.Entries.Length) throw new PermissionBindingConflictException(
                    "The reviewed access rule occurrence is no longer present.");
                var original = dacl.Entries[occurrence];
                // The raw ACE type is compared with 0 for an allow rule and 1 for a deny rule.
                if (original.Type != (rule.Type == ElevatedFileSecurityRuleType.Allow ? 0 : 1)
                    || original.Flags != rule.Flags
                    || original.Mask != rule.Rights
                    || original.Principal?.Id != rule.Sid)
                {
                    throw new PermissionBindingConflictException(
                        "The reviewed access rule occurrence changed.");
                }
                delta = new ChangeWindowsAce(
                    change.Index.Value,
                    original,
                    replacement);
            }
            else
            {
                // Without an index, the reviewed access change is an addition of the new rule.
                delta = new AddWindowsAce(replacement!);
            }
        }
        // Every condition must hold to reject: a file with more than one link, owned by an account
        // other than the requester, whose delta does not strictly narrow access.
        if (reviewed.Kind == PermissionObjectKind.File && reviewed.LinkCount > 1
            && expectedOwner != requesterSid
            && !StrictlyRestrictsFileAccess(before.Access.Value?.Acl as WindowsDacl, delta))
        {
            throw new UnauthorizedAccessException(
                "A file owned by another account has additional hard-link names. Only a strictly restrictive change can be approved.");
        }
        // Projection applies the delta to the snapshot in memory; nothing is written here.
        var projected = ProjectAuthorizedChange(before, delta);
        current = RequireAuthorizedRevision(projected.Snapshot, reviewed.Sections);
        // Matching this digest ties the descriptor that will be written to the exact result that
        // was reviewed.
        if (current.Digest != change.Expected) throw new PermissionBindingConflictException(
            "The projected descriptor differs from the reviewed result.");
        // VerifyAudit is true for any audit edit, and otherwise whenever
        // WritesAuthorizedDescriptor reports true.
        return (before, projected.Mask, projected.Descriptor,
            WritesAuthorizedDescriptor(before, delta) || delta is ChangeWindowsAuditAce);
    }
    /// <summary>
    /// Reads owner, group, access and integrity, plus audit when requested. It then re-screens the
    /// handle and requires the stamp to be unchanged, so the snapshot belongs to the same item that
    /// the chain recorded.
    /// </summary>
    private static PermissionSnapshot ReadAuthorizedChangeSnapshot(
        PermissionSubject subject, PermissionBinding binding,
        SafeFileHandle file, FileStamp stamp, bool audit,
        CancellationToken cancellation)
    {
        var now = DateTimeOffset.UtcNow;
        // Each requested section starts as Unavailable with a message; decoding replaces the
        // sections it can read.
        var candidate = PermissionSnapshots.Create(subject, PermissionModel.Windows, binding,
            audit ? PermissionSections.Owner | PermissionSections.Group | PermissionSections.Access
                    | PermissionSections.Integrity | PermissionSections.Audit
                : PermissionSections.Owner | PermissionSections.Group | PermissionSections.Access
                    | PermissionSections.Integrity, now, Source,
            PermissionReadStatus.Unavailable, "This section is unavailable on the active permissions route.");
        // The audit path decodes the four base sections from the complete descriptor and reads the
        // system ACL separately. If that ACL is not present, Audit is marked Absent rather than
        // Available.
        var snapshot = audit
            ? ReadCompleteSecurityDescriptor(file, cancellation, descriptor =>
            {
                var result = Decode(candidate,
                    PermissionSections.Owner | PermissionSections.Group | PermissionSections.Access
                        | PermissionSections.Integrity, descriptor, now);
                var access = WindowsPermissionDescriptor.Sacl(descriptor, subject.Authority.Id);
                return result with
                {
                    Audit = new(access.Present ? PermissionReadStatus.Available
                            : PermissionReadStatus.Absent, Source, now, new PermissionAclValue(access))
                };
            })
            : ReadHeldDescriptor(candidate,
                PermissionSections.Owner | PermissionSections.Group | PermissionSections.Access
                    | PermissionSections.Integrity, file, cancellation);
        // The stamp is taken after the read, so a change to the item during the read surfaces here
        // as a conflict.
        if (Screen(file, binding.Identity.MountInstance,
            binding.Identity.Kind == PermissionObjectKind.Volume, subject.Authority,
            cancellation, verifyAudit: true) != stamp) throw new PermissionBindingConflictException(
                "The held Windows item changed while reading security.");
        return snapshot;
    }
    /// <summary>
    /// Approves only three shapes of change, and only on a known-form DACL with no Other-kind entry
    /// and no entry for SID S-1-3-4. The shapes are: adding a non-inheriting deny with a nonzero
    /// mask; removing a non-inheriting allow; or narrowing one non-inheriting rule while keeping
    /// its kind and principal. Anything else returns false.
    /// </summary>
    internal static bool StrictlyRestrictsFileAccess(
        WindowsDacl? acl, PermissionDelta delta)
    {
        if (acl?.Form != WindowsDaclForm.KnownEntries || acl.Entries.Any(rule
            => rule.Kind == WindowsAceKind.Other
            || rule.Principal?.Id == "S-1-3-4"))
        {
            return false;
        }
        switch (delta)
        {
            case AddWindowsAce { Entry: { Kind: WindowsAceKind.Denied, Flags: 0, Mask: > 0,
                Principal: { } principal } } when principal.Id != "S-1-3-4":
                return true;
            case ChangeWindowsAce { Expected: { Kind: WindowsAceKind.Allowed, Flags: 0 },
                Replacement: null }:
                return true;
            // Masks are passed through MapGeneric before comparison, so generic bits are judged by
            // the specific rights they map to.
            case ChangeWindowsAce { Expected: { Flags: 0, Mask: { } before } expected,
                Replacement: { Flags: 0, Mask: { } after } replacement }
                when replacement.Kind == expected.Kind
                && replacement.Principal == expected.Principal:
                return StrictMaskChange(expected.Kind,
                    WindowsFileAccessRights.MapGeneric(before),
                    WindowsFileAccessRights.MapGeneric(after));
            default: return false;
        }
    }
    /// <summary>
    /// An allow rule passes only if it loses rights and gains none; for example, 0x7 to 0x3 gives
    /// 0x3 &amp; ~0x7 = 0. A deny rule passes only if it gains rights and loses none; for example,
    /// 0x2 to 0x6 gives 0x2 &amp; ~0x6 = 0. Equal masks always fail.
    /// </summary>
    private static bool StrictMaskChange(WindowsAceKind kind, uint before, uint after)
        => before != after
            && (kind == WindowsAceKind.Allowed && (after & ~before) == 0
                || kind == WindowsAceKind.Denied && (before & ~after) == 0);
    /// <summary>
    /// Formats a rule as text, for example "Deny &lt;sid&gt;, mask 0x001F01FF, flags 0x03" when
    /// Rights is 0x1F01FF and Flags is 3.
    /// </summary>
    private static string DescribeRule(ElevatedFileSecurityRule? rule)
    {
        if (rule is null) return "no entry";
        // For audit rules, flag bit 0x40 alone reads as success and 0x80 alone as failure; any
        // other combination of the two bits reads as both.
        var kind = rule.Type != ElevatedFileSecurityRuleType.Audit ? rule.Type.ToString()
            : (rule.Flags & 0b1100_0000) switch
            {
                0b0100_0000 => "Audit success",
                0b1000_0000 => "Audit failure",
                _ => "Audit success and failure"
            };
        return $"{kind} {rule.Sid}, mask 0x{rule.Rights:X8}, flags 0x{rule.Flags:X2}";
    }
    /// <summary>
    /// Builds the section and change record that CheckAuthorizedChange later replays, carrying the
    /// before and expected digests unchanged.
    /// </summary>
    private static (PermissionSections, ElevatedFileSecurityChange) AuthorizedDelta(
        PermissionDelta delta, PermissionRevision before,
        PermissionRevision expected)
    {
        // Only allow and deny ACEs that have both a principal and a mask can become a rule; any
        // other ACE throws.
        ElevatedFileSecurityRule Rule(WindowsAce ace) =>
            ace.Kind is WindowsAceKind.Allowed or WindowsAceKind.Denied
                && ace.Principal is { } principal && ace.Mask is { } rights
            ? new(ace.Kind == WindowsAceKind.Allowed ? ElevatedFileSecurityRuleType.Allow
                : ElevatedFileSecurityRuleType.Deny, principal.Id, rights, ace.Flags)
            : throw new NotSupportedException(
                "The change requires a known allow or deny rule with a SID.");
        // An audit change maps to AddRule with no index, to RemoveRule with no replacement, and
        // otherwise to ReplaceRule.
        return delta switch
        {
            AssignPermissionPrincipal { IsOwner: true } assign =>
                (PermissionSections.Owner, new(
                    ElevatedFileSecurityOperation.AssignOwner,
                    before.Digest, expected.Digest, assign.Principal.Id)),
            AddWindowsAce add =>
                (PermissionSections.Access,
                    new(ElevatedFileSecurityOperation.AddRule, before.Digest, expected.Digest,
                        NewRule: Rule(add.Entry))),
            ChangeWindowsAce change =>
                (PermissionSections.Access,
                    new(change.Replacement is null ? ElevatedFileSecurityOperation.RemoveRule
                        : ElevatedFileSecurityOperation.ReplaceRule,
                        before.Digest, expected.Digest, Index: change.Occurrence,
                        OldRule: Rule(change.Expected),
                        NewRule: change.Replacement is null ? null : Rule(change.Replacement))),
            ChangeWindowsAuditAce change =>
                (PermissionSections.Audit,
                    new(change.Occurrence is null ? ElevatedFileSecurityOperation.AddRule
                        : change.Replacement is null ? ElevatedFileSecurityOperation.RemoveRule
                        : ElevatedFileSecurityOperation.ReplaceRule,
                        before.Digest, expected.Digest, Index: change.Occurrence,
                        OldRule: ToWire(change.Expected),
                        NewRule: ToWire(change.Replacement))),
            _ => throw new NotSupportedException(
                "Choose an owner from the requesting token or one known access or audit entry.")
        };
    }
}
