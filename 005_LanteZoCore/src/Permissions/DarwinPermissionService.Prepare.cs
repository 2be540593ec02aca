/*
 * Decides which macOS write route a permission snapshot qualifies for, then turns a reviewed draft
 * into a bound mutation target. PrepareWriteAvailability tries a retained metadata descriptor or a
 * parent-relative binding, stores the chosen route on the snapshot's binding and marks
 * capabilities. PrepareTarget later reads that route to project each change and chain
 * before-and-after revisions. BindTarget then takes the inspection's pin and confirms the live
 * object still matches the original revision. Admission helpers refuse volumes, parents,
 * directories and ACLs that another account could change, and native helpers pack timestamps,
 * classify failures and flush to the device.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

internal sealed unsafe partial class DarwinPermissionService : IPermissionService
{
    /// <summary>
    /// P/Invoke to libc getgroups with the last error captured. Under POSIX, a count of zero
    /// returns the number of supplementary groups without writing the buffer.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "getgroups", SetLastError = true)]
    private static partial int SupplementaryGroups(int count, uint* groups);

    /// <summary>
    /// Chooses a write route for an inspected entry and returns the snapshot with that route and
    /// adjusted capabilities. The descriptor parameter is shared with the caller: a descriptor
    /// opened here is kept only when the descriptor route is chosen, and one passed in is never
    /// disposed here.
    /// </summary>
    private PermissionSnapshot PrepareWriteAvailability(
        PermissionSnapshot snapshot,
        PermissionSections sections,
        SafeFileHandle parent,
        FileIdentity parentIdentity,
        string leaf,
        Mount mount,
        Entry entry,
        ref SafeFileHandle? descriptor)
    {
        // Stays None unless a binding attempt succeeds; later steps test it to see whether an
        // earlier route already bound.
        DarwinBindingRoute route = DarwinBindingRoute.None;
        // Kept apart from refusal because the descriptor attempt may overwrite refusal with its
        // own failure message, while its entry test must still see only the common checks.
        string? commonRefusal = CommonWriteRefusal(snapshot, mount, entry);
        string? refusal = commonRefusal;
        // Parent-relative binding is considered only when the common checks passed, the
        // parent-write qualification is on, and the binding is not a volume root.
        bool routable = refusal is null && _qualifyParentWrites && snapshot.Binding?.Identity.Kind != PermissionObjectKind.VolumeRoot;
        // For HFS files the parent-relative route is tried before the descriptor route; for
        // everything else the descriptor route goes first.
        bool hfsFile = routable && mount.Type == "hfs" && entry.Kind == PermissionObjectKind.File;
        if (hfsFile)
        {
            BindParentRelative();
        }

        if (route == DarwinBindingRoute.None && commonRefusal is null && _qualifyDescriptorWrites &&
            CanOpenMetadataDescriptor(entry, snapshot.Access))
        {
            // True when this call opens the descriptor itself. Only such a descriptor is disposed
            // in the finally block, so a caller-supplied handle is never closed here.
            bool prepared = descriptor is null;
            try
            {
                CheckExchangeAdmission(snapshot);
                descriptor ??= OpenMetadataDescriptor(parent, leaf, entry.Kind);
                // Compares the opened descriptor's mount and entry with the inspected ones so a
                // name swapped between inspection and open is reported as Stale.
                if (ReadMount(descriptor) != mount || ReadEntry(descriptor, null) != entry)
                {
                    throw new ReadFailure(PermissionReadStatus.Stale, "The opened descriptor does not identify the inspected entry.");
                }

                // Re-reads the snapshot through the descriptor so that later writes are judged
                // against what the descriptor actually sees.
                PermissionSnapshot bound = ReadSnapshot(snapshot.Subject, snapshot.Binding, sections,
                    descriptor, null, entry, mount);
                PermissionSections commonSections = PermissionSections.Owner | PermissionSections.Group |
                    PermissionSections.Mode | PermissionSections.Access | PermissionSections.Flags;
                // Both revisions cover owner, group, mode, access and flags. Any difference means
                // the security changed between the path read and the descriptor read.
                if (RequireRevision(snapshot, commonSections) !=
                    RequireRevision(bound, commonSections))
                {
                    throw new ReadFailure(PermissionReadStatus.Stale, "The descriptor security does not match the original observation.");
                }

                // On success the descriptor-read snapshot replaces the original, and the open
                // descriptor stays in the caller's ref.
                route = DarwinBindingRoute.Descriptor;
                snapshot = bound;
                refusal = null;
            }
            catch (ReadFailure failure) when (failure.Status is PermissionReadStatus.Changing or PermissionReadStatus.Stale)
            {
                // Once a descriptor failure sets refusal, BindParentRelative's refusal test keeps
                // the later parent-relative attempt from binding.
                refusal = failure.Message;
            }
            catch (NotSupportedException failure)
            {
                refusal = failure.Message;
            }
            finally
            {
                // Disposes a descriptor opened here unless it was adopted. The ref is also cleared
                // so the caller never sees a closed handle.
                if (prepared && route != DarwinBindingRoute.Descriptor)
                {
                    descriptor?.Dispose();
                    descriptor = null;
                }
            }
        }

        if (route == DarwinBindingRoute.None && routable && !hfsFile)
        {
            BindParentRelative();
        }

        // Gives a reason when no route bound and no earlier step supplied one. The wording depends
        // on whether writes are enabled.
        if (route == DarwinBindingRoute.None && refusal is null)
        {
            refusal = WritesEnabled
                ? "No qualified macOS writer can bind this entry."
                : "Mode writes on macOS await release qualification.";
        }

        snapshot = PermissionSnapshots.WithCapabilities(snapshot, sections);
        // Runs for every route that ended without a refusal, replacing the flags' writable mask
        // with one chosen by the protection-write qualification.
        if (refusal is null && snapshot.Flags.Value is { } flags)
        {
            ulong writable = (uint)(_qualifyProtectionWrites ? 0x8006 : 0x8000);
            snapshot = snapshot with
            {
                Flags = snapshot.Flags with { Value = flags with { WritableBits = writable } },
            };
        }
        // Ownership capabilities become Unavailable whenever a refusal exists; all other
        // capabilities pass through unchanged.
        return snapshot with
        {
            Binding = snapshot.Binding with { DarwinRoute = route },
            Capabilities = [.. snapshot.Capabilities.Select(capability =>
                capability.Section == PermissionSections.Ownership && refusal is not null
                    ? capability with
                    {
                        Availability = PermissionAvailability.Unavailable,
                        Reason = "Ownership writer is not shipped on macOS yet.",
                    }
                    : capability)],
        };

        // Local function that shares route, refusal and snapshot with the enclosing method.
        // Because it re-checks route is None, a second call after a successful bind changes
        // nothing.
        void BindParentRelative()
        {
            // Binds only an HFS file with no extended ACL (Access is Absent) whose mount allows
            // parent-relative mutation and whose flags were observed.
            if (route == DarwinBindingRoute.None && refusal is null &&
                snapshot.Access.Status == PermissionReadStatus.Absent && snapshot.Binding is { } absentBinding &&
                entry.Kind == PermissionObjectKind.File && mount.Type == "hfs" &&
                ParentRelativeMutationAllowed(mount) && snapshot.Flags.Value is { })
            {
                // Keeps only the 0x9e bits of the entry's flags as the observed flag bits for this
                // route.
                ushort bsdFlags = (ushort)(entry.Flags & 0x9e);
                // Replaces the absent ACL with an observed, empty DarwinAcl built from a header,
                // so the Access section has a value and revisions over it can be read.
                PermissionSnapshot acl = snapshot with
                {
                    Access = new PermissionObservation<PermissionAclValue>(PermissionReadStatus.Observed, snapshot.Access.Source,
                        snapshot.Access.ObservedAt, new PermissionAclValue(new DarwinAcl(0, [], [.. DarwinPermissionAcl.Header(0, 0)]))),
                    Flags = snapshot.Flags with { Value = new PermissionFlagsValue {
                        Bits = bsdFlags,
                        WritableBits = (uint)((bsdFlags & 0x10) != 0 ? 0x10011 : 0x101) } },
                };
                snapshot = snapshot with
                {
                    Binding = absentBinding with { DarwinRoute = DarwinBindingRoute.ParentRelative },
                    Access = acl.Access,
                    Flags = acl.Flags,
                };
                route = DarwinBindingRoute.ParentRelative;
            }
        }
    }

    /// <summary>
    /// Returns the first reason an entry cannot be written on any Darwin route, or null when all
    /// checks pass. Checks run in a fixed order, so the caller sees the earliest failing condition.
    /// </summary>
    private static string? CommonWriteRefusal(PermissionSnapshot snapshot, Mount mount, Entry entry)
    {
        if (ReviewedPermissionOperation.ProcessRefusal() is { } processRefusal)
        {
            return processRefusal;
        }

        // Rejects any link-following policy and any binding that is not a writable APFS or HFS
        // volume; a null binding fails the pattern too.
        if (snapshot.Subject.LinkPolicy != PermissionLinkPolicy.None || snapshot.Binding is not
            {
                FileSystem: "apfs" or "hfs",
                ReadOnly: false,
            })
        {
            return "This route requires an original entry on a writable local APFS or HFS+ volume.";
        }

        uint user = EffectiveUser();
        // Refuses when mount flag 0x0020_0000 is set, or when the mount owner is neither root (0)
        // nor the effective user.
        if ((mount.Flags & 0x0020_0000) != 0 || (mount.Owner != 0 && mount.Owner != user))
        {
            return "This route requires a volume that honors ownership and is mounted by this user or root.";
        }

        // Only the effective user's own objects qualify; root-owned objects are refused here
        // unless the process itself runs as root.
        if (entry.Owner != user)
        {
            return "This route requires the current user to own the original object.";
        }

        if ((entry.Flags & SystemProtection) != 0)
        {
            return "System file protection is read only in ordinary LanteZo.";
        }

        if ((entry.Flags & 0x4000_0000) != 0)
        {
            return "This item is a cloud placeholder that is not downloaded. Download it before changing its permissions.";
        }

        // A null revision means one of the five sections was not observed. Descriptor binding and
        // PrepareTarget both need all five to compare revisions.
        if (PermissionRevision.Read(snapshot, PermissionSections.Owner | PermissionSections.Group |
            PermissionSections.Mode | PermissionSections.Access | PermissionSections.Flags) is null)
        {
            return "This route requires the original mode, owner, group, flags and extended security.";
        }

        return null;
    }

    /// <summary>
    /// Preview passes acceptSetIdClear as true, so a preview shows the resulting mode instead of
    /// throwing for cleared set-ID bits. Protection and group-membership refusals can still throw.
    /// </summary>
    internal static PermissionSnapshot PreviewMode(
        PermissionSnapshot snapshot,
        ChangePermissionMode change) =>
        ProjectMode(snapshot, change, acceptSetIdClear: true);

    /// <summary>
    /// Turns a NotSupportedException from ReviewTimes into a message for the caller; other
    /// exception types still propagate.
    /// </summary>
    internal static string? TimeReviewRefusal(PermissionSnapshot snapshot, ChangePermissionTimes times)
    {
        try
        {
            ReviewTimes(snapshot, times);
            return null;
        }
        catch (NotSupportedException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Wraps a single prepared target in an Objects-scope operation. If building the operation
    /// throws, the target's mutation is disposed here, because the caller never receives it.
    /// </summary>
    internal static (ReviewedPermissionOperation Operation, PermissionSnapshot Expected) Prepare(
        PermissionInspection inspection,
        ItemRef source,
        PermissionDraft draft,
        bool acceptSetIdClear,
        CancellationToken ct,
        DarwinGroupAuthority? groupAuthority = null)
    {
        (ReviewedPermissionTarget target, PermissionSnapshot expected) =
            PrepareTarget(inspection, source, draft, acceptSetIdClear, ct, groupAuthority);
        try
        {
            ReviewedPermissionOperation operation = new(PermissionScope.Objects, [target]);
            return (operation, expected);
        }
        catch
        {
            target.Mutation.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Validates a draft against the inspected snapshot and produces a bound target whose
    /// components chain revisions from the original state to the expected one.
    /// </summary>
    internal static (ReviewedPermissionTarget Target, PermissionSnapshot Expected) PrepareTarget(
        PermissionInspection inspection,
        ItemRef source,
        PermissionDraft draft,
        bool acceptSetIdClear,
        CancellationToken ct,
        DarwinGroupAuthority? groupAuthority = null)
    {
        ct.ThrowIfCancellationRequested();
        PermissionSnapshot snapshot = inspection.Snapshot;
        // Mode-level refusals are checked first, so no draft is considered for a snapshot the mode
        // rules reject.
        if (ModeRefusal(snapshot) is { } refusal)
        {
            throw new NotSupportedException(refusal);
        }

        // Accepts only a draft for this exact path and Objects scope, with one to four changes in
        // distinct sections. Every change must be a mode, times, flags, ACL or non-owner principal
        // change.
        if (snapshot.Subject.RawLocator == source.FileSystemPath && draft.Scope == PermissionScope.Objects &&
            !draft.Changes.IsDefaultOrEmpty && draft.Changes.Length <= 4 &&
            draft.Changes.Select(delta => delta.Section).Distinct().Count() == draft.Changes.Length &&
            !draft.Changes.Any(delta => delta is not (ChangePermissionMode or ChangePermissionTimes or
                ChangePermissionFlags or DarwinAclDelta or AssignPermissionPrincipal
                { IsOwner: false })))
        {
            bool hasPrincipal = draft.Changes.Any(change => change is AssignPermissionPrincipal);
            // Group assignments and ACL deltas go through a staged plan. Mode, times and flags
            // alone use the direct projection further down.
            if (hasPrincipal || draft.Changes.Any(change => change is DarwinAclDelta))
            {
                if (hasPrincipal)
                {
                    // A group change needs a group authority that still matches the current
                    // credential, otherwise the user must review again.
                    if (groupAuthority is null || !GroupAuthorityMatches(groupAuthority, ct))
                    {
                        throw new PermissionBindingConflictException(
                            "The ordinary macOS group credential changed. Review the group assignment again.");
                    }
                }
                // The plan may split the draft into several native stages, each with its own
                // expected snapshot.
                PermissionChangePlan plan = PreviewAccessChanges(snapshot, draft, groupAuthority);
                if (plan.NeedsSetIdConsent && !acceptSetIdClear)
                {
                    throw new InvalidOperationException("Accept the reviewed set-ID effects before applying these changes.");
                }
                // An empty plan means nothing would change, which is reported as an error rather
                // than an empty operation.
                if (plan.Stages.IsEmpty)
                {
                    throw new InvalidOperationException("The requested permissions already match.");
                }
                PermissionRevision original = RequireRevision(snapshot,
                    PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode |
                    PermissionSections.Access | PermissionSections.Flags);
                // previous starts at the original revision. Each component therefore records the
                // revision before its stage and the revision after it, so BindTarget's mutation
                // can verify every step in order.
                PermissionRevision previous = original;
                PermissionSnapshot staged = snapshot;
                ImmutableArray<ReviewedPermissionComponent>.Builder reviewedParts =
                    ImmutableArray.CreateBuilder<ReviewedPermissionComponent>(plan.Stages.Length);
                foreach (PermissionChangeStage stage in plan.Stages)
                {
                    PermissionRevision revision = RequireRevision(stage.Expected,
                        PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode |
                        PermissionSections.Access | PermissionSections.Flags);
                    // ACL deltas are re-prepared against the snapshot as staged so far, so a later
                    // stage is built on the earlier stages' result rather than the original ACL.
                    PermissionDelta bound = stage.Change is DarwinAclDelta stageChange
                        ? PrepareAcl(staged, stageChange, ProjectAcl(staged, stageChange, true).Acl)
                        : stage.Change;
                    reviewedParts.Add(new ReviewedPermissionComponent(bound, previous, revision,
                        stage.NativeCall));
                    staged = stage.Expected;
                    previous = revision;
                }
                return BindTarget(inspection, source, original, plan.Expected, reviewedParts.MoveToImmutable(), ct,
                    hasPrincipal ? groupAuthority : null);
            }
            // Mode, times and flags path. The binding was attached by PrepareWriteAvailability,
            // and its route decides which native call each step describes.
            PermissionBinding binding = snapshot.Binding!;
            bool descriptorRoute = binding.DarwinRoute == DarwinBindingRoute.Descriptor;
            PermissionSections sections = PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode |
                PermissionSections.Access | PermissionSections.Flags;
            // Times join the compared sections only when the draft touches them, so an unrelated
            // time change elsewhere does not count as a conflict.
            if (draft.Changes.Any(delta => delta is ChangePermissionTimes))
            {
                sections |= PermissionSections.Times;
            }
            PermissionRevision committed = RequireRevision(snapshot, sections);
            PermissionSnapshot projected = snapshot;
            // Changes are applied in the order OrderDarwinChanges returns, and each one projects
            // from the previous projection.
            ImmutableArray<PermissionDelta> ordered = OrderDarwinChanges(snapshot, draft.Changes);
            ImmutableArray<ReviewedPermissionComponent>.Builder reviewed =
                ImmutableArray.CreateBuilder<ReviewedPermissionComponent>(ordered.Length);
            foreach (PermissionDelta change in ordered)
            {
                PermissionRevision previous = RequireRevision(projected, sections);
                PermissionDelta bound = change;
                string? native = null;
                switch (change)
                {
                    case ChangePermissionMode mode:
                        projected = ProjectMode(projected, mode, acceptSetIdClear);
                        // The recorded delta is widened to the whole projected mode with all 0xfff
                        // bits touched, so applying it sets an absolute mode. For example,
                        // original 0x1ED with Bits 0x1A4 and TouchedBits 0x1FF projects to (0x1ED
                        // & ~0x1FF) | 0x1A4 = 0x1A4, which is what gets recorded.
                        bound = new ChangePermissionMode(projected.Mode.Value!.Value, 0xfff);
                        native = descriptorRoute ? "fchmod (retained descriptor)" : "fchmodat (checked parent and name)";
                        break;
                    // A times change with neither time set does not match this case and falls to
                    // the default refusal.
                    case ChangePermissionTimes requested when requested.Modified is not null || requested.Created is not null:
                        ChangePermissionTimes bounded = ReviewTimes(projected, requested);
                        // ReviewTimes has already required both current times, so these
                        // null-forgiving reads hold.
                        PermissionTimesValue current = projected.Times!.Value!.Value;
                        bound = bounded;
                        projected = projected with
                        {
                            Times = projected.Times with
                            {
                                Value = new PermissionTimesValue(bounded.Modified ?? current.Modified,
                                    bounded.Created ?? current.Created),
                            },
                        };
                        native = descriptorRoute
                            ? "fsetattrlist times (retained descriptor)"
                            : "setattrlistat times (checked parent and name)";
                        break;
                    case ChangePermissionFlags requestedFlags:
                        projected = PreviewFlags(projected, requestedFlags);
                        native = DescribeFlagCall(requestedFlags, descriptorRoute);
                        break;
                    default:
                        throw new NotSupportedException("This route changes only mode, selected timestamps and file flags.");
                }
                PermissionRevision next = RequireRevision(projected, sections);
                reviewed.Add(new ReviewedPermissionComponent(bound, previous, next, native));
            }
            // On the parent-relative route, a multi-change draft on a directory whose projected
            // mode has any 0x12 bit set is refused. Such a change must be applied alone.
            if (binding.DarwinRoute == DarwinBindingRoute.ParentRelative &&
                binding.Identity.Kind == PermissionObjectKind.Directory && draft.Changes.Length > 1 &&
                (projected.Mode.Value.GetValueOrDefault() & 0x12) != 0)
            {
                throw new NotSupportedException("Apply the permission change separately because it changes who can write the directory.");
            }

            // committed covers all sections compared for this draft, and BindTarget re-checks the
            // live object against it.
            return BindTarget(inspection, source, committed, projected, reviewed.MoveToImmutable(), ct, null);
        }

        throw new NotSupportedException("Review the original object's group, mode, times, file flags or extended ACL.");
    }

    /// <summary>
    /// Takes the inspection's pin, wraps it in the mutation for the bound route, and confirms the
    /// live object still has the original revision.
    /// </summary>
    private static (ReviewedPermissionTarget Target, PermissionSnapshot Expected) BindTarget(
        PermissionInspection inspection,
        ItemRef source,
        PermissionRevision original,
        PermissionSnapshot expected,
        ImmutableArray<ReviewedPermissionComponent> reviewed,
        CancellationToken ct,
        DarwinGroupAuthority? groupAuthority = null)
    {
        PermissionSnapshot snapshot = inspection.Snapshot;
        PermissionBinding binding = snapshot.Binding!;
        // TransferLease returns null once the pin has been taken or released, so one inspection
        // can bind at most one target this way.
        DarwinPermissionService.InspectionPin pin = inspection.TransferLease<DarwinPermissionService.InspectionPin>() ??
            throw new InvalidOperationException("This Darwin permission binding has been released.");
        IBoundPermissionMutation? bound = null;
        try
        {
            // The descriptor route also needs a descriptor held by the pin. A binding with any
            // other route, or a pin without a descriptor, is rejected.
            bound = binding.DarwinRoute switch
            {
                DarwinBindingRoute.ParentRelative =>
                    new DarwinPermissionService.ParentMutation(snapshot.Subject, binding, pin, EffectiveUser(), reviewed, groupAuthority),
                DarwinBindingRoute.Descriptor when pin.Descriptor is { } descriptor =>
                    new DarwinPermissionService.DescriptorMutation(snapshot.Subject, binding, pin, descriptor, EffectiveUser(), reviewed, groupAuthority),
                _ => throw new InvalidOperationException("The reviewed Darwin write lacks its original binding."),
            };
            // Reads the current state through the new mutation over the same sections as the
            // original revision. Any difference becomes a binding conflict instead of a write.
            PermissionSnapshot preflight = bound.CheckCurrent(original.Sections, ct);
            if (original != RequireRevision(preflight, original.Sections))
            {
                throw new PermissionBindingConflictException("The original Darwin permissions changed since inspection.");
            }
            ReviewedPermissionTarget target = new(source, snapshot.Subject, binding, reviewed,
                RequireRevision(expected, original.Sections), bound);
            return (target, expected);
        }
        catch
        {
            // Before a mutation exists the pin is disposed directly. After that only the mutation
            // is disposed, since the pin was passed to its constructor.
            if (bound is null)
            {
                pin.Dispose();
            }
            else
            {
                bound.Dispose();
            }
            throw;
        }
    }

    /// <summary>
    /// Computes the snapshot after applying a mode change, enforcing protection flags, group
    /// membership for set-group-ID and consent to clear set-ID bits. groupMember lets a caller
    /// supply membership instead of querying the process groups.
    /// </summary>
    private static PermissionSnapshot ProjectMode(
        PermissionSnapshot snapshot,
        ChangePermissionMode change,
        bool acceptSetIdClear,
        bool? groupMember = null)
    {
        // Both the new bits and the touched mask must fit in 0xfff, and the original mode must
        // have been observed.
        if (snapshot.Mode.Value is not { } original || change.Bits > 0xfff || change.TouchedBits > 0xfff)
        {
            throw new NotSupportedException("Enter a supported BSD mode.");
        }
        // Bits outside TouchedBits keep their original value; only touched bits take the requested
        // ones.
        ushort next = (ushort)((original & ~change.TouchedBits) | (change.Bits & change.TouchedBits));
        // The protection and group checks apply only when the mode actually changes, so
        // re-applying the current mode never trips them.
        if (next != original && (snapshot.Flags.Value.GetValueOrDefault().Bits & 0x6_0006) != 0)
        {
            throw new NotSupportedException(ActiveProtectionRefusal);
        }
        if (next != original && (next & 0x400) != 0 && !(groupMember ?? InFileGroup(snapshot)))
        {
            throw new UnauthorizedAccessException("macOS requires membership in the file's group to retain or set set-group-ID.");
        }
        // Throws when an original 0xc00 bit is missing from the new mode and the caller has not
        // accepted that.
        if (!acceptSetIdClear && ((original & 0xc00) & ~next) != 0)
        {
            throw new InvalidOperationException("Review and accept clearing the existing set-ID bits before applying.");
        }

        PermissionSnapshot projected = snapshot with
        {
            Mode = snapshot.Mode with { Value = next },
        };
        // Only the descriptor route re-checks exchange admission against the projected mode.
        if (snapshot.Binding?.DarwinRoute == DarwinBindingRoute.Descriptor)
        {
            CheckExchangeAdmission(projected);
        }
        return projected;
    }

    /// <summary>
    /// Parses the group id as plain digits (NumberStyles.None allows no sign or whitespace). An
    /// unreadable or missing id counts as not a member.
    /// </summary>
    private static bool InFileGroup(PermissionSnapshot snapshot)
    {
        if (!uint.TryParse(snapshot.Group.Value?.Id, NumberStyles.None, CultureInfo.InvariantCulture, out uint gid))
        {
            return false;
        }
        return EffectiveGroup() == gid || ReadGroupIds().AsSpan().Contains(gid);
    }

    /// <summary>
    /// Checks that a requested time fits the target file system and returns it as stored. Null
    /// passes through as "leave unchanged".
    /// </summary>
    private static DateTimeOffset? ReviewTime(DateTimeOffset? time, string fileSystem)
    {
        if (time is not { } value)
        {
            return null;
        }
        long seconds = value.ToUnixTimeSeconds();
        if (fileSystem == "hfs")
        {
            // HFS keeps whole seconds: Unix seconds must lie between -2,082,844,800 and
            // 4,294,967,295 - 2,082,844,800 = 2,212,122,495. Sub-second parts are dropped by the
            // FromUnixTimeSeconds round trip.
            if (seconds < -2_082_844_800L || seconds + 2_082_844_800L > uint.MaxValue)
            {
                throw new NotSupportedException("The requested date cannot be stored on this HFS+ volume.");
            }
            return DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        // For other file systems the offset from the Unix epoch, in 100 ns ticks, must still fit
        // in a long after multiplying by 100 to get nanoseconds.
        long unixTicks = value.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks;
        if (unixTicks is < long.MinValue / 100 or > long.MaxValue / 100)
        {
            throw new NotSupportedException("The requested date cannot be stored on this APFS volume.");
        }
        return value.ToUniversalTime();
    }

    /// <summary>
    /// Validates requested modified and created times against the file system and the current
    /// times, returning the times to apply.
    /// </summary>
    private static ChangePermissionTimes ReviewTimes(PermissionSnapshot snapshot, ChangePermissionTimes times)
    {
        PermissionBinding binding = snapshot.Binding!;
        // Both current times must have been observed, even if only one is being changed, because
        // the ordering check below may fall back to the old creation time.
        if (binding is null || snapshot.Times?.Value?.Modified is not { } oldModified ||
            snapshot.Times.Value.Value.Created is not { } oldCreated)
        {
            throw new NotSupportedException("The original file times could not be verified.");
        }

        DateTimeOffset? modified = ReviewTime(times.Modified, binding.FileSystem);
        DateTimeOffset? created = ReviewTime(times.Created, binding.FileSystem);
        // A new modification time may not precede the creation time that will be in effect. If
        // creation stays at T and modification is set to T minus one second, this throws.
        if (modified is { } reviewed && reviewed < (created ?? oldCreated))
        {
            throw new NotSupportedException("This modification time would change the creation time. Review a creation time at or before the new modification time.");
        }
        return new ChangePermissionTimes(modified, created);
    }

    /// <summary>
    /// Every revision comparison goes through this helper, so an unobserved section turns into a
    /// NotSupportedException instead of a null comparison.
    /// </summary>
    private static PermissionRevision RequireRevision(PermissionSnapshot snapshot, PermissionSections sections)
    {
        return PermissionRevision.Read(snapshot, sections) ??
            throw new NotSupportedException("The reviewed change depends on unavailable Darwin metadata.");
    }

    /// <summary>
    /// Two observations match only when their entries are equal and their revisions agree over the
    /// given sections.
    /// </summary>
    private static bool SameObservation(LaneObservation previous, LaneObservation current, PermissionSections sections)
    {
        return previous.Entry == current.Entry &&
            RequireRevision(previous.Snapshot, sections) == RequireRevision(current.Snapshot, sections);
    }

    /// <summary>
    /// Writes the requested creation and modification times through an attribute list. A null leaf
    /// targets the held handle itself; otherwise the leaf is resolved under the handle without
    /// following links.
    /// </summary>
    private static int SetTimes(SafeFileHandle handle, string? leaf, ChangePermissionTimes times)
    {
        Timespec* values = stackalloc Timespec[2];
        int count = 0;
        AttrList lists = new() { Count = 5 };
        // Values are packed in ascending attribute-bit order (0x200, then 0x400), the order
        // attribute lists expect. Swapping these blocks would pair each time with the wrong
        // attribute.
        if (times.Created is { } created)
        {
            lists.Common |= 0x200;
            values[count++] = NativeTime(created);
        }
        if (times.Modified is { } modified)
        {
            lists.Common |= 0x400;
            values[count++] = NativeTime(modified);
        }
        // Only the filled entries are sent; with neither time set the length is zero.
        nuint length = (nuint)(count * sizeof(Timespec));
        return leaf is null
            ? SetHeldAttributes(handle, &lists, values, length, 0)
            : SetAttributesAt(handle, leaf, &lists, values, length, FsNoFollowAny);
    }

    /// <summary>
    /// Maps a native return to a result: zero means success with no error. Otherwise the last
    /// P/Invoke error is taken, and listed codes are flagged as having had no effect.
    /// </summary>
    private static PermissionMutationReturn NativeResult(int returned)
    {
        if (returned == 0)
        {
            return new PermissionMutationReturn(null);
        }
        int error = Marshal.GetLastPInvokeError();
        bool noEffect = error is 1 or 13 or 22 or 30 or 45 or 62 or 102;
        return new PermissionMutationReturn(error, noEffect);
    }

    /// <summary>
    /// UtcTicks is never negative, so the remainder is too. Multiplying 100 ns ticks by 100 gives
    /// nanoseconds: a remainder of 1,234,567 ticks becomes 123,456,700 ns.
    /// </summary>
    private static Timespec NativeTime(DateTimeOffset value)
    {
        return new Timespec
        {
            Seconds = value.ToUnixTimeSeconds(),
            Nanoseconds = value.UtcTicks % TimeSpan.TicksPerSecond * 100,
        };
    }

    /// <summary>
    /// Returns true when any effective entry could let someone other than the requester or root
    /// change a namespace. Inherit-only and deny entries are skipped, and any non-allow kind counts
    /// at once. Allow entries count only if they hold one of the rights bits and name another
    /// principal.
    /// </summary>
    internal static bool HasOutsideNamespaceGrant(DarwinAcl acl, bool parent,
        Principal? requester, Principal? root)
    {
        // Parents add 0x40 to the rights mask checked for directories.
        uint rights = 0xa0_3024u | (parent ? 0x40u : 0u);
        foreach (DarwinAce ace in acl.Entries)
        {
            if ((ace.Flags & InheritOnly) == 0 && ace.Kind != DarwinAceKind.Deny)
            {
                if (ace.Kind != DarwinAceKind.Allow || ((ace.Rights & rights) != 0 &&
                    ace.Principal != requester && ace.Principal != root))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Admits a parent directory for parent-relative writes. Root is refused as the user, and the
    /// parent must be on this mount, owned by the user or root, and have no 0x12 mode bits.
    /// </summary>
    private static void AdmitParent(Mount mount, uint user, Entry folder,
        PermissionObservation<PermissionAclValue> access, string authority)
    {
        if (user == 0 || (mount.Flags & 0x0020_0001) != 0 ||
            (mount.Owner != 0 && mount.Owner != user))
        {
            throw new NotSupportedException("This route requires a writable local volume that honors ownership and is mounted by this user or root.");
        }
        if (folder.Kind != PermissionObjectKind.Directory || folder.FileSystem != mount.Id ||
            (folder.Owner != user && folder.Owner != 0) || (folder.Mode & 0x12) != 0)
        {
            throw new NotSupportedException("Another account could change this parent directory.");
        }
        // The parent's ACL goes through the stricter parent mask after the mode and ownership
        // checks.
        AdmitDirectoryAcl(access, true, user, authority);
    }

    /// <summary>
    /// Reads the held parent's own entry through ".", ensures it is still the same object, then
    /// admits it together with a freshly read ACL.
    /// </summary>
    private static Entry ReadAdmittedParent(SafeFileHandle handle, FileIdentity identity, Mount mount,
        uint user, string authority)
    {
        Entry value = ReadEntry(handle, ".");
        if (value.Object != identity)
        {
            throw new PermissionBindingConflictException("The held Darwin parent changed.");
        }
        PermissionObservation<PermissionAclValue> acl = ReadAcl(handle, ".", value, authority,
            DateTimeOffset.UtcNow);
        AdmitParent(mount, user, value, acl, authority);
        return value;
    }

    /// <summary>
    /// Only directories are checked here; files return at once. A directory with 0x12 mode bits
    /// passes only if its whole mode equals expectedWritableDirectory.
    /// </summary>
    private static void AdmitEntry(PermissionSnapshot snapshot, Entry entry, uint user,
        ushort? expectedWritableDirectory, bool reviewedAcl = false)
    {
        if (entry.Kind != PermissionObjectKind.Directory)
        {
            return;
        }
        if ((entry.Mode & 0x12) != 0 &&
            (uint)entry.Mode != (uint)(expectedWritableDirectory ?? 0))
        {
            throw new NotSupportedException("Another account could change this directory.");
        }
        // reviewedAcl skips the ACL check for callers that supply an ACL they have reviewed
        // themselves.
        if (!reviewedAcl)
        {
            AdmitDirectoryAcl(snapshot.Access, false, user, snapshot.Subject.Authority.Id);
        }
    }

    /// <summary>
    /// An absent ACL is accepted, while a present but unreadable one is refused.
    /// </summary>
    private static void AdmitDirectoryAcl(PermissionObservation<PermissionAclValue> access,
        bool parent, uint user, string authority)
    {
        if (access.Status == PermissionReadStatus.Absent)
        {
            return;
        }
        if (access.Value?.Acl is not DarwinAcl acl)
        {
            throw new NotSupportedException("The directory's extended permissions could not be verified.");
        }
        // A first pass with no exempt principals avoids resolving user identities when no entry
        // grants the watched rights.
        if (!HasOutsideNamespaceGrant(acl, parent, null, null))
        {
            return;
        }
        Principal? requester = DarwinPrincipalNames.UserUuid(user, authority);
        Principal? root = DarwinPrincipalNames.UserUuid(0, authority);
        // The second pass exempts the requester and root. If either identity is null, that
        // exemption matches only entries whose principal is also null.
        if (HasOutsideNamespaceGrant(acl, parent, requester, root))
        {
            throw new NotSupportedException(parent
                ? "The parent ACL could allow another account to change its entries."
                : "The selected directory ACL could allow another account to change its namespace.");
        }
    }

    /// <summary>
    /// Flushes pending writes and returns null on success or a message carrying the error code. A
    /// non-zero code from the test hook skips both native calls and is reported directly.
    /// </summary>
    internal static string? FlushRefusal(SafeFileHandle handle, string locator)
    {
        int error = FlushFaultForTests?.Invoke(locator) ?? 0;
        if (error == 0)
        {
            if (FullFsync(handle, 51) == 0)
            {
                return null;
            }
            error = Marshal.GetLastPInvokeError();
            // Only errors 25 and 45 from the full flush fall back to a plain fsync; any other
            // error is reported as is.
            if ((error is 25 or 45) && Fsync(handle) == 0)
            {
                return null;
            }
            error = Marshal.GetLastPInvokeError();
        }
        return $"The file system could not write its pending changes to the device (error {error}). " +
            "The change may not persist; inspect the object again once its device is available.";
    }
}
