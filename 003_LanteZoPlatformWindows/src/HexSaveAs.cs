using LanteZo.Core.Content;
using LanteZo.Core.FileSystem;

namespace LanteZo.Platform.Windows;

/// <summary>The edited copy Save As created: its path, its length and how many edited ranges it carries.</summary>
public sealed record HexSaveAsResult(string Path, long Length, int ChangedRanges);

/// <summary>
/// Writes the file as the editor shows it (original bytes with the staged ranges) to a new file;
/// the original and its staged edits stay as they are.
/// </summary>
public static class HexSaveAs
{
    private const int Chunk = 1 << 20;

    /// <summary>
    /// The copy is written to a random name beside the destination, flushed, and renamed without
    /// replacing, so the destination name appears only complete. <paramref name="step"/> runs
    /// before each chunk (tests stop the copy there). A reviewed destination folder must still be
    /// the same object and must already exist.
    /// </summary>
    public static HexSaveAsResult CreateNew(ProtectedHexFile file, HexPatchOverlay overlay, string destination, CancellationToken ct,
        Action<long>? step = null, DestinationPathReview? reviewedDestination = null)
    {
        var full = System.IO.Path.GetFullPath(destination);
        var directory = System.IO.Path.GetDirectoryName(full) ?? throw new IOException("Choose a destination inside a folder.");
        if (File.Exists(full) || Directory.Exists(full))
            throw new IOException("Save As requires a new file name. An item with this name already exists.");
        if (reviewedDestination is not null)
        {
            if (!string.Equals(reviewedDestination.Directory, directory, StringComparison.Ordinal) || reviewedDestination.CreatesDirectory)
                throw new IOException("Save As needs the reviewed, existing destination folder.");
            IFileSystemOperations files = OperatingSystem.IsWindows() ? new WindowsFileOperations() : new UnixFileOperations();
            if (!reviewedDestination.Matches(files, ct.ThrowIfCancellationRequested))
                throw new IOException("The destination folder changed since it was reviewed. Review it again.");
        }
        var snapshot = overlay.FreezeForPersistence();
        try
        {
            if (file.GetRevision() is null || file.Length != snapshot.Length)
                throw new IOException("The original changed since the editor opened it; no copy was written.");
            var temporary = System.IO.Path.Join(directory, ".lantezo-hex-" + Guid.NewGuid().ToString("N") + ".tmp");
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            var published = false;
            try
            {
                using (var output = new FileStream(temporary, options))
                {
                    var buffer = new byte[Chunk];
                    for (long offset = 0; offset < snapshot.Length;)
                    {
                        ct.ThrowIfCancellationRequested();
                        step?.Invoke(offset);
                        var read = overlay.Read(offset, buffer.AsSpan(0, (int)Math.Min(Chunk, snapshot.Length - offset)));
                        if (read <= 0) throw new IOException("The original ended early; no copy was written.");
                        output.Write(buffer, 0, read);
                        offset += read;
                    }
                    output.Flush(true);
                }
                // The original must still be the revision the copy was read from.
                if (file.GetRevision() is null) throw new IOException("The original changed while the copy was written; no copy was kept.");
                ct.ThrowIfCancellationRequested();
                File.Move(temporary, full, false);
                published = true;
            }
            finally { if (!published) File.Delete(temporary); }
            return new HexSaveAsResult(full, snapshot.Length, snapshot.Ranges.Count);
        }
        finally { overlay.FinishSave(false); }
    }
}
