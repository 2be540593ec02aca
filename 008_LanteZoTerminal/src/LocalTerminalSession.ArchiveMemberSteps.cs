/*
 * Runs the review, planning and submission steps for the archive member folder, rename, delete and
 * add screens. Each async step does its archive work through _io.RunOwned on the archive's device
 * lane with the screen's Stop token. It then hands the result to _owner.TryPost, whose callback
 * first checks that the screen is still current and that its review, plan or settings are the ones
 * the result was made for. Submissions take the _admission lock and refuse while the session is
 * exiting or has lost the foreground. Otherwise they pass the review and plan to a new
 * ArchiveMemberHost, record the job's origin in _origins, and close the screen. A review that no
 * screen takes is disposed by whichever step holds it.
 */
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.Terminal;

/// <summary>
/// The background steps of the archive member screens (F7 folder and rename, F8 delete, F5 add):
/// each reviews the complete archive on the archive's device lane, plans the exact change, and
/// publishes to its screen only while that screen is still the current one. A password handed in
/// belongs to the review that takes it; a step that fails before a review exists disposes it.
/// </summary>
internal sealed partial class LocalTerminalSession
{
    /// <summary>The device lane of the archive file that holds a member location.</summary>
    private static string ArchiveLane(Location location) =>
        PathUtil.GetDeviceKey(OuterPath(location) ?? location.Container?.Path ?? location.Path);

    /// <summary>
    /// Runs an ArchiveFolderReview request's Review on the archive's lane and posts the result. The
    /// same request also drives the password prompt and the failure display.
    /// </summary>
    private async Task PrepareArchiveFolderAsync(ArchiveFolderScreen screen, ArchiveJobPassword? password)
    {
        var request = new ArchiveFolderReview { session = this, screen = screen, password = password, triedPassword = password is not null };
        try
        {
            // The review runs at interactive priority and stops when the screen's Stop token is
            // cancelled.
            var review = await _io.RunOwned(ArchiveLane(screen.Folder), IoPriority.Interactive, request.Review, screen.Stop.Token)
                .ConfigureAwait(false);
            var ready = new ArchiveFolderReady { review = review, request = request };
            // If the post is refused, no screen takes the review, so it is disposed here.
            if (!_owner.TryPost(ready.Show)) review.Dispose();
        }
        catch (Exception error) when (NeedsArchivePassword(error))
        {
            // A password problem disposes the password just tried and asks again through the
            // request, which recorded whether a password was tried.
            password?.Dispose();
            _owner.TryPost(request.AskPassword);
        }
        catch (OperationCanceledException) when (screen.Stop.IsCancellationRequested) { password?.Dispose(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            password?.Dispose();
            _owner.TryPost(new ArchiveFolderFailed { error = error, request = request }.Show);
        }
    }

    /// <summary>
    /// Plans a rename or a new folder against the screen's existing review and submits it as a job
    /// if the screen is still current.
    /// </summary>
    private async Task SubmitArchiveFolderAsync(ArchiveFolderScreen screen, string leaf)
    {
        // Without a finished review there is nothing to plan against, so the call does nothing.
        if (screen.Review is not { } review) return;
        try
        {
            var plan = await _io.RunOwned(ArchiveLane(screen.Folder), IoPriority.Interactive, ct => screen.Rename
                ? review.Rename(screen.Folder.Path, leaf, ct)
                : review.CreateFolder(screen.Folder.Path, leaf, ct), screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() =>
            {
                // The plan was made off the UI, so a screen closed or replaced meanwhile gets
                // nothing.
                if (!ArchiveFolderCurrent(screen)) return;
                // The closing check and the submission happen under one hold of _admission.
                lock (_admission)
                {
                    if (_exitWhenIdle || _foregroundLost)
                    {
                        screen.Stage = ArchiveFolderStage.Ready;
                        screen.Problem = "LanteZo is closing; nothing was changed.";
                        Changed?.Invoke();
                        return;
                    }
                    // Example label: leaf Photos/ in an archive named backup.zip gives "New folder
                    // Photos in backup.zip". The callback records the listing, folder and mark
                    // revision as the job's origin.
                    var job = new ArchiveMemberHost(_jobs, _zip!, _archives!).Submit(review, plan,
                        (screen.Rename ? "Rename " + screen.Item!.Name : "New folder " + leaf.TrimEnd('/')) + " in "
                        + Path.GetFileName(screen.Folder.Container?.Path ?? screen.Folder.Path),
                        job => _origins.TryAdd(job, (screen.Listing, screen.Folder, screen.MarkRevision)));
                    _status = job.ShortId + " accepted - F12 opens Operations";
                }
                // The screen closes only after the job has been accepted.
                CloseArchiveFolder();
                Changed?.Invoke();
            });
        }
        catch (OperationCanceledException) when (screen.Stop.IsCancellationRequested) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _owner.TryPost(() =>
            {
                if (!ArchiveFolderCurrent(screen)) return;
                // The review stays; a corrected name can be planned again.
                screen.Stage = ArchiveFolderStage.Ready;
                screen.Problem = (screen.Rename ? "Cannot rename this member: " : "Cannot create this folder: ") + ArchiveEditError(error);
                Changed?.Invoke();
            });
        }
    }

    /// <summary>
    /// Reviews the archive and plans the deletion of the marked roots in one lane run, then hands
    /// both to the screen.
    /// </summary>
    private async Task PrepareArchiveDeleteAsync(ArchiveDeleteScreen screen, ArchiveJobPassword? password)
    {
        // Recorded before the password can be disposed, so the prompt knows whether a password was
        // already tried.
        var triedPassword = password is not null;
        // The count is read once here, and the deletion is planned for this count.
        var count = screen.EffectiveCount;
        try
        {
            var prepared = await _io.RunOwned(ArchiveLane(screen.Folder), IoPriority.Interactive, ct =>
            {
                // ReviewAsync is waited on synchronously inside the lane work, so the review and
                // the deletion plan come from the same lane run.
                var review = new ArchiveMemberHost(_jobs, _zip!, _archives!).ReviewAsync(screen.Folder, password, ct)
                    .GetAwaiter().GetResult();
                try
                {
                    // The marks were captured from one complete listing; its revision is the one
                    // the reviewed archive must still match.
                    review.ListingFolder = screen.Folder;
                    // With no roots, the listing revision is left null.
                    review.ListingRevision = screen.Roots.Count == 0 ? null! : screen.Roots[0].ArchiveRevision!;
                    // A count of zero still returns the review, with no deletion.
                    return (Review: review, Deletion: count == 0 ? null : review.Delete(screen.Roots, count, ct));
                }
                catch
                {
                    review.Dispose();
                    throw;
                }
            }, screen.Stop.Token).ConfigureAwait(false);
            // If the post is refused, the callback never runs, so the review is disposed here;
            // otherwise the callback either stores it on the screen or disposes it.
            if (!_owner.TryPost(() =>
            {
                // A screen that is no longer current never receives the review.
                if (!ArchiveDeleteCurrent(screen)) { prepared.Review.Dispose(); return; }
                screen.Review = prepared.Review;
                screen.Deletion = prepared.Deletion;
                screen.Stage = ArchiveDeleteStage.Ready;
                screen.Problem = prepared.Deletion is null ? "No effective member roots are selected." : null;
                Changed?.Invoke();
            })) prepared.Review.Dispose();
        }
        catch (Exception error) when (NeedsArchivePassword(error))
        {
            password?.Dispose();
            _owner.TryPost(() => ShowArchiveDeletePassword(screen, triedPassword));
        }
        catch (OperationCanceledException) when (screen.Stop.IsCancellationRequested) { password?.Dispose(); }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            password?.Dispose();
            _owner.TryPost(() => FailArchiveDelete(screen, "Cannot review member removal: " + ArchiveEditError(error)));
        }
    }

    /// <summary>
    /// Recomputes the deletion for a new effective count against the screen's existing review.
    /// </summary>
    private async Task ReplanArchiveDeleteAsync(ArchiveDeleteScreen screen, ArchiveMemberHost.Review review, int count)
    {
        try
        {
            // A count of zero plans nothing and does not use the lane.
            var deletion = count == 0 ? null : await _io.RunOwned(ArchiveLane(screen.Folder), IoPriority.Interactive,
                ct => review.Delete(screen.Roots, count, ct), screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() =>
            {
                // A replan for an older scope, or a closed screen, publishes nothing.
                if (!ArchiveDeleteCurrent(screen) || !ReferenceEquals(screen.Review, review) || screen.EffectiveCount != count) return;
                screen.Deletion = deletion;
                screen.Stage = ArchiveDeleteStage.Ready;
                screen.Problem = deletion is null ? "No effective member roots are selected." : null;
                Changed?.Invoke();
            });
        }
        catch (OperationCanceledException) when (screen.Stop.IsCancellationRequested) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _owner.TryPost(() => FailArchiveDelete(screen, "Cannot plan member removal: " + ArchiveEditError(error)));
        }
    }

    /// <summary>
    /// Only a screen with both a review and a deletion can be submitted.
    /// </summary>
    private async Task SubmitArchiveDeleteAsync(ArchiveDeleteScreen screen)
    {
        if (screen.Review is not { } review || screen.Deletion is not { } deletion) return;
        // Task.Yield makes the rest continue asynchronously instead of running inside the caller.
        await Task.Yield();
        _owner.TryPost(() =>
        {
            // The deletion must still be the one captured above; after a replan, this submission
            // publishes nothing.
            if (!ArchiveDeleteCurrent(screen) || !ReferenceEquals(screen.Deletion, deletion)) return;
            lock (_admission)
            {
                if (_exitWhenIdle || _foregroundLost)
                {
                    screen.Stage = ArchiveDeleteStage.Ready;
                    screen.Problem = "LanteZo is closing; nothing was removed.";
                    Changed?.Invoke();
                    return;
                }
                try
                {
                    // The job gets the plan held by the deletion, plus a label naming the member
                    // count and the archive file.
                    var job = new ArchiveMemberHost(_jobs, _zip!, _archives!).Submit(review, deletion.Plan,
                        "Remove " + Many(screen.EffectiveCount, "member") + " from "
                        + Path.GetFileName(screen.Folder.Container?.Path ?? screen.Folder.Path),
                        job => _origins.TryAdd(job, (screen.Listing, screen.Folder, screen.MarkRevision)));
                    _status = job.ShortId + " removes " + Many(screen.EffectiveCount, "member") + " - F12 opens Operations";
                }
                catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException or ArchiveWriteException)
                {
                    FailArchiveDelete(screen, "Cannot submit member removal: " + ArchiveEditError(error));
                    return;
                }
            }
            CloseArchiveDelete();
            Changed?.Invoke();
        });
    }

    /// <summary>
    /// Marks the delete screen failed with the message, but only while that screen is current.
    /// </summary>
    private void FailArchiveDelete(ArchiveDeleteScreen screen, string problem)
    {
        if (!ArchiveDeleteCurrent(screen)) return;
        screen.Stage = ArchiveDeleteStage.Failed;
        screen.Problem = problem;
        Changed?.Invoke();
    }

    /// <summary>
    /// Recomputes the add plan for a new count or conflict policy against the screen's existing
    /// review.
    /// </summary>
    private async Task ReplanArchiveAddAsync(ArchiveAddScreen screen, ArchiveMemberHost.Review review, int count,
        ArchiveAddConflictPolicy policy)
    {
        try
        {
            var files = _jobs.FileOperations;
            // A standalone destination is replaced only when exactly one item is selected;
            // otherwise, and for a regular add of zero items, the plan is null.
            var plan = await _io.RunOwned(ArchiveLane(screen.Destination), IoPriority.Interactive, ct => screen.Standalone
                ? (count == 1 ? review.ReplaceStandalone(screen.Roots, 1, files, ct) : null)
                : (count == 0 ? null : review.Add(screen.Roots, count, screen.Destination.Path, policy, files, screen.MoveSources, ct)),
                screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() =>
            {
                // A plan for older settings is dropped; the newer replan publishes its own.
                if (!ArchiveAddCurrent(screen) || !ReferenceEquals(screen.Review, review)
                    || screen.EffectiveCount != count || screen.Conflicts != policy) return;
                screen.Plan = plan;
                screen.Stage = ArchiveAddStage.Ready;
                screen.Problem = ArchiveAddReviewMessage(screen, plan, true);
                Changed?.Invoke();
            });
        }
        catch (OperationCanceledException) when (screen.Stop.IsCancellationRequested) { }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // The failure is shown through an ArchiveAddFailure built with a new ArchiveAddReview
            // for this screen.
            var failure = new ArchiveAddFailure { error = error, request = new ArchiveAddReview { session = this, screen = screen } };
            _owner.TryPost(failure.Fail);
        }
    }

    /// <summary>
    /// Submits the add plan as a job in the given queue mode, then closes the screen and opens
    /// Operations if the screen asked for it.
    /// </summary>
    private async Task SubmitArchiveAddAsync(ArchiveAddScreen screen, QueueMode mode)
    {
        if (screen.Review is not { } review || screen.Plan is not { } plan) return;
        await Task.Yield();
        _owner.TryPost(() =>
        {
            // If a newer plan was made since this call, this one is dropped.
            if (!ArchiveAddCurrent(screen) || !ReferenceEquals(screen.Plan, plan)) return;
            lock (_admission)
            {
                if (_exitWhenIdle || _foregroundLost)
                {
                    screen.Stage = ArchiveAddStage.Ready;
                    screen.Problem = "LanteZo is closing; the archive was not changed.";
                    Changed?.Invoke();
                    return;
                }
                try
                {
                    var verb = screen.MoveSources ? "Move " : "Add ";
                    var job = new ArchiveMemberHost(_jobs, _zip!, _archives!).Submit(review, plan,
                        verb + Many(screen.EffectiveCount, "item") + " into "
                        + Path.GetFileName(screen.Destination.Container?.Path ?? screen.Destination.Path),
                        job => _origins.TryAdd(job, (screen.Origin, screen.Source, screen.MarkRevision)), mode);
                    _status = job.ShortId + " accepted - F12 opens Operations";
                }
                catch (Exception error) when (error is InvalidOperationException or IOException or UnauthorizedAccessException or ArchiveWriteException)
                {
                    // A refused submission leaves the screen open in the Failed stage with the
                    // reason.
                    screen.Stage = ArchiveAddStage.Failed;
                    screen.Problem = "Cannot submit archive addition: " + ArchiveEditError(error);
                    Changed?.Invoke();
                    return;
                }
            }
            // Read before CloseArchiveAdd, because the screen is closed right after.
            var open = screen.OpenOperationsOnAccepted;
            CloseArchiveAdd();
            if (open) OpenOperations();
            Changed?.Invoke();
        });
    }
}
