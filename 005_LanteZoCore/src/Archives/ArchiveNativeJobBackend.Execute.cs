using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

internal sealed partial class ArchiveNativeJobBackend<T>
{
    /// <summary>
    /// Runs one queued archive job: holds the target folder and original, proves the original is
    /// the reviewed one, assesses it, captures and reviews the local sources, asks for every
    /// consequence that needs consent, rebuilds and verifies the stage through the confined
    /// workers, publishes it, finishes the private artifacts and, for a move, removes the sources.
    /// Nothing is published unless every step before publication succeeded.
    /// </summary>
    public void Execute(ArchiveJobExecution execution)
    {
        ArgumentNullException.ThrowIfNull(execution);
        var job = execution.Job;
        var request = execution.Plan;
        var profile = request.Profile ?? throw new ArgumentException("A native archive plan needs its profile.");
        var ct = job.Token;
        job.Checkpoint();
        var run = new Run { job = job, request = request, backend = this, ct = ct };
        run.native = open(request, ct);
        ArchiveWorkflowSelection? chosen = null;
        ArchivePreparedContainer<T>? prepared = null;
        ArchiveCapturedInputs? noSources = null;
        try
        {
            run.original = run.native.Original;
            RequireOriginal(request, run.original);
            run.target = run.original;
            // An update is assessed again from the held original, and its manifest must be the
            // one the changes were reviewed over.
            if (run.original is { } original)
            {
                job.SetCurrent(request.ArchivePath);
                run.source = assessor.AssessAsync(
                    new ArchiveAssessmentRequest(profile, original.Reviewed.Version.Length, original.Reviewed.Version.Sha256),
                    run.OpenOriginalView, ct,
                    profile.Encryption.Mode == ArchiveEncryptionMode.None ? null : execution.Password.CreateGrant())
                    .GetAwaiter().GetResult();
                if (request.ReviewedManifestDigest is { } reviewed && run.source.Manifest.Digest != reviewed) throw Changed();
            }
            var planning = new ArchiveJobPlanning(request, ct);
            run.selection = planning.CaptureInputs(run.native.OpenInputTree, ct, run.ShowCurrent);
            // A plan of member edits alone captures nothing: its input set is empty and sealed.
            var captured = run.selection?.Inputs ?? (noSources = new ArchiveCapturedInputs());
            if (run.selection is null) captured.Seal(ct);
            run.review = planning.Review(run.source, run.selection, captured, ct);
            job.Checkpoint();
            // Existing names are replaced only with consent; otherwise the selected plan leaves
            // them, and every duplicate or conflicting name, out.
            bool replace = run.ConfirmConflicts();
            job.Checkpoint();
            var cab = run.review.CabFacts(!replace, replace, ct);
            run.ConfirmChanges(replace, cab);
            var consents = new ArchiveCabConsents(true, true);
            chosen = run.review.ReplacementNames + run.review.MandatorySkippedNames == 0 || replace
                ? null
                : run.review.CreateSelectedPlan(false, acceptExclusions: true, ct, acceptTimestampPrecision: true, consents);
            if (chosen is { HasChanges: false })
            {
                run.ReportNothingAdded(chosen.SkippedNames, run.review.ExcludedCount, warn: true);
                return;
            }
            var plan = chosen?.Plan ?? run.review.CreatePlan(replace, acceptExclusions: true, ct,
                acceptTimestampPrecision: true, consents);
            if (plan.Edits.Count == 0 && plan.Additions.Count == 0)
            {
                run.ReportNothingAdded(0, run.review.ExcludedCount, warn: true);
                return;
            }
            var inputs = (chosen?.Inputs ?? captured).Bindings;
            job.AddTotals(plan.Expected.Members.Count, plan.Expected.LogicalBytes);
            run.EnterPhase(ArchiveJobPhase.Rebuilding);
            prepared = ArchiveJournaledContainerPreparation.PrepareAsync(execution.Journal, request.ArchivePath, plan,
                run.original, inputs, run.native.Reserve, run.native.Create, transform, verifier, ct,
                password: profile.Encryption.Mode == ArchiveEncryptionMode.None ? null : execution.Password,
                phase: run.EnterPhase, reading: run.ShowCurrent).GetAwaiter().GetResult();
            job.Checkpoint();
            run.EnterPhase(ArchiveJobPhase.Saving);
            run.published = run.native.Publish(execution.Journal, prepared, inputs, CancellationToken.None);
            run.EnterPhase(ArchiveJobPhase.FinishingSafely);
            run.published = run.native.CleanupPublication(execution.Journal, run.published, CancellationToken.None);
            for (var i = 0; i < plan.Expected.Members.Count; i++) job.ItemDone();
            if (request.MoveSources && run.selection is not null)
            {
                ArchiveNativeMoveSources.Remove(job, execution.Journal, request, run.selection, run.ReviewPublication,
                    chosen?.CommittedInputs);
            }
            else if (job.Request.Sources.Count == request.Changes.Count)
            {
                for (var i = 0; i < request.Changes.Count; i++) job.RootCompleted(i);
            }
            if (run.published.CleanupNeedsReview || run.published.RetainedArtifacts.Count != 0)
                job.AddIssue(new JobIssue(IssueSeverity.Warning, request.ArchivePath,
                    "The archive was saved. Some of LanteZo's private temporary files could not be removed and were kept for review; Interrupted operations offers their reviewed removal.",
                    StepOutcome.Committed));
            var skipped = chosen?.SkippedNames ?? 0;
            job.SetSummary(skipped == 0
                ? "The archive was saved."
                : "The archive was saved; " + ArchiveWriteMessages.SkippedEntries(skipped) + ".");
            job.SetCurrent(null);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Staging is discarded only while nothing is published; afterwards the journal keeps
            // the recorded state for recovery.
            if (run.published is null) DiscardStaging(run.native, execution);
            if (error is IOException io && ArchiveWriteMessages.Attached(io) is null)
            {
                var wording = io is ArchiveWriteException refusal
                    ? ArchiveWriteMessages.ForUser(refusal, profile.Format, Phase(execution, error))
                    : ArchiveWriteMessages.ForUser(io, Phase(execution, error));
                if (wording is not null) io.Data[ArchiveWriteMessages.UserMessageKey] = wording;
            }
            throw;
        }
        catch (OperationCanceledException)
        {
            if (run.published is null) DiscardStaging(run.native, execution);
            throw;
        }
        finally
        {
            try { prepared?.Dispose(); }
            finally
            {
                try { chosen?.Dispose(); }
                finally
                {
                    try { run.selection?.Dispose(); noSources?.Dispose(); }
                    finally { run.native.Dispose(); }
                }
            }
        }
    }
}
