/*
 * Keeps a private rolling history of saved analyses: recovery from a reviewed preview, pruning to
 * the retention policy, and capture of a new prepared analysis followed by retention. Prune and
 * capture share one pattern: they read history and open the catalog lock on the device worker,
 * keep the lock and any open output in a RollingWork, plan evictions, review every eviction before
 * deleting any, then delete each under the same lock. A finally block always hands the RollingWork
 * to ReleaseScratchAsync. A failure becomes an AnalysisRollingCaptureException whose state records
 * how far the work got, such as what was published or removed.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore
{
    /// <summary>
    /// Recovers a reviewed history entry whose complete bytes were also loaded as the shown preview.
    /// The preview must come from exactly the reviewed bytes.
    /// </summary>
    internal Task<AnalysisRollingCaptureOutcome> RecoverRollingAsync(AnalysisRollingRecoveryReview review,
        AnalysisIndexedInventory inventory, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(review);
        ArgumentNullException.ThrowIfNull(inventory);
        // All three of id, byte count and SHA-256 must match the review, so a preview loaded from
        // different bytes is refused before any recovery step runs.
        if (inventory.InventoryId != review.InventoryId || inventory.SourceBytes != review.Bytes || inventory.SourceSha256 != review.Sha256)
            throw new InvalidDataException("The shown history preview does not match the reviewed history bytes. Inspect it again.");
        // The inventory serves only the check above; recovery itself runs from the review alone.
        return RecoverRollingAsync(review, cancellation);
    }

    /// <summary>
    /// Applies the retention policy to the existing history without a capture: the entries the plan
    /// evicts are reviewed and removed under one catalog lock. A plan that is not ready removes
    /// nothing and is returned as Deferred.
    /// </summary>
    internal async Task<AnalysisRollingCaptureOutcome> PruneRollingAsync(AnalysisRollingHistoryPolicy policy,
        IReadOnlySet<Guid> protectedInventories, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Validation comes before the Enabled test, so an invalid policy throws even when history
        // is off.
        policy.Validate();
        // A disabled policy returns before UseAsync, so no lock is opened and nothing is read or
        // removed.
        if (!policy.Enabled)
            return new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.Disabled, null!, null, false, ImmutableArray<Guid>.Empty,
                "Rolling history is off. Existing history was kept.");
        return await _owned.UseAsync(async data =>
        {
            // Holds the catalog lock from here on; the finally block releases it on every path,
            // including Deferred and failure.
            var work = new RollingWork();
            var removed = ImmutableArray.CreateBuilder<Guid>();
            Exception? failure = null;
            AnalysisRollingCaptureOutcome? outcome = null;
            try
            {
                // The profile check, the lock and the read of entries run in one device call, so
                // the entries are read while the lock is held.
                AnalysisSavedEntry[] entries = await AnalysisIo.Run(_io, _device, token =>
                {
                    RequireProfile(data, token);
                    work.Writer = data.Store!.OpenCatalogLock(token);
                    return RollingEntries(data, null, token, true);
                }, cancellation).ConfigureAwait(false);
                // No incoming entry is passed (null), so the plan only evicts existing entries,
                // judged against the current clock and the protected set.
                var plan = AnalysisRollingHistoryPlanner.Plan(policy,
                    entries.Select(entry => new AnalysisRollingHistoryEntry(entry.InventoryId, entry.Bytes, entry.SavedUtc)).ToArray(),
                    DateTimeOffset.UtcNow, null, protectedInventories, cancellation);
                // Any state other than Ready yields Deferred with an empty removal list; failure
                // stays null, so this outcome is returned after cleanup.
                if (plan.State != AnalysisHistoryPlanState.Ready)
                    outcome = new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.Deferred, null!, null, false, ImmutableArray<Guid>.Empty,
                        "History maintenance was deferred because the current retention limits, clock or protected entries could not be confirmed. Existing history was kept.");
                else
                {
                    // Every eviction is reviewed before any is deleted, so a review that throws
                    // leaves all history in place and the state is NoChange.
                    var reviewed = new List<OwnedAnalysisDeleteReview>(plan.ProposedEvictions.Length);
                    foreach (AnalysisHistoryEviction candidate in plan.ProposedEvictions)
                        reviewed.Add(await PrepareDeleteAsync(candidate.InventoryId, cancellation).ConfigureAwait(false));
                    // Deletions run in plan order; the first one that throws stops the loop, and
                    // the entries already removed stay in the list.
                    foreach (OwnedAnalysisDeleteReview review in reviewed)
                    {
                        await EvictUnderHistoryLockAsync(review, work.Writer!, removed, cancellation).ConfigureAwait(false);
                    }
                    // The lock is verified after the last eviction; a failure here still lands in
                    // the exception path even though entries were removed.
                    await AnalysisIo.Run(_io, _device, _ => { work.Writer!.Verify(); return true; }, cancellation).ConfigureAwait(false);
                }
            }
            catch (Exception exception) { failure = exception; }
            finally
            {
                // A cleanup failure does not hide an earlier one: both are kept in an
                // AggregateException, the first failure first.
                try { await AnalysisIo.ReleaseScratchAsync(_io, _device, work).ConfigureAwait(false); }
                catch (Exception cleanup) { failure = failure is null ? cleanup : new AggregateException(failure, cleanup); }
            }
            // The message depends on the count: zero removed reports that limits are already met;
            // 3 removed reports "3 history entries were removed by retention."
            if (failure is null)
                return outcome ?? new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.Confirmed, null!, null, false, removed.ToImmutable(),
                    removed.Count == 0 ? "History already meets its retention limits. Nothing was removed."
                        : $"{removed.Count:N0} history entries were removed by retention.");
            // The state is chosen in this order: an unconfirmed close or uncertain deletion gives
            // CompletionUnknown; otherwise one removal before a failing second one gives
            // RetentionFailed; a failure before any removal gives NoChange.
            bool uncertain = AnalysisCloseUnconfirmedException.IsPresent(failure) || ContainsUncertainDeletion(failure);
            throw new AnalysisRollingCaptureException(new AnalysisRollingCaptureOutcome(
                uncertain ? AnalysisRollingCaptureState.CompletionUnknown : removed.Count != 0 ? AnalysisRollingCaptureState.RetentionFailed : AnalysisRollingCaptureState.NoChange,
                null!, null, false, removed.ToImmutable(),
                "History retention was not fully confirmed. Keep remaining files and review history before retrying."), failure);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves one prepared analysis into rolling history and then removes the entries the retention
    /// plan evicts. Disabled, Deferred, TooLarge and Saved are returned. Every other result is
    /// thrown as AnalysisRollingCaptureException, with the original failure attached.
    /// </summary>
    private async Task<AnalysisRollingCaptureOutcome> CaptureRollingCoreAsync(AnalysisRollingHistoryPolicy policy,
        NamespaceCoverage coverage, AnalysisTaint taint, AnalysisSavedView view, AnalysisIoDevices devices,
        Func<Func<AnalysisPrivateDirectory>, string, Guid, long, CancellationToken, Task<AnalysisPrivateInventoryStore.DatasetWrite>> prepare,
        IReadOnlySet<Guid> protectedInventories, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(prepare);
        policy.Validate();
        // As in pruning, a disabled policy returns before any preparation, so no inventory is
        // written.
        if (!policy.Enabled)
            return new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.Disabled, null!, null, false, ImmutableArray<Guid>.Empty,
                "Rolling history is off. Existing history was kept.");
        return await _owned.UseAsync(async data =>
        {
            // The fresh id and the name derived from it tie preparation, publication, reopening
            // and the catalog entry to one incoming object.
            var incoming = Guid.NewGuid();
            var rollingName = RollingName(incoming);
            var work = new RollingWork();
            var removed = ImmutableArray.CreateBuilder<Guid>();
            AnalysisInventoryReceipt? receipt = null;
            // These flags and the receipt record how far the capture got, so the failure path can
            // choose its state and decide whether to report the rolling name.
            bool cataloged = false, payloadPublished = false;
            string? publishedIdentity = null;
            Exception? captureFailure = null;
            AnalysisRollingCaptureOutcome? outcome = null;
            try
            {
                // History shape is validated from a catalog snapshot before the lock is taken; the
                // entries themselves are then read under the lock.
                AnalysisSavedEntry[] entries = await AnalysisIo.Run(_io, devices, token =>
                {
                    RequireProfile(data, token);
                    using (var snapshot = new AnalysisSavedCatalog(data.Store!).Read(token))
                        ValidateRollingShape(data.Store!, snapshot, null, token, true, false);
                    work.Writer = data.Store!.OpenCatalogLock(token);
                    return RollingEntries(data, null, token, true);
                }, cancellation).ConfigureAwait(false);
                // Preparation is capped at policy.MaximumBytes. Exceeding the cap surfaces as the
                // write-limit failure handled below.
                work.Output = await prepare(() => data.Store!.BorrowDirectory(), rollingName, incoming,
                    policy.MaximumBytes, cancellation).ConfigureAwait(false);
                // The prepared stream is inspected as a complete container before planning, so the
                // plan uses its measured size rather than a claimed one.
                var prepared = await AnalysisInventoryFormat.InspectContainerAsync(work.Output.PreparedStream,
                    work.Output.Verify, _io, devices, cancellation).ConfigureAwait(false);
                // Id, byte count, coverage and taint must all match what this capture asked for;
                // any difference stops the capture before it is published.
                if (prepared.Id != incoming || prepared.Bytes != work.Output.Bytes || prepared.Coverage != coverage || prepared.Taint != taint)
                    throw new InvalidDataException("The complete prepared history inventory does not match its captured revision.");
                var now = DateTimeOffset.UtcNow;
                // The same now is both the planning clock and the incoming entry's save time, so
                // the new entry is judged as exactly as old as the clock.
                var plan = AnalysisRollingHistoryPlanner.Plan(policy,
                    entries.Select(entry => new AnalysisRollingHistoryEntry(entry.InventoryId, entry.Bytes, entry.SavedUtc)).ToArray(),
                    now, new AnalysisRollingHistoryEntry(incoming, prepared.Bytes, now), protectedInventories, cancellation);
                // When the incoming entry is not admitted, nothing is published; the prepared
                // output stays in work and is released by the finally block.
                if (!plan.AdmitIncoming)
                    outcome = new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.Deferred, null!, null, false, ImmutableArray<Guid>.Empty,
                        "History capture was deferred because the current retention limits, clock or protected entries could not be confirmed. Existing history was kept.");
                else
                {
                    // Evictions are reviewed before publishing, so a bad candidate fails the capture
                    // before anything new is visible.
                    var reviewed = new List<OwnedAnalysisDeleteReview>(plan.ProposedEvictions.Length);
                    foreach (AnalysisHistoryEviction candidate in plan.ProposedEvictions)
                        reviewed.Add(await PrepareDeleteAsync(candidate.InventoryId, cancellation).ConfigureAwait(false));
                    // A non-null receipt marks the point after which the payload counts as
                    // published in the failure path.
                    receipt = await AnalysisIo.Run(_io, devices, token =>
                    {
                        RequireProfile(data, token);
                        work.Writer!.Verify();
                        // History is read again under the catalog lock. Any change since the plan
                        // means its evictions no longer apply, so nothing is published.
                        if (!RollingEntries(data, null, token, false).AsSpan().SequenceEqual(entries))
                            throw new InvalidDataException("History changed while the incoming inventory was prepared.");
                        var published = work.Output.PublishPrepared(incoming, token);
                        // The identity is kept so the object reopened below can be checked as the
                        // very one that was published.
                        publishedIdentity = work.Output.PublishedIdentity;
                        return published;
                    }, cancellation).ConfigureAwait(false);
                    var output = work.Output;
                    // Cleared before release so the final cleanup does not release it twice.
                    work.Output = null;
                    await AnalysisIo.ReleaseScratchAsync(_io, devices, output).ConfigureAwait(false);
                    // The published object is reopened by its name, and the result is stored in
                    // work so that cleanup releases it on any later failure.
                    await AnalysisIo.Run(_io, devices, token =>
                    {
                        work.Incoming = AnalysisPrivateInventoryStore.BeginDatasetRead(data.Store!.BorrowDirectory(), rollingName, token);
                        if (work.Incoming.Identity != publishedIdentity)
                            throw new InvalidDataException("The newly published history object changed before retention.");
                        return true;
                    }, cancellation).ConfigureAwait(false);
                    // The published object is reopened and must have the prepared id, hash and size.
                    var retained = await AnalysisInventoryFormat.InspectContainerAsync(work.Incoming, _io, devices, cancellation).ConfigureAwait(false);
                    // Only id, hash and size are compared here; coverage and taint were already
                    // checked on the prepared container.
                    if (retained.Id != incoming || retained.Sha256 != prepared.Sha256 || retained.Bytes != prepared.Bytes)
                        throw new InvalidDataException("The newly published complete history bytes could not be confirmed.");
                    await AnalysisIo.Run(_io, devices, token =>
                    {
                        RequireProfile(data, token);
                        work.Writer!.Verify();
                        work.Incoming.Verify();
                        // The catalog entry is written under the lock held since the plan.
                        using var write = new AnalysisSavedCatalog(data.Store!).BeginPublishedWriteUnderLock(
                            work.Writer, receipt, coverage, taint, view, token);
                        write.Complete(receipt, token);
                        // Set only after Complete returns, so a failure inside the write reports
                        // the entry as not cataloged.
                        cataloged = true;
                        return true;
                    }, cancellation).ConfigureAwait(false);
                    // Evictions run only after the new entry is cataloged, so history never drops
                    // old entries for a capture that is not yet recorded.
                    foreach (OwnedAnalysisDeleteReview review in reviewed)
                    {
                        // Before each eviction, the published object is verified and history is
                        // read again under the lock; a failure stops the remaining evictions.
                        await AnalysisIo.Run(_io, devices, token =>
                        {
                            work.Incoming.Verify();
                            RollingEntries(data, null, token, true);
                            return true;
                        }, cancellation).ConfigureAwait(false);
                        // Marks that the payload is published even if the eviction that follows
                        // fails, which yields SavedButCleanupUnconfirmed instead of NotSaved.
                        payloadPublished = true;
                        await EvictUnderHistoryLockAsync(review, work.Writer!, removed, cancellation).ConfigureAwait(false);
                    }
                    // A failed final lock check still throws; because a receipt exists, the state
                    // reported is SavedButCleanupUnconfirmed rather than NotSaved.
                    await AnalysisIo.Run(_io, devices, _ => { work.Writer!.Verify(); return true; }, cancellation).ConfigureAwait(false);
                }
            }
            catch (Exception exception) { captureFailure = exception; }
            finally
            {
                // Cleanup runs on every path, and a cleanup failure joins any earlier one.
                try { await AnalysisIo.ReleaseScratchAsync(_io, devices, work).ConfigureAwait(false); }
                catch (Exception cleanup) { captureFailure = captureFailure is null ? cleanup : new AggregateException(captureFailure, cleanup); }
            }
            // Without a failure, outcome is either Deferred or null; null means success, and Saved
            // is returned with the name, receipt and removals.
            if (captureFailure is null)
                return outcome ?? new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.Saved, rollingName, receipt, cataloged,
                    removed.ToImmutable(), "The complete analysis was saved in rolling history. Retention affects only this private history store.");
            // TooLarge applies only when nothing was published and the byte-cap failure is the only
            // error.
            if (receipt is null && IsOnlyWriteLimit(captureFailure))
                return new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.TooLarge, null!, null, false, ImmutableArray<Guid>.Empty,
                    "The complete analysis exceeds the history byte cap. No partial inventory was saved; existing history was kept.");
            // Uncertainty comes from an unconfirmed close, uncertain publication or an uncertain
            // deletion, and it overrides every other state.
            bool uncertain = AnalysisCloseUnconfirmedException.IsPresent(captureFailure) ||
                PublicationUncertain(captureFailure) || ContainsUncertainDeletion(captureFailure);
            // The rolling name is reported when a receipt exists or the outcome is uncertain,
            // since a file may then remain under that name; with no receipt and no doubt, the
            // state is NotSaved and the name is null.
            throw new AnalysisRollingCaptureException(new AnalysisRollingCaptureOutcome(
                uncertain ? AnalysisRollingCaptureState.CompletionUnknown
                    : receipt is not null || payloadPublished ? AnalysisRollingCaptureState.SavedButCleanupUnconfirmed : AnalysisRollingCaptureState.NotSaved,
                receipt is not null || uncertain ? rollingName : null!, receipt, cataloged, removed.ToImmutable(),
                receipt is not null
                    ? "The complete history payload was published, but retention or private cleanup was not confirmed. Keep remaining files and review history before another capture."
                    : "History capture was not confirmed. Existing history and any remaining private files were kept; review them before retrying."), captureFailure);
        }).ConfigureAwait(false);
    }

    /// <summary>Evicts one reviewed history entry under the held history lock and records it in <paramref name="removed"/>;
    /// an entry whose payload is confirmed absent is recorded even when its removal then fails.</summary>
    private async Task EvictUnderHistoryLockAsync(OwnedAnalysisDeleteReview review, AnalysisPrivateFile held,
        ImmutableArray<Guid>.Builder removed, CancellationToken cancellation)
    {
        try
        {
            // Any deletion state other than Deleted, such as Kept or Uncertain, becomes an
            // IOException, so that entry is not recorded as removed.
            if ((await DeleteUnderHistoryLockAsync(review, held, cancellation).ConfigureAwait(false)).State
                != OwnedAnalysisDeletionState.Deleted)
                throw new IOException("A history retention removal was not confirmed.");
            // The entry is recorded only after deletion is confirmed.
            removed.Add(review.Entry.InventoryId);
        }
        catch (OwnedAnalysisDeletionException deletion) when (deletion.Outcome.PayloadAbsentConfirmed)
        {
            // The entry is recorded before the exception is rethrown, so the caller's removal list
            // includes a payload known to be gone, which can turn NoChange into RetentionFailed.
            removed.Add(review.Entry.InventoryId);
            throw;
        }
    }
}
