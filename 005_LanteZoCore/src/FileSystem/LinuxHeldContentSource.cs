/*
 * Opens a Linux file for reading and proves the descriptor is the same ordinary file the path
 * named. It keeps the file and its parent directory open for later reads and checks. Open pins the
 * parent, opens the leaf without following a final link, and reopens that descriptor read-only
 * through /proc/self/fd. It then reopens the parent by path, comparing identities and mount ids at
 * each step. The stored parent, leaf, identity and mount let IsStillNamed later test the path
 * again, and Dispose releases both owned handles.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

// Content source keeping the opened descriptor and parent both pinned.
public sealed partial class LinuxHeldContentSource : IHeldContentSource
{
    private readonly SafeFileHandle _parent;
    private readonly SafeFileHandle _file;
    private readonly string _parentPath;
    private readonly string _leaf;
    private readonly UnixStat _opened;
    private readonly ulong _mount;

    [LibraryImport("libc", EntryPoint = "openat", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int OpenAt(int directory, string leaf, int flags);

    private LinuxHeldContentSource(
        string path,
        SafeFileHandle parent,
        SafeFileHandle file,
        UnixStat opened,
        ulong mount)
    {
        DisplayName = path;
        // Directory and leaf are kept separately so IsStillNamed can reopen the parent path and
        // look the leaf up inside the held parent.
        _parentPath = Path.GetDirectoryName(path)!;
        _leaf = Path.GetFileName(path);
        _parent = parent;
        _file = file;
        _opened = opened;
        _mount = mount;
    }

    // Prove parent stability around the final ordinary-file descriptor.
    public static LinuxHeldContentSource Open(string path)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("This content pin requires Linux.");
        // An empty, "." or ".." final name cannot be an ordinary file, so such paths are refused
        // before any descriptor is opened.
        if (!Path.IsPathFullyQualified(path) ||
            Path.GetFileName(path) is "" or "." or "..")
            throw new IOException(
                "The selected content path is not an absolute ordinary file name.");
        PathUtil.RefuseAmbiguousUnixName(path);
        var parentPath = Path.GetDirectoryName(path)!;
        var leaf = Path.GetFileName(path);
        SafeFileHandle? parent = null, file = null;
        try
        {
            parent = LinuxCopyArtifact.OpenAbsoluteDirectory(parentPath);
            var parentInfo = UnixFiles.Stat(parent);
            if (parentInfo is not { IsDirectory: true })
                throw new IOException("The selected file's parent cannot be pinned.");
            if (UnixFiles.LinuxMountId(parent) is not { } parentMount)
                throw new IOException("The selected file's parent mount is unavailable.");
            // O_PATH without following a final link.
            var fd = OpenAt(checked((int)parent.DangerousGetHandle()), leaf,
                0x00200000 | LinuxOpenFlags.Current.NoFollow | LinuxOpenFlags.CloseOnExec);
            if (fd < 0) throw new IOException(
                    "The selected file cannot be opened without following links.",
                    Marshal.GetLastPInvokeError());
            // This path-only descriptor is needed only until the read-only reopen, and it is
            // closed when Open returns; only the reopened handle is kept.
            using var opened = new SafeFileHandle(fd, true);
            if (UnixFiles.Stat(opened) is not { IsRegular: true } result)
                throw new IOException("The selected content is not an ordinary file.");
            if (UnixFiles.LinuxMountId(opened) is not { } openedMount)
                throw new IOException("The selected file's mount is unavailable.");
            var (directory, directoryError) = LinuxPinnedDescriptors.OpenDirectory(CancellationToken.None);
            if (directory is null)
                throw new IOException(
                    "The held file cannot be reopened through verified procfs.",
                    directoryError);
            using (directory)
            {
                // Going through the descriptor number under /proc/self/fd reaches the file already
                // opened, instead of looking the name up again.
                var (reopened, reopenError) = LinuxPinnedDescriptors.ReopenReadOnly(
                    directory, checked((int)opened.DangerousGetHandle())
                        .ToString(CultureInfo.InvariantCulture),
                    CancellationToken.None);
                if (reopened is null)
                    throw new IOException("The selected file cannot be read.", reopenError);
                file = reopened;
            }

            // The readable handle must have the same identity and mount as the path-only one,
            // which catches a change between the two opens.
            if (UnixFiles.Stat(file) is not { } reopenedResult ||
                reopenedResult.Identity != result.Identity ||
                UnixFiles.LinuxMountId(file) is not { } reopenedMount ||
                reopenedMount != openedMount)
                throw new IOException(
                    "The selected file changed while its read handle was opened.");
            // Reopening the parent by path and looking the leaf up again in the held parent checks
            // that neither was replaced while Open ran.
            using var finalParent = LinuxCopyArtifact.OpenAbsoluteDirectory(parentPath);
            if (UnixFiles.Stat(finalParent) is not { } finalParentInfo ||
                finalParentInfo.Identity != parentInfo.Value.Identity ||
                UnixFiles.LinuxMountId(finalParent) is not { } finalMount ||
                finalMount != parentMount ||
                UnixFiles.StatChild(parent, leaf) is not { } currentResult ||
                currentResult.Identity != result.Identity ||
                UnixFiles.LinuxMountIdChild(parent, leaf) is not { } currentMount ||
                currentMount != openedMount)
                throw new IOException(
                    "The selected path changed while its content was opened.");

            var source = new LinuxHeldContentSource(path, parent, file, result, openedMount);
            // Clearing the locals hands both handles to the new instance, so the finally block
            // does not dispose them.
            file = null;
            parent = null;
            return source;
        }
        finally
        {
            file?.Dispose();
            parent?.Dispose();
        }
    }

    public string DisplayName { get; }
    public string? LocalPath => null;
    public bool CanSeek => true;
    /// <summary>
    /// Length is queried from the descriptor on every access, so it follows growth or truncation of
    /// the held file.
    /// </summary>
    public long Length => RandomAccess.GetLength(_file);

    public int Read(long offset, Span<byte> buffer)
    {
        // A negative offset throws, and the result is the number of bytes read, which may be fewer
        // than the buffer holds.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        return RandomAccess.Read(_file, buffer, offset);
    }

    // Include descriptor file and inode identity; timestamps alone are not enough.
    public ContentRevision? GetRevision()
    {
        if (UnixFiles.Stat(_file) is not { } info)
            throw new IOException("The held file's revision is unavailable.");
        // The change time is appended only when the stat reports one; otherwise the revision rests
        // on identity, size and last write time.
        var stableIdentity = info.Identity + (info.HasChangeTime ? $":{info.ChangeSeconds}:{info.ChangeNanoseconds}" : "");
        return new ContentRevision(info.Size,
            File.GetLastWriteTimeUtc(_file).Ticks, stableIdentity);
    }

    // Reject deleted ancestors as well as a leaf that was swapped.
    public bool IsStillNamed()
    {
        try
        {
            using var pathParent = LinuxCopyArtifact.OpenAbsoluteDirectory(_parentPath);
            return UnixFiles.Stat(pathParent)?.Identity ==
                UnixFiles.Stat(_parent)?.Identity &&
                UnixFiles.LinuxMountId(pathParent) ==
                UnixFiles.LinuxMountId(_parent) &&
                UnixFiles.StatChild(_parent, _leaf)?.Identity == _opened.Identity &&
                UnixFiles.LinuxMountIdChild(_parent, _leaf) == _mount;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            // Any of these exceptions, including use after Dispose, counts as the file no longer
            // being named.
            return false;
        }
    }

    public void Dispose()
    {
        _file.Dispose();
        _parent.Dispose();
    }
}
