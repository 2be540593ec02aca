/*
 * Two Linux classes hold directory descriptors and keep checking, by identity and mount id, that
 * visible names still lead to them. LinuxCopySourceTree pins a reviewed source folder and lists
 * children through the held descriptor, recording each child's identity. It then opens deeper
 * directories and files one leaf at a time with openat, without following links. Children must
 * list a parent before PinDirectory or OpenFile can reach below it, because both look up
 * identities recorded there. LinuxHeldJournalDirectory pins an owner-only ext4 directory and
 * creates, reopens, verifies and deletes journal files by leaf under the held descriptor, checking
 * both the held handle and the visible name.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;
/// A held Linux folder whose immediate file names are resolved only as leaves.
internal sealed partial class LinuxCopySourceTree : IDisposable
{
    /// <summary>
    /// Open flag bits passed to openat together with the values from LinuxOpenFlags.Current.
    /// </summary>
    private const int OpenPath = 0x200000; private const int OpenCloseOnExec = 0x80000; private const int OpenNonBlocking = 0x800; private const int OpenNoControllingTerminal = 0x100;
    /// <summary>
    /// _children maps each full visible path listed by Children to the identity seen then;
    /// PinDirectory and OpenFile accept only paths recorded here.
    /// </summary>
    private readonly string _rootPath; private readonly SafeFileHandle _root; private readonly FileIdentity _identity; private readonly ulong _mount; private readonly Dictionary<string, FileIdentity> _children = new(StringComparer.Ordinal);
    internal LinuxCopySourceTree(string path, SourcePathReview review)
    {
        // The review must carry a native identity and a mount id for a real directory, not a link.
        if (review.Identity is null || review.MountId is null || !review.Info.IsDirectory || review.Info.IsLink) throw new IOException("The reviewed Linux source folder has no usable native identity.");
        _rootPath = path; _root = LinuxCopyArtifact.OpenAbsoluteDirectory(path);
        try
        {
            var stat = UnixFiles.Stat(_root);
            // Reopening by path could reach a different folder than the review saw, so both the
            // identity (compared as a string) and the mount id must match.
            if (stat is not { IsDirectory: true } || stat.Value.Identity.ToString() != review.Identity || UnixFiles.LinuxMountId(_root) != review.MountId) throw new IOException("The opened source folder no longer matches the review.");
            _identity = stat.Value.Identity;
            _mount = review.MountId.Value;
        }
        catch { _root.Dispose(); throw; }
    }
    /// <summary>
    /// Reopens the root by its path and reports whether that name still leads to the held identity
    /// on the same mount; I/O and access errors give false rather than a throw.
    /// </summary>
    internal bool RootStillNamed()
    {
        try
        {
            using var current = LinuxCopyArtifact.OpenAbsoluteDirectory(_rootPath);
            var stat = UnixFiles.Stat(current);
            return stat?.Identity == _identity && UnixFiles.LinuxMountId(current) == _mount;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Walks to path through the held tree and compares the final directory's identity; any failure
    /// of the walk counts as no match.
    /// </summary>
    internal bool MatchesDirectory(string path, FileIdentity identity)
    {
        try { using var directory = PinDirectory(path); return UnixFiles.Stat(directory) is { } stat && stat.Identity == identity; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }
    /// <summary>
    /// Lists the immediate entries of path and records their identities. When unaddressable is
    /// given, entries with ambiguous names are collected there and skipped; otherwise each name
    /// goes to RefuseAmbiguousUnixName. The root name is checked before and after the listing, so a
    /// swap in the middle is caught.
    /// </summary>
    internal List<FileSystemItemInfo> Children(string path, EnumerationOptions options, List<string>? unaddressable = null)
    {
        using var directory = PinDirectory(path);
        if (!RootStillNamed()) throw new IOException("The reviewed source folder changed before traversal.");
        // Enumerating the descriptor's /proc entry reads the pinned folder itself rather than
        // whatever path names now.
        var view = "/proc/self/fd/" + ((int)directory.DangerousGetHandle()).ToString(CultureInfo.InvariantCulture);
        var rows = new List<FileSystemItemInfo>();
        foreach (var entry in new DirectoryInfo(view).EnumerateFileSystemInfos("*", options))
        {
            var true_path = Path.Join(path, entry.Name);
            if (unaddressable is not null && PathUtil.HasAmbiguousUnixName(entry.Name))
            {
                unaddressable.Add(entry.Name); continue;
            }
            PathUtil.RefuseAmbiguousUnixName(entry.Name);
            // Each entry is stat'd again relative to the held directory, not through the
            // enumerator's path.
            var stat = UnixFiles.StatChild(directory, entry.Name) ?? throw new IOException("A source child disappeared during the held-folder traversal.");
            if (UnixFiles.LinuxMountIdChild(directory, entry.Name) != _mount) throw new IOException("The source folder crossed a Linux mount during traversal.");
            // Listing the same folder twice is allowed only if every child keeps its identity; for
            // example, /src/a recorded with one identity and later seen with another throws.
            if (_children.TryGetValue(true_path, out var previous) && previous != stat.Identity) throw new IOException("A source child changed during traversal.");
            _children[true_path] = stat.Identity;
            // Rows carry the visible path, not the /proc view path the enumerator used.
            rows.Add(PortableFileOperations.FromInfo(entry) with { Path = true_path });
        }
        if (!RootStillNamed()) throw new IOException("The reviewed source folder changed during traversal.");
        return rows;
    }
    /// <summary>
    /// Opens a listed file by leaf under its pinned parent and returns a handle that the caller
    /// owns.
    /// </summary>
    internal SafeFileHandle OpenFile(string path, FileSystemItemInfo expected)
    {
        // The path must already be in _children from a Children call, and expected must describe
        // neither a directory nor a link.
        if (expected.IsDirectory || expected.IsLink || !_children.TryGetValue(path, out var identity))
            throw new IOException("The source file was not observed as an ordinary child.");
        using var parent = PinDirectory(Path.GetDirectoryName(path)!);
        if (!RootStillNamed()) throw new IOException("The reviewed source folder changed before opening a child.");
        // Non-blocking and no-controlling-terminal keep the open from stalling on, or adopting, a
        // special file before the regular-file check below.
        var flags = OpenCloseOnExec | LinuxOpenFlags.Current.NoFollow | OpenNonBlocking | OpenNoControllingTerminal;
        var descriptor = OpenAt((int)parent.DangerousGetHandle(), Path.GetFileName(path), flags, 0);
        if (descriptor < 0) throw new IOException("The observed source child cannot be opened without following a link.", Marshal.GetLastPInvokeError());
        var file = new SafeFileHandle(descriptor, true);
        try
        {
            var stat = UnixFiles.Stat(file);
            // Beyond identity and mount, size and last write time must equal what traversal
            // reported and the root must still be named, so a file changed after listing is
            // refused.
            if (stat is not { IsRegular: true } || stat.Value.Identity != identity || UnixFiles.LinuxMountId(file) != _mount || stat.Value.Size != expected.Size || File.GetLastWriteTimeUtc(file) != expected.ModifiedUtc || !RootStillNamed())
                throw new IOException("The opened source child changed after traversal.");
            return file;
        }
        catch { file.Dispose(); throw; }
    }
    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)] private static partial int OpenAt(int directory, string leaf, int flags, uint mode);
    /// <summary>
    /// Reaches path from the held root one component at a time. Example: root /src and path
    /// /src/a/b give relative a/b, so a and then b are opened, and each must be recorded as /src/a
    /// and /src/a/b. The caller owns the returned handle.
    /// </summary>
    private SafeFileHandle PinDirectory(string path)
    {
        var relative = Path.GetRelativePath(_rootPath, path);
        // A path outside the root is refused before any open; for example, /other gives ../other.
        if (relative == ".." || relative.StartsWith("../", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new IOException("A copied source child is outside its reviewed root.");
        // Starting from a duplicate lets each step dispose current without closing _root.
        var current = UnixArchiveNative.Duplicate(_root);
        try
        {
            var visible = _rootPath;
            if (relative != ".")
                foreach (var item in relative.Split('/', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (item is "." or "..") throw new IOException("The source directory has an ambiguous component.");
                    PathUtil.RefuseAmbiguousUnixName(item);
                    // Intermediate steps are opened only as path handles, must be directories, and
                    // never go through a link.
                    var flags = OpenPath | LinuxOpenFlags.Current.Directory | LinuxOpenFlags.Current.NoFollow | OpenCloseOnExec;
                    var descriptor = OpenAt((int)current.DangerousGetHandle(), item, flags, 0);
                    if (descriptor < 0) throw new IOException("The source directory child cannot be opened without following a link.", Marshal.GetLastPInvokeError());
                    var next = new SafeFileHandle(descriptor, true);
                    // current always owns the one open walk handle, so the catch can dispose it at
                    // any step.
                    current.Dispose(); current = next; visible = Path.Join(visible, item);
                    // Each component must stay on the root's mount and match the identity recorded
                    // when its parent was listed.
                    if (UnixFiles.LinuxMountId(current) != _mount || !_children.TryGetValue(visible, out var identity) || UnixFiles.Stat(current)?.Identity != identity)
                        throw new IOException("The source directory child changed or crossed a Linux mount.");
                }
            return current;
        }
        catch { current.Dispose(); throw; }
    }
    /// <summary>
    /// Closes only the root; handles returned earlier belong to their callers.
    /// </summary>
    public void Dispose() => _root.Dispose();
}
public sealed partial class LinuxHeldJournalDirectory : IDisposable
{
    private const int OpenReadWrite = 2; private const int OpenCloseOnExec = 0x80000;
    /// <summary>
    /// _identity and _mount capture the held directory at Open, and every later check compares
    /// against them.
    /// </summary>
    private readonly string _name; private readonly SafeFileHandle _directory; private readonly FileIdentity _identity; private readonly ulong _mount; private bool _disposed;
    [LibraryImport("libc", EntryPoint = "fchmod", SetLastError = true)] private static partial int FChmod(int descriptor, uint mode);
    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)] private static partial int OpenAt(int directory, string leaf, int flags, uint mode);
    private LinuxHeldJournalDirectory(string name, SafeFileHandle directory, FileIdentity identity, ulong mount) { _name = name; _directory = directory; _identity = identity; _mount = mount; }
    public string VisiblePath => _name;
    /// <summary>
    /// Pins an existing journal directory. It is accepted only as a non-link directory with
    /// permission bits 0700 owned by the current user and with a mount id. Its name, stat'd with
    /// false, must give the same identity, and JournalRecovery must report it as local ext4.
    /// </summary>
    public static LinuxHeldJournalDirectory Open(string directory)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        // The normalized absolute form makes _name later resolve exactly as the checked path; for
        // example, /j/../j is refused.
        if (!Path.IsPathFullyQualified(directory) || directory != Path.GetFullPath(directory)) throw new IOException("The journal directory must be absolute and normalized.");
        PathUtil.RefuseAmbiguousUnixName(directory);
        var file = UnixArchiveNative.PinDirectory(directory);
        try
        {
            var stat = UnixFiles.Stat(file); var mount = UnixFiles.LinuxMountId(file);
            if (stat is not { IsDirectory: true, IsLink: false, Mode: 0b111_000_000, Owner: var owner } || owner != UnixPermissions.CurrentUserId || mount is null ||
                UnixFiles.Stat(directory, false)?.Identity != stat.Value.Identity || !JournalRecovery.IsLocalExt4(directory, file))
                throw new IOException("The journal directory is not a stable private Linux ext4 folder.");
            return new(directory, file, stat.Value.Identity, mount.Value);
        }
        catch { file.Dispose(); throw; }
    }
    /// <summary>
    /// Checks that the held descriptor still has its identity, mode, owner and mount, then reopens
    /// the name to see that it still leads there. CreateNew, VerifyFile, OpenExisting and
    /// DeleteIfExact call this first.
    /// </summary>
    public void VerifyNamed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var stat = UnixFiles.Stat(_directory);
        if (stat is not { IsDirectory: true, Mode: 0b111_000_000 } || stat.Value.Identity != _identity || stat.Value.Owner != UnixPermissions.CurrentUserId || UnixFiles.LinuxMountId(_directory) != _mount)
            throw new IOException("The held journal directory changed.");
        using var named = UnixArchiveNative.PinDirectory(_name);
        stat = UnixFiles.Stat(named);
        if (stat?.Identity != _identity || UnixFiles.LinuxMountId(named) != _mount) throw new IOException("The journal directory name no longer binds the held directory.");
    }
    /// <summary>
    /// Creates leaf exclusively inside the held directory, narrows it to owner read-write, and
    /// returns the open stream along with its identity string.
    /// </summary>
    public FileStream CreateNew(string leaf, int bufferSize, out string identity)
    {
        VerifyNamed(); UnixArchiveNative.Leaf(leaf);
        // The /proc/self/fd prefix resolves leaf under the held descriptor; CreateNew fails if the
        // leaf already exists.
        var output = new FileStream($"/proc/self/fd/{((int)_directory.DangerousGetHandle()).ToString(CultureInfo.InvariantCulture)}/{leaf}",
            FileMode.CreateNew, FileAccess.Write, FileShare.Read, bufferSize, FileOptions.None);
        try
        {
            // The mode is set on the open descriptor, so it reaches the created file even if its
            // name moves.
            if (FChmod((int)output.SafeFileHandle.DangerousGetHandle(), 0b110_000_000) != 0) throw new IOException("The new journal file could not be made private.", Marshal.GetLastPInvokeError());
            var stat = UnixFiles.Stat(output.SafeFileHandle);
            // One link, plus agreement between the held-directory child, the visible name and the
            // handle, shows the file has a single name and that it is the one just created.
            if (stat is not { IsRegular: true, LinkCount: 1, Mode: 0b110_000_000, Owner: var owner } || owner != UnixPermissions.CurrentUserId ||
                UnixFiles.StatChild(_directory, leaf)?.Identity != stat.Value.Identity ||
                UnixFiles.Stat(Path.Join(_name, leaf), false)?.Identity != stat.Value.Identity || UnixFiles.LinuxMountId(output.SafeFileHandle) != _mount)
                throw new IOException("The new journal file does not have one stable private name.");
            // Syncing the directory after the final name check makes the new entry durable once
            // this returns.
            VerifyNamed(); UnixArchiveNative.SyncDirectory(_directory);
            identity = stat.Value.Identity.ToString();
            return output;
        }
        catch { output.Dispose(); throw; }
    }
    /// <summary>
    /// Repeats CreateNew's private single-name checks for an already held file and the identity
    /// string recorded for it; any mismatch throws rather than returning false.
    /// </summary>
    public void VerifyFile(string leaf, SafeFileHandle heldFile, string identity)
    {
        VerifyNamed();
        if (UnixFiles.Stat(heldFile) is not { IsRegular: true, LinkCount: 1, Mode: 0b110_000_000, Identity: var held, Owner: var owner } || held.ToString() != identity || owner != UnixPermissions.CurrentUserId ||
            UnixFiles.StatChild(_directory, leaf)?.Identity != held ||
            UnixFiles.Stat(Path.Join(_name, leaf), false)?.Identity != held || UnixFiles.LinuxMountId(heldFile) != _mount)
            throw new IOException("The durable journal name no longer binds its held file.");
    }
    /// <summary>
    /// Opens leaf read-write relative to the held directory without following a link, takes its
    /// identity from the opened file, and checks it through VerifyFile.
    /// </summary>
    public FileStream OpenExisting(string leaf, out string identity)
    {
        VerifyNamed(); UnixArchiveNative.Leaf(leaf);
        var flags = OpenReadWrite | LinuxOpenFlags.Current.NoFollow | OpenCloseOnExec;
        var descriptor = OpenAt((int)_directory.DangerousGetHandle(), leaf, flags, 0);
        if (descriptor < 0) throw new IOException("The recovery journal could not be opened without following a link.", Marshal.GetLastPInvokeError());
        var seed = new SafeFileHandle(descriptor, true);
        FileStream file;
        try
        {
            file = new(seed, FileAccess.ReadWrite);
        }
        catch
        {
            // The stream was never built, so the raw handle is still this method's to close.
            seed.Dispose();
            throw;
        }
        try
        {
            if (UnixFiles.Stat(file.SafeFileHandle) is not { } stat) throw new IOException("The recovery journal identity is unavailable.");
            identity = stat.Identity.ToString();
            // Because identity comes from the file itself, this checks that leaf still names it
            // privately with one link, not that it matches an earlier record.
            VerifyFile(leaf, file.SafeFileHandle, identity);
            return file;
        }
        catch { file.Dispose(); throw; }
    }
    /// <summary>
    /// Removes leaf only when it is a regular file with the given identity string; it returns false
    /// on a mismatch or when no lease is granted.
    /// </summary>
    public bool DeleteIfExact(string leaf, string identity)
    {
        VerifyNamed(); UnixArchiveNative.Leaf(leaf);
        using var handle = UnixArchiveNative.Child(_directory, leaf, true);
        if (UnixFiles.Stat(handle) is not { IsRegular: true } stat || stat.Identity.ToString() != identity) return false;
        // A non-null result from TakeLease returns false without unlinking.
        if (UnixExactRemoval.TakeLease(handle, "the journal source manifest") is not null) return false;
        // A null result from Unlink counts as deleted; the finally releases the lease in every
        // outcome, including a throw.
        try { return UnixExactRemoval.Unlink(_directory, leaf, handle, identity, "the journal source manifest", CancellationToken.None) is null; }
        finally { UnixExactRemoval.ReleaseLease(handle); }
    }
    public void Dispose()
    {
        // Repeated calls do nothing; after this, VerifyNamed throws ObjectDisposedException.
        if (_disposed) return; _disposed = true; _directory.Dispose();
    }
}
