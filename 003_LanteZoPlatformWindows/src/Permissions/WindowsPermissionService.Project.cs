using System.Collections.Immutable;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// Projects one reviewed change onto the inspected snapshot: the snapshot the change is expected
/// to leave, the SECURITY_INFORMATION the write carries, and the bytes it writes (a SID for an
/// owner or group, the patched ACL for an access change).
/// </summary>
internal sealed partial class WindowsPermissionService
{
    private const uint OwnerInformation = 0x1, GroupInformation = 0x2, DaclInformation = 0x4,
        ProtectedDaclInformation = 0x80000000, UnprotectedDaclInformation = 0x20000000;
    private const ushort DaclProtectedFlag = 0x1000;
    private const byte ObjectInherit = 0x1, ContainerInherit = 0x2, NoPropagateInherit = 0x4, InheritOnly = 0x8, InheritedAce = 0x10;

    /// <summary>
    /// With <paramref name="ensure"/> an added entry that is already present leaves the rules as
    /// they are; <paramref name="directory"/> places an added entry as a folder's rule. Inherited
    /// entries are taken again from <paramref name="inheritanceParent"/> when inheritance is kept
    /// on and the inherited entries are removed.
    /// </summary>
    private static (PermissionSnapshot Snapshot, uint Mask, ImmutableArray<byte> Descriptor) Project(
        PermissionSnapshot original, PermissionDelta delta, bool ensure, InheritanceParent? inheritanceParent, bool directory)
    {
        var authority = original.Subject.Authority.Id;
        var now = DateTimeOffset.UtcNow;
        if (delta is AssignPermissionPrincipal assign)
        {
            var named = new PermissionObservation<Principal>(PermissionReadStatus.Present, Source, now, assign.Principal);
            return (assign.IsOwner ? original with { Owner = named } : original with { Group = named },
                assign.IsOwner ? OwnerInformation : GroupInformation,
                ImmutableArray.Create(WindowsPermissionDescriptor.SidBytes(assign.Principal, authority)));
        }
        if (original.Access.Value?.Acl is not WindowsDacl dacl || original.Inheritance.Value is not { } control)
            throw new NotSupportedException("The original access rules and their control must be read before a change can be reviewed.");
        var acl = delta switch
        {
            AddWindowsAce add => WindowsPermissionAclPatch.InsertCanonical(dacl, add.Entry, authority, directory, ensure),
            ChangeWindowsAce change => WindowsPermissionAclPatch.Replace(dacl, change, authority),
            ChangeWindowsInheritance { Action: WindowsInheritanceAction.RemoveInheritedEntries } =>
                Inherit(WindowsPermissionAclPatch.ConvertInheritance(dacl, authority, WindowsInheritanceAction.RemoveInheritedEntries),
                    inheritanceParent ?? throw new NotSupportedException("Taking inherited rules again needs the reviewed parent folder."),
                    directory, authority),
            ChangeWindowsInheritance inheritance => WindowsPermissionAclPatch.ConvertInheritance(dacl, authority, inheritance.Action),
            _ => throw new NotSupportedException("This change cannot be projected onto Windows access rules."),
        };
        // Turning inheritance off protects the DACL; removing inherited entries keeps it on.
        var isProtected = delta is ChangeWindowsInheritance change2
            ? change2.Action != WindowsInheritanceAction.RemoveInheritedEntries
            : (control.Flags & DaclProtectedFlag) != 0;
        var projectedControl = control with
        {
            Flags = (ushort)(isProtected ? control.Flags | DaclProtectedFlag : control.Flags & ~DaclProtectedFlag)
        };
        var projected = original with
        {
            Access = new(PermissionReadStatus.Present, Source, now, new PermissionAclValue(WindowsPermissionDescriptor.ProjectDacl(projectedControl, acl, authority))),
            Inheritance = new(PermissionReadStatus.Present, Source, now, projectedControl),
        };
        return (projected, DaclInformation | (isProtected ? ProtectedDaclInformation : UnprotectedDaclInformation), acl);
    }

    /// <summary>
    /// A rule change on a folder that reaches the folder alone: the new rule carries no inheritance
    /// flags, and the write is a whole descriptor, so nothing propagates to what the folder holds.
    /// </summary>
    private static (PermissionSnapshot Snapshot, uint Mask, ImmutableArray<byte> Descriptor) ProjectFolderOnly(
        PermissionSnapshot original, PermissionDelta delta, bool ensure)
    {
        var entry = delta switch
        {
            AddWindowsAce add => add.Entry,
            ChangeWindowsAce change => change.Replacement ?? change.Expected,
            _ => throw new NotSupportedException("A folder-only change adds, changes or removes one access rule."),
        };
        if ((entry.Flags & (ObjectInherit | ContainerInherit | NoPropagateInherit | InheritOnly | InheritedAce)) != 0)
            throw new NotSupportedException("A folder-only rule applies to this folder only.");
        var (snapshot, mask, acl) = Project(original, delta, ensure, null, true);
        return (snapshot, mask, ObjectDaclDescriptor(snapshot.Inheritance.Value!.Value, acl, original.Subject.Authority.Id));
    }

    /// <summary>The self-relative descriptor holding only this DACL under the object's control, as NtSetSecurityObject writes it.</summary>
    private static ImmutableArray<byte> ObjectDaclDescriptor(WindowsAclControl control, ImmutableArray<byte> acl, string authority) =>
        WindowsPermissionDescriptor.ProjectDacl(control, acl, authority).SecurityDescriptor;

    /// <summary>
    /// Appends the rules a child takes from its parent's inheritable entries, in the parent's
    /// order, each marked inherited: a file takes object-inherit rules, a folder container-inherit
    /// rules (keeping them inheritable unless no-propagate is set) and object-inherit rules as
    /// inherit-only. Creator rules are refused, since their owner mapping is not projected here.
    /// </summary>
    private static ImmutableArray<byte> Inherit(ImmutableArray<byte> explicitAcl, InheritanceParent parent, bool directory, string authority)
    {
        var inherited = new List<ImmutableArray<byte>>();
        foreach (var ace in parent.Acl.Entries)
        {
            if (ace.Kind is not (WindowsAceKind.Allow or WindowsAceKind.Deny) || ace.Principal is not { } principal)
                throw new NotSupportedException("The parent folder holds an inheritable rule LanteZo cannot project.");
            if ((ace.Flags & (ObjectInherit | ContainerInherit)) == 0) continue;
            if (principal.Id is "S-1-3-0" or "S-1-3-1")
                throw new NotSupportedException("The parent folder holds a creator rule; review the inherited rules in Windows.");
            byte? flags = directory
                ? (ace.Flags & ContainerInherit) != 0
                    ? (ace.Flags & NoPropagateInherit) != 0 ? (byte)0 : (byte)(ace.Flags & (ObjectInherit | ContainerInherit))
                    : (ace.Flags & NoPropagateInherit) != 0 ? null : (byte)(ObjectInherit | InheritOnly)
                : (ace.Flags & ObjectInherit) != 0 ? (byte)0 : null;
            if (flags is not { } kept) continue;
            var value = (byte)(kept | InheritedAce | (ace.Flags & 0xC0));
            inherited.Add(ace.Bytes.SetItem(1, value));
        }
        var header = explicitAcl.AsSpan();
        var explicitEntries = WindowsPermissionDescriptor.ProjectDacl(new WindowsAclControl(0, 1), explicitAcl, authority).Entries
            .Select(entry => entry.Bytes);
        return WindowsPermissionAclPatch.Serialize(header, header.Length, [.. explicitEntries, .. inherited]);
    }
}
