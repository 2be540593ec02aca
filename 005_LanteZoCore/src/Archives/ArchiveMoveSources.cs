/*
 * Moves local files and folders into an archive, removing each original only after the published
 * archive and that original are both re-verified. The constructor checks that the plan matches the
 * request's sources one to one and captures each root through Capture. Capture stores one Input
 * per full path in a shared dictionary, with its size, times, identity, Unix mode and origin mark.
 * Recorded, RequiredOrigin and RemoveAfterPublication use these snapshots through RequireCurrent.
 * Removal re-hashes the archive and checks it stays unchanged, deletes files, then folders deepest
 * first, journals every deletion and reports each root's result by its index.
 */
using System.Buffers.Binary;
using System.Text;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Formats.Asn1;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.HiddenData;

namespace LanteZo.Core.Archives;

sealed class ArchiveMoveSources
{
    /// <summary>
    /// Thrown by Coherent when the archive no longer matches the verified version; Delete journals
    /// it as canceled before change and rethrows it, so the outer catch ends all further removal
    /// with one warning.
    /// </summary>
    sealed class ArchiveChanged() : IOException("The published archive changed during source removal; remaining originals were kept.");
    /// <summary>
    /// archiveIdentity is read once here, and Capture uses it to refuse the archive, or a link to
    /// it, as a source.
    /// </summary>
    readonly Job job; readonly IFileSystemOperations fs; readonly JobJournal journal; readonly string archive, archiveIdentity;
    /// <summary>
    /// One entry per request source, in request order, so index i matches job.RootCompleted(i) and
    /// job.RootFailed(i) in the finally block.
    /// </summary>
    readonly List<Input> roots = [];
    /// <summary>
    /// Full paths of folder roots; ChosenRoot searches them to find the root that encloses a path.
    /// </summary>
    readonly HashSet<string> directoryRoots = new(StringComparer.Ordinal);
    /// <summary>
    /// Every captured item, keyed by full path with ordinal comparison; capturing the same path
    /// again returns the same Input.
    /// </summary>
    readonly Dictionary<string, Input> inputs = new(StringComparer.Ordinal);
    internal sealed class Input(string path, string? identity, FileSystemItemInfo info, string? mark)
    {
        internal readonly string Path = path, Identity = identity, Mark = mark;
        internal readonly FileSystemItemInfo Info = info;
        /// <summary>
        /// Null when UnixFiles.Stat returns null; when set, RequireCurrent requires the mode to be
        /// unchanged.
        /// </summary>
        internal uint? UnixMode;
        /// <summary>
        /// Set by Recorded; a later Recorded on the same Input must supply identical bytes.
        /// </summary>
        internal byte[]? Hash;
        /// <summary>
        /// Removed is set only after a deletion succeeds and drives root results, folder checks and
        /// the summary.
        /// </summary>
        internal bool Written, Skipped, Removed, ExplicitDirectory;
    }
    /// <summary>
    /// Running UTF-8 byte total of all captured origin marks, capped at 134,217,728 in Capture.
    /// </summary>
    int originBytes;
    int removedFiles, removedDirectories;
    internal ArchiveMoveSources(Job job, IFileSystemOperations fs, JobJournal journal, ArchivePlan plan, string archive)
    {
        this.job = job; this.fs = fs; this.journal = journal; this.archive = archive; archiveIdentity = fs.GetFileIdentity(archive);
        // Needs exactly one add change per request source; for example, three sources with two
        // changes, or any non-add change, throws.
        if (plan.Changes.Count == 0 || plan.Changes.Count != job.Request.Sources.Count || plan.Changes.Any(c => c.Kind is not (ArchiveChangeKind.AddFile or ArchiveChangeKind.AddFolder))) throw new ArgumentException("A move into an archive requires the selected local files and folders.");
        // If the archive does not exist yet, its parent's final path is joined with the file name,
        // so the self-move check still sees through links in the parent folder.
        string? archiveReal = fs.GetFinalPath(archive); archiveReal ??= Path.Combine(fs.GetFinalPath(Path.GetDirectoryName(archive)) ?? Path.GetDirectoryName(archive)!, Path.GetFileName(archive));
        for (int i = 0; i < plan.Changes.Count; i++)
        {
            ArchiveChange c = plan.Changes[i]; string path = Path.GetFullPath(c.SourcePath ?? throw new ArgumentException("A move source is required."));
            // Change i must name the same full path as request source i under SafetyComparer.
            string? oldPath = job.Request.Sources[i].FileSystemPath; if (oldPath is null || !PathUtil.SafetyComparer.Equals(Path.GetFullPath(oldPath), path)) throw new ArgumentException("The move sources differ from the selected items.");
            bool directory = c.Kind == ArchiveChangeKind.AddFolder; Input input = Capture(path, directory); string pathReal = fs.GetFinalPath(path) ?? path;
            // Compares raw and resolved paths, so neither the archive itself nor a folder that
            // contains it can be a source.
            if (PathUtil.SafetyComparer.Equals(path, archive) || PathUtil.SafetyComparer.Equals(pathReal, archiveReal) || directory && (PathUtil.IsSameOrUnder(archive, path) || PathUtil.IsSameOrUnder(archiveReal, pathReal))) throw new IOException("An archive cannot be moved into itself or into a folder being moved. Choose an archive outside the selected sources.");
            roots.Add(input); if (directory) directoryRoots.Add(path);
        }
    }

    internal Input Capture(string path, bool directory)
    {
        // Normalises first, so different spellings of one path share one Input and count once.
        path = Path.GetFullPath(path); if (inputs.TryGetValue(path, out Input? old)) return old;
        // Only new paths count toward the 100,000 limit, because cached paths returned above.
        if (inputs.Count >= 100_000) throw new IOException("Too many inputs for one archive move; move smaller selections.");
        FileSystemItemInfo info = fs.TryGetInfo(path) ?? throw new FileNotFoundException("The move source no longer exists.", path);
        if (OperatingSystem.IsWindows()) ArchiveOuterEfs.RequireClear(info.Attributes, "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
        // Rejects a kind mismatch, links seen by either check and, off Windows, any file that does
        // not stat as regular.
        if (info.IsDirectory != directory || info.IsLink || ReparseLinks.IsLink(path) || !directory && !OperatingSystem.IsWindows() && UnixFiles.Stat(path) is not { IsRegular: true }) throw new IOException("Only local regular files and folders can be moved into an archive; links and special files stay in place.");
        string? identity = fs.GetFileIdentity(path); if (identity is not null && identity == archiveIdentity) throw new IOException("The archive itself, or a link to it, cannot be a move source.");
        string? mark = fs.ReadArchiveSourceOriginMark(path, identity, job.Token);
        if (mark is not null)
        {
            int bytes = Encoding.UTF8.GetByteCount(mark);
            // Writing the budget as a subtraction keeps the sum from overflowing; for example,
            // originBytes 134,200,000 with a 40,000-byte mark gives 40,000 > 17,728, which throws.
            if (bytes > 65_536 ||
                bytes > 134_217_728L - originBytes)
                throw new IOException("The source download marks exceed the supported archive move budget.");
            originBytes += bytes;
        }
        Input input = new(path, identity, info, mark) { UnixMode = UnixFiles.Stat(path)?.Mode }; inputs.Add(path, input); return input;
    }
    /// <summary>
    /// Re-reads the item and throws if it changed; size, modified time and attributes are checked
    /// only for files, while kind, link state, identity, Unix mode and origin mark are checked for
    /// all items.
    /// </summary>
    internal void RequireCurrent(Input input)
    {
        FileSystemItemInfo? info = fs.TryGetInfo(input.Path);
        if (OperatingSystem.IsWindows() && info is not null)
            ArchiveOuterEfs.RequireClear(info.Attributes,
                "LanteZo cannot pack this EFS-protected input because this archive route cannot preserve its EFS protection.");
        if (info is null || info.IsDirectory != input.Info.IsDirectory || info.IsLink || ReparseLinks.IsLink(input.Path) ||
            (input.Identity is not null && !string.Equals(fs.GetFileIdentity(input.Path), input.Identity, StringComparison.Ordinal)) ||
            !info.IsDirectory && (info.Size != input.Info.Size || info.ModifiedUtc != input.Info.ModifiedUtc || info.Attributes != input.Info.Attributes) ||
            input.UnixMode != null && UnixFiles.Stat(input.Path)?.Mode != input.UnixMode ||
            !string.Equals(fs.ReadArchiveSourceOriginMark(input.Path, input.Identity, job.Token), input.Mark, StringComparison.Ordinal))
            throw new IOException("The move source changed after it was captured; its original was kept: " + input.Path);
    }
    internal void Recorded(Input input, byte[] hash)
    {
        RequireCurrent(input);
        // A path captured twice shares one Input, so a second write must hash the same or the
        // content changed between the two reads.
        if (input.Hash is not null && !((ReadOnlySpan<byte>)input.Hash).SequenceEqual(hash)) throw new IOException("An aliased move source changed between reads.");
        input.Hash = hash; input.Written = true;
    }

    internal string? RequiredOrigin(string? original)
    {
        int best = -1; string? bestMark = null;
        // Covers written items and folders not marked ExplicitDirectory, so implied container
        // folders also contribute their marks.
        foreach (Input source in inputs.Values.Where(i => !i.Skipped && (i.Written ||
                                                           (i.Info.IsDirectory && !i.ExplicitDirectory))))
        {
            job.Checkpoint(); RequireCurrent(source); if (source.Mark is null) continue;
            ArchiveWindowsOriginZone zone = ArchiveWindowsOriginZone.Parse(
                ArchiveOriginSnapshot.Present(ArchiveOriginFormat.WindowsZoneIdentifier,
                    Encoding.UTF8.GetBytes(source.Mark)));
            int value = zone.DeclaredZone!.Value;
            // The strictly greatest declared zone wins; on a tie the first mark seen is kept.
            if (value > best) { best = value; bestMark = source.Mark; }
        }
        if (bestMark is null) return original;
        // Off Windows, with no existing mark, the winning mark text is returned unchanged.
        if (original is null && !OperatingSystem.IsWindows()) return bestMark;
        // Windows Explorer needs only the zone value; do not invent visible companion URL lines that
        // originals made of hidden data never carried into the archive marker.
        if (original is null) return Encoding.UTF8.GetString(ArchiveWindowsOriginZone.ZoneOnly(best).Bytes);
        ArchiveWindowsOriginZone existing = ArchiveWindowsOriginZone.Parse(
            ArchiveOriginSnapshot.Present(ArchiveOriginFormat.WindowsZoneIdentifier,
                Encoding.UTF8.GetBytes(original)));
        // Never lowers an existing zone; for example, best 3 with an original of 2 gives 3, while
        // an original of 4 stays 4.
        return Encoding.UTF8.GetString(existing.RaiseTo(Math.Max(best, existing.DeclaredZone!.Value)).Bytes);
    }
    internal void RemoveAfterPublication(string expectedDigest, string requiredMark)
    {
        // Each captured input adds to the totals and is later counted as done or skipped.
        job.AddTotals(inputs.Count, 0); job.RecordUndoRemainder(archive, "Archive moves have no automatic inverse; Undo will not remove archive members or recreate originals.");
        // Parent path to the captured inputs directly inside it; DeleteFolder uses it to require
        // that every captured child was removed.
        Dictionary<string, Input[]> children = inputs.Values.Where(i => Path.GetDirectoryName(i.Path) is not null).GroupBy(i => Path.GetDirectoryName(i.Path)!, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        void Delete(Input input, Action action)
        {
            // The journal intent is recorded before anything is deleted, so every attempt leaves
            // an outcome.
            job.SetCurrent("Removing original: " + input.Path); int intent = journal.Intent("archive-move-delete", input.Path, archive);
            // Filesystem-type errors become a partial outcome, a warning and a skipped item, and
            // removal moves on to the next input; cancellation and ArchiveChanged stop the whole
            // loop.
            try { action(); } catch (OperationCanceledException) { journal.Done(intent, StepOutcome.CanceledBeforeChange); throw; } catch (ArchiveChanged) { journal.Done(intent, StepOutcome.CanceledBeforeChange); throw; } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException) { journal.Done(intent, StepOutcome.PartiallyApplied, "Archive saved; source removal not completed. " + ex.Message); Warn(input.Path, ex.Message); job.ItemSkipped(); return; }
            // Counters and ItemDone change only after the action returns without throwing.
            input.Removed = true; if (input.Info.IsDirectory) removedDirectories++; else removedFiles++; job.ItemDone(); journal.Done(intent, StepOutcome.Committed);
        }
        try
        {
            job.SetSummary("Archive saved; removing originals.");
            using IDisposable guard = fs.HoldRegularFile(archive);
            string? publishedIdentity = fs.GetFileIdentity(archive);
            using FileStream published = new(archive, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
            UnixStat? unix = UnixFiles.Stat(published.SafeFileHandle);
            // The archive's SHA-256, as uppercase hex, must equal expectedDigest by ordinal
            // comparison; its identity, Unix stat and origin mark must also be stable before
            // anything is deleted.
            if (Convert.ToHexString(Hash(published)) != expectedDigest || publishedIdentity is null || fs.GetFileIdentity(archive) != publishedIdentity || unix.HasValue && (UnixFiles.Stat(published.SafeFileHandle) != unix || !(unix.Value.Identity.ToString() == publishedIdentity)) || fs.ReadOriginMark(archive) != requiredMark) throw new IOException("The published archive changed before source removal; the originals stay in place.");
            // This snapshot is the baseline that Coherent compares size and modified time against
            // before each deletion.
            FileSystemItemInfo version = fs.TryGetInfo(archive) ?? throw new IOException("The published archive is no longer available.");
            void Coherent()
            {
                job.Checkpoint(); FileSystemItemInfo? current = fs.TryGetInfo(archive);
                if (current is null || current.Size != version.Size || current.ModifiedUtc != version.ModifiedUtc || publishedIdentity is not null && fs.GetFileIdentity(archive) != publishedIdentity || unix is not null && UnixFiles.Stat(published.SafeFileHandle) != unix || fs.ReadOriginMark(archive) != requiredMark) throw new ArchiveChanged();
            }
            // Files go first so that their folders can be empty by the time folders are handled.
            foreach (Input file in inputs.Values.Where(i => !i.Info.IsDirectory))
            {
                Coherent();
                void DeleteFile()
                {
                    // Checking parents stops a deletion when a captured enclosing folder was
                    // replaced or changed.
                    RequireCurrent(file); RequireParents(file); RequireNoUnstoredData(file);
                    if (file.Identity is null || file.Hash is null) throw new IOException("The source identity could not be confirmed.");
                    // Move and unlink the reviewed content atomically when the platform supports
                    // it; otherwise delete only through the held parent/object bindings.
                    if (fs.DeleteReviewedFile(file.Path, file.Identity, Convert.ToHexString(file.Hash), file.Info.Size, job.Token) is BoundDeletion r)
                    {
                        // A non-null result that did not delete counts as a failure, using its
                        // reason when one is given.
                        if (!r.Deleted) throw new IOException(r.Reason ?? "The reviewed source was not removed.");
                    }
                    else using (fs.HoldRegularFile(file.Path, ChosenRoot(file.Path)))
                    {
                        // The fallback re-reads the file while the file and its chosen root are
                        // held.
                        using (FileStream input = new(file.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
                        {
                            UnixStat? stat = UnixFiles.Stat(input.SafeFileHandle);
                            // Length, SHA-256 against the recorded hash, and Unix stat before and
                            // after the read must all match.
                            if (input.Length != file.Info.Size || !((ReadOnlySpan<byte>)Hash(input)).SequenceEqual(file.Hash) || stat.HasValue && UnixFiles.Stat(input.SafeFileHandle) != stat) throw new IOException("The source content changed after it was archived.");
                        }
                        // Every check runs again right before the unlink to keep the window after
                        // hashing short.
                        Coherent(); RequireCurrent(file); RequireParents(file); job.Checkpoint(); fs.DeleteFile(file.Path);
                    }
                }
                // Files never written or marked skipped are counted as skipped and left in place.
                if (!file.Written || file.Skipped) job.ItemSkipped(); else Delete(file, DeleteFile);
            }
            // A child path is longer than its parent, so sorting by length puts /a/b/c before
            // /a/b.
            foreach (Input folder in inputs.Values.Where(i => i.Info.IsDirectory).OrderByDescending(i => i.Path.Length))
            {
                Coherent();
                void DeleteFolder()
                {
                    RequireCurrent(folder); RequireParents(folder); RequireNoUnstoredData(folder);
                    if (folder.Identity is null) throw new IOException("The source folder identity could not be confirmed.");
                    // Any captured child that is still present keeps its folder.
                    if (children.TryGetValue(folder.Path, out Input[]? items) && items.Any(c => !c.Removed)) throw new IOException("Not every captured child was confirmed moved; the source folder stays in place.");
                    // Items that were never captured, such as new files, also keep the folder in
                    // place.
                    if (Directory.EnumerateFileSystemEntries(folder.Path).Any()) throw new IOException("The folder still contains skipped, changed or new items.");
                    // A reviewed-tree result must report exactly one entry done and none failed.
                    if (fs.DeleteReviewedTree(folder.Path, [new BoundDeletionEntry(folder.Path, folder.Identity, true, false, null, 0)], job.Checkpoint, job.Token) is BoundTreeDeletion r) { if (r.Failed != 0 || r.Done != 1) throw new IOException(string.Join("; ", r.Problems)); return; }
                    // The fallback deletes while the parent folder is held and re-checks the
                    // folder just before removal.
                    using var parent = fs.HoldDirectory(Path.GetDirectoryName(folder.Path)!, ChosenRoot(folder.Path)); RequireCurrent(folder); job.Checkpoint(); fs.DeleteDirectory(folder.Path);
                }
                // Explicit folders must have been written; implied folders are tried unless they
                // were skipped.
                if (folder.Skipped || folder.ExplicitDirectory && !folder.Written) job.ItemSkipped(); else Delete(folder, DeleteFolder);
            }
            return;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException) { Warn(archive, ex.Message); return; }
        finally
        {
            // Runs on every exit path, including cancellation, so each root is reported as
            // completed or failed.
            for (int i = 0; i < roots.Count; i++)
            {
                if (roots[i].Removed) job.RootCompleted(i); else job.RootFailed(i);
            }
            int left = inputs.Count(i => !i.Value.Removed);
            string files = removedFiles == 1 ? "file" : "files";
            string folders = removedDirectories == 1 ? "folder" : "folders";
            // Singular and plural words follow the counts, and cancellation is mentioned only when
            // something was left behind.
            job.SetSummary(left == 0 ? $"Archive saved; moved {removedFiles:N0} {files} and {removedDirectories:N0} {folders}." : $"Archive saved; removed {removedFiles:N0} original {files} and {removedDirectories:N0} {folders}; {left:N0} source {(left == 1 ? "item was" : "items were")} not confirmed removed" + (job.IsCancellationRequested ? "; move canceled." : "."));
        }
    }

    /// <summary>
    /// Keeps overwriting on each match while walking upward, so it returns the outermost root; for
    /// roots /a and /a/b, the path /a/b/c gives /a.
    /// </summary>
    string? ChosenRoot(string path) { string? result = null; for (string? p = path; p is not null; p = Path.GetDirectoryName(p)) if (directoryRoots.Contains(p)) result = p; return result; }
    void RequireParents(Input input)
    {
        // Stops at the first ancestor that was not captured, so only captured parents are
        // re-checked.
        for (string? parent = Path.GetDirectoryName(input.Path); parent is not null && inputs.TryGetValue(parent, out Input? old); parent = Path.GetDirectoryName(parent)) RequireCurrent(old!);
    }
    void RequireNoUnstoredData(Input input)
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows, any alternate stream other than Zone.Identifier blocks removal.
            if (fs.GetAlternateStreams(input.Path).Any(n => !n.Equals("Zone.Identifier", StringComparison.OrdinalIgnoreCase))) throw new IOException("The source has additional data streams that this ZIP does not store.");
        }
        else
        {
            // Only the platform's origin attribute is allowed; any other extended attribute blocks
            // removal.
            string origin = OperatingSystem.IsMacOS() ? "com.apple.quarantine" : "user.xdg.origin.url";
            if (new UnixHiddenData().List(input.Path).Any(a => a.Name != origin)) throw new IOException("The source has additional extended data or metadata that this ZIP does not store.");
        }
    }
    /// <summary>
    /// Reads in 1 MiB chunks, checking for cancellation and reporting progress; the finally block
    /// changes the verify total by seen - expected, so a failure after 4 of 10 bytes lowers it by
    /// 6.
    /// </summary>
    byte[] Hash(Stream stream)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[1024 * 1024];
        long expected = stream.Length, seen = 0;
        job.AddVerifyTotal(expected, false);
        try
        {
            while (true)
            {
                job.Checkpoint(); int read = stream.Read(buffer);
                if (read == 0) break;
                seen += read; job.AddVerified(read); job.AddDataProcessed(read);
                // Detects growth during the read without waiting for the loop to finish.
                if (seen > expected) throw new IOException("A file grew during move verification.");
                hash.AppendData(buffer, 0, read);
            }
            // Catches truncation and a length change seen after the final read.
            if (seen != expected || stream.Length != expected) throw new IOException("A file changed length during move verification.");
            return hash.GetHashAndReset();
        }
        finally { job.AddVerifyTotal(seen - expected, false); }
    }

    /// <summary>
    /// Every removal failure is reported as a partial-outcome warning, because the archive itself
    /// was already saved.
    /// </summary>
    void Warn(string path, string reason) => job.AddIssue(new JobIssue(IssueSeverity.Warning, path, "Archive saved; source removal was not completed: " + reason, StepOutcome.PartiallyApplied));
}
