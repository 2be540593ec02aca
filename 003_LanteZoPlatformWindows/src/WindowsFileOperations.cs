using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using LanteZo.Platform.Windows.Archives;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Native;

namespace LanteZo.Platform.Windows;

/// <summary>File operations for Windows.</summary>
public partial class WindowsFileOperations : PortableFileOperations, LanteZo.Core.Jobs.IWindowsCopyArtifactRetirement, IEditCopyPublisher, IDecryptedCopyReviewProvider, ILegacyZipInPlacePublisher, IReviewedCopyDestinationProvider, ILegacyZipBackupRestorer
{
    private const string ZoneStream = ":Zone.Identifier";
    private const int MaxOriginMarkBytes = 64 * 1024;
    private const string EditCopyMarkLost =
        "Its download mark was not kept: the destination cannot store it, so the system may not warn when the copy is opened.";
    private const uint IdentifiedRemoveAccess = 0x00110180u;
    private const FileAttributes ZipLinkAttributes = FileAttributes.Normal | FileAttributes.Archive |
        FileAttributes.Hidden | FileAttributes.System | FileAttributes.NotContentIndexed;
    private const uint ZipLinkFileOptions = 0x00200040;
    private const uint COPY_FILE_FAIL_IF_EXISTS = 0x00000001;
    private const uint COPY_FILE_COPY_SYMLINK = 0x00000800;
    private const uint COPY_FILE_NO_BUFFERING = 0x00001000;
    private const uint COPY_FILE_ALLOW_DECRYPTED_DESTINATION = 0x00000008;
    private const uint COPY_FILE_NO_OFFLOAD = 0x00040000;
    private const uint COPY_FILE_DISABLE_PRE_ALLOCATION = 0x04000000;
    private const uint COPY_FILE_ENABLE_SPARSE_COPY = 0x20000000;
    private const int E_INVALIDARG = unchecked((int)0x80070057);
    private const int COPYFILE2_CALLBACK_CHUNK_FINISHED = 2;
    private const int COPYFILE2_CALLBACK_STREAM_STARTED = 3;
    private const int COPYFILE2_CALLBACK_STREAM_FINISHED = 4;
    private const int COPYFILE2_PROGRESS_CONTINUE = 0;
    private const int COPYFILE2_PROGRESS_CANCEL = 1;
    private const uint MOVEFILE_REPLACE_EXISTING = 0x00000001;
    private const uint MOVEFILE_WRITE_THROUGH = 0x00000008;
    private const int ERROR_ACCESS_DENIED = 5;
    private const int ERROR_SHARING_VIOLATION = 32;
    public const string SymbolicLinkPrivilegeMessage =
        "Creating symbolic links needs Developer Mode (Settings → System → For developers) or administrator rights. For a folder on a local drive, a junction works without either.";
    private const string EfsReplacementUnavailable =
        "This replacement cannot preserve the destination's EFS protection. The protected file was kept.";

    /// <summary>Wraps <c>GetFileInformationByHandle</c>.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static unsafe partial int GetFileInformationByHandle(
        nint __file_native, EditCopyFileInformation* __information_native);
    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static unsafe partial int GetFileInformationByHandle(
        nint __file_native, EfsCopyFileInformation* __info_native);
    /// <summary>Wraps <c>DeviceIoControl</c>.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static unsafe partial int DeviceIoControl(
        nint __file_native,
        uint __operation_native,
        nint __input_native,
        uint __inputBytes_native,
        byte* __output_native,
        uint __outputBytes_native,
        uint* __written_native,
        nint __overlapped_native);
    /// <summary>Wraps <c>ReOpenFile</c>: reopen an existing handle with new sharing and rights.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial nint ReOpenFile(
        nint __file_native,
        uint __access_native,
        uint __share_native,
        uint __flags_native);
    /// <summary>Wraps Kernel32's <c>CopyFile2</c>.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static unsafe partial int CopyFile2(
        char* __pwszExistingFileName_native,
        char* __pwszNewFileName_native,
        COPYFILE2_EXTENDED_PARAMETERS* __pExtendedParameters_native);

    /// <summary>Wraps <c>MoveFileExW</c>.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static unsafe partial int MoveFileExW(
        char* __lpExistingFileName_native,
        char* __lpNewFileName_native,
        uint __dwFlags_native);

    /// <summary>Wraps <c>DeleteFileW</c>: remove an existing ordinary (non-directory) file.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static unsafe partial int DeleteFileW(char* __lpFileName_native);

    /// <summary>Wraps <c>RemoveDirectoryW</c>: remove an existing empty directory.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static unsafe partial int RemoveDirectoryW(char* __lpPathName_native);

    /// <summary>Wraps <c>FindFirstStreamW</c>: open an enumeration of a file's NTFS data streams.</summary>
    [LibraryImport("kernel32.dll", EntryPoint = "FindFirstStreamW", SetLastError = true)]
    private static unsafe partial nint FindFirstStreamWRaw(
        char* __lpFileName_native,
        int __infoLevel_native,
        WIN32_FIND_STREAM_DATA* __data_native,
        uint __flags_native);

    /// <summary>Wraps <c>FindNextStreamW</c>: advance an enumeration to the next data stream.</summary>
    [LibraryImport("kernel32.dll", EntryPoint = "FindNextStreamW", SetLastError = true)]
    private static unsafe partial int FindNextStreamWRaw(
        nint __handle_native,
        WIN32_FIND_STREAM_DATA* __data_native);

    /// <summary>Wraps <c>FindClose</c>: stop a stream enumeration.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial int FindClose(nint __handle_native);

    /// <summary>Wraps <c>CreateDirectoryW</c>.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static unsafe partial int CreateDirectoryW(
        char* __lpPathName_native,
        nint __lpSecurityAttributes_native);

    /// <summary>Wraps <c>FlushFileBuffers</c>: forces a file's unwritten data and metadata to disk.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static partial int FlushFileBuffers(nint __hFile_native);

    /// <summary>Wraps <c>CreateFileW</c>.</summary>
    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true)]
    internal static unsafe partial nint CreateFileW(
        char* __name_native,
        uint __access_native,
        uint __share_native,
        nint __sa_native,
        uint __disposition_native,
        uint __flags_native,
        nint __template_native);

    /// <summary>Wraps <c>SetFileInformationByHandle</c>.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static unsafe partial int SetFileInformationByHandle(
        nint __handle_native,
        int __informationClass_native,
        void* __buffer_native,
        uint __size_native);

    /// <summary>Wraps <c>CreateHardLinkW</c>: adds a name to an existing file.</summary>
    [LibraryImport("kernel32.dll", SetLastError = true)]
    internal static unsafe partial int CreateHardLinkW(
        char* __linkPath_native,
        char* __existing_native,
        nint __security_native);

    /// <summary>Wraps <c>CreateFileW</c>.</summary>
    [LibraryImport("kernel32.dll", EntryPoint = "CreateFileW", SetLastError = true)]
    internal static unsafe partial nint CreateFileWRecovery(
        char* __name_native,
        uint __access_native,
        uint __share_native,
        nint __sa_native,
        uint __disposition_native,
        uint __flags_native,
        nint __template_native);

    LanteZo.Core.Jobs.DirectCopyCleanupResult LanteZo.Core.Jobs.IWindowsCopyArtifactRetirement.RetireIncomplete(
        LanteZo.Core.Jobs.CopyArtifactReceipt receipt, long observedLength, Action recordDurableIntent,
        CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows() || receipt.ExpectedLength is not > 0 || observedLength < 0 ||
            (receipt.ExpectedLength is { } exact && observedLength >= exact) || observedLength >= 64 * 1024 * 1024)
            return new(false, "Only a bounded incomplete Windows copy output can be retired.", null);
        long expected = receipt.ExpectedLength!.Value;
        try
        {
            string artifactPath = Path.GetFullPath(receipt.Artifact);
            string sourcePath = Path.GetFullPath(receipt.Source);
            LanteZo.Core.FileSystem.PathUtil.RequireOrdinaryWindowsPath(artifactPath);
            LanteZo.Core.FileSystem.PathUtil.RequireOrdinaryWindowsPath(sourcePath);
            string artifactParent = Path.GetDirectoryName(artifactPath)!;
            string sourceParent = Path.GetDirectoryName(sourcePath)!;
            using var artifactFolder = Shell.LocalIconFileLease.TryOpenDirectory(artifactParent, Shell.LeaseLinks.Refuse, true, null);
            using var sourceFolder = Shell.LocalIconFileLease.TryOpenDirectory(sourceParent, Shell.LeaseLinks.Refuse, true, null);
            if (artifactFolder is null || sourceFolder is null)
                return new(false, "The artifact or original source folder cannot be held without following a link.", null);

            WindowsArchiveNative.Volume(artifactFolder.LastHandle, true);
            ct.ThrowIfCancellationRequested();
            using SafeFileHandle artifactFile = NtFile.OpenOrThrow(
                artifactFolder.LastHandle, Path.GetFileName(artifactPath), 0x00110081u, 0u, 1u,
                ZipLinkFileOptions, "Claim the incomplete copy output");
            using SafeFileHandle sourceFile = NtFile.OpenOrThrow(
                sourceFolder.LastHandle, Path.GetFileName(sourcePath), 0x00100081u, 1u, 1u,
                ZipLinkFileOptions, "Claim the original copy source");
            WindowsArchiveNative.Regular(artifactFile, expected - 1, true, false);
            WindowsArchiveNative.Regular(sourceFile, expected, false, false);
            if (!MatchesReceipt(artifactFile, receipt, observedLength) ||
                RandomAccess.GetLength(sourceFile) != expected ||
                !PrefixMatches(sourceFile, artifactFile, observedLength, ct))
                return new(false, "The incomplete output, original source, or copied bytes changed; nothing was removed.", null);

            ct.ThrowIfCancellationRequested();
            recordDurableIntent();
            if (!MatchesReceipt(artifactFile, receipt, observedLength))
                return new(false, "The held output changed after its cleanup intent; inspect the retained journal.", artifactPath);
            BeforeReviewedCopyArtifactRetirement.Value?.Invoke();
            WindowsArchiveNative.DeleteExact(artifactFile);
            return new(true, "The exact incomplete Windows copy output was retired.", null);
        }
        catch (OperationCanceledException) { return new(false, "Cleanup was canceled before deletion.", null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Win32Exception or ArgumentException or NotSupportedException)
        {
            return new(false, "Native cleanup refused: " + ex.Message, receipt.Artifact);
        }
    }

    private static bool MatchesReceipt(
        SafeFileHandle file, LanteZo.Core.Jobs.CopyArtifactReceipt receipt, long observedLength)
    {
        if (!string.Equals(ProtectedHexFile.Identity(file).ToString(), receipt.Identity, StringComparison.OrdinalIgnoreCase))
            return false;
        var meta = NtFile.GetBasic(file);
        if (!string.Equals(((ulong)meta.CreationTime).ToString("X16"), receipt.BirthStamp, StringComparison.OrdinalIgnoreCase))
            return false;
        return RandomAccess.GetLength(file) == observedLength;
    }

    private static bool PrefixMatches(
        SafeFileHandle source, SafeFileHandle artifact, long length, CancellationToken ct)
    {
        byte[] a = new byte[MaxOriginMarkBytes], b = new byte[MaxOriginMarkBytes];
        for (long offset = 0; offset < length;)
        {
            ct.ThrowIfCancellationRequested();
            int part = (int)Math.Min(a.Length, length - offset);
            if (!ReadExact(source, a.AsSpan(0, part), offset) || !ReadExact(artifact, b.AsSpan(0, part), offset) ||
                !a.AsSpan(0, part).SequenceEqual(b.AsSpan(0, part))) return false;
            offset += part;
        }
        return true;
    }

    private static bool ReadExact(SafeFileHandle file, Span<byte> bytes, long offset)
    {
        while (!bytes.IsEmpty)
        {
            int read = RandomAccess.Read(file, bytes, offset);
            if (read <= 0) return false;
            bytes = bytes[read..];
            offset += read;
        }
        return true;
    }

    public override bool SupportsReviewedDirectoryCopy => true;
    public override IDisposable HoldRegularFile(string path, string? root = null)
        => WindowsIcons.IsLocal(path) ? Shell.LocalIconFileLease.TryOpen(path, Shell.LocalIconFileLease.ForTransfers, root) ?? throw new System.IO.IOException("The source path contains a link or cannot be held; it was not added to the archive.") : base.HoldRegularFile(path, root);
    public override IDisposable HoldDirectory(string path, string? root = null)
        => WindowsIcons.IsLocal(path) ? Shell.LocalIconFileLease.TryOpenDirectory(path, Shell.LocalIconFileLease.ForTransfers, false, root) ?? throw new System.IO.IOException("The destination folder path contains a link or cannot be held; nothing was written there.") : base.HoldDirectory(path, root);

    /// <summary>
    /// Whether a directory held by <paramref name="lease"/> is a reparse point
    /// or symlink itself — checked on the handle we hold, so nothing already
    /// opened is walked into.
    /// </summary>
    public override bool HeldDirectoryRedirected(IDisposable lease)
    {
        if (lease is not Shell.LocalIconFileLease local) return false;
        try { return NtFile.IsLink(local.LastHandle); }
        catch (Win32Exception) { return true; }
    }

    public override BoundTreeDeletion? DeleteTreeBound(string path, Action checkpoint, Func<string, bool>? deleteReadOnly = null)
    {
        if (!WindowsIcons.IsLocal(path)) return null;
        try
        {
            var r = new SecureFileOps(checkpoint, ElevationPaths.ToDisplayPath).DeleteTree(
                ElevationPaths.ToVolumePathForBoundOperation(path), null, null, deleteReadOnly);
            return new(r.Done, r.Failed, r.Problems) { ReadOnlyKept = r.ReadOnlyKept, InUse = r.InUse };
        }
        catch (Win32Exception ex) { throw new IOException(ex.Message, ex) { HResult = unchecked((int)0x80070000) | ex.NativeErrorCode }; }
    }

    public override string GetVolumeRoot(string path) => VolumeRootOf(path);
    public override bool CopyPreservesMetadata => true;

    internal static unsafe string VolumeRootOf(string path)
    {
        char* root = stackalloc char[1024];
        if (NativeMethods.GetVolumePathName(path, root, 1024)) return new string(root);
        return Path.GetPathRoot(path) ?? path;
    }

    public static bool RecycleBinExists(string path)
    {
        if (PathUtil.IsUncPath(path))
            return false;
        try
        {
            string root = Path.GetPathRoot(path)!;
            if (string.IsNullOrEmpty(root))
                return false;
            return NativeMethods.GetDriveType(root) == NativeMethods.DRIVE_FIXED;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    public override RecycleClassification ClassifyRecycle(string path, long size)
    {
        var (hasBin, free, total) = RecycleVolume(path);
        if (!hasBin)
            return RecycleClassification.Unavailable;
        if (path.Length > 240 && !path.StartsWith(@"\\?\", StringComparison.Ordinal))
            return RecycleClassification.Long;
        if (size > 0 && free > 0 && size > Math.Max(1L << 30, total / 20))
            return RecycleClassification.Large;
        return RecycleClassification.Eligible;
    }

    private (bool hasBin, long free, long total) RecycleVolume(string path)
    {
        string root = Path.GetPathRoot(path) ?? path;
        long now = Environment.TickCount64;
        if (_recycleVolumes.TryGetValue(root, out var hit) && now - hit.checkedAt < 10000)
            return (hit.hasBin, hit.freeBytes, hit.totalBytes);
        bool hasBin = RecycleBinExists(path);
        long free = -1, total = long.MaxValue;
        if (hasBin && NativeMethods.GetDiskFreeSpaceEx(root, out ulong callerFree, out ulong totalBytes, out _))
        {
            free = checked((long)Math.Min(callerFree, long.MaxValue));
            total = checked((long)Math.Min(totalBytes, long.MaxValue));
        }
        _recycleVolumes[root] = (now, hasBin, free, total);
        return (hasBin, free, total);
    }

    /// <summary>
    /// The Mark of the Web, which drives Explorer and Office's extra
    /// scrutiny of files that came from the internet.
    /// </summary>
    public override string? ReadOriginMark(string path)
        => ReadOriginMark(path, null, System.Threading.CancellationToken.None);

    public override IDisposable HoldArchivePackingInput(SafeFileHandle source) => HoldClearFileInput(source, "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");

    public override string? ReadArchiveSourceOriginMark(string path, string? identity, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using SafeFileHandle file = CreateFileForIdentity(Long(path), 0x00000080, 7u,
            0, 3, 0x02200000, 0);
        int e = file.IsInvalid ? Marshal.GetLastPInvokeError() : 0;
        ct.ThrowIfCancellationRequested();
        if (file.IsInvalid)
            throw new IOException("The archive source could not be held to check its download mark.",
                new Win32Exception(e));
        FileIdentity bound = ProtectedHexFile.Identity(file);
        if (identity != null && bound.ToString() != identity)
            throw new IOException("The archive source changed before its download mark could be checked.");
        ArchiveOuterEfs.RequireClear(file, "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
        using IDisposable transaction = (File.GetAttributes(file) & FileAttributes.Directory) == 0
            ? HoldArchivePackingInput(file)
            : null!;
        string? mark = ReadOriginMark(path, stream =>
        {
            if (ProtectedHexFile.Identity(stream) != bound)
                throw new IOException("The download mark does not belong to the captured archive source.");
            ArchiveOuterEfs.RequireClear(file, "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
            ArchiveOuterEfs.RequireClear(stream, "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
        }, ct);
        ArchiveOuterEfs.RequireClear(file, "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
        ct.ThrowIfCancellationRequested();
        return mark;
    }

    private static string? ReadOriginMark(string path, Action<SafeFileHandle>? verify, CancellationToken ct)
    {
        FileStream? stream;
        try
        {
            stream = new FileStream(path + ZoneStream, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        }
        catch (FileNotFoundException)
        {
            return null;  // absence is not ambiguity
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            throw new IOException("The file's download mark could not be read; it cannot be treated as absent.", ex);
        }
        using (stream)
        {
            verify?.Invoke(stream.SafeFileHandle);
            if (stream.Length > MaxOriginMarkBytes)
                throw new InvalidDataException("The file's download mark exceeds the supported 64 KiB limit.");
            byte[] buffer = new byte[MaxOriginMarkBytes + 1];
            int used = 0;
            while (used < buffer.Length)
            {
                ct.ThrowIfCancellationRequested();
                verify?.Invoke(stream.SafeFileHandle);
                int read = stream.Read(buffer, used, buffer.Length - used);
                verify?.Invoke(stream.SafeFileHandle);
                if (read == 0)
                    break;
                used += read;
            }
            if (used > MaxOriginMarkBytes)
                throw new InvalidDataException("The file's download mark grew beyond the supported 64 KiB limit.");
            using var reader = new StreamReader(new MemoryStream(buffer, 0, used, writable: false), Encoding.UTF8, true);
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Plants or replaces the mark. The restored timestamp matters: an
    /// archived copy of the file should not read as "downloaded just now"
    /// in every mark-aware program.
    /// </summary>
    public override bool WriteOriginMark(string path, string mark)
    {
        try
        {
            if (mark.Length > MaxOriginMarkBytes)
                return false;
            byte[] markBytes = Encoding.UTF8.GetBytes(mark);
            if (markBytes.Length > MaxOriginMarkBytes)
                return false;
            DateTime content = File.GetLastWriteTimeUtc(path);
            using var writer = new FileStream(path + ZoneStream, FileMode.Create, FileAccess.Write, FileShare.None);
            writer.Write(markBytes);
            File.SetLastWriteTimeUtc(writer.SafeFileHandle, content);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    IDisposable IEditCopyPublisher.HoldClearEditInput(SafeFileHandle source, string refusal)
        => HoldClearFileInput(source, refusal);

    internal static WindowsFileTransaction HoldClearFileInput(SafeFileHandle source, string refusal)
    {
        ArchiveOuterEfs.RequireClear(source, refusal);
        try { return WindowsFileTransaction.PinSource(source, refusal); }
        catch (Win32Exception ex)
        {
            ArchiveOuterEfs.RequireClear(source, refusal);
            int win32 = ex.NativeErrorCode;
            if (win32 is ERROR_SHARING_VIOLATION or 6800)
                throw new IOException("The input is busy, so LanteZo could not hold its EFS state. Close any program writing the file, then retry.", ex);
            throw new IOException("LanteZo could not hold the input's EFS state. " + ex.Message, ex);
        }
    }

    ISealedEditSnapshot? IEditCopyPublisher.SealSnapshot(EditDirectoryLease directory, string leaf, FileStream writer, CancellationToken ct)
    {
        static IOException ChangedSnapshot()
            => new("The private snapshot changed while LanteZo sealed it. Its files are kept.");
        ArchiveOuterEfs.RequireClear(writer.SafeFileHandle, "The temporary edit output is EFS-encrypted. LanteZo stopped before it could use that output.");
        if (!WindowsFileTransaction.CanEncrypt(writer.SafeFileHandle)) return null;
        string identity = directory.Identify(writer.SafeFileHandle);
        using FileStream witness = directory.OpenSharedRecord(leaf, ct);
        if (directory.Identify(witness.SafeFileHandle) != identity) throw ChangedSnapshot();
        writer.Dispose();
        ct.ThrowIfCancellationRequested();
        WindowsFileTransaction? transaction = null;
        FileStream? reader = null;
        try
        {
            transaction = new WindowsFileTransaction("LanteZo retained edit snapshot");
            SafeFileHandle heldReader = transaction.OpenHeldChild(
                directory.Handle, leaf, 0x80110000u);
            try { reader = new FileStream(heldReader, FileAccess.Read); }
            catch { heldReader.Dispose(); throw; }
            ArchiveOuterEfs.RequireClear(reader.SafeFileHandle, "The temporary edit output is EFS-encrypted. LanteZo stopped before it could use that output.");
            if (directory.Identify(reader.SafeFileHandle) != identity) throw ChangedSnapshot();
            return new SealedWindowsEditSnapshot(directory, leaf, reader, transaction);
        }
        catch (Exception ex)
        {
            try { reader?.Dispose(); }
            finally { transaction?.Dispose(); }
            ArchiveOuterEfs.RequireClear(witness.SafeFileHandle, "The temporary edit output is EFS-encrypted. LanteZo stopped before it could use that output.");
            if (ex is Win32Exception win32)
                throw new IOException("LanteZo could not hold the snapshot's EFS state. " + win32.Message, win32);
            throw;
        }
    }

    string IEditCopyPublisher.PublishEditCopy(SafeFileHandle capture, string sha256, long length, string destination, Action checkpoint, bool replaceExisting)
        => PublishEditCopyCore(capture, sha256, length, destination, checkpoint, null, replaceExisting);

    private static bool EditCopyDestinationOccupied(SafeFileHandle directory, string name)
    {
        int status = NtFile.TryOpen(
            directory, name, 0x00100080u,
            7u, 1 /*FILE_OPEN*/, 0x00200000u, out SafeFileHandle occupant);
        using (occupant)
        {
            if (status == NtFile.STATUS_OBJECT_NAME_NOT_FOUND) return false;
            if (status < 0) throw NtFile.Error(status, "Review the saved copy's destination");
            return true;
        }
    }

    private static SafeFileHandle OpenEditCopyNetworkFolder(string path)
    {
        SafeFileHandle folder = CreateFileForIdentity(Long(path), 0x001000A0u,
            3u, 0,
            3, 0x02200000 | 0x02000000, 0);
        if (!folder.IsInvalid) return folder;
        Win32Exception missing = new(Marshal.GetLastPInvokeError());
        folder.Dispose();
        throw missing;
    }
}
