using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Edits;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// F5 in an archive edit: seals the private working copy and publishes it as a new local file,
    /// never over an existing name; the archive is not touched and the private edit stays open.
    /// The destination folder reviewed first is checked again, with the path policy and the
    /// account's mutation lease, while the copy is written.
    /// </summary>
    private async Task SaveArchiveEditCopyAsync(ArchiveEditScreen screen, EditSessionRecord record, string destination, string parent)
    {
        var working = Location.FileSystem(Path.GetDirectoryName(record.WorkingPath) ?? record.WorkingPath);
        try
        {
            var lost = await _io.RunOwned(PathUtil.GetDeviceKey(parent), IoPriority.UserInitiated,
                ct => PublishEditSaveCopy(record, working, destination, parent, ct), screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() =>
            {
                if (_disposed) return;
                StatusEvidence("Saved a separate copy to " + TerminalText.PathEvidence(destination) +
                    ". The private edit stays open." + (lost is null ? "" : " " + TerminalText.Evidence(lost)));
                if (ArchiveEditCurrent(screen))
                {
                    screen.Stage = ArchiveEditStage.Ready;
                    screen.Message.SetEvidence(StatusShown);
                }
                Changed?.Invoke();
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException)
        {
            _owner.TryPost(() =>
            {
                if (!ArchiveEditCurrent(screen)) return;
                screen.Stage = ArchiveEditStage.Ready;
                screen.Problem = "Save copy was not confirmed: " + error.Message + " The private edit is kept.";
                Changed?.Invoke();
            });
        }
    }

    /// <summary>
    /// Reviews the private working copy of an archive edit against its baseline, off the owner's
    /// loop; the screen then tells whether there is anything to commit.
    /// </summary>
    private async Task ReadArchiveEditWorkingAsync(ArchiveEditScreen screen, EditSessionRecord record)
    {
        var local = Location.FileSystem(Path.GetDirectoryName(record.WorkingPath) ?? record.WorkingPath);
        try
        {
            var review = await _io.RunOwned(_providers.For(local).GetDeviceKey(local), IoPriority.UserInitiated,
                ct => EditStore().ReviewWorking(record, _providers.For(local), ct.ThrowIfCancellationRequested),
                screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() =>
            {
                if (!ArchiveEditCurrent(screen)) return;
                screen.Working = review;
                screen.Stage = ArchiveEditStage.Ready;
                screen.Problem = review.State switch
                {
                    EditState.Changed => "Working copy differs from its archive baseline. Enter reviews an explicit commit.",
                    EditState.Missing => "The working copy is missing. This retained session needs recovery or discard.",
                    EditState.Unavailable => "The working copy is unavailable now. Close the editor and review F4 again.",
                    _ => "No uncommitted changes. Enter opens the editor again."
                };
                Changed?.Invoke();
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException)
        {
            _owner.TryPost(() =>
            {
                if (!ArchiveEditCurrent(screen)) return;
                screen.Stage = ArchiveEditStage.Failed;
                screen.Problem = error.Message + " The private edit is kept.";
                Changed?.Invoke();
            });
        }
    }

    /// <summary>
    /// Removes the reviewed private edit off the owner's loop. A Complete result closes the edit;
    /// a null result (the working copy changed after review) or an incomplete one keeps the screen
    /// with the reason, and the remaining files stay for recovery.
    /// </summary>
    private async Task DiscardArchiveEditAsync(ArchiveEditScreen screen, EditDiscardReview review)
    {
        var local = Location.FileSystem(Path.GetDirectoryName(review.Record.WorkingPath) ?? review.Record.WorkingPath);
        try
        {
            var result = await _io.RunOwned(_providers.For(local).GetDeviceKey(local), IoPriority.UserInitiated,
                ct => review.Execute(EditStore(), _providers.For(local), ct.ThrowIfCancellationRequested, ct),
                screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() =>
            {
                if (!ArchiveEditCurrent(screen)) return;
                if (result?.Complete == true)
                {
                    CloseArchiveEdit();
                    _status = "Discarded the private edit. The archive was not changed.";
                }
                else
                {
                    screen.Stage = ArchiveEditStage.Ready;
                    screen.Problem = result is not null
                        ? result.Issue ?? "Discard did not finish. The remaining files are kept for recovery."
                        : "The working copy changed after review. F4 again before discarding; nothing was deleted.";
                }
                Changed?.Invoke();
            });
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException)
        {
            _owner.TryPost(() =>
            {
                if (!ArchiveEditCurrent(screen)) return;
                screen.Stage = ArchiveEditStage.Ready;
                screen.Problem = "Discard did not finish: " + error.Message + " The private edit is kept.";
                Changed?.Invoke();
            });
        }
    }

    /// <summary>
    /// Finds or makes the private copy of the focused archive member, off the owner's loop on the
    /// archive's device lane: a new copy is unchanged by definition, a resumed one is read again. A
    /// password-protected archive asks for its password. The password handed in is this step's own
    /// and is disposed here.
    /// </summary>
    private async Task PrepareArchiveEditAsync(ArchiveEditScreen screen, ArchiveJobPassword? password)
    {
        var triedPassword = password is not null;
        try
        {
            var item = screen.Item ?? throw new IOException("The selected archive member was lost.");
            var prepared = await _io.RunOwned(PathUtil.GetDeviceKey(screen.Path), IoPriority.UserInitiated, ct =>
            {
                var edits = ArchiveEdits();
                using var review = edits.ReviewSelectionAsync(item, password, ct).GetAwaiter().GetResult();
                return EditSessionPreparation.Prepare(_providers.For(screen.Folder), () => edits.Find(review),
                    (_, stop) => edits.Create(review, item.Name, stop), _jobs.BeginDirectMutation,
                    ct.ThrowIfCancellationRequested, ct);
            }, screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() =>
            {
                if (!ArchiveEditCurrent(screen)) return;
                screen.Session = prepared.Session;
                if (!prepared.Created)
                {
                    ReadArchiveEditWorking(screen);
                    return;
                }
                screen.Working = new EditWorkingReview(EditState.Unchanged, prepared.Session.BaseSha256);
                screen.Stage = ArchiveEditStage.Ready;
                screen.Problem = "Private copy retained. Enter opens your editor; F4 later reviews or resumes this edit.";
                Changed?.Invoke();
            });
        }
        catch (Exception error) when (NeedsArchivePassword(error))
        {
            _owner.TryPost(() => ShowArchiveEditPassword(screen, forCommit: false, retry: triedPassword));
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            _owner.TryPost(() =>
            {
                if (!ArchiveEditCurrent(screen)) return;
                screen.Stage = ArchiveEditStage.Failed;
                screen.Problem = "Cannot prepare a private edit of this member: " + ArchiveEditError(error);
                Changed?.Invoke();
            });
        }
        finally
        {
            password?.Dispose();
        }
    }
}
