/*
 * Owns one private profile's analysis store and routes every operation through an
 * AnalysisOwnedDatasetIo that wraps the shared Contents (store, profile id, rolling flag).
 * Blocking file work runs through AnalysisIo.Run on the device scheduler, and most operations
 * first re-check that the on-disk profile identity still equals the one loaded at open. Deletions
 * are two-step: a review records identity, size and hash, and the confirming call re-opens the
 * file, re-checks those values, removes it, and maps each failure to an unchanged or
 * needs-recovery outcome. Rolling history stores accept only files named from generated ids and
 * are checked for shape and total size before capture. OpenAsync or a rolling open must succeed
 * before any other call, because only they construct an instance.
 */
using System.IO;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>Single owner for in-application analysis data under the active profile.</summary>
public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    /// <summary>
    /// Scheduler that queues all blocking file work; it is passed with _device to every
    /// AnalysisIo.Run call.
    /// </summary>
    private readonly DeviceIoScheduler _io;
    /// <summary>
    /// Built at open with only a primary device; SaveCopyNewAsync and the lease-based capture use
    /// its Primary.
    /// </summary>
    private readonly AnalysisIoDevices _device;
    /// <summary>
    /// Every operation reaches the store and profile only through UseAsync or RunAsync on this
    /// wrapper, and its CloseFailure is consulted after deletions and captures.
    /// </summary>
    private readonly AnalysisOwnedDatasetIo<Contents> _owned;
    /// <summary>
    /// Byte cap passed to ReadManifestOnly when reading recorded locations: 256 * 1024 = 262144
    /// bytes.
    /// </summary>
    internal const int LocationManifestBytes = 256 * 1024;

    /// <summary>
    /// The profile is checked before the name lookup, so a swapped profile fails as an identity
    /// change. The lookup is ordinal, so a name differing only in case counts as absent.
    /// </summary>
    private static void RequireComparison(Contents data, string name, CancellationToken cancellation)
    {
        RequireProfile(data, cancellation);
        if (!data.Store.ComparisonNames(cancellation).Contains(name, StringComparer.Ordinal)) throw new FileNotFoundException("The selected comparison is absent from this private profile.");
    }

    /// <summary>
    /// The borrowed directory is released when this returns, while the opened file goes to the
    /// caller, who must dispose it.
    /// </summary>
    private static AnalysisPrivateFile OpenComparison(Contents data, string name, bool maintenance)
    {
        using var directory = data.Store.BorrowDirectory();
        return maintenance ? directory.OpenMaintenance(name) : directory.OpenRead(name);
    }

    /// <summary>Prepare removal of one reviewed saved comparison: its name, native identity, size and content hash.</summary>
    public Task<OwnedAnalysisComparisonDeleteReview> PrepareComparisonDeleteAsync(string name, CancellationToken cancellation = default)
    {
        // The name is validated before the owner is entered or any scheduled I/O starts.
        AnalysisPrivateInventoryStore.ValidateComparisonName(name);
        return _owned.UseAsync<OwnedAnalysisComparisonDeleteReview>(async data =>
        {
            // The read open is tried first; on IOException it retries with the maintenance open,
            // so the review can still be prepared.
            var holder = await AnalysisIo.Run(_io, _device, token =>
            {
                RequireComparison(data, name, token);
                try { return OpenComparison(data, name, maintenance: false); }
                catch (IOException) { return OpenComparison(data, name, maintenance: true); }
            }, cancellation).ConfigureAwait(false);
            // Disposal runs on the scheduler with CancellationToken.None, so the handle is still
            // closed after the caller cancels or inspection throws.
            try
            {
                var identity = await AnalysisIo.Run(_io, _device, _ => holder.Identity, cancellation).ConfigureAwait(false);
                // The whole container is inspected, so the review carries its id, length and hash.
                var inspected = await AnalysisComparisonFormat.InspectContainerAsync(holder.Stream, holder.Verify, _io, _device, cancellation).ConfigureAwait(false);
                // The review keeps this store, the one later passed to Consume in
                // DeleteComparisonAsync.
                return new OwnedAnalysisComparisonDeleteReview(this, name, identity, inspected);
            }
            finally { await AnalysisIo.Run(_io, _device, _ => { holder.Dispose(); return true; }, CancellationToken.None).ConfigureAwait(false); }
        });
    }

    /// <summary>
    /// Removes only the exact reviewed comparison. It returns a Deleted outcome, or throws
    /// OwnedAnalysisComparisonDeletionException marked Unchanged or RecoveryRequired. A cancellation
    /// that happens before removal starts is rethrown unchanged.
    /// </summary>
    public Task<OwnedAnalysisComparisonDeletionOutcome> DeleteComparisonAsync(OwnedAnalysisComparisonDeleteReview review, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(review);
        // Consume runs before any I/O, so whatever it records about the review stays recorded even
        // if the deletion later fails.
        review.Consume(this);
        return _owned.UseAsync(async data =>
        {
            // Collects the catalog lock and payload handle as they are acquired, so the finally
            // block can release whatever was actually obtained.
            var work = new DeletionWork();
            Exception? failure = null;
            // attempted is set just before RemoveOwned and removed just after ClosePayload;
            // together with RemovalRequested they choose the outcome.
            var attempted = false;
            var removed = false;
            try
            {
                await AnalysisIo.Run(_io, _device, token =>
                {
                    // The catalog lock is taken before the name re-check and the maintenance open.
                    // If the identity or length differs from the review, it throws before anything
                    // is removed.
                    work.Writer = data.Store!.OpenCatalogLock(token);
                    RequireComparison(data, review.Name, token);
                    work.Payload = OpenComparison(data, review.Name, true);
                    if (work.Payload.Identity != review.NativeIdentity || work.Payload.Stream.Length != review.Bytes)
                        throw new InvalidDataException("The reviewed comparison object changed. Obtain a fresh review.");
                    return true;
                }, cancellation).ConfigureAwait(false);
                // The container is inspected again; the id, length and SHA-256 must all equal the
                // reviewed values.
                var current = await AnalysisComparisonFormat.InspectContainerAsync(work.Payload!.Stream, work.Payload.Verify, _io, _device, cancellation).ConfigureAwait(false);
                if (current.Id != review.ComparisonId || current.Bytes != review.Bytes || current.Sha256 != review.Sha256)
                    throw new InvalidDataException("The reviewed comparison bytes changed. Obtain a fresh review.");
                // The profile, lock and payload are verified once more right before removal.
                // Cancellation is checked last, so a cancel here leaves attempted false and the
                // outcome Unchanged.
                await AnalysisIo.Run(_io, _device, token =>
                {
                    RequireProfile(data, token);
                    work.Writer!.Verify();
                    work.Payload!.Verify();
                    token.ThrowIfCancellationRequested();
                    // attempted is set before RemoveOwned, so an exception thrown inside it counts
                    // as attempted unless the payload reports that no removal was requested.
                    attempted = true;
                    work.Payload.RemoveOwned();
                    work.ClosePayload();
                    removed = true;
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Failures are captured instead of propagated so that scratch release always runs
                // before the outcome is decided.
                failure = exception;
                // If the failure came before the payload recorded a removal request, nothing was
                // touched, so the outcome is Unchanged rather than RecoveryRequired.
                if (work.Payload is { } payload && !payload.RemovalRequested) attempted = false;
            }
            finally
            {
                // A release failure is joined with any earlier failure. A removal that completed
                // before a release failure therefore still has removed true and becomes
                // RecoveryRequired.
                try { await AnalysisIo.ReleaseScratchAsync(_io, _device, work).ConfigureAwait(false); }
                catch (Exception releaseFailure) { failure = failure is null ? releaseFailure : new AggregateException(failure, releaseFailure); }
            }
            // Deleted is reported only when both the removal steps and the scratch release
            // succeeded.
            if (failure is null)
                return new OwnedAnalysisComparisonDeletionOutcome(OwnedAnalysisDeletionState.Deleted, review.ComparisonId, review.Name, true,
                    "The saved comparison was deleted. Source files and saved analyses were not changed.");
            // Uncertain means removal began but was never confirmed, removal completed but a later
            // step failed, or a close could not be confirmed anywhere in the failure chain.
            var uncertain = attempted && !removed || removed || AnalysisCloseUnconfirmedException.IsPresent(failure);
            // Example: a cancel during InspectContainerAsync leaves attempted and removed false
            // with no close problem, so the OperationCanceledException is rethrown with its
            // original stack. If release also failed, the failure is an AggregateException, not a
            // cancellation, so an Unchanged exception is thrown instead.
            if (!uncertain && failure is OperationCanceledException) ExceptionDispatchInfo.Capture(failure).Throw();
            // Only the Unchanged message includes the failure text, passed through
            // AnalysisNames.Display with a limit argument of 400.
            throw new OwnedAnalysisComparisonDeletionException(new OwnedAnalysisComparisonDeletionOutcome(
                uncertain ? OwnedAnalysisDeletionState.RecoveryRequired : OwnedAnalysisDeletionState.Unchanged, review.ComparisonId, review.Name, removed,
                uncertain ? removed ? "The saved comparison was removed, but cleanup afterwards could not be confirmed. Inspect this private profile before retrying."
                    : "The comparison removal outcome could not be confirmed. Keep remaining files and inspect this private profile before retrying."
                    : "The saved comparison was kept; removal was not completed. " + AnalysisNames.Display(failure.Message, 400, false)), failure);
        });
    }

    /// <summary>
    /// Allowed only on a named (non-rolling) owner and saves under a fresh Guid. The directory
    /// factory re-checks the profile each time it is invoked. If the profile check after saving
    /// fails, the receipt travels inside AnalysisCatalogUpdateException, so the caller still learns
    /// that the copy was written.
    /// </summary>
    internal Task<AnalysisInventoryReceipt> SaveCopyNewAsync(AnalysisDatasetLease source, string name, AnalysisSavedView view, CancellationToken cancellation)
    {
        return _owned.UseAsync<AnalysisInventoryReceipt>(async data =>
        {
            // The null check sits inside the owner callback, so it surfaces through the returned
            // task rather than synchronously.
            ArgumentNullException.ThrowIfNull(source);
            if (data.Rolling) throw new InvalidOperationException("Named copies require a named-store owner.");
            var receipt = await source.SaveNamedAsync(name, Guid.NewGuid(), view, _device.Primary, () =>
            {
                RequireProfile(data, cancellation);
                return data.Store.BorrowDirectory();
            }, cancellation).ConfigureAwait(false);
            try
            {
                await AnalysisIo.Run<bool>(_io, _device, token =>
                {
                    RequireProfile(data, token);
                    return true;
                }, cancellation).ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                // The original failure is kept as the inner exception alongside the already-issued
                // receipt.
                throw new AnalysisCatalogUpdateException(receipt, failure);
            }
            return receipt;
        });
    }

    /// <summary>Identity of the private profile owned by this store.</summary>
    public Guid ProfileId { get; }

    /// <summary>
    /// Private, so instances exist only after OpenCoreAsync has built the store and loaded the
    /// profile.
    /// </summary>
    private OwnedAnalysisStore(Contents contents, DeviceIoScheduler io, AnalysisIoDevices device)
    {
        ProfileId = contents.Profile;
        _io = io;
        _device = device;
        _owned = new AnalysisOwnedDatasetIo<Contents>(contents, io, device);
    }

    /// <summary>Opens the named analysis store of the current profile.</summary>
    public static async Task<OwnedAnalysisStore> OpenAsync(DeviceIoScheduler io, string device, Func<AnalysisPrivateDirectory> prepareDirectory, CancellationToken cancellation = default)
        => await OpenCoreAsync(io, device, prepareDirectory, false, cancellation).ConfigureAwait(false);

    internal static Task<OwnedAnalysisStore> OpenRollingAsync(DeviceIoScheduler io, string device, Func<AnalysisPrivateDirectory> prepareDirectory, CancellationToken cancellation = default)
        => OpenCoreAsync(io, device, prepareDirectory, true, cancellation);

    internal static Task<OwnedAnalysisStore> OpenRollingReviewAsync(DeviceIoScheduler io, string device, Func<AnalysisPrivateDirectory> prepareDirectory, CancellationToken cancellation = default)
        => OpenCoreAsync(io, device, prepareDirectory, true, cancellation, true);

    /// <summary>
    /// Shared open path. rolling selects history-store rules, and reviewUnindexed lets
    /// history-named unindexed files pass the shape check.
    /// </summary>
    private static async Task<OwnedAnalysisStore> OpenCoreAsync(DeviceIoScheduler io, string device, Func<AnalysisPrivateDirectory> prepareDirectory, bool rolling, CancellationToken cancellation, bool reviewUnindexed = false)
    {
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(prepareDirectory);
        // Only a primary device is configured; the second argument is null.
        var devices = new AnalysisIoDevices(device, null);
        var data = new Contents { Rolling = rolling };
        try
        {
            // The store is built, the catalog read and, for rolling stores, the shape checked
            // before the profile is loaded or created, so a rolling store holding foreign data is
            // rejected first.
            await AnalysisIo.Run<bool>(io, devices, token =>
            {
                data.Store = new AnalysisPrivateInventoryStore(prepareDirectory(), false);
                // The catalog snapshot is disposed as soon as the shape check ends.
                using (var catalog = new AnalysisSavedCatalog(data.Store).Read(token))
                {
                    if (rolling) ValidateRollingShape(data.Store, catalog, null, token, true, reviewUnindexed);
                }
                data.Profile = new AnalysisPrivateProfileState(data.Store).LoadOrCreate(token);
                return true;
            }, cancellation).ConfigureAwait(false);
            // Cancellation is checked again after the scheduled work, so a cancel that arrives
            // during it yields no open store, and the catch below releases data.
            cancellation.ThrowIfCancellationRequested();
            return new OwnedAnalysisStore(data, io, devices);
        }
        catch
        {
            // Releases whatever Contents acquired, then rethrows the original exception unchanged.
            await AnalysisIo.ReleaseScratchAsync(io, devices, data).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Reads the current saved-analysis catalog.</summary>
    public Task<AnalysisCatalogSnapshot> ReadCatalogAsync(CancellationToken cancellation = default)
    {
        // The profile is checked first, so a catalog is never read from a swapped profile.
        return _owned.RunAsync<AnalysisCatalogSnapshot>((data, token) =>
        {
            RequireProfile(data, token);
            return new AnalysisSavedCatalog(data.Store).Read(token);
        }, cancellation);
    }

    /// <summary>
    /// Compares the stored identity with the one loaded at open; any difference throws
    /// InvalidDataException and nothing is modified.
    /// </summary>
    private static void RequireProfile(Contents data, CancellationToken cancellation)
    {
        if (new AnalysisPrivateProfileState(data.Store).ReadExisting(cancellation) != data.Profile)
            throw new InvalidDataException("The private profile identity changed. Existing data was preserved.");
    }

    /// <summary>Closes the owned store.</summary>
    public ValueTask DisposeAsync() => _owned.DisposeAsync();

    /// <summary>Removes one reviewed saved analysis.</summary>
    public Task<OwnedAnalysisDeletionOutcome> DeleteAsync(OwnedAnalysisDeleteReview review, CancellationToken cancellation = default)
        => ChangeNamedAsync(review, false, cancellation);

    /// <summary>Restores one reviewed pending saved analysis whose file is present.</summary>
    public Task<OwnedAnalysisDeletionOutcome> RestoreNamedAsync(OwnedAnalysisDeleteReview review, CancellationToken cancellation = default)
        => ChangeNamedAsync(review, true, cancellation);

    /// <summary>
    /// Same path as DeleteAsync, but passes an already-open file as held to ConfirmDeleteAsync.
    /// </summary>
    private Task<OwnedAnalysisDeletionOutcome> DeleteUnderHistoryLockAsync(OwnedAnalysisDeleteReview review, AnalysisPrivateFile held, CancellationToken cancellation)
        => ChangeNamedAsync(review, false, cancellation, held);

    /// <summary>
    /// Deletes or restores one reviewed saved analysis. The review is single-use, and a restore needs
    /// a pending deletion whose saved file is still present.
    /// </summary>
    private Task<OwnedAnalysisDeletionOutcome> ChangeNamedAsync(OwnedAnalysisDeleteReview review, bool restore,
        CancellationToken cancellation, AnalysisPrivateFile? held = null)
    {
        ArgumentNullException.ThrowIfNull(review);
        // The restore precondition is checked before Consume, so a rejected restore leaves the
        // review unspent.
        if (restore && (!review.IsRecovery || !review.PayloadPresent))
            throw new InvalidOperationException("Only a pending saved analysis whose file is present can be restored.");
        review.Consume(this);
        // Id and name are captured here so FinishDeletionAsync can still build an outcome if the
        // operation throws without one.
        return FinishDeletionAsync(review.Entry.InventoryId, review.Entry.Name,
            () => ConfirmDeleteAsync(review, restore, held, cancellation));
    }

    /// <summary>
    /// The match ignores case, so a differently cased file with the same name also blocks.
    /// </summary>
    private static void RequireAbsent(AnalysisPrivateDirectory directory, string name, CancellationToken cancellation)
    {
        if (directory.Entries(cancellation).Any(candidate => candidate.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("A saved file appeared after review. Obtain a fresh review; no replacement is permitted.");
    }

    /// <summary>
    /// Runs the operation, then consults the owner's CloseFailure whether it succeeded or not.
    /// Example: a result with PayloadAbsentConfirmed true plus a close failure is rethrown as
    /// Uncertain, with a detail starting "The reviewed private payload was removed."
    /// </summary>
    private async Task<OwnedAnalysisDeletionOutcome> FinishDeletionAsync(Guid id, string name, Func<Task<OwnedAnalysisDeletionOutcome>> operation)
    {
        OwnedAnalysisDeletionOutcome? result = null;
        Exception? failure = null;
        try { result = await operation().ConfigureAwait(false); }
        catch (Exception error) { failure = error; }
        var cleanup = _owned.CloseFailure;
        if (cleanup != null)
        {
            // The outcome comes from the result if there is one, otherwise from a thrown deletion
            // exception, otherwise a fresh Uncertain outcome that claims no removal.
            var outcome = result
                ?? (failure as OwnedAnalysisDeletionException)?.Outcome
                ?? new OwnedAnalysisDeletionOutcome(OwnedAnalysisDeletionState.Uncertain, id, name, false, (Guid?)null, "No completed removal is claimed.");
            var prefix = outcome.PayloadAbsentConfirmed
                ? "The reviewed private payload was removed. "
                : outcome.State == OwnedAnalysisDeletionState.Restored
                    ? "The private catalog entry was restored and its saved bytes were kept. "
                    : "No completed payload removal is claimed. ";
            throw new OwnedAnalysisDeletionException(
                outcome with { State = OwnedAnalysisDeletionState.Uncertain, Detail = prefix + "Private store cleanup could not be confirmed. Keep remaining files and inspect the current store before retrying." },
                failure == null ? cleanup : new AggregateException(failure, cleanup));
        }
        // Without a close failure, the operation's own exception is rethrown with its original
        // stack.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return result!;
    }

    /// <summary>
    /// Searches both aggregate inner exceptions and the InnerException chain recursively for an
    /// Uncertain deletion outcome.
    /// </summary>
    private static bool ContainsUncertainDeletion(Exception error)
    {
        if (error is OwnedAnalysisDeletionException { Outcome: { State: OwnedAnalysisDeletionState.Uncertain } }) return true;
        if (error is AggregateException aggregate && aggregate.InnerExceptions.Any(ContainsUncertainDeletion)) return true;
        return error.InnerException is { } inner && ContainsUncertainDeletion(inner);
    }

    internal static string RollingName(Guid inventory)
    {
        if (inventory == Guid.Empty) throw new ArgumentException("A generated history identity is required.");
        // The N format yields 32 lowercase hex digits, so every name is "history-" (8) + 32 +
        // ".fcdsa" (6) = 46 characters.
        return $"history-{inventory:N}.fcdsa";
    }

    internal static bool TryRollingName(string name, out Guid inventory)
    {
        inventory = Guid.Empty;
        // The final round-trip comparison rejects names that parse but are not canonical, such as
        // uppercase hex, which TryParseExact accepts but RollingName never produces.
        return name.Length == 46
               && name.StartsWith("history-", StringComparison.Ordinal)
               && name.EndsWith(".fcdsa", StringComparison.Ordinal)
               && Guid.TryParseExact(name.AsSpan(8, 32), "N".AsSpan(), out inventory)
               && inventory != Guid.Empty
               && name == RollingName(inventory);
    }

    internal Task<AnalysisRollingCaptureOutcome> CaptureRollingAsync(AnalysisRollingHistoryPolicy policy, AnalysisSnapshot snapshot, AnalysisSavedView view, IReadOnlySet<Guid> protectedInventories, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var saved = AnalysisSavedCatalog.ViewForInventory(snapshot, view);
        // Builds the new dataset from the in-memory snapshot using this store's own devices, and
        // is not wrapped in FinishRollingAsync.
        return CaptureRollingCoreAsync(policy, snapshot.Coverage, snapshot.Taint, saved, _device,
            (factory, name, id, limit, token) => AnalysisInventoryFormat.PrepareSnapshotNewAsync(snapshot, _io, _device, factory, name, id, limit, token),
            protectedInventories, cancellation);
    }

    internal async Task<AnalysisRollingCaptureOutcome> CaptureRollingAsync(AnalysisRollingHistoryPolicy policy, AnalysisDatasetLease source, AnalysisSavedView view, IReadOnlySet<Guid> protectedInventories, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(policy);
        // The policy is validated before the source is retained, so an invalid policy leaves
        // nothing to release.
        policy.Validate();
        var descriptor = source.Descriptor;
        var saved = AnalysisSavedCatalog.ViewForInventory(descriptor, view);
        var devices = source.ReplacementDevices(_device.Primary);
        // From here the retained source belongs to FinishRollingAsync, which disposes it whether
        // or not the capture succeeds.
        var retained = await source.RetainAsync(cancellation).ConfigureAwait(false);
        // observeRoot is false, so the owner's CloseFailure is not consulted for lease-based
        // captures; only disposal of the retained source can mark cleanup as failed.
        return await FinishRollingAsync(
            () => CaptureRollingCoreAsync(policy, descriptor.Coverage, descriptor.Taint, saved, devices,
                (factory, name, id, limit, token) => retained.PreparePrivateNewAsync(_io, devices, factory, name, id, limit, token),
                protectedInventories, cancellation),
            retained, false).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a capture, then collects cleanup failures from the owner (if observeRoot) and from
    /// disposing the retained source. Any cleanup failure turns the outcome into Uncertain, even
    /// when the capture itself returned a result.
    /// </summary>
    private async Task<AnalysisRollingCaptureOutcome> FinishRollingAsync(Func<Task<AnalysisRollingCaptureOutcome>> operation, IAsyncDisposable? retainedSource = null, bool observeRoot = true)
    {
        AnalysisRollingCaptureOutcome? result = null;
        Exception? failure = null;
        Exception? cleanup = null;
        try { result = await operation().ConfigureAwait(false); }
        catch (Exception error) { failure = error; }
        if (observeRoot) cleanup = _owned.CloseFailure;
        if (retainedSource != null)
        {
            try { await retainedSource.DisposeAsync().ConfigureAwait(false); }
            catch (Exception error) { cleanup = cleanup == null ? error : new AggregateException(cleanup, error); }
        }
        if (cleanup != null)
        {
            var outcome = result
                ?? (failure as AnalysisRollingCaptureException)?.Outcome
                ?? new AnalysisRollingCaptureOutcome(AnalysisRollingCaptureState.Uncertain, (string?)null, (AnalysisInventoryReceipt?)null, false, ImmutableArray<Guid>.Empty, "History capture was not confirmed.");
            // A receipt means the payload was already published, so the detail tells the caller
            // not to assume nothing was written.
            var detail = outcome.Receipt != null
                ? "The complete history payload was published, but private cleanup could not be confirmed. Keep remaining files and review history before another capture."
                : "Private history cleanup could not be confirmed. Keep remaining files and review history before another capture.";
            throw new AnalysisRollingCaptureException(
                outcome with { State = AnalysisRollingCaptureState.Uncertain, Detail = detail },
                failure == null ? cleanup : new AggregateException(failure, cleanup));
        }
        // With no cleanup failure, the capture's own exception propagates with its original stack.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return result!;
    }

    /// <summary>
    /// Checks run in order: rolling owner, profile, no pending maintenance, shape, then total size.
    /// The limit 8L &lt;&lt; 30 is 8589934592 bytes. Summing in UInt128 cannot overflow even with
    /// many entries near long.MaxValue.
    /// </summary>
    private static AnalysisSavedEntry[] RollingEntries(Contents data, string? incoming, CancellationToken cancellation, bool checkDirectory = true)
    {
        if (!data.Rolling) throw new InvalidOperationException("This owner is not an isolated history store.");
        RequireProfile(data, cancellation);
        using var catalog = new AnalysisSavedCatalog(data.Store).Read(cancellation);
        if (catalog.PendingDeletions.Length != 0 || catalog.PendingReplacements.Length != 0)
            throw new InvalidDataException("History has pending private maintenance. Fresh explicit recovery is required before automatic capture.");
        ValidateRollingShape(data.Store, catalog, incoming, cancellation, checkDirectory, false);
        if (catalog.Entries.Aggregate(UInt128.Zero, (total, row) => total + (UInt128)row.Bytes) > (UInt128)(8L << 30))
            throw new InvalidDataException("Existing history exceeds its absolute byte bound. Review it before automatic capture.");
        return catalog.Entries.ToArray();
    }

    /// <summary>
    /// Rejects catalogs whose entries or pending deletions are not named from their own inventory
    /// id, any pending replacement, more than 4096 unindexed names, and unindexed names other than
    /// allowedIncoming, unless reviewUnindexed is set and the name is a canonical history name.
    /// </summary>
    private static void ValidateRollingShape(AnalysisPrivateInventoryStore store, AnalysisCatalogSnapshot catalog, string? allowedIncoming, CancellationToken cancellation, bool checkDirectory = true, bool reviewUnindexed = false)
    {
        if (catalog.Entries.Concat(catalog.PendingDeletions.Select(pending => pending.Entry)).Any(entry => entry.Name != RollingName(entry.InventoryId))
            || catalog.PendingReplacements.Length != 0
            || catalog.UnindexedNames.Length > 4096
            || catalog.UnindexedNames.Any(unindexed => unindexed != allowedIncoming && (!reviewUnindexed || !TryRollingName(unindexed, out _))))
            throw new InvalidDataException("The history store contains non-history or unresolved inventory data. Existing files were preserved.");
        // With checkDirectory false, only the catalog is checked and the directory listing is
        // skipped.
        if (!checkDirectory) return;
        // The allowed set is ordinal, so a differently cased file in the directory counts as
        // unrelated.
        var allowed = new HashSet<string>(catalog.Entries.Select(entry => entry.Name).Concat(catalog.PendingDeletions.Select(pending => pending.Entry.Name)), StringComparer.Ordinal);
        if (allowedIncoming != null) allowed.Add(allowedIncoming);
        if (reviewUnindexed) allowed.UnionWith(catalog.UnindexedNames);
        using var directory = store.BorrowDirectory();
        // Metadata files are skipped; any other file not in the allowed set stops capture without
        // deleting anything.
        if (directory.Entries(cancellation).Any(name => !AnalysisPrivateNames.IsMetadata(name) && !allowed.Contains(name)))
            throw new InvalidDataException("The history directory contains unrelated private files. Automatic capture was stopped without removing them.");
    }

    /// <summary>
    /// True only if every leaf is a write-limit exception; an empty aggregate returns false so it
    /// is not mistaken for a pure limit hit.
    /// </summary>
    private static bool IsOnlyWriteLimit(Exception failure)
    {
        if (failure is AnalysisInventoryWriteLimitException) return true;
        return failure is AggregateException aggregate && aggregate.InnerExceptions.Count != 0 && aggregate.InnerExceptions.All(IsOnlyWriteLimit);
    }

    /// <summary>
    /// Unlike IsOnlyWriteLimit, one uncertain publication anywhere in the aggregate tree is enough.
    /// </summary>
    private static bool PublicationUncertain(Exception failure)
    {
        if (failure is AnalysisPublicationUncertainException) return true;
        return failure is AggregateException aggregate && aggregate.InnerExceptions.Any(PublicationUncertain);
    }

    /// <summary>
    /// Uses the review-mode shape check, so the name must still be among the unindexed names of the
    /// current catalog.
    /// </summary>
    private static void RequireUnindexed(Contents data, AnalysisCatalogSnapshot catalog, string name, CancellationToken cancellation)
    {
        if (!data.Rolling) throw new InvalidOperationException("An isolated history owner is required.");
        ValidateRollingShape(data.Store, catalog, null, cancellation, true, true);
        if (!catalog.UnindexedNames.Contains(name, StringComparer.Ordinal))
            throw new InvalidDataException("That copy is no longer unindexed. Refresh history before reviewing it.");
    }

    internal Task<IReadOnlyDictionary<Guid, ImmutableArray<(string, string)>>> ReadRecordedLocationsAsync(IReadOnlyCollection<AnalysisSavedEntry> entries, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Inputs above 8192 entries are rejected before the owner is entered.
        if (entries.Count > 8192) throw new ArgumentOutOfRangeException(nameof(entries));
        return _owned.RunAsync<IReadOnlyDictionary<Guid, ImmutableArray<(string, string)>>>((data, token) =>
        {
            RequireProfile(data, token);
            // Entries are best-effort: skipped ones are simply absent from the returned dictionary
            // rather than reported.
            var locations = new Dictionary<Guid, ImmutableArray<(string, string)>>();
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    using var read = AnalysisPrivateInventoryStore.BeginDatasetRead(data.Store.BorrowDirectory(), entry.Name, token);
                    // A length differing from the catalog's recorded byte count means the file
                    // changed, so it is skipped.
                    if (read.Stream.Length != entry.Bytes) continue;
                    var manifest = AnalysisInventoryFormat.ReadManifestOnly(read.Stream, LocationManifestBytes, token);
                    // The manifest must exist and carry the entry's own inventory id; otherwise no
                    // locations are recorded for that entry.
                    if (manifest != null && manifest.Id == entry.InventoryId)
                        locations[entry.InventoryId] = manifest.Roots.Select(root => (root.Label, root.DisplayLocator)).ToImmutableArray();
                }
                catch (Exception failure) when (failure is IOException or InvalidDataException or UnauthorizedAccessException)
                {
                }
            }
            return locations;
        }, cancellation);
    }
}
