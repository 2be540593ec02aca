/*
 * Keeps the automatic history of generated comparison copies within its retention policy, and
 * validates a single history copy for recovery. Capture holds one catalog lock for the whole run.
 * Within that lock it reads and validates the entries, asks the planner for evictions and prepares
 * a review for each one. It then checks that the catalog has not changed, deletes each reviewed
 * copy and finally checks that what remains matches the plan. Failures are sorted into Deferred,
 * RetentionFailed or RecoveryRequired, depending on whether deletion had begun or its outcome is
 * uncertain. The recovery reader compares a copy's container with its single catalog row before
 * returning a review.
 */
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

public sealed partial class OwnedAnalysisStore :
    IOwnedAnalysisRollingHistoryStore,
    IOwnedAnalysisRollingRecoveryReader
{
    /// <summary>
    /// Holds the catalog lock handle so that ReleaseScratchAsync in the finally block can release
    /// it, even when capture fails partway.
    /// </summary>
    private sealed class RollingWork
    {
        public AnalysisCatalogLockHandle? Writer;
    }
    /// <summary>
    /// Capture requires an isolated rolling owner. A disabled policy returns Disabled without
    /// reading or changing any history.
    /// </summary>
    async Task<AnalysisRollingCaptureOutcome> IOwnedAnalysisRollingHistoryStore.CaptureAsync(
        AnalysisRollingHistoryPolicy policy,
        IReadOnlySet<Guid> protectedInventories,
        CancellationToken cancellationToken)
        => await _owned.UseAsync(async data =>
        {
            if (!data.Rolling)
                throw new InvalidOperationException("An isolated history owner is required.");

            if (!policy.Enabled)
                return new AnalysisRollingCaptureOutcome(
                    AnalysisRollingCaptureState.Disabled,
                    null,
                    null,
                    false,
                    [],
                    "History is off. Existing history was kept.");

            var work = new RollingWork();
            var removedIds = ImmutableArray.CreateBuilder<Guid>();
            Exception? failure = null;
            // Stays false until the first deletion is about to start. This is what separates a
            // Deferred failure, where nothing was removed, from a RetentionFailed one.
            var retentionConfirmed = false;
            AnalysisRollingCaptureOutcome? outcome = null;

            try
            {
                // Takes the catalog lock once and keeps it for the whole capture. The first read
                // validates every candidate object under that lock.
                var entries = await AnalysisIo.Run(_io, _device, token =>
                {
                    RequireProfile(data, token);
                    work.Writer = data.Store.OpenCatalogLock(token);
                    return RollingEntries(data, null, token, true);
                }, cancellationToken).ConfigureAwait(false);

                // The planner receives only the id, size and save time of each entry, together
                // with the current UTC clock and the protected inventories.
                var plan = AnalysisRollingHistoryPlanner.Plan(
                    policy,
                    entries.Select(entry => new AnalysisRollingHistoryEntry(
                        entry.InventoryId,
                        entry.Bytes,
                        entry.SavedUtc)).ToArray(),
                    DateTimeOffset.UtcNow,
                    null,
                    protectedInventories,
                    cancellationToken);

                // Any plan state other than Confirmed results in Deferred, and nothing is deleted.
                if (plan.State != AnalysisRollingHistoryPlanState.Confirmed)
                {
                    outcome = new AnalysisRollingCaptureOutcome(
                        AnalysisRollingCaptureState.Deferred,
                        null,
                        null,
                        false,
                        [],
                        "Automatic history maintenance was deferred because the clock, limits or protected entries could not be confirmed. Existing history was kept.");
                }
                else
                {
                    // Browse every candidate against the held history lock.
                    // Preserve each reviewed object so removal verifies its
                    // exact reviewed bytes.
                    var reviews = new List<OwnedAnalysisDeleteReview>(
                        plan.ProposedEvictions.Length);

                    foreach (var eviction in plan.ProposedEvictions)
                        reviews.Add(await PrepareDeleteAsync(
                            eviction.InventoryId,
                            cancellationToken)
                            .ConfigureAwait(false));

                    // After all reviews are prepared, the entries are read again and must equal
                    // the first read. Any change stops the capture before a single deletion.
                    await AnalysisIo.Run(_io, _device, token =>
                    {
                        work.Writer!.Verify();

                        var current = RollingEntries(
                            data,
                            null,
                            token,
                            true);

                        if (!entries.AsSpan().SequenceEqual(current))
                            throw new InvalidDataException(
                                "History changed while retention was prepared. Existing entries were kept.");

                        return true;
                    }, cancellationToken).ConfigureAwait(false);

                    foreach (var review in reviews)
                    {
                        // Before each deletion, the lock is verified and the entries are re-read.
                        // The re-read throws if any remaining candidate is invalid or has changed.
                        await AnalysisIo.Run(_io, _device, token =>
                        {
                            work.Writer!.Verify();
                            RollingEntries(data, null, token, true);
                            return true;
                        }, cancellationToken).ConfigureAwait(false);

                        retentionConfirmed = true;

                        try
                        {
                            // The held history lock makes deletion and later
                            // dependency checks one transition. New operations
                            // need the same lock after a new root snapshot.
                            var deleted = await DeleteUnderHistoryLockAsync(
                                review,
                                work.Writer!,
                                cancellationToken).ConfigureAwait(false);

                            if (deleted.State != OwnedAnalysisDeletionState.Deleted)
                                throw new IOException(
                                    "History removal was not confirmed.");

                            // A copy's id is recorded only after its deletion is confirmed, so
                            // removedIds lists exactly the copies known to be gone.
                            removedIds.Add(review.Entry.InventoryId);
                        }
                        catch (OwnedAnalysisDeletionException exception)
                            when (exception.Outcome.PayloadAbsentConfirmed)
                        {
                            // A confirmed absent payload is reported as removed
                            // while the failure is still passed on.
                            removedIds.Add(review.Entry.InventoryId);
                            throw;
                        }
                    }

                    // The final check compares the remaining ids with the retained set (both
                    // sorted) and their total size with RetainedBytes. Sizes are summed in
                    // UInt128, so for example 10 + 20 must equal a RetainedBytes of 30 without
                    // risk of overflow.
                    await AnalysisIo.Run(_io, _device, token =>
                    {
                        work.Writer!.Verify();

                        var remaining = RollingEntries(
                            data,
                            null,
                            token,
                            true);

                        if (!remaining
                            .Select(entry => entry.InventoryId)
                            .OrderBy(id => id)
                            .SequenceEqual(plan.RetainedInventories.OrderBy(id => id)) ||
                            remaining.Aggregate(UInt128.Zero, (sum, entry) => sum + entry.Bytes) != plan.RetainedBytes)
                            throw new InvalidDataException(
                                "The history catalog no longer matches the retention proposal.");

                        return true;
                    }, cancellationToken).ConfigureAwait(false);

                    // The Confirmed outcome lists the removed ids. With none removed, it reports
                    // that history is within its limits.
                    outcome = new AnalysisRollingCaptureOutcome(
                        AnalysisRollingCaptureState.Confirmed,
                        null,
                        null,
                        false,
                        removedIds.ToImmutable(),
                        removedIds.Count == 0
                            ? "History is within its enabled retention limits."
                            : $"Removed {removedIds.Count:N0} expired or excess private history copies. Named analyses and source files were unchanged.");
                }
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                try
                {
                    await AnalysisIo.ReleaseScratchAsync(_io, _device, work)
                        .ConfigureAwait(false);
                }
                catch (Exception releaseFailure)
                {
                    failure = failure is null
                        ? releaseFailure
                        : new AggregateException(failure, releaseFailure);
                }
            }

            // On success, outcome has been set by either the Deferred branch or the Confirmed
            // branch.
            if (failure is null)
                return outcome!;

            // An unconfirmed close or an uncertain deletion anywhere in the failure chain gives
            // RecoveryRequired. Otherwise the state is RetentionFailed once deletion had started,
            // or Deferred before that. Ids already removed are still reported.
            throw new AnalysisRollingCaptureException(
                new AnalysisRollingCaptureOutcome(
                    AnalysisCloseUnconfirmedException.IsPresent(failure) ||
                    ContainsUncertainDeletion(failure)
                        ? AnalysisRollingCaptureState.RecoveryRequired
                        : retentionConfirmed
                            ? AnalysisRollingCaptureState.RetentionFailed
                            : AnalysisRollingCaptureState.Deferred,
                    null,
                    null,
                    false,
                    removedIds.ToImmutable(),
                    retentionConfirmed
                        ? "History maintenance was not fully confirmed. Keep remaining files and review current history before retrying."
                        : "Automatic history maintenance was deferred. Existing history was kept. " +
                          AnalysisNames.Display(failure.Message, 400, false)),
                failure);
        });

    /// <summary>
    /// Reads the rolling history rows for the expected name, or for the owner's rolling name when
    /// none is given. A missing scope gives an empty array.
    /// </summary>
    private static AnalysisSavedEntry[] RollingEntries(
        Contents data,
        string? expectedName,
        CancellationToken cancellationToken,
        bool requireCandidateObjectsUnderLock)
    {
        var catalog = new AnalysisSavedCatalog(data.Store);

        if (catalog.ReadRollingSafetyScope(cancellationToken)
            is not { } scope)
            return [];

        var snapshot = catalog.ReadRollingSafetySnapshot(
            scope,
            new[] { expectedName ?? data.RollingName! },
            cancellationToken);

        // A non-exact snapshot throws instead of returning a partial list, so maintenance never
        // plans over incomplete history.
        if (!snapshot.Exact)
            throw new InvalidDataException(
                "A prior history promise or an invalid history entry prevents rolling maintenance. Existing data was kept.");

        return snapshot.Entries.Select(row =>
        {
            // A row qualifies only if its name parses as a rolling name and it has exactly one
            // limit, equal to SavedEntrySafetyBytes.
            if (!TryRollingName(row.Name, out var id) ||
                row.Limits.Count != 1 ||
                row.Limits[0] != AnalysisProductLimits.SavedEntrySafetyBytes)
                throw new InvalidDataException("A non-generated or wrongly limited history owner was found.");

            var pin = data.ComparisonPin(row, row.Name, id);
            // The pinned dataset is validated under lock only when the caller asks for it. Every
            // capture call asks for it.
            if (requireCandidateObjectsUnderLock &&
                !data.Store.ValidatePinnedDatasetUnderLock(
                    pin,
                    AnalysisOwnedDatasetPurpose.SavedComparisonContainer))
                throw new InvalidDataException(
                    "A generated history copy is unavailable or changed.");

            return new AnalysisSavedEntry(
                row.Name,
                id,
                row.InventoryIds.Select(inventory => Guid.Parse(inventory[1..]))
                    .Order()
                    .ToArray(),
                row.NativeBytes,
                row.SavedUtc);
        }).ToArray();
    }

    /// <summary>
    /// The recovery read requires a rolling owner and a name that parses to an id. That id must
    /// later match the container's inventory identity.
    /// </summary>
    async Task<AnalysisRollingRecoveryReview>
        IOwnedAnalysisRollingRecoveryReader.ReadAsync(
            string name,
            CancellationToken cancellationToken)
        => await _owned.UseAsync(async data =>
        {
            if (!data.Rolling ||
                !TryRollingName(name, out var id))
                throw new InvalidOperationException("A generated history copy is required.");

            AnalysisPrivateInventoryStore.DatasetRead? input = null;

            try
            {
                // Begins the dataset read before reading the catalog. catalogId is null when no
                // scope exists or the first row has no usable inventory string.
                var catalogId = await AnalysisIo.Run(_io, _device, token =>
                {
                    RequireProfile(data, token);

                    input = AnalysisPrivateInventoryStore.BeginDatasetRead(
                        data.Store.BorrowDirectory(),
                        name,
                        token);

                    var catalog = new AnalysisSavedCatalog(data.Store);

                    if (catalog.ReadRollingSafetyScope(token)
                        is not { } scope)
                        return (Guid?)null;

                    var rows = catalog.ReadRollingSafetySnapshot(
                        scope,
                        [name],
                        token);

                    if (!rows.Exact)
                        throw new InvalidDataException(
                            "A prior history or invalid entry prevents recovery. Existing data was kept.");

                    return rows.Entries.FirstOrDefault()?.InventoryIds.FirstOrDefault() is { } value && value.Length > 1
                        ? Guid.Parse(value[1..])
                        : (Guid?)null;
                }, cancellationToken).ConfigureAwait(false);

                // The container is inspected outside the locked step, and its id is compared with
                // the id parsed from the name.
                var inspection = await AnalysisInventoryFormat
                    .InspectContainerAsync(
                        input,
                        _io,
                        _device,
                        cancellationToken)
                    .ConfigureAwait(false);

                if (inspection.Id != id)
                    throw new InvalidDataException(
                        "The history filename and complete inventory identity disagree. Existing data was kept.");

                // After the coordinated snapshot is verified, the catalog must hold exactly one
                // exact row for this name.
                return await AnalysisIo.Run(_io, _device, token =>
                {
                    data.Store.CoordinatedSnapshot.Verify();

                    var catalog = new AnalysisSavedCatalog(data.Store);

                    if (catalog.ReadRollingSafetyScope(token)
                        is not { } scope)
                        throw new InvalidDataException(
                            "The history catalog changed before recovery.");

                    var rows = catalog.ReadRollingSafetySnapshot(
                        scope,
                        [name],
                        token);

                    if (!rows.Exact ||
                        rows.Entries.Count != 1)
                        throw new InvalidDataException(
                            "The history catalog changed before recovery.");

                    var row = rows.Entries[0];

                    // The expected limit comes from the container's maximum result bytes. The
                    // expected inventory is its id formatted as "D", matched against the row's ids
                    // with their first character dropped.
                    var expectedLimits =
                        (IReadOnlyList<ulong>)
                        [inspection.Limits.MaximumResultBytes];

                    var expectedInventory =
                        new[] { inspection.Id.ToString("D") };

                    var pin = data.ComparisonPin(
                        row,
                        name,
                        inspection.Id);

                    var names = data.Profile!.Layout.Coordination.Names;

                    // The pinned dataset, byte count, SHA-256, limits, inventory ids and logical
                    // key (compared ordinally) must all match. A mismatch in any of them throws
                    // before a review is produced.
                    if (!data.Store.ValidatePinnedDatasetUnderLock(
                        pin,
                        AnalysisOwnedDatasetPurpose.SavedComparisonContainer) ||
                        pin.NativeBytes != inspection.Bytes ||
                        pin.Sha256 != inspection.Sha256 ||
                        !row.Limits.SequenceEqual(expectedLimits) ||
                        !row.InventoryIds
                            .Select(inventory => inventory.Length > 0 ? inventory[1..] : inventory)
                            .SequenceEqual(expectedInventory) ||
                        !string.Equals(
                            row.LogicalKey,
                            data.SavedComparisons.LogicalKey(name, names),
                            StringComparison.Ordinal))
                        throw new InvalidDataException(
                            "The history container or catalog changed before recovery.");

                    // The review carries the current rolling revision along with the inspected
                    // identity, byte count and hash.
                    return new AnalysisRollingRecoveryReview(
                        catalogId,
                        data.RollingRevision!.Value,
                        inspection.Id,
                        name,
                        inspection.NativeMetadata.NativeIdentity,
                        inspection.Bytes,
                        inspection.Sha256);
                }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The dataset read is released only if it was begun; a failure before
                // BeginDatasetRead leaves input null.
                if (input is not null)
                    await AnalysisIo
                        .ReleaseScratchAsync(_io, _device, input)
                        .ConfigureAwait(false);
            }
        });
}
