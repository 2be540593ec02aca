/*
 * Runs the background and UI-thread steps of remote file editing, remote moves and transfers, and
 * search result viewing. Worker-side methods do the blocking work: reviewing, reading, sealing,
 * capturing, publishing or discarding edits, walking remote folders, and checking local transfer
 * paths. The matching Done and Failed callbacks run afterwards. Each callback applies its result
 * only if the screen, list, review or search it was started for is still the current one. They
 * move a RemoteEditScreen between stages such as Ready, Failed, ConfirmCommit, Capturing and
 * Committing, and raise Changed so the view redraws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.Edit;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using LanteZo.Remote.Sftp;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>
    /// Reports a failed remote edit step. If the screen has been replaced or closed, the error is
    /// dropped, but any retained-file notice still reaches the status line while the session is
    /// alive. Otherwise the error and notice are joined on the screen, which moves to Failed.
    /// </summary>
    void ApplyRemoteEditFailure(RemoteEditScreen screen, Exception error, string retained)
    {
        if (!RemoteEditCurrent(screen))
        {
            if (!_disposed && retained is not null)
            {
                StatusEvidence(retained);
                Changed?.Invoke();
            }
            return;
        }
        // The retained text is appended after a space only when present, so a null retained notice
        // leaves just the sanitized error message.
        screen.Message.SetEvidence(TerminalText.Evidence(error.Message) + (retained is null ? "" : " " + retained));
        screen.Stage = RemoteEditStage.Failed;
        Changed?.Invoke();
    }

    EditWorkingReview ReviewRemoteEditWorking(EditSessionRecord record, LanteZo.Core.Resources.Location local, CancellationToken ct)
    {
        // The working copy is read through the provider that owns the local location. The token's
        // throw method is passed as a cancellation probe so the store can stop between steps.
        return EditStore().ReviewWorking(record, _providers.For(local), ct.ThrowIfCancellationRequested);
    }

    void RemoteEditScanDone(RemoteEditScreen screen, EditWorkingReview review)
    {
        // A scan that finishes after its screen was replaced is ignored, so it cannot overwrite a
        // newer edit's state.
        if (!RemoteEditCurrent(screen)) return;
        screen.Working = review;
        screen.Stage = RemoteEditStage.Ready;
        // Any state other than Changed, Missing or Unavailable falls to the default arm and is
        // treated as having nothing to commit.
        screen.Problem = review.State switch
        {
            EditState.Changed => "Working copy differs from its server baseline. Enter reviews an explicit commit.",
            EditState.Missing => "The working copy is missing. This retained session needs recovery or discard.",
            EditState.Unavailable => "The working copy is unavailable now. Close the editor and review F4 again.",
            _ => "No uncommitted changes. Enter opens the editor again."
        };
        Changed?.Invoke();
    }

    void RemoteEditScanFailed(RemoteEditScreen screen, Exception error)
    {
        if (!RemoteEditCurrent(screen)) return;
        screen.Stage = RemoteEditStage.Failed;
        screen.Problem = error.Message + " The private edit is kept.";
        Changed?.Invoke();
    }

    (LanteZo.Core.Resources.ContentRevision?, string) ReadRemoteEditRevision(RemoteEditScreen screen, EditSessionRecord record, CancellationToken ct)
    {
        // Reads the server file's current revision and SHA-256 for the edited path in the screen's
        // folder. The result is a tuple of revision and hash that RemoteCommitReviewDone consumes.
        return LanteZo.Remote.Sftp.RemoteEditRevision.Read(_remote.Provider, screen.Folder, record.RemotePath, ct, null);
    }

    void RemoteCommitReviewDone(RemoteEditScreen screen, EditSessionRecord record,
        (LanteZo.Core.Resources.ContentRevision?, string) now)
    {
        if (!RemoteEditCurrent(screen)) return;
        screen.ServerRevision = now.Item1;
        screen.ServerSha256 = now.Item2;
        // The revision check alone can report Current. The hash comparison below then downgrades
        // it to Changed when the server bytes no longer hash to the recorded baseline. Hex case is
        // ignored, so "AB12" and "ab12" count as equal.
        screen.ServerCheck = EditSessionStore.CheckRemote(record, now.Item1);
        if (screen.ServerCheck == CommitCheck.Current &&
            !string.Equals(now.Item2, record.BaseSha256, StringComparison.OrdinalIgnoreCase))
            screen.ServerCheck = CommitCheck.Changed;
        screen.Stage = RemoteEditStage.ConfirmCommit;
        // The remote edit page's input field is reset with empty text before the confirmation
        // prompt is shown.
        FieldOf(Page.RemoteEdit)?.Set("", 32, 0, 0);
        AskFirst(Page.RemoteEdit);
        Changed?.Invoke();
    }

    void RemoteCommitReviewFailed(RemoteEditScreen screen, Exception error)
    {
        if (!RemoteEditCurrent(screen)) return;
        screen.Stage = RemoteEditStage.Ready;
        screen.Problem = "Cannot review the current server bytes: " + error.Message + " The private edit is kept.";
        Changed?.Invoke();
    }

    EditCommitCopy SealRemoteEdit(EditSessionRecord record, CancellationToken ct)
    {
        // Seals a copy of the working file in the scratch area for the commit job. The same token
        // serves both as the cancellation token and as the per-step probe.
        return EditStore().PrepareCommit(record, _paths.Scratch, ct, ct.ThrowIfCancellationRequested);
    }

    void RegisterRemoteCommit(EditSessionRecord record, EditCommitCopy copy, Job accepted)
    {
        // Registration is serialized on the commit gate so concurrent acceptances cannot
        // interleave in _remoteCommits.
        lock (_remoteCommitGate)
        {
            _remoteCommits.Register(accepted, record, copy, null);
        }
    }

    void RemoteCommitAccepted(RemoteEditScreen screen, EditSessionRecord record, Job job)
    {
        if (_disposed) return;
        // If the user has left this edit, or the screen is no longer waiting in Capturing, the
        // acceptance is announced on the status line instead of taking over whatever the screen
        // now shows.
        if (!RemoteEditCurrent(screen) || screen.Stage != RemoteEditStage.Capturing)
        {
            StatusEvidence(job.ShortId + " commits the private edit of " +
                TerminalText.NameEvidence(record.DisplayName, false, false) + ". F12 opens its operation and journal.");
            Changed?.Invoke();
            return;
        }
        screen.Stage = RemoteEditStage.Committing;
        screen.Problem = job.ShortId + " accepted. F12 opens its operation and journal.";
        Changed?.Invoke();
    }

    void RemoteCommitFailed(RemoteEditScreen screen, Exception error)
    {
        if (!RemoteEditCurrent(screen)) return;
        screen.Stage = RemoteEditStage.Ready;
        screen.Problem = "Commit was not admitted: " + error.Message + " The private edit is kept.";
        Changed?.Invoke();
    }

    void RemoteCommitSealFailed(RemoteEditScreen screen, Exception error)
    {
        if (!RemoteEditCurrent(screen)) return;
        screen.Stage = RemoteEditStage.Ready;
        screen.Problem = "Cannot seal this edit for commit: " + error.Message + " The private edit is kept.";
        Changed?.Invoke();
    }

    LanteZo.Core.FileSystem.DestinationPathReview CaptureSaveCopyTarget(CancellationToken ct, string destination, string parent)
    {
        // Validates a Save copy destination before anything is written. The path must pass the
        // refusal check, its parent must still be an ordinary directory, and no entry may already
        // exist at the new name. The returned review snapshots the parent so it can be compared
        // again at publish time.
        ct.ThrowIfCancellationRequested();
        var refusal = _paths.Refusal(destination);
        if (refusal is not null)
            throw new IOException(refusal);
        if (!TerminalLocalFacts.IsOrdinaryDirectory(parent) || _jobs.FileOperations.TryGetInfo(destination) is not null)
            throw new IOException("The destination folder or new name changed; no copy was published.");
        return LanteZo.Core.FileSystem.DestinationPathReview.Capture(
            parent, _jobs.FileOperations, ct.ThrowIfCancellationRequested);
    }

    EditCommitCopy CaptureRemoteEditSaveCopy(EditSessionRecord record, LanteZo.Core.Resources.Location local, CancellationToken ct)
    {
        return EditStore().CaptureSaveCopy(record, _paths.Scratch, _providers.For(local), ct.ThrowIfCancellationRequested);
    }

    string PublishRemoteEditSaveCopy(EditCommitCopy sealedCopy, string destination,
        LanteZo.Core.FileSystem.DestinationPathReview review, AccountMutationCoordinator.Lease ownership, CancellationToken ct)
    {
        // Recheck runs once before publishing and is also handed to PublishSaveCopy as a callback.
        // Each call confirms the token is live, the account lease (when given) is still held, the
        // destination is still allowed, and the parent folder still matches the captured review.
        void Recheck()
        {
            ct.ThrowIfCancellationRequested();
            ownership?.Verify();
            var refusal = _paths.Refusal(destination);
            if (refusal is not null)
                throw new IOException(refusal);
            if (!review.Matches(_jobs.FileOperations, ct.ThrowIfCancellationRequested))
                throw new IOException("The destination folder changed during Save copy.");
        }
        Recheck();
        // The final false argument is passed through to PublishSaveCopy unchanged.
        return EditSessionStore.PublishSaveCopy(sealedCopy, destination, _jobs.FileOperations, Recheck, false);
    }

    void RemoteEditSaveCopyDone(RemoteEditScreen screen, EditSessionRecord record, string lost, string destination)
    {
        // The saved-copy notice goes to the status line even when the edit screen has moved on.
        // Only a current screen is returned to Ready and given the same text as its message.
        if (_disposed) return;
        StatusEvidence("Saved a separate copy to " + TerminalText.PathEvidence(destination) +
            ". The private edit stays open." + (lost is null ? "" : " " + TerminalText.Evidence(lost)));
        if (RemoteEditCurrent(screen))
        {
            screen.Stage = RemoteEditStage.Ready;
            screen.Message.SetEvidence(StatusShown);
        }
        Changed?.Invoke();
    }

    void RemoteEditSaveCopyFailed(RemoteEditScreen screen, Exception error)
    {
        if (!RemoteEditCurrent(screen)) return;
        screen.Stage = RemoteEditStage.Ready;
        screen.Problem = "Save copy was not confirmed: " + error.Message + " The private edit is kept.";
        Changed?.Invoke();
    }

    EditDiscardResult? ExecuteRemoteEditDiscard(LanteZo.Edits.EditDiscardReview review, LanteZo.Core.Resources.Location local, CancellationToken ct)
    {
        return review.Execute(EditStore(), _providers.For(local), ct.ThrowIfCancellationRequested, ct);
    }

    void RemoteEditDiscardDone(RemoteEditScreen screen, EditDiscardResult? result)
    {
        if (!RemoteEditCurrent(screen)) return;
        // Only a result that reports Complete closes the edit. A null result and an incomplete
        // result both leave the screen Ready with an explanation. The null case is worded as a
        // working copy that changed after review.
        if (result?.Complete == true)
        {
            CloseRemoteEdit();
            _status = "Discarded the private edit. The server file was not changed.";
        }
        else
        {
            screen.Stage = RemoteEditStage.Ready;
            screen.Problem = result is not null
                ? result.Issue ?? "Discard did not finish. The remaining files are kept for recovery."
                : "The working copy changed after review. F4 again before discarding; nothing was deleted.";
        }
        Changed?.Invoke();
    }

    void RemoteEditDiscardFailed(RemoteEditScreen screen, Exception error)
    {
        if (!RemoteEditCurrent(screen)) return;
        screen.Stage = RemoteEditStage.Ready;
        screen.Problem = "Discard did not finish: " + error.Message + " The remaining files are kept.";
        Changed?.Invoke();
    }

    void ShowRetainedEdited(RetainedEditList list, EditSessionRecord[] rows)
    {
        // Rows are applied only to the list object still on display; results for a list that was
        // closed or reopened are dropped.
        if (_disposed || !ReferenceEquals(_retainedEditList, list)) return;
        list.Rows = rows;
        Changed?.Invoke();
    }

    void RetainedEditsFailed(RetainedEditList list, Exception error)
    {
        if (_disposed || !ReferenceEquals(_retainedEditList, list)) return;
        list.Problem = error.Message;
        Changed?.Invoke();
    }

    EditSessionRecord[] RetainedEdits(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Only active sessions are listed, newest CreatedUtc first.
        return EditSessionStore.Active(EditStore().LoadAll()).OrderByDescending(row => row.CreatedUtc)
            .ToArray();
    }

    /// <summary>Read-only breadth walk that counts descendants up to a hard limit.</summary>
    void ScanRemoteDescendants(long told, RemoteMutationReview review, Dictionary<int, RemoteDescendants> counts,
        LanteZo.Core.Resources.ResourceProvider provider, CancellationTokenSource stop)
    {
        // Redraw requests are throttled. Unless now is true, a report less than 200 ms after the
        // previous one is skipped. The shared timestamp is the captured told parameter, updated
        // with Interlocked because the walk runs off the UI thread. The posted delegate redraws
        // only while this review is still the current remote mutation.
        void Report(bool now)
        {
            var ticks = Environment.TickCount64;
            if (!now && ticks - Interlocked.Read(ref told) < 200) return;
            Interlocked.Exchange(ref told, ticks);
            _owner.TryPost(delegate { if (!_disposed && ReferenceEquals(_remoteMutation, review)) Changed?.Invoke(); }, null);
        }

        bool Walk(CancellationToken ct)
        {
            // Each selected source is counted separately with its own breadth-first queue,
            // starting from the source's child location.
            foreach (var pair in counts)
            {
                var index = pair.Key;
                var row = pair.Value;
                try
                {
                    var pending = new Queue<LanteZo.Core.Resources.Location>();
                    var first = provider.GetChildLocation(review.Sources[index]);
                    // A source with no child location is labelled "not counted" and the walk moves
                    // on to the next source.
                    if (first is null) { row.Problem = "not counted"; continue; }
                    pending.Enqueue(first);
                    while (pending.TryDequeue(out var here))
                    {
                        ct.ThrowIfCancellationRequested();
                        var entries = new List<LanteZo.Core.Resources.EntryData>();
                        var sink = new CountSink(entries);
                        // The async enumeration is waited on synchronously because the whole walk
                        // already runs on a pool thread. Any issue the sink reports marks the
                        // count as partial.
                        provider.EnumerateAsync(here, sink, ct).GetAwaiter().GetResult();
                        if (sink.Issues > 0) row.Partial = true;
                        foreach (var entry in entries)
                        {
                            var candidate = entry;
                            // Parent entries are not descendants and are neither counted nor
                            // followed.
                            if (candidate.Kind == LanteZo.Core.Resources.EntryKind.Parent) continue;
                            // The entry that reaches RemoteDescendantLimit is still counted. For
                            // example, with a limit of 1000, Items stops at 1000, the queue is
                            // emptied and this source is marked partial.
                            if (Interlocked.Increment(ref row.Items) >= RemoteDescendantLimit)
                            {
                                row.Partial = true;
                                pending.Clear();
                                break;
                            }
                            // Only real folders are queued for descent. Reparse points are counted
                            // but not entered, which keeps the walk from following links into
                            // loops.
                            if (candidate.Kind != LanteZo.Core.Resources.EntryKind.Folder ||
                                candidate.Has(LanteZo.Core.Resources.EntryFlags.ReparsePoint)) continue;
                            var child = provider.GetChildLocation(here, ref candidate);
                            if (child != null) pending.Enqueue(child);
                        }
                        Report(false);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                    NotSupportedException or InvalidOperationException)
                {
                    row.Partial = true;
                    row.Problem = "not wholly read";
                }
                row.Done = true;
                Report(true);
            }
            return true;
        }
        // The continuation reads task.Exception so a faulted walk is observed, and it disposes the
        // stop source however the walk ended.
        _ = Task.Run(() => Walk(stop.Token), stop.Token).ContinueWith(task =>
        {
            _ = task.Exception;
            stop.Dispose();
        }, TaskScheduler.Default);
    }

    void RegisterRemoteMove(RemoteMutationReview review, Job accepted)
    {
        // An empty selection registers nothing, so no origin is kept for the job.
        if (review.Sources.Length == 0) return;
        // TryAdd keeps the first origin recorded for a job; a second registration for the same job
        // does not replace it.
        _origins.TryAdd(accepted, (review.Listing, review.Location, review.MarkRevision));
        review.Listing.RememberOperation(review.Sources);
    }

    (IReadOnlyDictionary<LanteZo.Core.Resources.ItemRef, LanteZo.Core.FileSystem.SourcePathReview>? Sources,
        LanteZo.Core.FileSystem.DestinationPathReview? Destination) ReviewRemoteTransferPaths(
        RemoteTransferReview review, LanteZo.Core.Resources.ItemRef[] selected, CancellationToken ct)
    {
        IReadOnlyDictionary<LanteZo.Core.Resources.ItemRef, LanteZo.Core.FileSystem.SourcePathReview>? sources = null;
        LanteZo.Core.FileSystem.DestinationPathReview? destination = null;
        // Each local source must still match its listing. The path must be allowed and the same
        // ordinary kind, must still exist, must not be a link, and must have the same directory
        // flag. A file's size must match when the listing knew it (size >= 0), and the modified
        // ticks must match when recorded (> 0). For example, a file listed at 100 bytes that now
        // has 120 stops the whole transfer.
        if (review.SourceLocation.IsFileSystem)
        {
            var reviewed = new Dictionary<LanteZo.Core.Resources.ItemRef, LanteZo.Core.FileSystem.SourcePathReview>();
            foreach (var item in selected)
            {
                ct.ThrowIfCancellationRequested();
                var path = item.FileSystemPath;
                var refusal = _paths.Refusal(path);
                if (refusal is not null) throw new IOException(refusal);
                if (item.IsContainer
                    ? !TerminalLocalFacts.IsOrdinaryDirectory(path)
                    : !TerminalLocalFacts.IsOrdinaryFile(path))
                    throw new IOException("A selected local source is no longer an ordinary item: " + path);
                var observed = LanteZo.Core.FileSystem.SourcePathReview.Capture(
                    path, _jobs.FileOperations, ct.ThrowIfCancellationRequested)
                    ?? throw new IOException("A selected local source disappeared: " + path);
                if (observed.Info.IsDirectory != item.IsContainer
                    || observed.Info.IsLink
                    || (!item.IsContainer && item.Size >= 0 && observed.Info.Size != item.Size)
                    || (item.Modified > 0 && observed.Info.ModifiedUtc.Ticks != item.Modified))
                    throw new IOException("A selected local source changed since its listing: " + path);
                reviewed.Add(item, observed);
            }
            sources = reviewed;
        }
        // A local target must be an allowed ordinary folder. A captured review that would create
        // the directory means the folder vanished after the ordinary-folder check.
        if (review.TargetLocation.IsFileSystem)
        {
            var path = review.TargetLocation.Path;
            var refusal = _paths.Refusal(path);
            if (refusal is not null || !TerminalLocalFacts.IsOrdinaryDirectory(path))
                throw new IOException(refusal ?? "The target is no longer an ordinary local folder.");
            destination = LanteZo.Core.FileSystem.DestinationPathReview.Capture(
                path, _jobs.FileOperations, ct.ThrowIfCancellationRequested);
            if (destination.CreatesDirectory) throw new IOException("The target folder disappeared during review.");
        }
        return (sources, destination);
    }

    void RemoteTransferPrepared(RemoteTransferReview review, int revision,
        IReadOnlyDictionary<LanteZo.Core.Resources.ItemRef, LanteZo.Core.FileSystem.SourcePathReview>? sources,
        LanteZo.Core.FileSystem.DestinationPathReview? destination)
    {
        // Preparation results are dropped if the review was replaced, closed or re-prepared. For
        // example, an answer for revision 3 that arrives after PreparationRevision became 4
        // changes nothing.
        if (!ReferenceEquals(_remoteTransfer, review) || _disposed || review.Closed ||
            review.PreparationRevision != revision)
            return;
        review.LocalSources = sources;
        review.LocalDestination = destination;
        review.Prepared = true;
        Changed?.Invoke();
    }

    bool RemoteTransferTargetOrdinary(SftpProvider provider, RemoteTransferReview review, CancellationTokenSource stop)
    {
        // Asks the SFTP provider whether the target is an ordinary directory, cancellable through
        // the review's stop source.
        return provider.IsOrdinaryDestinationDirectory(review.TargetLocation, stop.Token);
    }

    bool RemoteTransferSourcesExact(SftpProvider provider, LanteZo.Core.Resources.ItemRef[] selected, CancellationTokenSource stop)
    {
        // Asks the SFTP provider whether the selected remote items still match the listing they
        // were chosen from.
        return provider.MatchesSelectedSources(selected, stop.Token);
    }

    void RemoteTransferPreparationFailed(RemoteTransferReview review, int revision, Exception error)
    {
        if (!ReferenceEquals(_remoteTransfer, review) || _disposed || review.Closed ||
            review.PreparationRevision != revision)
            return;
        review.Problem = error.Message;
        Changed?.Invoke();
    }

    void RegisterRemoteTransfer(RemoteTransferReview review, LanteZo.Core.Resources.ItemRef[] selected, Job accepted)
    {
        _origins.TryAdd(accepted, (review.Source, review.SourceLocation, review.MarkRevision));
        // Moves also record where results should be shown, but only when the review supplies a
        // ResultOrigin.
        if (review.Kind == JobKind.Move)
        {
            var resultOrigin = review.ResultOrigin;
            if (resultOrigin != null) _referenceMoveOrigins.TryAdd(accepted, resultOrigin);
        }
        review.Source.RememberOperation(selected);
    }

    void RestartSearch()
    {
        StartSearch(true);
    }

    string? SearchProblem(SearchForm form)
    {
        return form.Problem;
    }

    void SetSearchProblem(SearchForm form, string? value)
    {
        form.Problem = value;
    }

    void SearchTimerElapsed(SearchRun run)
    {
        _owner.Post(() => RefreshSearch(run));
    }

    /// <summary>
    /// Runs the search on a worker thread. Cancellation ends it quietly. I/O and access errors are
    /// added to the run's issues under a lock on that list. The finally block posts FinishSearch in
    /// every case, including cancellation.
    /// </summary>
    void RunSearch(SearchRun run, CancellationTokenSource stop)
    {
        try
        {
            run.Session.Run(stop.Token);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            lock (run.Results.Issues) run.Results.Issues.Add(error.Message);
        }
        finally
        {
            _owner.Post(() => FinishSearch(run));
        }
    }

    bool SearchFormCurrent(Func<bool> asNow, SearchForm form, string state)
    {
        return asNow() && form.State == state;
    }

    string? SearchNotice()
    {
        return _searchNotice;
    }

    void SetSearchNotice(string? value)
    {
        _searchNotice = value;
    }

    /// <summary>
    /// A plain path is opened directly with the listed size and modified time. Otherwise the item
    /// is read as an archive member through its parent's provider. A null content stream fails with
    /// an IOException when the viewer opens it. The "file.viewAlternate" command selects the
    /// alternate view in both routes.
    /// </summary>
    void OpenSearchHit(string? path, LanteZo.Core.Resources.ItemRef item, string command, Page returnTo = Page.SearchResults)
    {
        if (path != null)
        {
            OpenViewerAt(path, item.Size, item.Modified, command == "file.viewAlternate", returnTo);
            return;
        }
        var provider = _providers.For(item.Parent);
        OpenViewerWith(() => new ArchiveMemberContent(provider.OpenContent(item)
            ?? throw new IOException("This member cannot be read from its archive.")),
            command == "file.viewAlternate", returnTo,
            "Reading the result from its archive…", "Read-only archive member", null);
    }

    /// <summary>F3 on a Find result or a result panel's reference: the original is read where it
    /// lives, once its folder or archive passes the path check. Problems go to <paramref name="problem"/>,
    /// or to the status line when it is null.</summary>
    void ViewResult(LanteZo.Core.Resources.ItemRef item, string command, Func<bool> current, ProblemLine? problem, Page returnTo)
    {
        // Without a problem line, messages go to the status line, and a null message clears it to
        // an empty string.
        void Say(string? line) { if (problem is null) _status = line ?? ""; else problem.Set(line!); }
        // The refusals are checked in this order: folders first, then links, then locked or
        // unsafely named archive members. The first matching reason is the one shown.
        if (item.Kind != EntryKind.File)
        {
            Say("F3 reads files; Enter opens a folder result.");
            return;
        }

        if (item.Flags.HasFlag(EntryFlags.Link))
        {
            Say("This result is a link, and F3 does not follow links. Enter shows it in its folder.");
            return;
        }

        if ((item.Flags & (EntryFlags.Locked | EntryFlags.UnsupportedName)) != 0)
        {
            Say("This archive member is protected or unsafe; it cannot be read here.");
            return;
        }

        // Results in local folders or archives are opened only from WhenPathAllowed's allowed
        // callback, after their outer path passes the path check and current still holds.
        if ((item.Parent.IsFileSystem || InArchiveLocation(item.Parent)) && OuterPath(item.Parent) is { } outer)
        {
            WhenPathAllowed(
                outer,
                current,
                () => { Say(null); OpenSearchHit(item.FileSystemPath, item, command, returnTo); },
                null,
                null,
                problem);
            return;
        }

        // Any other location, such as a remote one, is checked with LocationRefusal and read
        // through its provider when nothing refuses it.
        if (LocationRefusal(item.Parent) is { } refused)
        {
            Say(refused);
            return;
        }

        Say(null);
        OpenSearchHit(null, item, command, returnTo);
    }

    bool SearchResultCurrent(Func<bool> asNow, SearchRun run, int index)
    {
        // A search result is current only while the caller still holds, this run is the active
        // search, and its selected index has not moved.
        return asNow() && ReferenceEquals(_search, run) && run.Index == index;
    }
}
