using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Formats.Asn1;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Collections.Immutable;
using System.Threading.Channels;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Permissions;

internal sealed partial class DarwinPermissionService : IPermissionService
{
    // Darwin returns an acl_t for libc's independent layout. Parse its definition
    // and copy only validated values; the library release is the only native free.
    [LibraryImport("libc", EntryPoint = "acl_free")]
    private static partial int ReleaseAcl(IntPtr acl);

    [LibraryImport("libc", EntryPoint = "filesec_free")]
    private static partial void FreeFileSecurity(IntPtr security);

    [LibraryImport("libc", EntryPoint = "getuid")]
    private static partial uint RealUser();

    [LibraryImport("libc", EntryPoint = "getgid")]
    private static partial uint RealGroup();

    [LibraryImport("libc", EntryPoint = "geteuid")]
    private static partial uint EffectiveUser();

    [LibraryImport("libc", EntryPoint = "getegid")]
    private static partial uint EffectiveGroup();

    // Decision capability while holding the selected object's descriptor and
    // carrying its constructed ACL plus owner and mode. accessx_np is excluded
    // because its arrays are read before enforcement. AT_EACCESS is also not a
    // qualified Admitted policy. It does not follow magiclinks.
    internal bool CanCheckAccess(PermissionSnapshot snapshot) =>
        _qualifyAccessChecks && snapshot.Subject.LinkPolicy == PermissionLinkPolicy.NoFollow &&
        snapshot.Binding?.Identity?.Kind is PermissionObjectKind.Regular or PermissionObjectKind.Directory &&
        snapshot.Flags.Value is { } flags && (flags.Bits & 0x40000000UL) == 0;

    [LibraryImport("libc", EntryPoint = "faccessat")]
    internal static unsafe partial int CheckAccessAt(
        nint parent,
        byte* name,
        int mode,
        int flags);

    [LibraryImport("libc", EntryPoint = "acl_copy_int_native")]
    internal static unsafe partial nint AclFromNative(void* bytes);

    [LibraryImport("libc", EntryPoint = "acl_copy_ext_native")]
    internal static unsafe partial nint AclToNative(
        void* bytes,
        nint acl,
        nint size);

    [LibraryImport("libc", EntryPoint = "acl_get_entry")]
    internal static unsafe partial int GetAclEntry(nint acl, int index, nint* entry);

    [LibraryImport("libc", EntryPoint = "acl_create_entry_np")]
    internal static unsafe partial int CreateAclEntry(nint* acl, nint* entry, int index);

    [LibraryImport("libc", EntryPoint = "acl_set_fd_np")]
    internal static partial int SetDescriptorAcl(nint handle, nint acl, int type);

    [LibraryImport("libc", EntryPoint = "filesec_init")]
    internal static partial nint CreateFileSecurity();

    [LibraryImport("libc", EntryPoint = "fchmodx_np")]
    internal static partial int ChangeModeExtended(nint handle, nint security);

    [LibraryImport("libc", EntryPoint = "open")]
    internal static unsafe partial int OpenPath(byte* name, int flags);

    // Darwin packs each requested non-empty common and file block in libc's
    // fixed order. Volume data is one statfs structure. Extended security needs
    // an independently checked getxattr result. These APIs do not restamp the
    // descriptor's access or change timestamps. This cannot request the active
    // immutable, append-only, dataless, or cloned indicators. Re-review if data
    // layout, timestamp behavior, unreported attributes, or a required flag
    // becomes unavailable.
    [LibraryImport("libc", EntryPoint = "getattrlistat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial int GetAttributesAt(
        Microsoft.Win32.SafeHandles.SafeFileHandle parent,
        string name,
        AttrList* attributes,
        byte* data,
        nuint length,
        nuint options);

    [LibraryImport("libc", EntryPoint = "fgetattrlist")]
    private static unsafe partial int GetDescriptorAttributes(
        nint handle,
        AttrList* attributes,
        byte* data,
        nuint length,
        nuint options);

    [LibraryImport("libc", EntryPoint = "fstatfs")]
    internal static unsafe partial int GetDescriptorVolume(nint handle, byte* data);

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static unsafe partial int OpenAt(Microsoft.Win32.SafeHandles.SafeFileHandle parent, string name, int flags);

    [LibraryImport("libc", EntryPoint = "fchmod")]
    internal static partial int ChangeDescriptorMode(nint handle, ushort mode);

    // fsetattrlist's context is common, volume, then file. FSOPT_NOFOLLOW_ANY
    // applies only to checked parent/name. Darwin returns Modifiers for value
    // masks and Unchanged only when every requested mask is empty. Other
    // volume, mount, and dataless-domain controls remain excluded. This cannot
    // stamp creation or change time. Re-review before adding ownership or
    // file-flag controls, retained descriptor-relative writes, or reporting
    // timestamps as independently stamped on these policies. The header does
    // not define this audited Darwin 26 version range.
    [LibraryImport("libc", EntryPoint = "fsetattrlist")]
    private static unsafe partial int SetDescriptorAttributes(
        nint handle,
        AttrList* attributes,
        void* data,
        nuint length,
        uint options);

    [LibraryImport("libc", EntryPoint = "fchown")]
    internal static partial int ChangeDescriptorOwner(nint handle, uint owner, uint group);

    [LibraryImport("libc", EntryPoint = "fchownat")]
    internal static unsafe partial int ChangeOwnerAt(
        nint handle,
        byte* name,
        uint owner,
        uint group,
        int flags);

    [LibraryImport("libc", EntryPoint = "getgroups")]
    internal static unsafe partial int GetGroups(int count, uint* groups);

    [LibraryImport("libc", EntryPoint = "fchmodat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static unsafe partial int ChangeModeAt(
        Microsoft.Win32.SafeHandles.SafeFileHandle parent,
        string name,
        ushort mode,
        int flags);

    // After checked validation, Darwin can commit a nonempty attrlist_ref_t
    // beyond length before returning an error. Recover its exact
    // attributionset_t and behavior from Darwin 26 setattrlist.c. If that
    // reference, later body, or required valid bit cannot be proved, route to
    // descriptor-confirmed reading instead of guessing. Re-review for a later
    // source version or a protocol failure with an unmodified result.
    [LibraryImport("libc", EntryPoint = "setattrlistat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial int SetAttributesAt(
        Microsoft.Win32.SafeHandles.SafeFileHandle parent,
        string name,
        AttrList* attributes,
        void* data,
        nuint length,
        uint options);

    [LibraryImport("libc", EntryPoint = "fcntl")]
    internal static partial int Control(nint handle, int command);

    [LibraryImport("libc", EntryPoint = "fsync")]
    internal static partial int Synchronize(nint handle);

    [LibraryImport("libc", EntryPoint = "kqueue")]
    internal static partial int CreateQueue();

    [LibraryImport("libc", EntryPoint = "fcntl")]
    internal static partial int ControlWithArguments(
        nint handle,
        int command,
        long argument2,
        long argument3,
        long argument4,
        long argument5,
        long argument6,
        long argument7,
        long flags);

    [LibraryImport("libc", EntryPoint = "kevent")]
    private static unsafe partial int WaitForEvents(
        nint queue,
        VnodeEvent* changes,
        int changeCount,
        VnodeEvent* events,
        int eventCount,
        Timespec* timeout);

    [LibraryImport("libc", EntryPoint = "fchflags")]
    internal static partial int ChangeDescriptorFlags(nint handle, uint flags);

    private const uint MountNoExecute = 0x00000004;
    private const uint MountNoSetId = 0x00000008;
    private const int AtEffectiveAccess = 0x0010;
    private const int CheckRead = 4, CheckWrite = 2, CheckExecute = 1, CheckDelete = 4096;
    private const int ExtendedAclType = 0x00000100;
    private const int FileSecurityAclProperty = 5;
    private const int FirstAclEntry = 0; private const int NextAclEntry = -1;
    private const string Source = "Darwin getattrlistat";
    // This v1 projection does not negotiate Darwin's other vvp_attr layout.
    private const int SearchNoFollow = unchecked((int)0x61100000);
    private const nuint NoFollow = (nuint)1;
    private const uint Returned = 0x80000000;
    private const uint ExtendedSecurity = 0x00400000; // vol_capabilities[0]
    private const uint Metadata = 0x02078e0e;
    private const uint AclIdentity = 0x0200080c;
    private const uint LinkCount = 0x00000001;
    private const uint DataLength = 0x00000200;
    private const int HeaderSize = 24;
    private const uint MountLocal = 0x00001000;
    private const uint MountReadOnly = 0x00000001;
    private const uint VolumeCapabilities = 0x00020000;
    private const uint VolumeInfo = 0x80000000;
    private const uint ExtendedSecurityCapability = 0x00000400;
    private const int SearchDirectory = unchecked((int)0x40100000);
    private const int ExecuteFile = unchecked((int)0x40000000);
    private const int NoFollowCloseOnExec = unchecked((int)0x01000100);
    // Darwin 26 audited acl.h bits. This iteration doesn't present special bits.
    private const uint GenericRead = 0x1000000, GenericWrite = 0x800000, GenericExecute = 0x400000, GenericAll = 0x200000;
    private const uint ReadData = 0x02, WriteData = 0x04, ExecuteRight = 0x08, InheritOnly = 0x100;
    // Independent copies keep an admitted syscall unable to grant more than review.
    internal const string HeldDescriptorReviewNotice =
        "LanteZo keeps the selected object open. If its name changes during the call, the result identifies the original object.";

    private const ushort AccessBits = 0x1ff;
    private const ushort StickyBit = 0x200;
    /// <summary>
    /// Passing (uid_t)-1 to chown leaves that id unchanged.
    /// </summary>
    private const uint PreserveOwner = uint.MaxValue;
    internal const PermissionSections AccessChangeSections =
        PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode |
        PermissionSections.Access | PermissionSections.Flags;
    /// <summary>
    /// These are the access bits plus sticky, set-group-id and set-user-id.
    /// </summary>
    private const ushort PermissionBits = 0xfff;
    private const ushort SetGroupId = 0x400;
    /// <summary>
    /// Set-user-id and set-group-id together, 0x800 | 0x400.
    /// </summary>
    private const ushort SetId = 0xC00;
    // UF_HIDDEN is the Finder bit in common-attr bit 15 (FSOPT_ATTR_CMN_EXTENDED).
    private const uint FinderHidden = 0x00008000;
    // The optional atime bit is not returned; creation and modification require
    // a descriptor stamp. Record these exclusions before widening the claim.
    private const uint CreateTime = 0x00000200;
    private const uint ModifyTime = 0x00000400;
    // setattrlistat: do not follow a symlink in the path. Safe-syscalls resolves
    // beneath the opened parent; this does not constrain a parallel xnu caller.
    private const int AtNoFollowAny = 0x00000800;
    private const uint FsNoFollowAny = 0x00000800;
    private const PermissionSections WriteSecuritySections =
        PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode |
        PermissionSections.Access | PermissionSections.Flags;
    internal const string ParentRelativeReviewNotice =
        "Another process running as you or root can replace the entry during a call. A replacement restored before verification may go unreported.";
    // setattrlistat rejects this unsafe ignore-ownership mount with ENOTSUP.
    private const uint MountIgnoreOwnership = 0x00200000;
    private const ushort GroupOrOtherWrite = 0x12;
    private const uint AddFile = 0x04;
    private const uint AddDirectory = 0x20;
    private const uint DeleteChild = 0x40;
    private const uint WriteSecurity = 0x1000;
    private const uint ChangeOwner = 0x2000;
    private const uint GenericWriteOrAll = 0x00a00000;
    private const uint EntryChangeRights = AddFile | AddDirectory | WriteSecurity | ChangeOwner;

    internal static Func<string, int>? FlushFaultForTests; // test-only

    // Darwin Foundation and the 26.3.1 SDK do not give UF_IMMUTABLE or
    // UF_APPEND a public symbolic binding. Use the audited values here.
    // No-executable and nonrecursive flags are not settable by LanteZo.
    internal const uint UserLocked = 0x00000002;
    internal const uint UserAppendOnly = 0x00000004;
    internal const uint UserProtection = UserLocked | UserAppendOnly;
    internal const uint SystemImmutable = 0x00020000;
    internal const uint SystemAppendOnly = 0x00040000;
    internal const uint SystemProtection = SystemImmutable | SystemAppendOnly;
    private const string ActiveProtectionRefusal =
        "Review clearing the active file protection before changing other permissions or metadata.";
    // A preview opens additional entries, sorts only bounded listings, retains
    // descriptors, and falls back to a copied detached frozen view. Budget
    // publication, verification passes, and every normally copied entry before
    // choosing a limit.
    internal const int ModeTreeTargetLimit = 24;
    private const int ModeTreeListingLimit = 4096;
    // These mount-status bits respectively identify a firmlinked path and an
    // entry parentage test can't prove without descent.
    private const uint FirmlinkFlag = 0x00800000;
    private const uint RestrictedFlag = 0x00080000;
    private const uint TreeProtection = UserProtection | SystemProtection |
        RestrictedFlag; // 0x000e0006

    /// <summary>
    /// Order is real user, real group, effective user, effective group.
    /// </summary>
    private static (uint, uint, uint, uint) ReadAccessIds() =>
        (RealUser(), RealGroup(), EffectiveUser(), EffectiveGroup());

    internal static PermissionChangePlan PreviewAccessChanges(
        PermissionSnapshot original,
        PermissionDraft draft,
        DarwinGroupAuthority? authority = null)
    {
        // Refusals from the snapshot come before the draft is checked, so an unsupported object is
        // reported whatever the draft holds.
        if (ModeRefusal(original) is { } refusal) throw new NotSupportedException(refusal);
        // Only last-wins motions the projection models completely.
        if (draft.Scope != PermissionScope.TargetOnly || draft.Changes.IsDefaultOrEmpty ||
            draft.Changes.Length > 4 ||
            draft.Changes.Select(change => change.Section).Distinct().Count() != draft.Changes.Length ||
            draft.Changes.Any(change => change is not (AssignPermissionPrincipal { IsOwner: false } or
                DarwinAclDelta or ChangePermissionMode { Bits: <= PermissionBits, TouchedBits: <= PermissionBits } or
                ChangePermissionFlags)))
            throw new NotSupportedException("Review the original Darwin ACL, group, mode and file protection.");
        var assignment = draft.Changes.OfType<AssignPermissionPrincipal>().SingleOrDefault();
        var acl = draft.Changes.OfType<DarwinAclDelta>().SingleOrDefault();
        var mode = draft.Changes.OfType<ChangePermissionMode>().SingleOrDefault();
        // ReviewGroup yields the retained and the incoming group. The group counts as changed only
        // when they differ, and activeGroup stays the retained one until the group stage is added.
        var (retained, active) = assignment is null ? (0u, 0u) : ReviewGroup(original, assignment, authority);
        bool groupChanged = retained != active;
        var activeGroup = retained;
        ushort oldMode = original.Mode.Value!.Value;
        // Defaulted mode bits are the target-object mode.
        ushort modeWithGroup = mode is null ? oldMode :
            (ushort)((oldMode & ~mode.TouchedBits) | (mode.Bits & mode.TouchedBits));
        // On a group change, set-id bits survive only where the draft sets them itself. Old 0o2755
        // with no mode change targets 0o755.
        if (groupChanged)
            modeWithGroup = (ushort)((modeWithGroup & ~SetId) |
                                     ((mode?.Bits ?? 0) & (mode?.TouchedBits ?? 0) & SetId));
        // Each stage projects from the previous stage's result, so the stages build a chain and
        // the plan ends on the last projection.
        var expected = original;
        var stages = ImmutableArray.CreateBuilder<PermissionChangeStage>();
        // Explicitly requesting set-id bits together with a new group needs consent from the
        // start.
        bool needsConsent = groupChanged && (modeWithGroup & SetId) != 0;
        bool descriptor = original.Binding.DarwinRoute == DarwinBindingRoute.Descriptor;
        // Only the checked-parent route for a directory is limited in when it may open access.
        bool markDirectory = !descriptor && original.Binding.Identity.Kind == PermissionObjectKind.Directory;
        var ordered = OrderDarwinChanges(original, draft.Changes);
        // Failures before retention don't change the reviewed original.
        foreach (var flags in ordered.OfType<ChangePermissionFlags>()
                     .Where(flags => flags.Bits == 0 && flags.TouchedBits != FinderHidden))
            FlagStep(flags);
        AclDirection? clearing = null;
        // An ACL delta counts only if it changes the access revision. A delta that projects to the
        // same ACL leaves clearing null.
        if (acl is not null && RequireRevision(expected, AccessChangeSections) !=
                RequireRevision(ProjectAcl(expected, acl, false).Item1, AccessChangeSections))
            clearing = Direction(original.Access.Value?.Acl as DarwinAcl, acl);
        // These are access bits the target drops, plus set-id bits when the group is kept. Old
        // 0o755 with target 0o711 removes 0o044.
        int removedMode = oldMode & ~modeWithGroup & (AccessBits | (groupChanged ? 0 : SetId));
        // This interim mode only removes bits, apart from the target's sticky bit. Old 0o755 with
        // target 0o775 keeps 0o755, so group write is added only by the final mode stage.
        var grantMode = (ushort)((oldMode & ~removedMode) | (modeWithGroup & StickyBit));
        if (groupChanged && clearing == AclDirection.Mixed)
        {
            // Group and other both narrow to the bits they share. 0o754 becomes 0o744, so while a
            // mixed ACL change and a new group are pending, no interim mode gives the group more
            // than other.
            ushort otherDirect = (ushort)(((grantMode >> 3) & grantMode) & 0x7);
            grantMode &= unchecked((ushort)~0x3F);
            grantMode |= (ushort)(otherDirect << 3 | otherDirect);
        }
        // An interim mode that differs from the old one carries no set-id bits across a group
        // change.
        if (groupChanged && grantMode != oldMode) grantMode &= unchecked((ushort)~SetId);
        if (groupChanged || clearing is not null)
            ModeStep(grantMode);
        // A restricting ACL change is taken up here, ahead of the group change. Granting and mixed
        // changes follow the group change.
        if (clearing == AclDirection.Restricts)
            AclStep(acl!);
        if (groupChanged)
        {
            var assignmentRef = assignment!;
            var afterGroup = expected with
            {
                Group = expected.Group with { Value = assignment!.Principal },
                Mode = expected.Mode with { Value = (ushort)(expected.Mode.Value!.Value & ~SetId) }
            };
            AddStage(assignmentRef, afterGroup, descriptor
                ? "fchown group (retained descriptor)" : "fchownat group (checked parent and name)");
            activeGroup = active;
        }
        // grants is false only for a checked-parent directory whose granting ACL would open it.
        // That ACL change then waits until after the final mode stage, so it is the last write.
        var grants = !markDirectory || clearing != AclDirection.Grants ||
                     !OpensDirectory(ProjectAcl(expected, acl!, false).Item1);
        if (grants && clearing is AclDirection.Grants or AclDirection.Mixed) AclStep(acl!);
        if (groupChanged || clearing != null)
        {
            var beforeMode = expected.Mode.Value!.Value;
            ushort setBits = (ushort)(beforeMode & SetId);
            // This interim mode keeps the set-id bits now projected, and the target mode follows.
            // If the two are equal, ModeStep adds only one stage.
            ModeStep((ushort)((modeWithGroup & ~SetId) | setBits));
            // An ACL change together with set-id bits that the old mode lacked also needs consent.
            needsConsent |= clearing != null && (modeWithGroup & SetId & ~oldMode) != 0;
        }
        ModeStep(modeWithGroup);
        if (!grants) AclStep(acl!);
        foreach (var flags in ordered.OfType<ChangePermissionFlags>()
                     .Where(flags => flags.Bits != 0 || flags.TouchedBits == FinderHidden))
            FlagStep(flags);
        // On the checked-parent route, a directory may be left group- or other-writable, or
        // failing ACL admission, only by the final stage.
        if (markDirectory && stages.Take(stages.Count - 1)
                .Any(stage => OpensDirectory(stage.Expected)))
            throw new NotSupportedException(
                "This checked-parent review must open directory access in its last write. Review the directory grants separately.");
        void ModeStep(ushort bits)
        {
            // A mode equal to the projected one adds no stage.
            if (bits == expected.Mode.Value) return;
            var change = new ChangePermissionMode(bits, PermissionBits);
            // The projection uses the group in effect at this point, retained before the group
            // stage and incoming after it.
            AddStage(change, ProjectMode(expected, change, true,
                    assignment is null ? default(bool?) : authority!.Includes(activeGroup)),
                descriptor ? "fchmod (retained descriptor)" : "fchmodat (checked parent and name)");
        }
        void AclStep(DarwinAclDelta change) =>
            AddStage(change, ProjectAcl(expected, change).Item1, DescribeAclCall(change, descriptor));
        void FlagStep(ChangePermissionFlags change)
        {
            var next = PreviewFlags(expected, change);
            if (next.Flags.Value != expected.Flags.Value)
                AddStage(change, next, DescribeFlagCall(change, descriptor));
        }
        void AddStage(PermissionDelta change, PermissionSnapshot projected, string call)
        {
            // Any stage that drops a set-id bit present before it makes the plan need consent.
            needsConsent |= (expected.Mode.Value!.Value & SetId & ~projected.Mode.Value!.Value) != 0;
            stages.Add(new PermissionChangeStage(change, projected, call));
            expected = projected;
        }
        return new PermissionChangePlan(expected, stages.ToImmutable(), needsConsent);
    }

    /// <summary>
    /// A removal without a replacement grants when the removed entry was a deny and restricts
    /// otherwise. Removing the whole ACL restricts when every entry is an allow, including an ACL
    /// with no entries. It grants when every entry is a deny, and is mixed otherwise.
    /// </summary>
    private static AclDirection Direction(DarwinAcl? baseline, DarwinAclDelta delta) =>
        delta switch
        {
            AddDarwinAce add => add.Entry.Kind == DarwinAceKind.Deny ? AclDirection.Restricts : AclDirection.Grants,
            ChangeDarwinAce { Replacement: { } after } change => Direction(change.Expected, after),
            ChangeDarwinAce change => change.Expected.Kind == DarwinAceKind.Deny ? AclDirection.Grants : AclDirection.Restricts,
            RemoveDarwinAcl when baseline!.Entries.All(entry => entry.Kind == DarwinAceKind.Allow) => AclDirection.Restricts,
            RemoveDarwinAcl when baseline!.Entries.All(entry => entry.Kind == DarwinAceKind.Deny) => AclDirection.Grants,
            _ => AclDirection.Mixed,
        };

    // The result must not grant beyond the replacement.
    private static AclDirection Direction(DarwinAce before, DarwinAce after)
    {
        // Differences in the low four flag bits are ignored. Any other flag, principal, or mixed
        // add-and-remove change is Mixed, because it can both widen and narrow access.
        if (before.Kind != after.Kind) return after.Kind == DarwinAceKind.Deny ? AclDirection.Restricts : AclDirection.Grants;
        if (before.Principal != after.Principal || ((before.Flags ^ after.Flags) & ~0xfu) != 0) return AclDirection.Mixed;
        uint removed = before.Rights & ~after.Rights, added = after.Rights & ~before.Rights;
        if (removed != 0 && added != 0) return AclDirection.Mixed;
        // Adding rights to an allow, or removing them from a deny, grants. The reverse restricts.
        // A deny whose rights stay equal also counts as Grants.
        return (added != 0) == (after.Kind == DarwinAceKind.Allow) ? AclDirection.Grants : AclDirection.Restricts;
    }

    /// <summary>
    /// True when the mode has group or other write (0o022) or the ACL fails directory admission for
    /// the effective user.
    /// </summary>
    private static bool OpensDirectory(PermissionSnapshot snapshot)
    {
        if ((snapshot.Mode.Value!.Value & GroupOrOtherWrite) != 0) return true;
        try { AdmitDirectoryAcl(snapshot.Access, false, EffectiveUser(), snapshot.Subject.Authority.Id); }
        catch (NotSupportedException) { return true; }
        return false;
    }

    // Replay holds more consent than an empty ACL record. Its expected binding
    // can outlive a parent swap or link substitution, so ACL writes first
    // revalidate identity, parentage, and mount, then apply to the held object.
    internal static bool CanEditAcl(PermissionSnapshot snapshot) =>
        snapshot.Capabilities.Any(capability => capability is
        {
            Section: PermissionSections.Access,
            Action: PermissionAction.Change,
            Availability: PermissionAvailability.Available
        });

    internal static PermissionSnapshot PreviewAcl(PermissionSnapshot snapshot, DarwinAclDelta change) =>
        ProjectAcl(snapshot, change).Item1;

    /// <summary>
    /// verifyExchange is false only for revision comparisons during preview. The returned bytes are
    /// the replacement ACL that the snapshot was projected from.
    /// </summary>
    private static (PermissionSnapshot Snapshot, byte[] Acl) ProjectAcl(PermissionSnapshot snapshot, DarwinAclDelta change, bool verifyExchange = true)
    {
        if (!CanEditAcl(snapshot)) throw new NotSupportedException("An ACL edit requires a qualified Darwin binding.");
        // Lock or append-only flags block every ACL projection, so flag clearing has to be staged
        // before any ACL change.
        if ((snapshot.Flags.Value.GetValueOrDefault().Bits & (UserProtection | SystemProtection)) != 0)
            throw new NotSupportedException(ActiveProtectionRefusal);
        bool directory = snapshot.Binding.Identity.Kind is PermissionObjectKind.Directory
            or PermissionObjectKind.AttributeDirectory;
        var baseline = snapshot.Access.Value?.Acl as DarwinAcl;
        var replacement = DarwinPermissionAcl.Change(baseline, change, snapshot.Subject.Authority.Id, directory);
        return (ProjectAclPayload(snapshot, replacement, verifyExchange), replacement);
    }
}
