using System.ComponentModel;
using System.Runtime.InteropServices;
using LanteZo.Core.Permissions;
using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Permissions;

/// <summary>
/// The verified-handle walk of the ordinary Windows permission route: every name is opened
/// relative to the handle of its folder, never through a reparse point, and stamped by handle;
/// the inspection keeps the object's handle until a change takes it.
/// </summary>
internal sealed partial class WindowsPermissionService
{
    private const uint ReadControl = 0x00020000, AccessSystemSecurity = 0x01000000;
    private const uint DirectoryFile = 0x1, NonDirectoryFile = 0x40, OpenForBackupIntent = 0x4000, OpenReparsePoint = 0x00200000;
    private const uint RecallAttributes = 0x1000u | 0x40000u | 0x400000u;

    /// <summary>
    /// Opens <paramref name="name"/> relative to <paramref name="parent"/> (a full path when there is
    /// none) to read its attributes and security, plus <paramref name="access"/>, and the SACL with
    /// <paramref name="security"/>; all sharing, the object itself rather than a reparse target,
    /// plus <paramref name="options"/>; a folder or a file only when asked.
    /// </summary>
    private static SafeFileHandle Open(SafeFileHandle? parent, string name, bool security, CancellationToken ct,
        uint access, uint options, bool requireDirectory, bool requireFile)
    {
        ct.ThrowIfCancellationRequested();
        var status = NtFile.TryOpen(parent, name,
            ReadControl | NtFile.FILE_READ_ATTRIBUTES | NtFile.SYNCHRONIZE | (security ? AccessSystemSecurity : 0) | access,
            7, 1 /* FILE_OPEN */,
            OpenReparsePoint | OpenForBackupIntent | options | (requireDirectory ? DirectoryFile : 0) | (requireFile ? NonDirectoryFile : 0),
            out var handle, singleComponent: parent is not null);
        if (status >= 0) return handle;
        handle.Dispose();
        var error = StatusToDosError(status);
        throw new ReadFailure(error switch
        {
            2 or 3 or 123 => PermissionReadStatus.Gone,
            5 => PermissionReadStatus.Denied,
            1314 => PermissionReadStatus.RequiresPrivilege,
            _ => PermissionReadStatus.Failed,
        }, "Open " + name + " for its security: " + new Win32Exception(error).Message, error);
    }

    /// <summary>
    /// Screens a held object: a reparse point is never entered, an offline or recall-on-access
    /// entry only when its recall state was already cleared; then its stamp. With
    /// <paramref name="verifyAudit"/> the stamp is read twice and must agree, so an object that
    /// changes during the screen is refused.
    /// </summary>
    private static FileStamp Screen(SafeFileHandle file, string mountInstance, bool volumeRoot, PermissionAuthority authority,
        CancellationToken ct, bool verifyAudit, bool recallCleared = false)
    {
        ct.ThrowIfCancellationRequested();
        var basic = NtFile.GetBasic(file);
        if (NtFile.IsReparsePoint(basic.FileAttributes))
            throw new ReadFailure(PermissionReadStatus.Unsupported, "The item is a reparse point; its permissions are not followed.");
        if (!recallCleared && (basic.FileAttributes & RecallAttributes) != 0)
            throw new ReadFailure(PermissionReadStatus.Offline, "The item is offline or must be recalled before it is read.");
        var stamp = ReadFileStamp(file, basic, mountInstance, volumeRoot, authority, ct);
        if (verifyAudit && ReadFileStamp(file, NtFile.GetBasic(file), mountInstance, volumeRoot, authority, ct) != stamp)
            throw new ReadFailure(PermissionReadStatus.Stale, "The item changed while it was screened.");
        return stamp;
    }

    /// <summary>
    /// Walks from the volume root to the object, returning the handle of its folder (the root
    /// itself for a volume root) and, in <paramref name="file"/>, the object's own handle opened
    /// with <paramref name="access"/> (and the SACL with <paramref name="security"/>). The chain
    /// holds the stamp of every level. Only NTFS is walked, ReFS when <paramref name="qualifyReFS"/>
    /// is set, and removable media only with <paramref name="qualifyRemovable"/>; the walk never
    /// leaves the volume it started on.
    /// </summary>
    private static SafeFileHandle Walk(string root, string[] names, PermissionAuthority authority, CancellationToken ct,
        out SafeFileHandle file, out FileStamp[] chain, out PermissionBinding binding, uint access, bool security,
        bool qualifyReFS, bool? qualifyRemovable)
    {
        if (names.Length >= PermissionSnapshots.MaxPathDepth)
            throw new ReadFailure(PermissionReadStatus.ReferenceTooDeep, "The path is too deep for a permission walk.");
        var directory = Open(null, root, false, ct, 0, 0, true, false);
        SafeFileHandle? current = null;
        try
        {
            var (fileSystem, readOnly, serial) = Volume(directory);
            var removable = GetDriveType(root) == 2 /* DRIVE_REMOVABLE */;
            if (fileSystem != "NTFS" && !(qualifyReFS && fileSystem == "ReFS"))
                throw new ReadFailure(PermissionReadStatus.AuthorityUnsupported, "Windows permissions are reviewed on local NTFS volumes; this one is " + fileSystem + ".");
            if (removable && qualifyRemovable != true)
                throw new ReadFailure(PermissionReadStatus.AuthorityUnsupported, "Permissions on removable media are not reviewed here.");
            var mountInstance = "windows:" + serial.ToString("X8", System.Globalization.CultureInfo.InvariantCulture) + ":" + root;
            chain = new FileStamp[names.Length + 1];
            chain[0] = Screen(directory, mountInstance, true, authority, ct, true);
            if (names.Length == 0)
                current = Open(null, root, security, ct, access, 0, true, false);
            for (var i = 0; i < names.Length; i++)
            {
                var last = i == names.Length - 1;
                var next = Open(directory, names[i], security && last, ct, last ? access : 0, 0, !last, false);
                chain[i + 1] = Screen(next, mountInstance, false, authority, ct, true);
                if (chain[i + 1].Identity.Object.VolumeSerial != chain[0].Identity.Object.VolumeSerial)
                {
                    next.Dispose();
                    throw new ReadFailure(PermissionReadStatus.Unsupported, "The path crosses into another volume.");
                }
                if (last) current = next;
                else { directory.Dispose(); directory = next; }
            }
            var held = Screen(current!, mountInstance, names.Length == 0, authority, ct, true);
            if (held != chain[^1]) throw new ReadFailure(PermissionReadStatus.Stale, "The item changed while it was opened.");
            binding = new PermissionBinding(held.Identity, fileSystem, root, held.Links, readOnly) { RemovableMedia = removable };
            file = current!;
            current = null;
            var result = directory;
            directory = null!;
            return result;
        }
        finally
        {
            current?.Dispose();
            directory?.Dispose();
        }
    }

    /// <summary>The file system name, read-only state and serial of the volume a handle lies on.</summary>
    private static unsafe (string FileSystem, bool ReadOnly, uint Serial) Volume(SafeFileHandle handle)
    {
        var name = stackalloc char[64];
        if (!GetVolumeInformationByHandle(handle, null, 0, out var serial, out _, out var flags, name, 64))
            throw new ReadFailure(PermissionReadStatus.Failed, "The volume of the item could not be read.", Marshal.GetLastPInvokeError());
        // FILE_READ_ONLY_VOLUME.
        return (new string(name), (flags & 0x00080000) != 0, serial);
    }

    /// <summary>
    /// The inspected object must still be reachable by the same names, with the same chain and
    /// binding, and its held handle must still be that object; before a write the volume must also
    /// still be writable.
    /// </summary>
    private static void CheckPinnedSecurityTarget(PermissionSnapshot original, WindowsInspectionPin pin, bool beforeWrite, CancellationToken ct)
    {
        try
        {
            using var directory = Walk(pin.Root, pin.Names, original.Subject.Authority, ct, out var file, out var chain, out var binding,
                0, false, original.Binding.FileSystem == "ReFS", original.Binding.RemovableMedia);
            using (file)
            {
                var held = Screen(pin.File, original.Binding.Identity.MountInstance, pin.Names.Length == 0, original.Subject.Authority, ct, true);
                if (!SameChain(pin.Chain, chain) || binding != original.Binding || held != pin.Chain[^1])
                    throw new PermissionBindingConflictException("The reviewed Windows object or its original names changed.");
                if (beforeWrite && binding.ReadOnly != false)
                    throw new PermissionBindingConflictException("The reviewed Windows volume is no longer writable.");
            }
        }
        catch (ReadFailure failure) { throw ReadError(failure); }
    }

    /// <summary>
    /// Flushes the changed object to disk through a fresh walk to it; the reason it could not be
    /// flushed, or null.
    /// </summary>
    private static string? FlushRefusal(string root, string[] names, PermissionAuthority authority, CancellationToken ct, PermissionBinding binding)
    {
        try
        {
            // FILE_WRITE_DATA (FILE_ADD_FILE on a folder), which FlushFileBuffers needs.
            using var directory = Walk(root, names, authority, ct, out var file, out _, out var current, 0x2, false,
                binding.FileSystem == "ReFS", binding.RemovableMedia);
            using (file)
            {
                if (current.Identity != binding.Identity)
                    return "The changed object was replaced before its security could be flushed to disk.";
                return FlushFileBuffers(file) ? null
                    : "The security change could not be flushed to disk: " + new Win32Exception(Marshal.GetLastPInvokeError()).Message;
            }
        }
        catch (Exception e) when (e is ReadFailure or IOException or UnauthorizedAccessException or Win32Exception)
        {
            return "The security change could not be flushed to disk: " + e.Message;
        }
    }

    /// <summary>
    /// Reads the requested sections of one local object through the verified walk. The audit
    /// section needs the security privilege, which an ordinary window does not hold, so it is
    /// reported as such. The inspection keeps the object's handle until a change takes it.
    /// </summary>
    public PermissionInspection Inspect(PermissionSubject subject, PermissionSections sections, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
            return PermissionSnapshots.Unavailable(subject, sections, PermissionReadStatus.Unsupported, "This permissions reader requires Windows.", Source);
        if (!PermissionSnapshots.IsFileSystemSubject(subject) || subject.Authority.Kind != PermissionAuthorityKind.Local)
            return PermissionSnapshots.Unavailable(subject, sections, PermissionReadStatus.Unsupported, "This reader requires a local file or folder.", Source);
        SafeFileHandle? file = null;
        try
        {
            var (root, names) = SplitLocalPath(subject.RawLocator);
            using var directory = Walk(root, names, subject.Authority, cancellationToken, out file, out var chain, out var binding, 0, false, false, false);
            var stamp = chain[^1];
            if (!PermissionSnapshots.Matches(subject, binding.Identity) || !PermissionSnapshots.MatchesListing(subject,
                    stamp.Identity.Kind == PermissionObjectKind.RegularFile ? stamp.Size : null, stamp.ModifiedUtcTicks))
                throw new ReadFailure(PermissionReadStatus.Stale, "The original object or listing metadata changed.");
            var now = DateTimeOffset.UtcNow;
            var snapshot = ReadHeldDescriptor(PermissionSnapshots.Create(subject, PermissionModel.Windows, binding, sections, now, Source,
                PermissionReadStatus.Unavailable, "This section is unavailable on the active permissions route."), sections, file, cancellationToken);
            if ((sections & PermissionSections.Audit) != 0)
                snapshot = snapshot with
                {
                    Audit = new(PermissionReadStatus.RequiresPrivilege, Source, now, null,
                        "Reading audit rules needs the security privilege of an administrator.", 1314)
                };
            snapshot = PermissionSnapshots.WithCapabilities(snapshot, sections);
            // The object must not have changed while its sections were read.
            if (Screen(file, binding.Identity.MountInstance, names.Length == 0, subject.Authority, cancellationToken, true) != stamp)
                throw new ReadFailure(PermissionReadStatus.Stale, "The original object changed during inspection.");
            var pin = new WindowsInspectionPin(file, root, names, chain);
            file = null;
            return new PermissionInspection(snapshot, pin);
        }
        catch (ReadFailure failure)
        {
            return PermissionSnapshots.Unavailable(subject, sections, failure.Status, failure.Message, Source, failure.Error);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Win32Exception or InvalidDataException)
        {
            return PermissionSnapshots.Unavailable(subject, sections, PermissionReadStatus.Failed, exception.Message, Source);
        }
        finally
        {
            file?.Dispose();
        }
    }

    [LibraryImport("kernel32.dll", EntryPoint = "GetVolumeInformationByHandleW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetVolumeInformationByHandle(SafeFileHandle file, char* volumeName, uint volumeNameSize,
        out uint serial, out uint maximumComponent, out uint flags, char* fileSystemName, uint fileSystemNameSize);

    [LibraryImport("kernel32.dll", EntryPoint = "GetDriveTypeW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial uint GetDriveType(string root);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool FlushFileBuffers(SafeFileHandle file);
}
