using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Platform.Windows.Elevation;
using LanteZo.Platform.Windows.Shell;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

public partial class WindowsFileOperations
{
    /// <summary>
    /// Creates a reviewed new folder or empty file through the held parent folder: the parent is
    /// held with no link on its path and must still be the reviewed object, the name is created
    /// exclusively (never replacing an item, never following a reparse point) relative to that
    /// handle, and a failure after creation removes only the created object through its own handle.
    /// </summary>
    public void CreateReviewedLeaf(DestinationPathReview review, string parentPath, string name, bool directory, Action? checkpoint, JobJournal? journal)
    {
        if (review.CreatesDirectory || !string.Equals(review.Directory, parentPath, StringComparison.Ordinal)
            || PathUtil.ValidateNewName(name) is not null || name.Contains('\\') || name.Contains(':'))
            throw new IOException("The reviewed item name or parent is unavailable for native creation.");
        using var lease = LocalIconFileLease.TryOpenPlainDirectory(parentPath)
            ?? throw new IOException("The reviewed parent folder could not be held without following links.");
        var parent = lease.LastHandle;
        // Runs the checkpoint, then requires the path to still name the reviewed folder and the
        // held handle to be that folder, not a link.
        void VerifyParent()
        {
            checkpoint?.Invoke();
            if (GetFileIdentity(parentPath) != review.Identity || GetFinalPath(parentPath) != review.FinalPath
                || !NtFile.IsDirectory(NtFile.GetBasic(parent).FileAttributes) || NtFile.IsLink(parent))
                throw new IOException("The reviewed item parent changed before creation.");
        }
        VerifyParent();
        // DELETE | SYNCHRONIZE with read attributes (and write data for a file); FILE_CREATE; a
        // folder or a non-folder, opened as a reparse point so none is followed.
        var created = NtFile.OpenOrThrow(parent, name,
            directory ? 0x00110080u : 0x00110082u, 0, 2, (directory ? 0x01u : 0x40u) | 0x00200000u,
            directory ? "Create the reviewed folder" : "Create the reviewed empty file");
        var completed = false;
        try
        {
            if (!directory) RandomAccess.FlushToDisk(created);
            VerifyParent();
            completed = true;
        }
        finally
        {
            if (!completed)
            {
                try { NtFile.DeleteOpen(created); }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    // The new item stays in the parent, so the job needs a recovery review.
                    journal?.RequireRecovery();
                }
            }
            created.Dispose();
        }
        WriteThrough(parentPath);
    }
}
