/*
 * Plans and binds Linux permission changes without applying them: inode protection (immutable and
 * append-only) changes with at most one companion mode, ACL, time or group change, and recursive
 * mode or ACL-reset reviews over whole directory trees. PreviewProtection projects an ordered list
 * of stages, each carrying the snapshot expected after it, and PrepareProtectionTarget chains
 * those stages into revision-linked components. PrepareTree walks each selected root through held
 * folder descriptors, admits or counts each descendant, binds one target per admitted entry, and
 * hands the targets deepest-first to one ReviewedPermissionOperation. Bindings not handed over are
 * disposed on the way out. The remaining helpers ask the kernel about access to a held handle and
 * about deleting an entry from its parent.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

internal sealed partial class LinuxPermissionService : IPermissionService
{
    /// <summary>
    /// Protection bits are cleared in the first stage and set in the last, with companion changes
    /// projected between them against the snapshot as it will be once cleared. Example: clearing
    /// immutable while changing the mode gives a flags stage, then the mode stage; setting
    /// immutable instead gives the mode stage, then the flags stage. The returned flag reports
    /// whether set-ID effects need consent.
    /// </summary>
    internal static PermissionChangePlan PreviewProtection(
        PermissionSnapshot original,
        PermissionDraft draft,
        LinuxGroupAuthority groupAuthority,
        bool acceptSetIdClear = true)
    {
        if (!CanEditProtection(original))
            throw new UnauthorizedAccessException(
                "Protection changes require a qualified ext4 binding, a readable descriptor and CAP_LINUX_IMMUTABLE.");
        // Exactly one flags change must be present; every other change is treated as a companion
        // below.
        if (draft.Changes.IsDefaultOrEmpty || draft.Changes.Count(change => change is ChangePermissionFlags) != 1)
            throw new NotSupportedException("Review one touched-bit inode protection change.");
        var flags = draft.Changes.OfType<ChangePermissionFlags>().Single();
        var current = original.Flags!.Value.Value!.Bits;
        // Touched bits must be non-empty and inside InodeProtection, Bits may name only touched
        // bits, and every touched bit must flip from its current value. Example: with immutable
        // set and append-only clear, touching both with Bits holding only append-only passes,
        // because both bits change.
        if (flags.TouchedBits == 0 || (flags.TouchedBits & ~InodeProtection) != 0 ||
            (flags.Bits & ~flags.TouchedBits) != 0 ||
            ((current ^ flags.Bits) & flags.TouchedBits) != flags.TouchedBits)
            throw new InvalidDataException("Only changed immutable and append-only bits can be reviewed.");
        var ownership = draft.Changes.Where(change => change is not ChangePermissionFlags).ToImmutableArray();
        var group = ownership.Any(change => change is AssignPermissionPrincipal);
        // Object scope without a group change allows at most one mode or access ACL change plus at
        // most one times change, and an empty list passes; with a group change the companions are
        // left to PreviewGroupChange. Defaults scope needs exactly one default ACL change, and any
        // other scope is refused.
        bool invalidCompanions = draft.Scope switch
        {
            PermissionScope.Object when !group =>
                ownership.Any(change => change is not (ChangePermissionMode or ChangePosixAcl { IsDefault: false }
                    or ChangePermissionTimes)) ||
                ownership.Count(change => change is ChangePermissionTimes) > 1 ||
                ownership.Count(change => change is not ChangePermissionTimes) > 1,
            PermissionScope.Object => false,
            PermissionScope.DefaultsForNewChildren =>
                ownership.Length != 1 || !((ownership[0] as ChangePosixAcl)?.IsDefault ?? false),
            _ => true
        };
        if (invalidCompanions)
        {
            throw new NotSupportedException(
                "Select one access or mode change and an optional modification time, or a directory default ACL change.");
        }
        RequireRevision(original, ProtectionChangeSections(original, draft));
        var expected = original;
        var stages = ImmutableArray.CreateBuilder<PermissionChangeStage>();
        var needsGroupConsent = false;
        var clear = flags.TouchedBits & ~flags.Bits;
        var set = flags.Bits & flags.TouchedBits;
        // Clearing runs first so RequireUnprotected sees the cleared flags; when bits are only
        // being set, clear is zero and Apply adds no stage.
        Apply(0, clear);
        if (!ownership.IsEmpty) RequireUnprotected(expected);
        if (group)
        {
            var grouped = PreviewGroupChange(
                expected,
                new PermissionDraft(draft.Scope, ownership),
                groupAuthority ?? throw new UnauthorizedAccessException(
                    "LanteZo's ordinary group credential could not be verified."));
            // Unaccepted set-ID effects fail before any of the group's stages are added.
            if (grouped.NeedsSetIdConsent && !acceptSetIdClear)
                throw new InvalidOperationException("Accept the reviewed set-ID effects before applying the group change.");
            stages.AddRange(grouped.Stages);
            expected = grouped.Expected;
            needsGroupConsent = grouped.NeedsSetIdConsent;
        }
        else
        {
            // OrderBy is stable and sorts false before true, so the mode or ACL stage precedes the
            // times stage; each stage is projected from the previous stage's expected snapshot.
            foreach (var change in ownership.OrderBy(change => change is ChangePermissionTimes))
            {
                var previous = expected.Mode!.Value.Value;
                stages.Add(ProjectObjectChange(expected, change, acceptSetIdClear));
                expected = stages[^1].Expected;
                // 0xc00 covers the setuid and setgid bits; one present before a stage and absent
                // after it marks the plan as needing consent. Example: 0x9ed (setuid plus 0755)
                // projected to 0x1ed sets the flag.
                needsGroupConsent |= (previous & 0xc00 & ~expected.Mode!.Value.Value) != 0;
            }
        }
        // Setting runs last so every companion stage comes while the object is still unprotected.
        Apply(set, set);
        return new(expected, stages.ToImmutable(), needsGroupConsent);

        // Replaces only the touched bits: & binds tighter than |, so the result is (old &
        // ~touched) | bits. Example: old 0b11, touched 0b01, bits 0 gives 0b10. A zero mask adds
        // no stage.
        void Apply(ulong bits, ulong touched)
        {
            if (touched == 0) return;
            var value = expected.Flags!.Value.Value!;
            expected = expected with
            {
                Flags = expected.Flags with
                {
                    Value = value with { Bits = value.Bits & ~touched | bits }
                }
            };
            stages.Add(new(
                new ChangePermissionFlags(bits, touched),
                expected,
                "FS_IOC_SETFLAGS (held descriptor)"));
        }
    }

    /// <summary>
    /// The source must be the exact inspected path and the plan is rebuilt; each stage becomes a
    /// component whose before revision is the previous stage's after revision, starting at the
    /// snapshot's own revision, so the components form one chain.
    /// </summary>
    private static (ReviewedPermissionTarget Target, PermissionSnapshot Expected) PrepareProtectionTarget(
        PermissionInspection inspection, ItemRef source, PermissionDraft draft, LinuxGroupAuthority groupAuthority,
        bool acceptSetIdClear, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var snapshot = inspection.Snapshot;
        if (snapshot.Subject.RawLocator != source.FileSystemPath)
            throw new NotSupportedException("This protection change requires the original inspected object.");
        var plan = PreviewProtection(snapshot, draft, groupAuthority, acceptSetIdClear);
        var sections = ProtectionChangeSections(snapshot, draft);
        var revision = RequireRevision(snapshot, sections);
        var previous = revision;
        var components = ImmutableArray.CreateBuilder<ReviewedPermissionComponent>(plan.Stages.Length);
        foreach (var stage in plan.Stages)
        {
            var next = RequireRevision(stage.Expected, sections);
            components.Add(new ReviewedPermissionComponent(stage.Change, previous, next, stage.NativeCall));
            previous = next;
        }
        return BindPreparedTarget(inspection, source, plan.Expected, components.MoveToImmutable(), revision, ct,
            draft.Scope == PermissionScope.DefaultsForNewChildren, groupAuthority, true);
    }

    /// <summary>
    /// libc ioctl for inode flag requests, with the flags word passed by pointer; SetLastError
    /// keeps errno for Marshal.GetLastPInvokeError.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    private static unsafe partial int InodeFlagIoctl(SafeFileHandle file, ulong request, uint* flags);

    /// <summary>
    /// Bits and TouchedBits must fit the twelve permission bits (rwx for owner, group and others
    /// plus setuid, setgid and sticky), and at least one bit must be touched.
    /// </summary>
    internal PermissionTreeReview PrepareModeTree(
        IEnumerable<(ItemRef Folder, PermissionSubject Subject)> selection,
        ChangePermissionMode change, bool exactExecute, bool acceptSetIdClear,
        CancellationToken ct, int retainedInspections = 0)
    {
        if (change is not { Bits: <= 0xFFF, TouchedBits: > 0 and <= 0xFFF })
            throw new ArgumentException("Review at least one supported set or clear permission bit.", nameof(change));
        return PrepareTree(selection, change, exactExecute, acceptSetIdClear, ct, retainedInspections);
    }

    /// <summary>
    /// A null change marks the tree as an ACL reset from this single folder.
    /// </summary>
    internal PermissionTreeReview PrepareAclResetTree(
        ItemRef folder, PermissionSubject subject, bool exactExecute, bool acceptSetIdClear,
        CancellationToken ct, int retainedInspections = 0)
    {
        return PrepareTree(new[] { (folder, subject) }, null, exactExecute, acceptSetIdClear, ct,
            retainedInspections);
    }

    private PermissionTreeReview PrepareTree(
        IEnumerable<(ItemRef Item, PermissionSubject Subject)> selection, ChangePermissionMode? change,
        bool exactExecute, bool acceptSetIdClear, CancellationToken ct, int retainedInspections)
    {
        // A process-wide refusal stops the review before anything is inspected.
        if (ReviewedPermissionOperation.ProcessRefusal() is { } refusal)
            throw new UnauthorizedAccessException(refusal);
        var reset = change is null;
        var scope = reset ? PermissionScope.RecursiveAclReset : PermissionScope.RecursiveMode;
        ArgumentOutOfRangeException.ThrowIfNegative(retainedInspections);
        // Inspections the caller already retains use up part of the target limit. Example: with a
        // limit of 100 and 30 retained, 70 roots are allowed and Take reads at most 71, so an
        // oversized selection is caught without enumerating it all. A limit of zero refuses every
        // selection.
        var limit = Math.Max(0, ModeTreeTargetLimit - retainedInspections);
        var folders = selection.Take(limit + 1).ToArray();
        if (folders.Length == 0 || folders.Length > limit)
            throw new NotSupportedException("Review a smaller selection of files and directories.");
        var roots = new List<(ItemRef Folder, PermissionSubject Subject)>();
        // Shorter paths come first, so an ancestor is kept before its descendants; a later path
        // equal to a kept root, or beneath a kept directory root, is dropped. The appended slash
        // stops /a/bc from counting as under /a/b.
        foreach (var folder in folders.OrderBy(candidate => candidate.Subject.RawLocator.Length))
        {
            var subject = folder.Subject;
            if (!PermissionSnapshots.IsLocal(subject) ||
                subject.LinkPolicy != PermissionLinkPolicy.RecordedLink ||
                subject.RawLocator != folder.Item.FileSystemPath ||
                !IsExactPath(subject.RawLocator))
                throw new NotSupportedException("Reviewed trees require exact local paths with no resolved links.");
            if (!roots.Any(root =>
                    root.Subject.RawLocator == subject.RawLocator ||
                    root.Folder.Kind == EntryKind.Directory &&
                    subject.RawLocator.StartsWith(root.Subject.RawLocator + "/", StringComparison.Ordinal)))
                roots.Add((folder.Item, subject));
        }
        var entries = new List<PermissionTreeEntry>();
        var prepared = new Dictionary<string, (ReviewedPermissionTarget Target, PermissionTreeRow Row)>(
            StringComparer.Ordinal);
        // Holds the reset source lease; it is cleared once the operation owns it, so the finally
        // block disposes it only on failure. It stays null for a mode tree.
        ReviewedPermissionTreeSource?[] templateSource = [null];
        ChangePosixAcl? template = null;
        string? resetExact = null;
        string? resetWithoutExecute = null;
        // Counters feed the manifest; observedNames and aclPreviewBytes are totals over the whole
        // tree, not per folder.
        var inaccessible = 0;
        var excluded = 0;
        var protectedEntries = 0;
        var observedNames = 0;
        var aclPreviewBytes = 0L;
        try
        {
            foreach (var (folder, subject) in roots)
            {
                // A root that refuses mode review fails the whole request, while a refusing
                // descendant is only counted by Admit.
                using var root = Inspect(subject, PermissionSections.Ordinary, ct);
                if (ModeReviewRefusal(root.Snapshot) is { } rootRefusal)
                    throw new NotSupportedException(rootRefusal);
                if (reset) CaptureReset(root);
                else Capture(folder, root, -1, 0);
            }
            // For a mode tree this means every root was left out by Admit, for example because it
            // carries protection bits.
            if (prepared.Count == 0)
            {
                if (reset)
                    throw new NotSupportedException("There are no eligible captured descendants to reset.");
                throw new UnauthorizedAccessException(ClearProtectionFirst);
            }
            var manifest = PermissionTreeManifest.Capture(
                entries, inaccessible, ct, excluded, protectedEntries);
            // Deepest entries come first, so each folder is changed only after everything below
            // it; the sort is stable, so entries at one depth keep manifest order.
            var targets = manifest.Entries.Where(IsEligible)
                .OrderByDescending(entry => entry.Depth)
                .Select(entry => prepared[entry.Subject.RawLocator])
                .ToArray();
            var rows = targets.Select(entry => entry.Row).ToImmutableArray();
            var operation = new ReviewedPermissionOperation(
                scope,
                targets.Select(entry => entry.Target).ToImmutableArray(),
                manifest, templateSource[0]);
            // The source and each row's target now belong to the operation; dropping them here
            // keeps the finally block from disposing what was handed over.
            templateSource[0] = null;
            foreach (var row in rows) prepared.Remove(row.Subject.RawLocator);
            return new(operation, rows, template?.Entries ?? default);
        }
        finally
        {
            // On failure, every bound target and the reset source still held here are released.
            foreach (var item in prepared.Values) item.Target.Mutation.Dispose();
            templateSource[0]?.Mutation.Dispose();
        }

        // The reset root is the retained source, so only its descendants are targets.
        bool IsEligible(PermissionTreeEntry entry) => !reset || entry.ParentIndex >= 0;

        // Binds one mode-tree entry and, for a folder, everything below it.
        void Capture(ItemRef item, PermissionInspection inspection, int parentIndex, int depth)
        {
            if (Admit(inspection) is not { } snapshot) return;
            var mode = snapshot.Mode.Value!.Value;
            var directory = snapshot.Binding.Identity.Kind == PermissionObjectKind.Directory;
            // Without exact execute, execute bits are added only to folders and to files that
            // already have one, as chmod's X does.
            var applied = !exactExecute && !directory && (mode & 0x49) == 0
                ? change! with { Bits = (ushort)(change!.Bits & ~0x49) } : change!;
            // Example of the execute stripping: a 0644 file with Bits and TouchedBits octal 111
            // keeps TouchedBits 111 but gets Bits 0, so its execute bits stay clear.
            var (target, expected) = PrepareTarget(inspection, item, new PermissionDraft(PermissionScope.Object, [applied]),
                acceptSetIdClear, ct);
            // The returned entry index becomes the parent index of this folder's members.
            var index = Record(target, parentIndex, depth, new PermissionTreeRow(target.Subject, mode,
                expected.Mode.Value!.Value, target.Binding.LinkCount, CurrentAcl(snapshot)));
            if (directory)
                Children((LinuxBoundPermission)target.Mutation, target.Subject,
                    (childItem, childInspection) => Capture(childItem, childInspection, index, depth + 1));
        }

        // The reset root is retained as the source; its default ACL becomes each descendant's
        // access ACL.
        void CaptureReset(PermissionInspection root)
        {
            var snapshot = root.Snapshot;
            if (!CanResetAclTree(snapshot) || snapshot.Defaults.Value?.Acl is not PosixAcl defaults)
                throw new NotSupportedException("Resetting inherited access rules requires a qualified folder with a default ACL.");
            // The root's revision is taken over its default sections, the part the reset copies
            // from.
            var revision = RequireRevision(snapshot, PermissionObjectRevision.DefaultSections);
            // The root's lease moves into the template source; a binding already released fails
            // the reset.
            var lease = root.TransferLease<LinuxBoundPermission>() ??
                throw new InvalidOperationException("This Linux permission binding has already been released.");
            templateSource[0] = new ReviewedPermissionTreeSource(snapshot.Subject, snapshot.Binding, revision, lease);
            // The default ACL is reused as an access ACL for each descendant.
            template = new ChangePosixAcl(false, defaults.Entries);
            // The source is recorded as entry 0 with an empty draft; the reset path has a single
            // root, so its children can use parent index 0.
            entries.Add(new PermissionTreeEntry(-1, 0, snapshot.Subject, snapshot.Binding, revision, new PermissionDraft(scope, [])));
            var sourceDepth = lease.TreeAncestry.Length - 1;
            Children(lease, snapshot.Subject,
                (childItem, childInspection) => CaptureResetChild(childItem, childInspection, 0, 1, sourceDepth, defaults));
        }

        void CaptureResetChild(ItemRef item, PermissionInspection inspection, int parentIndex, int depth, int sourceDepth, PosixAcl defaults)
        {
            if (Admit(inspection) is not { } snapshot) return;
            var directory = snapshot.Binding.Identity.Kind == PermissionObjectKind.Directory;
            // A new file never gets execute from a default ACL, so a reset file loses it unless
            // exact execute was asked for.
            var rows = directory || exactExecute ? defaults.Entries
                : [.. defaults.Entries.Select(entry => entry with { Rights = (byte)(entry.Rights & ~1) })];
            // Preview size is estimated as 8 bytes per ACL row plus 2 per path character, summed
            // across all descendants. Example: 5 rows and a 20-character path add 80 bytes.
            aclPreviewBytes += 8L * rows.Length + 2L * snapshot.Subject.RawLocator.Length;
            if (aclPreviewBytes > ModeTreeAclPreviewBytes)
                throw new NotSupportedException("The reset preview exceeds its byte limit. Review smaller batches.");
            var mode = snapshot.Mode.Value!.Value;
            var (target, expected) = PrepareTarget(inspection, item,
                new PermissionDraft(PermissionScope.Object, [new ChangePosixAcl(false, rows)]), acceptSetIdClear, ct);
            ((LinuxBoundPermission)target.Mutation).PreserveTreeResetProtection(sourceDepth);
            var index = Record(target, parentIndex, depth, new PermissionTreeRow(target.Subject, mode,
                expected.Mode.Value!.Value, target.Binding.LinkCount, CurrentAcl(snapshot))
            {
                ResetBefore = LinuxPermissionAcl.AccessRows(snapshot),
                ResetAfter = rows,
            });
            if (directory)
                Children((LinuxBoundPermission)target.Mutation, target.Subject,
                    (childItem, childInspection) => CaptureResetChild(childItem, childInspection, index, depth + 1, sourceDepth, defaults));
        }

        // A descendant that cannot be bound, is protected or refuses review is counted and left out.
        PermissionSnapshot? Admit(PermissionInspection inspection)
        {
            ct.ThrowIfCancellationRequested();
            var snapshot = inspection.Snapshot;
            if (snapshot.Binding is null)
            {
                // An unbound entry whose owner read was denied counts as inaccessible; any other
                // unbound entry counts as excluded.
                if (snapshot.Owner.Status is PermissionReadStatus.Denied) inaccessible++;
                else excluded++;
                return null;
            }
            // Any immutable or append-only bit keeps the entry out; it is counted, not changed.
            if (snapshot.Flags.Value is { } flags && (flags.Bits & InodeProtection) != 0)
            {
                protectedEntries++;
                return null;
            }
            if (ModeReviewRefusal(snapshot) is not null)
            {
                excluded++;
                return null;
            }
            // Reaching the target limit fails the whole review instead of skipping the rest.
            if (prepared.Count >= ReviewedPermissionOperation.TargetLimit)
                throw new NotSupportedException("The tree exceeds the reviewed target limit. Review smaller batches.");
            return snapshot;
        }

        int Record(ReviewedPermissionTarget target, int parentIndex, int depth, PermissionTreeRow row)
        {
            // The manifest entry records only the first component: its before revision and its
            // change.
            var component = target.Components[0];
            entries.Add(new PermissionTreeEntry(parentIndex, depth, target.Subject, target.Binding!, component.Before,
                new PermissionDraft(scope, [component.Change])));
            prepared[target.Subject.RawLocator] = (target, row);
            return entries.Count - 1;
        }

        // Falls back to an ACL encoded from the access rows when the snapshot holds no POSIX
        // access ACL.
        PosixAcl CurrentAcl(PermissionSnapshot snapshot) =>
            snapshot.Access.Value?.Acl as PosixAcl
            ?? LinuxPermissionAcl.Encode(LinuxPermissionAcl.AccessRows(snapshot), snapshot.Subject.Authority.Id);

        // Lists a held folder once and inspects each member through the folder's captured
        // ancestry, so a member is bound only while its folder still leads to it.
        void Children(LinuxBoundPermission folder, PermissionSubject parent, Action<ItemRef, PermissionInspection> visit)
        {
            // All names are collected before any member is inspected, and the listing counter is
            // shared by the whole tree.
            var names = new List<string>();
            var listing = folder.EnumerateTree((name, _) =>
            {
                if (++observedNames > ModeTreeListingLimit)
                    throw new NotSupportedException("The tree exceeds the directory entry review limit. Review smaller batches.");
                names.Add(name);
            }, ct);
            // The parent's path components, extended with each name, are what InspectCore follows
            // from the folder's ancestry.
            var components = parent.RawLocator.Split('/', StringSplitOptions.RemoveEmptyEntries);
            foreach (var name in names)
            {
                ct.ThrowIfCancellationRequested();
                // A root parent gets no doubled slash.
                var path = parent.RawLocator == "/" ? "/" + name : parent.RawLocator + "/" + name;
                // Null names, dot entries and names giving an inexact path are counted as
                // inaccessible and not inspected.
                if (name is null or "." or ".." || !IsExactPath(path))
                {
                    inaccessible++;
                    continue;
                }
                // Stat does not follow links, so a symbolic link gets the File kind here.
                var directory = UnixFiles.Stat(path, followLinks: false) is { IsDirectory: true, IsLink: false };
                var item = new ItemRef(Location.FileSystem(parent.RawLocator), name, directory ? EntryKind.Directory : EntryKind.File);
                var subject = new PermissionSubject(item.Parent, path, path, parent.Authority,
                    directory ? PermissionObjectKind.Directory : PermissionObjectKind.File, PermissionLinkPolicy.RecordedLink);
                using var inspection = InspectCore(subject, PermissionSections.Ordinary, ct, folder.TreeAncestry, [.. components, name]);
                visit(item, inspection);
            }
            // Called only after every member has been visited.
            folder.ConfirmTreeListing(listing);
        }
    }

    /// <summary>
    /// Strict UTF-8: no byte order mark, and invalid bytes throw instead of being replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Checks the held object itself, through the state's pinned handle.
    /// </summary>
    private static PermissionAccessCheck Check(string right, int mode, ref FixedFunctionState function) =>
        Check(function.pin, right, mode, ref function);

    private static PermissionAccessCheck Check(SafeFileHandle handle, string right, int mode, ref FixedFunctionState function)
    {
        function.cancellation.ThrowIfCancellationRequested();
        // The empty path with flag 0x1000 (AT_EMPTY_PATH) makes the check apply to the handle
        // itself.
        if (Faccessat2(439, handle, "", mode, 0x1000 | AtEffectiveAccess) == 0)
            return new(right, PermissionReadStatus.Present, null);
        var error = Marshal.GetLastPInvokeError();
        // Errno 1, 13 and 30 (EPERM, EACCES, EROFS) read as denied; 22 and 38 (EINVAL, ENOSYS) or
        // Unsupported as unsupported; anything else as failed, with the error kept.
        return new(right, error switch { 1 or 13 or 30 => PermissionReadStatus.Denied,
            22 or 38 or Unsupported => PermissionReadStatus.Unsupported, _ => PermissionReadStatus.Failed }, error);
    }

    /// <summary>
    /// The parent is reopened by name and must still be the recorded one; then write and search
    /// access, protection bits and ownership rules are checked in that order, and the first failing
    /// rule decides the result. parentStamp receives the reopened parent's stamp.
    /// </summary>
    private static PermissionAccessCheck CheckDeleteFromParent(
        Dictionary<ulong, Mount> mounts, Stamp entry, AccessCredentials credentials,
        ref Stamp? parentStamp, ref FixedFunctionState state)
    {
        // An entry with no path components has no parent to check.
        if (state.names.Length == 0)
            return new("Delete this entry from its parent", PermissionReadStatus.Unsupported, default);
        // The last-but-one ancestry stamp is the parent; a mount or device different from the
        // entry's is reported as denied with error 16 (EBUSY).
        if (state.ancestry[state.ancestry.Length - 2].Mount != entry.Mount ||
            state.ancestry[state.ancestry.Length - 2].Device != entry.Device)
            return new("Delete this entry from its parent", PermissionReadStatus.Denied, 16);
        // The reopened handle is stored in the state so the following Check uses it.
        state.parent = Walk(state.names[..^1], mounts, state.additionalFileSystems, state.cancellation,
            out var parentStamps, out _, null, false);
        var stamp = parentStamps[^1];
        // A parent replaced since the ancestry was captured is a conflict, not a denial.
        if (stamp.Identity != state.ancestry[state.ancestry.Length - 2].Identity)
            throw new PermissionBindingConflictException("The original parent changed before the access check.");
        parentStamp = stamp;
        // Mode 3 asks for write and search (W_OK | X_OK) on the parent.
        var writable = Check(state.parent, "Delete this entry from its parent", 3, ref state);
        if (writable.Status != PermissionReadStatus.Present) return writable;
        // Both the parent's append-only bit and all of the entry's protection bits must be known;
        // otherwise the answer is incomplete.
        if ((stamp.KnownProtection & AppendOnlyInode) == 0 || entry.KnownProtection != InodeProtection)
            return new("Delete this entry from its parent", PermissionReadStatus.Incomplete, default);
        // An append-only parent or any protection on the entry refuses deletion with EPERM.
        if ((stamp.Protection & AppendOnlyInode) != 0 || entry.Protection != 0)
            return new("Delete this entry from its parent", PermissionReadStatus.Denied, 1);
        if ((stamp.Mode & AtEffectiveAccess) != 0 && !MayDeleteFromSticky(credentials, entry.User, stamp.User))
            return new("Delete this entry from its parent", PermissionReadStatus.Denied, 1);
        return new("Delete this entry from its parent", PermissionReadStatus.Present, default);
    }

    /// <summary>
    /// Allows deletion when the filesystem UID, parsed as a plain decimal, owns the entry or the
    /// folder, or when the hexadecimal capability mask has bit value 8 (CAP_FOWNER). A UID that
    /// fails to parse denies even with that capability.
    /// </summary>
    private static bool MayDeleteFromSticky(AccessCredentials credentials, uint entryOwner, uint folderOwner) =>
        uint.TryParse(credentials.FileSystemUid, NumberStyles.None, CultureInfo.InvariantCulture, out var uid) &&
        (uid == entryOwner || uid == folderOwner ||
            ulong.TryParse(credentials.Capabilities, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture,
                out var capabilities) && (capabilities & 8) != 0);

    /// <summary>What the access checks of one CheckBoundAccess call share: the held object, its path and the parent they open.</summary>
    private struct FixedFunctionState
    {
        /// <summary>
        /// Handle of the held object checked by Check(string, ...).
        /// </summary>
        public SafeFileHandle pin;
        public CancellationToken cancellation;
        /// <summary>
        /// Path components of the object; empty means no parent can be checked.
        /// </summary>
        public string[] names;
        /// <summary>
        /// Stamps along the path; the last-but-one is compared with the parent.
        /// </summary>
        public Stamp[] ancestry;
        /// <summary>
        /// Set by CheckDeleteFromParent; the struct travels by ref so the caller sees the handle.
        /// </summary>
        public SafeFileHandle? parent;
        public bool additionalFileSystems;
    }

    private sealed record AccessCredentials(
        string EffectiveUid,
        string EffectiveGid,
        string FileSystemUid,
        string FileSystemGid,
        string Groups,
        string Capabilities);

    /// <summary>
    /// Carries a read status and an optional error number with the message; MountedClient can be
    /// set only through an initializer.
    /// </summary>
    private sealed class ReadFailure : Exception
    {
        public ReadFailure(PermissionReadStatus status, string message, int? error = null) : base(message)
        {
            Status = status;
            Error = error;
        }

        internal PermissionReadStatus Status { get; }

        internal int? Error { get; }

        internal bool MountedClient { get; init; }
    }

    private sealed partial record Mount
    {
        /// <summary>
        /// Copies each argument into the property of the same name.
        /// </summary>
        public Mount(ulong Id, ulong Device, string Path, string FileSystem, bool ReadOnly, bool PosixAclDisabled,
            PermissionMountObservation Projection)
        {
            this.Id = Id;
            this.Device = Device;
            this.Path = Path;
            this.FileSystem = FileSystem;
            this.ReadOnly = ReadOnly;
            this.PosixAclDisabled = PosixAclDisabled;
            this.Projection = Projection;
        }
    }
}
