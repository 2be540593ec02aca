/*
 * Saves one prepared analysis inventory into a private rolling history store and removes the older
 * entries that the retention planner proposes to evict. SaveRollingAsync first reads the current
 * entries and takes the catalog lock. The caller's prepare delegate then writes the incoming
 * inventory to scratch, which is inspected against the expected id, size, coverage and taint
 * before retention is planned. If the planner admits it, the method checks that history has not
 * changed, publishes the inventory, reopens and re-hashes the published object, and deletes each
 * eviction under the same lock. Failures are caught rather than thrown at once, so the open
 * handles kept in RollingWork are released first and the failure is then turned into an outcome
 * state.
 */
using System.IO;
using System.Collections.Immutable;
using System.Security.Cryptography;
using LanteZo.Core.Forensic;
using LanteZo.Core.Privacy;
using LanteZo.Core.Roots;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    public async Task<AnalysisRollingCaptureOutcome> SaveRollingAsync(
        Func<Func<AnalysisPrivateDirectory>, string, Guid, long, CancellationToken, Task<AnalysisPrivateInventoryStore.DatasetWrite>> prepare,
        Func<AnalysisInventoryFormat.ContainerInspection, CancellationToken, Task<AnalysisInventoryReceipt?>> commit,
        bool coverage,
        IReadOnlyList<TaintRecord> taint,
        AnalysisRollingHistoryPolicy policy,
        IReadOnlyList<Guid>? protectedInventories = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(prepare);
        ArgumentNullException.ThrowIfNull(commit);
        var data = EnsureOpen();
        if (!data.Rolling)
            throw new InvalidOperationException("Automatic retention requires an application-prepared isolated history store.");
        // A disabled policy returns before any store access or lock, so nothing is written or
        // removed.
        if (!policy.Enabled) return new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.Disabled, null, null, false, ImmutableArray<Guid>.Empty, "Rolling history is off. Existing history was kept.");

        // The fresh id names the rolling object and is later matched against the inspected
        // container, so a mix-up with another inventory is detected.
        var incoming = Guid.NewGuid();
        var rollingName = RollingName(incoming);
        var work = new RollingWork();
        var removed = ImmutableArray.CreateBuilder<Guid>();
        AnalysisInventoryReceipt? receipt = null;
        bool cataloged = false;
        bool payloadPublished = false;
        string? publishedIdentity = null;
        Exception? captureFailure = null;
        AnalysisRollingHistoryPlan? plan = null;
        AnalysisRollingCaptureOutcome? outcome = null;
        try
        {
            // Shape validation, taking the lock and listing the entries happen in one I/O run. The
            // resulting entries array is the baseline that the later pre-publish check compares
            // against.
            AnalysisSavedEntry[] entries = await AnalysisIo.Run(_io, _devices, token =>
            {
                RequireProfile(data, token);
                using (var snapshot = new AnalysisSavedCatalog(data.Store).Read(token))
                    ValidateRollingShape(data.Store, snapshot, null, token, true, false);
                // The lock is stored in work, so the finally block hands it to cleanup even when a
                // later step throws.
                work.Writer = data.Store.OpenCatalogLock(token);
                return RollingEntries(data, null, token, true);
            }, cancellationToken).ConfigureAwait(false);
            // prepare receives the policy's byte cap, and a write that exceeds it is reported
            // further down as TooLarge.
            work.Output = await prepare(() => data.Store.BorrowDirectory(), rollingName, incoming,
                policy.MaximumBytes, cancellationToken).ConfigureAwait(false);
            AnalysisInventoryFormat.ContainerInspection prepared = await AnalysisInventoryFormat.InspectContainerAsync(work.Output.PreparedStream,
                work.Output.Verify, _io, _devices, cancellationToken).ConfigureAwait(false);
            // Id, byte count, coverage flag and the exact taint sequence must all match what this
            // call was given.
            if (prepared.Id != incoming || prepared.Bytes != work.Output.Bytes ||
                prepared.Coverage != coverage || !prepared.Taint.SequenceEqual(taint))
                throw new InvalidDataException("The complete prepared history inventory does not match its captured revision.");

            // One timestamp serves both as the planner's clock and as the incoming entry's saved
            // time, so both see the same instant.
            var now = DateTimeOffset.UtcNow;
            plan = AnalysisRollingHistoryPlanner.Plan(policy,
                entries.Select(e => new AnalysisRollingHistoryEntry(e.InventoryId, e.Bytes, e.SavedUtc)).ToArray(),
                now,
                new AnalysisRollingHistoryEntry(incoming, prepared.Bytes, now),
                protectedInventories, cancellationToken);
            // A deferred capture records an outcome and skips publication, but the finally block
            // still releases the lock and the scratch output.
            if (!plan.AdmitIncoming)
            {
                outcome = new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.Deferred, null, null, false, ImmutableArray<Guid>.Empty,
                    "History capture was deferred because the current retention limits, clock or protected entries could not be confirmed. Existing history was kept.");
            }
            else
            {
                // Every eviction is reviewed before anything is published, so a failing review
                // aborts while history is still untouched.
                var reviewed = new List<OwnedAnalysisDeleteReview>(plan.ProposedEvictions.Length);
                foreach (AnalysisHistoryEviction candidate in plan.ProposedEvictions)
                    reviewed.Add(await PrepareDeleteAsync(candidate.InventoryId, cancellationToken).ConfigureAwait(false));

                receipt = await AnalysisIo.Run(_io, _devices, token =>
                {
                    RequireProfile(data, token);
                    work.Writer.Verify();
                    // Any difference from the first listing, such as an added, removed or resized
                    // entry, aborts before publication.
                    if (!RollingEntries(data, null, token, false).AsSpan().SequenceEqual(entries))
                        throw new InvalidDataException("History changed while the incoming inventory was prepared.");
                    var published = work.Output.PublishPrepared(incoming, token);
                    // The identity is captured here so the reopened object can be compared against
                    // it.
                    publishedIdentity = work.Output.PublishedIdentity;
                    return published;
                }, cancellationToken).ConfigureAwait(false);
                AnalysisPrivateInventoryStore.DatasetWrite output = work.Output;
                // Output is cleared before its release, so the cleanup in the finally block does
                // not release it a second time.
                work.Output = null;
                await AnalysisIo.ReleaseScratchAsync(_io, _devices, output).ConfigureAwait(false);

                await AnalysisIo.Run(_io, _devices, token =>
                {
                    // The object is reopened by name, and its identity must equal the one reported
                    // at publication.
                    work.Incoming = AnalysisPrivateInventoryStore.BeginDatasetRead(data.Store.BorrowDirectory(), rollingName, token);
                    if (work.Incoming.Identity != publishedIdentity)
                        throw new InvalidDataException("The newly published history object changed before retention.");
                    return true;
                }, cancellationToken).ConfigureAwait(false);
                AnalysisInventoryFormat.ContainerInspection retainedInput = await AnalysisInventoryFormat.InspectContainerAsync(work.Incoming,
                    _io, _devices, cancellationToken).ConfigureAwait(false);
                // The hash, id and size of the published bytes must equal the prepared inspection
                // before any older entry is deleted.
                if (retainedInput.Id != incoming || retainedInput.Sha256 != prepared.Sha256 ||
                    retainedInput.Bytes != prepared.Bytes)
                    throw new InvalidDataException("The newly published complete history bytes could not be confirmed.");

                AnalysisInventoryReceipt confirmedReceipt = receipt ?? throw new InvalidOperationException("The complete history publication has no receipt.");
                foreach (OwnedAnalysisDeleteReview review in reviewed)
                {
                    await AnalysisIo.Run(_io, _devices, token =>
                    {
                        // Before each deletion the incoming object and the listing, now including
                        // rollingName, are checked again.
                        work.Incoming.Verify();
                        RollingEntries(data, rollingName, token, true);
                        return true;
                    }, cancellationToken).ConfigureAwait(false);
                    payloadPublished = true;
                    try
                    {
                        // Any state other than Removed counts as a failed retention step.
                        if ((await DeleteUnderHistoryLockAsync(review, work.Writer, cancellationToken)
                            .ConfigureAwait(false)).State != OwnedAnalysisDeleteState.Removed)
                            throw new IOException("A history retention removal was not confirmed.");
                        removed.Add(review.Entry.InventoryId);
                    }
                    catch (OwnedAnalysisDeletionException deletion) when (deletion.Outcome.PayloadAbsentConfirmed)
                    {
                        removed.Add(review.Entry.InventoryId);
                        throw;
                    }
                }
                // A final lock verification ensures the lock was held through the last deletion.
                await AnalysisIo.Run(_io, _devices, work.Writer.Verify, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { captureFailure = ex; }
        finally
        {
            // Cleanup runs on every path. A cleanup error is combined with any earlier failure
            // instead of replacing it.
            try { await AnalysisIo.ReleaseScratchAsync(_io, _devices, work).ConfigureAwait(false); }
            catch (Exception cleanup)
            {
                captureFailure = captureFailure is null ? cleanup : new AggregateException(captureFailure, cleanup);
            }
        }
        // outcome is set only on the deferred path. Otherwise a failure-free run counts as Saved.
        if (captureFailure is null)
            return outcome ?? new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.Saved, rollingName, receipt, true,
                removed.ToImmutable(), "The complete analysis was saved in rolling history. Retention affects only this private history store.");
        // TooLarge is returned only when nothing was published and the write limit is the sole
        // failure.
        if (receipt is null && IsOnlyWriteLimit(captureFailure))
            return new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.TooLarge, null, null, false, ImmutableArray<Guid>.Empty,
                "The complete analysis exceeds the history byte cap. No partial inventory was saved; existing history was kept.");
        bool uncertain = AnalysisCloseUnconfirmedException.IsPresent(captureFailure) ||
            PublicationUncertain(captureFailure) || ContainsUncertainDeletion(captureFailure);
        // Uncertain completion takes precedence. If nothing is uncertain, a receipt or a started
        // deletion gives SavedButCleanupUnconfirmed, and otherwise NotSaved. For example, a failed
        // hash check after publication has a receipt, so it reports SavedButCleanupUnconfirmed
        // with rollingName.
        throw new AnalysisRollingCaptureException(new AnalysisRollingCaptureOutcome(
            uncertain ? AnalysisRollingCaptureState.CompletionUnknown : receipt is not null || payloadPublished ? AnalysisRollingCaptureState.SavedButCleanupUnconfirmed : AnalysisRollingCaptureState.NotSaved,
            receipt is not null || uncertain ? rollingName : null, receipt, cataloged, removed.ToImmutable(),
            receipt is not null
                ? "The complete history payload was published, but retention or private cleanup was not confirmed. Keep remaining files and review history before another capture."
                : "History capture was not confirmed. Existing history and any remaining private files were kept; review them before retrying."), captureFailure);
    }

    /// <summary>
    /// Holds the scratch output, the reopened incoming object and the catalog lock, so one cleanup
    /// call in the finally block can release whichever of them is still set.
    /// </summary>
    private sealed class RollingWork
    {
        public AnalysisPrivateInventoryStore.DatasetWrite? Output;
        public PrivateScratchFile? Incoming;
        public FileLock? Writer;
    }
}
