/*
 * Walks a directory tree from a held directory handle and records each member's relative path and
 * identity, plus the change time for anything that is not a file. It rejects any tree whose member
 * set could be ambiguous or unstable: reparse or offline entries, extra hard links, repeated
 * identities, identity or volume changes, and trees over the depth, path, entry or memory limits.
 * VisitDirectory and VisitChild recurse into each other, and all visits share one member list and
 * identity set. Members() then sorts the list. ResetMutation checks its reviewed sources before
 * passing CheckCurrent on to the wrapped mutation.
 */
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Permissions;

internal sealed partial class WindowsPermissionService : IPermissionService
{
    internal sealed partial record PropagationMember;
    internal sealed record PropagationBoundary(string Locator, PermissionBinding Root,
        ImmutableArray<PermissionIdentity> Ancestors, ImmutableArray<PropagationMember> Members);

    /// <summary>
    /// One instance accumulates one walk, so its member list and identity set are shared by every
    /// nested visit.
    /// </summary>
    private sealed class PropagationBoundaryCapture
    {
        private const int ActiveDirectoryLimit = 62;
        private const long MemberByteLimit = 27_459_584L;
        private readonly List<PropagationMember> _members;
        private readonly HashSet<FileIdentity> _identities;
        private PermissionBinding root;
        private int rootLength, ancestorDepth;
        private long _memberBytes; private CancellationToken ct;
        internal void VisitDirectory(SafeFileHandle held, FileStamp before, string relative, int depth)
        {
            ct.ThrowIfCancellationRequested();
            // Depth counts from the held root, while ancestorDepth adds the levels above it, so
            // both the local and the total depth are bounded.
            if(depth>=ActiveDirectoryLimit || ancestorDepth+depth>256) throw new NotSupportedException(
                "The tree exceeds the depth that can be inspected with retained directory handles.");
            // The directory is recorded before its children, so its identity is claimed before any
            // child can repeat it.
            AddMember(relative,before); int opened=NtFile.TryReopenDirectoryForListing(held,out SafeFileHandle? listing);
            // The using disposes the listing handle even when reopening failed.
            using(listing) {
                if(opened<0) throw NativeFailure("List the held folder",StatusToDosError(opened));
                // Comparing the stamp before and after enumeration detects a directory that
                // changed while it was being listed.
                CheckDirectory(listing!,before);
                using WindowsStorageDirectoryCursor cursor=new(listing!);
                while(!cursor.IsComplete) foreach(var entry in cursor.ReadBatch(ct)) VisitChild(listing!,entry,relative,depth+1);
                CheckDirectory(listing!,before);
            }
        }
        private void VisitChild(SafeFileHandle parent,WindowsStorageDirectoryCursor.Entry entry,string parentRelative,int depth)
        {
            ct.ThrowIfCancellationRequested();
            if((entry.Attributes&UnsafeAttributes)!=0 || entry.ReparseTag!=0)
                throw new NotSupportedException("The tree contains a reparse point, mounted folder, offline entry or an entry that requires recall.");
            if(entry.ObjectId==null) throw new NotSupportedException("A discovered entry has no stable native identity.");
            // The root's relative path is empty, so its children get bare names, and deeper
            // entries are joined with a backslash, as in "a\b".
            string relative=parentRelative.Length==0 ? entry.Name : parentRelative+"\\"+entry.Name;
            // The extra 1 is the separator after the locator: a 32000-character locator with a
            // 767-character relative path totals 32768 and is rejected.
            if(rootLength+relative.Length+1>32767 || ancestorDepth+depth>256) throw new NotSupportedException(
                "A discovered path exceeds the propagation review path or depth limit.");
            using var child=Open(parent,entry.Name,false,ct,0,0,false,false);
            FileStamp stamp=Screen(child,root.Identity.MountInstance,false,root.Identity.Authority,ct,true,false);
            // The opened object must match the enumerated one, which detects an entry replaced
            // between listing and opening.
            if(!string.Equals(stamp.Identity.Object.FileId,entry.ObjectId,StringComparison.Ordinal) ||
                (stamp.Identity.Kind==PermissionObjectKind.Directory)!=entry.IsDirectory ||
                stamp.Identity.Object.VolumeSerial!=root.Identity.Object.VolumeSerial)
             throw new PermissionBindingConflictException("A discovered entry changed identity, kind or volume during boundary inspection.");
            // Depth is not incremented here because the caller already passed depth+1.
            if(entry.IsDirectory) VisitDirectory(child,stamp,relative,depth); else {
                if(stamp.Links!=1) throw new NotSupportedException("The tree contains a file with another hard-link name.");
                AddMember(relative,stamp);
            }
        }
        private void CheckDirectory(SafeFileHandle listing,FileStamp before)
        {
            // Stamps are compared by record equality, and volume-root handling applies only when
            // the original stamp was a volume root.
            if(Screen(listing,root.Identity.MountInstance,before.Identity.Kind==PermissionObjectKind.VolumeRoot,
                root.Identity.Authority,ct,true,false)!=before) throw new PermissionBindingConflictException(
                "A directory changed while its membership was being inspected.");
        }
        private void AddMember(string relative,FileStamp stamp)
        {
            // Each member is estimated at 256 bytes plus two per character, so "a\b" adds 262.
            _memberBytes+=256+2L*relative.Length;
            // Because the count is checked before adding, at most 100,000 members are kept.
            if(_members.Count==100_000 || _memberBytes>MemberByteLimit) throw new NotSupportedException(
                "The tree exceeds the propagation review entry or memory limit.");
            if(!_identities.Add(stamp.Identity.Object)) throw new NotSupportedException("The tree contains more than one name for an object.");
            _members.Add(new(relative,stamp.Identity,stamp.Identity.Kind!=PermissionObjectKind.File ? stamp.ChangeTime : null));
        }
        internal ImmutableArray<PropagationMember> Members()
        {
            // The list is sorted in place by ordinal comparison, so output order does not depend
            // on enumeration order.
            _members.Sort((left,right)=>StringComparer.Ordinal.Compare(left.RelativePath,right.RelativePath));
            return [.._members];
        }
        public PropagationBoundaryCapture(PermissionBinding root,int locatorLength,int ancestorDepth,CancellationToken ct)
        {this.root=root; rootLength=locatorLength; this.ancestorDepth=ancestorDepth; this.ct=ct;
            _members=[]; _identities=[];}
    }

    internal sealed record AclResetRow(string Path, ImmutableArray<WindowsAce> Before, ImmutableArray<WindowsAce> After, bool Changed);
    internal sealed record AclResetReview(ReviewedPermissionOperation Operation, ImmutableArray<AclResetRow> Rows);
    private sealed record ResetParent(int Index, int Depth, ImmutableArray<PermissionIdentity> Ancestry, WindowsDacl Projected,
        ImmutableArray<ReviewedPermissionTreeSource> Sources);

    private sealed partial class ResetMutation(IBoundPermissionMutation target,
        ImmutableArray<ReviewedPermissionTreeSource> sources) : IBoundPermissionMutation, IDisposable
    {
        /// <summary>
        /// The reviewed sources are checked before the target's current state is read.
        /// </summary>
        public PermissionSnapshot CheckCurrent(PermissionSections sections,CancellationToken cancellation)
        {RequireCurrentSources(cancellation); return target.CheckCurrent(sections,cancellation);}

        /// <summary>
        /// Forwards to the overload with no cancellation.
        /// </summary>
        public PermissionMutationReturn Apply(PermissionDelta change) => Apply(change,CancellationToken.None);
    }
}
