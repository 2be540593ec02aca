/*
 * Previews, orders and verifies Darwin file-flag, mode and inherited-ACL changes, and gathers a
 * bounded tree of files and directories for a reviewed permission change. PreviewProtection runs
 * each change through OrderDarwinChanges and then patches a copied snapshot. PrepareModeTree and
 * PrepareAclTree both go through PrepareTree, which checks the platform and the selection, merges
 * nested roots and hands the capture to TreeReviewBuilder under MacMaterializationPolicy. Every
 * prepared target that the finished review does not keep has its mutation disposed. VerifyTreePath
 * walks the recorded ancestry again by descriptor and throws a binding conflict if an identity,
 * mount or permission revision no longer matches.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

internal sealed partial class DarwinPermissionService : IPermissionService
{
    /// <summary>
    /// Calls fcntl with only a command argument; the caller passes the command, so this can be any
    /// fcntl request that takes no third argument.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int FullFsync(SafeFileHandle handle, int command);

    [LibraryImport("libc", EntryPoint = "fsync", SetLastError = true)]
    private static partial int Fsync(SafeFileHandle handle);

    [LibraryImport("libc", EntryPoint = "kqueue", SetLastError = true)]
    private static partial int Kqueue();

    /// <summary>
    /// fcntl is variadic, and on Arm64 Darwin variadic arguments are read from the stack. The six
    /// filler values use up the remaining argument registers so that flags lands in the first stack
    /// slot. PrepareTree refuses any architecture other than Arm64.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fcntl", SetLastError = true)]
    private static partial int SetDescriptorFlags(SafeFileHandle handle, int command, long p2, long p3, long p4, long p5, long p6, long p7, long flags);

    [LibraryImport("libc", EntryPoint = "kevent", SetLastError = true)]
    private static unsafe partial int Kevent(SafeFileHandle queue, VnodeEvent* changes, int changeCount, VnodeEvent* events, int eventCount, Timespec* timeout);

    /// <summary>
    /// Carries a read status and an optional native error number. PrepareTree turns Gone and
    /// Shadowed statuses into binding conflicts and any other status into an IOException.
    /// </summary>
    private sealed class ReadFailure(PermissionReadStatus status, string message, int? error = null) : Exception(message)
    {
        internal PermissionReadStatus Status { get; } = status;
        internal int? NativeError { get; } = error;
    }


    /// <summary>
    /// Requires both bits 2 and 4 (Finder Locked and append-only, as DescribeFlagCall names them)
    /// to be writable. A missing flags value reads as the struct default.
    /// </summary>
    internal static bool CanEditProtection(PermissionSnapshot snapshot) => (snapshot.Flags.Value.GetValueOrDefault().WritableBits & 6) == 6;

    internal static PermissionSnapshot PreviewProtection(PermissionSnapshot snapshot, ImmutableArray<PermissionDelta> changes)
    {
        // Each change is applied to the snapshot left by the one before it, so the order from
        // OrderDarwinChanges decides the previewed result.
        foreach (var change in OrderDarwinChanges(snapshot, changes))
            snapshot = change switch
            {
                ChangePermissionFlags flags => PreviewFlags(snapshot, flags),
                ChangePermissionMode mode => PreviewMode(snapshot, mode),
                _ => throw new NotSupportedException("Review a change to Darwin file protection or mode.")
            };

        return snapshot;
    }

    internal static PermissionSnapshot PreviewFlags(PermissionSnapshot snapshot, ChangePermissionFlags change)
    {
        // Refuses unknown flags, an empty touched set, any touched bit that is not both known and
        // writable, and any set bit outside the touched set.
        if (snapshot.Flags.Value is not { } current || change.TouchedBits is 0 || (change.TouchedBits & (current.KnownBits & current.WritableBits)) != change.TouchedBits || (change.Bits & ~change.TouchedBits) != 0)
            throw new NotSupportedException("Only reviewed, writable Darwin file flags can be changed.");

        return snapshot with { Flags = snapshot.Flags with { Value = current with { Bits = PatchFlags((uint)current.Bits, change) } } };
    }

    /// <summary>
    /// Keeps untouched bits and copies touched bits from the change. For current 6 with touched 2
    /// and bits 0, the result is (6 &amp; ~2) | 0 = 4.
    /// </summary>
    private static uint PatchFlags(uint current, ChangePermissionFlags change) => (current & ~(uint)change.TouchedBits) | ((uint)change.Bits & (uint)change.TouchedBits);

    private static string DescribeFlagCall(ChangePermissionFlags change, bool descriptor)
    {
        // Only an exact FinderHidden touch takes the attribute-list wording; combinations fall
        // through to the chflags wording below.
        if (change.TouchedBits is FinderHidden)
            return descriptor ? "fsetattrlist Finder Hidden (retained descriptor)" : "setattrlistat Finder Hidden (checked parent and name)";

        // A mixed set or clear across two bits is described as "set" because Bits is not zero.
        string action = change.Bits is 0 ? "clear" : "set";
        string target = change.TouchedBits switch
        {
            2 => "Finder Locked",
            4 => "append-only protection",
            _ => "Finder Locked and append-only protection"
        };
        return descriptor ? $"fchflags {action} {target} (retained descriptor)" : $"setattrlistat {action} {target} (checked parent and name)";
    }

    private static ImmutableArray<PermissionDelta> OrderDarwinChanges(PermissionSnapshot original, ImmutableArray<PermissionDelta> changes)
    {
        // SingleOrDefault throws if more than one flag change is present, so at most one flag
        // change takes part.
        var flagChange = changes.OfType<ChangePermissionFlags>().SingleOrDefault();
        // OrderBy is stable, so mode changes come first and the rest keep their given order.
        var ordinary = changes.Where(change => change is not ChangePermissionFlags).OrderBy(change => change.Section is PermissionSections.Mode ? 0 : 1).ToArray();
        uint current = (uint)original.Flags.Value!.Value.Bits;
        uint finalValue = flagChange is null ? current : (uint)PreviewFlags(original, flagChange).Flags.Value!.Value.Bits;
        // removed and added only track bits 2 and 4. For current 6 and final 0, removed is 6 and
        // added is 0.
        uint removed = current & ~finalValue & 6u;
        uint added = finalValue & ~current & 6u;
        uint finderDelta = (current ^ finalValue) & FinderHidden;

        // Mode, ACL or Finder Hidden changes are refused while any bit of 0x60006 would still be
        // set after the planned removals.
        if ((ordinary.Length is not 0 || finderDelta is not 0) && (current & ~removed & 0x60006u) is not 0)
            throw new NotSupportedException(ActiveProtectionRefusal);

        var ordered = ImmutableArray.CreateBuilder<PermissionDelta>(5);
        // Protections are cleared first so that the ordinary changes that follow can be written,
        // and they are added back last.
        if (removed is not 0)
            ordered.Add(new ChangePermissionFlags(0, removed));
        ordered.AddRange(ordinary);
        if (finderDelta is not 0)
            ordered.Add(new ChangePermissionFlags(finalValue & finderDelta, finderDelta));
        if (added is not 0)
            ordered.Add(new ChangePermissionFlags(added, added));
        // A flag change that alters nothing still comes back as a single entry, so the caller sees
        // it as given.
        if (ordered.Count is 0 && flagChange is not null)
            ordered.Add(flagChange);
        return ordered.ToImmutable();
    }

    [LibraryImport("libc", EntryPoint = "fchflags", SetLastError = true)]
    private static partial int SetProtectedFlags(SafeFileHandle handle, uint flags);

    internal bool CanEditModeTree(PermissionSnapshot snapshot) => _qualifyModeTrees && IsTreeFolder(snapshot);

    internal bool CanEditAclTree(PermissionSnapshot snapshot) => _qualifyAclTrees && IsTreeFolder(snapshot) && CanEditAcl(snapshot);

    /// <summary>
    /// A tree root must pass the mode checks, be bound as a directory and carry none of the
    /// 0x408E0006 flag bits.
    /// </summary>
    private static bool IsTreeFolder(PermissionSnapshot snapshot) => ModeRefusal(snapshot) is null && snapshot.Binding?.Identity.Kind is PermissionObjectKind.Directory && snapshot.Flags.Value is { } flags && (flags.Bits & 0x408E0006ul) is 0;

    internal PermissionTreeReview PrepareModeTree(IEnumerable<(ItemRef Item, PermissionSubject Subject)> selection, ChangePermissionMode change, bool exactExecute, bool acceptSetIdClear, CancellationToken ct, int retainedInspections = 0)
    {
        // Bits and TouchedBits must stay within the low twelve bits 0xFFF, and at least one bit
        // must be touched.
        if (change is null || change.Bits > 0xFFF || change.TouchedBits is 0 || change.TouchedBits > 0xFFF)
            throw new ArgumentException("Review at least one supported set or clear permission bit.", nameof(change));
        return PrepareTree(selection, change, exactExecute, acceptSetIdClear, false, ct, retainedInspections);
    }

    /// <summary>
    /// A null mode change makes PrepareTree treat this as an ACL inheritance tree with a single
    /// folder root.
    /// </summary>
    internal PermissionTreeReview PrepareAclTree(ItemRef folder, PermissionSubject source, bool reset, CancellationToken ct, int retainedInspections = 0) => PrepareTree([(folder, source)], null, false, false, reset, ct, retainedInspections);

    private PermissionTreeReview PrepareTree(IEnumerable<(ItemRef Item, PermissionSubject Subject)> selection, ChangePermissionMode? change, bool exactExecute, bool acceptSetIdClear, bool reset, CancellationToken ct, int retainedInspections)
    {
        bool inheritance = change is null;
        // Reset widens the scope to descendants and their children; otherwise the selected item
        // and its descendants are covered.
        var scope = reset ? PermissionScope.DescendantsAndTheirChildren : PermissionScope.SelectedAndDescendants;
        if (!OperatingSystem.IsMacOS() || RuntimeInformation.ProcessArchitecture is not Architecture.Arm64 || (inheritance ? !_qualifyAclTrees : !_qualifyModeTrees)) throw new NotSupportedException("The Darwin tree writer is unavailable on this system.");
        if (ReviewedPermissionOperation.ProcessRefusal() is { } processRefusal) throw new UnauthorizedAccessException(processRefusal);
        ArgumentOutOfRangeException.ThrowIfNegative(retainedInspections);
        // retainedInspections uses up part of the budget of 24. With 20 retained the limit is 4,
        // so a selection of five is refused, and with 24 or more every selection is refused.
        int limit = Math.Max(0, 24 - retainedInspections);
        // Taking one item past the limit detects an oversized selection without enumerating all of
        // it.
        var requested = selection.Take(limit + 1).ToArray();
        if (requested.Length is 0 || requested.Length > limit) throw new NotSupportedException("Review a smaller selection of files and directories.");
        var roots = new List<(ItemRef Item, PermissionSubject Subject)>();
        // Sorting by path length puts ancestors before descendants. Given /a (a directory) and
        // /a/b, only /a becomes a root, and exact duplicates are dropped.
        foreach (var next in requested.OrderBy(candidate => candidate.Subject.RawLocator.Length))
        {
            var subject = next.Subject;
            // The path must be local, use the exact link policy, equal the item's file-system path
            // and already be in normalized, unambiguous form.
            if (!PermissionSnapshots.IsLocal(subject) || subject.LinkPolicy is not PermissionLinkPolicy.Exact || subject.RawLocator != next.Item.FileSystemPath || !IsExactTreePath(subject.RawLocator)) throw new NotSupportedException("Reviewed trees require exact local paths with no resolved links.");
            if (!roots.Any(root => root.Subject.RawLocator == subject.RawLocator || (root.Item.Kind is EntryKind.Directory && subject.RawLocator.StartsWith(root.Subject.RawLocator + "/", StringComparison.Ordinal))))
                roots.Add(next);
        }
        var entries = new List<PermissionTreeEntry>();
        var prepared = new Dictionary<string, (ReviewedPermissionTarget, PermissionTreeRow)>(StringComparer.Ordinal);
        var visitedDirectories = new HashSet<PermissionIdentity>();
        int inaccessible = 0;
        int excluded = 0;
        int protectedEntries = 0;
        int observedNames = 0;
        ItemRef? firstRoot = null;
        ReviewedPermissionTarget? template = null;
        PermissionTreeReview? result = null;
        try
        {
            // Any refusal reason raised by the policy callback becomes a NotSupportedException.
            result = MacMaterializationPolicy.Run<PermissionTreeReview>(ct, BuildReview, (_, reason) => throw new NotSupportedException(reason));
            return result;
        }
        catch (ReadFailure e) when (e.Status is PermissionReadStatus.Gone or PermissionReadStatus.Shadowed) { throw new PermissionBindingConflictException(e.Message); }
        catch (ReadFailure e) { throw new IOException(e.Message, e); }
        finally
        {
            // On failure result is null, so every prepared mutation is disposed; on success only
            // the review's targets and the template source keep theirs.
            var disposable = result?.Operation.Targets.Select(target => target.Subject.RawLocator).ToHashSet(StringComparer.Ordinal);
            if (disposable is not null && template is not null)
                disposable.Add(template.Subject.RawLocator);
            foreach (var entry in prepared)
                if (disposable is null || !disposable.Contains(entry.Key))
                    entry.Value.Item1.Mutation.Dispose();
        }

        // Captures the whole tree under the materialization policy; the counts and the retained
        // template source come back to this method even when the capture fails.
        PermissionTreeReview BuildReview()
        {
            // The builder receives references to the shared collections, so targets prepared
            // before a failure are still visible to the finally block in PrepareTree.
            var builder = new TreeReviewBuilder
            {
                roots = roots, entries = entries, ct = ct, inheritance = inheritance, prepared = prepared, scope = scope,
                limit = limit, service = this, visitedDirectories = visitedDirectories, change = change!,
                exactExecute = exactExecute, acceptSetIdClear = acceptSetIdClear, reset = reset,
            };
            try { return builder.Build(); }
            finally
            {
                // The template resolves to the prepared target stored under the builder's template
                // locator, or to null if no such target was prepared.
                template = builder.template is { } source && prepared.TryGetValue(source.Subject.RawLocator, out var held) ? held.Item1 : null;
                inaccessible = builder.inaccessible;
                excluded = builder.excluded;
                protectedEntries = builder.protectedEntries;
                observedNames = builder.observedNames;
            }
        }
    }

    private static (ReviewedPermissionTarget, PermissionSnapshot) PrepareInheritedAclTarget(PermissionInspection inspection, ItemRef item, DarwinAcl parent, DarwinAcl child, bool directory, bool reset, CancellationToken ct)
    {
        var snapshot = inspection.Snapshot;
        if (!CanEditAcl(snapshot))
            throw new NotSupportedException("The captured child does not have a qualified ACL binding.");
        // The child ACL is derived from the parent ACL, the existing child ACL and the reset
        // choice, then projected onto the snapshot to give the after-state.
        byte[] payload = DarwinPermissionAcl.DeriveChild(parent, child, directory, reset);
        var projected = ProjectAclPayload(snapshot, payload, true);
        // Before and after revisions cover all five sections, so the component is tied to owner,
        // group, mode, access and flags together.
        var before = RequireRevision(snapshot, PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode | PermissionSections.Access | PermissionSections.Flags);
        var after = RequireRevision(projected, PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode | PermissionSections.Access | PermissionSections.Flags);
        ApplyDarwinAcl change;
        // When the projected access is absent the payload is applied as is; otherwise it is turned
        // into a native ACL, checked, and released even if the check throws.
        if (projected.Access.Status is PermissionReadStatus.Absent)
            change = new ApplyDarwinAcl(ImmutableArray.Create(payload), true);
        else
        {
            nint acl = CloneAcl(payload);
            try { change = VerifyNativeAcl(acl, payload); }
            finally { ReleaseAcl(acl); }
        }
        // The call label follows how the snapshot is bound: a retained descriptor or a checked
        // parent and name.
        string call = snapshot.Binding!.DarwinRoute is DarwinBindingRoute.Descriptor ? "acl_set_fd_np (retained descriptor)" : "setattrlistat extended security (checked parent and name)";
        return BindTarget(inspection, item, before, projected, [new ReviewedPermissionComponent(change, before, after, call)], ct, null);
    }

    /// <summary>
    /// Requires an absolute path that GetFullPath leaves unchanged, with no ambiguous Unix names
    /// and at most 256 separators.
    /// </summary>
    private static bool IsExactTreePath(string path) => !PathUtil.HasAmbiguousUnixName(path) && Path.IsPathFullyQualified(path) && Path.GetFullPath(path) == path && path.Count(character => character == '/') <= 256;

    private static SafeFileHandle OpenTreeDirectory(SafeFileHandle parent, string leaf)
    {
        // Opens the leaf relative to the parent descriptor for search without following links. A
        // negative result becomes a NativeFailure carrying errno.
        int descriptor = OpenAt(parent, leaf, SearchNoFollow);
        if (descriptor < 0)
            throw NativeFailure("Open the captured directory for search", Marshal.GetLastPInvokeError());
        return new SafeFileHandle(descriptor, true);
    }

    private static bool VerifyTreePath(PermissionSubject subject, PermissionBinding binding, Entry baseline, Mount mount, ImmutableArray<TreeDirectory> ancestry, CancellationToken ct)
    {
        bool changedDirectory = false;
        using SafeFileHandle parent = OpenDirectory(ancestry.Length is 0 ? Path.GetDirectoryName(subject.RawLocator)! : ancestry[0].Subject.RawLocator);
        SafeFileHandle current = parent;
        try
        {
            for (int i = 0; i < ancestry.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                var directory = ancestry[i];
                if (i > 0)
                    using (var previous = current)
                        current = OpenTreeDirectory(previous, Path.GetFileName(directory.Subject.RawLocator));
                var entry = ReadEntry(current, null);
                // Each ancestor must keep its identity, mount and five-section revision, and its
                // entry must read the same after the snapshot read.
                if (!SameTreeEntry(entry, directory.Entry) || ReadMount(current) != mount || RequireRevision(ReadSnapshot(directory.Subject, directory.Binding, PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode | PermissionSections.Access | PermissionSections.Flags, current, null, entry, mount), PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode | PermissionSections.Access | PermissionSections.Flags) != directory.Baseline || entry != ReadEntry(current, null))
                    throw new PermissionBindingConflictException("A captured ancestor's identity or permissions changed.");
                // A modification to an ancestor or a recorded namespace change marks the directory
                // chain as changed without failing.
                changedDirectory |= entry != directory.Entry || directory.NamespaceChanged;
            }

            ct.ThrowIfCancellationRequested();
            var leaf = Path.GetFileName(subject.RawLocator);
            Entry item;
            // A Gone read at the captured name becomes a binding conflict; any other read failure
            // propagates.
            try { item = ReadEntry(current, leaf); }
            catch (ReadFailure first) when (first.Status is PermissionReadStatus.Gone) { throw new PermissionBindingConflictException("The captured entry no longer exists at its original name."); }
            if (!SameTreeEntry(item, baseline) || item.Object != binding.Identity.Object || ReadMount(current) != mount || (item.Flags & 0x408E0006u) is not 0)
                throw new PermissionBindingConflictException("The captured member or its mounted filesystem changed.");
            // Returns true if any ancestor changed, or if the item is a directory whose
            // modification time or link count differs from its baseline.
            return changedDirectory || item is { Kind: PermissionObjectKind.Directory } && (item.Modified != baseline.Modified || item.Links != baseline.Links);
        }
        finally
        {
            // The first handle is released by its using declaration, so only a handle opened later
            // is disposed here.
            if (!ReferenceEquals(current, parent)) current.Dispose();
        }
    }

    /// <summary>
    /// Compares object, kind, file system and creation time only, so changes to contents or
    /// modification time still count as the same entry.
    /// </summary>
    private static bool SameTreeEntry(Entry current, Entry original) => current.Object == original.Object && current.Kind == original.Kind && current.FileSystem == original.FileSystem && current.Created == original.Created;
}
