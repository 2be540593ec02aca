/*
 * Opens an SMB target one path component at a time, starting at the share root. At each step it
 * checks, through the open handle, that the path stays under the captured share and that every
 * ancestor is still a directory. It also checks that the Windows SMB client reports a supported
 * dialect and no DFS, offline or reparse attributes. WalkSmb drives the walk, using OpenedSmbPath
 * to read each handle's final path and DescribeSmb to build one stamp per component. The remaining
 * members support security queries, wire conversion of audit entries, and records that pin a
 * reviewed target and an owner assignment, whose Verify rechecks what Review captured.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Elevation;

namespace LanteZo.Platform.Windows.Permissions;

internal sealed partial class WindowsPermissionService : IPermissionService
{
    /// <summary>
    /// Returns the handle of the last component and ownership of it passes to the caller. Observed
    /// holds the root at index 0 plus one slot per name, so names ["a","b"] fill indices 0 to 2.
    /// Security access is requested only on the final open, which is the root itself when Names is
    /// empty.
    /// </summary>
    private static SafeFileHandle WalkSmb(SmbTarget target, bool security, CancellationToken ct, out SmbStamp[] observed)
    {
        observed = new SmbStamp[target.Names.Length + 1];
        var current = Open(null, target.Root, security && target.Names.Length == 0, ct,
            0, 0, false, false);
        try
        {
            string resolved = OpenedSmbPath(current, ct);
            // After the two leading backslashes exactly one more must remain, so "\\server\share"
            // passes while "\\server" or "\\server\share\dir" fail. When an expected share was
            // captured, it must also match case-insensitively.
            if (resolved.Substring(2, resolved.Length - 2).Count(c => c == '\\') != 1
                || target.ExpectedShare is { } expectedShare &&
                    !string.Equals(resolved, expectedShare, StringComparison.OrdinalIgnoreCase))
            {
                throw new ReadFailure(PermissionReadStatus.AuthorityUnsupported,
                    "The Windows SMB share root differs from the captured path.");
            }

            var authority = new PermissionAuthority(PermissionAuthorityKind.WindowsSmbShare, resolved, 0);
            observed[0] = DescribeSmb(current, resolved, true, authority, ct);
            string path = resolved;
            for (int i = 0; i < target.Names.Length; i++)
            {
                // The child is opened relative to the still-open parent handle, and only then is
                // the parent disposed.
                var next = Open(current, target.Names[i], security && i == target.Names.Length - 1, ct,
                    0, 0, false, false);
                current.Dispose();
                current = next;
                path += "\\" + target.Names[i];
                // The path built by appending captured names must equal the path the handle
                // reports, so any component that opened somewhere else fails as Changed.
                if (!string.Equals(OpenedSmbPath(current, ct), path, StringComparison.OrdinalIgnoreCase))
                    throw new ReadFailure(PermissionReadStatus.Changed, "A Windows SMB path component resolved outside its captured share.");
                observed[i + 1] = DescribeSmb(current, path, false, authority, ct);
                // Only ancestors must be directories; the final component may be a file.
                if (i < target.Names.Length - 1 && observed[i + 1].Stamp.Identity.Kind != PermissionObjectKind.Directory)
                    throw new ReadFailure(PermissionReadStatus.Changed, "A Windows SMB ancestor is no longer a directory.");
            }
            // Clearing current hands the handle to the caller so the finally block does not
            // dispose it. On any exception, the last opened handle is disposed instead.
            var result = current;
            current = null;
            return result;
        }
        finally { current?.Dispose(); }
    }

    private static unsafe SmbStamp DescribeSmb(SafeFileHandle handle, string path, bool root,
        PermissionAuthority authority, CancellationToken ct)
    {
        var basic = NtFile.GetBasic(handle);
        if ((basic.FileAttributes & UnsafeAttributes) != 0)
            throw new ReadFailure(PermissionReadStatus.AuthorityUnsupported,
                "A Windows SMB entry is a reparse point, offline, or requires recall.");
        RemoteProtocolInfo remote;
        // The protocol record must be returned with version at least 3, size at least 64, the
        // LanMan provider and a major dialect of 2 or 3.
        if (!GetInformation(handle, FileRemoteProtocolInfo, &remote,
                (uint)sizeof(RemoteProtocolInfo)) || remote.Version < 3 || remote.Size < 64 ||
            remote.Provider != WNNC_NET_LANMAN ||
            remote.Major is not (2 or 3))
            throw new ReadFailure(PermissionReadStatus.AuthorityUnsupported,
                "The inspected handle did not report a supported Windows SMB dialect.");
        if ((remote.Flags & REMOTE_PROTOCOL_INFO_FLAG_OFFLINE) != 0)
            throw new ReadFailure(PermissionReadStatus.Offline, "The Windows SMB client reports this entry offline.");
        // A set 8u bit in ShareCapabilities or either DFS share flag rejects the entry.
        if ((remote.ShareCapabilities & 8u) != 0
            || (remote.ShareFlags & (SHI1005_FLAGS_DFS | SHI1005_FLAGS_DFS_ROOT)) != 0)
            throw new ReadFailure(PermissionReadStatus.AuthorityUnsupported,
                "Windows SMB DFS paths lack a corroborated permissions route.");
        // For example, Major 3, Minor 1 and Revision 1 give "3.1.1", formatted with the invariant
        // culture.
        string version = FormattableString.Invariant($"{remote.Major}.{remote.Minor}.{remote.Revision}");
        var stamp = ReadFileStamp(handle, basic, authority.Id, root, authority, ct);
        return new(path, stamp, version, remote.Flags, remote.ShareCapabilities, remote.ShareFlags);
    }

    /// <summary>
    /// Tries a 512-character stack buffer first. If the call returns a count at least that large,
    /// the count is the required size, and the call is retried once with a heap buffer of that size
    /// while the count is under 32768. A zero count, or one still not smaller than the buffer, is
    /// rejected. The returned text is "\\" plus everything after UncPrefix, with trailing
    /// backslashes trimmed.
    /// </summary>
    private static unsafe string OpenedSmbPath(SafeFileHandle handle, CancellationToken ct)
    {
        const uint FileNameOpened = 8;
        const uint MaxPathCharacters = 32768;
        ct.ThrowIfCancellationRequested();
        Span<char> buffer = stackalloc char[512];
        uint characters;
        fixed (char* pointer = &MemoryMarshal.GetReference(buffer))
        {
            characters = GetOpenedFileName(handle, pointer, (uint)buffer.Length, FileNameOpened);
        }
        if (characters >= buffer.Length && characters < MaxPathCharacters)
        {
            buffer = new char[(int)characters];
            fixed (char* pointer = &MemoryMarshal.GetReference(buffer))
            {
                characters = GetOpenedFileName(handle, pointer, (uint)buffer.Length, FileNameOpened);
            }
        }
        ct.ThrowIfCancellationRequested();
        if (characters == 0 || characters >= buffer.Length
            || !((ReadOnlySpan<char>)buffer[..(int)characters]).StartsWith(UncPrefix.AsSpan(), StringComparison.OrdinalIgnoreCase))
            throw new ReadFailure(PermissionReadStatus.AuthorityUnsupported,
                "Windows did not corroborate the SMB share path by handle.");
        return @"\\" + buffer.Slice(UncPrefix.Length, (int)characters - UncPrefix.Length).ToString()
            .TrimEnd('\\');
    }

    [LibraryImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", SetLastError = true)]
    private static unsafe partial uint GetOpenedFileName(SafeFileHandle file, char* name, uint length, uint flags);

    /// <summary>
    /// Entries are keyed weakly by handle, so the table does not keep a handle alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SafeFileHandle, object> CloudClearedByParent = new();
    private static readonly object CloudClearedMarker = new();

    /// <summary>
    /// Maps a zero native error to null and passes any other value through.
    /// </summary>
    internal static int? PreflightNtError(FileSecurityDescriptorRead value) => value.NativeError == 0 ? null : value.NativeError;
    /// <summary>
    /// A null entry maps to null. Otherwise CanEditFileEntry must accept the entry before its
    /// Principal and Mask are read through Value.
    /// </summary>
    internal static ElevatedFileSecurityRule? ToWire(WindowsAuditAce? entry)
    {
        if (entry is null) return null;
        if (!WindowsPermissionAuditPatch.CanEditFileEntry(entry))
            throw new NotSupportedException("Choose a known explicit audit entry with a SID.");
        return new(ElevatedFileSecurityRuleType.DeclaredAlert, entry.Principal!.Value.Id, entry.Mask!.Value,
            entry.Flags);
    }

    private static unsafe int NtQuerySecurity<T>(byte[] destination, out uint resultLength, ref SecurityQuery<T> query)
    {
        // Cancellation is checked before the native call, and the destination array is pinned only
        // for the duration of that call.
        query.cancellation.ThrowIfCancellationRequested();
        fixed (byte* bytes = destination) return NtQuerySecurityObject(query.file, query.information, bytes,
            (uint)destination.Length, out resultLength);
    }

    internal sealed record AccessTreeRow(string Path, int RulePosition, bool AlreadyPresent);
    internal sealed record AccessTreeReview(ReviewedPermissionOperation Operation, ImmutableArray<AccessTreeRow> Rows,
        int Directories);

    private sealed record ReviewedTarget(string VolumeSerial, IReadOnlyList<string> FileIds,
        PermissionObjectKind Kind, uint LinkCount)
    {
        internal static ReviewedTarget Of(ElevatedFileSecurityScope scope) =>
            new(scope.VolumeSerial, scope.FileIds, scope.Kind, scope.LinkCount);
        /// <summary>
        /// The volume serial is formatted as 16 uppercase hex digits so it compares equal to the
        /// scope's string form. File ids follow the pin chain's order, and LinkCount must have a
        /// value.
        /// </summary>
        internal static ReviewedTarget Of(PermissionBinding binding, WindowsInspectionPin pin) =>
            new(binding.Identity.Object.VolumeSerial.ToString("X16", CultureInfo.InvariantCulture),
                pin.Chain.Select(entry => entry.Identity.Object.FileId).ToArray(),
                binding.Identity.Kind, binding.LinkCount!.Value);
    }
    internal readonly record struct OwnerAssignment(Principal Principal, WindowsPermissionToken.Stamp RequesterToken,
        WindowsPermissionToken.Stamp ActingToken, bool CanUseWriteOwner)
    {
        /// <summary>
        /// Rejects an owner that the requesting token cannot assign. CanUseWriteOwner records
        /// whether the acting token could also assign it.
        /// </summary>
        internal static OwnerAssignment Review(Principal requested, WindowsPermissionToken.OwnerSet requester,
            WindowsPermissionToken.OwnerSet actor)
        {
            if (!requester.Choices.Contains(requested))
                throw new UnauthorizedAccessException("The selected owner is not assignable by the authenticated requesting token.");
            return new(requested, requester.Stamp, actor.Stamp, actor.Choices.Contains(requested));
        }
        internal void Verify(WindowsPermissionToken.OwnerSet requester, WindowsPermissionToken.OwnerSet actor)
        {
            // Any change in either token stamp, in the requester's ability to assign the owner, or
            // in the actor's ability recorded at Review raises a conflict.
            if (RequesterToken != requester.Stamp || ActingToken != actor.Stamp
                || !requester.Choices.Contains(Principal)
                || actor.Choices.Contains(Principal) != CanUseWriteOwner)
                throw new PermissionBindingConflictException(
                    "A Windows token or its assignable owner choices changed during authorization.");
        }
    }
}
