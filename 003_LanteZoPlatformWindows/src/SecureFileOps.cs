using LanteZo.Platform.Windows.Elevation;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// Deletes and moves through held handles: every folder of a tree is opened relative to the one
/// above it without following links, so a link met on the way is removed itself and nothing it
/// points at is touched. Paths are volume-GUID paths; <c>display</c> turns them back into the
/// paths the user knows for the problems reported.
/// </summary>
internal sealed class SecureFileOps(Action checkpoint, Func<string, string>? display)
{
    private const uint Delete = 0x00010000, Synchronize = 0x00100000, ReadAttributes = 0x80, ListDirectory = 0x1,
        WriteAttributes = 0x100;
    private const uint DirectoryFile = 0x1, OpenReparsePoint = 0x00200000;
    private const int SharingViolation = unchecked((int)0xC0000043);

    internal sealed record TreeResult(int Done, int Failed, IReadOnlyList<string> Problems, int ReadOnlyKept, int InUse);

    /// <summary>
    /// Removes <paramref name="path"/> and, for a folder, everything in it, deepest first. A
    /// read-only item is removed only when <paramref name="deleteReadOnly"/> agrees; otherwise it
    /// and the folders above it are kept. With <paramref name="expectedIdentity"/> the top item
    /// must still be that object. <paramref name="deleted"/> hears each removed path.
    /// </summary>
    internal TreeResult DeleteTree(string path, string? expectedIdentity, Action<string>? deleted,
        Func<string, bool>? deleteReadOnly = null)
    {
        var full = Path.TrimEndingDirectorySeparator(path);
        var parentPath = Path.GetDirectoryName(full) ?? throw new IOException("A volume root cannot be deleted.");
        var problems = new List<string>();
        int done = 0, failed = 0, readOnlyKept = 0, inUse = 0;
        var opened = NtFile.TryOpen(null, parentPath, ListDirectory | Synchronize, NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN,
            DirectoryFile, out var parent);
        using (parent)
        {
            if (opened < 0) throw NtFile.Error(opened, "Hold the folder of the deleted item");
            var top = Path.GetFileName(full);
            if (expectedIdentity is not null)
            {
                using var probe = NtFile.OpenOrThrow(parent, top, ReadAttributes | Synchronize, NtFile.FILE_SHARE_ALL,
                    NtFile.FILE_OPEN, OpenReparsePoint, "Review the deleted item");
                if (!string.Equals(ProtectedHexFile.Identity(probe).ToString(), expectedIdentity, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Another object now has this name; nothing was deleted.");
            }
            Remove(parent, top, full);
        }
        return new TreeResult(done, failed, problems, readOnlyKept, inUse);

        // Returns true when the entry is gone.
        bool Remove(SafeFileHandle folder, string leaf, string shown)
        {
            checkpoint();
            var status = NtFile.TryOpen(folder, leaf, Delete | Synchronize | ReadAttributes | WriteAttributes | ListDirectory,
                NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN, OpenReparsePoint, out var item, singleComponent: true);
            using (item)
            {
                if (status < 0) return Fail(shown, status);
                var attributes = NtFile.GetBasic(item).FileAttributes;
                var keep = false;
                if (NtFile.IsDirectory(attributes) && !NtFile.IsReparsePoint(attributes))
                {
                    // A link is deleted as itself; only a real folder is emptied first.
                    foreach (var (name, _) in NtFile.List(item, 64, CancellationToken.None))
                        if (!Remove(item, name, Path.Combine(shown, name))) keep = true;
                    if (keep) return false;
                }
                if ((attributes & (uint)FileAttributes.ReadOnly) != 0)
                {
                    if (deleteReadOnly?.Invoke(Shown(shown)) != true)
                    {
                        readOnlyKept++;
                        return false;
                    }
                    NtFile.SetBasic(item, new NtFile.BasicInfo { FileAttributes = (attributes & ~(uint)FileAttributes.ReadOnly) | 0x80 });
                }
                try
                {
                    NtFile.DeleteOpen(item);
                }
                catch (IOException error) when (error.HResult == unchecked((int)0x80070020))
                {
                    inUse++;
                    problems.Add(Shown(shown) + ": " + error.Message);
                    return false;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    failed++;
                    problems.Add(Shown(shown) + ": " + error.Message);
                    return false;
                }
                done++;
                deleted?.Invoke(shown);
                return true;
            }
        }

        bool Fail(string shown, int status)
        {
            if (status == SharingViolation) inUse++;
            else failed++;
            problems.Add(Shown(shown) + ": " + NtFile.Error(status, "Open the item").Message);
            return false;
        }
    }

    /// <summary>Moves the item at <paramref name="source"/> (not what a link there points at) into
    /// the folder <paramref name="parent"/> as <paramref name="leaf"/>, never replacing anything.</summary>
    internal void MoveItem(string source, string parent, string leaf)
    {
        checkpoint();
        using var folder = NtFile.OpenOrThrow(null, parent, ListDirectory | Synchronize | 0x2 /* FILE_ADD_FILE */ | 0x4,
            NtFile.FILE_SHARE_ALL, NtFile.FILE_OPEN, DirectoryFile, "Hold the destination folder");
        using var item = NtFile.OpenOrThrow(null, source, Delete | Synchronize | ReadAttributes, NtFile.FILE_SHARE_READ | NtFile.FILE_SHARE_WRITE,
            NtFile.FILE_OPEN, OpenReparsePoint, "Hold the moved item");
        checkpoint();
        NtFile.Rename(item, folder, leaf, false);
    }

    private string Shown(string path) => display?.Invoke(path) ?? path;
}
