using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Threading;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>Whether an archive step stopped only because the archive's password is needed.</summary>
    private static bool NeedsArchivePassword(Exception error) =>
        error is ArchiveWriteException { Reason: ArchiveWriteReason.PasswordRequired };

    /// <summary>
    /// Reviews the archive a retained edit would commit into, off the owner thread on the archive's
    /// device lane: the check and the source hash go on the screen, which then asks to confirm, or
    /// points a stale member to a separate copy. A password-protected archive asks for its password.
    /// The password handed in is this step's own and is disposed here.
    /// </summary>
    private async Task ReviewArchiveEditCommitAsync(ArchiveEditScreen screen, EditSessionRecord record, ArchiveJobPassword? password)
    {
        var triedPassword = password is not null;
        try
        {
            var result = await _io.RunOwned(PathUtil.GetDeviceKey(record.ArchivePath), IoPriority.Interactive, ct =>
            {
                using ArchiveEditHost.Review review = ArchiveEdits().ReviewRetainedAsync(record, password, ct).GetAwaiter().GetResult();
                // The hash is returned with the check so both can be stored on the screen and
                // compared again at submit time.
                return (Check: ArchiveEdits().Check(record, review), Sha256: review.SourceSha256);
            }, screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() =>
            {
                if (!ArchiveEditCurrent(screen)) return;
                screen.ArchiveCheck = result.Check;
                screen.ReviewedSha256 = result.Sha256;
                // A stale member cannot be committed in place: the screen goes back to Ready and
                // points to a separate copy, and no confirmation is asked.
                if (result.Check == CommitCheck.Stale)
                {
                    screen.Stage = ArchiveEditStage.Ready;
                    screen.Problem = "The original member changed, vanished or became ambiguous. Save a separate copy with F5.";
                }
                else
                {
                    screen.Stage = ArchiveEditStage.ConfirmCommit;
                    screen.Problem = null;
                    FieldOf(Page.ArchiveEdit)?.Set("", 16, 0, 0);
                    AskFirst(Page.ArchiveEdit);
                }
                Changed?.Invoke();
            });
        }
        catch (Exception error) when (NeedsArchivePassword(error))
        {
            _owner.TryPost(() => ShowArchiveEditPassword(screen, forCommit: true, retry: triedPassword));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _owner.TryPost(() =>
            {
                if (!ArchiveEditCurrent(screen)) return;
                screen.Stage = ArchiveEditStage.Ready;
                screen.Problem = "Cannot review this archive for Commit: " + ArchiveEditError(error) + " The private edit is kept.";
                Changed?.Invoke();
            });
        }
        finally
        {
            password?.Dispose();
        }
    }

    /// <summary>
    /// Seals the private copy and submits its commit, once the archive reviewed again still matches
    /// what the screen showed when the user confirmed. The job, its sealed copy and the password that
    /// reads the result back go into custody together; the screen then shows the accepted job.
    /// </summary>
    private async Task CaptureArchiveEditCommitAsync(ArchiveEditScreen screen, EditSessionRecord record, ArchiveJobPassword? password)
    {
        ArchiveEditHost.Review? reviewForSubmit = null;
        EditCommitCopy? copy = null;
        ArchiveJobPassword? readback = null;
        try
        {
            var (host, plan) = await _io.RunOwned(PathUtil.GetDeviceKey(record.ArchivePath), IoPriority.UserCopyMove, ct =>
            {
                ArchiveEditHost edits = ArchiveEdits();
                ArchiveJobPassword? clone = CloneArchivePassword(password);
                // The review gets its own clone; on failure the clone is disposed here, on success
                // it stays with the review.
                try { reviewForSubmit = edits.ReviewRetainedAsync(record, clone, ct).GetAwaiter().GetResult(); }
                catch { clone?.Dispose(); throw; }
                // The plan is built only against the archive the user confirmed.
                if (reviewForSubmit.SourceSha256 != screen.ReviewedSha256 || edits.Check(record, reviewForSubmit) != screen.ArchiveCheck)
                    throw new IOException("The archive changed after review. Return to F4 and review Commit again.");
                copy = EditStore().PrepareCommit(record, _paths.Scratch, ct, ct.ThrowIfCancellationRequested);
                ArchivePlan built = edits.Plan(record, reviewForSubmit, copy, screen.ArchiveCheck == CommitCheck.Unchanged);
                readback = reviewForSubmit.CopyPassword();
                return (edits, built);
            }, screen.Stop.Token).ConfigureAwait(false);

            var sealedCopy = copy!;
            var retainedPassword = readback;
            Job job = host.Submit(plan, reviewForSubmit!, accepted =>
            {
                lock (_archiveCommitGate) _archiveCommits.Register(accepted, record, sealedCopy, retainedPassword);
            }, "Commit the private edit of " + Path.GetFileName(record.MemberPath) + " into " + Path.GetFileName(record.ArchivePath));
            // Custody owns the copy and the read-back password from here on.
            copy = null;
            readback = null;
            _owner.TryPost(() =>
            {
                // Only a screen still capturing moves on; a later stage is left as it is.
                if (!ArchiveEditCurrent(screen) || screen.Stage != ArchiveEditStage.Capturing) return;
                screen.Stage = ArchiveEditStage.Committing;
                screen.Problem = job.ShortId + " accepted. F12 opens its operation and journal.";
                Changed?.Invoke();
            });
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _owner.TryPost(() =>
            {
                if (!ArchiveEditCurrent(screen)) return;
                screen.Stage = ArchiveEditStage.Ready;
                screen.Problem = "Commit was not admitted: " + ArchiveEditError(error) + " The private edit is kept.";
                Changed?.Invoke();
            });
        }
        finally
        {
            copy?.Dispose();
            readback?.Dispose();
            reviewForSubmit?.Dispose();
            password?.Dispose();
        }
    }
}
