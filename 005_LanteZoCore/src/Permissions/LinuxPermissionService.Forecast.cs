/*
 * Forecasts the snapshot that a Linux mode, access ACL, default ACL or modification-time change
 * would produce, and prepares a reviewed target bound to the inspection's lease.
 * PreviewAccessChange projects one change with no checks on the binding. PrepareTarget validates
 * the object and the draft, then stages each change through ProjectObjectChange so that every
 * component records revisions before and after. BindPreparedTarget then takes the lease and
 * confirms that the object has not changed. Set-ID forecasts query the process's groups and
 * capabilities through libc, and inode protection flags are read through a descriptor reopened
 * from a proc pin.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;
using System.Collections.Immutable;

namespace LanteZo.Core.Permissions;

internal sealed partial class LinuxPermissionService : IPermissionService
{
    /// <summary>
    /// Only projects; it takes no lease and checks neither ownership nor revisions. Mode changes
    /// always accept set-ID clearing and drop the requested mode, so only the resulting snapshot is
    /// returned. Any other delta kind, including a time change, throws NotSupportedException.
    /// </summary>
    internal static PermissionSnapshot PreviewAccessChange(
        PermissionSnapshot snapshot, PermissionDelta change)
    {
        switch (change)
        {
            case ChangePermissionMode m:
                return ForecastMode(snapshot, m, acceptSetIdClear: true, out _);
            case ChangePosixAcl { IsDefault: false } acl:
                return ForecastAccess(snapshot, acl, acceptSetIdClear: true);
            case ChangePosixAcl { IsDefault: true } acl:
                return ForecastDefaults(snapshot, acl);
            default:
                throw new NotSupportedException(
                    "Select a supported access or mode change.");
        }
    }

    /// <summary>
    /// Checks run in a fixed order: cancellation, process refusal, protection flags, writability
    /// and path match, ownership, and then the shape of the draft. The lease is taken only after
    /// all of them pass, in BindPreparedTarget, so an early throw leaves the inspection's lease
    /// untouched.
    /// </summary>
    internal static (ReviewedPermissionTarget Target,
        PermissionSnapshot ExpectedAfter) PrepareTarget(
        PermissionInspection inspection, ItemRef source,
        PermissionDraft draft, bool acceptSetIdClear, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var refusal = ReviewedPermissionOperation.ProcessRefusal();
        if (refusal is not null)
        {
            throw new UnauthorizedAccessException(refusal);
        }

        var snapshot = inspection.Snapshot;
        // Immutable or append-only objects are refused before the other checks, so the user is
        // told to clear protection first.
        RequireUnprotected(snapshot);
        // The raw locator must equal the source path exactly, so a snapshot inspected under
        // another path is rejected.
        if (!IsWritableObject(snapshot) ||
            snapshot.Subject.RawLocator != source.FileSystemPath)
        {
            throw new NotSupportedException(
                "This change requires a retained file or directory " +
                "on a qualified writable Linux filesystem.");
        }

        if (!IsEffectiveOwner(snapshot))
        {
            throw new UnauthorizedAccessException(
                "The original object is not owned by this LanteZo user.");
        }

        var binding = snapshot.Binding!;
        // The defaults scope allows exactly one default ACL change, and only on a directory; the
        // list pattern fails when there are two entries.
        var defaults = draft.Scope == PermissionScope.DefaultsForNewChildren;
        if (defaults &&
            !(binding.Identity.Kind == PermissionObjectKind.Directory &&
                !draft.Changes.IsDefaultOrEmpty &&
                draft.Changes is [ChangePosixAcl { IsDefault: true }]))
        {
            throw new NotSupportedException(
                "Review one default ACL change on the selected directory.");
        }

        // The object scope allows one or two changes, each a mode, access ACL or time change, with
        // at most one non-time change and at most one time change. For example, [mode, times]
        // passes, [mode, acl] fails the non-time count and [times, times] fails the time count.
        if (!defaults &&
            !(draft.Scope == PermissionScope.Object &&
            !draft.Changes.IsDefaultOrEmpty &&
            draft.Changes.Length <= 2 &&
            draft.Changes.All(change =>
                change is ChangePermissionMode or ChangePosixAcl {
                    IsDefault: false } or ChangePermissionTimes) &&
            draft.Changes.Count(c => c is not ChangePermissionTimes) <= 1 &&
            draft.Changes.Count(c => c is ChangePermissionTimes) <= 1))
        {
            throw new NotSupportedException(
                "Review a single access or mode change " +
                "and an optional modification time.");
        }

        // A security change tracks every section from SecuritySections. A time-only draft tracks
        // only Owner, and Times is added whenever a time change is present.
        var sections = draft.Changes.Any(change =>
            change is ChangePermissionMode or ChangePosixAcl
                ? true : false)
            ? SecuritySections(binding) : PermissionSections.Owner;
        if (draft.Changes.Any(change => change is ChangePermissionTimes))
        {
            sections |= PermissionSections.Times;
        }

        // This throws early if a tracked section is unreadable, because this revision is the
        // baseline that BindPreparedTarget compares against.
        var startingRevision = RequireRevision(snapshot, sections);
        var expected = snapshot;
        var builder = ImmutableArray.CreateBuilder<
            ReviewedPermissionComponent>(draft.Changes.Length);
        // OrderBy on a bool key puts false first and is stable, so the security change stages
        // before the time change. Each stage projects from the previous expected snapshot, so one
        // component's after revision equals the next component's before revision.
        foreach (var change in draft.Changes.OrderBy(change =>
            change is ChangePermissionTimes))
        {
            var before = RequireRevision(expected, sections);
            var staged = ProjectObjectChange(expected, change, acceptSetIdClear);
            expected = staged.Expected;
            builder.Add(new ReviewedPermissionComponent(
                staged.Change,
                before, RequireRevision(expected, sections),
                staged.NativeCall));
        }

        return BindPreparedTarget(inspection, source, expected,
            builder.MoveToImmutable(), startingRevision, ct, defaults);
    }

    /// <summary>
    /// Maps one delta to the change to execute, the forecast snapshot and a label for the native
    /// call. A mode change becomes a full 12-bit mode, so the applied call sets every bit to the
    /// request rather than only the touched bits.
    /// </summary>
    private static PermissionChangeStage ProjectObjectChange(
        PermissionSnapshot snapshot, PermissionDelta change,
        bool acceptSetIdClear)
    {
        switch (change)
        {
            // Mode changes with bits above 0xFFF skip this case and throw in the default branch.
            case ChangePermissionMode m
                when m.Bits <= 0xFFF && m.TouchedBits <= 0xFFF:
                var expected = ForecastMode(snapshot, m, acceptSetIdClear,
                    out var requested);
                // The command carries the requested mode, while the forecast carries the mode
                // after any set-group-ID clearing in ForecastSetId.
                return new PermissionChangeStage(
                    new ChangePermissionMode(
                        requested, 0xFFF),
                    expected, "fchmodat2 (held descriptor)");
            case ChangePosixAcl { IsDefault: false } acl:
                return new PermissionChangeStage(
                    acl, ForecastAccess(snapshot, acl, acceptSetIdClear),
                    "setxattr (held descriptor)");
            // An empty entry list means removing the default ACL, and ForecastDefaults then shows
            // the defaults as absent.
            case ChangePosixAcl { IsDefault: true } acl:
                return new PermissionChangeStage(
                    acl, ForecastDefaults(snapshot, acl),
                    acl.Entries.IsEmpty
                        ? "removexattr default ACL (held descriptor)"
                        : "setxattr default ACL (held descriptor)");
            // Only a modification time without a creation time, within the writable year range, is
            // accepted. The forecast stores it in UTC with no creation time.
            case ChangePermissionTimes { Modified: { } modified,
                Created: null } when CanWriteModifiedTime(modified):
                return new PermissionChangeStage(change, snapshot with {
                    Times = snapshot.Times with {
                        Value = new PermissionTimesValue(
                            modified.ToUniversalTime(), null) } },
                    "utimensat (held descriptor)");
            default:
                throw new NotSupportedException(
                    "This component is unavailable for the reviewed " +
                    "Linux object.");
        }
    }

    /// <summary>
    /// Takes ownership of the inspection's lease. If anything fails after the transfer, the lease
    /// is disposed and the exception rethrown. On success the lease belongs to the returned
    /// ReviewedPermissionTarget.
    /// </summary>
    private static (ReviewedPermissionTarget Target,
        PermissionSnapshot ExpectedAfter) BindPreparedTarget(
        PermissionInspection inspection, ItemRef source,
        PermissionSnapshot expected,
        ImmutableArray<ReviewedPermissionComponent> components,
        PermissionRevision startingRevision, CancellationToken ct,
        bool editDefaults = false, LinuxGroupAuthority? groupAuthority = null,
        bool reviewProtection = false)
    {
        var current = inspection.Snapshot;
        var binding = current.Binding!;
        var sections = startingRevision.Sections;
        // This is computed before the lease transfer, so unreadable expected sections throw while
        // the inspection still holds the lease.
        var expectedRevision = RequireRevision(expected, sections);
        // A second prepare from the same inspection reaches this throw, because TransferLease
        // returns null once the lease is gone.
        var lease = inspection.TransferLease<LinuxBoundPermission>() ??
            throw new InvalidOperationException(
                "This Linux permission binding has already been released.");
        try
        {
            if (editDefaults && !lease.DefaultWritesEnabled)
            {
                throw new NotSupportedException(
                    "The Linux default ACL writer has not been qualified " +
                    "for release.");
            }

            if (groupAuthority is not null)
            {
                lease.AdmitGroupReview(groupAuthority);
            }

            if (reviewProtection)
            {
                lease.AdmitProtectionReview(ct);
            }

            // Rereads the current state through the lease. A different binding or starting
            // revision means the object changed since inspection, so a conflict is raised rather
            // than applying forecasts built on stale state.
            var checkedSnapshot = lease.CheckCurrent(sections, ct);
            if (binding != checkedSnapshot.Binding ||
                startingRevision != RequireRevision(checkedSnapshot, sections))
            {
                throw new PermissionBindingConflictException(
                    "The current state changed since inspection.");
            }

            return (new ReviewedPermissionTarget(source, current.Subject, binding,
                components, expectedRevision, lease, null), expected);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The bounds are inclusive and apply to the UTC year. For example, 1969-12-31T23:00-02:00 is
    /// 1970-01-01T01:00Z and passes, but 1969-12-31T23:00Z fails.
    /// </summary>
    internal static bool CanWriteModifiedTime(DateTimeOffset modified)
    {
        var year = modified.UtcDateTime.Year;
        return year >= 1970 && year <= 2445;
    }

    /// <summary>
    /// With ACLs disabled only owner, group and mode are tracked; otherwise Access is added, and
    /// Defaults is added for directories.
    /// </summary>
    private static PermissionSections SecuritySections(
        PermissionBinding binding) =>
        binding.PosixAclDisabled
            ? PermissionSections.Owner | PermissionSections.Group |
                PermissionSections.Mode
            : (binding.Identity.Kind == PermissionObjectKind.Directory
                ? PermissionSections.Owner | PermissionSections.Group |
                    PermissionSections.Mode | PermissionSections.Access |
                    PermissionSections.Defaults
                : PermissionSections.Owner | PermissionSections.Group |
                    PermissionSections.Mode | PermissionSections.Access);

    /// <summary>
    /// Off Linux the binding is treated as null, and a null ReadOnly is not false, so the result is
    /// false. Otherwise the object needs a writable supported mount, a link count within uint
    /// range, a file or directory identity and the no-follow link policy.
    /// </summary>
    private static bool IsWritableObject(PermissionSnapshot snapshot)
    {
        var binding = OperatingSystem.IsLinux() ? snapshot.Binding : null;
        return binding?.ReadOnly == false &&
            binding.LinkCount is > 0 and <= uint.MaxValue &&
            binding.Identity?.Kind is PermissionObjectKind.File
                or PermissionObjectKind.Directory &&
            SupportsMount(binding.FileSystem, additionalFileSystems: true) &&
            snapshot.Subject.LinkPolicy == PermissionLinkPolicy.NoFollow;
    }

    /// <summary>
    /// The owner id string is compared with the effective uid formatted invariantly; a missing
    /// owner value gives false.
    /// </summary>
    private static bool IsEffectiveOwner(PermissionSnapshot snapshot) =>
        snapshot.Owner.Value is { } value && value.Id == GetEffectiveUid().ToString(
            CultureInfo.InvariantCulture);

    private static PermissionRevision RequireRevision(
        PermissionSnapshot snapshot, PermissionSections sections) =>
        PermissionRevision.Read(snapshot, sections) is { } revision
            ? revision
            : throw new NotSupportedException(
                "The reviewed change depends on security or time " +
                "information that could not be read.");

    /// <summary>
    /// ValidateKnownAcl runs first, so an unreadable or unsupported ACL blocks the change. When an
    /// access ACL is present, it is rebuilt with LinuxPermissionAcl.WithMode so that it matches the
    /// projected mode.
    /// </summary>
    private static PermissionSnapshot ForecastMode(
        PermissionSnapshot snapshot, ChangePermissionMode change,
        bool acceptSetIdClear, out ushort requested,
        bool? mayRetainSetGroupId = null)
    {
        ValidateKnownAcl(snapshot);
        var expectedMode = ProjectMode(snapshot, change, acceptSetIdClear,
            out requested, mayRetainSetGroupId);
        var access = snapshot.Access;
        if (access.Value?.Acl is PosixAcl acl)
        {
            access = access with {
                Value = new PermissionAclValue(LinuxPermissionAcl.WithMode(
                    acl, expectedMode, snapshot.Subject.Authority.Id)) };
        }

        return snapshot with {
            Mode = snapshot.Mode with { Value = expectedMode },
            Access = access
        };
    }

    /// <summary>
    /// Only the touched bits come from the change. For example, original 0x5ED with touched 0x1FF
    /// and bits 0x1A4 gives 0x400 | 0x1A4 = 0x5A4. An unchanged result returns early and skips
    /// every set-ID check.
    /// </summary>
    private static ushort ProjectMode(
        PermissionSnapshot snapshot, ChangePermissionMode change,
        bool acceptSetIdClear, out ushort requested,
        bool? mayRetainSetGroupId = null)
    {
        var original = snapshot.Mode.Value!.Value;
        requested = (ushort)(
            original & ~change.TouchedBits |
            change.Bits & change.TouchedBits);
        return requested == original
            ? original
            : ForecastSetId(snapshot, requested, change.TouchedBits,
                acceptSetIdClear, mayRetainSetGroupId);
    }

    /// <summary>
    /// Encodes the entries and derives the mode from the ACL. A three-entry ACL is recorded as
    /// absent, leaving the mode alone to carry those permissions.
    /// </summary>
    private static PermissionSnapshot ForecastAccess(
        PermissionSnapshot snapshot, ChangePosixAcl change,
        bool acceptSetIdClear, bool? mayRetainSetGroupId = null)
    {
        if (snapshot.Binding?.PosixAclDisabled == true)
        {
            throw new NotSupportedException(
                "This filesystem has POSIX ACLs disabled.");
        }

        ValidateKnownAcl(snapshot);
        var mode = snapshot.Mode.Value!.Value;
        var acl = LinuxPermissionAcl.Encode(
            change.Entries, snapshot.Subject.Authority.Id);
        var projected = LinuxPermissionAcl.ProjectMode(acl, mode);
        var forecast = snapshot with {
            Mode = snapshot.Mode with { Value = projected },
            Access = acl.Entries.Length == 3
                ? snapshot.Access with {
                    Status = PermissionReadStatus.Absent, Value = null }
                : snapshot.Access with {
                    Status = PermissionReadStatus.Present,
                    Value = new PermissionAclValue(acl) }
        };
        var sections = PermissionSections.Mode | PermissionSections.Access;
        // Set-ID forecasting runs only when the mode or access revision actually changes. It
        // passes zero touched bits, so a kernel clear of set-group-ID is forecast rather than
        // refused.
        if (RequireRevision(forecast, sections) !=
            RequireRevision(snapshot, sections))
        {
            forecast = forecast with {
                Mode = snapshot.Mode with {
                    Value = ForecastSetId(snapshot, projected, 0,
                        acceptSetIdClear, mayRetainSetGroupId) } };
        }

        return forecast;
    }

    /// <summary>
    /// Default ACLs require a directory whose current defaults are absent or a parsed POSIX ACL. An
    /// uninitialized entry array is rejected, unlike an empty one, which means removal.
    /// </summary>
    private static PermissionSnapshot ForecastDefaults(
        PermissionSnapshot snapshot, ChangePosixAcl change)
    {
        if (snapshot.Binding?.PosixAclDisabled == true)
        {
            throw new NotSupportedException(
                "This filesystem has POSIX ACLs disabled.");
        }

        ValidateKnownAcl(snapshot);
        if (snapshot.Binding?.Identity.Kind != PermissionObjectKind.Directory ||
            (snapshot.Defaults.Status != PermissionReadStatus.Absent &&
                snapshot.Defaults.Value?.Acl is not PosixAcl))
        {
            throw new NotSupportedException(
                "The selected directory's current default ACL could " +
                "not be established.");
        }

        if (change.Entries.IsDefault)
        {
            throw new InvalidDataException(
                "A default ACL edit requires a supplied rule list.");
        }
        if (change.Entries.IsEmpty)
        {
            return snapshot with {
                Defaults = snapshot.Defaults with {
                    Status = PermissionReadStatus.Absent, Value = null } };
        }

        var acl = LinuxPermissionAcl.Encode(
            change.Entries, snapshot.Subject.Authority.Id);
        return snapshot with {
            Defaults = snapshot.Defaults with {
                Status = PermissionReadStatus.Present,
                Value = new PermissionAclValue(acl) } };
    }

    /// <summary>
    /// With ACLs disabled under the plain mode model, there is nothing to check. Otherwise the
    /// access ACL must have been read as present or absent, a present one must be a parsed POSIX
    /// ACL, and an opaque default ACL also blocks.
    /// </summary>
    private static void ValidateKnownAcl(PermissionSnapshot snapshot)
    {
        if (snapshot.Binding?.PosixAclDisabled == true &&
            snapshot.Model == PermissionModel.UnixMode)
        {
            return;
        }
        if (snapshot.Access.Status
            is not (PermissionReadStatus.Present or PermissionReadStatus.Absent))
        {
            throw new NotSupportedException(
                "This change depends on the access ACL, and LanteZo could " +
                "not read it.");
        }
        if ((snapshot.Access.Status != PermissionReadStatus.Absent &&
                snapshot.Access.Value?.Acl is not PosixAcl) ||
            snapshot.Defaults.Value?.Acl is OpaquePermissionAcl)
        {
            throw new NotSupportedException(
                "This change depends on a POSIX ACL with unsupported rules.");
        }
    }

    /// <summary>
    /// Suppose the request 0x5A4 asks for set-group-ID but the caller may not keep it. If the
    /// change touched 0x400 it throws; otherwise the forecast becomes 0x1A4. Then, with a current
    /// mode of 0x5ED, the dropped 0x400 requires acceptClear or an exception.
    /// </summary>
    private static ushort ForecastSetId(PermissionSnapshot snapshot,
        ushort requested, ushort touched, bool acceptClear,
        bool? mayRetainSetGroupId = null)
    {
        if ((requested & 0x400) != 0)
        {
            var retainsSetGroup= mayRetainSetGroupId ??
                MayRetainSetGroupId(snapshot);
            if (!retainsSetGroup)
            {
                if ((touched & 0x400) != 0)
                {
                    throw new UnauthorizedAccessException(
                        "The kernel would clear the requested set-group-ID " +
                        "bit for this user.");
                }

                requested &= unchecked((ushort)~0x400);
            }
        }

        if (!acceptClear &&
            (snapshot.Mode.Value!.Value & 0xC00 &
                ~requested) != 0)
        {
            throw new InvalidOperationException(
                "Review and accept clearing the existing set-ID bits " +
                "before applying.");
        }

        return requested;
    }

    [LibraryImport("libc", EntryPoint = "getgroups", SetLastError = true)]
    private static unsafe partial int GetGroups(int count, uint* groups);

    [LibraryImport("libc", EntryPoint = "capget", SetLastError = true)]
    private static unsafe partial int CapGet(int* header,
        uint* capabilities);

    /// <summary>
    /// Requires all flag bits to be known and the writable set to equal what ObserveProtection
    /// reports for an editable object, and requires ModeReviewRefusal to return null.
    /// </summary>
    internal static bool CanEditProtection(PermissionSnapshot snapshot) =>
        snapshot.Flags.Value is { KnownBits: uint.MaxValue,
                WritableBits: 0x30 } &&
            ModeReviewRefusal(snapshot) == null;

    /// <summary>
    /// Whether a chmod by this thread keeps set-group-ID on the object: the kernel clears it unless
    /// the caller belongs to the object's group or holds CAP_FSETID (bit 4).
    /// </summary>
    private static unsafe bool MayRetainSetGroupId(PermissionSnapshot snapshot)
    {
        // NumberStyles.None accepts only plain digits, so a signed, padded or missing group id
        // yields false.
        if (!uint.TryParse(snapshot.Group.Value?.Id, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var group))
            return false;
        if (GetEffectiveGid() == group) return true;
        // A zero count asks getgroups for the number of supplementary groups. The second call
        // fills the buffer, and its returned count is checked again in case it failed or shrank.
        var count = GetGroups(0, null);
        if (count > 0)
        {
            var groups = new uint[count];
            fixed (uint* buffer = groups)
                count = GetGroups(count, buffer);
            if (count > 0 && groups.AsSpan(0, count).Contains(group)) return true;
        }
        // A failing capget counts as lacking the capability; otherwise bit 4 of the first returned
        // word decides.
        int* header = stackalloc int[2] { 0x20080522, 0 };
        uint* capabilities = stackalloc uint[6];
        return CapGet(header, capabilities) == 0 && (capabilities[0] & (1u << 4)) != 0;
    }

    /// <summary>
    /// The same capget query as MayRetainSetGroupId, but it tests bit 9, which the refusal in
    /// ObserveProtection names as CAP_LINUX_IMMUTABLE.
    /// </summary>
    private static unsafe bool HasImmutableCapability()
    {
        int* header = stackalloc int[2] { 0x20080522, 0 };
        uint* capabilities = stackalloc uint[6];
        return CapGet(header, capabilities) == 0 &&
            (capabilities[0] & (1u << 9)) != 0;
    }

    /// <summary>
    /// Opens a readable descriptor through the pinned proc entry and throws Stale if its stamp
    /// differs from the held inode. Setting data to null before returning means the finally block
    /// disposes it only on failure.
    /// </summary>
    private static SafeFileHandle OpenFlagHandle(SafeFileHandle proc,
        string pid, SafeFileHandle pin, Stamp stamp, CancellationToken ct)
    {
        SafeFileHandle? data = null;
        try
        {
            WithProcPin(proc, pid, pin, stamp, ct, entry =>
            {
                // O_RDONLY | O_NONBLOCK | O_CLOEXEC
                data = OpenHandle(null, entry, 0x80800);
                if (ReadStamp(data, "", false) != stamp)
                {
                    throw new ReadFailure(PermissionReadStatus.Stale,
                        "The readable descriptor did not match the " +
                        "held inode.");
                }
            });

            var value = data;
            data = null;
            return value;
        }
        finally
        {
            data?.Dispose();
        }
    }

    /// <summary>
    /// Uses the held descriptor when one is given; otherwise it opens one and disposes it here. The
    /// flags, masked by the stamp's known protection bits, must equal the stamp's protection, or
    /// Stale is thrown.
    /// </summary>
    private static PermissionObservation<PermissionFlagsValue> ObserveProtection(
        PermissionBinding? binding, SafeFileHandle proc, string pid,
        SafeFileHandle pin, Stamp stamp, SafeFileHandle? held,
        bool writesEnabled, DateTimeOffset now, CancellationToken ct)
    {
        try
        {
            using var owned = held is null
                ? OpenFlagHandle(proc, pid, pin, stamp, ct) : null;
            var flags = ReadInodeFlags(held ?? owned!);
            if ((flags & stamp.KnownProtection) != stamp.Protection)
            {
                throw new ReadFailure(PermissionReadStatus.Stale,
                    "The inode protection changed while it was being " +
                    "inspected.");
            }

            var capable = HasImmutableCapability();
            var editable = capable && writesEnabled &&
                binding is { FileSystem: "ext4", ReadOnly: false,
                    Identity.Kind: PermissionObjectKind.File
                        or PermissionObjectKind.Directory };
            // Editing also requires a valid owner in the stamp and a non-zero effective uid equal
            // to that owner, so root is never offered editing here.
            editable = editable && (stamp.Valid & Uid) != 0 &&
                GetEffectiveUid() is var user && user != 0 &&
                user == stamp.User;
            // Without the capability the message names it; with the capability, any other failed
            // condition gets the route message.
            var refusal = editable ? null : capable
                ? "Protection editing is unavailable on this permissions route."
                : "Changing immutable or append-only requires CAP_LINUX_IMMUTABLE.";
            return new PermissionObservation<PermissionFlagsValue>(
                PermissionReadStatus.Present, FlagSource, now,
                new PermissionFlagsValue(flags,
                    0xffffffff, editable ? 0x30U : 0), refusal);
        }
        catch (ReadFailure d)
        {
            // When the stamp recorded protection bits and the failure is neither Stale nor
            // Conflict, the stamp's partial bits are reported as present with nothing writable,
            // and the error is kept.
            if (stamp.KnownProtection != 0 &&
                d.Status is not (PermissionReadStatus.Stale
                    or PermissionReadStatus.Conflict))
            {
                return new PermissionObservation<PermissionFlagsValue>(
                    PermissionReadStatus.Present, Source, now,
                    new PermissionFlagsValue(stamp.Protection,
                        stamp.KnownProtection, 0),
                    "Full inode flags require a readable descriptor and " +
                    "filesystem ioctl support.", d.Error);
            }

            return new PermissionObservation<PermissionFlagsValue>(d.Status,
                FlagSource, now, null, d.Message, d.Error);
        }
    }

    /// <summary>
    /// A non-zero ioctl result becomes a Failure carrying the last P/Invoke error.
    /// </summary>
    private static unsafe uint ReadInodeFlags(SafeFileHandle file)
    {
        uint flags = 0;
        if (InodeFlagIoctl(file, GetInodeFlags, &flags) != 0)
        {
            throw Failure("Read inode flags",
                Marshal.GetLastPInvokeError(), false);
        }

        return flags;
    }

    /// <summary>
    /// Unread flags count as zero, so missing flag data does not block a change here.
    /// </summary>
    internal static void RequireUnprotected(PermissionSnapshot snapshot)
    {
        if ((snapshot.Flags.Value.GetValueOrDefault().Bits &
            (ImmutableInode | AppendOnlyInode)) != 0)
        {
            throw new UnauthorizedAccessException(ClearProtectionFirst);
        }
    }

    /// <summary>
    /// A protection change tracks the security sections and Flags, adds FileCapabilities when
    /// assigning a principal, and adds Times when the draft includes a time change.
    /// </summary>
    internal static PermissionSections ProtectionChangeSections(
        PermissionSnapshot snapshot, PermissionDraft draft)
    {
        var sections = SecuritySections(snapshot.Binding!) |
            PermissionSections.Flags;
        if (draft.Changes.Any(change =>
            change is AssignPermissionPrincipal))
        {
            sections |= PermissionSections.FileCapabilities;
        }
        if (draft.Changes.Any(change =>
            change is ChangePermissionTimes))
        {
            sections |= PermissionSections.Times;
        }

        return sections;
    }
}
