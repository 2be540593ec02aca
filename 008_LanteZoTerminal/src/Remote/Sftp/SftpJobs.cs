/*
 * Adds server jobs to the job dispatch and runs them. Create looks at a job's kind, sources and
 * destination. It returns an executor only when every location involved is a server session, or
 * for copies a local folder; otherwise it returns null. RemoteMutationExecutor creates folders,
 * renames, and deletes trees. RemoteTransferExecutor copies onto, and moves within, the one target
 * session held in _target. Both stat each source again and compare it with its listing before
 * changing it. Progress goes through Job: totals, issues, item counts, and root results by source
 * index. An I/O failure marks one item failed while the others go on.
 */
using System.Security.Cryptography;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Remote.Sftp;

/// <summary>
/// The jobs that change server folders: create a folder, rename, delete, copy onto a server (from
/// local folders or from a server) and move within one server. Copies into local folders run in
/// the core's stream transfer.
/// </summary>
public static class SftpJobs
{
    /// <summary>Adds the server jobs to the job dispatch; registering again changes nothing.</summary>
    public static void Register() => JobExecutors.RegisterModule(Create);

    /// <summary>
    /// Returns null when no SftpProvider is registered under "sftp", so the job is left to other
    /// modules.
    /// </summary>
    private static IJobExecutor? Create(Job job, IFileSystemOperations fs, ProviderRegistry providers, JobJournal journal)
    {
        var request = job.Request;
        if (providers.Get("sftp") is not SftpProvider provider) return null;
        var sources = request.Sources;
        // A location counts as on a server only with the "sftp" scheme and an open session.
        bool OnServer(Location location) => location.Scheme == "sftp" && location.Session is not null;
        switch (request.Kind)
        {
            // Create needs a destination on a server and a new name, rename needs exactly one
            // server source and a new name, and delete needs every source on a server.
            case JobKind.RemoteCreateDirectory when request.Destination is { } folder && OnServer(folder) && request.NewName is not null:
            case JobKind.RemoteRename when sources.Count == 1 && OnServer(sources[0].Parent) && request.NewName is not null:
            case JobKind.RemoteDelete when sources.Count > 0 && sources.All(s => OnServer(s.Parent)):
                return new RemoteMutationExecutor(job, provider);
            // A copy may mix local and server sources, and server sources may come from any
            // session; only the destination must be on a server.
            case JobKind.Copy when request.Destination is { } target && OnServer(target) && sources.Count > 0
                                   && sources.All(s => s.Parent.IsFileSystem || OnServer(s.Parent)):
                return new RemoteTransferExecutor(job, fs, provider);
            // A move is a server-side rename, so every source must be on the same session as the
            // target.
            case JobKind.Move when request.Destination is { } target && OnServer(target) && sources.Count > 0
                                   && sources.All(s => OnServer(s.Parent) && s.Parent.Session == target.Session):
                return new RemoteTransferExecutor(job, fs, provider);
        }
        // Null means the dispatch looks for another executor.
        return null;
    }
}

/// <summary>Issues, totals and name rules the server jobs share.</summary>
internal abstract class RemoteJobExecutor(Job job, SftpProvider provider) : IJobExecutor
{
    protected readonly Job Job = job;
    protected readonly SftpProvider Provider = provider;

    public abstract void Execute();

    protected void Issue(IssueSeverity severity, string path, string message, StepOutcome outcome) =>
        Job.AddIssue(new JobIssue(severity, path, message, outcome));

    /// <summary>
    /// Records the exception's message as an error and counts the item failed; the outcome defaults
    /// to Failed.
    /// </summary>
    protected void Failed(string path, Exception ex, StepOutcome outcome = StepOutcome.Failed)
    {
        Issue(IssueSeverity.Error, path, ex.Message, outcome);
        Job.ItemFailed();
    }

    /// <summary>"name (2).ext", "name (3).ext" ... the first the folder does not hold.</summary>
    protected static string FreeName(IRemoteSession session, string folder, string name, CancellationToken ct)
    {
        // The last dot splits off the extension, and a dot at position 0 does not count.
        // "report.tar.gz" gives "report.tar (2).gz" and ".profile" gives ".profile (2)".
        var dot = name.LastIndexOf('.');
        var (stem, extension) = dot > 0 ? (name[..dot], name[dot..]) : (name, "");
        // There is no upper bound; each try costs one Stat on the server, and the first free name
        // wins.
        for (var number = 2; ; number++)
        {
            var candidate = stem + " (" + number.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" + extension;
            if (session.Stat(RemotePath.Combine(folder, candidate), ct) is null) return candidate;
        }
    }

    /// <summary>
    /// These exceptions fail the current item only; others, such as cancellation, leave Execute and
    /// end the job.
    /// </summary>
    protected static bool IsIo(Exception ex) => ex is IOException or UnauthorizedAccessException or InvalidDataException;
}

/// <summary>Create folder, rename and delete on one server.</summary>
internal sealed class RemoteMutationExecutor(Job job, SftpProvider provider) : RemoteJobExecutor(job, provider)
{
    public override void Execute()
    {
        var request = Job.Request;
        var ct = Job.Token;
        switch (request.Kind)
        {
            case JobKind.RemoteCreateDirectory:
            {
                var folder = request.Destination!;
                // The new folder's path is the resolved destination joined with the requested
                // name.
                var path = RemotePath.Combine(Provider.Resolve(folder), request.NewName!);
                Job.AddTotals(1);
                Job.SetCurrent(path);
                // An invalid name is refused before any server call and counted as failed.
                if (RemotePath.ProblemWithName(request.NewName!) is { } problem)
                { Issue(IssueSeverity.Error, path, problem, StepOutcome.CanceledBeforeChange); Job.ItemFailed(); return; }
                try
                {
                    Provider.SessionOf(folder, ct).CreateDirectory(path, ct);
                    Issue(IssueSeverity.Info, path, "Created the server folder.", StepOutcome.Committed);
                    Job.ItemDone();
                }
                catch (Exception ex) when (IsIo(ex)) { Failed(path, ex); }
                return;
            }
            case JobKind.RemoteRename:
            {
                var source = request.Sources[0];
                var path = Provider.PathOf(source);
                var target = RemotePath.Combine(Provider.Resolve(source.Parent), request.NewName!);
                Job.AddTotals(1);
                Job.SetCurrent(path);
                try
                {
                    // Thrown so that it goes through the same failure path as server errors.
                    if (RemotePath.ProblemWithName(request.NewName!) is { } problem) throw new IOException(problem);
                    var session = Provider.SessionOf(source.Parent, ct);
                    // Stats the item again and compares it with the listing the user saw; a
                    // missing or changed item is refused untouched.
                    if (session.Stat(path, ct) is not { } now || !SftpProvider.Matches(source, now))
                    {
                        Issue(IssueSeverity.Error, path, "Not renamed: the item changed on the server since it was listed. Refresh and review again.", StepOutcome.CanceledBeforeChange);
                        Job.ItemFailed();
                        Job.RootFailed(0);
                        return;
                    }
                    // Replace is false, so an existing target makes the session throw, and the
                    // rename is recorded as failed.
                    session.Rename(path, target, false, ct);
                    Issue(IssueSeverity.Info, path, "Renamed to " + request.NewName + ".", StepOutcome.Committed);
                    Job.ItemDone();
                    Job.RootCompleted(0);
                }
                catch (Exception ex) when (IsIo(ex)) { Failed(path, ex); Job.RootFailed(0); }
                return;
            }
            default:
                // Only RemoteDelete reaches this case, given the guards in Create.
                Delete(ct);
                return;
        }
    }

    private void Delete(CancellationToken ct)
    {
        var sources = Job.Request.Sources;
        // Counts the roots first; DeleteTree adds each folder's children as it finds them.
        Job.AddTotals(sources.Count);
        for (var index = 0; index < sources.Count; index++)
        {
            Job.Checkpoint();
            var source = sources[index];
            var path = Provider.PathOf(source);
            try
            {
                var session = Provider.SessionOf(source.Parent, ct);
                // Each root is checked against its listing before anything under it is removed.
                if (session.Stat(path, ct) is not { } now || !SftpProvider.Matches(source, now))
                {
                    Issue(IssueSeverity.Error, path, "Not removed: the item changed on the server since it was listed. Refresh and review again.", StepOutcome.CanceledBeforeChange);
                    Job.ItemFailed();
                    Job.RootFailed(index);
                    continue;
                }
                // A tree that was only partly removed fails its root, though removed children stay
                // gone.
                if (DeleteTree(session, path, now.Kind, ct)) Job.RootCompleted(index);
                else Job.RootFailed(index);
            }
            catch (Exception ex) when (IsIo(ex)) { Failed(path, ex); Job.RootFailed(index); }
        }
    }

    /// <summary>Removes a folder's contents, then the folder; links are removed, never followed.</summary>
    private bool DeleteTree(IRemoteSession session, string path, RemoteEntryKind kind, CancellationToken ct)
    {
        Job.Checkpoint();
        Job.SetCurrent(path);
        var whole = true;
        // Children go first because the folder must be empty before DeleteDirectory; a link is not
        // a Directory kind, so the link itself is deleted.
        if (kind == RemoteEntryKind.Directory)
        {
            var children = session.List(path, ct);
            // Totals grow as folders are found, so the job's item count rises while it runs.
            Job.AddTotals(children.Count);
            foreach (var child in children)
            {
                var childPath = RemotePath.Combine(path, child.Name);
                // A failing child does not stop its siblings; it only keeps the folder from being
                // removed.
                try { whole &= DeleteTree(session, childPath, child.Kind, ct); }
                catch (Exception ex) when (IsIo(ex)) { Failed(childPath, ex); whole = false; }
            }
            if (!whole)
            {
                // The folder stays, with a Warning and PartiallyApplied, and is counted as one
                // more failed item.
                Issue(IssueSeverity.Warning, path, "Kept: some of its contents could not be removed.", StepOutcome.PartiallyApplied);
                Job.ItemFailed();
                return false;
            }
            session.DeleteDirectory(path, ct);
        }
        else session.DeleteFile(path, ct);
        Issue(IssueSeverity.Info, path, "Removed from the server.", StepOutcome.Committed);
        Job.ItemDone();
        return true;
    }
}

/// <summary>
/// Copies local or server items onto a server, and moves items within one server. Every file is
/// written under a hidden temporary name, checked (size, and the bytes read back when asked), and
/// only then given its name, so a broken transfer never leaves a cut file under the real name.
/// "Only files matching" applies to the files copied.
/// </summary>
internal sealed class RemoteTransferExecutor(Job job, IFileSystemOperations fs, SftpProvider provider)
    : RemoteJobExecutor(job, provider), IHonorsTransferFilter, IHonorsReadBackVerification
{
    /// <summary>
    /// Skipped neither completes nor fails the root in Execute.
    /// </summary>
    private enum Outcome { Done, Skipped, Failed }

    /// <summary>
    /// Set at the start of Execute; every stat, write and rename on the target goes through this
    /// session.
    /// </summary>
    private IRemoteSession _target = null!;

    public override void Execute()
    {
        var request = Job.Request;
        var ct = Job.Token;
        var sources = request.Sources;
        var destination = request.Destination!;
        var folder = Provider.Resolve(destination);
        // The first totals count roots and the bytes of top-level files; folders add their own
        // children and bytes as they are walked.
        Job.AddTotals(sources.Count, sources.Where(s => s.Kind == EntryKind.File && s.Size > 0).Sum(s => s.Size));
        try
        {
            _target = Provider.SessionOf(destination, ct);
            // The destination must still be a folder; otherwise every root fails as canceled
            // before any change, and nothing is copied.
            if (_target.Stat(folder, ct) is not { Kind: RemoteEntryKind.Directory })
                throw new IOException("The target is no longer a folder on the server: " + folder);
        }
        catch (Exception ex) when (IsIo(ex))
        {
            for (var index = 0; index < sources.Count; index++) { Failed(folder, ex, StepOutcome.CanceledBeforeChange); Job.RootFailed(index); }
            return;
        }
        for (var index = 0; index < sources.Count; index++)
        {
            Job.Checkpoint();
            var source = sources[index];
            // A new name applies only when the job has a single source.
            var name = sources.Count == 1 && request.NewName is { } newName ? newName : source.Name;
            Outcome outcome;
            try
            {
                if (RemotePath.ProblemWithName(name) is { } problem) throw new IOException(problem);
                outcome = request.Kind == JobKind.Move ? MoveRoot(source, folder, name, ct) : CopyRoot(source, folder, name, ct);
            }
            catch (Exception ex) when (IsIo(ex))
            {
                // Local sources are reported by their local path, server sources by their server
                // path.
                Failed(source.FileSystemPath ?? Provider.PathOf(source), ex);
                outcome = Outcome.Failed;
            }
            if (outcome == Outcome.Done) Job.RootCompleted(index);
            else if (outcome == Outcome.Failed) Job.RootFailed(index);
        }
    }

    private Outcome MoveRoot(ItemRef source, string folder, string name, CancellationToken ct)
    {
        var path = Provider.PathOf(source);
        Job.SetCurrent(path);
        // Moves always require the item to match its listing; copies check this only on request.
        if (_target.Stat(path, ct) is not { } now || !SftpProvider.Matches(source, now))
            return Refused(path, "Not moved: the item changed on the server since it was listed. Refresh and review again.");
        var target = RemotePath.Combine(folder, name);
        // A folder cannot move into itself or its own subfolder; the check covers the folder as
        // the target too.
        if (RemotePath.IsSameOrUnder(folder, path))
            return Refused(path, "Not moved: the target folder is inside the item.");
        var replace = false;
        if (_target.Stat(target, ct) is { } existing)
        {
            // Folders are never merged by a move; the server rename could only replace an empty
            // folder, if that.
            if (existing.Kind == RemoteEntryKind.Directory && now.Kind == RemoteEntryKind.Directory)
                return Refused(path, "Not moved: a folder of that name is already in the target; folders are not merged on the server.");
            switch (Resolve(now, existing, path, target, folder, name, ct))
            {
                case DecisionAction.Skip: return Skipped(target);
                // Replace is allowed only when neither side is a folder; otherwise the item is
                // refused.
                case DecisionAction.Replace: replace = existing.Kind != RemoteEntryKind.Directory && now.Kind != RemoteEntryKind.Directory; if (!replace) return Refused(path, "Not moved: an item of another kind has that name in the target."); break;
                // KeepBoth moves the item under a free name; Rename first moves the existing item
                // aside to a free name so the original name is free.
                case DecisionAction.KeepBoth: target = RemotePath.Combine(folder, FreeName(_target, folder, name, ct)); break;
                case DecisionAction.Rename: _target.Rename(target, RemotePath.Combine(folder, FreeName(_target, folder, name, ct)), false, ct); break;
                // Cancel or any unknown answer throws OperationCanceledException, which is not
                // caught per item and ends the job.
                default: throw new OperationCanceledException(ct);
            }
        }
        _target.Rename(path, target, replace, ct);
        Issue(IssueSeverity.Info, target, "Moved from " + path + ".", StepOutcome.Committed);
        Job.ItemDone();
        return Outcome.Done;
    }

    private Outcome CopyRoot(ItemRef source, string folder, string name, CancellationToken ct)
    {
        var request = Job.Request;
        if (source.Parent.IsFileSystem)
        {
            var path = source.FileSystemPath!;
            Job.SetCurrent(path);
            // When the review recorded the local item's state, a difference now refuses the copy.
            if (request.ExpectedSources?.GetValueOrDefault(source) is { } reviewed && !reviewed.Matches(path, fs, Job.Checkpoint))
                return Refused(path, "Not copied: the local item changed since the review. Review the copy again.");
            var info = new FileInfo(path);
            // LinkTarget is non-null for symbolic links to files or folders, and both are refused.
            if (info.LinkTarget is not null)
                return Refused(path, "Not copied: links are not copied to servers.");
            // Size and time come from the same FileInfo read before the copy starts.
            return Directory.Exists(path) ? CopyLocalFolder(path, folder, name, ct)
                : CopyFile(() => File.OpenRead(path), info.Length, info.LastWriteTimeUtc, path, folder, name, ct);
        }
        var session = Provider.SessionOf(source.Parent, ct);
        var remote = Provider.PathOf(source);
        Job.SetCurrent(remote);
        // A server source must still exist; matching its listing is required only when the request
        // asks for it.
        if (session.Stat(remote, ct) is not { } now || (request.RequireSourceListingRevision && !SftpProvider.Matches(source, now)))
            return Refused(remote, "Not copied: the item changed on the server since it was listed. Refresh and review again.");
        return CopyRemote(session, remote, now, folder, name, ct);
    }

    private Outcome CopyLocalFolder(string path, string folder, string name, CancellationToken ct)
    {
        // EnsureFolder may change name through ref (keep both), so the target below uses the final
        // name.
        if (EnsureFolder(path, folder, ref name, ct) is { } refused) return refused;
        var target = RemotePath.Combine(folder, name);
        var whole = true;
        var children = new DirectoryInfo(path).EnumerateFileSystemInfos().ToList();
        // The local folder is listed once; its file bytes are added to the totals before any is
        // sent.
        Job.AddTotals(children.Count, children.OfType<FileInfo>().Sum(f => f.Length));
        foreach (var child in children)
        {
            Job.Checkpoint();
            Outcome outcome;
            try
            {
                // Links and invalid names are refused one child at a time; the other children are
                // still copied.
                if (child.LinkTarget is not null) outcome = Refused(child.FullName, "Not copied: links are not copied to servers.");
                else if (RemotePath.ProblemWithName(child.Name) is { } problem) outcome = Refused(child.FullName, "Not copied: " + problem);
                else if (child is DirectoryInfo) outcome = CopyLocalFolder(child.FullName, target, child.Name, ct);
                else outcome = CopyFile(() => File.OpenRead(child.FullName), ((FileInfo)child).Length, child.LastWriteTimeUtc, child.FullName, target, child.Name, ct);
            }
            catch (Exception ex) when (IsIo(ex)) { Failed(child.FullName, ex); outcome = Outcome.Failed; }
            // Skipped children do not make the folder fail; only failed ones do.
            whole &= outcome != Outcome.Failed;
        }
        // The folder itself counts as done even when some children failed; its outcome carries the
        // failure to its root.
        Job.ItemDone();
        return whole ? Outcome.Done : Outcome.Failed;
    }

    private Outcome CopyRemote(IRemoteSession session, string path, RemoteEntry entry, string folder, string name, CancellationToken ct)
    {
        if (entry.Kind is RemoteEntryKind.Link or RemoteEntryKind.Other)
            return Refused(path, "Not copied: links and special files are not copied between servers.");
        if (entry.Kind == RemoteEntryKind.File)
            return CopyFile(() => session.OpenRead(path, 0, ct), entry.Size, entry.ModifiedUtc, path, folder, name, ct);
        // A copy into itself is only possible on the same profile; on another server the same path
        // is a different folder.
        if (RemotePath.IsSameOrUnder(folder, path) && session.Profile.Id == _target.Profile.Id)
            return Refused(path, "Not copied: the target folder is inside the copied folder.");
        if (EnsureFolder(path, folder, ref name, ct) is { } refused) return refused;
        var target = RemotePath.Combine(folder, name);
        var whole = true;
        var children = session.List(path, ct);
        // Only files add bytes; folder sizes of -1 are left out.
        Job.AddTotals(children.Count, children.Where(c => c.Kind == RemoteEntryKind.File).Sum(c => c.Size));
        foreach (var child in children)
        {
            Job.Checkpoint();
            var childPath = RemotePath.Combine(path, child.Name);
            Outcome outcome;
            try { outcome = CopyRemote(session, childPath, child, target, child.Name, ct); }
            catch (Exception ex) when (IsIo(ex)) { Failed(childPath, ex); outcome = Outcome.Failed; }
            whole &= outcome != Outcome.Failed;
        }
        Job.ItemDone();
        return whole ? Outcome.Done : Outcome.Failed;
    }

    /// <summary>Makes the target folder, or merges into one already there; null when copying may go on.</summary>
    private Outcome? EnsureFolder(string source, string folder, ref string name, CancellationToken ct)
    {
        var target = RemotePath.Combine(folder, name);
        var existing = _target.Stat(target, ct);
        // An existing folder of the same name is merged into: copying goes on inside it.
        if (existing is { Kind: RemoteEntryKind.Directory }) return null;
        if (existing is not null)
        {
            var incoming = new RemoteEntry(name, RemoteEntryKind.Directory, -1, default);
            switch (Resolve(incoming, existing, source, target, folder, name, ct))
            {
                case DecisionAction.KeepBoth: name = FreeName(_target, folder, name, ct); break;
                case DecisionAction.Rename: _target.Rename(target, RemotePath.Combine(folder, FreeName(_target, folder, name, ct)), false, ct); break;
                case DecisionAction.Skip: return Skipped(target);
                // A file or link of that name is never replaced by a folder.
                case DecisionAction.Replace: return Refused(source, "Not copied: a file has the folder's name in the target and is not replaced by a folder.");
                default: throw new OperationCanceledException(ct);
            }
        }
        // Also reached after KeepBoth or Rename, when the name is free.
        _target.CreateDirectory(RemotePath.Combine(folder, name), ct);
        return null;
    }

    private Outcome CopyFile(Func<Stream> open, long length, DateTime modifiedUtc, string display, string folder, string name, CancellationToken ct)
    {
        var request = Job.Request;
        var target = RemotePath.Combine(folder, name);
        Job.SetCurrent(display);
        // "Only files matching" leaves other files where they are.
        if (request.Options.Filter is { } filter && !filter.Shows(name, false))
        {
            Job.ItemSkipped();
            return Outcome.Skipped;
        }
        var existing = _target.Stat(target, ct);
        var replace = false;
        // After a review, the server file must still be a file with the same size, modification
        // ticks and SHA-256. Hashing reads the whole file back. Then it is replaced without
        // asking.
        if (request.ExpectedTarget is { } expected)
        {
            // A reviewed commit replaces exactly the server bytes it was reviewed against.
            if (existing is not { Kind: RemoteEntryKind.File } || existing.Size != expected.Length ||
                existing.ModifiedUtc.ToUniversalTime().Ticks != expected.ModifiedTicks ||
                !string.Equals(Sha256(_target, target, ct), request.ExpectedTargetSha256, StringComparison.OrdinalIgnoreCase))
                return Refused(target, "Not replaced: the server file changed after the review. Review it again.");
            replace = true;
        }
        else if (existing is not null)
        {
            var incoming = new RemoteEntry(name, RemoteEntryKind.File, length, modifiedUtc);
            switch (Resolve(incoming, existing, display, target, folder, name, ct))
            {
                case DecisionAction.Skip: return Skipped(target);
                case DecisionAction.Replace:
                    if (existing.Kind != RemoteEntryKind.File) return Refused(display, "Not copied: a folder or link has the file's name in the target and is not replaced.");
                    replace = true;
                    break;
                case DecisionAction.KeepBoth: target = RemotePath.Combine(folder, FreeName(_target, folder, name, ct)); break;
                case DecisionAction.Rename: _target.Rename(target, RemotePath.Combine(folder, FreeName(_target, folder, name, ct)), false, ct); break;
                default: throw new OperationCanceledException(ct);
            }
        }
        // The temporary file sits in the target folder, hidden by a leading dot with the name's
        // own leading dots removed. For "report.pdf" it is like
        // ".report.pdf.1A2B3C4D.lantezo-part". createNew makes a name clash throw rather than
        // overwrite.
        var temporary = RemotePath.Combine(folder, "." + RemotePath.Name(target).TrimStart('.') + "." + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)) + ".lantezo-part");
        string sent;
        long written = 0;
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Progress starts at zero of the known length and is updated after each buffer.
            Job.BeginItem(length, 0);
            using (var input = open())
            using (var output = _target.OpenWrite(temporary, true, ct))
            {
                // Copies in 256 KiB chunks, hashing the same bytes that were written.
                var buffer = new byte[256 * 1024];
                int read;
                while ((read = input.Read(buffer)) > 0)
                {
                    Job.Checkpoint();
                    output.Write(buffer, 0, read);
                    hash.AppendData(buffer, 0, read);
                    written += read;
                    Job.AddBytes(read);
                    Job.BeginItem(length, written);
                }
            }
            sent = Convert.ToHexString(hash.GetHashAndReset());
            // The server's size always has to agree; with verification the bytes are read back.
            if (_target.Stat(temporary, ct) is not { Kind: RemoteEntryKind.File } stored || stored.Size != written)
                throw new IOException("The server reports another size than was sent; the copy was not kept.");
            if (request.Options.Verify != VerifyMode.None)
            {
                Job.AddVerifyTotal(written, false);
                // Verification reads the whole temporary file back and compares uppercase hex
                // hashes.
                if (!string.Equals(Sha256(_target, temporary, ct), sent, StringComparison.Ordinal))
                    throw new IOException("The bytes read back from the server differ from those sent; the copy was not kept.");
                Job.AddVerified(written);
            }
            // The real name is taken only now; replace lets the rename overwrite the existing
            // file.
            _target.Rename(temporary, target, replace, ct);
        }
        catch
        {
            // Runs on every exception, cancellation included, with no token so that cleanup still
            // happens. If removal fails, only a warning is added, and the original error is
            // rethrown.
            try { if (_target.Stat(temporary, CancellationToken.None) is not null) _target.DeleteFile(temporary, CancellationToken.None); }
            catch (Exception ex) when (IsIo(ex))
            { Issue(IssueSeverity.Warning, temporary, "The partial copy could not be removed: " + ex.Message, StepOutcome.PartiallyApplied); }
            throw;
        }
        // Timestamps are set after the rename; a default time is not sent, and a failure only
        // warns while the copy stays committed.
        if (request.Options.PreserveTimestamps && modifiedUtc != default)
        {
            try { _target.SetModified(target, modifiedUtc, ct); }
            catch (Exception ex) when (IsIo(ex) || ex is NotSupportedException)
            { Issue(IssueSeverity.Warning, target, "Copied, but its time could not be set: " + ex.Message, StepOutcome.Committed); }
        }
        Issue(IssueSeverity.Info, target, (replace ? "Replaced" : "Copied") + (request.Options.Verify != VerifyMode.None
            ? " and read back: SHA-256 " + sent + "." : "; the server reports the sent size."), StepOutcome.Committed);
        Job.ItemDone();
        return Outcome.Done;
    }

    /// <summary>The conflict rule's answer for an item whose name is taken in the target.</summary>
    private DecisionAction Resolve(RemoteEntry incoming, RemoteEntry existing, string source, string target, string folder, string name, CancellationToken ct)
    {
        // Incoming counts as newer only when its time is strictly later; equal times are not
        // newer.
        var incomingNewer = incoming.ModifiedUtc > existing.ModifiedUtc;
        switch (Job.Request.Options.Conflicts)
        {
            // A fixed policy answers without asking; only the remaining policy asks the user.
            case ConflictPolicy.Skip: return DecisionAction.Skip;
            case ConflictPolicy.Replace: return DecisionAction.Replace;
            case ConflictPolicy.ReplaceIfNewer: return incomingNewer ? DecisionAction.Replace : DecisionAction.Skip;
            case ConflictPolicy.KeepBothRenameNew: return DecisionAction.KeepBoth;
            case ConflictPolicy.KeepBothRenameExisting: return DecisionAction.Rename;
        }
        // One free name is found before asking and offered both for the incoming and for the
        // existing item.
        var free = FreeName(_target, folder, name, ct);
        var decision = Job.Ask(new ConflictRequest("The name is taken on the server",
            name + " is already in " + folder + ".", Info(incoming, source), Info(existing, target), source, target,
            CanReplace: true, SameItem: false, TypeMismatch: (incoming.Kind == RemoteEntryKind.Directory) != (existing.Kind == RemoteEntryKind.Directory),
            IncomingIsNewer: incomingNewer, SuggestedIncomingName: free, SuggestedExistingName: free)).Action;
        // ReplaceIfOlder replaces only when the incoming item is newer; any answer not listed
        // becomes Cancel.
        return decision switch
        {
            DecisionAction.ReplaceIfOlder => incomingNewer ? DecisionAction.Replace : DecisionAction.Skip,
            DecisionAction.Skip or DecisionAction.Replace or DecisionAction.KeepBoth or DecisionAction.Rename => decision,
            _ => DecisionAction.Cancel,
        };
    }

    /// <summary>
    /// Folder and link flags come from the entry's kind; the last two fields are left at default.
    /// </summary>
    private static FileSystemItemInfo Info(RemoteEntry entry, string path) => new(path, entry.Name,
        entry.Kind == RemoteEntryKind.Directory, entry.Kind == RemoteEntryKind.Link, entry.Size, entry.ModifiedUtc, default, default);

    /// <summary>
    /// Reads the whole server file through its own transfer stream to hash it; the result is
    /// uppercase hex.
    /// </summary>
    private static string Sha256(IRemoteSession session, string path, CancellationToken ct)
    {
        using var stream = session.OpenRead(path, 0, ct);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private Outcome Refused(string path, string message)
    {
        // A refusal is an error that changed nothing, counted as a failed item.
        Issue(IssueSeverity.Error, path, message, StepOutcome.CanceledBeforeChange);
        Job.ItemFailed();
        return Outcome.Failed;
    }

    private Outcome Skipped(string target)
    {
        // A skip by the conflict rule is recorded as info and counted as skipped.
        Issue(IssueSeverity.Info, target, "Skipped: the name is taken in the target.", StepOutcome.Skipped);
        Job.ItemSkipped();
        return Outcome.Skipped;
    }
}
