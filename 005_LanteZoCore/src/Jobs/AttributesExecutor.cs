/*
 * Applies one requested attribute change to each source root and reports every root to the job as
 * completed or failed. When the change is recursive and the root is a real directory, files are
 * changed as they are enumerated. Directories are collected and changed afterwards in reverse
 * order, and the root itself is changed last. Every path goes through Apply, which writes only if
 * the editable bits still match the expected state.
 */
using System.IO.Enumeration;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>Applies journaled, resumable attribute changes.</summary>
internal sealed class AttributesExecutor : ExecutorBase
{
    /// <summary>
    /// Only these bits are compared with Expected and replaced by Desired, and all other bits are
    /// kept; for example, Directory|ReadOnly with Desired Hidden becomes Directory|Hidden.
    /// </summary>
    private const FileAttributes Editable = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive;

    public AttributesExecutor(Job job, IFileSystemOperations fs, JobJournal journal)
        : base(job, fs, journal)
    {
    }

    public override void Execute()
    {
        var change = Job.Request.Attributes ?? throw new InvalidOperationException("No attribute change.");
        if (!OperatingSystem.IsWindows() && change.AffectsUnixPermissions)
            throw new NotSupportedException("Unix mode changes require a bound permissions review.");
        var roots = Job.Request.Sources;
        // Links are not followed, and entries that cannot be read are skipped instead of throwing.
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = true };
        for (var rootIndex = 0; rootIndex < roots.Count; rootIndex++)
        {
            Job.Checkpoint();
            var path = roots[rootIndex].FileSystemPath; var ok = true;
            if (change.Recursive && Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
            {
                var directories = new List<string>();
                foreach (var entry in new FileSystemEnumerable<(string Path, bool IsDirectory)>(path, (ref FileSystemEntry e) => (e.ToFullPath(), e.IsDirectory), options))
                {
                    Job.Checkpoint(); PathUtil.RefuseAmbiguousUnixName(entry.Path);
                    if (entry.IsDirectory)
                    {
                        // Change files before the directories that contain them.
                        directories.Add(entry.Path);
                        continue;
                    }
                    ok &= Apply(entry.Path, change);
                }
                // A subdirectory is listed after its parent, so walking the list backwards changes
                // the deeper directories first.
                for (var index = directories.Count - 1; index >= 0; index--)
                {
                    Job.Checkpoint();
                    ok &= Apply(directories[index], change);
                }
            }
            // Apply is on the left of a non-short-circuit &, so the root is still changed when a
            // child has failed.
            ok = Apply(path, change) & ok;
            if (ok) Job.RootCompleted(rootIndex); else Job.RootFailed(rootIndex);
        }
    }

    private bool Apply(string path, AttributeChangeSet change)
    {
        Job.SetCurrent(path); Job.AddTotals(1);
        var uncertain = false;
        var ok = TryIo(path, "change attributes", () =>
        {
            var before = File.GetAttributes(path);
            // Any editable bit that differs from Expected leaves the path unchanged and counts as
            // a failure; for example, Expected ReadOnly against ReadOnly|Hidden leaves Hidden set.
            if (((before ^ change.Expected) & Editable) != 0) { uncertain = true; return; }
            change.Unix?.AssertCurrent(path);
            var after = (before & ~Editable) | change.Desired;
            File.SetAttributes(path, after);
            if (change.RestoreTimestamps)
            {
                // A directory gets only its last-write time. A file gets all three times, which
                // are then read back, and any mismatch fails it. A missing value means zero
                // seconds.
                if (Directory.Exists(path)) Directory.SetLastWriteTimeUtc(path, UnixEpoch.ToUniversalTime(change.LastWriteUnixSeconds ?? 0));
                else
                {
                    File.SetLastAccessTimeUtc(path, UnixEpoch.ToUniversalTime(change.LastAccessUnixSeconds ?? 0));
                    File.SetLastWriteTimeUtc(path, UnixEpoch.ToUniversalTime(change.LastWriteUnixSeconds ?? 0));
                    File.SetCreationTimeUtc(path, UnixEpoch.ToUniversalTime(change.CreationUnixSeconds ?? 0));
                    if (File.GetLastWriteTimeUtc(path) != UnixEpoch.ToUniversalTime(change.LastWriteUnixSeconds ?? 0) ||
                        File.GetLastAccessTimeUtc(path) != UnixEpoch.ToUniversalTime(change.LastAccessUnixSeconds ?? 0) ||
                        File.GetCreationTimeUtc(path) != UnixEpoch.ToUniversalTime(change.CreationUnixSeconds ?? 0))
                        uncertain = true;
                }
                change.Unix?.AssertCurrent(path);
            }
        }) & !uncertain;
        if (ok) Job.ItemDone(); else Job.ItemFailed();
        return ok;
    }
}
