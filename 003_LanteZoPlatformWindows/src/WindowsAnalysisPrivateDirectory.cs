using System.Runtime.InteropServices;
using System.Security.Principal;
using LanteZo.Core.Analysis;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows.Archives;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// A private LanteZo data folder on a local NTFS or ReFS volume, held by its handle. Its parent is
/// walked to without following links; the folder itself is created (or reused) with the private
/// descriptor: this user owns it and a protected DACL grants only them. Files inside are created
/// relative to the held folder with the same descriptor, and published by a rename that never
/// replaces an existing name.
/// </summary>
public sealed partial class WindowsAnalysisPrivateDirectory : AnalysisPrivateDirectory
{
    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, Delete = 0x00010000, Synchronize = 0x00100000,
        ReadControl = 0x00020000, ListDirectory = 0x1, AddFile = 0x2, Traverse = 0x20, ReadAttributes = 0x80;
    private const uint DirectoryFile = 0x1, NonDirectoryFile = 0x40, OpenReparsePoint = 0x00200000;
    private const uint FileCreate = 2, FileOpenIf = 3;
    private const uint DirectoryAccess = ListDirectory | AddFile | Traverse | ReadAttributes | ReadControl | Synchronize;
    private readonly string _parentPath;
    private readonly string _name;
    private readonly string _owner;
    private readonly byte[] _privateSecurity;
    private readonly LocalIconFileLease _parent;
    private readonly SafeFileHandle _directory;
    private readonly string _parentIdentity;
    private readonly string _identity;
    private bool _disposed;

    public WindowsAnalysisPrivateDirectory(string parent, string name)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        if (AnalysisAdmission.Refusal() is { } refusal) throw new InvalidOperationException(refusal);
        if (!Path.IsPathFullyQualified(parent) || parent.IndexOf('\0') >= 0 || !AnalysisNames.IsOrdinaryChild(name, true))
            throw new ArgumentException("An absolute local parent and a single private directory name are required.");
        _parentPath = Path.GetFullPath(parent);
        _name = name;
        using (var account = WindowsIdentity.GetCurrent())
            _owner = account.User?.Value ?? throw new UnauthorizedAccessException("The private analysis owner is unavailable.");
        _privateSecurity = WindowsArchiveNative.PrivateSecurityDescriptor(_owner);
        _parent = LocalIconFileLease.TryOpenDirectory(_parentPath, LeaseLinks.Refuse, false)
            ?? throw new IOException("The analysis storage folder could not be held without following links.");
        try
        {
            _parentIdentity = ProtectedHexFile.Identity(_parent.LastHandle).ToString();
            // Free space and the file system are checked before the private folder is created.
            _ = ReadSpace(_parent.LastHandle);
            // An existing folder is reused only if it already is private to this user.
            _directory = NtFile.OpenOrThrow(_parent.LastHandle, name, DirectoryAccess, NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_WRITE,
                FileOpenIf, DirectoryFile | OpenReparsePoint, "Create the private analysis folder", 0x10, _privateSecurity);
            _identity = ProtectedHexFile.Identity(_directory).ToString();
            Verify();
        }
        catch
        {
            _directory?.Dispose();
            _parent.Dispose();
            throw;
        }
    }

    internal override void Verify()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The parent path must still lead to the held parent, and the name in it to the held folder.
        using (var named = LocalIconFileLease.TryOpenDirectory(_parentPath, LeaseLinks.Refuse, false))
            if (named is null || ProtectedHexFile.Identity(named.LastHandle).ToString() != _parentIdentity)
                throw new IOException("The private analysis storage ancestry changed.");
        using (var named = NtFile.OpenOrThrow(_parent.LastHandle, _name, ReadAttributes | Synchronize, NtFile.FILE_SHARE_ALL,
                   NtFile.FILE_OPEN, DirectoryFile | OpenReparsePoint, "Review the private analysis folder"))
            if (ProtectedHexFile.Identity(named).ToString() != _identity)
                throw new IOException("The selected analysis storage directory moved or changed.");
        WindowsArchiveNative.SourceDirectory(_directory);
        WindowsArchiveNative.RequirePrivateSecurity(_directory, _owner);
    }

    internal override (UInt128 BudgetBytes, UInt128 AvailableBytes) Space()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return ReadSpace(_directory);
    }

    /// <summary>The capacity and the space available to this user on the held folder's volume,
    /// which must be a local NTFS or ReFS volume.</summary>
    internal static unsafe (UInt128, UInt128) ReadSpace(SafeFileHandle folder)
    {
        var volume = WindowsArchiveNative.Volume(folder, false);
        if (volume.FileSystem is not ("NTFS" or "ReFS") || (volume.DeviceCharacteristics & 0x10) != 0)
            throw new IOException("Private analysis publication is unavailable on this file system.");
        // FILE_FS_FULL_SIZE_INFORMATION: total units, caller-available units, actual available
        // units, sectors per unit, bytes per sector.
        var info = stackalloc long[4];
        var status = NtQueryVolumeInformationFile(folder, out _, info, 32, 7 /* FileFsFullSizeInformation */);
        if (status < 0) throw NtFile.Error(status, "Read the private destination's free space");
        var sectors = (ulong)(uint)info[3];
        var bytes = (ulong)(uint)(info[3] >> 32);
        var unit = (UInt128)sectors * bytes;
        if (unit == 0) throw new IOException("Private destination capacity is unknown.");
        return (unit * (ulong)info[0], unit * (ulong)info[1]);
    }

    internal override AnalysisPrivateFile CreateStaging()
    {
        Verify();
        var name = ".staging-" + Guid.NewGuid().ToString("N");
        // FILE_ATTRIBUTE_HIDDEN | FILE_ATTRIBUTE_TEMPORARY; FILE_CREATE never reuses a name.
        var handle = NtFile.OpenOrThrow(_directory, name, GenericRead | GenericWrite | Delete | Synchronize | ReadControl, 0,
            FileCreate, NonDirectoryFile | OpenReparsePoint, "Create the private staging file", 0x2 | 0x100, _privateSecurity);
        try { return new PrivateFile(this, handle, name, writable: true); }
        catch { handle.Dispose(); throw; }
    }

    /// <summary>Opens an existing private entry for reading, sharing it with readers only; a
    /// missing entry throws FileNotFoundException.</summary>
    internal override AnalysisPrivateFile OpenRead(string name)
    {
        if (string.IsNullOrEmpty(name) || name is "." or ".." || name.IndexOfAny(['\\', '/', ':', '\0']) >= 0)
            throw new ArgumentException("A private entry name is required.", nameof(name));
        Verify();
        var status = NtFile.TryOpen(_directory, name, GenericRead | Synchronize | ReadControl, NtFile.FILE_SHARE_READ,
            NtFile.FILE_OPEN, NonDirectoryFile | OpenReparsePoint, out var handle, singleComponent: true);
        if (status == NtFile.STATUS_OBJECT_NAME_NOT_FOUND)
        {
            handle.Dispose();
            throw new FileNotFoundException("The private analysis entry does not exist.", name);
        }
        if (status < 0)
        {
            handle.Dispose();
            throw NtFile.Error(status, "Open the private analysis entry");
        }
        try { return new PrivateFile(this, handle, name, writable: false); }
        catch { handle.Dispose(); throw; }
    }

    internal override string[] Entries(CancellationToken cancellation)
    {
        Verify();
        cancellation.ThrowIfCancellationRequested();
        var opened = NtFile.TryReopenDirectoryForListing(_directory, out var listing);
        using (listing)
        {
            if (opened < 0) throw NtFile.Error(opened, "Enumerate the private catalog");
            if (ProtectedHexFile.Identity(listing).ToString() != _identity) throw new IOException("The private catalog directory changed.");
            var names = NtFile.List(listing, 64, cancellation).Select(entry => entry.Name).ToArray();
            Verify();
            return names;
        }
    }

    internal override AnalysisPrivateFile OpenPermissionJournal(string name)
    {
        PermissionJournalNames.Require(name);
        return OpenRead(name);
    }

    /// <summary>
    /// Creates a new permissions journal named <paramref name="leaf"/> in the private
    /// "permissions" folder under <paramref name="directory"/>, held exclusively. The journal owns
    /// the folder until it is closed.
    /// </summary>
    internal static PermissionJournalFile CreatePermissionJournal(string directory, string leaf, CancellationToken cancellation)
    {
        PermissionJournalNames.Require(leaf);
        cancellation.ThrowIfCancellationRequested();
        var parent = new WindowsAnalysisPrivateDirectory(directory, PermissionJournalNames.Directory);
        try { return parent.OpenNewPermissionJournal(Path.Combine(directory, PermissionJournalNames.Directory, leaf), leaf); }
        catch { parent.Dispose(); throw; }
    }

    private PermissionJournalFile OpenNewPermissionJournal(string displayPath, string leaf)
    {
        Verify();
        // Shared with nobody while the journal is open, so no other writer or reader interleaves.
        var handle = NtFile.OpenOrThrow(_directory, leaf, GenericRead | GenericWrite | Synchronize | ReadControl, 0,
            FileCreate, NonDirectoryFile | OpenReparsePoint, "Create the permissions journal", 0x80, _privateSecurity);
        try
        {
            var identity = ProtectedHexFile.Identity(handle).ToString();
            WindowsArchiveNative.Flush(_directory);
            var stream = new FileStream(handle, FileAccess.ReadWrite, 64 * 1024);
            return new PermissionJournalFile(displayPath, stream, () =>
            {
                Verify();
                WindowsArchiveNative.RequirePrivateSecurity(handle, _owner);
                using var named = NtFile.OpenOrThrow(_directory, leaf, ReadAttributes | Synchronize, NtFile.FILE_SHARE_ALL,
                    NtFile.FILE_OPEN, NonDirectoryFile | OpenReparsePoint, "Review the permissions journal name");
                if (ProtectedHexFile.Identity(named).ToString() != identity)
                    throw new IOException("The permissions journal name changed.");
            }, this);
        }
        catch { handle.Dispose(); throw; }
    }

    public override void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _directory.Dispose(); }
        finally { _parent.Dispose(); }
    }

    /// <summary>One private file: a staging file until it is published under its final name, or a
    /// published entry opened for reading.</summary>
    private sealed class PrivateFile : AnalysisPrivateFile
    {
        private readonly WindowsAnalysisPrivateDirectory _directory;
        private readonly SafeFileHandle _handle;
        private readonly FileStream _stream;
        private readonly bool _writable;
        private string _name;
        private bool _published, _disposed;
        private string? _publishedIdentity;

        internal PrivateFile(WindowsAnalysisPrivateDirectory directory, SafeFileHandle handle, string name, bool writable)
        {
            _directory = directory;
            _handle = handle;
            _name = name;
            _writable = writable;
            Verify();
            _stream = new FileStream(handle, writable ? FileAccess.ReadWrite : FileAccess.Read, 64 * 1024);
        }

        public override Stream Stream => _stream;

        internal override string Identity
        {
            get
            {
                Verify();
                return ProtectedHexFile.Identity(_handle).ToString();
            }
        }

        internal override string PublishedIdentity =>
            _publishedIdentity ?? throw new InvalidOperationException("Publication has not been confirmed.");

        /// <summary>Private, single-link and regular, and still under its name in the held folder.</summary>
        public override void Verify()
        {
            WindowsArchiveNative.RequirePrivateSecurity(_handle, _directory._owner);
            WindowsArchiveNative.Regular(_handle, long.MaxValue, requireSingleLink: true, mayRename: false);
            using var named = NtFile.OpenOrThrow(_directory._directory, _name, ReadAttributes | Synchronize, NtFile.FILE_SHARE_ALL,
                NtFile.FILE_OPEN, NonDirectoryFile | OpenReparsePoint, "Review the private file name");
            if (ProtectedHexFile.Identity(named) != ProtectedHexFile.Identity(_handle))
                throw new IOException("The private analysis file was replaced.");
        }

        public override void Flush() => _stream.Flush(true);

        /// <summary>Publishes the staging file under <paramref name="name"/>; an existing name is
        /// never replaced. After the rename, any failure to confirm it is reported as uncertain.</summary>
        public override void PublishNew(string name)
        {
            if (!_writable || _published) throw new InvalidOperationException("This private file cannot be published.");
            AnalysisPrivateNames.Entry(name);
            _directory.Verify();
            Verify();
            _stream.Flush(true);
            NtFile.Rename(_handle, _directory._directory, name, false);
            _published = true;
            _name = name;
            try
            {
                Verify();
                WindowsArchiveNative.Flush(_directory._directory);
                _directory.Verify();
                _publishedIdentity = ProtectedHexFile.Identity(_handle).ToString();
            }
            catch (Exception failure) { throw new AnalysisPublicationUncertainException(name, failure); }
        }

        /// <summary>An unpublished staging file is removed through its handle.</summary>
        public override void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (_writable && !_published) NtFile.DeleteOpen(_handle);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // The staging file keeps its hidden temporary name for the next cleanup.
            }
            finally
            {
                _stream.Dispose();
            }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatusBlock
    {
        public nint Status;
        public nint Information;
    }

    [DllImport("ntdll.dll")]
    private static extern unsafe int NtQueryVolumeInformationFile(SafeFileHandle file, out IoStatusBlock io, void* information, uint length, int kind);
}
