/*
 * Implements the file-system operations with plain .NET calls plus a few libc and kernel32
 * imports, and answers "cannot" for the identity-bound and platform-specific features. Item
 * metadata comes from FileSystemInfo without following a final link. On Unix, identity comes from
 * stat through UnixFiles and is rechecked through an open handle when content matters. A copy is
 * written to a temporary sibling and renamed over the destination at the end. Reviewed deletions
 * first compare identity, length and a SHA-256 of the content, and tree deletion walks the
 * reviewed entries deepest first, counting results and collecting up to 64 problem texts.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// The local file system through .NET alone. Platform classes override the members a platform
/// can do better: identity-bound replacement and deletion, holds, the recycle bin and origin marks.
/// What .NET cannot prove (an identity-bound replacement, a held folder) is refused here rather
/// than emulated.
/// </summary>
public partial class PortableFileOperations : IFileSystemOperations
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, the copy buffer and the largest hashing buffer.
    /// </summary>
    private const int CopyBufferBytes = 1 << 20;

    // ----- shared helpers -----

    /// <summary>The item metadata of one listed entry, read without following a final link.</summary>
    public static FileSystemItemInfo FromInfo(FileSystemInfo entry)
    {
        var attributes = entry.Attributes;
        var link = entry.LinkTarget is not null;
        var directory = (attributes & FileAttributes.Directory) != 0;
        // Length is read only for a non-folder FileInfo, so every folder reports 0.
        return new FileSystemItemInfo(entry.FullName, entry.Name, directory, link,
            !directory && entry is FileInfo file ? file.Length : 0,
            entry.LastWriteTimeUtc, entry.CreationTimeUtc, attributes)
        {
            LinkTarget = entry.LinkTarget,
        };
    }

    /// <summary>
    /// Hashes exactly expectedLength bytes of a stream from its current position; a stream that
    /// ends early or goes on after them throws. progress receives the bytes hashed so far.
    /// </summary>
    public static byte[] HashStream(Stream stream, HashAlgorithmName algorithm, CancellationToken ct,
        Action<long>? progress, long expectedLength)
    {
        // A negative length is rejected before anything is read.
        ArgumentOutOfRangeException.ThrowIfNegative(expectedLength);
        using var hash = IncrementalHash.CreateHash(algorithm);
        // The buffer is the expected length clamped to between 1 and CopyBufferBytes. For example,
        // 300 bytes gives a 300-byte buffer and 5,000,000 gives 1,048,576. A length of 0 gives 1,
        // so the trailing probe below still has room.
        var buffer = new byte[(int)Math.Min(CopyBufferBytes, Math.Max(1, expectedLength))];
        long done = 0;
        while (done < expectedLength)
        {
            ct.ThrowIfCancellationRequested();
            // Each read asks for no more than what remains, so the loop never consumes bytes past
            // expectedLength; those are left for the probe.
            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, expectedLength - done));
            // A zero read before done reaches expectedLength means the stream ended, so a shorter
            // stream fails rather than hashing a prefix.
            if (read == 0) throw new IOException("The content ended before its reviewed length.");
            hash.AppendData(buffer, 0, read);
            done += read;
            progress?.Invoke(done);
        }
        // One more byte is requested after the expected count, and any data means the stream is
        // longer, so no hash is returned. With expectedLength 0 the loop is skipped and only this
        // probe runs.
        if (stream.Read(buffer, 0, 1) != 0) throw new IOException("The content is longer than its reviewed length.");
        return hash.GetHashAndReset();
    }

    /// <summary>
    /// Whether a Unix path is a mount point: a real folder whose device differs from its parent's,
    /// or, on Linux, whose mount id does.
    /// </summary>
    public static bool IsUnixMountPoint(string path)
    {
        // Trimming the separator makes GetDirectoryName return the real parent: "/mnt/disk/" gives
        // "/mnt" rather than "/mnt/disk". For "/" the root stays and the parent is null.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // The stat does not follow the final link, so a link, even one to a mounted folder, and
        // any non-folder return false.
        if (UnixFiles.Stat(full, followLinks: false) is not { IsDirectory: true, IsLink: false } item) return false;
        var parentPath = Path.GetDirectoryName(full);
        // The root is the mount point of everything.
        if (parentPath is null) return true;
        // If the parent cannot be stat'ed, the path is not reported as a mount point.
        if (UnixFiles.Stat(parentPath) is not { } parent) return false;
        if (parent.Device != item.Device) return true;
        // A mount on the same device keeps the device number, so on Linux the mount ids decide. If
        // either id cannot be read, the answer is false.
        return OperatingSystem.IsLinux() && UnixFiles.LinuxMountId(full) is { } mount
            && UnixFiles.LinuxMountId(parentPath) is { } parentMount && mount != parentMount;
    }

    /// <summary>The trash an item at path would go to, or null where there is none.</summary>
    public static UnixTrash.Location? TrashDirectoryFor(string path) => UnixTrash.For(path);

    // ----- reading -----

    public virtual FileSystemItemInfo TryGetInfo(string path)
    {
        try
        {
            // The name is read as a FileInfo first to learn its attributes. It is re-read as a
            // DirectoryInfo when the Directory flag is set, so Exists and LinkTarget match the
            // item's kind.
            FileSystemInfo entry = new FileInfo(path);
            // A folder, or a link to one, is read as a DirectoryInfo; its attributes come from the
            // name itself.
            if ((entry.Attributes & FileAttributes.Directory) != 0) entry = new DirectoryInfo(path);
            // A dangling link does not exist but still has a LinkTarget, so it is reported rather
            // than treated as missing. Only a name with neither gives null.
            if (!entry.Exists && entry.LinkTarget is null) return null!;
            // The result keeps the caller's path string instead of the absolute FullName.
            return FromInfo(entry) with { Path = path };
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing item or folder on the path gives null; other errors, such as denied
            // access, reach the caller.
            return null!;
        }
    }

    /// <summary>
    /// The format name of the volume root chooses the timestamp precision. The fifth argument is
    /// true everywhere except on Windows and macOS. Link support counts as present unless
    /// CanCreateSymbolicLinks is false, so the null reported on Windows counts as yes.
    /// </summary>
    public virtual VolumeInfo GetVolumeInfo(string path)
    {
        var root = GetVolumeRoot(path);
        var drive = new DriveInfo(root);
        var format = drive.DriveFormat;
        return new VolumeInfo(root, format, drive.TotalSize, drive.AvailableFreeSpace,
            !OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS(),
            CanCreateSymbolicLinks != false, TimestampPrecision(format));
    }

    /// <summary>The coarsest time step a file system stores, by its format name.</summary>
    internal static TimeSpan TimestampPrecision(string format) => format.ToLowerInvariant() switch
    {
        "vfat" or "msdos" or "fat" or "fat12" or "fat16" or "fat32" => TimeSpan.FromSeconds(2),
        "exfat" => TimeSpan.FromMilliseconds(10),
        "hfs" or "hfsplus" or "nfs" or "nfs4" or "cifs" or "smb" or "smbfs" or "smb2" or "smb3" or "udf" or "iso9660" => TimeSpan.FromSeconds(1),
        "ntfs" or "ntfs3" or "refs" or "fuseblk" => TimeSpan.FromTicks(1),
        "apfs" or "ext2" or "ext3" or "ext4" or "xfs" or "btrfs" or "tmpfs" or "zfs" or "f2fs" or "overlay" => TimeSpan.FromTicks(1),
        _ => TimeSpan.FromSeconds(1),
    };

    /// <summary>
    /// On Windows the root is the drive or share prefix of the full path. Elsewhere it is the mount
    /// point containing the path, or "/" when none is found.
    /// </summary>
    public virtual string GetVolumeRoot(string path)
        => OperatingSystem.IsWindows()
            ? Path.GetPathRoot(Path.GetFullPath(path)) ?? path
            : MountPoints.Containing(Path.GetFullPath(path)) ?? "/";

    public virtual string? GetFileIdentity(string path)
    {
        // Always null on Windows.
        if (OperatingSystem.IsWindows()) return null;
        // A regular file is identified through a handle held while it is read; a folder by its
        // stat. Links and special files have no identity here.
        var named = UnixFiles.Stat(path, followLinks: false);
        // A real folder's identity comes straight from the stat of its name.
        if (named is { IsDirectory: true, IsLink: false } folder) return folder.Identity.ToString();
        if (named is not { IsRegular: true, IsLink: false }) return null;
        try
        {
            // The file is opened without following a final link and stat'ed through the handle.
            // The identity is returned only if it equals the one from the name's stat, so a file
            // swapped between the two steps gives null.
            using var file = UnixFiles.OpenRegularFileForRead(path, followFinalSymlink: false);
            var held = UnixFiles.Stat(file);
            return held?.Identity == named.Value.Identity ? held.Value.Identity.ToString() : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A file that vanished or cannot be opened gives null instead of an exception.
            return null;
        }
    }

    public virtual string? GetFinalPath(string path)
    {
        // Off Windows the canonical path comes from UnixFiles.RealPath.
        if (!OperatingSystem.IsWindows()) return UnixFiles.RealPath(path);
        try
        {
            var full = Path.GetFullPath(path);
            // A name that is neither a folder nor a file becomes a FileInfo and fails the Exists
            // test.
            FileSystemInfo entry = Directory.Exists(full) ? new DirectoryInfo(full) : new FileInfo(full);
            if (!entry.Exists) return null;
            // returnFinalTarget follows a chain of links to its end. A name that is not a link
            // resolves to null, so the full path itself is returned.
            return entry.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? full;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The portable layer lists no alternate streams.
    /// </summary>
    public virtual IReadOnlyList<string> GetAlternateStreams(string path) => [];

    public virtual bool CopyPreservesMetadata => false;

    // ----- holds -----

    public virtual IDisposable HoldRegularFile(string path, string? root = null)
    {
        // Without delete sharing Windows refuses a rename or deletion while the hold lasts.
        var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // On Unix the opened handle is checked through its own stat. A name that opened a folder,
        // device or pipe is released and refused. The open handle itself is the hold; disposing it
        // ends the hold.
        if (!OperatingSystem.IsWindows() && UnixFiles.Stat(file) is not { IsRegular: true })
        {
            file.Dispose();
            throw new IOException("The held item is not an ordinary file.");
        }
        return file;
    }

    public virtual IDisposable HoldDirectory(string path, string? root = null)
    {
        // On Windows a folder hold is refused outright; elsewhere a DirectoryHold opens a
        // descriptor on the folder.
        if (OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Holding a folder needs the Windows platform services.");
        return new DirectoryHold(path);
    }

    /// <summary>
    /// Any lease not made by HoldDirectory, a file hold included, reports false.
    /// </summary>
    public virtual bool HeldDirectoryRedirected(IDisposable lease)
        => lease is DirectoryHold hold && hold.Redirected;

    /// <summary>A folder held open by a descriptor, remembered with the identity it had.</summary>
    private sealed partial class DirectoryHold : IDisposable
    {
        /// <summary>
        /// libc open is imported so the raw flags below can be passed.
        /// </summary>
        [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
        private static partial int Open(string path, int flags);

        /// <summary>
        /// The name is kept so that what it leads to later can be compared with the held identity.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// The descriptor keeps the folder open for as long as the hold lasts.
        /// </summary>
        private readonly SafeFileHandle _handle;
        /// <summary>
        /// The identity read through the descriptor when the hold was taken.
        /// </summary>
        private readonly FileIdentity _identity;

        internal DirectoryHold(string path)
        {
            _path = path;
            // O_RDONLY | O_DIRECTORY | O_NOFOLLOW | O_CLOEXEC, with each system's bit values.
            var flags = OperatingSystem.IsMacOS() ? 0x100000 | 0x100 | 0x1000000
                : LinuxOpenFlags.Current.Directory | LinuxOpenFlags.Current.NoFollow | LinuxOpenFlags.CloseOnExec;
            // The open fails if the final component is a link (O_NOFOLLOW) or not a folder
            // (O_DIRECTORY). Either way the descriptor is negative and the errno goes into the
            // message.
            var fd = Open(path, flags);
            if (fd < 0)
                throw new IOException($"The folder could not be held without following a link (errno {Marshal.GetLastPInvokeError()}).");
            // From here the SafeFileHandle owns the descriptor and closes it on dispose.
            _handle = new SafeFileHandle(fd, true);
            // A second check through the descriptor confirms a folder. On failure the handle is
            // closed before throwing, so no descriptor stays open.
            if (UnixFiles.Stat(_handle) is not { IsDirectory: true } stat)
            {
                _handle.Dispose();
                throw new IOException("The held item is not a folder.");
            }
            _identity = stat.Identity;
        }

        /// <summary>Whether the name no longer leads to the held folder.</summary>
        internal bool Redirected =>
            UnixFiles.Stat(_handle)?.Identity != _identity || UnixFiles.Stat(_path, followLinks: false)?.Identity != _identity;

        /// <summary>
        /// Disposing only closes the descriptor; the identity is not checked then.
        /// </summary>
        public void Dispose() => _handle.Dispose();
    }

    // ----- copy, move, create, delete -----

    public virtual void CopyFile(string source, string destination, FileCopyOptions options, CopyProgressCallback? progress, CancellationToken ct)
    {
        // The destination needs a resolvable parent folder; a root-only destination has none and
        // is refused.
        var directory = Path.GetDirectoryName(Path.GetFullPath(destination))
            ?? throw new IOException("The destination has no folder.");
        // Without Overwrite, an existing file or folder blocks the copy before anything is
        // written.
        if (!options.Overwrite && (File.Exists(destination) || Directory.Exists(destination)))
            throw new IOException("An item with this name already exists at the destination.");
        // The copy is written under a temporary name beside the destination and renamed into
        // place only when complete, so a failure never leaves a partial destination.
        var temporary = Path.Combine(directory, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N")[..8] + ".partial");
        // A destination named report.pdf is written as ".report.pdf." plus eight hex characters
        // plus ".partial" in the same folder, so the final rename never leaves that folder.
        try
        {
            // A bufferSize of 1 turns off FileStream's own buffering, so data moves only through
            // the 1 MiB array. CreateNew fails if a temporary with that name already exists.
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan))
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1))
            {
                // total is the length at opening. A file that changes size during the copy is
                // still read to its end, so copied may finish above or below total.
                var total = input.Length;
                var buffer = new byte[CopyBufferBytes];
                long copied = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Cancellation is checked after each read, before that buffer is written.
                    ct.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    copied += read;
                    progress?.Invoke(copied, total);
                }
                // With WriteThrough the content is flushed to disk before the name is changed.
                if (options.WriteThrough) output.Flush(flushToDisk: true);
            }
            // Only the write time is carried over, plus on Unix the mode as adjusted by
            // UnixPermissions.ForCopy.
            if (options.PreserveMetadata)
            {
                File.SetLastWriteTimeUtc(temporary, File.GetLastWriteTimeUtc(source));
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(temporary, UnixPermissions.ForCopy(File.GetUnixFileMode(source), false));
            }
            // A last cancellation check comes before the rename, so a canceled copy leaves the
            // destination untouched.
            ct.ThrowIfCancellationRequested();
            // Overwrite is passed on. Without it, the rename fails if an item appeared at the
            // destination after the earlier check.
            File.Move(temporary, destination, options.Overwrite);
        }
        catch
        {
            // Any failure, cancellation included, removes the temporary on a best-effort basis and
            // rethrows the original exception. A cleanup error is swallowed so it cannot replace
            // that exception.
            try { File.Delete(temporary); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    public virtual void Move(string source, string destination, bool replaceExisting, bool writeThrough = false)
    {
        // Only a real folder goes through Directory.Move; a link to a folder, like a file, goes
        // through File.Move.
        if (Directory.Exists(source) && new DirectoryInfo(source).LinkTarget is null)
        {
            // Directory.Move does not replace, so a request to replace an existing folder is
            // refused explicitly.
            if (replaceExisting && Directory.Exists(destination))
                throw new IOException("A folder cannot replace an existing item.");
            Directory.Move(source, destination);
        }
        else
        {
            File.Move(source, destination, replaceExisting);
        }
    }

    public virtual void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public virtual void DeleteFile(string path) => File.Delete(path);

    /// <summary>
    /// Only an empty folder is removed; one with content throws.
    /// </summary>
    public virtual void DeleteDirectory(string path) => Directory.Delete(path, recursive: false);

    public virtual void SetAttributes(string path, FileAttributes attributes) => File.SetAttributes(path, attributes);

    public virtual void SetTimes(string path, DateTime? createdUtc, DateTime? modifiedUtc)
    {
        // The kind is read once. Any path that is not an existing folder, a missing one included,
        // goes through the File methods. A null time is left unchanged.
        var directory = Directory.Exists(path);
        if (createdUtc is { } created)
        {
            if (directory) Directory.SetCreationTimeUtc(path, created);
            else File.SetCreationTimeUtc(path, created);
        }
        if (modifiedUtc is { } modified)
        {
            if (directory) Directory.SetLastWriteTimeUtc(path, modified);
            else File.SetLastWriteTimeUtc(path, modified);
        }
    }

    // ----- reviewed replacement and deletion -----

    public virtual bool CanReplaceReviewed(string destination) => false;

    public virtual string? PrepareReviewedReplacement(string source, string destination) => null;

    /// <summary>
    /// Always refused with a reason, and nothing is touched.
    /// </summary>
    public virtual BoundReplacement ReplaceReviewed(string source, string destination, string expectedIdentity, string expectedSha256,
        long expectedLength, CancellationToken ct, string? recoveryPath = null, DateTime? expectedModifiedUtc = null)
        => new(false, false, null, "This platform cannot replace an item while keeping the previous one bound to its review.");

    public virtual BoundReplacement? ReplaceReviewedMoveIdentified(string source, string destination, string expectedIdentity,
        string expectedSha256, long expectedLength, ReviewedMoveBinding move, CancellationToken ct, string? recoveryPath = null,
        DateTime? expectedModifiedUtc = null) => null;

    public virtual BoundDeletion DeleteReviewedFile(string path, string expectedIdentity, string expectedSha256, long expectedLength, CancellationToken ct)
    {
        // The reviewed content is checked first, so a changed file comes back with the second flag
        // set instead of the platform refusal. Even a matching file is never deleted in this
        // class.
        if (ReviewedContentProblem(path, expectedIdentity, expectedSha256, expectedLength, ct) is { } problem)
            return new BoundDeletion(false, true, problem);
        return new BoundDeletion(false, false, "This platform cannot delete an item bound to its review.");
    }

    public virtual BoundTreeDeletion DeleteReviewedTree(string path, IReadOnlyList<BoundDeletionEntry> reviewed, Action? checkpoint, CancellationToken ct)
    {
        // Each entry ends up counted once in done or failed.
        int done = 0, failed = 0;
        var problems = new List<string>();
        // Deepest entries first, so a folder is reached only after everything reviewed inside it.
        foreach (var entry in reviewed.OrderByDescending(e => e.Path.Length))
        {
            // checkpoint runs before every entry, then cancellation is checked. A cancel throws
            // and the counts so far are not returned.
            checkpoint?.Invoke();
            ct.ThrowIfCancellationRequested();
            BoundDeletion result;
            // Sorting by path length sends "/a/b/c.txt" (10 characters) before "/a/b" (4). A real
            // folder is removed only if its identity still matches. On Windows GetFileIdentity
            // gives null here, so a folder with a reviewed identity counts as changed.
            if (entry.IsDirectory && !entry.IsLink)
                result = GetFileIdentity(entry.Path) != entry.Identity
                    ? new BoundDeletion(false, true, "The reviewed folder changed.")
                    : DeleteEmptyFolder(entry.Path);
            else if (entry.IsLink)
                result = DeleteIdentifiedFile(entry.Path, entry.Identity, ct) ?? new BoundDeletion(false, false, "A link cannot be removed bound to its review here.");
            else
                result = DeleteReviewedFile(entry.Path, entry.Identity, entry.Sha256, entry.Length, ct);
            // Problem texts stop at 64 while failed keeps counting.
            if (result.Deleted) done++;
            else
            {
                failed++;
                if (problems.Count < 64) problems.Add(entry.Path + ": " + (result.Reason ?? "not removed"));
            }
        }
        return new BoundTreeDeletion(done, failed, problems);
    }

    /// <summary>
    /// The delete is non-recursive, so a folder that still holds an unreviewed item fails with the
    /// system message instead of losing that item.
    /// </summary>
    private static BoundDeletion DeleteEmptyFolder(string path)
    {
        try
        {
            Directory.Delete(path, recursive: false);
            return new BoundDeletion(true, false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return new BoundDeletion(false, false, error.Message);
        }
    }

    /// <summary>
    /// null means no identity-bound deletion is available, so DeleteReviewedTree reports each link
    /// with its fallback reason.
    /// </summary>
    public virtual BoundDeletion? DeleteIdentifiedFile(string path, string expectedIdentity, CancellationToken ct) => null;

    public virtual BoundTreeDeletion? DeleteTreeBound(string path, Action? checkpoint, Func<string, bool>? deleteReadOnly = null) => null;

    /// <summary>
    /// Why the file at path is not the reviewed one (identity, length or SHA-256), or null when
    /// it is. The content is read through one handle.
    /// </summary>
    protected string? ReviewedContentProblem(string path, string expectedIdentity, string expectedSha256, long expectedLength, CancellationToken ct)
    {
        try
        {
            // Identity is compared before the file is opened. A missing identity, which is always
            // the case on Windows in this class, counts as another object.
            if (GetFileIdentity(path) is not { } identity || identity != expectedIdentity)
                return "Another object now has this name.";
            // FileShare.Read refuses writers while the stream is open, and a length mismatch is
            // rejected before any hashing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
            if (stream.Length != expectedLength) return "The file's length changed since it was reviewed.";
            // HashStream reads exactly expectedLength bytes and throws if the file ends early or
            // goes on. The hex digest is compared ignoring case, so an expected value in either
            // case matches.
            var digest = Convert.ToHexString(HashStream(stream, HashAlgorithmName.SHA256, ct, null, expectedLength));
            return string.Equals(digest, expectedSha256, StringComparison.OrdinalIgnoreCase) ? null
                : "The file's content changed since it was reviewed.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Read failures, including HashStream's length errors, become the problem text.
            return error.Message;
        }
    }

    // ----- links -----

    public virtual bool? CanCreateSymbolicLinks => OperatingSystem.IsWindows() ? null : true;

    public virtual bool TryCopyLink(string source, string destination, bool isDirectory, out string? error)
    {
        error = null;
        try
        {
            FileSystemInfo link = isDirectory ? new DirectoryInfo(source) : new FileInfo(source);
            // Reading LinkTarget again catches a source that is no longer a link.
            if (link.LinkTarget is not { } target)
            {
                error = "The source is no longer a link.";
                return false;
            }
            // The stored target text is copied as it is, so a relative link stays relative.
            if (isDirectory) Directory.CreateSymbolicLink(destination, target);
            else File.CreateSymbolicLink(destination, target);
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or ArgumentException)
        {
            error = failure.Message;
            return false;
        }
    }

    public virtual void CreateLink(string linkPath, string target, LinkKind kind, bool isDirectory)
    {
        switch (kind)
        {
            case LinkKind.Symbolic:
                if (isDirectory) Directory.CreateSymbolicLink(linkPath, target);
                else File.CreateSymbolicLink(linkPath, target);
                break;
            case LinkKind.HardLink:
                // A hard link to a folder is refused before any system call.
                if (isDirectory) throw new IOException("A folder cannot have a hard link.");
                HardLinks.Create(linkPath, target);
                break;
            default:
                // Any other kind, such as a junction, is refused.
                throw new PlatformNotSupportedException("Junction points exist only on Windows.");
        }
    }

    private static partial class HardLinks
    {
        /// <summary>
        /// libc link takes (existing, new) while CreateHardLinkW takes (new, existing, security),
        /// which is why Create passes its arguments in opposite orders.
        /// </summary>
        [LibraryImport("libc", EntryPoint = "link", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
        private static partial int Link(string existing, string created);
        [LibraryImport("kernel32.dll", EntryPoint = "CreateHardLinkW", StringMarshalling = StringMarshalling.Utf16, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static partial bool CreateHardLink(string created, string existing, nint security);

        internal static void Create(string linkPath, string target)
        {
            // 0 passes no security attributes; libc link returns 0 on success.
            var ok = OperatingSystem.IsWindows() ? CreateHardLink(linkPath, target, 0) : Link(target, linkPath) == 0;
            if (!ok) throw new IOException($"The hard link could not be created (error {Marshal.GetLastPInvokeError()}).");
        }
    }

    // ----- recycle bin -----

    public virtual RecycleClassification ClassifyRecycle(string path, long size) => RecycleClassification.NoRecycleBin;

    /// <summary>
    /// Each path is paired with its current identity and given to RecycleIdentified. When that
    /// returns null, as it does here, every path comes back Aborted with the same message and
    /// nothing is touched.
    /// </summary>
    public virtual IReadOnlyList<RecycleResult> Recycle(IReadOnlyList<string> paths, Action<string>? itemStarted, CancellationToken ct)
        => RecycleIdentified([.. paths.Select(path => (path, GetFileIdentity(path)))], itemStarted, ct)
           ?? [.. paths.Select(path => new RecycleResult(path, RecycleOutcome.Aborted, null, "This system has no recycle bin LanteZo can use."))];

    public virtual IReadOnlyList<RecycleResult>? RecycleIdentified(IReadOnlyList<(string Path, string? ExpectedIdentity)> items,
        Action<string>? itemStarted, CancellationToken ct) => null;

    /// <summary>
    /// Always fails with a reason; no restore is attempted.
    /// </summary>
    public virtual bool TryRestoreRecycled(string recycledId, string originalPath, out string? error)
    {
        error = "This system has no recycle bin LanteZo can restore from.";
        return false;
    }

    // ----- origin marks -----

    public virtual string? ReadOriginMark(string path) => null;

    public virtual bool WriteOriginMark(string path, string mark) => false;

    /// <summary>
    /// By default this reads the mark by path alone; identity and the token are not used.
    /// </summary>
    public virtual string? ReadArchiveSourceOriginMark(string path, string? identity, CancellationToken ct) => ReadOriginMark(path);

    /// <summary>
    /// null means no extra hold is taken on the packing input.
    /// </summary>
    public virtual IDisposable? HoldArchivePackingInput(SafeFileHandle source) => null;

    public virtual bool SupportsReviewedDirectoryCopy => false;
}
