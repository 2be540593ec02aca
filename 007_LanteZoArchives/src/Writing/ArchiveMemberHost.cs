/*
 * Turns an archive location or one listed archive member into a reviewed write target, then builds
 * archive plans for member commands from that review and passes a plan to the job manager.
 * ReviewAsync finds the host path and write profile, checks that a writer exists, switches the
 * profile to AES-256 when a password is given, and asks the job manager to review the update.
 * ReviewItemAsync builds on it by pinning the expected source revision and selecting one exact
 * member. The returned Review owns the password: Submit moves it into the job, and Dispose clears
 * it otherwise. Each command method checks its input against the reviewed member tree and throws
 * instead of returning a partial plan.
 */
using System.IO.Compression;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Archives.Writing;

// A small command/review adapter.
internal sealed class ArchiveMemberHost(JobManager jobs, ZipProvider zip, ArchiveProvider archives)
{
    internal async Task<Review> ReviewAsync(
        Location folder, ArchiveJobPassword password, CancellationToken ct,
        string expectedSourceSha256 = null)
    {
        string path;
        ArchiveWriteProfile profile;
        // A ZIP is writable only when the zip provider routes it to the worker and its container
        // is on the file system; the write path is then the host file's path, not the folder path
        // inside the ZIP.
        if (folder.Scheme == "zip")
        {
            if (!zip.UsesWorkerRoute(folder) || folder.Container is not { IsFileSystem: true } host)
                throw new IOException("This ZIP has no qualified native writer here; " +
                                      "extract its members with F5.");
            path = host.Path;
            profile = ZipProvider.WorkerProfile;
        }
        else if (!archives.TryGetWriteTarget(folder, out path, out profile))
            throw new IOException(archives.ReadOnlyReason(folder));
        // A baseline plan with no changes only asks whether the job manager can review this path
        // and profile at all, before the archive itself is reviewed.
        var baseline = new ArchivePlan(path, null, [], CompressionLevel.Optimal,
            Standalone: false, profile);
        if (!jobs.CanReviewArchive(baseline))
            throw new IOException(jobs.ArchiveAvailability(baseline).Reason ??
                                   "This archive writer is unavailable here.");
        // A supplied password replaces the profile's encryption with AES-256; every other profile
        // setting is copied, except the last argument, which becomes null.
        if (password is not null)
        {
            profile = new ArchiveWriteProfile(
                profile.Format, profile.Version, profile.CompressionLevel,
                profile.DictionaryBytes, profile.SevenZip, profile.Rar5,
                new ArchiveEncryptionOptions(ArchiveEncryptionMode.Aes256, 19),
                null);
        }
        ArchiveTargetReview review;
        try
        {
            // expectedSourceSha256 is null for a plain folder review; ReviewItemAsync passes the
            // revision it resolved from the listing, so the review is tied to that source.
            review = await jobs.ReviewArchiveUpdateAsync(path, profile, password, ct,
                    freshSafetyEvidence: true, expectedSourceSha256)
                .ConfigureAwait(false);
        }
        catch (ArchiveWriteException exception)
            when (password is null && exception.Reason == ArchiveWriteReason.UnsupportedCodec &&
                  exception.Message.Contains("existing password", StringComparison.Ordinal))
        {
            // With no password given, a codec rejection that mentions an existing password is
            // recast as PasswordRequired so the caller can prompt; the original error is kept as
            // the inner exception.
            throw new ArchiveWriteException(ArchiveWriteReason.PasswordRequired,
                "Enter the archive's existing password.", exception);
        }
        var members = new ArchiveMemberCommandReview(review.Assessment, ct);
        // When the reviewed profile turns out to be unencrypted, the password is disposed and
        // dropped, so a Review carries a password only if the write uses encryption.
        if (review.Profile.Encryption.Mode == ArchiveEncryptionMode.None)
        {
            password?.Dispose();
            password = null;
        }
        return new Review(review, members, password);
    }

    internal async Task<Review> ReviewItemAsync(
        ItemRef item, ArchiveJobPassword password, CancellationToken ct)
    {
        // A target must be a plain file or folder that is neither ghost nor read-only, in an
        // archive whose container is on the file system, with a listing revision; otherwise the
        // item's own mutation problem is reported if it has one.
        if (item.Kind is not (EntryKind.File or EntryKind.Folder) ||
            (item.Flags & (EntryFlags.Ghost | EntryFlags.ReadOnly)) != 0 ||
            item.Parent.Container is not { IsFileSystem: true } ||
            item.ArchiveRevision is not { } listingRevision)
        {
            throw new IOException(item.ArchiveMutationProblem ??
                                   "Select an ordinary member in a fresh " +
                                   "writable archive listing.");
        }
        // A same-session listing already bound its marks to a decoded tree revision.
        var expectedSource = ArchiveListingRevision.IsToken(listingRevision)
            ? item.Parent.Scheme == "zip"
                ? zip.ResolveListingRevision(listingRevision, ct)
                : archives.ResolveListingRevision(listingRevision, ct)
            : listingRevision;
        // Token revisions are resolved by the provider that matches the scheme; any other revision
        // string is passed on unchanged.
        var review = await ReviewAsync(item.Parent, password, ct, expectedSource)
            .ConfigureAwait(false);
        try
        {
            // The member path joins the parent's in-archive path and the name with '/'; at the
            // archive root the parent path is empty, so "a.txt" stays "a.txt", while parent "docs"
            // gives "docs/a.txt".
            string path = item.Parent.Path.Length == 0
                ? item.Name
                : item.Parent.Path + "/" + item.Name;
            review.Select(path, item.Kind == EntryKind.Folder, item.Ordinal);
            // Delete later requires every selected root to carry this same revision and folder.
            review.ListingRevision = listingRevision;
            review.ListingFolder = item.Parent;
            return review;
        }
        catch
        {
            // If the member cannot be selected, the review is disposed so its password is cleared
            // before the error propagates.
            review.Dispose();
            throw;
        }
    }

    /// <summary>
    /// TakePassword moves the password into the submitted job, so a later Dispose of the review
    /// leaves it alone.
    /// </summary>
    internal Job Submit(
        Review review, ArchivePlan plan, string description,
        Action<Job> register = null, QueueMode mode = QueueMode.Background) =>
        jobs.SubmitArchive(plan, review.TakePassword(), mode, description, register);

    /// <summary>
    /// Pairs a removal plan with the physical entry count and logical byte total summed over the
    /// removed members.
    /// </summary>
    internal sealed record Deletion(
        ArchivePlan Plan, int PhysicalEntries, long LogicalBytes);

    // Everything from here through submission uses this review's one explicit password instance.
    internal sealed class Review(
        ArchiveTargetReview target, ArchiveMemberCommandReview members,
        ArchiveJobPassword password) : IDisposable
    {
        internal string Path => target.Path;
        internal ArchiveWriteProfile Profile => target.Profile;
        // Member commands require an exact reviewed member.
        internal ArchiveMemberCommandScope Selected { get; set; }
        /// <summary>
        /// Set only by ReviewItemAsync; Delete refuses to run while either value is null.
        /// </summary>
        internal string ListingRevision { get; set; }
        internal Location ListingFolder { get; set; }

        internal void Select(string path, bool directory, int ordinal) =>
            Selected = members.Select(path, directory, ordinal);

        internal bool DirectoryExists(string path) => members.DirectoryExists(path);
        internal string FolderProblem(string path) => members.FolderProblem(path);

        internal ArchivePlan CreateFolder(string folder, string draft, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // The destination folder must still exist in the reviewed tree.
            if (!members.DirectoryExists(folder))
                throw new IOException("The archive folder changed. Refresh it before creating a folder.");
            // Trailing slashes are stripped, so "new/" and "new" both give "new"; a draft of only
            // slashes is rejected. One '/' is appended again when the change is built.
            string leaf = draft.TrimEnd('/');
            if (leaf.Length == 0)
                throw new ArgumentException("Enter a folder name.", nameof(draft));
            string path = folder.Length == 0 ? leaf : folder + "/" + leaf;
            // General archive path rules are checked first; the folder-specific check runs only if
            // they pass.
            string problem = ArchivePaths.Problem(path) ?? members.FolderProblem(path);
            if (problem is not null)
                throw new IOException(problem);
            return target.ReviewMemberChanges(
            [
                new ArchiveChange(ArchiveChangeKind.CreateDirectory, path + "/", null),
            ], ct);
        }

        internal ArchivePlan Rename(string folder, string draft, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            // Selected is set only through ReviewItemAsync's Select call, so a folder-level review
            // cannot rename.
            var selected = Selected ?? throw new IOException("No exact member was reviewed for rename.");
            // The draft must be one name segment, with no forward or back slash.
            if (draft.Length == 0 || draft.Contains('/', StringComparison.Ordinal) ||
                draft.Contains('\\', StringComparison.Ordinal))
            {
                throw new IOException("Enter one new name inside this archive folder.");
            }
            string path = folder.Length == 0 ? draft : folder + "/" + draft;
            string problem = ArchivePaths.Problem(path) ?? members.RenameProblem(selected, path);
            if (problem is not null) throw new IOException(problem);
            // A directory's move target keeps a trailing '/', matching how CreateFolder names
            // directories.
            return target.ReviewMemberChanges([
                selected.Change(ArchiveChangeKind.Move, path + (selected.Directory ? "/" : ""))
            ], ct);
        }

        internal Deletion Delete(IReadOnlyList<ItemRef> roots, int count, CancellationToken ct)
        {
            // Only the first count roots are used; count must be between 1 and roots.Count and at
            // most 100,000.
            if (count < 1 || count > roots.Count || count > 100_000)
            {
                throw new IOException(
                    "Select at least one member within the archive command limit.");
            }
            if (ListingRevision is null || ListingFolder is null)
                throw new IOException("This archive deletion has no captured listing revision.");
            var changes = new ArchiveChange[count];
            int entries = 0;
            long bytes = 0L;
            for (int i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                ItemRef item = roots[i];
                // Every root must come from the folder and revision captured by ReviewItemAsync,
                // so one deletion cannot mix members from different listings.
                if (item.Parent != ListingFolder || item.ArchiveRevision != ListingRevision ||
                    item.Kind is not (EntryKind.File or EntryKind.Folder) ||
                    (item.Flags & (EntryFlags.Ghost | EntryFlags.ReadOnly)) != 0)
                {
                    throw new IOException("The selected member no longer belongs to this complete archive listing.");
                }
                string path = item.Parent.Path.Length == 0
                    ? item.Name
                    : item.Parent.Path + "/" + item.Name;
                string problem = ArchivePaths.Problem(path);
                if (problem is not null)
                    throw new IOException(problem);
                // Select looks up the exact reviewed member by path, kind and ordinal, and its
                // PhysicalEntries and LogicalBytes feed the totals.
                var member = members.Select(path, item.Kind == EntryKind.Folder, item.Ordinal);
                changes[i] = member.Change(ArchiveChangeKind.Remove);
                // checked arithmetic throws OverflowException instead of wrapping when the totals
                // get too large.
                entries = checked(entries + member.PhysicalEntries);
                bytes = checked(bytes + member.LogicalBytes);
            }
            return new Deletion(
                target.ReviewMemberChanges(changes, ct), entries, bytes);
        }

        internal ArchivePlan Add(
            IReadOnlyList<ItemRef> roots, int count, string folder,
            ArchiveAddConflictPolicy conflicts, IFileSystemOperations files,
            bool moveSources, CancellationToken ct)
        {
            if (count < 1 || count > roots.Count || count > 100_000)
            {
                throw new IOException(
                    "Select at least one local root within the archive command limit.");
            }
            // A reported destination problem takes precedence; a missing folder with no reported
            // problem gets the refresh message.
            string adding = members.DestinationFolderProblem(folder);
            if (!members.DirectoryExists(folder) || adding is not null)
            {
                throw new IOException(adding ??
                    "The destination archive folder changed. Refresh it before adding files.");
            }
            var changes = new ArchiveChange[count];
            var names = new HashSet<string>(StringComparer.Ordinal);
            var sources = new Dictionary<string, SourcePathReview>(
                StringComparer.Ordinal);
            for (int i = 0; i < count; i++)
            {
                ct.ThrowIfCancellationRequested();
                ItemRef item = roots[i];
                // Only local file-system files and folders with a file-system path pass; any other
                // root falls through to the error below.
                if (item.Parent.IsFileSystem &&
                    item.Kind is EntryKind.File or EntryKind.Folder &&
                    (item.Flags & (EntryFlags.Ghost | EntryFlags.ReadOnly)) == 0 &&
                    item.FileSystemPath is { } sourcePath)
                {
                    string member = folder.Length == 0
                        ? item.Name
                        : folder + "/" + item.Name;
                    string problem = ArchivePaths.Problem(member);
                    if (problem is not null)
                        throw new IOException(problem);
                    // Names are compared ordinally, so two roots with the same leaf name, such as
                    // two files named a.txt, would collide at the destination and are rejected.
                    if (!names.Add(member))
                        throw new IOException(
                            "Two selected roots have the same archive name. Narrow the marks.");
                    // The listing metadata is checked first, then a fresh capture must still exist
                    // and have the same file-or-folder type as the listed item.
                    if (!SourcePathReview.MatchesSelectionMetadata(item, files))
                    {
                        throw new IOException(
                            "A selected local source changed since it was listed. Refresh it and review again.");
                    }
                    var reviewedSource = SourcePathReview.Capture(
                        sourcePath, files, ct.ThrowIfCancellationRequested) ??
                        throw new IOException(
                            "A selected local source disappeared. Refresh it and review again.");
                    if (reviewedSource.Info.IsDirectory != item.IsContainer)
                        throw new IOException(
                            "A selected local source changed type. Refresh it and review again.");
                    // Sources are keyed by full path with any trailing separator removed;
                    // Dictionary.Add throws if the same source path appears twice.
                    sources.Add(System.IO.Path.TrimEndingDirectorySeparator(
                        System.IO.Path.GetFullPath(sourcePath)), reviewedSource);
                    changes[i] = new ArchiveChange(item.IsContainer
                        ? ArchiveChangeKind.AddDirectory
                        : ArchiveChangeKind.AddFile, member, sourcePath);
                    continue;
                }
                throw new IOException(
                    "Only ordinary local files and folders can be added to this archive.");
            }
            // The conflict policy and the captured source roots are attached to the plan through a
            // with-expression.
            return target.CreatePlan(changes, standalone: false, moveSources: moveSources) with
            {
                AddConflictPolicy = conflicts,
                ExpectedSourceRoots = sources,
            };
        }

        internal ArchivePlan ReplaceStandalone(
            IReadOnlyList<ItemRef> roots, int count,
            IFileSystemOperations files, CancellationToken ct)
        {
            // Replacement applies only to standalone compressed formats and needs exactly one
            // local file.
            if (!ArchiveStandalone.IsStandalone(target.Profile.Format))
                throw new IOException("This target is not a standalone compressed file.");
            if (count != 1 || roots.Count < count)
                throw ArchiveStandalone.OneFileOnly();
            ct.ThrowIfCancellationRequested();
            ItemRef item = roots[0];
            if (!item.Parent.IsFileSystem || item.Kind != EntryKind.File ||
                (item.Flags & (EntryFlags.Ghost | EntryFlags.ReadOnly)) != 0 ||
                item.FileSystemPath is not { } sourcePath)
            {
                throw ArchiveStandalone.OneFileOnly();
            }
            if (!SourcePathReview.MatchesSelectionMetadata(item, files))
            {
                throw new IOException(
                    "The selected local file changed since it was listed. Refresh it and review again.");
            }
            var source = SourcePathReview.Capture(
                sourcePath, files, ct.ThrowIfCancellationRequested) ??
                throw new IOException(
                    "The selected local file disappeared. Refresh it and review again.");
            if (source.Info.IsDirectory)
                throw new IOException("The selected local file changed type. Refresh it and review again.");
            // The source key is built the same way as in Add: full path, trailing separator
            // trimmed.
            string key = System.IO.Path.TrimEndingDirectorySeparator(
                System.IO.Path.GetFullPath(sourcePath));
            return target.CreatePlan([new ArchiveChange(
                ArchiveChangeKind.Replace, "content", sourcePath, null, 0)],
                standalone: false, moveSources: false) with
            {
                ExpectedSourceRoots =
                    new Dictionary<string, SourcePathReview>(StringComparer.Ordinal)
                    {
                        [key] = source,
                    },
            };
        }

        // Move ownership of the password to Submit; Dispose then has nothing to clear.
        internal ArchiveJobPassword TakePassword()
        {
            // The field is cleared so that Dispose does not dispose a password the job now owns.
            ArchiveJobPassword owned = password;
            password = null;
            return owned;
        }

        /// <summary>
        /// Dispose can be called more than once; after TakePassword it does nothing.
        /// </summary>
        public void Dispose() { password?.Dispose(); password = null; }
    }
}
