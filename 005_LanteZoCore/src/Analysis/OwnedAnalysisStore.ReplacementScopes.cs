/*
 * Replaces a saved analysis with a newly prepared inventory in two phases. First, preparation
 * writes the new inventory to a scratch name, inspects it and rechecks that the saved entry and
 * its file have not changed. It then publishes a review and waits for the caller's decision, which
 * either discards the prepared data or runs the replacement. A scope object shares the completion
 * sources and the remembered outcome between these steps. Its completion step merges lifetime,
 * close and disposal failures into one error that faults both the review and the completion tasks.
 */
using System.Buffers.Binary;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LanteZo.Core.Threading;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    /// <summary>
    /// Shared state for one replacement. ready carries the review, decision carries the caller's
    /// choice, and completed carries the final result; lifetime is the task whose outcome
    /// CompleteAsync reports.
    /// </summary>
    private sealed class ReplacementScope
    {
        public Func<Func<AnalysisPrivateDirectory>, string, Guid, CancellationToken, Task<AnalysisPrivateInventoryStore.DatasetWrite>> prepare;
        public CancellationToken cancellation;
        public OwnedAnalysisStore owner;
        public AnalysisIoDevices devices;
        public Guid previousId;
        public AnalysisSavedView view;
        public IAsyncDisposable retainedSource;
        public TaskCompletionSource<OwnedAnalysisReplacementReview> ready;
        public TaskCompletionSource<OwnedAnalysisReplacementReview.Decision> decision;
        public TaskCompletionSource<OwnedAnalysisReplacementOutcome> completed;
        public OwnedAnalysisReplacementOutcome completedOperation;
        public Task<OwnedAnalysisReplacementOutcome> lifetime;

        /// <summary>
        /// Awaits lifetime first, then adds any owner close failure and any failure from disposing
        /// the retained source. Each later failure is wrapped with the earlier one in an
        /// AggregateException, so none is lost.
        /// </summary>
        internal async Task CompleteAsync()
        {
            OwnedAnalysisReplacementOutcome outcome = null;
            Exception failure = null;
            try { outcome = await lifetime.ConfigureAwait(false); } catch (Exception error) { failure = error; }
            Exception close = owner._owned.CloseFailure;
            if (close is not null) failure = failure is null ? close : new AggregateException(failure, close);
            if (retainedSource is not null)
            {
                try { await retainedSource.DisposeAsync().ConfigureAwait(false); }
                catch (Exception error) { failure = failure is null ? error : new AggregateException(failure, error); }
            }
            if (failure is not null)
            {
                // The failure is rewritten as an Uncertain replacement error only when three
                // things hold: a review was already published, an outcome was remembered, and the
                // failure includes an unconfirmed close. The detail text depends on whether that
                // outcome has a Receipt.
                if (ready.Task.IsCompletedSuccessfully && completedOperation is OwnedAnalysisReplacementOutcome operation
                    && AnalysisCloseUnconfirmedException.IsPresent(failure))
                {
                    failure = new OwnedAnalysisReplacementException(operation with
                    {
                        State = OwnedAnalysisReplacementState.Uncertain,
                        Detail = operation.Receipt is null
                            ? "Private replacement cleanup could not be confirmed. Keep remaining files and inspect the saved name before retrying."
                            : "The new named analysis was saved, but private cleanup could not be confirmed. Keep these observations and inspect the saved name before retrying.",
                    }, failure);
                }
                // Uses TrySet because ready may already hold a review; in that case only completed
                // is faulted.
                ready.TrySetException(failure);
                completed.TrySetException(failure);
            }
            else completed.TrySetResult(outcome);
        }

        /// <summary>
        /// Records the outcome so that CompleteAsync can attach it to a later close failure.
        /// </summary>
        internal OwnedAnalysisReplacementOutcome Remember(OwnedAnalysisReplacementOutcome result)
        {
            completedOperation = result;
            return result;
        }
    }

    private sealed class ReplacementPreparation
    {
        public OwnedAnalysisDeleteReview old;
        public ReplacementScope scope;

        /// <summary>
        /// Either returns the cancelled or executed outcome or rethrows the first failure. In both
        /// cases any scratch writer still owned here is released first.
        /// </summary>
        internal async Task<OwnedAnalysisReplacementOutcome> PrepareAsync(Contents data)
        {
            var lease = new ReplacementLease { preparation = this, data = data };
            AnalysisPrivateInventoryStore.DatasetWrite writer = null;
            Exception failure = null;
            OwnedAnalysisReplacementOutcome result = null;
            try
            {
                lease.incoming = Guid.NewGuid();
                var replacementNonce = Guid.NewGuid();
                string temporary = AnalysisPrivateNames.ReplacementIncoming(lease.incoming, replacementNonce);
                writer = await scope.prepare(lease.data.Store.BorrowDirectory, temporary, lease.incoming, scope.cancellation).ConfigureAwait(false);
                var inspected = await AnalysisInventoryFormat.InspectContainerAsync(writer.PreparedStream, writer.Verify, scope.owner._io, scope.devices, scope.cancellation).ConfigureAwait(false);
                lease.inspected = inspected;
                // The inspected container must carry the id just generated and the same byte count
                // the writer reports. Otherwise the prepared data is rejected.
                if (inspected.Id != lease.incoming || inspected.Bytes != writer.Bytes)
                    throw new InvalidDataException("The prepared inventory does not match its complete encoded bytes.");
                // The validator delegate is created once and kept on the lease, and the validation
                // runs through the IO devices.
                await AnalysisIo.Run(scope.owner._io, scope.devices, lease.validator ??= lease.Validate, scope.cancellation).ConfigureAwait(false);
                scope.cancellation.ThrowIfCancellationRequested();
                var details = new OwnedAnalysisInventoryDetails(
                    scope.owner.ProfileId, old.CatalogId, old.Entry, old.Entry.Bytes, old.Inspection.Started,
                    old.Inspection.Observed, AnalysisPrivacy.Imported(old.Entry.Taint), old.PayloadSha256,
                    old.Inspection.Records);
                var prepared = new OwnedAnalysisPreparedInventory(
                    lease.incoming, lease.inspected.Bytes, lease.inspected.Coverage, lease.inspected.Taint,
                    lease.inspected.Started, lease.inspected.Observed, lease.inspected.Sha256);
                // Publishes the review before awaiting the decision, because the review holds the
                // decision source that unblocks the next line.
                scope.ready.TrySetResult(new OwnedAnalysisReplacementReview(
                    scope.owner, details, prepared, scope.decision, scope.completed.Task));
                var decision = await scope.decision.Task.ConfigureAwait(false);
                if (!decision.Replace)
                {
                    result = scope.Remember(new OwnedAnalysisReplacementOutcome(
                        OwnedAnalysisReplacementState.Cancelled, scope.previousId, lease.incoming,
                        old.Entry.Name, null, null, "The existing saved analysis was kept. The prepared inventory was discarded."));
                }
                else
                {
                    // Hands the writer to ExecuteReplacementAsync. Clearing the local keeps the
                    // scratch release below from touching a writer it no longer owns.
                    var stored = writer;
                    writer = null;
                    try { result = scope.Remember(await scope.owner.ExecuteReplacementAsync(lease.data, old, lease.incoming, replacementNonce, scope.view, lease.inspected, stored, scope.devices, decision.Cancellation).ConfigureAwait(false)); }
                    catch (OwnedAnalysisReplacementException error)
                    {
                        // Keeps the outcome carried by the replacement error so that CompleteAsync
                        // can mark it Uncertain if cleanup also fails.
                        scope.completedOperation = error.Outcome;
                        throw;
                    }
                }
            }
            catch (Exception error) { failure = error; }
            // Reached when the caller declined or a step failed before the handoff. Only then is
            // the prepared scratch data released.
            if (writer is not null)
            {
                await AnalysisIo.ReleaseScratchAsync(scope.owner._io, scope.devices, writer).ConfigureAwait(false);
            }
            // Rethrows after cleanup and keeps the original stack trace.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
            return result;
        }
    }

    private sealed class ReplacementLease
    {
        public Contents data;
        public ReplacementPreparation preparation;
        public Guid incoming;
        public AnalysisInventoryFormat.ContainerInspection inspected;
        public Func<CancellationToken, bool> validator;

        /// <summary>
        /// Reselects the saved entry by previousId and requires that its catalog and entry still
        /// match the reviewed ones. It also requires that the replacement file's identity still
        /// matches. It then checks the catalog budget for the incoming size, coverage and taint. It
        /// either returns true or throws.
        /// </summary>
        internal bool Validate(CancellationToken token)
        {
            var selected = Select(data, preparation.scope.previousId, token);
            if (selected.Catalog != preparation.old.CatalogId || selected.Entry != preparation.old.Entry)
                throw new InvalidDataException("The saved analysis changed during preparation. Review it again.");
            // The borrowed directory and the worker close lease both end at method exit, including
            // when a check throws.
            using var directory = data.Store.BorrowDirectory();
            var replaced = directory.OpenReplacementFile(preparation.old.Entry.Name);
            using var replacedLease = new AnalysisWorkerClose(replaced);
            if (replaced.Identity != preparation.old.PayloadIdentity)
                throw new InvalidDataException("The previous saved file changed during preparation.");
            new AnalysisSavedCatalog(data.Store).ValidateReplacementBudget(
                preparation.old.Entry, incoming, inspected.Bytes, inspected.Coverage, inspected.Taint,
                preparation.scope.view, token);
            return true;
        }
    }

    private sealed partial class DeleteReviewScope
    {
        /// <summary>
        /// Fields carried into a delete review for one inventory.
        /// </summary>
        public OwnedAnalysisStore owner;
        public bool opaque;
        public Guid inventoryId;
        public CancellationToken cancellation;
    }
}
