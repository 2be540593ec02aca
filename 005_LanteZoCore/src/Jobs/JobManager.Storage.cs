using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

public sealed partial class JobManager
{
    private readonly Dictionary<Job, (StorageReviewOwner Owner, StorageJournalHeader Header)> _storageOwners = [];

    /// <summary>The platform's storage transforms (compression and EFS) every storage review and job of this
    /// queue goes through.</summary>
    internal IStorageTransforms StorageTransforms => _storageTransforms;

    /// <summary>Starts a storage review of the captured sources against this queue's storage transforms.</summary>
    internal StorageSelectionReview ReviewStorage(IReadOnlyList<ItemRef> sources) => new(_storageTransforms, sources);

    /// <summary>Submits an approved storage change; the job takes the reviewed pins over and releases them when it ends.</summary>
    internal Job SubmitStorage(ReviewedStorageRoots roots, StorageReviewApproval approval, QueueMode mode, Action<Job>? register = null)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(approval);
        var owner = roots.Transfer(_storageTransforms, approval)
            ?? throw new InvalidOperationException("The reviewed lifetime pins were released or already consumed.");
        var request = new JobRequest
        {
            Kind = JobKind.StorageTransform,
            Sources = roots.Sources,
            Mode = mode,
            StorageTransform = new StorageTransformRequest(approval.Action, approval.Scope, approval.ReviewRevision)
            {
                Roots = roots.Roots,
                EfsConsent = approval.EfsConsent,
            },
        };
        var job = new Job(this, request, TitleOf(request));
        try
        {
            // The storage journal's header, checked now so that a root the journal cannot record is refused
            // before the job is listed.
            var header = new StorageJournalHeader(job.Id, job.CreatedUtc, approval.Action, approval.Scope, approval.ReviewRevision,
                [.. roots.Roots.Select(r => new StorageJournalRoot(r.SourceIndex, r.PinIndex, roots.Targets[r.SourceIndex].Path, r.Observation))])
            {
                EfsConsent = approval.EfsConsent,
                RequiresEfsRecoveryEvidence = approval.Action == StorageAction.EncryptEfs,
            };
            StorageTransformJournalCollector.ValidateHeader(header);
            lock (_gate) _storageOwners[job] = (owner, header);
            return Enqueue(job, register);
        }
        catch
        {
            lock (_gate) _storageOwners.Remove(job);
            owner.Dispose();
            throw;
        }
    }

    /// <summary>The reviewed owner a storage job was submitted with, and its journal header; null for every other job.</summary>
    private (StorageReviewOwner Owner, StorageJournalHeader Header)? TakeStorageOwner(Job job)
    {
        lock (_gate) return _storageOwners.Remove(job, out var owner) ? owner : null;
    }

    /// <summary>Opens the storage journal of a storage job beside its job journal and hands its writer to the job
    /// journal; null for every other job. When it cannot be opened the job journal is disposed too.</summary>
    private FileStream? OpenStorageJournal(Job job, JobJournal journal, StorageJournalHeader? header)
    {
        if (header is null) return null;
        FileStream? stream = null;
        try
        {
            stream = new FileStream(Path.Combine(_journals, StorageJournalPolicy.FileName(header.CreatedUtc, header.JobId)),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
            var file = stream;
            journal.Storage = new StorageTransformJournalWriter(file, () => file.Flush(flushToDisk: true), header,
                StorageJournalPolicy.JournalBytes, StorageJournalPolicy.RecordLimit);
            return stream;
        }
        catch
        {
            stream?.Dispose();
            // The job journal ends as the job does: withdrawn, having changed nothing.
            try { journal.Finish(JobState.Cancelled, "Not admitted; nothing was changed."); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
            journal.Dispose();
            throw;
        }
    }

    /// <summary>Writes a storage job's totals and, when its effects are all settled, its end record.</summary>
    private static void FinishStorageJournal(Job job, JobJournal journal)
    {
        if (journal.Storage is not { IsFaulted: false } writer || job.StorageResult is not { } result) return;
        try { writer.Finish(result); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
        {
            job.AddIssue(new JobIssue(IssueSeverity.Warning, journal.Path,
                "The storage record could not be finished: " + ex.Message, StepOutcome.Uncertain));
        }
    }
}
