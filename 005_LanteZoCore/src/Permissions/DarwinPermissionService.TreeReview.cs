/*
 * Walks a permission tree on Darwin depth first, turning each entry into a prepared target and a
 * review row. Visit inspects an entry and either refuses it (for the root) or counts and skips it
 * (for a member) when it cannot be bound, carries protection flags or fails the mode check. It
 * then re-reads the entry through its parent folder to confirm it is the same object. Each folder
 * is held open as a TreeDirectory in the ancestry, so its members are opened and listed through
 * its handle. The last ancestor supplies the ACL that an inherited member receives. The builder
 * keeps shared state across the walk: the set of visited folders, the entries list, the prepared
 * map, the template and the counters.
 */
using System.Collections.Immutable;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

internal sealed partial class DarwinPermissionService
{
    private sealed partial class TreeReviewBuilder
    {
        /// <summary>
        /// Every inspection asks for owner, group, mode, ACL and flags, and RequireRevision asks
        /// for the same set.
        /// </summary>
        private const PermissionSections TreeSections = PermissionSections.Owner | PermissionSections.Group
            | PermissionSections.Mode | PermissionSections.Access | PermissionSections.Flags;

        /// <summary>
        /// Binds one tree entry, records it under its parent and, for a folder, captures its
        /// members through the folder held open. A root that cannot take part refuses the whole
        /// review; a member that cannot is counted and left out. In an inherited-ACL tree the root
        /// is the retained source and each member takes the ACL its folder's projected ACL passes
        /// down.
        /// </summary>
        internal void Visit(ItemRef item, PermissionSubject subject, ImmutableArray<TreeDirectory> ancestry, int parentIndex)
        {
            ct.ThrowIfCancellationRequested();
            // A negative parent index marks the root, the only entry whose problems abort the
            // whole review.
            var root = parentIndex < 0;
            using var inspection = service.Inspect(subject, TreeSections, ct);
            var snapshot = inspection.Snapshot;
            if (snapshot.Binding is not { } binding)
            {
                if (root) throw new NotSupportedException(snapshot.BindingProblem ?? "The selected item could not be bound.");
                inaccessible++;
                return;
            }
            // Flags that could not be read are treated like a set protection bit, so such an entry
            // is never prepared. The mask is taken as given.
            if (snapshot.Flags.Value is not { } flags || (flags.Bits & 0x408E0006ul) != 0)
            {
                if (root) throw new NotSupportedException(ActiveProtectionRefusal);
                protectedEntries++;
                return;
            }
            if (ModeRefusal(snapshot) is { } refusal)
            {
                if (root) throw new NotSupportedException(refusal);
                excluded++;
                return;
            }
            var directory = binding.Identity.Kind == PermissionObjectKind.Directory;
            // A folder reached a second time, such as through overlapping roots, aborts the
            // review. Files are not tracked in this set.
            if (directory && !visitedDirectories.Add(binding.Identity))
                throw new NotSupportedException("Normalize overlapping or conflicting roots before reviewing the tree.");
            // The limit is checked before adding, so at most TargetLimit targets are ever
            // prepared.
            if (prepared.Count >= ReviewedPermissionOperation.TargetLimit)
                throw new NotSupportedException("The tree exceeds the reviewed target limit. Review smaller batches.");

            // The entry is identified again through its parent, which is what every later check
            // of the captured path compares against.
            var parentPath = Path.GetDirectoryName(subject.RawLocator) ?? "/";
            var leaf = Path.GetFileName(subject.RawLocator);
            Entry baseline;
            Mount mount;
            // The parent handle is only needed to read the baseline entry and its mount, so it is
            // closed at once.
            using (var parent = OpenDirectory(parentPath))
            {
                baseline = ReadEntry(parent, leaf);
                mount = ReadMount(parent);
            }
            // The object read through the parent must be the one the inspection bound; otherwise
            // the path changed between the two reads.
            if (baseline.Object != binding.Identity.Object)
                throw new PermissionBindingConflictException("A captured member changed during capture.");

            // A missing ACL is taken as an empty one with a zero header, so projection always has
            // a current ACL to start from.
            var current = snapshot.Access.Value?.Acl as DarwinAcl ?? new DarwinAcl(0, [], [.. DarwinPermissionAcl.Header(0, 0)]);
            ReviewedPermissionTarget target;
            PermissionSnapshot expected;
            DarwinAcl projected = current;
            // There are three ways to prepare an entry: a plain mode change, the root of an
            // inherited-ACL tree, or a member that takes its folder's projected ACL.
            if (!inheritance)
            {
                var mode = snapshot.Mode.Value!.Value;
                // Without exact execute, execute bits are added only to folders and to files that
                // already have one.
                var applied = !exactExecute && !directory && (mode & 0x49) == 0
                    ? change with { Bits = (ushort)(change.Bits & ~0x49) } : change;
                (target, expected) = PrepareTarget(inspection, item, new PermissionDraft(PermissionScope.Objects, [applied]),
                    acceptSetIdClear, ct);
            }
            else if (root)
            {
                // The root keeps its current revision and gets no components. Its target becomes
                // the template that the tree's members are prepared against.
                var revision = RequireRevision(snapshot, TreeSections);
                (target, expected) = BindTarget(inspection, item, revision, snapshot, [], ct);
                template = new ReviewedPermissionTreeSource(target.Subject, target.Binding!, revision, target.Mutation);
            }
            else
            {
                (target, expected) = PrepareInheritedAclTarget(inspection, item, ancestry[^1].ProjectedAcl, current, directory, reset, ct);
                // The ACL this member will end up with is what its own members inherit. If the
                // expected snapshot has no Darwin ACL, the current one stands.
                projected = expected.Access.Value?.Acl as DarwinAcl ?? current;
            }

            TreeDirectory? folder = null;
            try
            {
                if (directory)
                {
                    // The top folder is opened by its path. Any folder below it is opened by leaf
                    // name under its parent's held handle, so it is resolved through a parent that
                    // was already confirmed.
                    var handle = ancestry.IsEmpty
                        ? OpenDirectory(subject.RawLocator)
                        : OpenTreeDirectory(ancestry[^1].Handle, leaf);
                    // The new handle must name the bound object. No TreeDirectory owns the handle
                    // yet, so it is closed here before the conflict is thrown.
                    if (ReadEntry(handle, null).Object != binding.Identity.Object)
                    {
                        handle.Dispose();
                        throw new PermissionBindingConflictException("A captured folder changed during capture.");
                    }
                    folder = new TreeDirectory(target.Subject, target.Binding!, baseline, RequireRevision(snapshot, TreeSections), handle, projected);
                }
                // The mutation is wrapped with the baseline, mount, ancestry and held folder;
                // folder stays null for a file.
                target = target with
                {
                    Mutation = new TreeMutation(target.Mutation, target.Subject, target.Binding!, baseline, mount, ancestry, folder!),
                };
            }
            catch
            {
                // On failure the held folder and the mutation are disposed, so no handle outlives
                // the failed visit.
                folder?.Dispose();
                target.Mutation.Dispose();
                throw;
            }
            // The template was built from the unwrapped mutation, so for the root it is switched
            // to the wrapped one.
            if (template is not null && root)
                template = template with { Mutation = target.Mutation };

            // The index this entry takes becomes the parent index that its members receive.
            var index = entries.Count;
            // Only the first component is recorded. With none, the entry records the current
            // revision and an empty draft.
            var component = target.Components.IsEmpty ? null : target.Components[0];
            entries.Add(new PermissionTreeEntry(parentIndex, ancestry.Length, target.Subject, target.Binding!,
                component?.Before ?? RequireRevision(snapshot, TreeSections),
                new PermissionDraft(scope, component is null ? [] : [component.Change])));
            // Rows are keyed by raw locator, so a repeated locator replaces the earlier row. The
            // before and after Darwin ACLs are kept only in an inherited-ACL review.
            prepared[target.Subject.RawLocator] = (target, new PermissionTreeRow(target.Subject, snapshot.Mode.Value!.Value,
                expected.Mode.Value!.Value, binding.LinkCount, new PosixAcl([], []))
            {
                DarwinBefore = inheritance ? current : null,
                DarwinAfter = inheritance ? projected : null,
            });
            // A file has no members, so the walk ends here for it.
            if (folder is null) return;

            // Members are listed once through the held folder, then each is visited below it.
            var collector = new ChildCollector
            {
                folder = folder,
                pin = new InspectionPin(folder.Handle, subject.RawLocator, ".", baseline.Object,
                    ReadMount(folder.Handle), ReadMount(folder.Handle), ReadEntry(folder.Handle, null), null),
                children = [],
                handle = folder.Handle,
                review = this,
            };
            // Every name is collected through the held handle before any child is visited. Each
            // child is then visited with this folder added to the ancestry and this entry's index
            // as its parent, so recursion depth equals tree depth.
            Archives.Unix.UnixArchiveNative.EnumerateSelectionNames(folder.Handle, collector.AddChild, ct);
            var below = ancestry.Add(folder);
            foreach (var (childItem, childSubject) in collector.children)
                Visit(childItem, childSubject, below, index);
        }
    }
}
