/*
 * Checks a stream of discovered permission-tree entries in one pass and keeps an immutable,
 * size-bounded list of distinct objects. Capture requires each entry's parent index to point at an
 * earlier discovered entry, and checks the entry's depth, locator, kind and captured sections. It
 * also requires each non-root entry to sit one level directly under its parent on the same
 * authority, mount instance and volume. A later name for an object already kept must be a file
 * whose binding, preimage, scope and changes all match the first name; it is then counted as an
 * alias and dropped, and any other repeat rejects the whole tree. Parent indexes are remapped from
 * discovery order to kept order, and the caller's counters are stored alongside and exposed
 * through Summary.
 */
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Collections.Immutable;
using System;
using System.Threading;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;

namespace LanteZo.Core.Permissions;

/// <summary>Immutable discovery result safe to capture from an untrusted filesystem snapshot.</summary>
internal sealed class PermissionTreeManifest
{
    /// <summary>
    /// Counts every discovered entry, aliases included, because the check uses the discovery map's
    /// length; it also caps each counter the caller passes in.
    /// </summary>
    internal const int EntryLimit = 100_000;
    /// <summary>
    /// A 64 MiB budget (64 × 2^20) for the estimated size of all discovered entries, aliases
    /// included, since bytes are added before the alias check.
    /// </summary>
    internal const long ByteLimit = 64L << 20;
    internal ImmutableArray<PermissionTreeEntry> Entries { get; }
    internal int InaccessibleBranches { get; }
    internal int ExcludedEntries { get; }
    internal int AliasCount { get; }
    internal int RootCount { get; }
    /// <summary>Gets the number of protected entries.</summary>
    internal int ProtectedEntries { get; }
    /// <summary>
    /// Built anew on each read from the stored counts.
    /// </summary>
    internal PermissionTreeSummary Summary =>
        new(RootCount, InaccessibleBranches, ExcludedEntries, AliasCount, ProtectedEntries);
    private PermissionTreeManifest(ImmutableArray<PermissionTreeEntry> entries, int inaccessible, int aliases, int excluded, int protectedEntries)
    {
        Entries = entries;
        InaccessibleBranches = inaccessible;
        ExcludedEntries = excluded;
        AliasCount = aliases;
        ProtectedEntries = protectedEntries;
        // Counted over kept entries only, so a dropped alias of a root adds nothing.
        RootCount = entries.Count(entry => entry.ParentIndex == -1);
    }

    /// <summary>Captures one untrusted bounded discovery snapshot without trusting enumerator order or private object types.</summary>
    internal static PermissionTreeManifest Capture(IEnumerable<PermissionTreeEntry> discovery,
        int inaccessibleBranches, CancellationToken cancellation, int excludedEntries = 0, int protectedEntries = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(inaccessibleBranches);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(inaccessibleBranches, EntryLimit);
        ArgumentOutOfRangeException.ThrowIfNegative(excludedEntries);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(excludedEntries, EntryLimit);
        ArgumentOutOfRangeException.ThrowIfNegative(protectedEntries);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(protectedEntries, EntryLimit);
        var entries = ImmutableArray.CreateBuilder<PermissionTreeEntry>();
        // One slot per discovered entry holding its kept index, or -1 for an alias; its Count is
        // the number seen so far, which drives both the entry limit and the parent range check.
        var discoveryToEntry = new List<int>();
        // Maps an object's authority and identity to the kept index of its first name.
        var identities = new Dictionary<(PermissionAuthority Authority, FileIdentity Object), int>();
        var aliasCount = 0;
        var bytes = 0L;
        foreach (var discovered in discovery)
        {
            cancellation.ThrowIfCancellationRequested();
            // Checked before the entry is handled, so the 100,001st entry throws.
            if (discoveryToEntry.Count >= EntryLimit)
                throw new NotSupportedException(
                    "The tree exceeds the review entry limit. Review the scope in smaller batches.");
            // A parent index must be -1 or lower than the current count, so ancestry can never
            // point forward or at itself; visit-only entries must be directories with no changes
            // and a default preimage, and every other entry must have captured at least one
            // section.
            if (discovered.ParentIndex < -1 || discovered.ParentIndex >= discoveryToEntry.Count
                || discovered.Depth < 0 || discovered.Depth >= 256 || discovered.Subject.RawLocator is null
                || discovered.Subject.RawLocator.Length is <= 0 or > 32_767
                || !Path.IsPathFullyQualified(discovered.Subject.RawLocator)
                || discovered.Binding.Identity.Kind is not (PermissionObjectKind.File or PermissionObjectKind.Directory or PermissionObjectKind.Symlink)
                || !PermissionSnapshots.Matches(discovered.Subject, discovered.Binding.Identity)
                || discovered.Draft.Changes.IsDefault
                || discovered.VisitOnly && (discovered.Binding.Identity.Kind != PermissionObjectKind.Directory
                    || !discovered.Draft.Changes.IsEmpty || discovered.Before != default)
                || !discovered.VisitOnly && discovered.Before.Sections == PermissionSections.None
                || discovered.Draft.Scope is not (PermissionScope.TreeRoot or PermissionScope.TreeDescendant))
                throw new ArgumentException(
                    "The tree contains an entry without bounded ancestry, identity or reviewed section evidence.",
                    nameof(discovery));
            // Translates the discovery-order parent into a kept index.
            var parent = discovered.ParentIndex < 0 ? -1 : discoveryToEntry[discovered.ParentIndex];
            // An alias's slot holds -1, so an entry naming it as parent lands here.
            if (discovered.ParentIndex >= 0 && parent < 0)
                throw new ArgumentException("A file alias cannot be the parent of another entry.", nameof(discovery));
            // Roots must be at depth 0; any other entry must pass BelongsTo against its kept
            // parent.
            if (parent < 0 ? discovered.Depth != 0 : !BelongsTo(entries[parent], discovered))
                throw new ArgumentException("The tree crosses a mount, authority or invalid parent boundary.",
                    nameof(discovery));
            // Validate the complete discovery snapshot but retain only unique object evidence.
            bytes += 512L + 2L * (discovered.Subject.RawLocator.Length + discovered.Subject.DisplayPath.Length +
                discovered.Binding.MountRoot.Length + discovered.Binding.Identity.MountInstance.Length +
                discovered.Binding.Identity.Authority.Id.Length);
            foreach (var change in discovered.Draft.Changes)
                bytes += ReviewedPermissionOperation.ChangeBytes(change);
            // Checked after each entry's bytes are added, so the entry that crosses the limit is
            // the one that throws.
            if (bytes > ByteLimit)
                throw new NotSupportedException(
                    "The tree exceeds the review byte limit. Review the scope in smaller batches.");
            var identity = (discovered.Binding.Identity.Authority, discovered.Binding.Identity.Object);
            // TryAdd records the index this entry will take if it is kept.
            if (!identities.TryAdd(identity, entries.Count))
            {
                // The first name is authoritative. Another name reaching the same object
                // must have the same binding, preimage, scope and changes.
                var earlier = entries[identities[identity]];
                // Compares by content, so equal Darwin ACL bytes in separate arrays still match.
                var sameChanges = SameChanges(discovered.Draft.Changes, earlier.Draft.Changes);
                // Applies only when both lists are exactly one Darwin ACL change that differ.
                if (!sameChanges
                    && discovered.Draft.Changes is [ApplyDarwinAcl]
                    && earlier.Draft.Changes is [ApplyDarwinAcl])
                    // Report differing Darwin ACLs on hard-link names specifically.
                    throw new ArgumentException(
                        "The captured hard-link names require different inherited ACLs.", nameof(discovery));
                // Any other mismatch, or a second name for a directory or symlink, rejects the
                // tree.
                if (discovered.Binding.Identity.Kind != PermissionObjectKind.File
                    || discovered.Binding != earlier.Binding || discovered.Before != earlier.Before
                    || discovered.Draft.Scope != earlier.Draft.Scope || !sameChanges)
                    throw new ArgumentException(
                        "Normalize overlapping or conflicting roots before reviewing the tree.", nameof(discovery));
                // The alias is counted but not kept; its -1 slot stops later entries from using it
                // as a parent.
                ++aliasCount;
                discoveryToEntry.Add(-1);
                continue;
            }
            discoveryToEntry.Add(entries.Count);
            // Retain the entry with its parent remapped to retained coordinates.
            entries.Add(discovered with {ParentIndex = parent});
        }
        // The first name of an object is always kept, so this happens only when discovery is
        // empty.
        if (entries.Count == 0)
            throw new ArgumentException("The tree has no reviewed objects.", nameof(discovery));
        return new PermissionTreeManifest(entries.ToImmutable(), inaccessibleBranches, aliasCount, excludedEntries,
            protectedEntries);
    }

    /// <summary>Compares two change lists, Darwin ACL changes by content.</summary>
    private static bool SameChanges(ImmutableArray<PermissionDelta> first, ImmutableArray<PermissionDelta> second) =>
        first.Length == second.Length && first.Zip(second).All(pair =>
            pair.First is ApplyDarwinAcl left && pair.Second is ApplyDarwinAcl right
                ? left.Remove == right.Remove && left.FileSecurity.AsSpan().SequenceEqual(right.FileSecurity.AsSpan())
                : pair.First == pair.Second);

    /// <summary>Prevents a reused mount path from being mistaken for a descendant across an authority boundary.</summary>
    private static bool BelongsTo(PermissionTreeEntry parent, PermissionTreeEntry child)
    {
        var pi = parent.Binding.Identity;
        var ci = child.Binding.Identity;
        var object_ = ci.Object;
        // Example: parent "/a/b/" and child "/a/b/c" give a directory name of "/a/b", which equals
        // the trimmed parent path; depth must also grow by exactly one, and the parent must be a
        // directory or symlink.
        return pi.Kind is PermissionObjectKind.Directory or PermissionObjectKind.Symlink &&
            child.Depth == parent.Depth + 1 && ci.Authority == pi.Authority &&
            ci.MountInstance == pi.MountInstance && object_.VolumeSerial == pi.Object.VolumeSerial &&
            Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(child.Subject.RawLocator)) ==
                Path.TrimEndingDirectorySeparator(parent.Subject.RawLocator);
    }
}
