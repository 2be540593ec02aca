using System.ComponentModel;
using System.Runtime.InteropServices;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// The held-handle reads every permission route shares: the object's stamp, its security
/// descriptor queried by handle, the decoding into a snapshot, and the path split the walks use.
/// </summary>
internal sealed partial class WindowsPermissionService
{
    private const string Source = "Windows NtQuerySecurityObject";

    /// <summary>BACKUP_SECURITY_INFORMATION: every part of the descriptor, the SACL included.</summary>
    private const uint BackupSecurityInformation = 0x00010000;

    /// <summary>OWNER, GROUP, DACL and LABEL security information: the parts an ordinary handle with READ_CONTROL reads.</summary>
    private const uint DiscretionarySecurityInformation = 0x1 | 0x2 | 0x4 | 0x10;

    private const int StatusBufferTooSmall = unchecked((int)0xC0000023), StatusBufferOverflow = unchecked((int)0x80000005);

    /// <summary>Decodes the self-relative descriptor Windows returned.</summary>
    private delegate T ReadSecurityBytes<T>(ReadOnlySpan<byte> descriptor);

    /// <summary>One security query: the held file, the parts asked for, the stop token and the decoder of its bytes.</summary>
    private struct SecurityQuery<T>
    {
        internal SafeFileHandle file;
        internal uint information;
        internal CancellationToken cancellation;
        internal ReadSecurityBytes<T> decode;
    }

    /// <summary>
    /// Splits a full local path into its root ("C:\") and its names, refusing a relative path, a
    /// share path, an empty, "." or ".." name and a stream name.
    /// </summary>
    private static (string Root, string[] Names) SplitLocalPath(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root) || !Path.IsPathFullyQualified(path) || root.StartsWith(@"\\", StringComparison.Ordinal))
            throw new ReadFailure(PermissionReadStatus.AuthorityUnsupported, "Select a file or folder on a local drive.");
        var names = full[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (names.Any(name => name is "." or ".." || name.Contains(':')))
            throw new ReadFailure(PermissionReadStatus.Unsupported, "The path holds a name a permission walk cannot follow.");
        return (root, names);
    }

    /// <summary>The same chain: the same number of entries, each with an equal stamp.</summary>
    private static bool SameChain(FileStamp[] inspected, FileStamp[] current) =>
        inspected.AsSpan().SequenceEqual(current);

    /// <summary>
    /// The exception a failed read surfaces as: a changed or vanished object is a binding conflict,
    /// a denied read an access error, anything else an I/O error carrying the Win32 error.
    /// </summary>
    private static Exception ReadError(ReadFailure failure) => failure.Status switch
    {
        PermissionReadStatus.Stale or PermissionReadStatus.Gone or PermissionReadStatus.ObjectUnavailable
            or PermissionReadStatus.ReferenceTooDeep => new PermissionBindingConflictException(failure.Message),
        PermissionReadStatus.Denied or PermissionReadStatus.RequiresPrivilege or PermissionReadStatus.IntegrityDenied
            => new UnauthorizedAccessException(failure.Message, failure),
        _ => failure.Error is { } error ? new IOException(failure.Message, new Win32Exception(error)) : new IOException(failure.Message, failure),
    };

    /// <summary>
    /// The object's stamp read from its handle: its volume serial and 128-bit file id, its kind
    /// (a volume or share root when <paramref name="root"/> is set), attributes, change time, link
    /// count, size and last-write time.
    /// </summary>
    private static unsafe FileStamp ReadFileStamp(SafeFileHandle file, NtFile.BasicInfo basic, string mountInstance, bool root,
        PermissionAuthority authority, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var identity = ProtectedHexFile.Identity(file);
        StandardInfo standard;
        if (!GetInformation(file, 1 /* FileStandardInfo */, &standard, (uint)sizeof(StandardInfo)))
            throw new ReadFailure(PermissionReadStatus.Failed, "The held object's size and links could not be read.", Marshal.GetLastPInvokeError());
        var directory = NtFile.IsDirectory(basic.FileAttributes);
        if (root && !directory)
            throw new ReadFailure(PermissionReadStatus.Stale, "The held root is not a folder.");
        var kind = root ? PermissionObjectKind.VolumeRoot : directory ? PermissionObjectKind.Directory : PermissionObjectKind.RegularFile;
        return new FileStamp(new PermissionIdentity(identity, mountInstance, kind, authority), basic.FileAttributes, basic.ChangeTime,
            standard.NumberOfLinks, directory ? 0 : standard.EndOfFile, basic.LastWriteTime == 0 ? null : DateTime.FromFileTimeUtc(basic.LastWriteTime).Ticks);
    }

    /// <summary>FILE_STANDARD_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StandardInfo
    {
        public long AllocationSize;
        public long EndOfFile;
        public uint NumberOfLinks;
        public byte DeletePending;
        public byte Directory;
    }

    /// <summary>
    /// Queries the held file's security descriptor for <paramref name="information"/>, growing the
    /// buffer to the size Windows asks for, and decodes the bytes returned.
    /// </summary>
    private static T QuerySecurityDescriptor<T>(SafeFileHandle file, uint information, string operation,
        CancellationToken cancellation, ReadSecurityBytes<T> decode)
    {
        var query = new SecurityQuery<T> { file = file, information = information, cancellation = cancellation, decode = decode };
        var buffer = new byte[4096];
        // A descriptor that keeps growing between calls is given a few tries, then refused.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var status = NtQuerySecurity(buffer, out var needed, ref query);
            if (status >= 0) return query.decode(buffer.AsSpan(0, (int)Math.Min(needed == 0 ? (uint)buffer.Length : needed, (uint)buffer.Length)));
            if ((status != StatusBufferTooSmall && status != StatusBufferOverflow) || needed <= buffer.Length || needed > 16 << 20)
            {
                var error = StatusToDosError(status);
                throw new ReadFailure(error is 5 ? PermissionReadStatus.Denied : error is 1314 ? PermissionReadStatus.RequiresPrivilege
                    : PermissionReadStatus.Failed, operation + " failed: " + new Win32Exception(error).Message, error);
            }
            buffer = new byte[needed];
        }
        throw new ReadFailure(PermissionReadStatus.Stale, operation + " failed: the security descriptor kept changing size.");
    }

    /// <summary>
    /// Reads owner, group, DACL and label through the held handle into <paramref name="candidate"/>;
    /// sections not asked for keep the candidate's state.
    /// </summary>
    private static PermissionSnapshot ReadHeldDescriptor(PermissionSnapshot candidate, PermissionSections sections,
        SafeFileHandle file, CancellationToken cancellation)
    {
        var now = DateTimeOffset.UtcNow;
        return QuerySecurityDescriptor(file, DiscretionarySecurityInformation, "Read the held security descriptor", cancellation,
            descriptor => Decode(candidate, sections, descriptor, now));
    }

    /// <summary>Fills the owner, group, DACL and its control from one descriptor, for the sections asked for.</summary>
    private static PermissionSnapshot Decode(PermissionSnapshot candidate, PermissionSections sections, ReadOnlySpan<byte> descriptor,
        DateTimeOffset now)
    {
        var authority = candidate.Subject.Authority.Id;
        var control = WindowsPermissionDescriptor.Control(descriptor);
        var result = candidate;
        // The owner SID sits at offset 4 of the self-relative header and the group SID at 8.
        if ((sections & PermissionSections.Owner) != 0) result = result with { Owner = Named(WindowsPermissionDescriptor.PrincipalAt(descriptor, 4, authority)) };
        if ((sections & PermissionSections.Group) != 0) result = result with { Group = Named(WindowsPermissionDescriptor.PrincipalAt(descriptor, 8, authority)) };
        if ((sections & PermissionSections.Access) != 0)
            result = result with { Access = new(PermissionReadStatus.Available, Source, now, new PermissionAclValue(WindowsPermissionDescriptor.Dacl(descriptor, authority))) };
        if ((sections & PermissionSections.Inheritance) != 0)
            result = result with { Inheritance = new(PermissionReadStatus.Available, Source, now, control) };
        return result;

        PermissionObservation<Principal> Named(Principal? principal) => principal is { } value
            ? new(PermissionReadStatus.Available, Source, now, value)
            : new(PermissionReadStatus.Absent, Source, now, null, "The descriptor names no such account.");
    }

    /// <summary>
    /// True when the inspected DACL predates automatic inheritance: it is present but its control
    /// lacks SE_DACL_AUTO_INHERITED, so a whole-descriptor write must keep that form.
    /// </summary>
    private static bool HasLegacyDacl(PermissionSnapshot snapshot) =>
        snapshot.Inheritance.Value is { } control && (control.Flags & 0x0004) != 0 && (control.Flags & 0x0400) == 0;
}
