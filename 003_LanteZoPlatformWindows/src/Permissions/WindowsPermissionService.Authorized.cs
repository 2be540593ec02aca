using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Analysis;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>The helper's side of an authorized change: the reviewed object walked to again, checked, written and read back.</summary>
internal sealed partial class WindowsPermissionService
{
    private const uint WriteOwnerAccess = 0x00080000;

    /// <summary>
    /// Walks to the reviewed object with <paramref name="access"/>, rechecks the reviewed change
    /// against its security read afresh, writes it while <paramref name="isCurrent"/> holds
    /// (announcing the dispatch first) and reads the revision back: Verified when it is the
    /// reviewed result, Uncertain otherwise.
    /// </summary>
    private static FileSecurityApply WriteAuthorizedChange(ElevatedFileSecurityScope reviewed, string root, string[] names,
        PermissionSubject subject, NtfsMetadataPeer requester, Principal? owner, uint access, Func<bool> isCurrent, Action dispatch,
        CancellationToken cancellation)
    {
        var audit = reviewed.Sections == PermissionSections.Audit;
        using var directory = Walk(root, names, subject.Authority, cancellation, out var file, out var chain, out var binding,
            access, audit, false, false);
        using (file)
        {
            var (_, flags, descriptor, verifyAudit) = CheckAuthorizedChange(reviewed, requester.UserSid.Value, owner, subject, file,
                binding, chain, cancellation);
            if (!isCurrent())
                throw new PermissionBindingConflictException("The authorization ended before the reviewed change was written.");
            dispatch();
            // An owner travels as a SID through SetSecurityInfo; every other change is a whole
            // descriptor for NtSetSecurityObject.
            var error = reviewed.Change?.Operation is ElevatedFileSecurityOperation.AssignOwner or ElevatedFileSecurityOperation.RebindOwner
                ? WriteSecurityInfo(file, flags, descriptor.AsSpan())
                : WriteDescriptor(file, flags, descriptor.AsSpan());
            if (error != 0)
                return new FileSecurityApply(FileSecurityChangeStatus.PossiblyCommitted, (uint)error, null);
            // The audit side can be read back only through a handle that may read it.
            var after = ReadAuthorizedChangeSnapshot(subject, binding, file,
                Screen(file, binding.Identity.MountInstance, names.Length == 0, subject.Authority, cancellation, true),
                audit && verifyAudit, cancellation);
            var observed = PermissionRevision.Read(after, AuthorizedRevisionSections(audit ? PermissionSections.Audit : PermissionSections.None));
            return new FileSecurityApply(observed?.Digest == reviewed.Change?.Expected ? FileSecurityChangeStatus.Verified
                : FileSecurityChangeStatus.Uncertain, 0, observed?.Digest);
        }
    }

    /// <summary>The path the walked object has now, read from its handle.</summary>
    private static unsafe string ReadWalkedPath(string root, string[] names, PermissionAuthority authority, bool audit, CancellationToken cancellation)
    {
        using var directory = Walk(root, names, authority, cancellation, out var file, out _, out _, 0, audit, false, false);
        using (file)
        {
            var buffer = new char[32768];
            uint length;
            fixed (char* name = buffer) length = GetOpenedFileName(file, name, (uint)buffer.Length, 0 /* FILE_NAME_NORMALIZED */);
            if (length == 0 || length >= buffer.Length)
                throw new ReadFailure(PermissionReadStatus.Failed, "The reviewed object's path could not be read.", Marshal.GetLastPInvokeError());
            var path = new string(buffer, 0, (int)length);
            return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
        }
    }
}
