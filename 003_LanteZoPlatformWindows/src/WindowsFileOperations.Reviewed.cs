using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// Reviewed moves, edit-copy publication and the EFS-aware copy engine, each bound to held
/// folders and to the identities a review recorded.
/// </summary>
public partial class WindowsFileOperations
{
    /// <summary>
    /// Moves the item only while both folders are the reviewed ones and the source name still opens
    /// the reviewed object; the held object itself is renamed, never a name resolved again, and an
    /// existing destination is never replaced.
    /// </summary>
    public BoundMove? MoveIdentifiedReviewed(string source, string destination, string expectedIdentity,
        string expectedSourceParent, string expectedDestinationParent, CancellationToken ct, ReviewedMoveContent? content = null)
    {
        if (!OperatingSystem.IsWindows()) return null;
        string? sourceParent = Path.GetDirectoryName(Path.GetFullPath(source));
        string? destinationParent = Path.GetDirectoryName(Path.GetFullPath(destination));
        if (sourceParent == null || destinationParent == null)
            return new(false, true, "A drive root cannot be moved.");
        using var from = LocalIconFileLease.TryOpenDirectory(sourceParent, LeaseLinks.Refuse, true, null);
        using var to = LocalIconFileLease.TryOpenDirectory(destinationParent, LeaseLinks.Refuse, true, null);
        if (from == null || to == null)
            return new(false, true, "A folder of the move is reached through a link or cannot be held; nothing was moved.");
        try
        {
            if (!string.Equals(ProtectedHexFile.Identity(from.LastHandle).ToString(), expectedSourceParent, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(ProtectedHexFile.Identity(to.LastHandle).ToString(), expectedDestinationParent, StringComparison.OrdinalIgnoreCase))
                return new(false, true, "A folder of the move changed since it was reviewed; nothing was moved.");
            ct.ThrowIfCancellationRequested();
            // DELETE | SYNCHRONIZE | FILE_READ_ATTRIBUTES (+ GENERIC_READ to prove content), the entry itself.
            using var item = NtFile.OpenOrThrow(from.LastHandle, Path.GetFileName(source),
                0x00110080u | (content != null ? 0x80000000u : 0u), NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_DELETE,
                NtFile.FILE_OPEN, NtFile.FILE_OPEN_REPARSE_POINT, "Hold the reviewed item for its move");
            if (!string.Equals(ProtectedHexFile.Identity(item).ToString(), expectedIdentity, StringComparison.OrdinalIgnoreCase))
                return new(false, true, "Another object now has this name; nothing was moved.");
            if (content != null && !MatchesContent(item, content, ct))
                return new(false, true, "The item's content changed since it was reviewed; nothing was moved.");
            BeforeIdentifiedMove.Value?.Invoke(source);
            ct.ThrowIfCancellationRequested();
            try { NtFile.Rename(item, to.LastHandle, Path.GetFileName(destination), replace: false); }
            catch (IOException error) when ((error.HResult & 0xFFFF) is 80 or 183)
            {
                return new(false, false, "An item with the destination name already exists; nothing was moved.");
            }
            // The held object must still be the reviewed one under its new name.
            return string.Equals(ProtectedHexFile.Identity(item).ToString(), expectedIdentity, StringComparison.OrdinalIgnoreCase)
                ? new(true, false)
                : new(true, true, "The moved object no longer reports its reviewed identity.") { Uncertain = true };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or Win32Exception)
        {
            return new(false, false, error.Message);
        }
    }

    private static bool MatchesContent(SafeFileHandle item, ReviewedMoveContent content, CancellationToken ct)
    {
        if (RandomAccess.GetLength(item) != content.Length
            || DateTime.FromFileTimeUtc(NtFile.GetBasic(item).LastWriteTime) != content.ModifiedUtc) return false;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1024 * 1024];
        long done = 0;
        while (done < content.Length)
        {
            ct.ThrowIfCancellationRequested();
            int read = RandomAccess.Read(item, buffer.AsSpan(0, (int)Math.Min(buffer.Length, content.Length - done)), done);
            if (read == 0) return false;
            hash.AppendData(buffer.AsSpan(0, read));
            done += read;
        }
        return string.Equals(Convert.ToHexString(hash.GetHashAndReset()), content.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Writes the captured bytes into a new private name in the destination folder, proves their
    /// digest, then renames that held file to the destination name (replacing it only when asked).
    /// Returns the published file's identity.
    /// </summary>
    private static string PublishEditCopyCore(SafeFileHandle capture, string sha256, long length, string destination,
        Action checkpoint, Action? beforePublish, bool replaceExisting)
    {
        string full = Path.GetFullPath(destination);
        string parent = Path.GetDirectoryName(full) ?? throw new IOException("A saved copy needs a folder.");
        string leaf = Path.GetFileName(full);
        using var lease = LocalIconFileLease.TryOpenDirectory(parent, LeaseLinks.Refuse, true, null);
        using SafeFileHandle? network = lease == null && full.StartsWith(@"\\", StringComparison.Ordinal)
            ? OpenEditCopyNetworkFolder(parent) : null;
        SafeFileHandle folder = lease?.LastHandle ?? network
            ?? throw new IOException("The saved copy's folder is reached through a link or cannot be held.");
        if (!replaceExisting && EditCopyDestinationOccupied(folder, leaf))
            throw new IOException("An item with the saved copy's name already exists.");
        string temporary = "." + leaf + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        // GENERIC_READ | GENERIC_WRITE | DELETE | SYNCHRONIZE, no sharing, FILE_CREATE
        using var output = NtFile.OpenOrThrow(folder, temporary, 0xC0110000u, 0u, 2u, ZipLinkFileOptions,
            "Create the saved copy");
        bool published = false;
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1024 * 1024];
            long done = 0;
            while (done < length)
            {
                checkpoint();
                int read = RandomAccess.Read(capture, buffer.AsSpan(0, (int)Math.Min(buffer.Length, length - done)), done);
                if (read == 0) throw new IOException("The captured edit ended early.");
                RandomAccess.Write(output, buffer.AsSpan(0, read), done);
                hash.AppendData(buffer.AsSpan(0, read));
                done += read;
            }
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), sha256, StringComparison.OrdinalIgnoreCase)
                || RandomAccess.GetLength(output) != length)
                throw new IOException("The captured edit changed while it was copied.");
            if (FlushFileBuffers(output.DangerousGetHandle()) == 0)
                throw new IOException("The saved copy could not be written to disk.", new Win32Exception(Marshal.GetLastPInvokeError()));
            checkpoint();
            beforePublish?.Invoke();
            NtFile.Rename(output, folder, leaf, replaceExisting);
            published = true;
            return ProtectedHexFile.Identity(output).ToString();
        }
        finally
        {
            // An unpublished copy is removed through its own handle.
            if (!published)
            {
                try { NtFile.DeleteOpen(output); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>The reviewed source of a decrypted copy must still be a regular EFS-protected file.</summary>
    private static void RequireEfsCopySource(SafeFileHandle source)
    {
        uint attributes = NtFile.GetBasic(source).FileAttributes;
        if (NtFile.IsDirectory(attributes) || NtFile.IsReparsePoint(attributes) || (attributes & 0x4000u) == 0)
            throw new IOException("The reviewed source is no longer an EFS-protected file.");
    }

    /// <summary>Whether two handles hold the same object.</summary>
    private static bool SameDestination(SafeFileHandle first, SafeFileHandle second) =>
        ProtectedHexFile.Identity(first) == ProtectedHexFile.Identity(second);

    /// <summary>
    /// Copies one file with the Windows copy engine. A decrypted copy may leave EFS only through its
    /// review, which checks both engine handles when the first stream opens.
    /// </summary>
    private void CopyFileCore(string source, string destination, FileCopyOptions options, CopyProgressCallback? progress,
        CancellationToken ct, DecryptedCopyReview? review)
    {
        Exception? failure = null;
        CopyProgressRoutine routine = (total, transferred, _, _, _, reason, sourceHandle, destinationHandle, _) =>
        {
            if (ct.IsCancellationRequested) return 1; // PROGRESS_CANCEL
            try
            {
                if (reason == 1 /* CALLBACK_STREAM_SWITCH */) review?.CheckStream(sourceHandle, destinationHandle);
                progress?.Invoke(transferred, total);
                return 0; // PROGRESS_CONTINUE
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                failure = error;
                return 1;
            }
        };
        // COPY_FILE_FAIL_IF_EXISTS unless overwriting; COPY_FILE_ALLOW_DECRYPTED_DESTINATION only through a review.
        uint flags = (options.Overwrite ? 0u : 0x1u) | (review != null && options.AllowDecryptedDestination ? 0x8u : 0u);
        int cancel = 0;
        bool copied = CopyFileEx(Long(source), Long(destination), routine, 0, ref cancel, flags);
        GC.KeepAlive(routine);
        if (failure != null) throw failure;
        ct.ThrowIfCancellationRequested();
        if (!copied)
        {
            int error = Marshal.GetLastPInvokeError();
            throw new IOException("The file could not be copied: " + new Win32Exception(error).Message, unchecked((int)0x80070000 | error));
        }
        if (options.WriteThrough)
        {
            using var written = new FileStream(destination, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            written.Flush(true);
        }
    }

    private delegate uint CopyProgressRoutine(long total, long transferred, long streamSize, long streamTransferred,
        uint stream, uint reason, nint sourceHandle, nint destinationHandle, nint data);

    [DllImport("kernel32.dll", EntryPoint = "CopyFileExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CopyFileEx(string source, string destination, CopyProgressRoutine progress, nint data,
        ref int cancel, uint flags);
}
