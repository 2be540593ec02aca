/*
 * Keeps the scratch-owned work records used by the analysis store's delete, replacement, rolling
 * and recovery flows, and runs the reviews that pick one saved analysis and pin down exactly which
 * bytes it consists of. Each work record drops its files by swapping each field to null before
 * closing it, so a second close finds nothing to release. Close failures are collected and thrown
 * only after every resource has been tried. A delete review runs inside one owned request in three
 * steps. First it selects the entry, reads its metadata and opens its payload in a single worker
 * turn. Next it hashes or inspects the payload. Last it checks that the payload and the catalog
 * identity are unchanged. A replacement first takes a delete review of the previous analysis, then
 * starts preparing the new dataset as its own owned request and returns once that request reports
 * ready.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Threading;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore : IAsyncDisposable {
    /// <summary>
    /// Holds the inventory store, profile and rolling flag for one owned session. Dispose swaps the
    /// store to null, so only the first call disposes it.
    /// </summary>
    private sealed class Contents : IAnalysisScratchOwned, IDisposable {
        internal AnalysisPrivateInventoryStore? Store;
        internal Guid Profile;
        internal bool Rolling;
        public void Dispose() => Interlocked.Exchange(ref Store, null)?.Dispose();
    }

    /// <summary>
    /// Holds the files and progress flags of one deletion. Dispose closes the payload, then the
    /// metadata, then the writer, and tries every step even when an earlier one throws.
    /// </summary>
    private sealed class DeletionWork : IAnalysisScratchOwned, IDisposable {
        internal AnalysisPrivateFile? Writer;
        internal AnalysisPrivateFile? Metadata;
        internal AnalysisPrivateFile? Payload;
        internal bool InheritedWriter;
        internal bool MutationAttempted;
        internal bool NewPending;
        internal bool Restored;
        internal bool DataRemovalAttempted;
        internal bool PayloadAbsent;
        internal bool MetadataAbsent;
        internal bool MetadataRemovalRequested;
        internal bool RollbackUnconfirmed;
        internal void ClosePayload() => Close(ref Payload);
        internal void CloseMetadata() => Close(ref Metadata);
        public void Dispose() {
            List<Exception>? failures = null;
            try { Close(ref Payload); } catch (Exception exception) { (failures ??= []).Add(exception); }
            try { Close(ref Metadata); } catch (Exception exception) { (failures ??= []).Add(exception); }
            try {
                // An inherited writer belongs to another work record, so only the reference is
                // dropped and the file is left open.
                if (InheritedWriter) Writer = null; else Close(ref Writer);
            } catch (Exception exception) { (failures ??= []).Add(exception); }
            if (failures is not null) throw new AggregateException(failures);
        }
        /// <summary>
        /// The exchange lets ClosePayload or CloseMetadata run before Dispose without closing a
        /// file twice, and every close goes through the worker.
        /// </summary>
        private static void Close(ref AnalysisPrivateFile? resource) {
            AnalysisPrivateFile? owned = Interlocked.Exchange(ref resource, null);
            if (owned is not null) AnalysisIo.CloseOnWorker(owned);
        }
    }

    /// <summary>
    /// Disposes the incoming read, the output write and the writer in that order, directly on the
    /// calling thread, and gathers any failures into one AggregateException.
    /// </summary>
    private sealed class RollingWork : IAnalysisScratchOwned, IDisposable {
        internal AnalysisPrivateFile? Writer;
        internal AnalysisPrivateInventoryStore.DatasetWrite? Output;
        internal AnalysisPrivateInventoryStore.DatasetRead? Incoming;
        public void Dispose() {
            List<Exception>? failures = null;
            try { Interlocked.Exchange(ref Incoming, null)?.Dispose(); } catch (Exception exception) { (failures ??= []).Add(exception); }
            try { Interlocked.Exchange(ref Output, null)?.Dispose(); } catch (Exception exception) { (failures ??= []).Add(exception); }
            try { Interlocked.Exchange(ref Writer, null)?.Dispose(); } catch (Exception exception) { (failures ??= []).Add(exception); }
            if (failures is not null) throw new AggregateException(failures);
        }
    }

    /// <summary>
    /// With one failure, the original exception is rethrown with its stack preserved. With two,
    /// both are wrapped together so neither is lost.
    /// </summary>
    private sealed class OpaqueHistoryWork : IAnalysisScratchOwned, IDisposable {
        internal AnalysisPrivateFile? Writer;
        internal AnalysisPrivateFile? Payload;
        public void Dispose() {
            Exception? failure = null;
            try { Interlocked.Exchange(ref Payload, null)?.Dispose(); }
            catch (Exception exception) { failure = exception; }
            try { Interlocked.Exchange(ref Writer, null)?.Dispose(); }
            catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    /// <summary>
    /// Holds the handles and step flags of one replacement. The Close helpers let a flow release a
    /// file as soon as it is done with it, and Dispose then skips fields that are already null.
    /// </summary>
    private sealed class ReplacementWork : IAnalysisScratchOwned, IDisposable {
        internal AnalysisPrivateFile? Writer;
        internal AnalysisPrivateFile? Metadata;
        internal AnalysisPrivateFile? Old;
        internal AnalysisPrivateFile? Incoming;
        internal AnalysisPrivateFile? Previous;
        internal AnalysisPrivateInventoryStore.DatasetWrite? Prepared;
        internal AnalysisPrivateInventoryStore.DatasetWrite? Backup;
        internal string? IncomingIdentity;
        internal string? PreviousIdentity;
        internal bool MutationAttempted;
        internal bool IncomingPublished;
        internal bool PreviousPublished;
        internal bool SwitchAttempted;
        internal bool Switched;
        internal bool NewDataClosed;
        internal bool CatalogAttempted;
        internal bool Committed;
        internal bool Cleaned;
        internal bool Restored;
        /// <summary>
        /// Generic so the private files and the dataset writes share one
        /// exchange-then-close-on-worker path.
        /// </summary>
        private static void Close<T>(ref T? source) where T : class, IDisposable {
            T? owned = Interlocked.Exchange(ref source, null);
            if (owned is not null) AnalysisIo.CloseOnWorker(owned);
        }
        internal void ClosePrepared() => Close(ref Prepared);
        internal void CloseBackup() => Close(ref Backup);
        internal void CloseOld() => Close(ref Old);
        internal void CloseIncoming() => Close(ref Incoming);
        internal void ClosePrevious() => Close(ref Previous);
        internal void CloseMetadata() => Close(ref Metadata);
        /// <summary>
        /// The order is prepared, backup, old, incoming, previous and metadata, with the writer
        /// closed last. Each close is attempted even when an earlier one throws.
        /// </summary>
        public void Dispose() {
            List<Exception>? failures = null;
            // Static, so it cannot capture locals, which is why the failure list is passed by
            // reference.
            static void Remember(ref List<Exception>? failures, Action close) {
                try { close(); } catch (Exception exception) { (failures ??= []).Add(exception); }
            }
            Remember(ref failures, ClosePrepared);
            Remember(ref failures, CloseBackup);
            Remember(ref failures, CloseOld);
            Remember(ref failures, CloseIncoming);
            Remember(ref failures, ClosePrevious);
            Remember(ref failures, CloseMetadata);
            Remember(ref failures, () => Close(ref Writer));
            if (failures is not null) throw new AggregateException(failures);
        }
    }

    /// <summary>
    /// Files has exactly three slots, and each slot is closed through CloseFile by its index.
    /// CopySource has no public close helper, so only Dispose releases it.
    /// </summary>
    private sealed class RecoveryWork : IAnalysisScratchOwned, IDisposable {
        internal AnalysisPrivateFile? Writer;
        internal readonly AnalysisPrivateFile?[] Files = new AnalysisPrivateFile?[3];
        internal AnalysisPrivateFile? Marker;
        internal AnalysisPrivateFile? CurrentMetadata;
        internal AnalysisPrivateFile? Copied;
        internal AnalysisPrivateFile? CopySource;
        internal bool MutationAttempted;
        internal bool MainConfirmed;
        internal bool IncomingCatalogConfirmed;
        internal bool CopyConfirmed;
        internal bool FinalMetadataAttempted;
        internal bool Resolved;
        private static void Close(ref AnalysisPrivateFile? file) {
            AnalysisPrivateFile? owned = Interlocked.Exchange(ref file, null);
            if (owned is not null) AnalysisIo.CloseOnWorker(owned);
        }
        internal void CloseFile(int index) => Close(ref Files[index]);
        internal void CloseCopied() => Close(ref Copied);
        internal void CloseMarker() => Close(ref Marker);
        internal void CloseCurrentMetadata() => Close(ref CurrentMetadata);
        public void Dispose() {
            List<Exception>? failures = null;
            void Remember(Action close) {
                try { close(); } catch (Exception exception) { (failures ??= []).Add(exception); }
            }
            for (int index = 0; index < Files.Length; ++index) {
                // The index is copied into a local, so each lambda closes the slot it was made
                // for.
                int currentIndex = index;
                Remember(() => CloseFile(currentIndex));
            }
            Remember(CloseCopied);
            Remember(() => Close(ref CopySource));
            Remember(CloseCurrentMetadata);
            Remember(CloseMarker);
            Remember(() => Close(ref Writer));
            if (failures is not null) throw new AggregateException(failures);
        }
    }

    /// <summary>
    /// Wraps a single file so the scratch owner can release it; each Dispose call closes the file
    /// through the worker.
    /// </summary>
    private sealed class RecoveryFileOwner(AnalysisPrivateFile file) : IAnalysisScratchOwned, IDisposable {
        public void Dispose() => AnalysisIo.CloseOnWorker(file);
    }

    /// <summary>
    /// Pairs the catalog identity with the chosen entry and any pending deletion that holds it.
    /// </summary>
    private sealed record Selected(
        Guid Catalog, AnalysisSavedEntry Entry, AnalysisPendingDeletion? Pending) {
        /// <summary>
        /// A payload is assumed present unless a pending deletion records that it is gone.
        /// </summary>
        internal bool PayloadPresent => Pending?.PayloadPresent ?? true;
        /// <summary>
        /// With no pending row, the metadata is the ordinary catalog entry. With a pending row, it
        /// is the pending-deletion file keyed by catalog, inventory id and operation id.
        /// </summary>
        internal string MetadataName => Pending is null
            ? AnalysisPrivateNames.CatalogEntry(Catalog, Entry.InventoryId)
            : AnalysisPrivateNames.PendingDeletion(
                Catalog, Entry.InventoryId, Pending.OperationId);
    }

    /// <summary>
    /// Checks the snapshot, derives the saved view from it, and passes a preparer that writes the
    /// snapshot as the replacement dataset. There is no retained source to release.
    /// </summary>
    public Task<OwnedAnalysisReplacementReview> PrepareReplacementAsync(
        Guid previousId, AnalysisSnapshot snapshot, AnalysisSavedView view,
        CancellationToken cancellation = default) {
        ArgumentNullException.ThrowIfNull(snapshot);
        AnalysisSavedView saved = AnalysisSavedCatalog.ViewForInventory(
            snapshot, view);
        return PrepareReplacementCoreAsync(previousId, saved, _device,
            (directory, name, id, token) => AnalysisInventoryFormat
                .PrepareSnapshotReplacementAsync(
                    snapshot, _io, _device, directory, name, id, token),
            null, cancellation);
    }

    /// <summary>
    /// Derives devices from the source relative to the primary device, then retains the lease. The
    /// retained lease is disposed by the core on an early failure, or later by the scope's
    /// completion.
    /// </summary>
    public async Task<OwnedAnalysisReplacementReview> PrepareReplacementAsync(
        Guid previousId, AnalysisDatasetLease source, AnalysisSavedView view,
        CancellationToken cancellation = default) {
        ArgumentNullException.ThrowIfNull(source);
        AnalysisSavedView saved = AnalysisSavedCatalog.ViewForInventory(
            source.Descriptor, view);
        AnalysisIoDevices devices = source.ReplacementDevices(_device.Primary);
        AnalysisDatasetLease retained = await source.RetainAsync(cancellation)
            .ConfigureAwait(false);
        return await PrepareReplacementCoreAsync(previousId, saved, devices,
            (directory, name, id, token) => retained.PreparePrivateReplacementAsync(
                _io, devices, directory, name, id, token), retained,
            cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Coordinates three signals: ready carries the review or a failure, decision receives the
    /// caller's choice, and completed carries the final outcome.
    /// </summary>
    private async Task<OwnedAnalysisReplacementReview> PrepareReplacementCoreAsync(
        Guid previousId, AnalysisSavedView view, AnalysisIoDevices devices,
        Func<Func<AnalysisPrivateDirectory>, string, Guid, CancellationToken,
             Task<AnalysisPrivateInventoryStore.DatasetWrite>> prepare,
        IAsyncDisposable? retainedSource, CancellationToken cancellation) {
        // Asynchronous continuations stop a caller's awaiting code from running inline on
        // whichever thread sets the result.
        var ready = new TaskCompletionSource<OwnedAnalysisReplacementReview>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var decision = new TaskCompletionSource<OwnedAnalysisReplacementReview.Decision>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var completed = new TaskCompletionSource<OwnedAnalysisReplacementOutcome>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Reads the exception of a faulted outcome so nobody has to await completed for the
        // failure to be observed.
        _ = completed.Task.ContinueWith(t => _ = t.Exception,
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
        // For the snapshot overload retainedSource is null; the null-forgiving operator only
        // silences the compiler.
        var scope = new ReplacementScope {
            prepare = prepare, cancellation = cancellation, owner = this, devices = devices, previousId = previousId,
            view = view, retainedSource = retainedSource!, ready = ready, decision = decision, completed = completed };
        try {
            // The previous analysis gets the same selection and identity checks as a delete. A
            // recovery review means pending maintenance still holds that analysis, so replacement
            // stops there.
            OwnedAnalysisDeleteReview old = await PrepareDeleteAsync(previousId, cancellation)
                .ConfigureAwait(false);
            if (old.IsRecovery) throw new InvalidOperationException(
                "Finish pending maintenance before replacing this analysis.");
            var preparation = new ReplacementPreparation { old = old, scope = scope };
            // The lifetime is the owned request that runs the preparation; the scope's completion
            // later awaits it.
            scope.lifetime = _owned.UseAsync(preparation.PrepareAsync);
        } catch {
            // Failures before or while starting the owned request dispose the retained source
            // here, since the request's completion never runs.
            if (retainedSource is not null)
                await retainedSource.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        // The completion gathers the lifetime, the store's close failure and the retained source's
        // disposal, and reports a failure before the review through ready.
        _ = scope.CompleteAsync();
        // The caller gets the review only once the preparation has signalled ready, or the failure
        // it reported through ready.
        return await ready.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Refuses any inventory that is the previous or incoming side of a pending replacement.
    /// SingleOrDefault throws if the catalog holds two rows for the id.
    /// </summary>
    private static Selected Select(Contents data, Guid inventoryId,
        CancellationToken cancellation) {
        RequireProfile(data, cancellation);
        using AnalysisCatalogSnapshot catalog = new AnalysisSavedCatalog(data.Store!)
            .Read(cancellation);
        // One overlap is legal only when this exact pending row and its
        // coordinated delete review lock the target. Any pending replacement
        // must first be finished or restored.
        if (catalog.PendingReplacements.Any(p => p.Previous.InventoryId == inventoryId
            || p.IncomingId == inventoryId)) throw new InvalidOperationException(
            "Finish or restore the pending replacement before another named-analysis operation.");
        AnalysisSavedEntry? visible = catalog.Entries.SingleOrDefault(
            e => e.InventoryId == inventoryId);
        AnalysisPendingDeletion? pending = catalog.PendingDeletions.SingleOrDefault(
            p => p.Entry.InventoryId == inventoryId);
        // An analysis already moved to a pending deletion is missing from Entries, so its stored
        // entry is used and Pending stays set. The review can then resume that deletion.
        visible ??= pending?.Entry;
        // A catalog with no identity is treated the same as a missing entry.
        if (visible is null || catalog.CatalogId is not { } id) {
            throw new FileNotFoundException(
                "The selected saved analysis is absent from this private catalog.");
        }
        return new(id, visible, pending);
    }

    // Identify and size the exact owner-private object explicitly selected by
    // the user. This never enumerates or trusts scratch for ownership.
    private static (string Identity, string MetadataDigest) ReadMetadataIdentity(
        AnalysisPrivateDirectory directory, string name) {
        // The worker close releases the file even when the identity read throws.
        AnalysisPrivateFile file = directory.OpenRead(name);
        using var close = new AnalysisWorkerClose(file);
        return MetadataIdentity(file);
    }

    /// <summary>
    /// Returns the file's identity and a lowercase hex SHA-256 of its full contents.
    /// </summary>
    private static (string Identity, string MetadataDigest) MetadataIdentity(
        AnalysisPrivateFile file) {
        // Verifying before and after the read catches a file that was swapped or changed while it
        // was being read.
        file.Verify();
        // Metadata must be 1 to 131072 bytes. This rejects an empty file and keeps the int cast
        // and the buffer small, so 131073 bytes throws.
        if (file.Stream.Length is < 1 or > 131072)
            throw new InvalidDataException(
                "The selected catalog entry exceeds its metadata limit.");
        var bytes = new byte[(int)file.Stream.Length];
        file.Stream.ReadExactly(bytes);
        file.Verify();
        return (file.Identity, Convert.ToHexStringLower(
            SHA256.HashData(bytes)));
    }

    /// <summary>
    /// Guards against the catalog being replaced between the selection and a later step, by
    /// comparing the stored identity with the one recorded at selection.
    /// </summary>
    private static void RequireCatalog(Contents data, Guid catalog,
        CancellationToken cancellation) {
        RequireProfile(data, cancellation);
        if (new AnalysisSavedCatalog(data.Store!).ReadIdentity(cancellation) != catalog)
            throw new InvalidDataException("The private catalog identity changed. Review the current analysis again.");
    }

    public Task<OwnedAnalysisDeleteReview> PrepareDeleteAsync(
        Guid inventoryId, CancellationToken cancellation = default)
        => PrepareDeleteCoreAsync(inventoryId, cancellation, false);

    /// <summary>
    /// The opaque flag picks plain byte hashing over container inspection. Otherwise the selection
    /// and checks are the same.
    /// </summary>
    private Task<OwnedAnalysisDeleteReview> PrepareDeleteCoreAsync(
        Guid inventoryId, CancellationToken cancellation, bool opaque) {
        // Guid.Empty is rejected before any owned work starts.
        if (inventoryId == Guid.Empty)
            throw new ArgumentException("A generated inventory identity is required.", nameof(inventoryId));
        return _owned.UseAsync<OwnedAnalysisDeleteReview>(async data => {
            // Declared outside the worker turn so the finally block can close the payload whatever
            // step fails.
            AnalysisPrivateFile? payload = null;
            try {
                // The exact selected metadata and payload are identified under one worker turn.
                var (selected, metadata) = await AnalysisIo.Run(_io, _device, token => {
                    Selected selected = Select(data, inventoryId, token);
                    using var directory = data.Store!.BorrowDirectory();
                    var metadata = ReadMetadataIdentity(directory, selected.MetadataName);
                    // When a pending deletion records the payload as removed, nothing is opened,
                    // and the payload identity and hash stay empty strings.
                    payload = selected.PayloadPresent ? directory.OpenRead(selected.Entry.Name) : null;
                    return (selected, metadata);
                }, cancellation).ConfigureAwait(false);
                string payloadIdentity = "", payloadSha = "";
                AnalysisInventoryFormat.ContainerInspection? inspection = null;
                long? opaqueBytes = null;
                if (payload is not null) {
                    // The identity is read on the worker, in the same way as the other file
                    // operations.
                    payloadIdentity = await AnalysisIo.Run(_io, _device, _ => payload.Identity, cancellation).ConfigureAwait(false);
                    // Opaque history bytes are hashed as they are. A named analysis is inspected as
                    // a whole container, which must match its catalog entry.
                    if (opaque) {
                        var bytes = await InspectOpaqueBytesAsync(payload.Stream, payload.Verify, cancellation).ConfigureAwait(false);
                        opaqueBytes = bytes.Bytes; payloadSha = bytes.Sha256;
                    } else {
                        inspection = await AnalysisInventoryFormat.InspectContainerAsync(payload.Stream, payload.Verify, _io, _device,
                            cancellation).ConfigureAwait(false);
                        // The inspected container must match its catalog entry in id, byte count,
                        // coverage and taint.
                        ValidateContainer(selected.Entry, inspection);
                        payloadSha = inspection.Sha256;
                    }
                }
                // The catalog must be unchanged across the unlocked inspection.
                await AnalysisIo.Run(_io, _device, token => {
                    payload?.Verify();
                    RequireCatalog(data, selected.Catalog, token);
                    return true;
                }, cancellation).ConfigureAwait(false);
                // Guid.Empty stands for no pending operation, and both the metadata digest and the
                // payload hash go into the review.
                return new OwnedAnalysisDeleteReview(this, selected.Catalog, selected.Entry,
                    selected.Pending?.OperationId ?? Guid.Empty, selected.PayloadPresent, metadata.Identity,
                    metadata.MetadataDigest, payloadIdentity, payloadSha, inspection, opaqueBytes);
            } finally {
                // CancellationToken.None lets a cancelled review still close the payload on the
                // worker.
                if (payload is not null)
                    await AnalysisIo.Run(_io, _device, _ => { payload.Dispose(); return true; }, CancellationToken.None).ConfigureAwait(false);
            }
        });
    }

    /// <summary>
    /// Any mismatch in the four fields rejects the payload, so a container renamed or swapped under
    /// an entry is never reviewed as that entry.
    /// </summary>
    private static void ValidateContainer(AnalysisSavedEntry entry,
        AnalysisInventoryFormat.ContainerInspection inspected) {
        if (inspected.Id != entry.InventoryId || inspected.Bytes != entry.Bytes
            || inspected.Coverage != entry.Coverage || inspected.Taint != entry.Taint)
            throw new InvalidDataException("The saved analysis identity or provenance does not match its private catalog.");
    }
}
