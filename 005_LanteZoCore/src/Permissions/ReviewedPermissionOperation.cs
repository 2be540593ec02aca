/*
 * Validates a batch of reviewed permission targets in the constructor before it takes ownership of
 * their retained Mutation handles, then controls who releases those handles. The constructor first
 * checks the scope against the tree arguments, then target distinctness and whether the batch is
 * local or server-path. It hands scope-specific rules to ValidatePropagation,
 * ValidateWindowsAccessTree, ValidateTreeSource and MatchesTreeEntry. Finally it checks each
 * target's locator, evidence digests and components while summing a byte allowance from
 * ChangeBytes. Ownership then moves through one state field: TransferToJob must precede
 * ReleaseFromJob, and Dispose closes only bindings that were never transferred.
 */
namespace LanteZo.Core.Permissions;

using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

/// <summary>A closed, transferable authority package for reviewed sibling edits or one exact reviewed tree traversal.</summary>
internal sealed class ReviewedPermissionOperation : IDisposable
{
    /// <summary>
    /// Upper bounds on targets per batch, components per target and characters per locator.
    /// </summary>
    internal const int TargetLimit = 128, ComponentLimit = 16, LocatorLimit = 32767;
    /// <summary>
    /// The exact section set a Windows DACL review must capture, required of native propagation
    /// components and of an NTFS tree source revision.
    /// </summary>
    private const PermissionSections WindowsDiscretionary = PermissionSections.Owner | PermissionSections.Group
        | PermissionSections.Access | PermissionSections.Inheritance;

    /// <summary>
    /// Changed only through Interlocked.CompareExchange: 0 means the bindings are owned here, 1
    /// means they were transferred to a job, and 2 means they were released. No transition leaves
    /// 2, so CloseBindings runs at most once.
    /// </summary>
    private int _state;

    internal PermissionScope Scope { get; }
    internal ImmutableArray<ReviewedPermissionTarget> Targets { get; }
    internal PermissionTreeManifest? Tree { get; }
    internal ReviewedPermissionTreeSource? TreeSource { get; }

    /// <summary>
    /// Reads only the first target, which is enough because the constructor rejects batches that
    /// mix server-path and local targets.
    /// </summary>
    internal bool UsesServerPath => Targets[0].ServerPath is not null;

    internal ReviewedPermissionOperation(
        PermissionScope scope, ImmutableArray<ReviewedPermissionTarget> targets,
        PermissionTreeManifest? tree = null, ReviewedPermissionTreeSource? treeSource = null)
    {
        // Tree scopes (ReviewedTree, ResetTree) require a tree and every other scope forbids one.
        // ResetTree also needs a tree source, a tree source without a tree is refused, and any
        // scope outside the five listed is rejected.
        if ((scope is PermissionScope.ReviewedTree or PermissionScope.ResetTree)
            == (tree is null) || scope == PermissionScope.ResetTree && treeSource is null
            || treeSource is not null && tree is null
            || scope is not (PermissionScope.SingleObject or PermissionScope.NativePropagation
                or PermissionScope.DefaultsForNewChildren or PermissionScope.ReviewedTree or PermissionScope.ResetTree))
            throw new NotSupportedException(
                "This permissions executor does not support the requested scope.");
        // Targets must be non-empty, at most TargetLimit, and distinct by (authority, object,
        // device, path). Each target must also hold its own Mutation instance, compared by
        // reference, because CloseBindings disposes every target's Mutation in turn.
        if (targets.IsDefaultOrEmpty || targets.Length > TargetLimit
            || targets.Select(t => (t.Binding?.Identity.Authority, t.Binding?.Identity.Object,
                    t.ServerPath?.Device, t.ServerPath?.Path)).Distinct().Count() != targets.Length
            || targets.Select(t => t.Mutation).Distinct(ReferenceEqualityComparer.Instance).Count()
            != targets.Length)
            throw new ArgumentException(
                "A finite set of distinct objects and independent retained bindings is required.", nameof(targets));
        // A batch is either all server-path targets or all local ones, and server-path batches are
        // allowed only in SingleObject scope.
        var usesServerPath = targets[0].ServerPath is not null;
        if (targets.Any(target => (target.ServerPath is not null) != usesServerPath)
            || (usesServerPath && scope != PermissionScope.SingleObject))
            throw new ArgumentException(
                "A server-path review needs one operation scope for its selected server paths.", nameof(targets));
        if (scope == PermissionScope.NativePropagation) ValidatePropagation(targets);
        if (tree is not null)
        {
            // The first entry's VisitOnly flag selects Windows access tree mode, where visit-only
            // entries may appear. In any other tree a visit-only entry means a descendant has no
            // reviewed change, so the tree is rejected.
            var windowsAccessTree = tree.Entries[0].VisitOnly;
            if (windowsAccessTree)
                ValidateWindowsAccessTree(tree, scope, treeSource);
            else if (tree.Entries.Any(entry => entry.VisitOnly))
                throw new ArgumentException(
                    "This tree scope requires a reviewed change for each captured descendant.", nameof(tree));
            if (treeSource is not null) ValidateTreeSource(tree, treeSource, targets, scope);
            // Builds the order targets must follow index for index: entries that carry a change,
            // minus the root when a tree source is present (that root has ParentIndex -1), deepest
            // first. Example with no source: a root at depth 0 with two children at depth 1 gives
            // [child1, child2, root]. The stable sort keeps manifest order within a depth.
            var expected = tree.Entries
                .Where(entry => !entry.VisitOnly && (treeSource is null || entry.ParentIndex >= 0))
                .OrderByDescending(entry => entry.Depth).ToArray();
            if (expected.Length != targets.Length || expected.Where((entry, index) =>
                    !MatchesTreeEntry(entry, targets[index], scope, treeSource, windowsAccessTree)).Any())
                throw new ArgumentException(
                    "A tree operation must use its captured objects and changes in children-first order.", nameof(targets));
        }

        // Validate every reviewed byte, component and finite payload before irreversible ownership
        // transfer.
        var bytes = 0L;
        foreach (var target in targets)
        {
            var locator = target.Subject.RawLocator;
            // A locator must have 1..LocatorLimit characters and no NUL. The target must carry
            // 1..ComponentLimit components, and its final revision must pass Valid.
            if (locator is null || locator.Length is <= 0 or > LocatorLimit || locator.Contains('\0')
                || target.Components.IsDefaultOrEmpty || target.Components.Length > ComponentLimit
                || !Valid(target.Final))
                throw new ArgumentException(
                    "The operation lacks usable reviewed binding or final verification evidence.", nameof(targets));
            // Server-path targets carry no local binding and must be a non-link file or directory
            // on an sftp remote session, whose authority is the session named by the source's
            // parent. The locator must be absolute and end in the source name, e.g. "/srv/a.txt"
            // ends in "a.txt", and the digest must be 64 uppercase hex characters. Every revision
            // must cover exactly Owner, Group and Mode, and only mode changes and non-owner
            // principal assignments are accepted.
            if (target.ServerPath is { } serverPath)
            {
                if (target.Binding is not null || target.Subject.Authority != serverPath.Authority
                    || serverPath.Authority.Kind != PermissionAuthorityKind.RemoteSession
                    || serverPath.Authority.Id != target.Source.Parent.Session
                    || target.Source.Parent != target.Subject.OriginalLocation
                    || target.Source.Parent.Scheme != "sftp"
                    || target.Subject.LinkPolicy != PermissionLinkPolicy.AffectLink
                    || target.Subject.Kind is not (PermissionObjectKind.File or PermissionObjectKind.Directory)
                    || serverPath.Path != locator
                    || target.Source.Kind != (target.Subject.Kind == PermissionObjectKind.File ? EntryKind.File : EntryKind.Directory)
                    || target.Source.Flags.HasFlag(EntryFlags.Link) || locator[0] != '/'
                    || locator[(locator.LastIndexOf('/') + 1)..] != target.Source.Name
                    || serverPath.Digest is not { Length: 64 } digest
                    || !digest.All(char.IsAsciiHexDigitUpper) || string.IsNullOrEmpty(serverPath.Device)
                    || target.Final.Sections != (PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode)
                    || target.Components.Any(component => component.Before.Sections != (PermissionSections.Owner
                        | PermissionSections.Group | PermissionSections.Mode)
                        || component.Expected.Sections != (PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode)
                        || component.Change is not (ChangePermissionMode or AssignPermissionPrincipal { IsOwner: false })))
                    throw new ArgumentException(
                        "The operation lacks an exact reviewed SFTP source and complete server-path evidence.", nameof(targets));
            }
            else
            {
                // A local target needs a writable binding under a Local authority that matches its
                // subject, and its captured source path must equal the locator.
                if (target.Binding is not { ReadOnly: false } binding
                    || target.Subject.Authority != binding.Identity.Authority
                    || target.Subject.Authority.Kind != PermissionAuthorityKind.Local
                    || target.Source.FileSystemPath != locator)
                    throw new ArgumentException("This executor requires a captured local source and matching locator.", nameof(targets));
            }
            // The directory-defaults scope needs a directory binding with exactly one default
            // POSIX ACL change; the only other changes allowed alongside it are flag changes.
            if (scope == PermissionScope.DefaultsForNewChildren
                && (target.Binding?.Identity.Kind != PermissionObjectKind.Directory
                    || target.Components.Count(component =>
                    component.Change is ChangePosixAcl { IsDefault: true }) != 1 || target.Components.Any(
                        component => component.Change is not (ChangePosixAcl { IsDefault: true }
                            or ChangePermissionFlags))))
                throw new ArgumentException(
                    "The directory default scope requires a default ACL change on each selected directory.",
                    nameof(targets));
            // Include terminators/prefixed exact strings and service reply storage as one all-target
            // bounded allowance so a forged request cannot hide thousands of maximum-sized changes
            // behind only the fixed simple-target byte budget or per-component wire checks.
            bytes += 2L * locator.Length;
            foreach (var component in target.Components)
            {
                // A Windows DACL reset is accepted only inside ResetTree with an NTFS tree source.
                if (component.Change is ResetWindowsDacl && (scope != PermissionScope.ResetTree
                    || treeSource is null || !IsWindowsTreeSource(treeSource)))
                    throw new ArgumentException(
                        "A Windows reset requires its captured tree and retained ACL source.", nameof(targets));
                // Before and Expected need valid digests, NativeCall must have 1..120 characters,
                // and both revisions must include the section the change edits. The expected
                // sections must also be a subset of the final revision's sections, so the final
                // evidence covers everything a component expects.
                if (!Valid(component.Before) || !Valid(component.Expected)
                    || component.NativeCall is not { Length: > 0 and <= 120 }
                    || (component.Before.Sections & component.Change.Section) == 0
                    || (component.Expected.Sections & component.Change.Section) == 0
                    || (target.Final.Sections & component.Expected.Sections) != component.Expected.Sections)
                    throw new ArgumentException(
                        "Every component and preservation dependency must have before, expected and final evidence.",
                        nameof(targets));
                bytes += ChangeBytes(component.Change);
            }
            // The running total spans all targets checked so far and fails past 64 MiB (67108864
            // bytes). For example, a 32767-character locator adds 65534, and a 4096-row POSIX ACL
            // adds 256 + 4096 × 256 = 1048832.
            if (bytes > 67108864L)
                throw new ArgumentException("Split the permissions review into smaller batches.", nameof(targets));
        }

        // Assigned only after every check passes; if any check throws, no object exists to
        // dispose, so the Mutation handles stay with the caller.
        Scope = scope; Targets = targets; Tree = tree; TreeSource = treeSource;
    }

    /// <summary>
    /// A Windows access tree is allowed only in ReviewedTree with no tree source and a single root.
    /// Every entry must be bound writable on NTFS, affect links and be drafted in this scope. Each
    /// changed entry must be a directory or a single-link file whose draft is exactly one
    /// AddWindowsAce with entry flags 0.
    /// </summary>
    private static void ValidateWindowsAccessTree(
        PermissionTreeManifest tree, PermissionScope scope, ReviewedPermissionTreeSource? source)
    {
        if (scope != PermissionScope.ReviewedTree || source is not null || tree.RootCount != 1
            || tree.Entries.Any(entry =>
                entry.Binding is not { FileSystem: "NTFS", ReadOnly: false }
                || entry.Subject.LinkPolicy != PermissionLinkPolicy.AffectLink || entry.Draft.Scope != scope
                || (!entry.VisitOnly
                    && (entry.Binding.Identity.Kind != PermissionObjectKind.Directory
                        && entry.Binding is not { Identity.Kind: PermissionObjectKind.File, LinkCount: 1 }
                        || entry.Draft.Changes is not [AddWindowsAce { Entry.Flags: 0 }]))))
            throw new ArgumentException(
                "A Windows access tree needs one captured directory root and independently bound NTFS targets.",
                nameof(tree));
    }

    /// <summary>
    /// Matches an expected entry to the target at the same index: same subject and binding, one
    /// component whose change equals the entry's single draft change, Before equal to the captured
    /// Before, and Expected equal to the target's final. The required change depends on the mode. A
    /// Windows access tree needs a flagless AddWindowsAce and no source needs a mode change. A
    /// non-Darwin POSIX source needs a non-empty access ACL, a Darwin source needs ApplyDarwinAcl,
    /// and an NTFS source needs ResetWindowsDacl.
    /// </summary>
    private static bool MatchesTreeEntry(PermissionTreeEntry entry, ReviewedPermissionTarget target,
        PermissionScope scope, ReviewedPermissionTreeSource? source, bool windowsAccessTree) =>
        entry.Subject == target.Subject && entry.Binding == target.Binding
        && entry.Subject.LinkPolicy == PermissionLinkPolicy.AffectLink && entry.Draft.Scope == scope
        && target.Components is [var component] && (windowsAccessTree
            ? component.Change is AddWindowsAce { Entry.Flags: 0 }
            && component.Before.Sections == (PermissionSections.Owner | PermissionSections.Group
                | PermissionSections.Access | PermissionSections.Inheritance)
            && component.Expected.Sections == (PermissionSections.Owner | PermissionSections.Group
                | PermissionSections.Access | PermissionSections.Inheritance)
            : source is null ? component.Change is ChangePermissionMode
            : !IsWindowsTreeSource(source) ? (source.Binding.DarwinRoute == DarwinBindingRoute.NotDarwin
                    ? component.Change is ChangePosixAcl { IsDefault: false } acl && !acl.Entries.IsDefaultOrEmpty
                    : entry.Binding.DarwinRoute != DarwinBindingRoute.NotDarwin
                        && component.Change is ApplyDarwinAcl
                        && component.Before.Sections == (PermissionSections.Owner | PermissionSections.Group
                            | PermissionSections.Mode | PermissionSections.Access | PermissionSections.Flags)
                        && component.Expected.Sections == component.Before.Sections)
                : component.Change is ResetWindowsDacl
                && entry.Binding.FileSystem == "NTFS"
                && (entry.Binding.Identity.Kind == PermissionObjectKind.Directory
                    || entry.Binding is { Identity.Kind: PermissionObjectKind.File, LinkCount: 1 })
                && component.Before.Sections == (PermissionSections.Owner | PermissionSections.Group
                    | PermissionSections.Access | PermissionSections.Inheritance)
                && component.Expected.Sections == (PermissionSections.Owner | PermissionSections.Group
                    | PermissionSections.Access | PermissionSections.Inheritance))
        && component.Before == entry.Before && component.Expected == target.Final
        && entry.Draft.Changes.SequenceEqual([component.Change]);

    /// <summary>
    /// A tree source counts as Windows when it is bound on NTFS and its revision captures exactly
    /// the four Windows discretionary sections.
    /// </summary>
    private static bool IsWindowsTreeSource(ReviewedPermissionTreeSource source) =>
        source.Binding.FileSystem == "NTFS" && source.Revision.Sections
            == (PermissionSections.Owner | PermissionSections.Group | PermissionSections.Access
                | PermissionSections.Inheritance);

    /// <summary>
    /// The tree's single root must be the retained source itself: ParentIndex -1, no draft changes,
    /// and the same subject, binding and Before revision. The source must be a writable directory
    /// that affects links, and a non-Darwin source is allowed only for ResetTree. Its sections must
    /// be the Windows set, the Darwin set or PermissionObjectRevision.DefaultSections, and no
    /// target may reuse its Mutation.
    /// </summary>
    private static void ValidateTreeSource(
        PermissionTreeManifest tree, ReviewedPermissionTreeSource source,
        ImmutableArray<ReviewedPermissionTarget> targets, PermissionScope scope)
    {
        var root = tree.Entries[0];
        var unix = source.Binding.DarwinRoute != DarwinBindingRoute.NotDarwin;
        var windows = IsWindowsTreeSource(source);
        if (tree.RootCount != 1 || root.ParentIndex != -1 || root.Draft.Scope != scope
            || root.Draft.Changes.Length != 0 || root.Subject != source.Subject
            || root.Binding != source.Binding || root.Before != source.Revision
            || source.Subject.LinkPolicy != PermissionLinkPolicy.AffectLink
            || source.Binding.Identity.Kind != PermissionObjectKind.Directory
            || (!unix && scope != PermissionScope.ResetTree)
            || source.Binding.ReadOnly != false
            || source.Revision.Sections != (windows ? WindowsDiscretionary
                : unix ? PermissionSections.Owner | PermissionSections.Group | PermissionSections.Mode
                    | PermissionSections.Access | PermissionSections.Flags
                : PermissionObjectRevision.DefaultSections)
            || !Valid(source.Revision) || targets.Any(target => target.Mutation == source.Mutation))
            throw new ArgumentException(
                "An inherited ACL review requires the retained source and distinct descendant bindings.", nameof(source));
    }

    /// <summary>
    /// Native propagation takes exactly one target: a directory or volume whose subject matches its
    /// binding identity. It must have one Windows ACE or inheritance change whose Before and
    /// Expected cover the discretionary sections, and whose Expected is the target's final
    /// revision.
    /// </summary>
    private static void ValidatePropagation(ImmutableArray<ReviewedPermissionTarget> targets)
    {
        // Declared first so the condition chain below can assign them inline and reuse them in
        // later clauses.
        ReviewedPermissionTarget target; ReviewedPermissionComponent component;
        if (targets.Length != 1 || (target = targets[0]).Binding?.Identity.Kind is not (PermissionObjectKind.Directory or PermissionObjectKind.Volume)
            || target.Subject.LinkPolicy != PermissionLinkPolicy.AffectLink
            || !PermissionSnapshots.Matches(target.Subject, target.Binding.Identity)
            || target.Components is not [{ Change: AddWindowsAce or ChangeWindowsAce or ChangeWindowsInheritance }]
            || (component = target.Components[0]).Before.Sections != WindowsDiscretionary
                || component.Expected.Sections != WindowsDiscretionary || component.Expected != target.Final)
            throw new ArgumentException(
                "Native propagation requires one reviewed Windows folder DACL change with root verification.",
                nameof(targets));
        // A change whose expected revision equals its before revision is refused with
        // NotSupportedException, separately from the malformed-input ArgumentException above.
        if (component.Before == component.Expected)
            throw new NotSupportedException(
                "Repairing inheritance when the root already matches requires a qualified repair operation.");
    }

    /// <summary>
    /// Estimates one change's cost as a 256-byte base plus payload. POSIX ACLs add 256 per row for
    /// up to 4096 rows, and a Windows reset ACL must be 8..65535 bytes. Outside those ranges, or
    /// with a default array, the change throws instead of being counted. For example, an
    /// AddWindowsAce with a 20-byte entry costs 276, and unlisted kinds cost 256.
    /// </summary>
    internal static long ChangeBytes(PermissionDelta change) => change switch
    {
        ChangePosixAcl { Entries: { IsDefault: false, Length: >=0 and <=4096 } e } => 256 + e.Length * 256L,
        ApplyDarwinAcl acl => 256 + acl.FileSecurity.Length,
        ChangeWindowsAce ace => 256L
            + ace.Expected.Bytes.Length + (ace.Replacement?.Bytes.Length ?? 0),
        AddWindowsAce add => 256L + add.Entry.Bytes.Length,
        ResetWindowsDacl { InheritedAcl: { IsDefault: false, Length: >=8 and <=65535 } a } => 256 + a.Length,
        ResetWindowsDacl => throw new ArgumentException(
            "The inherited Windows ACL exceeds the reviewed byte budget.", nameof(change)),
        ChangeWindowsAuditAce { Expected: var expected, Replacement: var replacement } => 256L
            + (expected?.Bytes.Length ?? 0) + (replacement?.Bytes.Length ?? 0),
        ChangePosixAcl => throw new ArgumentException(
            "The ACL exceeds the reviewed row budget.", nameof(change)),
        _ => 256,
    };

    /// <summary>
    /// Evidence is usable only when it names at least one section and carries a 64-character
    /// uppercase hex digest; lowercase hex fails.
    /// </summary>
    private static bool Valid(PermissionRevision revision) => revision.Sections != PermissionSections.None
        && revision.Digest is { Length: 64 } digest && digest.All(char.IsAsciiHexDigitUpper);

    /// <summary>A nonpersistent UI refusal for the one privilege boundary it cannot pre-check.</summary>
    internal static string? ProcessRefusal() =>
        ProcessAuthority.IsElevatedOrRoot ? "Open an ordinary LanteZo window to apply reviewed permissions." : null;

    /// <summary>
    /// Moves ownership from 0 to 1 so only the job releases the bindings. It throws if the
    /// operation was already transferred, released or disposed, so a review is submitted at most
    /// once.
    /// </summary>
    internal void TransferToJob()
    {
        if (Interlocked.CompareExchange(ref _state, 1, 0) != 0)
            throw new InvalidOperationException("This permissions review has already been released or submitted.");
    }

    /// <summary>
    /// Closes bindings only for a transferred operation (1 to 2); before transfer or on a second
    /// call it does nothing.
    /// </summary>
    internal void ReleaseFromJob()
    {
        if (Interlocked.CompareExchange(ref _state, 2, 1) == 1) CloseBindings();
    }

    /// <summary>
    /// Closes bindings only while they are still owned here (0 to 2); after TransferToJob, the
    /// handles are left for ReleaseFromJob.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.CompareExchange(ref _state, 2, 0) == 0) CloseBindings();
    }

    /// <summary>
    /// Disposes every target's Mutation and then the tree source's, continuing past failures, and
    /// reports all of them together in one AggregateException.
    /// </summary>
    private void CloseBindings()
    {
        List<Exception>? failures = null;
        foreach (var target in Targets) try { target.Mutation.Dispose(); }
            catch (Exception ex) { (failures ??= new()).Add(ex); }
        try { TreeSource?.Mutation.Dispose(); }
        catch (Exception ex) { (failures ??= new()).Add(ex); }
        if (failures is not null)
            throw new AggregateException("Could not confirm release of all permission bindings.", failures);
    }
}
