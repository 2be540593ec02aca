using System.Globalization;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Permissions;

/// <summary>Darwin calls and observation helpers of the Darwin permission routes.</summary>
internal sealed unsafe partial class DarwinPermissionService
{
    /// <summary>ACL_TYPE_EXTENDED, the only ACL type Darwin keeps.</summary>
    private const int AclTypeExtended = 0x00000100;
    /// <summary>FILESEC_ACL and the _FILESEC_REMOVE_ACL marker (acl_t 1).</summary>
    private const int FileSecurityAcl = 4;
    private const nint RemoveAclMarker = 1;
    /// <summary>ATTR_CMN_EXTENDED_SECURITY: the object's kauth_filesec.</summary>
    private const uint CommonExtendedSecurity = 0x00400000;
    /// <summary>MNT_RDONLY and MNT_LOCAL.</summary>
    private const uint MountReadOnlyFlag = 0x00000001, MountLocalFlag = 0x00001000;

    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int Open(string path, int flags);

    [LibraryImport("libc", EntryPoint = "fchownat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int SetNamedGroup(SafeFileHandle parent, string leaf, uint owner, uint group, int flags);

    [LibraryImport("libc", EntryPoint = "faccessat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    internal static partial int AccessAt(SafeFileHandle parent, string leaf, int mode, int flags);

    /// <summary>A value read through a held object, reported Present at the given time.</summary>
    private static PermissionObservation<T> Observe<T>(T value, DateTimeOffset now, string source) where T : struct =>
        new(PermissionReadStatus.Present, source, now, value);

    /// <summary>A numeric Unix owner or group, named under the subject's authority.</summary>
    private static PermissionObservation<Principal> Observe(PrincipalKind kind, uint id, string authority, DateTimeOffset now, string source) =>
        new(PermissionReadStatus.Present, source, now, new Principal(kind, id.ToString(CultureInfo.InvariantCulture), authority));

    /// <summary>The supplementary groups of this process's credential.</summary>
    internal static uint[] ReadGroupIds()
    {
        var count = GetGroups(0, null);
        if (count < 0) throw new IOException($"The process groups could not be read (errno {Marshal.GetLastPInvokeError()}).");
        var groups = new uint[count];
        fixed (uint* buffer = groups)
        {
            var read = GetGroups(count, buffer);
            if (read < 0) throw new IOException($"The process groups could not be read (errno {Marshal.GetLastPInvokeError()}).");
            return groups[..read];
        }
    }

    /// <summary>The parent-relative route needs a local, writable volume.</summary>
    private static bool ParentRelativeMutationAllowed(Mount mount) =>
        (mount.Flags & MountReadOnlyFlag) == 0 && (mount.Flags & MountLocalFlag) != 0;

    /// <summary>
    /// Writes the reviewed ACL. Through a descriptor, acl_set_fd_np writes an edited ACL and
    /// fchmodx_np removes the extended ACL; through the checked parent and name, setattrlistat
    /// writes the reviewed kauth_filesec as it is. The result is the native call's.
    /// </summary>
    private static int SetAcl(SafeFileHandle handle, string? leaf, ApplyDarwinAcl apply)
    {
        if (leaf is not null)
        {
            var bytes = apply.FileSecurity.AsSpan();
            // An attrreference_t (offset from itself, length) followed by the referenced bytes.
            var data = new byte[8 + bytes.Length];
            BitConverter.TryWriteBytes(data.AsSpan(0, 4), 8);
            BitConverter.TryWriteBytes(data.AsSpan(4, 4), (uint)bytes.Length);
            bytes.CopyTo(data.AsSpan(8));
            var lists = new AttrList { Count = 5, Common = CommonExtendedSecurity };
            fixed (byte* values = data)
                return SetAttributesAt(handle, leaf, &lists, values, (nuint)data.Length, FsNoFollowAny);
        }
        if (apply.Remove)
        {
            var security = NewFileSecurity();
            if (security == 0) return -1;
            // filesec_set_property takes a pointer to the acl_t; the removal marker is acl_t 1.
            nint marker = RemoveAclMarker;
            try
            {
                return SetFileSecurityProperty(security, FileSecurityAcl, (nint)(&marker)) != 0
                    ? -1 : ChangeFileSecurity(handle, security);
            }
            finally { FreeFileSecurity(security); }
        }
        var acl = CloneAcl(apply.FileSecurity.AsSpan());
        try { return SetNativeAcl(handle, acl, AclTypeExtended); }
        finally { ReleaseAcl(acl); }
    }
}
