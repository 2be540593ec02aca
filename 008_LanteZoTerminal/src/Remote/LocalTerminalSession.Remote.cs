using LanteZo.Core.Edit;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;
using LanteZo.Remote.Sftp;

namespace LanteZo.Terminal;

internal sealed partial class LocalTerminalSession : IDisposable
{
    /// <summary>Checks a reviewed F5/F6 off the loop: the server sources still match their listing,
    /// a server target is still a folder, and local sides are captured as review evidence.</summary>
    private async Task PrepareRemoteTransferAsync(RemoteTransferReview review, ItemRef[] selected, int revision, CancellationTokenSource stop)
    {
        var provider = _remote?.Provider;
        var server = review.SourceLocation.IsFileSystem ? review.TargetLocation : review.SourceLocation;
        // A question raised by this preparation belongs to it while it still runs.
        AwaitServer(server, () => ReferenceEquals(_remoteTransfer, review) && !review.Closed
            && review.PreparationRevision == revision && !review.Prepared && review.Problem is null);
        try
        {
            var checkedPaths = await _io.RunOwned(provider?.GetDeviceKey(server) ?? "sftp:", IoPriority.UserInitiated, ct =>
            {
                if (provider is null) throw new IOException("The server connection is no longer available.");
                if (!review.SourceLocation.IsFileSystem && !RemoteTransferSourcesExact(provider, selected, stop))
                    throw new IOException("A selected server item changed since its listing. Refresh the panel and review again.");
                if (!review.TargetLocation.IsFileSystem && !RemoteTransferTargetOrdinary(provider, review, stop))
                    throw new IOException("The server target is no longer an ordinary folder. Refresh it and review again.");
                return ReviewRemoteTransferPaths(review, selected, ct);
            }, stop.Token).ConfigureAwait(false);
            _owner.TryPost(() => RemoteTransferPrepared(review, revision, checkedPaths.Sources, checkedPaths.Destination));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
            or OperationCanceledException)
        {
            _owner.TryPost(() => RemoteTransferPreparationFailed(review, revision, error));
        }
    }

    /// <summary>F4 on a server file: finds the retained edit of that file or downloads a new private copy.</summary>
    private async Task PrepareRemoteEditAsync(RemoteEditScreen screen, SftpProvider provider)
    {
        var edit = new RemoteEditPrepare { session = this, screen = screen, provider = provider };
        var prepared = new RemoteEditPrepared { edit = edit };
        AwaitServer(screen.Folder, () => RemoteEditCurrent(screen) && screen.Stage == RemoteEditStage.Preparing);
        try
        {
            prepared.prepared = await _io.RunOwned(provider.GetDeviceKey(screen.Folder), IoPriority.UserInitiated,
                prepared.Prepare, screen.Stop.Token).ConfigureAwait(false);
            // A new private copy is unchanged by definition; a resumed one is read again.
            _owner.TryPost(prepared.prepared.Created ? prepared.Ready : prepared.ReadWorking);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or InvalidOperationException or OperationCanceledException)
        {
            var failed = new RemoteEditPrepareFailure { error = error, retained = edit.kept, edit = edit };
            _owner.TryPost(() => ApplyRemoteEditFailure(screen, failed.error, failed.retained),
                failed.retained is null ? null : failed.edit.ShowKept);
        }
    }

    /// <summary>Reads the private working copy again and judges it against its baseline.</summary>
    private async Task ReadRemoteEditWorkingAsync(RemoteEditScreen screen, EditSessionRecord record)
    {
        var local = Location.FileSystem(Path.GetDirectoryName(record.WorkingPath) ?? record.WorkingPath);
        try
        {
            var review = await _io.RunOwned(_providers.For(local).GetDeviceKey(local), IoPriority.UserInitiated,
                ct => ReviewRemoteEditWorking(record, local, ct), screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() => RemoteEditScanDone(screen, review));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException)
        {
            _owner.TryPost(() => RemoteEditScanFailed(screen, error));
        }
    }

    /// <summary>Reads the server file as it is now (revision and SHA-256) for the commit review.</summary>
    private async Task ReviewRemoteEditServerAsync(RemoteEditScreen screen, EditSessionRecord record)
    {
        AwaitServer(screen.Folder, () => RemoteEditCurrent(screen) && screen.Stage == RemoteEditStage.ReadingServer);
        try
        {
            var now = await _io.RunOwned(_remote?.Provider.GetDeviceKey(screen.Folder) ?? "sftp:", IoPriority.UserInitiated,
                ct => ReadRemoteEditRevision(screen, record, ct), screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() => RemoteCommitReviewDone(screen, record, now));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException)
        {
            _owner.TryPost(() => RemoteCommitReviewFailed(screen, error));
        }
    }

    /// <summary>Seals the working copy and submits the reviewed upload: it replaces exactly the reviewed
    /// server revision, or (with no expected revision) creates the missing file and never replaces one.</summary>
    private async Task CaptureRemoteEditCommitAsync(RemoteEditScreen screen, EditSessionRecord record,
        ContentRevision? expected, string? expectedDigest)
    {
        var local = Location.FileSystem(Path.GetDirectoryName(record.WorkingPath) ?? record.WorkingPath);
        EditCommitCopy copy;
        try
        {
            copy = await _io.RunOwned(_providers.For(local).GetDeviceKey(local), IoPriority.UserInitiated,
                ct => SealRemoteEdit(record, ct), screen.Stop.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException)
        {
            _owner.TryPost(() => RemoteCommitSealFailed(screen, error));
            return;
        }
        _owner.TryPost(() =>
        {
            // Leaving the review while it was sealed submits nothing.
            if (_disposed || !RemoteEditCurrent(screen) || screen.Stage != RemoteEditStage.Capturing)
            {
                copy.Dispose();
                return;
            }
            var request = new JobRequest
            {
                Kind = JobKind.Copy,
                Sources = [ItemRef.ForFileSystemPath(copy.Path, EntryKind.File)],
                Destination = screen.Folder.WithPath(RemotePath.Parent(record.RemotePath!) ?? "/"),
                NewName = record.DisplayName,
                ExpectedTarget = expected,
                ExpectedTargetSha256 = expectedDigest,
                RequireRemoteDestinationDirectory = true,
                Description = "Commit the private edit of " + record.DisplayName,
                Options = new TransferOptions
                {
                    Conflicts = expected is null ? ConflictPolicy.Skip : ConflictPolicy.Replace,
                    Verify = VerifyMode.ServerReported
                }
            };
            try
            {
                var job = _jobs.SubmitWithRegistration(request, accepted => RegisterRemoteCommit(record, copy, accepted));
                RemoteCommitAccepted(screen, record, job);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException
                or ArgumentException)
            {
                copy.Dispose();
                RemoteCommitFailed(screen, error);
            }
        }, copy.Dispose);
    }

    /// <summary>Publishes the working copy as a new local file; the server is not touched.</summary>
    private async Task SaveRemoteEditCopyAsync(RemoteEditScreen screen, EditSessionRecord record, string destination, string? parent)
    {
        var folder = parent ?? Path.GetDirectoryName(destination) ?? destination;
        var target = Location.FileSystem(folder);
        var working = Location.FileSystem(Path.GetDirectoryName(record.WorkingPath) ?? record.WorkingPath);
        try
        {
            var lost = await _io.RunOwned(_providers.For(target).GetDeviceKey(target), IoPriority.UserInitiated,
                ct => PublishEditSaveCopy(record, working, destination, folder, ct), screen.Stop.Token).ConfigureAwait(false);
            _owner.TryPost(() => RemoteEditSaveCopyDone(screen, record, lost!, destination));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
            or OperationCanceledException)
        {
            _owner.TryPost(() => RemoteEditSaveCopyFailed(screen, error));
        }
    }

    /// <summary>
    /// Seals the private working copy of an edit and publishes it at <paramref name="destination"/>, never over an
    /// existing name, with <paramref name="folder"/> reviewed again; returns why the sealed temporary could not
    /// be removed, or null.
    /// </summary>
    private string? PublishEditSaveCopy(EditSessionRecord record, Location working, string destination, string folder,
        CancellationToken ct)
    {
        var review = CaptureSaveCopyTarget(ct, destination, folder);
        var sealedCopy = CaptureRemoteEditSaveCopy(record, working, ct);
        try
        {
            using var ownership = _jobs.BeginDirectMutation();
            PublishRemoteEditSaveCopy(sealedCopy, destination, review, ownership!, ct);
        }
        catch
        {
            sealedCopy.Dispose();
            throw;
        }
        // The published copy stands; a sealed temporary that cannot be removed is told.
        try { sealedCopy.Dispose(); return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return "The private sealed copy could not be removed: " + ex.Message; }
    }
}
