using System.Text;
using System.Text.Json.Nodes;
using LanteZo.Core.State;

namespace LanteZo.Core.Jobs;

public sealed partial class JobManager
{
    /// <summary>
    /// Reviews the partial copy an interrupted job left, for the user to remove: a cleanup that an earlier
    /// session left half done, or else the first recorded artifact still standing as recorded and shorter than
    /// its source. The admission holds the account's mutation owner and the journal until it is disposed.
    /// </summary>
    public DirectCopyCleanupAdmission BeginDirectCopyCleanup(string journal, string journals,
        out DirectCopyCleanupReview? review, out PendingDirectCopyCleanupReview? pending)
    {
        review = null;
        pending = null;
        var full = Path.GetFullPath(journal);
        var folder = Path.GetFullPath(journals);
        if (!string.Equals(Path.GetDirectoryName(full), Path.TrimEndingDirectorySeparator(folder), FileSystem.PathUtil.SafetyComparison)
            || !Path.GetFileName(full).StartsWith("job-", StringComparison.Ordinal) || StorageJournalPolicy.IsCandidate(full))
            throw new ArgumentException("Only a job journal of this session's journal folder can admit a cleanup.");
        var lease = BeginDirectMutation();
        FileStream? stream = null;
        try
        {
            stream = new FileStream(full, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            var job = JournalRecovery.Read(full, JobJournal.ReadAll(full))
                ?? throw new InvalidOperationException("This job finished; it left nothing to clean up.");
            if (job.CopyCleanupPending.FirstOrDefault() is { } half
                && job.CopyArtifacts.FirstOrDefault(a => a.Artifact == half.Artifact) is { } halfReceipt)
            {
                var info = new FileInfo(half.Quarantine);
                pending = new PendingDirectCopyCleanupReview(halfReceipt, half, info.Exists ? info.Length : -1)
                {
                    Exact = new DirectCopyCleanupObservation(half.Identity, info.Exists ? info.Length : -1, Directory.Exists(half.Quarantine)),
                };
            }
            else
                review = job.CopyArtifacts.Select(PartialCopy).FirstOrDefault(r => r is not null);
            if (review is null && pending is null)
                throw new InvalidOperationException("No recorded partial copy of this job is left as recorded.");
            return new DirectCopyCleanupAdmission(this, full, stream, lease);
        }
        catch
        {
            stream?.Dispose();
            lease?.Dispose();
            throw;
        }
    }

    /// <summary>The review of a recorded partial copy still standing as recorded and shorter than its source, else null.</summary>
    private static DirectCopyCleanupReview? PartialCopy(CopyArtifactReceipt receipt)
    {
        if (receipt.ExpectedLength is not { } expected || CopyArtifactObservation.Observe(receipt) != CopyArtifactPresence.RecordedObject)
            return null;
        var info = new FileInfo(receipt.Artifact);
        return !info.Exists || info.Length >= expected ? null : new DirectCopyCleanupReview(receipt, info.Length)
        {
            Exact = new DirectCopyCleanupObservation(receipt.Identity, info.Length, Directory.Exists(receipt.Artifact)),
        };
    }

    /// <summary>
    /// Keeps the journal of the interrupted job that <paramref name="job"/> continues in step with it: while the
    /// continuation runs (<paramref name="state"/> null) the old journal names it as its child; once it succeeded, the
    /// partial copies the old run left are removed as a cleanup removes them and the old journal ends, with the one
    /// that it continued in turn, so they leave the interrupted list. A continuation that did not succeed releases it.
    /// </summary>
    private void Continued(Job job, JobState? state)
    {
        for (var parent = job.Request.ContinuationOf; parent is not null;)
        {
            try
            {
                using var admission = new DirectCopyCleanupAdmission(this, parent.Journal,
                    new FileStream(parent.Journal, FileMode.Open, FileAccess.ReadWrite, FileShare.Read), null);
                if (state is not JobState.Succeeded)
                {
                    admission.Write(state is null ? new JsonObject { ["t"] = "continuation", ["child"] = job.Id.ToString("N") } : new JsonObject { ["t"] = "continuation-released" });
                    return;
                }
                foreach (var review in (JournalRecovery.Read(parent.Journal, JobJournal.ReadAll(parent.Journal))?.CopyArtifacts ?? []).Select(PartialCopy))
                    if (review is not null && admission.Delete(review) is { Removed: false } kept)
                        job.AddIssue(new JobIssue(IssueSeverity.Warning, kept.RetainedPath ?? review.Receipt.Artifact, kept.Message, StepOutcome.Uncertain));
                admission.Write(new JsonObject
                {
                    ["t"] = "end", ["time"] = DateTime.UtcNow.ToString("O"), ["state"] = state.ToString(), ["continued"] = job.Id.ToString("N"),
                    ["summary"] = "It was continued to its end by " + job.Title + ".",
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                job.AddIssue(new JobIssue(IssueSeverity.Warning, parent.Journal, "The journal of the continued work could not be updated: " + ErrorText.Describe(ex), StepOutcome.Uncertain));
                return;
            }
            parent = parent.ContinuationParentId is { } older ? JournalRecovery.Scan(_journals).FirstOrDefault(j => j.JournalId == older) : null;
        }
    }

    /// <summary>The right to remove one reviewed partial copy, held while the user confirms.</summary>
    public sealed class DirectCopyCleanupAdmission : IDisposable
    {
        private readonly JobManager _owner;
        private readonly string _journal;
        private readonly FileStream _stream;
        private readonly AccountMutationCoordinator.Lease? _lease;
        private int _disposed;

        internal DirectCopyCleanupAdmission(JobManager owner, string journal, FileStream stream, AccountMutationCoordinator.Lease? lease)
        {
            _owner = owner;
            _journal = journal;
            _stream = stream;
            _lease = lease;
        }

        /// <summary>Removes the reviewed partial copy, only while it is still the recorded object of the
        /// reviewed length. The journal records the intent first and the removal after.</summary>
        public DirectCopyCleanupResult Delete(DirectCopyCleanupReview review)
        {
            Require();
            var receipt = review.Receipt;
            if (review.Exact.Descendants || CopyArtifactObservation.Observe(receipt) != CopyArtifactPresence.RecordedObject
                || new FileInfo(receipt.Artifact) is not { Exists: true } info || info.Length != review.ObservedLength)
                return new DirectCopyCleanupResult(false, "The partial copy changed since it was reviewed; nothing was removed.", receipt.Artifact);
            var fs = _owner.FileOperations;
            if (OperatingSystem.IsWindows())
            {
                if (fs is not IWindowsCopyArtifactRetirement retirement)
                    return new DirectCopyCleanupResult(false, "This session cannot retire copy outputs by their identity; remove it yourself.", receipt.Artifact);
                var result = retirement.RetireIncomplete(receipt, review.ObservedLength,
                    () => Append("copy-cleanup-pending", receipt.Artifact, receipt.Artifact, receipt.Identity, receipt.BirthStamp), CancellationToken.None);
                if (result.Removed) Removed(receipt.Artifact, receipt.Identity);
                return result;
            }
            // Elsewhere the artifact first takes a private name beside it, so it is removed by name only
            // once that name holds the recorded object.
            var quarantine = Path.Join(Path.GetDirectoryName(receipt.Artifact), ".lantezo-cleanup-" + Guid.NewGuid().ToString("N")[..12]);
            Append("copy-cleanup-pending", receipt.Artifact, quarantine, receipt.Identity, receipt.BirthStamp);
            try { fs.Move(receipt.Artifact, quarantine, false, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new DirectCopyCleanupResult(false, "The partial copy could not be set aside: " + ErrorText.Describe(ex), receipt.Artifact);
            }
            return RemoveQuarantined(receipt, new CopyCleanupPending(receipt.Artifact, quarantine, receipt.Identity, receipt.BirthStamp ?? ""));
        }

        /// <summary>Finishes a cleanup an earlier session left half done: the set-aside object is removed only
        /// while it is still the recorded one.</summary>
        public DirectCopyCleanupResult Finish(PendingDirectCopyCleanupReview review)
        {
            Require();
            if (review.Exact.Descendants)
                return new DirectCopyCleanupResult(false, "Something else lies at the set-aside name; nothing was removed.", review.Pending.Quarantine);
            if (!File.Exists(review.Pending.Quarantine))
            {
                Removed(review.Pending.Artifact, review.Pending.Identity);
                return new DirectCopyCleanupResult(true, "The partial copy was already gone.");
            }
            return RemoveQuarantined(review.Receipt, review.Pending);
        }

        private DirectCopyCleanupResult RemoveQuarantined(CopyArtifactReceipt receipt, CopyCleanupPending pending)
        {
            var fs = _owner.FileOperations;
            if (!string.Equals(fs.GetFileIdentity(pending.Quarantine), pending.Identity, StringComparison.OrdinalIgnoreCase))
                return new DirectCopyCleanupResult(false,
                    "The set-aside object is not the recorded copy; it was kept. Inspect it yourself.", pending.Quarantine);
            try { fs.DeleteFile(pending.Quarantine); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new DirectCopyCleanupResult(false, "The partial copy could not be removed: " + ErrorText.Describe(ex), pending.Quarantine);
            }
            Removed(pending.Artifact, pending.Identity);
            return new DirectCopyCleanupResult(true, "The partial copy of " + Path.GetFileName(receipt.Destination) + " was removed.");
        }

        /// <summary>Records the removal. The step that wrote the artifact is closed with it, and a journal that has
        /// nothing left open then ends, so its job leaves the interrupted list; a run that ended asking for recovery
        /// ends again, recovery settled, once none of its partial copies is left.</summary>
        private void Removed(string artifact, string identity)
        {
            Append("copy-cleanup-done", artifact, null, identity, null);
            var records = JobJournal.ReadAll(_journal);
            foreach (var step in records.Where(r => r.Type == "intent" && r.Get("tmp") == artifact && !records.Any(d => d.Type == "done" && d.Step == r.Step)))
                Write(new JsonObject { ["t"] = "done", ["n"] = step.Step, ["outcome"] = nameof(StepOutcome.CanceledBeforeChange) });
            var ended = records.LastOrDefault(r => r.Type == "end");
            if ((ended is null || ended.Node["recovery"] is not null)
                && JournalRecovery.Read(_journal, JobJournal.ReadAll(_journal)) is { OpenIntents.Count: 0, CopyCleanupPending.Count: 0 } job
                && (ended is null || job.CopyArtifacts.All(a => PartialCopy(a) is null)))
            {
                var end = new JsonObject
                {
                    ["t"] = "end", ["time"] = DateTime.UtcNow.ToString("O"), ["state"] = ended?.Get("state") ?? nameof(JobState.Interrupted),
                    ["summary"] = "Its partial copy was removed.",
                };
                if (ended is not null) end["recovery"] = false;
                Write(end);
            }
        }

        private void Append(string type, string artifact, string? quarantine, string identity, string? birth)
        {
            var node = new JsonObject { ["t"] = type, ["path"] = artifact, ["identity"] = identity };
            if (quarantine is not null) node["quarantine"] = quarantine;
            if (birth is not null) node["birth"] = birth;
            Write(node);
        }

        internal void Write(JsonObject node)
        {
            var bytes = Encoding.UTF8.GetBytes(node.ToJsonString() + "\n");
            _stream.Seek(0, SeekOrigin.End);
            _stream.Write(bytes);
            _stream.Flush(flushToDisk: true);
        }

        private void Require()
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
            _lease?.Verify();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _stream.Dispose();
            _lease?.Dispose();
        }
    }
}
