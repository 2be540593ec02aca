/*
 * Supports Darwin permission review and change by checking that captured file objects, their
 * parents and mounts still match what was pinned. TreeMutation wraps an existing bound mutation
 * and re-verifies the captured ancestry before it delegates checks, applies and read-backs.
 * AccessReview probes access rights on a pinned leaf, and it compares the credential and the
 * parent before and after so that a change during probing becomes a conflict. TreeReviewBuilder
 * and ChildCollector walk directory members into a bounded review, deepest entries first.
 * CapabilityQualifier uses parent admission to decide which change capabilities are offered.
 */
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Formats.Asn1;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Permissions;

/// <summary>
/// Groups keeps its given order and any duplicates, and the methods below use it as it stands.
/// </summary>
internal sealed record DarwinGroupAuthority(uint User, uint PrimaryGroup, ImmutableArray<uint> Groups)
{
    internal bool Includes(uint group) => Groups.Contains(group);
    /// <summary>
    /// SequenceEqual compares position by position, so groups [20, 12] and [12, 20] do not match
    /// even though they hold the same ids.
    /// </summary>
    internal bool Matches(DarwinGroupAuthority other) => User == other.User &&
        PrimaryGroup == other.PrimaryGroup && Groups.AsSpan().SequenceEqual(other.Groups.AsSpan());
    /// <summary>
    /// Builds one UnixGroup principal for each group entry, duplicates included, with the id
    /// written in invariant-culture decimal (20 becomes "20") and tagged with the given authority's
    /// id.
    /// </summary>
    internal Principal[] Choices(PermissionAuthority authority) => Groups.Select(id => new Principal(
        PrincipalKind.UnixGroup, id.ToString(CultureInfo.InvariantCulture), authority.Id)).ToArray();
}
internal sealed partial class DarwinPermissionService : IPermissionService
{
    private sealed partial class TreeDirectory : IDisposable
    {
        public void Dispose()
        {
            _watch.Dispose();
            Handle.Dispose();
        }
    }
    /// <summary>
    /// Decorates another bound mutation: each check, apply and observe first re-verifies the
    /// captured tree path and folder, then delegates to _original only as the outcome allows.
    /// </summary>
    private sealed class TreeMutation : IBoundPermissionMutation
    {
        private IBoundPermissionMutation _original;
        private PermissionSubject _subject;
        private PermissionBinding _binding;
        private DarwinPermissionService.Entry _baseline;
        private DarwinPermissionService.Mount _mount;
        private ImmutableArray<TreeDirectory> _ancestry;
        private TreeDirectory _folder;
        /// <summary>
        /// Only ever set with |=, so once any verification reports a change, the flag stays true
        /// for the rest of this mutation's life and Observe keeps reporting it.
        /// </summary>
        private bool _folderChanged;
        public TreeMutation(IBoundPermissionMutation original, PermissionSubject subject, PermissionBinding binding,
            DarwinPermissionService.Entry baseline, DarwinPermissionService.Mount mount,
            ImmutableArray<TreeDirectory> ancestry, TreeDirectory folder)
        {
            this._original = original;
            _subject = subject;
            _binding = binding;
            this._baseline = baseline;
            this._mount = mount;
            this._ancestry = ancestry;
            _folder = folder;
        }

        /// <summary>
        /// A detected tree conflict is thrown rather than returned, so callers never receive a
        /// snapshot taken through a path that has moved.
        /// </summary>
        public PermissionSnapshot CheckCurrent(PermissionSections sections, CancellationToken cancellation)
        {
            var conflict = TreeConflict(cancellation);
            if (conflict != null) throw new PermissionBindingConflictException(conflict);
            return this._original.CheckCurrent(sections, cancellation);
        }
        /// <summary>
        /// On a conflict the original mutation is never invoked. The conflict text goes back inside
        /// the return value instead of being thrown.
        /// </summary>
        public PermissionMutationReturn Apply(PermissionDelta change)
        {
            var conflict = TreeConflict(CancellationToken.None);
            return conflict == null
                ? this._original.Apply(change)
                : new PermissionMutationReturn(null, false, true, conflict, false, false);
        }
        /// <summary>
        /// Only read-backs that claim SameObject are re-examined; any other verification result is
        /// passed through untouched.
        /// </summary>
        public PermissionReadBack Observe(PermissionSections sections)
        {
            var back = this._original.Observe(sections);
            if (back.Verification != PermissionVerification.SameObject) return back;
            var moved = TreeConflict(CancellationToken.None) != null;
            // With a parent-relative route the object was reached through the ancestry, so a moved
            // ancestry makes the same-object claim unverifiable and it is downgraded to
            // Unavailable.
            if (moved && _binding.DarwinRoute == DarwinBindingRoute.ParentRelative) return back with
            { Verification = PermissionVerification.Unavailable, Detail = "The captured ancestry could not be verified after the call." };
            // For other routes the object check still holds, so the result stays SameObject and
            // only gains the FolderChanged flag and an explanatory detail.
            return moved || _folderChanged
                ? back with
                {
                    FolderChanged = true,
                    Detail = "The reviewed object was verified. Its captured directory or ancestor changed. Later entries were outside the review."
                }
                : back;
        }
        /// <summary>
        /// Returns null when the tree still matches, or else a reason string. The success callback
        /// yields an empty string, which is mapped back to null, while the failure callback's
        /// reason is returned as the conflict. Read, IO, not-supported and access exceptions also
        /// become conflicts through their message, and any other exception propagates.
        /// </summary>
        private string? TreeConflict(CancellationToken cancellation)
        {
            try
            {
                var conflict = MacMaterializationPolicy.Run(cancellation, () =>
                {
                    // The non-short-circuit | evaluates both the path verification and the
                    // folder's namespace flag on every call, and either result being true marks
                    // the folder as changed.
                    _folderChanged |= DarwinPermissionService.VerifyTreePath(_subject, _binding, _baseline, _mount, _ancestry, cancellation) |
                        (_folder?.NamespaceChanged ?? false);
                    return string.Empty;
                }, (_, reason) => reason);
                return conflict.Length == 0 ? null : conflict;
            }
            catch (Exception exception) when (exception is DarwinPermissionService.ReadFailure or IOException
                or NotSupportedException or UnauthorizedAccessException) { return exception.Message; }
        }
        /// <summary>
        /// The folder is released in finally, so it is disposed even when disposing the original
        /// mutation throws; a null folder is skipped.
        /// </summary>
        public void Dispose()
        {
            try { _original.Dispose(); }
            finally { _folder?.Dispose(); }
        }
    }
    /// <summary>
    /// Struct fields are laid out sequentially in declaration order by default, so the order and
    /// widths of these fields define the struct's memory shape.
    /// </summary>
    private struct AttrList
    {
        public ushort Count;
        public ushort Reserved;
        public uint Common;
        public uint Volume;
        public uint Directory;
        public uint File;
        public uint Fork;
    }
    private struct Timespec
    {
        public long Seconds;
        public long Nanoseconds;
    }
    /// <summary>
    /// Identifier, Data and UserData use nint/nuint, so their size and the struct's total size
    /// follow the process pointer width.
    /// </summary>
    private struct VnodeEvent
    {
        public nuint Identifier;
        public short Filter;
        public ushort Flags;
        public uint Note;
        public nint Data;
        public nint UserData;
    }
    private enum AclDirection
    {
        Restricts,
        Grants,
        Mixed
    }
    /// <summary>
    /// Auto layout lets the runtime reorder these fields, so this struct only holds managed state
    /// and is not for a fixed memory layout.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct SourceState
    {
        public string authority;
        public string source;
        public DateTimeOffset now;
    }
    private sealed class AccessReview
    {
        public InspectionPin pin;
        public PermissionIdentity identity;
        public CancellationToken cancellation;
        /// <summary>
        /// Opens a watch on the pinned handle and reads "." through it as the parent, refusing when
        /// the parent carries the flag tied to the dataless message. The parent and leaf are
        /// verified, credential ids and groups are read, and the probes run. The credential, parent
        /// and watch are then checked again, so a report is only built when nothing moved during
        /// probing.
        /// </summary>
        internal unsafe DarwinAccessReport Check()
        {
            using var watch = new DirectoryWatch(this.pin.Handle, false);
            var parent = DarwinPermissionService.ReadEntry(this.pin.Handle, ".");
            if ((parent.Flags & 0x40000000u) != 0) throw new NotSupportedException(
                "This metadata would require downloading the item or resolving a dataless parent.");
            VerifyUnchanged(parent);
            var before = DarwinPermissionService.ReadAccessIds();
            // Sorting distinct ids makes the before and after comparison ignore order and repeats:
            // [20, 12, 20] becomes [12, 20].
            var beforeGroups = ImmutableArray.ToImmutableArray(
                System.Linq.Enumerable.Order(System.Linq.Enumerable.Distinct(
                DarwinPermissionService.ReadGroupIds())));
            var includeSearch = pin.Entry.Kind == PermissionObjectKind.Directory;
            var timestamp = DateTimeOffset.UtcNow;
            var checks = ImmutableArray.CreateBuilder<
                PermissionAccessCheck>(includeSearch ? 5 : 4);
            checks.Add(Probe(includeSearch ? "List names" : "Read content", 4));
            checks.Add(Probe(includeSearch ? "Add file permission" : "Write content", 2));
            checks.Add(Probe(includeSearch ? "Search known names"
                : "Execute permission", 1));
            // Mode 3 is the sum of the add probe (2) and the search probe (1), so both rights are
            // tested in one call.
            if (includeSearch) checks.Add(Probe("Add file and search together", 3));
            checks.Add(Probe("Delete this entry from its parent", 4096));
            var after = DarwinPermissionService.ReadAccessIds();
            var afterGroups = ImmutableArray.ToImmutableArray(
                System.Linq.Enumerable.Order(System.Linq.Enumerable.Distinct(
                DarwinPermissionService.ReadGroupIds())));
            // The id tuples compare by value, and the groups compare in their sorted order, so any
            // change in any id counts as a credential change.
            if (before != after || !beforeGroups.AsSpan().SequenceEqual(afterGroups.AsSpan()))
                throw new PermissionBindingConflictException(
                    "The macOS access credential changed during the check.");
            VerifyUnchanged(parent);
            if (watch.TakeChanges()) throw new PermissionBindingConflictException(
                "The original parent changed during the access check.");
            // Four mount flag bits become report booleans; the last one is true when its bit is
            // clear.
            var flags = this.pin.Mount.Flags;
            return new DarwinAccessReport(identity, timestamp, before.Item1, before.Item2,
                before.Item3, before.Item4, beforeGroups, (flags & 1u) != 0,
                (flags & 4u) != 0, (flags & 8u) != 0, (flags & 0x200000u) == 0,
                this.pin.Entry.Flags, checks.MoveToImmutable());
        }
        /// <summary>
        /// Opens the pinned directory afresh and requires all of the following to match: the
        /// parent's object identity, both handles' mount, the "." entry, and the leaf entry read
        /// through both the pinned handle and the fresh directory. A replacement of the parent,
        /// leaf or mount between steps therefore throws a conflict.
        /// </summary>
        internal void VerifyUnchanged(DarwinPermissionService.Entry parent)
        {
            cancellation.ThrowIfCancellationRequested();
            using var directory = DarwinPermissionService.OpenDirectory(
                this.pin.Directory);
            if (parent.Object != this.pin.Identity ||
                DarwinPermissionService.ReadMount(this.pin.Handle) !=
                    this.pin.ParentMount ||
                DarwinPermissionService.ReadMount(directory) != this.pin.ParentMount ||
                DarwinPermissionService.ReadEntry(directory, ".") != parent ||
                DarwinPermissionService.ReadEntry(this.pin.Handle, this.pin.Leaf) !=
                    this.pin.Entry ||
                DarwinPermissionService.ReadEntry(directory, this.pin.Leaf) !=
                    this.pin.Entry)
                throw new PermissionBindingConflictException(
                    "The original entry, parent or mount changed during the access check.");
        }
        /// <summary>
        /// Calls AccessAt on the leaf relative to the pinned handle, and a zero result means the
        /// right is present. Error 2, 20 or 62 means the entry changed and throws a conflict, while
        /// 11 throws the dataless IOException. Error 1, 13 or 30 becomes Denied, and 22, 45, 78 or
        /// 102 becomes Unsupported. Any other code becomes Failed, and the error code is kept on
        /// the check in each case.
        /// </summary>
        internal unsafe PermissionAccessCheck Probe(string right, int mode)
        {
            cancellation.ThrowIfCancellationRequested();
            if (DarwinPermissionService.AccessAt(this.pin.Handle, this.pin.Leaf, mode,
                0x0810) == 0)
                return new PermissionAccessCheck(right, PermissionReadStatus.Present, null);
            var error = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
            if (error is 2 or 20 or 62)
                throw new PermissionBindingConflictException(
                    "The original entry changed during the access check.");
            if (error == 11) throw new IOException(
                "This metadata would require downloading the item or resolving a dataless parent.", error);
            return new PermissionAccessCheck(right, error is 1 or 13 or 30
                ? PermissionReadStatus.Denied : error is 22 or 45 or 78 or 102
                ? PermissionReadStatus.Unsupported : PermissionReadStatus.Failed, error);
        }
    }
    private sealed partial class TreeReviewBuilder
    {
        public List<(ItemRef, PermissionSubject)> roots;
        public List<PermissionTreeEntry> entries;
        public int inaccessible;
        public CancellationToken ct;
        public int excluded;
        public int protectedEntries;
        public bool inheritance;
        public Dictionary<string, (ReviewedPermissionTarget, PermissionTreeRow)> prepared;
        public PermissionScope scope;
        public ReviewedPermissionTreeSource template;
        public int limit;
        public DarwinPermissionService service;
        public PermissionIdentity firstRoot;
        public HashSet<PermissionIdentity> visitedDirectories;
        public ChangePermissionMode change;
        public bool exactExecute;
        public bool acceptSetIdClear;
        public bool reset;
        /// <summary>
        /// Shared by every ChildCollector working for this review, so the name limit applies across
        /// the whole tree rather than per directory.
        /// </summary>
        public int observedNames;
        /// <summary>
        /// Visits each root with empty ancestry and parent index -1. With inheritance on, it drops
        /// parentless entries such as those roots and keeps only descendants. The rest is ordered
        /// deepest first, so depth 2 comes before depth 1, which comes before 0. OrderByDescending
        /// is stable, so entries of equal depth keep manifest order. Every manifest entry, and the
        /// template if present, must have a prepared row keyed by its raw locator.
        /// </summary>
        internal PermissionTreeReview Build()
        {
            foreach (var (root, subject) in this.roots) this.Visit(root, subject,
                ImmutableArray<TreeDirectory>.Empty, -1);
            if (this.entries.Count == 0) throw new NotSupportedException(
                "There are no eligible objects in this tree review.");
            var manifest = PermissionTreeManifest.Capture(this.entries, this.inaccessible,
                this.ct, this.excluded, this.protectedEntries);
            var ordered = manifest.Entries.Where(entry => !this.inheritance ||
                entry.ParentIndex >= 0).OrderByDescending(entry => entry.Depth).Select(
                    entry => this.prepared[entry.Subject.RawLocator]).ToArray();
            if (ordered.Length == 0) throw new NotSupportedException(
                "There are no eligible captured descendants to review.");
            return new PermissionTreeReview(new ReviewedPermissionOperation(this.scope,
                [.. ordered.Select(entry => entry.Item1)], manifest, this.template),
                [.. ordered.Select(entry => entry.Item2)])
            {
                DarwinTemplate = this.template is null ? null
                    : this.prepared[this.template.Subject.RawLocator].Item2.DarwinBefore
            };
        }
    }
    private sealed class ChildCollector
    {
        public TreeDirectory folder;
        public InspectionPin pin;
        public List<(ItemRef, PermissionSubject)> children;
        public SafeFileHandle handle;
        public TreeReviewBuilder review;
        /// <summary>
        /// Each listed name moves through filters. An unusable path, a failed stat or a read
        /// failure counts as inaccessible. A non-regular, non-directory, linked or foreign-device
        /// item, or one on another file system or with the excluded flag bits, counts as excluded.
        /// Survivors are added as NoFollow subjects whose identity uses the folder's mount
        /// instance.
        /// </summary>
        internal unsafe void AddChild(string name, ulong inode)
        {
            // The prefix increment counts every name, skipped or not, so the 4096th name is
            // allowed and the 4097th throws.
            if (++review.observedNames > 4096)
                throw new NotSupportedException(
                    "The tree exceeds the directory entry review limit. Review smaller batches.");
            if (name == null || !DarwinPermissionService.IsExactTreePath(
                Path.Join(folder.Subject.RawLocator, name)))
            {
                review.inaccessible++; return;
            }
            var status = UnixFiles.StatChild(this.handle, name);
            if (status is not { } child)
            {
                review.inaccessible++; return;
            }
            if ((child.IsRegular == false && child.IsDirectory == false) ||
                child.IsLink || child.Device != this.pin.Entry.Object.VolumeSerial)
            {
                ++review.excluded;
                return;
            }
            Entry entry;
            try
            {
                entry = DarwinPermissionService.ReadEntry(this.handle, name);
            }
            catch (Exception exception) when (exception is DarwinPermissionService.ReadFailure or
                IOException { HResult: 11 })
            {
                review.inaccessible++; return;
            }
            if (entry.FileSystem != this.pin.Mount.Id ||
                (entry.Flags & 0x40800000u) != 0)
            {
                review.excluded++; return;
            }
            // The entry read by name must agree with both the inode from the listing and the
            // identity from the stat, so a swap between those three reads aborts the capture
            // instead of recording a mixed object.
            if (entry.Inode != inode || entry.Object != child.Identity)
                throw new PermissionBindingConflictException(
                    "A directory member changed during capture.");
            var childRef = new ItemRef(Location.FileSystem(folder.Subject.RawLocator), name,
                entry.Kind == PermissionObjectKind.Directory ? EntryKind.Directory : EntryKind.File,
                -1, 0);
            this.children.Add((childRef, new PermissionSubject(childRef.Parent, childRef.FileSystemPath, childRef.FileSystemPath,
                folder.Subject.Authority, entry.Kind, PermissionLinkPolicy.NoFollow,
                new PermissionIdentity(entry.Object, folder.Binding.Identity.MountInstance, entry.Kind, folder.Subject.Authority))));
        }
    }
    [StructLayout(LayoutKind.Auto)]
    private struct GroupChangeState
    {
        public PermissionSnapshot expected;
        public AssignPermissionPrincipal assignment;
        public DarwinGroupAuthority authority;
        public uint activeGroup;
        public bool descriptor;
        public bool needsConsent;
        public ImmutableArray<PermissionChangeStage>.Builder stages;
    }
    private sealed class CapabilityQualifier
    {
        public string refusal;
        public DarwinPermissionService service;
        public Entry entry;
        public PermissionSnapshot snapshot;
        public SafeFileHandle parent;
        public FileIdentity parentIdentity;
        public Mount mount;
        public DarwinBindingRoute route;
        /// <summary>
        /// Only Change capabilities still marked NotQualified are adjusted; anything else is
        /// returned as is. Mode, flags and times depend only on refusal. Access also needs the
        /// descriptor-write switch, either clear entry bits 6 or the protection-write switch, and
        /// an ACL of at most 128 entries. An ACL with 129 entries stays NotQualified, and a missing
        /// or non-Darwin ACL passes that check. Group needs its switch and no refusal.
        /// </summary>
        internal PermissionCapability Qualify(PermissionCapability capability)
        {
            if (capability.Action != PermissionAction.Change ||
                capability.Availability != PermissionAvailability.NotQualified) return capability;
            if (capability.Section is PermissionSections.Mode or PermissionSections.Flags
                or PermissionSections.Times) return capability with
            { Availability = refusal == null ? PermissionAvailability.Available : PermissionAvailability.Unavailable, Reason = refusal };
            if (capability.Section == PermissionSections.Access &&
                this.service._qualifyDescriptorWrites && refusal == null &&
                ((entry.Flags & 6u) == 0 || this.service._qualifyProtectionWrites) &&
                snapshot.Access.Value?.Acl is not DarwinAcl { Entries.Length: > 128 })
                return capability with { Availability = PermissionAvailability.Available, Reason = null };
            if (capability.Section == PermissionSections.Group &&
                this.service._qualifyGroupWrites && refusal == null)
                return capability with { Availability = PermissionAvailability.Available, Reason = null };
            return capability;
        }
        /// <summary>
        /// Qualify reads refusal, so its outcome depends on whether this ran first. The route is
        /// switched to ParentRelative only after both the parent and the entry are admitted. On a
        /// caught failure the message becomes the refusal and the route is left unchanged.
        /// </summary>
        internal void AdmitParent()
        {
            try
            {
                DarwinPermissionService.ReadAdmittedParent(this.parent, this.parentIdentity,
                    this.mount, DarwinPermissionService.EffectiveUser(), this.snapshot.Subject.Authority.Id);
                DarwinPermissionService.AdmitEntry(this.snapshot, this.entry,
                    DarwinPermissionService.EffectiveUser(), null, false);
                this.route = DarwinBindingRoute.ParentRelative;
                this.refusal = null;
            }
            catch (Exception exception) when (exception is IOException or DarwinPermissionService.ReadFailure
                or NotSupportedException or UnauthorizedAccessException)
            {
                this.refusal = exception.Message;
            }
        }
    }
}
