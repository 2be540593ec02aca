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
    private sealed class Contents : IAnalysisScratchOwned, IDisposable {
        internal AnalysisPrivateInventoryStore? Store;
        internal Guid Profile;
        internal bool Rolling;
        /// <summary>
        /// Exchanging with null makes repeated or concurrent Dispose calls close the store at most
        /// once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref Store, null)?.Dispose();
    }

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
        /// <summary>
        /// Closes payload, then metadata, then writer. It keeps going after a failure so every
        /// handle gets a close attempt, then throws all failures together.
        /// </summary>
        public void Dispose() {
            List<Exception>? failures = null;
            try { Close(ref Payload); } catch (Exception exception) { (failures ??= []).Add(exception); }
            try { Close(ref Metadata); } catch (Exception exception) { (failures ??= []).Add(exception); }
            try {
                // An inherited writer belongs to another owner, so only the reference is dropped
                // here.
                if (InheritedWriter) Writer = null; else Close(ref Writer);
            } catch (Exception exception) { (failures ??= []).Add(exception); }
            if (failures is not null) throw new AggregateException(failures);
        }
        private static void Close(ref AnalysisPrivateFile? resource) {
            AnalysisPrivateFile? owned = Interlocked.Exchange(ref resource, null);
            if (owned is not null) AnalysisIo.CloseOnWorker(owned);
        }
    }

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

    private sealed class OpaqueHistoryWork : IAnalysisScratchOwned, IDisposable {
        internal AnalysisPrivateFile? Writer;
        internal AnalysisPrivateFile? Payload;
        public void Dispose() {
            Exception? failure = null;
            try { Interlocked.Exchange(ref Payload, null)?.Dispose(); }
            catch (Exception exception) { failure = exception; }
            try { Interlocked.Exchange(ref Writer, null)?.Dispose(); }
            catch (Exception exception) { failure = failure is null ? exception : new AggregateException(failure, exception); }
            // A single failure is rethrown with its original stack trace; two are wrapped in one
            // AggregateException.
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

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
        public void Dispose() {
            List<Exception>? failures = null;
            static void Remember(ref List<Exception>? failures, Action close) {
                try { close(); } catch (Exception exception) { (failures ??= []).Add(exception); }
            }
            // Each close is attempted even if an earlier one throws, and all failures are reported
            // together.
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
                // A C# for loop shares one index variable across iterations, so each closure needs
                // its own copy. Capturing index directly would make every deferred close see 3 and
                // run past the three-slot array.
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

    private sealed class RecoveryFileOwner(AnalysisPrivateFile file) : IAnalysisScratchOwned, IDisposable {
        public void Dispose() => AnalysisIo.CloseOnWorker(file);
    }

    private sealed record Selected(
        Guid Catalog, AnalysisSavedEntry Entry, AnalysisPendingDeletion? Pending) {
        /// <summary>
        /// Without a pending deletion the payload is taken as present; a pending row reports its
        /// own state.
        /// </summary>
        internal bool PayloadPresent => Pending?.PayloadPresent ?? true;
        /// <summary>
        /// A pending row lives under an operation-specific name, separate from the live catalog
        /// entry name.
        /// </summary>
        internal string MetadataName => Pending is null
            ? AnalysisPrivateNames.CatalogEntry(Catalog, Entry.InventoryId)
            : AnalysisPrivateNames.PendingDeletion(
                Catalog, Entry.InventoryId, Pending.OperationId);
    }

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

    public async Task<OwnedAnalysisReplacementReview> PrepareReplacementAsync(
        Guid previousId, AnalysisDatasetLease source, AnalysisSavedView view,
        CancellationToken cancellation = default) {
        ArgumentNullException.ThrowIfNull(source);
        AnalysisSavedView saved = AnalysisSavedCatalog.ViewForInventory(
            source.Descriptor, view);
        AnalysisIoDevices devices = source.ReplacementDevices(_device.Primary);
        // The core releases the retained lease on failure or when its request ends, unless
        // declined cleanup was queued.
        AnalysisDatasetLease retained = await source.RetainAsync(cancellation)
            .ConfigureAwait(false);
        return await PrepareReplacementCoreAsync(previousId, saved, devices,
            (directory, name, id, token) => retained.PreparePrivateReplacementAsync(
                _io, devices, directory, name, id, token), retained,
            cancellation).ConfigureAwait(false);
    }

    private async Task<OwnedAnalysisReplacementReview> PrepareReplacementCoreAsync(
        Guid previousId, AnalysisSavedView view, AnalysisIoDevices devices,
        Func<Func<AnalysisPrivateDirectory>, string, Guid, CancellationToken,
             Task<AnalysisPrivateInventoryStore.DatasetWrite>> prepare,
        IAsyncDisposable? retainedSource, CancellationToken cancellation) {
        // Continuations run asynchronously, so setting any of these results never runs awaiting
        // code inline on the thread that sets it.
        var ready = new TaskCompletionSource<OwnedAnalysisReplacementReview>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var decision = new TaskCompletionSource<OwnedAnalysisReplacementReview.Decision>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var completed = new TaskCompletionSource<OwnedAnalysisReplacementOutcome>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Reading Exception on a faulted completion marks it observed, so a fault nobody awaits
        // does not surface as an unobserved task exception.
        _ = completed.Task.ContinueWith(t => _ = t.Exception,
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted,
            TaskScheduler.Default);
        Task? completedOperation = null;
        Task lifetime;
        try {
            OwnedAnalysisDeleteReview old = await PrepareDeleteAsync(previousId, cancellation)
                .ConfigureAwait(false);
            // A recovery review means pending maintenance, and replacement refuses to start on top
            // of it.
            if (old.IsRecovery) throw new InvalidOperationException(
                "Finish pending maintenance before replacing this analysis.");
            lifetime = _owned.UseAsync<OwnedAnalysisReplacementOutcome>(async data => {
                RequireProfile(data, cancellation);
                var scratch = new AnalysisScratchScope();
                bool completionQueued = false;
                try {
                    // Write the owner-private form to the volume that will
                    // receive it, then validate the edited live-view fingerprint.
                    Guid incomingId = Guid.NewGuid();
                    var (preparedOwned, quota) = await AnalysisPrivateInventoryStore
                        .CreateProfileQuotaAsync(
                            cancellation => prepare(
                                () => data.Store!.PrepareOwnCatalogUpdate(out _, cancellation),
                                "replacement.{0:N}.inv", incomingId, cancellation),
                            devices, cancellation).ConfigureAwait(false);
                    AnalysisPrivateInventoryStore.DatasetWrite prepared = preparedOwned;
                    using (prepared) using (quota) {
                        var (incomingIdentity, _) = await prepared.OpenPublishedVerifiedAsync(
                            true, false, _io, false, cancellation).ConfigureAwait(false);
                        // Proves only that the prepared output opens as published and verified;
                        // the handle itself is not kept.
                        incomingIdentity.Dispose();
                        using var catalog = new AnalysisSavedCatalog(data.Store!);
                        var review = catalog.PrepareReplacement(
                            previousId, incomingId, prepared.Identity, prepared.Bytes,
                            prepared.Digest, prepared.PayloadMaximum,
                            view, old.CatalogIdentity, cancellation);
                        // Checked after preparing, so a change to the old entry during the write
                        // still aborts the replacement.
                        if (await old.DeleteIsStaleAsync(data, review.Old.Entry, cancellation)
                                .ConfigureAwait(false))
                            throw new InvalidOperationException(
                                "Replacing the selected analysis changed outside this app.");
                        var owner = new OwnedAnalysisReplacementReview(review, decision);
                        ready.SetResult(owner);
                        // Blocks this owned request until the UI decides. A null version means the
                        // user declined.
                        var version = await decision.Task.ConfigureAwait(false);
                        // A worker may finish catalog switching after the UI
                        // cancels, closes, or loses its host. Never observe that
                        // possibly authoritative completion synchronously here.
                        cancellation = CancellationToken.None;
                        if (!version.HasValue) {
                            completionQueued = true;
                            EnqueueDeclinedReplacementCleanup(review, completed);
                        } else if (version.Value != review.Version)
                            throw new InvalidOperationException("This replacement review was replaced before it could apply.");
                        else {
                            var pending = new TaskCompletionSource<(bool Running, Task<bool> Result, Task Completed)>(
                                TaskCreationOptions.RunContinuationsAsynchronously);
                            // State values: 0 is unclaimed, 1 is claimed by the explicit apply
                            // path, 2 means the store is attached, 3 means the transaction is
                            // about to run, and 4 means the completion continuation claimed it.
                            // Only the first compare-exchange from 0 wins.
                            var state = 0;
                            Task<bool> cancelDeclined() => FinishUnclaimedResultTransactionAsync(
                                    data, review, cancellation);
                            async Task afterDecisionCancellation() {
                                var current = await pending.Task.ConfigureAwait(false);
                                if (current.Running) await current.Completed.ConfigureAwait(false);
                                // State 3 means the explicit path passed its cancellation check
                                // and owns the outcome, so there is nothing left to decline.
                                if (Volatile.Read(ref state) == 3) return;
                                if (!await cancelDeclined().ConfigureAwait(false))
                                    throw new InvalidOperationException("A newer saved-analysis version appeared before this operation could finish.");
                            }
                            completedOperation = completed.Task.ContinueWith(
                                async _ => {
                                    // Claim the decision synchronously so the
                                    // declined cancellation path cannot also race the
                                    // explicit replacement decision below.
                                    if (Interlocked.CompareExchange(ref state, 4, 0) != 0) {
                                        // Another path already claimed the decision, so this
                                        // reports that nothing ran here and leaves the outcome to
                                        // the claimant.
                                        pending.SetResult((false, Task.FromResult(false), Task.CompletedTask));
                                        return;
                                    }
                                    var run = review.FinishAsync(cancellation);
                                    pending.SetResult((true, run, FinishOwnedReplacementSourceAsync(run, data)));
                                }, cancellation, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
                            using (cancellation.Register(() => {
                                // Completed remains installed, so a transaction
                                // that finished before cancellation cannot be
                                // reported as declined. A concurrently running
                                // transaction is reconciled by the continuation.
                                _ = afterDecisionCancellation();
                            })) {
                                // Proceeds only while no other path has claimed the decision.
                                if (Interlocked.CompareExchange(ref state, 1, 0) == 0) {
                                    // Keep the prepared row in the same authoritative
                                    // request as its transaction.
                                    using var store = new AnalysisPrivateInventoryStore(
                                        devices, devices.PrivateScratch);
                                    review.ExistingStore = store;
                                    // Between states 2 and 3 the transaction has not started, so
                                    // the cancellation path may still finish it as declined. Once
                                    // 3 is stored it may not.
                                    Interlocked.Exchange(ref state, 2);
                                    cancellation.ThrowIfCancellationRequested();
                                    Interlocked.Exchange(ref state, 3);
                                    // The transaction result becomes the value this owned request
                                    // returns at its end.
                                    completed.TrySetResult(new(await review.FinishAsync().ConfigureAwait(false),
                                        Task.CompletedTask));
                                }
                            }
                            await FinishOwnedReplacementSourceAsync(afterDecisionCancellation(), data)
                                .ConfigureAwait(false);
                        }
                        return await completed.Task.ConfigureAwait(false);
                    }
                } catch (Exception exception) {
                    // Once ready has succeeded, the caller already holds the review. Later
                    // failures reach it only through the lifetime task.
                    if (!ready.Task.IsCompletedSuccessfully) ready.TrySetException(exception);
                    throw;
                } finally {
                    scratch.Dispose();
                    // When declined cleanup has been queued, this scope leaves the retained source
                    // undisposed.
                    if (retainedSource is not null && !completionQueued)
                        await retainedSource.DisposeAsync().ConfigureAwait(false);
                }
            });
        } catch {
            // Failures before or while starting the owned request dispose the retained source
            // here, since the request's own finally may never have run.
            if (retainedSource is not null)
                await retainedSource.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        // Observers are attached before awaiting ready, so faults raised after the review is
        // handed out are still observed.
        ObserveLifetime();
        return await ready.Task.ConfigureAwait(false);

        void ObserveLifetime() {
            // The combined lifetime covers both the owned request and the transaction outcome, so
            // a fault in either reaches the continuations below.
            lifetime = Task.WhenAll(lifetime, completed.Task);
            _ = lifetime.ContinueWith(
                // Observe the combined owner when callers deliberately keep
                // only the public preparation task, such as cancellation races.
                t => _ = t.Exception,
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
            // Also observe failures which occur after the public review has
            // already completed; otherwise the saved operation/removal result is
            // unobserved until finalization.
            _ = lifetime.ContinueWith(
                t => _ = ready.Task.Exception,
                CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);
        }
    }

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
        // SingleOrDefault throws if two entries share this inventory id, so duplicate rows fail
        // selection rather than picking one.
        AnalysisSavedEntry? visible = catalog.Entries.SingleOrDefault(
            e => e.InventoryId == inventoryId);
        AnalysisPendingDeletion? pending = catalog.PendingDeletions.SingleOrDefault(
            p => p.Entry.InventoryId == inventoryId);
        // An entry hidden behind a pending deletion is still selectable through its pending row.
        visible ??= pending?.Entry;
        // A catalog without an id is treated the same as a missing entry.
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
        AnalysisPrivateFile file = directory.OpenRead(name);
        using var close = new AnalysisWorkerClose(file);
        return MetadataIdentity(file);
    }

    private static (string Identity, string MetadataDigest) MetadataIdentity(
        AnalysisPrivateFile file) {
        // Verify runs before and after the read, so a digest is returned only when both checks
        // pass around the same bytes.
        file.Verify();
        // Metadata must be 1 to 131072 bytes, so empty objects are rejected too. The upper bound
        // keeps the int cast and the single buffer allocation bounded.
        if (file.Stream.Length is < 1 or > 131072)
            throw new InvalidDataException(
                "The selected catalog entry exceeds its metadata limit.");
        var bytes = new byte[(int)file.Stream.Length];
        file.Stream.ReadExactly(bytes);
        file.Verify();
        // Lowercase hex SHA-256 is always 64 characters, so digests compare with ordinal equality.
        return (file.Identity, Convert.ToHexStringLower(
            SHA256.HashData(bytes)));
    }

    private static void RequireCatalog(Contents data, Guid catalog,
        CancellationToken cancellation) {
        RequireProfile(data, cancellation);
        if (new AnalysisSavedCatalog(data.Store!).ReadIdentity(cancellation) != catalog)
            throw new InvalidDataException("The private catalog identity changed. Review the current analysis again.");
    }

    public Task<OwnedAnalysisDeleteReview> PrepareDeleteAsync(
        Guid inventoryId, CancellationToken cancellation = default)
        => PrepareDeleteCoreAsync(inventoryId, cancellation, false);

    private Task<OwnedAnalysisDeleteReview> PrepareDeleteCoreAsync(
        Guid inventoryId, CancellationToken cancellation, bool opaque) {
        // Guid.Empty is rejected before the owned request starts.
        if (inventoryId == Guid.Empty)
            throw new ArgumentException("A generated inventory identity is required.", nameof(inventoryId));
        return _owned.UseAsync<OwnedAnalysisDeleteReview>(async data => {
            RequireProfile(data, cancellation);
            Selected selected = Select(data, inventoryId, cancellation);
            // A row already pending deletion is finished instead of transitioned. Opaque handling
            // applies only to entries that are not AI-eligible.
            if (selected.Pending is not null) return AnalysisInventoryFormat.FinishPendingDeletion(
                data.Store!, selected.Catalog, selected.Entry,
                opaque: opaque && !selected.Entry.AiEligible,
                cancellation: cancellation);
            var scratch = new AnalysisScratchScope();
            // Retain the exact selected metadata after this shared request.
            (string Identity, string MetadataDigest) retainedIdentity;
            // The directory is opened only to read the reviewed metadata. It is closed before the
            // writer below is created.
            using (var directory = data.Store!.OpenForCatalogWrite(out _, cancellation))
                retainedIdentity = ReadMetadataIdentity(
                directory, AnalysisPrivateNames.CatalogEntry(
                    selected.Catalog, inventoryId));
            var identityScope = scratch.Register(new AnalysisStaleIdentityScope(
                data.Store, selected.Catalog, inventoryId, selected.Entry));
            string file = selected.PayloadPresent
                ? AnalysisPrivateNames.EntryPayload(inventoryId)
                : AnalysisPrivateNames.PendingDeletion(selected.Catalog, inventoryId,
                    selected.Pending!.OperationId);
            string recovery = AnalysisPrivateNames.EntryPayload(inventoryId);
            AnalysisPrivateFile? retained = null;
            // Own a writer before opening either member's share. A scratch
            // failure here must not orphan or reopen the retained preview.
            AnalysisPrivateWriter writer = data.Store.PrepareOwnCatalogUpdate(
                out DetachedAnalysisQuota quota, cancellation);
            try {
                bool pendingPayloadPresent = selected.Pending?.PayloadPresent ?? true;
                // Inventory identifiers already fit the fixed scratch grammar.
                // Recovery removal is an idempotent, name-specific cleanup only
                // when a payload is actually planned for deletion.
                if (pendingPayloadPresent)
                    scratch.Add(recovery);
                // Null when no payload is planned for deletion. Otherwise the first reservation
                // uses the snapshot limit only when coverage is at or above NoEventLimit and the
                // payload is available, and the per-process temporary limit in every other case.
                // If that yields null, the per-profile temporary limit is tried.
                DetachedAnalysisQuota? backup = pendingPayloadPresent
                    ? quota.ReserveCounted(selected.Entry.Bytes,
                        selected.Entry.Coverage >= AnalysisCoverage.NoEventLimit
                        && selected.Entry.PayloadAvailable
                        ? AnalysisDatasetQuotaLimits.Snapshot
                        : AnalysisDatasetQuotaLimits.TemporaryProcessBytes)
                      ?? quota.ReserveCounted(selected.Entry.Bytes,
                          AnalysisDatasetQuotaLimits.TemporaryProfileBytes)
                    : null;
                // The metadata backup is an exact fixed-size object, so it is
                // bounded to one catalog object rather than the selected
                // payload. Reserve it atomically with the payload backup above.
                DetachedAnalysisQuota? metadataBackup = quota.ReserveCounted(
                    AnalysisPrivateStorage.MaximumMetadataBytes);
                AnalysisPrivateFile? payload = null;
                AnalysisPrivateFile? metadata = null;
                try {
                    // Validate the user's selected share through its already
                    // trusted capability, after the one writer above exists,
                    // but before the real payload transition below opens the
                    // preview or a second live writer.
                    var (_, currentDigest) = MetadataIdentity(writer.Output);
                    // Compares the live writer's metadata against the digest taken at review time.
                    // Any byte difference aborts before the payload or metadata is opened for
                    // deletion.
                    if (!string.Equals(currentDigest, retainedIdentity.MetadataDigest,
                            StringComparison.Ordinal))
                        throw new InvalidDataException(
                            "The selected catalog entry changed since it was reviewed.");
                    // When the payload was already resolved by recovery, only
                    // the fixed metadata object remains to transition.
                    payload = selected.PayloadPresent
                        ? data.Store.OpenPayloadForDeletion(inventoryId)
                        : null;
                    metadata = data.Store.OpenCatalogEntryForDeletion(
                        selected.Catalog, inventoryId);
                    AnalysisPrivateFile? backupFile = pendingPayloadPresent
                        ? data.Store.CreateScratch(true, quota.Create(backup!))
                        : null;
                    // A metadata backup is always created, even when no payload backup is.
                    AnalysisPrivateFile backupMetadata = data.Store.CreateScratch(
                        true, quota.Create(metadataBackup));
                    using (backup)
                    using (metadataBackup) {
                    AnalysisSavedEntry transitioning = AnalysisPendingDeletion
                        .MarkTransitioning(selected.Entry);
                    // If the selected entry belongs to recovery's reviewed set,
                    // writing this representative row rebinds the epoch to the
                    // unchanged remaining set.
                    AnalysisPendingDeletion.TransitionAuthority? expected = selected
                        .Pending is null
                            ? null
                            : AnalysisPendingDeletion.Authority(
                                selected.Catalog, selected.Pending.OperationId,
                                new[] { selected.Pending.Entry }, transitioning);
                    // Recovery has marked an unmapped payload absent.
                    // Reserve its marker component before writing so a
                    // proven full profile cannot leave the epoch half-
                    // changed; failed user actions below leave it pending.
                    bool payloadAllowance = !pendingPayloadPresent
                        && !opaque && selected.Entry.AiEligible;
                    // One unit is reserved only for an AI-eligible, non-opaque entry whose payload
                    // recovery already marked absent. It is always forgiven in the finally,
                    // whether or not the transition succeeded.
                    if (payloadAllowance) quota.Reserve(1);
                    try {
                        Guid operationId = Guid.NewGuid();
                        var transition = AnalysisInventoryFormat
                            .TransitionPendingDeletion(
                                writer, backupFile, backupMetadata, payload,
                                metadata, recovery, selected.Catalog, operationId,
                                selected.Entry, transitioning, expected, backup,
                                metadataBackup, scratch, cancellation);
                        if (payloadAllowance) transition.BackupForwardOperating();
                    } finally {
                        if (payloadAllowance) quota.ForgiveReservation(true);
                    }
                    var deletionScope = scratch.Register(new AnalysisMaintenanceBindingScope(
                        data.Store.Devices, data.Store.Profile));
                    var deletion = new DeletionWork {
                        Writer = writer,
                        Metadata = metadata,
                        Payload = payload,
                        NewPending = true,
                    };
                    var result = scratch.Register(new AnalysisOwnedDeleteReview(
                        deletion, deletionScope,
                        AnalysisPendingDeletion.AddUsingReviewedMetadataEpoch(
                            selected.Catalog, selected.Entry, transitioning,
                            retainedIdentity.MetadataDigest),
                        cancellation));
                    // Ownership of the writer, metadata and payload has moved into deletion.
                    // Clearing the locals keeps the catch blocks below from disposing them.
                    writer = null!;
                    metadata = null!;
                    payload = null;
                    return result;
                    }
                } catch {
                    // Releases only the files opened in this block; the outer catch then disposes
                    // the writer.
                    payload?.Dispose(); metadata?.Dispose(); throw;
                }
                // CA2000 presumes the explicitly disposable locals could
                // remain live; writer ownership has moved into deletion.
                #pragma warning disable CA2000
            } catch { writer.Dispose(); throw; }
            #pragma warning restore CA2000
        });
    }

    private static void ValidateContainer(AnalysisSavedEntry entry,
        AnalysisInventoryFormat.ContainerInspection inspected) {
        // Id, byte count, coverage and taint must all match the catalog entry; any difference
        // fails.
        if (inspected.Id != entry.InventoryId || inspected.Bytes != entry.Bytes
            || inspected.Coverage != entry.Coverage || inspected.Taint != entry.Taint)
            throw new InvalidDataException("The saved analysis identity or provenance does not match its private catalog.");
    }
}
