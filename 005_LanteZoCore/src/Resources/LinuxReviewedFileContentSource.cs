/*
 * Opens a local Linux file only after confirming again that its path still matches an earlier
 * review, then holds the opened descriptor as a seekable content source. The constructor checks
 * the review, opens the file, and compares the descriptor's stat, mount id and write time against
 * the reviewed values. Any mismatch disposes the handle and throws. Each later access (length,
 * read, revision, origin mark) first calls CheckStillReviewed, and reads and the origin mark call
 * it again afterwards, so a change to the held file or to what the path names surfaces as an
 * IOException.
 */
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Resources;

/// <summary>
/// Holds the descriptor that was actually opened through a reviewed local path.
/// </summary>
internal sealed class LinuxReviewedFileContentSource : IContentSource
{
    private readonly string _path;
    private readonly SafeFileHandle _file;
    private readonly UnixStat _opened;
    private readonly ulong _mount;
    private readonly ContentRevision _revision;

    internal LinuxReviewedFileContentSource(
        string path,
        SourcePathReview review,
        IFileSystemOperations files,
        Action? checkpoint = null)
    {
        // Only a fully qualified path to a file that is neither a directory nor a link, with a
        // reviewed identity and mount id, is accepted; the pattern also binds that mount id for
        // the later comparisons.
        if (!OperatingSystem.IsLinux() || !Path.IsPathFullyQualified(path) ||
            review.Info.IsDirectory || review.Info.IsLink || review.Identity == null || review.MountId is not { } mount)
        {
            throw new IOException("The selected local file has no usable reviewed Linux identity.");
        }

        _path = path;
        checkpoint?.Invoke();
        if (!review.Matches(path, files, checkpoint))
            throw new IOException("The selected local file changed after review.");

        _file = UnixFiles.OpenRegularFileForRead(path);
        try
        {
            checkpoint?.Invoke();
            // The identity is compared as text because the review holds it as a string.
            if (UnixFiles.Stat(_file) is not { IsRegular: true } opened ||
                opened.Identity.ToString() != review.Identity || opened.Size != review.Info.Size ||
                UnixFiles.LinuxMountId(_file) != mount ||
                File.GetLastWriteTimeUtc(_file) != review.Info.ModifiedUtc)
            {
                throw new IOException("The opened local file does not match the reviewed source.");
            }

            _opened = opened;
            _mount = mount;
            _revision = new ContentRevision(opened.Size, review.Info.ModifiedUtc.Ticks, review.Identity);
            CheckStillReviewed();
        }
        catch
        {
            // The handle is released on any failure, so a rejected source leaves no descriptor
            // open.
            _file.Dispose();
            throw;
        }
    }

    public string DisplayName => _path;
    public string LocalPath => _path;
    public bool CanSeek => true;
    public long Length
    {
        get
        {
            CheckStillReviewed();
            return _opened.Size;
        }
    }

    public int Read(long offset, Span<byte> buffer)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        CheckStillReviewed();
        var count = RandomAccess.Read(_file, buffer, offset);
        // Checked again after the read, so bytes read while the file changed are not returned.
        CheckStillReviewed();
        return count;
    }

    public ContentRevision? GetRevision()
    {
        CheckStillReviewed();
        return _revision;
    }

    internal string? ReadOriginMark()
    {
        CheckStillReviewed();
        var mark = UnixFileOperations.ReadLinuxOriginMark(_file);
        CheckStillReviewed();
        return mark;
    }

    internal void CheckStillReviewed()
    {
        // Both sides are checked: the held descriptor must keep its stat, mount and write time,
        // and the path must still name a regular file with the same identity on the same mount.
        if (UnixFiles.Stat(_file) != _opened || UnixFiles.LinuxMountId(_file) != _mount ||
            File.GetLastWriteTimeUtc(_file).Ticks != _revision.ModifiedTicks ||
            UnixFiles.Stat(_path, false) is not { IsRegular: true } path || path.Identity != _opened.Identity ||
            UnixFiles.LinuxMountId(_path) != _mount)
        {
            throw new IOException("The held local source or its reviewed path changed; the copy was not published.");
        }
    }

    public void Dispose() => _file.Dispose();
}
