/*
 * Reads and rewrites the security descriptors of local Windows files and volume roots for elevated
 * steps that a user has already reviewed. A read walks the path from its root to get held
 * directory and file handles plus a chain of file stamps. It then queries the descriptor through
 * the held file handle and checks the chain against the reviewed target, so a swapped object fails
 * instead of being reported. Applying a change first gates the step, matches the owner assignment
 * to the requested section and runs the write under the privilege helpers. Failures become
 * statuses, and a failure after the write was dispatched is reported as possibly committed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;
using LanteZo.Platform.Windows.Analysis;
using LanteZo.Platform.Windows.Elevation;
using CoreSnapshot = LanteZo.Core.Permissions.PermissionSnapshot;
using NativeFile = Microsoft.Win32.SafeHandles.SafeFileHandle;
using SecurityMask = LanteZo.Core.Permissions.PermissionSections;

namespace LanteZo.Platform.Windows.Permissions;

internal sealed partial class WindowsPermissionService : IPermissionService
{
    /// <summary>
    /// Runs two separate passes over the same path. The non-system pass covers owner, group, DACL
    /// and label, and the system pass covers the audit section, so each pass can be walked under
    /// its own privilege setting.
    /// </summary>
    private static FileSecurityInspection ReadReviewedSecurity(
        string path, ReviewedTarget reviewed, SecurityMask sections, CancellationToken cancellation)
    {
        var (root, names) = SplitLocalPath(path);
        var authority = new PermissionAuthority(PermissionAuthorityKind.Local, "local", 0);
        var discretionary = sections & (SecurityMask.Owner | SecurityMask.PrimaryGroup
            | SecurityMask.Dacl | SecurityMask.MandatoryLabel);
        // Each pass walks the chain even when its sections were not requested. An unrequested pass
        // returns a NotFound placeholder rather than a descriptor.
        var first = Read(discretionary != SecurityMask.None, false, out var firstStamp);
        var second = Read((sections & SecurityMask.Audit) != 0, true, out var secondStamp);
        return firstStamp.HasValue && secondStamp is { } end && firstStamp.Value != end
            ? new(new(PermissionReadStatus.ObjectUnavailable, null, 0),
                new(PermissionReadStatus.ObjectUnavailable, null, 0))
            : new FileSecurityInspection(first, second);

        // Returns the read for one pass. Only the non-system pass sets afterChain, from Screen;
        // the system pass leaves it null.
        LanteZo.Platform.Windows.Elevation.FileSecurityDescriptorRead Read(
            bool requested, bool system, out FileStamp? afterChain)
        {
            afterChain = null;
            // Walk runs inside the privilege wrapper with this pass's system flag, so the handles
            // it opens carry the access that the later descriptor query needs.
            var (directory, file, chain, binding) = WindowsFileSecurityPrivilege.Read(system, () => (Walk(root, names, authority,
                cancellation, out var opened, out var walked, out var bound, 0, system, false, false), opened, walked, bound));
            // Both handles are disposed when Read returns. The deferred query captures file, so it
            // has to run before then, as it does inside the requested branch.
            using var heldDirectory = directory; using var heldFile = file;
            // This is deferred, so the descriptor is queried only for requested sections. The
            // chain above is always walked.
            var held = () => WindowsFileSecurityPrivilege.Read(system, () => system
                ? ReadCompleteSecurityDescriptor(file, cancellation, skip => WindowsPermissionDescriptor.AuditOnly(skip, authority.Id))
                : QuerySecurityDescriptor(file, DiscretionarySecurityInformation, "Read the held security descriptor", cancellation, skip => skip.ToArray()));
            // Left unset when the pass was not requested. It is only read under the same requested
            // check.
            LanteZo.Platform.Windows.Elevation.FileSecurityDescriptorRead dac = default!;
            if (requested)
            {
                dac = new LanteZo.Platform.Windows.Elevation.FileSecurityDescriptorRead(
                    PermissionReadStatus.Value, held(), 0);
            }

            // The stamp is taken after the descriptor read, from the same held file. The third
            // argument is true when the path has no names below its root.
            if (!system) afterChain = Screen(file, binding.Identity.MountInstance, names.Length == 0, authority, cancellation, true);
            // The binding check runs after the read, so a descriptor that came from an object
            // other than the reviewed one throws instead of being returned.
            if (requested && dac.Descriptor is not null)
            {
                RequireReviewedTarget(reviewed, chain, binding);
            }
            return requested ? dac : new LanteZo.Platform.Windows.Elevation.FileSecurityDescriptorRead(
                PermissionReadStatus.NotFound, null, 0);
        }
    }

    /// <summary>
    /// Uses BackupSecurityInformation, which asks for the complete descriptor, including the system
    /// ACL, rather than just the discretionary parts.
    /// </summary>
    private static T ReadCompleteSecurityDescriptor<T>(
        NativeFile file, CancellationToken cancellation,
        ReadSecurityBytes<T> decode)
    {
        return QuerySecurityDescriptor(
            file, BackupSecurityInformation, "Read the complete held security descriptor",
            cancellation, decode);
    }

    /// <summary>
    /// Native query resolved only from System32. It returns an NTSTATUS, and resultLength reports
    /// the size the descriptor needs.
    /// </summary>
    [LibraryImport("ntdll.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static unsafe partial int NtQuerySecurityObject(
        NativeFile file, uint information, byte* descriptor, uint bytes, out uint resultLength);
    /// <summary>
    /// Concatenates the canonical GUID form of the snapshot's mount root with the pin's names
    /// joined by backslashes, adding no separator between the two parts.
    /// </summary>
    private static string ReviewedPath(CoreSnapshot snapshot, WindowsInspectionPin pin) =>
        NtfsMetadataVolume.CanonicalGuid(snapshot.Binding.MountRoot)
        + string.Join('\\', pin.Names);

    private static void RequireReviewedTarget(
        ElevatedFileSecurityScope reviewed, FileStamp[] chain, PermissionBinding current)
    {
        RequireReviewedTarget(ReviewedTarget.Of(reviewed), chain, current);
    }

    /// <summary>
    /// All four facts must match. The volume serial is compared as 16 uppercase hex digits; for
    /// example 0x1A2B must equal "0000000000001A2B". File IDs must match the walked chain in order,
    /// with the same count, compared ordinally.
    /// </summary>
    private static void RequireReviewedTarget(ReviewedTarget reviewed, FileStamp[] chain, PermissionBinding current)
    {
        if (reviewed.Kind == current.Identity.Kind
            && reviewed.LinkCount == current.LinkCount
            && reviewed.VolumeSerial == current.Identity.Object.VolumeSerial.ToString(
                "X16", CultureInfo.InvariantCulture)
            && reviewed.FileIds.SequenceEqual(chain.Select(entry =>
                entry.Identity.Object.FileId), StringComparer.Ordinal)) return;
        // ObjectUnavailable is one of the statuses IsAuthorizedBindingConflict accepts, so during
        // an apply this mismatch becomes NotApplied rather than Failed.
        throw new ReadFailure(PermissionReadStatus.ObjectUnavailable,
            "The held Windows object or its ancestors no longer match the reviewed target.", null);
    }

    /// <summary>
    /// Only object-scope ApplyFileSecurity steps with a path pass. A folder must already be given
    /// as its canonical GUID path, with exactly one file ID, the DACL alone and a rule edit. A file
    /// allows an owner rebind on Owner alone, or a rule edit on Dacl alone or Audit alone.
    /// </summary>
    internal static bool SupportsAuthorizedChange(ElevatedStep step) =>
        step is { Verb: ElevatedVerb.ApplyFileSecurity, Path: { } path,
            FileSecurity: { Scope: PermissionScope.Object } reviewed }
        && (reviewed.Kind == PermissionObjectKind.Folder
            ? NtfsMetadataVolume.CanonicalGuid(path) == path
                && reviewed is { FileIds.Count: 1, Sections: SecurityMask.Dacl }
                && IsRuleEdit(reviewed.Change)
            : reviewed.Kind == PermissionObjectKind.File
                && (reviewed is { Sections: SecurityMask.Owner,
                        Change.Operation: ElevatedFileSecurityOperation.RebindOwner }
                    || reviewed.Sections is SecurityMask.Dacl or SecurityMask.Audit
                        && IsRuleEdit(reviewed.Change)));

    /// <summary>
    /// Returns null when the step may go ahead. Otherwise it returns a ready reply that refuses the
    /// step before any handle is opened.
    /// </summary>
    internal static FileSecurityReply? RefuseWithoutPrivileges(
        ElevatedStep step, Func<string[], IReadOnlyList<string>> missing)
    {
        // Marks a requested section as RequiresPrivilege with code 1314, and an unrequested one as
        // NotFound, so the two stay distinct in the reply.
        FileSecurityDescriptorRead Denied(bool requested) => requested
            ? new FileSecurityDescriptorRead(
                PermissionReadStatus.RequiresPrivilege, null, 1314)
            : new FileSecurityDescriptorRead(
                PermissionReadStatus.NotFound, null, 0);
        var authority = step.FileSecurity!;
        if (step.Verb == ElevatedVerb.ReadFileSecurity)
        {
            var dac = (authority.Sections & (SecurityMask.Owner | SecurityMask.PrimaryGroup | SecurityMask.Dacl | SecurityMask.MandatoryLabel)) != 0;
            var system = (authority.Sections & SecurityMask.Audit) != 0;
            // Backup is needed for every read. Audit also needs the security privilege, so a
            // missing backup privilege makes the audit part unreadable as well.
            var backup = missing(["SeBackupPrivilege"]).Count != 0;
            var security = system && (backup || missing(
                ["SeSecurityPrivilege"]).Count != 0);
            // A read proceeds if any requested part is readable. For example, Dacl plus Audit with
            // backup held but security missing gives dac && !backup, so null is returned and the
            // caller reads what it can. With no sections requested, both parts come back NotFound.
            return dac && !backup || system && !security
                ? null
                : new(FileSecurityOutcome.ReadFailed,
                    new(Denied(dac), Denied(system)),
                    null);
        }
        // An owner change needs backup only and an audit change needs all three privileges. Every
        // other section needs backup and restore.
        var privileges = authority.Sections switch
        {
            var sections when sections == SecurityMask.Owner =>
                new[] { "SeBackupPrivilege" },
            var sections when sections == SecurityMask.Audit =>
                new[] { "SeBackupPrivilege", "SeRestorePrivilege",
                        "SeSecurityPrivilege" },
            _ => new[] { "SeBackupPrivilege", "SeRestorePrivilege" }
        };
        return missing(privileges).Count == 0
            ? null
            : new(FileSecurityOutcome.OperationFailed, null,
                new(FileSecurityChangeStatus.Failed,
                    1314, null));
    }

    /// <summary>
    /// A null change fails the pattern, so steps without a change are never rule edits.
    /// </summary>
    private static bool IsRuleEdit(ElevatedFileSecurityChange? change) =>
        change?.Operation is ElevatedFileSecurityOperation.RenameWindowsRule or
            ElevatedFileSecurityOperation.ReplaceWindowsRule or
            ElevatedFileSecurityOperation.RemoveWindowsRule;

    /// <summary>
    /// The revision always spans owner, group, DACL and label. Audit is added only when the change
    /// targets the audit section.
    /// </summary>
    internal static SecurityMask AuthorizedRevisionSections(SecurityMask changeSection) =>
        SecurityMask.Owner | SecurityMask.PrimaryGroup | SecurityMask.Dacl | SecurityMask.MandatoryLabel
        | (changeSection == SecurityMask.Audit ? SecurityMask.Audit : SecurityMask.None);

    internal static CoreSnapshot PreviewAuthorizedChange(
        CoreSnapshot original, PermissionDelta delta) =>
        ProjectAuthorizedChange(original, delta).Snapshot;

    /// <summary>
    /// Decides whether a DACL descriptor is written. Folders are handled earlier in
    /// ProjectAuthorizedChange, so there only AddWindowsAce and ChangeWindowsAce lead here.
    /// </summary>
    private static bool WritesAuthorizedDescriptor(
        CoreSnapshot original, PermissionDelta delta)
    {
        return original.Binding is { Identity.Kind: PermissionObjectKind.Folder }
            || delta is AddWindowsAce or ChangeWindowsAce;
    }

    /// <summary>
    /// Returns the projected snapshot along with the section mask and descriptor bytes that the
    /// write will use.
    /// </summary>
    private static (CoreSnapshot Snapshot, uint Mask, ImmutableArray<byte> Descriptor)
        ProjectAuthorizedChange(CoreSnapshot original, PermissionDelta delta)
    {
        if (original.Binding is { Identity.Kind: PermissionObjectKind.Folder })
            return ProjectFolderOnly(original, delta, false);
        // The projected descriptor is wrapped with the original inheritance value, which must have
        // been read, or the Value access throws.
        if (WritesAuthorizedDescriptor(original, delta))
        {
            var (snapshot, mask, descriptor) = Project(original, delta, false, null, false);
            return (snapshot, mask,
                ObjectDaclDescriptor(
                    original.Inheritance.Value!.Value, descriptor,
                    original.Subject.Authority.Id));
        }
        // Only audit-entry changes take the patch path below. Every other delta goes to the
        // general projection.
        if (delta is not ChangeWindowsAuditAce taskOnlyAudit)
            return Project(original, delta, false, null, false);
        // The patch starts from the complete current system ACL. A missing or non-Windows audit
        // value throws instead of building a partial SACL.
        var audit = original.Audit.Value?.Acl as WindowsSacl ??
            throw new NotSupportedException(
                "The complete system ACL is required to edit an audit entry.");
        var patchedAudit = WindowsPermissionAuditPatch
            .ProjectFile(audit, taskOnlyAudit, original.Subject.Authority.Id);
        // The preview shows the patched SACL as a read value, and the write sends only that SACL
        // with mask 8.
        return (original with
            {
                Audit = original.Audit with
                {
                    Status = PermissionReadStatus.Value,
                    Value = new PermissionAclValue(patchedAudit)
                }
            },
            8u,
            WindowsPermissionDescriptor.SaclWriteDescriptor(patchedAudit));
    }

    /// <summary>
    /// A null revision throws IOException, which IsAuthorizedChangeFailure accepts, so during an
    /// apply it becomes a Failed reply.
    /// </summary>
    private static PermissionRevision RequireAuthorizedRevision(
        CoreSnapshot snapshot, SecurityMask changeSection)
    {
        if (PermissionRevision.Read(
            snapshot, AuthorizedRevisionSections(changeSection)) is not { } revision)
            throw new IOException(
                "The security sections needed to verify the Windows change are unavailable.");
        return revision;
    }

    /// <summary>Describes identity only; no DACL write is implied.</summary>
    internal static (string Name, OwnerAssignment? Owner) DescribeAuthorizedChange(
        ElevatedStep step, NtfsMetadataPeer requester, NtfsMetadataPeer actor,
        CancellationToken cancellation)
    {
        // Throws NotSupportedException for unsupported steps before any path is walked.
        var (root, names, subject) = AuthorizedChangeSubject(step);
        var reviewed = step.FileSecurity!;
        var audit = reviewed.Sections == SecurityMask.Audit;
        // An owner is only assessed for a RebindOwner change that carries a SID. The review uses
        // owner choices from both the requester and the actor peer.
        var owner = reviewed.Change is { Operation: ElevatedFileSecurityOperation.RebindOwner,
            OwnerSid: { } ownerSid }
            ? OwnerAssignment.Review(
                new Principal(PrincipalKind.Sid, ownerSid, subject.Authority.Id),
                requester.ReadOwnerChoices(subject.Authority.Id),
                actor.ReadOwnerChoices(subject.Authority.Id))
            : (OwnerAssignment?)null;
        // The name comes from walking the path, with audit privilege only for audit-section steps.
        return (WindowsFileSecurityPrivilege.Read(audit, () =>
            ReadWalkedPath(root, names, subject.Authority, audit, cancellation)), owner);
    }

    internal static FileSecurityApply ApplyAuthorizedChange(
        ElevatedStep step, NtfsMetadataPeer requester, NtfsMetadataPeer actor,
        OwnerAssignment? ownerAssignment, Func<bool> isCurrent,
        CancellationToken cancellation)
    {
        // Set by WriteAuthorizedChange through its callback once the write is sent. After that,
        // any failure is reported as PossiblyCommitted.
        var dispatched = false;
        uint errorCode = 0;
        try
        {
            var (root, names, subject) = AuthorizedChangeSubject(step);
            var reviewed = step.FileSecurity!;
            var owner = reviewed.Sections == SecurityMask.Owner;
            var audit = reviewed.Sections == SecurityMask.Audit;
            var volumeRoot = reviewed.Kind == PermissionObjectKind.Folder;
            // An owner change requires an assignment, and any other change must come without one.
            // A mismatch throws and is caught below as a Failed reply with code 0.
            if (owner != ownerAssignment.HasValue)
                throw new UnauthorizedAccessException(
                    "The owner change requires verified requester and administrator tokens.");
            // Tries write-owner access first. A null result falls through to the privileged write
            // below.
            if (ownerAssignment is { CanUseWriteOwner: true } assignment)
            {
                var rebound = WindowsFileSecurityPrivilege.WithOwnerAccess(() =>
                    WriteAuthorizedChange(reviewed, root, names, subject, requester, assignment.Principal, WriteOwnerAccess,
                        isCurrent, () => dispatched = true, cancellation));
                if (rebound is not null)
                    return rebound;
            }
            // Uses owner access for owner changes and write-DAC for everything else. Audit steps
            // enable audit privilege.
            return WindowsFileSecurityPrivilege.Write(audit, () =>
                WriteAuthorizedChange(reviewed, root, names, subject, requester, ownerAssignment?.Principal,
                    owner ? WriteOwnerAccess : WriteDac, isCurrent, () => dispatched = true, cancellation));
        }
        catch (Exception ex) when (IsAuthorizedChangeFailure(ex))
        {
            // Once the write was dispatched its effect is unknown, so this is checked before the
            // conflict and error mappings.
            if (dispatched)
                return new FileSecurityApply(
                    FileSecurityChangeStatus.PossiblyCommitted, errorCode, null);
            // A target that no longer matches the reviewed one is treated as a clean refusal with
            // no error code.
            if (IsAuthorizedBindingConflict(ex))
                return new FileSecurityApply(
                    FileSecurityChangeStatus.NotApplied, 0, null);
            // Other failures carry the native code when one exists. Exceptions outside
            // IsAuthorizedChangeFailure are not caught here and propagate.
            var failureCode = ex switch
            {
                ReadFailure { Error: { } value } => (uint)value,
                Win32Exception win32 => (uint)win32.NativeErrorCode,
                _ => 0u
            };
            return new FileSecurityApply(FileSecurityChangeStatus.Failed,
                failureCode, null);
        }
    }

    /// <summary>
    /// The exception types mapped to apply statuses. Any other type propagates to the caller.
    /// </summary>
    internal static bool IsAuthorizedChangeFailure(Exception ex) =>
        ex is ReadFailure or IOException or Win32Exception or UnauthorizedAccessException
            or NotSupportedException or InvalidDataException or OverflowException;

    internal static bool IsAuthorizedBindingConflict(Exception ex) => ex switch
    {
        ReadFailure { Status: PermissionReadStatus.ObjectUnavailable
            or PermissionReadStatus.ReferenceTooDeep } => true,
        PermissionBindingConflictException => true,
        _ => false
    };

    /// <summary>
    /// Gates every authorized change: the host must be the native file security host and the step
    /// must pass SupportsAuthorizedChange. It then builds a local subject whose location and both
    /// names are the step's path.
    /// </summary>
    private static (string Root, string[] Names, PermissionSubject Subject)
        AuthorizedChangeSubject(ElevatedStep step)
    {
        if (!ElevationBroker.IsNativeFileSecurityHost
            || !SupportsAuthorizedChange(step))
            throw new NotSupportedException(
                "The installed helper requires a reviewed security change on a local NTFS file or volume root.");
        var path = step.Path!;
        var (root, names) = SplitLocalPath(path);
        var authority = new PermissionAuthority(PermissionAuthorityKind.Local, "local", 0);
        // The link policy is Unknown and the optional subject fields are null.
        return (root, names, new PermissionSubject(
            Location.FileSystem(path), path, path, authority,
            step.FileSecurity!.Kind, PermissionLinkPolicy.Unknown,
            null, null, null, null, null));
    }
}
