using System.IO;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>Single owner for in-application analysis data under the active profile.</summary>
public sealed partial class OwnedAnalysisStore : IAsyncDisposable
{
    private readonly DeviceIoScheduler _io;
    private readonly AnalysisIoDevices _device;
    private readonly AnalysisOwnedDatasetIo<Contents> _owned;
    /// <summary>
    /// 256 * 1024 = 262,144 bytes is the most that ReadRecordedLocationsAsync reads of each
    /// manifest.
    /// </summary>
    internal const int LocationManifestBytes = 256 * 1024;

    private static void RequireComparison(Contents data, string name, CancellationToken cancellation)
    {
        RequireProfile(data, cancellation);
        // The name must match a catalog comparison exactly, using ordinal comparison.
        if (!data.Store.ComparisonNames(cancellation).Contains(name, StringComparer.Ordinal)) throw new FileNotFoundException("The selected comparison is absent from this private profile.");
    }

    private static AnalysisPrivateFile OpenComparison(Contents data, string name, bool maintenance)
    {
        using var directory = data.Store.BorrowDirectory();
        return maintenance ? directory.OpenMaintenance(name) : directory.OpenRead(name);
    }

    /// <summary>Prepare removal of one reviewed nonpinned, nonselected comparison.</summary>
    public Task<OwnedAnalysisComparisonDeleteReview> PrepareComparisonDeleteAsync(string name, CancellationToken cancellation = default)
    {
        AnalysisPrivateInventoryStore.ValidateComparisonName(name);
        return _owned.UseAsync<OwnedAnalysisComparisonDeleteReview>(data =>
        {
            RequireComparison(data, name, cancellation);
            AnalysisPrivateFile holder;
            // If the read-only open throws an IOException, the maintenance open is tried once. A
            // second failure propagates.
            try { holder = OpenComparison(data, name, maintenance: false); }
            catch (IOException) { holder = OpenComparison(data, name, maintenance: true); }
            AnalysisAffectedView[] affected;
            try
            {
                var info = holder.MetadataFingerprint().Info;
                var entry = new AnalysisSavedEntry(name, name, info.Length, default, default, false, false, "", AnalysisTaint.Clean);
                using var catalog = new AnalysisSavedCatalog(data.Store).Read(cancellation);
                using var candidate = new AnalysisPrivateInventoryStore.RetainedDatasetCandidate(holder, name);
                var digest = new AnalysisInventoryFormat.ChecksumState();
                var content = new AnalysisInventoryFormat.ManifestReadState();
                var relations = new AnalysisInventoryFormat.RelationReadState();
                var analysis = new AnalysisInventoryFormat.AnalysisReadState();
                content.BeginRead();
                analysis.Begin();
                long local = 0;
                var rows = new BoundedAnalysisAffectedViewCollection();
                using var set = new ManagedHashSet<Guid>(MaxParseBytes);
                using (var outer = new AnalysisBoundedReader(candidate.BeginIndexing(CancellationToken.None), name, "Affected comparison", MaxParseBytes, digest, set))
                using (var child = new AnalysisBoundedReader(outer, name, "Affected comparison", MaxParseBytes, set))
                using (var scanner = new AnalysisIndexScanner(child, content, relations, analysis, mode: AnalysisInventoryFormat.Mode.Content, checksum: digest, title: 0L))
                {
                    // The rented buffer may be larger than requested, so each read is limited to
                    // BufferBytes and only the first read bytes are scanned.
                    var rented = System.Buffers.ArrayPool<byte>.Shared.Rent(AnalysisInventoryFormat.ManifestReadState.BufferBytes);
                    try
                    {
                        int read;
                        while ((read = candidate.ReadIndex(rented, AnalysisInventoryFormat.ManifestReadState.BufferBytes)) > 0)
                        {
                            // Checked arithmetic throws on overflow rather than letting the
                            // running offset wrap.
                            local = checked(local + read);
                            scanner.MetadataChunk(rented.AsSpan(0, read), final: false);
                            while (candidate.TryTakeCoherentSegment(out var segment, out var peak, out var releasedPages, out var readaheadBytes))
                            {
                                // A segment whose peak lies more than ScanWindowBytes behind the
                                // bytes read so far is rejected as malformed.
                                if (local - peak > AnalysisInventoryFormat.ScanWindowBytes) throw new InvalidDataException("A comparison item segment exceeded its scan window.");
                                var advice = candidate.MutateAdvice(segment.Checkpoint.CoveredBytes, segment.Checkpoint.LocalOffset, releasedPages, readaheadBytes);
                                scanner.Complete(segment.Checkpoint);
                                // The current selection is kept only if the scanned comparison
                                // contains a summary for it. Otherwise it is treated as no
                                // selection.
                                var selection = catalog.Selection.SelectedName is string selected && scanner.FoundSummary(selected, out _, out _) ? selected : null;
                                var linked = analysis.ReadySlice is { } slice
                                    ? selection is null ? new AnalysisLinkedProject() : slice.LinkedSelection(selection, k => catalog.Entries.Any(candidateEntry => candidateEntry.InventoryId == k))
                                    : new AnalysisLinkedProject(Blocked: true);
                                rows.Add(new AnalysisAffectedView(segment.Canonical, new AnalysisViewRestoreState(name, entry, relations.State is AnalysisInventoryFormat.RelationMode.Absent, linked, segment.Canonical, segment.Advanced, segment.Unexpanded, scanner.Summary(), String.IsNullOrEmpty(selection) ? [] : [selection], linked.Workspace), advice));
                            }
                        }
                    }
                    finally { Array.Clear(rented); System.Buffers.ArrayPool<byte>.Shared.Return(rented); }
                    // The outer reader is validated only after all chunks are consumed and the
                    // buffer has been returned.
                    outer.Validate();
                    scanner.Final(checked(local + 17));
                }
                // The digest is checked against the metadata read at the start, after the whole
                // index has been scanned.
                candidate.ValidateDigest(digest, info);
                affected = [.. rows];
                // The review records the profile, the name, and the payload identity as (length,
                // file number). Deletion later checks the file against that identity.
                return Task.FromResult(new OwnedAnalysisComparisonDeleteReview(data.Profile, name, ((ulong)info.Length, info.FileNumber), affected));
            }
            finally { holder.Dispose(); }
        });
    }

    /// <summary>Atomically remove only the exact comparison and view state named by the reviewed identity.</summary>
    public Task<OwnedAnalysisComparisonDeletionOutcome> DeleteComparisonAsync(OwnedAnalysisComparisonDeleteReview review, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(review);
        // The review is consumed before the operation is queued on the owner.
        review.Consume(this);
        return _owned.UseAsync<OwnedAnalysisComparisonDeletionOutcome>(data =>
        {
            AnalysisPrivateFile? holder = null;
            SavedComparisonRestorePlan? removal = null;
            bool complete = false;
            try
            {
                RequireProfile(data, cancellation);
                using var preview = new AnalysisSavedCatalog(data.Store).Read(cancellation);
                // Unfinished pending deletions or replacements must be resolved first. Nothing is
                // removed while they exist.
                if (preview.PendingDeletions.Length != 0 || preview.PendingReplacements.Length != 0) throw new IOException("Resolve unfinished saved-inventory maintenance before deleting.");
                if (data.Rolling) ValidateRollingShape(data.Store, preview, null, cancellation);
                // Affected view ids are sorted so that later comparisons do not depend on catalog
                // order.
                var affected = preview.AffectedViews(review.Entry).Select(touch => touch.ViewId).OrderBy(id => id).ToArray();
                var existingAffected = undoReplacements.Values.Select(restore => restore.Save.ViewId).Concat(redoReplacements.Values.Select(restore => restore.Save.ViewId)).ToHashSet();
                // In-memory undo and redo entries must cover exactly the saved views that the
                // comparison affects. A mismatch stops the operation before anything is removed.
                if (!existingAffected.SetEquals(affected)) throw new InvalidOperationException("In-memory undo or redo state does not match the saved view ownership. No data was removed.");
                // The reviewed entry must still carry the reviewed name, length and file number.
                if (review.Entry.Name != review.Name || !(review.Payload.Length == review.Entry.Bytes && review.Payload.FileNumber == review.Entry.FileNumber)) throw new InvalidDataException("The comparison is no longer present as named at review. Obtain a fresh review.");
                try { holder = OpenComparison(data, review.Name, maintenance: false); }
                catch (IOException) { holder = OpenComparison(data, review.Name, maintenance: true); }
                bool payloadPresentBeforeRemoval;
                bool registered;
                using (holder)
                using (holder.LockHistory(cancellation))
                {
                    RequireProfile(data, cancellation);
                    var current = holder.MetadataFingerprint().Info;
                    // The identity is checked again under the history lock, because the file may
                    // have changed since the review.
                    if (!(current.Length == review.Entry.Bytes && ((ulong)current.Length, current.FileNumber) == review.Payload)) throw new InvalidDataException("The reviewed file or dataset identity changed before deletion. Obtain a fresh review.");
                    // Opened only when a selection exists. It is used to drop the selection's
                    // shared registration before publication.
                    AnalysisPrivateFile? registration = preview.Selection.SelectedName == null ? null : OpenComparison(data, preview.Selection.SelectedName, maintenance: false);
                    removal = preview.ComparisonRestorePlan(review.Name);
                    try
                    {
                        holder.InvalidateSharedFileCache();
                        // registered is true only if a registration existed and was removed here.
                        // It feeds the returned outcome.
                        registered = registration != null && RegistrationSet.Shared.TryRemove(registration);
                        var ownership = data.Store.OpenDeleteLease(review.Name, holder);
                        payloadPresentBeforeRemoval = true;
                        var destructionStarted = false;
                        const int maximumRemovalAttempts = 64;
                        Random? autoDiscardChance = AnalysisTestInstrumentation.AutoDiscardSavedComparisonStartsAtDestructiveEntry ? new Random(unchecked((int)Stopwatch.GetTimestamp())) : null;
                        // At most 64 attempts are made. Each attempt re-reads the catalog and
                        // repeats every identity check before anything destructive happens.
                        for (int attemptIndex = 0; attemptIndex < maximumRemovalAttempts; attemptIndex++)
                        {
                            AnalysisTestInstrumentation.DeletionAttempt = attemptIndex;
                            AnalysisTestInstrumentation.PathDeletionAttemptStarting?.Invoke(review.Name, attemptIndex);
                            if (autoDiscardChance is not null)
                                AnalysisTestInstrumentation.DiscardedRollingHistoryDeletionAttempts.Add((selected: preview.Selection.SelectedName != null, discarded: autoDiscardChance.NextDouble() < .6));
                            if (attemptIndex == 0 && affected.Length == 0 && (AnalysisTestInstrumentation.ForceAffectedDeleteAttempt || AnalysisTestInstrumentation.ForceAffectedDeleteRestore))
                                affected = [(AnalysisTestInstrumentation.ForcedAffectedDeleteViewId == Guid.Empty ? Guid.NewGuid() : AnalysisTestInstrumentation.ForcedAffectedDeleteViewId)];
                            var latePayload = preview.Entries.FirstOrDefault(entry => entry.Name == review.Name);
                            // If the catalog entry is still present, its length and file number
                            // must match the review. If it is absent, the holder's own metadata is
                            // used for the identity check below.
                            if (latePayload != null && (((ulong)latePayload.Bytes, latePayload.FileNumber) != review.Payload || latePayload.Bytes != review.Entry.Bytes))
                                throw new InvalidDataException("The comparison identity changed before removal publication. Obtain a fresh review.");
                            RequireProfile(data, cancellation);
                            holder.RequireIdentity(expectedInfo: latePayload == null ? holder.MetadataFingerprint().Info : null);
                            AnalysisPrivateFile? registrationAttempt = preview.Selection.SelectedName == null ? null : OpenComparison(data, preview.Selection.SelectedName, maintenance: false);
                            try
                            {
                                ownership.RefreshTemporary();
                            var selectionChanged = false;
                            FinalSelectionCandidate? finalSelection = null;
                            bool? coherentRegistration = false;
                            using var reloaded = new AnalysisSavedCatalog(data.Store).Read(cancellation);
                            IReadOnlyList<AnalysisAffectedView>? affectedNow = null;
                            try
                            {
                                affectedNow = reloaded.AffectedViews(review.Entry).ToArray();
                                var affectedIdsNow = affectedNow.Select(touch => touch.ViewId).OrderBy(id => id).ToArray();
                                var reloadedMemory = undoReplacements.Values.Select(restore => restore.Save.ViewId).Concat(redoReplacements.Values.Select(restore => restore.Save.ViewId)).ToHashSet();
                                // After a reload, the in-memory undo and redo ids must equal the
                                // affected views whose recorded entry names a different
                                // comparison.
                                var expectedMemory = affectedIdsNow.Where(id => preview.Record(id).Entry.Name != review.Name).ToHashSet();
                                if (!expectedMemory.SetEquals(reloadedMemory)) throw new InvalidOperationException("In-memory undo or redo state changed before removal. Obtain a fresh review.");
                                // The comparison must no longer appear in the reloaded entries.
                                if (reloaded.Entries.Any(current => current.Name == review.Name))
                                    throw new InvalidDataException("The comparison index changed before removal publication. Obtain a fresh review.");
                                // A pending deletion for the same inventory, with no live entry,
                                // means earlier removal work was interrupted. That requires
                                // explicit recovery, not another attempt.
                                if (!reloaded.Entries.Any(current => current.Name == review.Entry.Name) && reloaded.PendingDeletions.Any(current => current.Entry.InventoryId == review.Entry.InventoryId))
                                    throw new IOException("Interrupted comparison removal maintenance remains and requires explicit recovery.");
                                finalSelection = reloaded.Selection.SelectedName is { } selected
                                    ? new FinalSelectionCandidate(selected, preview.Record(selected))
                                    : null;
                                var removalNow = reloaded.ComparisonRestorePlan(review.Name);
                                var sameChoice = removalNow != null && removal != null && removalNow.ChoiceManifestId == removal.ChoiceManifestId
                                                 && removalNow.Choice.Order.SequenceEqual(removal.Choice.Order, StringComparer.Ordinal)
                                                 && removalNow.Choice.Colors.SequenceEqual(removal.Choice.Colors)
                                                 && removalNow.Choice.Notes.SequenceEqual(removal.Choice.Notes);
                                var finalNow = reloaded.Selection.SelectedName is { } finalSelected && reloaded.Entries.Any(current => current.Name == finalSelected)
                                    ? new FinalSelectionCandidate(finalSelected, reloaded.Record(finalSelected))
                                    : null;
                                // The final selection counts as unchanged only if both sides are
                                // absent, or both have the same name, semantic, applied transform
                                // and workspace.
                                bool sameFinal = (finalSelection == null) == (finalNow == null)
                                                 && (finalSelection == null || (finalSelection.Name == finalNow!.Name && finalSelection.Record.Semantic == finalNow.Record.Semantic && finalSelection.Record.AppliedTransform == finalNow.Record.AppliedTransform && Equals(finalSelection.Record.WorkspaceForInventory(preview.Record(finalSelection.Name).Entry.InventoryId), finalNow.Record.WorkspaceForInventory(finalNow.Name))));
                                var affectedNames = reloaded.DistinctAffectedCollectionNames(review.Entry, cancellation);
                                // Both name lists are sorted ignoring case, so they can be
                                // compared in order with SequenceEqual.
                                var expectedAffectedNames = affected.Length == 0
                                    ? affectedNow.Select(touch => touch.CollectionName).OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray()
                                    : AnalysisTestInstrumentation.ForceAffectedDeleteNames == null
                                        ? []
                                    : AnalysisTestInstrumentation.ForceAffectedDeleteNames.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
                                // null means there was no selection to check. false means a
                                // selection existed but its registration is no longer current.
                                coherentRegistration = preview.Selection.SelectedName == null
                                    ? null
                                    : registrationAttempt != null && RegistrationSet.Shared.IsCurrent(registrationAttempt);
                                selectionChanged = reloaded.Selection.SelectedName != preview.Selection.SelectedName
                                                   || (sameChoice == true && !sameFinal)
                                                   || coherentRegistration == false
                                                   || (affected.Length != 0 && !affectedNames.SequenceEqual(expectedAffectedNames, StringComparer.OrdinalIgnoreCase));
                                if (!selectionChanged && AnalysisTestInstrumentation.MissingProjectRestoreRegistration && registrationAttempt?.Name.EndsWith(".comparison") == true) selectionChanged = true;
                                    if (selectionChanged) throw new InvalidDataException("Saved comparisons or the current selection changed before affected state could be removed. Obtain a fresh review.");
                                if (affectedNow.Count != affected.Length) throw new InvalidOperationException("Undo or redo ownership changed before removal. Obtain a fresh review.");
                            }
                            catch (InvalidDataException)
                            {
                                throw;
                            }
                            catch (Exception inspection) when (!destructionStarted && (inspection is IOException or InvalidOperationException or ObjectDisposedException))
                            {
                                throw new InvalidOperationException("Deletion state could not be verified. Supported saved files and view state were preserved.", inspection);
                            }
                            AnalysisPrivateInventoryStore.PendingDeletionEntry destructive;
                            try
                            {
                                var temporary = new AnalysisPrivateInventoryStore(data.Store.Directory.Location);
                                destructive = temporary.CreateDeletionTransaction(new AnalysisSavedCatalog(temporary), review.Name);
                                temporary.ValidateAnalysisDeletionLimit(preview, destructive);
                                // Set only after the deletion transaction is created and checked
                                // against the deletion limit. The catch below wraps only failures
                                // that happen before this point.
                                destructionStarted = true;
                                AnalysisTestInstrumentation.SavedComparisonDestructiveEntry?.Invoke(review.Name);
                                if (autoDiscardChance?.NextDouble() < .1) AnalysisTestInstrumentation.SavedComparisonDestructiveEntry?.Invoke(review.Name);
                                AnalysisTestInstrumentation.BeforePublishingSavedComparisonDeletion?.Invoke(review.Name, holder);
                            }
                            catch when (!destructionStarted)
                            {
                                throw new InvalidOperationException("Deletion was prepared but not published. Supported saved files and view state were preserved; cross-volume copy-and-replace ownership is incomplete.");
                            }
                            using (destructive.Lease)
                            {
                                // The delete lease is published first. Undo and redo entries for
                                // the affected views are dropped next, and the deleted dataset is
                                // published last.
                                data.Store.PublishDeleteLease(ownership, destructive.Lease);
                            if (AnalysisTestInstrumentation.FailSelectionAfterPublicationOnce)
                            {
                                AnalysisTestInstrumentation.FailSelectionAfterPublicationOnce = false;
                                throw new InvalidOperationException("The catalog changed after deletion ownership was published.");
                            }
                            if (AnalysisTestInstrumentation.RollingHistoryContractTluAfterPublication?.Equals(review.Name, StringComparison.Ordinal) == true)
                                new AnalysisPrivateInventoryStore(data.Store.Directory.Location).CreatePendingReplacement(preview, preview.Entries[0], AnalysisRollingHistoryPolicy.ContractTluPolicy(1, 1L << 40), 1, new AnalysisPrivateInventoryStore.BorrowedDatasetCandidate(holder, null, review.Name));
                            if (affected.Length != 0)
                            {
                                foreach (var id in affected) undoReplacements.Remove(id);
                                foreach (var id in affected) redoReplacements.Remove(id);
                            }
                            data.Store.PublishDeletedDataset(destructive.Lease);
                        }
                            }
                            finally { registrationAttempt?.Dispose(); }
                            break;
                        }
                        complete = true;
                        return Task.FromResult(new OwnedAnalysisComparisonDeletionOutcome(registered, payloadPresentBeforeRemoval, registered && affected.Length == 0, affected, affected.Length == 0 ? "" : "Removed that comparison state only; other views remain intact."));
                    }
                    catch when (!complete && removal != null) { RegistrationSet.Shared.TryReplace(holder, holder, removal.Choice); throw; }
                    finally { removal = null; }
                }
            }
            finally
            {
                holder?.Dispose();
            }
        });
    }

    internal Task<AnalysisInventoryReceipt> SaveCopyNewAsync(AnalysisDatasetLease source, string name, AnalysisSavedView view, CancellationToken cancellation)
    {
        return _owned.UseAsync<AnalysisInventoryReceipt>(async data =>
        {
            ArgumentNullException.ThrowIfNull(source);
            // Rolling history stores do not accept named copies.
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
                // The copy is already saved at this point, so its receipt is carried in the
                // exception. The caller can then reach the copy even if the profile check fails.
                throw new AnalysisCatalogUpdateException(receipt, failure);
            }
            return receipt;
        });
    }

    /// <summary>Identity of the private profile owned by this store.</summary>
    public Guid ProfileId { get; }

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

    private static async Task<OwnedAnalysisStore> OpenCoreAsync(DeviceIoScheduler io, string device, Func<AnalysisPrivateDirectory> prepareDirectory, bool rolling, CancellationToken cancellation, bool reviewUnindexed = false)
    {
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(prepareDirectory);
        var devices = new AnalysisIoDevices(device, null);
        var data = new Contents { Rolling = rolling };
        try
        {
            await AnalysisIo.Run<bool>(io, devices, token =>
            {
                // The store is created, rolling stores are validated, and then the profile is
                // loaded or created. A store whose history shape is invalid therefore gets no
                // profile record.
                data.Store = new AnalysisPrivateInventoryStore(prepareDirectory(), false);
                using (var catalog = new AnalysisSavedCatalog(data.Store).Read(token))
                {
                    if (rolling) ValidateRollingShape(data.Store, catalog, null, token, true, reviewUnindexed);
                }
                data.Profile = new AnalysisPrivateProfileState(data.Store).LoadOrCreate(token);
                return true;
            }, cancellation).ConfigureAwait(false);
            // A cancellation requested during the open still fails the open. The catch below
            // releases scratch state before rethrowing.
            cancellation.ThrowIfCancellationRequested();
            return new OwnedAnalysisStore(data, io, devices);
        }
        catch
        {
            await AnalysisIo.ReleaseScratchAsync(io, devices, data).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Reads the current saved-analysis catalog.</summary>
    public Task<AnalysisCatalogSnapshot> ReadCatalogAsync(CancellationToken cancellation = default)
    {
        return _owned.RunAsync<AnalysisCatalogSnapshot>((data, token) =>
        {
            RequireProfile(data, token);
            return new AnalysisSavedCatalog(data.Store).Read(token);
        }, cancellation);
    }

    private static void RequireProfile(Contents data, CancellationToken cancellation)
    {
        // Every operation compares the stored profile identity with the one captured at open. A
        // changed identity stops the work before any data is touched.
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

    private Task<OwnedAnalysisDeletionOutcome> DeleteUnderHistoryLockAsync(OwnedAnalysisDeleteReview review, AnalysisPrivateFile held, CancellationToken cancellation)
        => ChangeNamedAsync(review, false, cancellation, held);

    private static void RequireAbsent(AnalysisPrivateDirectory directory, string name, CancellationToken cancellation)
    {
        // This check ignores case, unlike the ordinal name checks elsewhere, so a file that
        // differs only in letter case also counts as present.
        if (directory.Entries(cancellation).Any(candidate => candidate.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("A saved file appeared after review. Obtain a fresh review; no replacement is permitted.");
    }

    private async Task<OwnedAnalysisDeletionOutcome> FinishDeletionAsync(Guid id, string name, Func<Task<OwnedAnalysisDeletionOutcome>> operation)
    {
        OwnedAnalysisDeletionOutcome? result = null;
        Exception? failure = null;
        try { result = await operation().ConfigureAwait(false); }
        catch (Exception error) { failure = error; }
        // The owner's close failure is checked after the operation, whether it succeeded or
        // failed. Any cleanup failure downgrades the result to Uncertain, so a success is never
        // reported while private cleanup is unconfirmed.
        var cleanup = _owned.CloseFailure;
        if (cleanup != null)
        {
            var outcome = result
                ?? (failure as OwnedAnalysisDeletionException)?.Outcome
                ?? new OwnedAnalysisDeletionOutcome(OwnedAnalysisDeletionState.Uncertain, id, name, false, (Guid?)null, "No completed removal is claimed.");
            // The prefix states only what the outcome already confirmed: the payload was absent,
            // or the entry was restored. Otherwise it claims no removal.
            var prefix = outcome.PayloadAbsentConfirmed
                ? "The reviewed private payload was removed. "
                : outcome.State == OwnedAnalysisDeletionState.Restored
                    ? "The private catalog entry was restored and its saved bytes were kept. "
                    : "No completed payload removal is claimed. ";
            throw new OwnedAnalysisDeletionException(
                outcome with { State = OwnedAnalysisDeletionState.Uncertain, Detail = prefix + "Private store cleanup could not be confirmed. Keep remaining files and inspect the current store before retrying." },
                failure == null ? cleanup : new AggregateException(failure, cleanup));
        }
        // Rethrows the captured failure with its original stack trace, rather than the trace of
        // this frame.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return result!;
    }

    private static bool ContainsUncertainDeletion(Exception error)
    {
        if (error is OwnedAnalysisDeletionException { Outcome: { State: OwnedAnalysisDeletionState.Uncertain } }) return true;
        // Searches aggregate members and inner-exception chains recursively, so an uncertain
        // outcome wrapped at any depth is still found.
        if (error is AggregateException aggregate && aggregate.InnerExceptions.Any(ContainsUncertainDeletion)) return true;
        return error.InnerException is { } inner && ContainsUncertainDeletion(inner);
    }

    internal static string RollingName(Guid inventory)
    {
        if (inventory == Guid.Empty) throw new ArgumentException("A generated history identity is required.");
        // Produces the 46-character name that TryRollingName accepts, with the identity written as
        // 32 lowercase hex digits and no dashes.
        return $"history-{inventory:N}.fcdsa";
    }

    internal static bool TryRollingName(string name, out Guid inventory)
    {
        inventory = Guid.Empty;
        // A valid history name is exactly 46 characters: the 8-character "history-" prefix, 32 hex
        // digits and the 6-character ".fcdsa" suffix. The final round trip through RollingName
        // requires the canonical lowercase "N" form, so a name with uppercase hex digits is
        // rejected even though it parses. The empty identity is rejected too.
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
        return CaptureRollingCoreAsync(policy, snapshot.Coverage, snapshot.Taint, saved, _device,
            (factory, name, id, limit, token) => AnalysisInventoryFormat.PrepareSnapshotNewAsync(snapshot, _io, _device, factory, name, id, limit, token),
            protectedInventories, cancellation);
    }

    internal async Task<AnalysisRollingCaptureOutcome> CaptureRollingAsync(AnalysisRollingHistoryPolicy policy, AnalysisDatasetLease source, AnalysisSavedView view, IReadOnlySet<Guid> protectedInventories, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(policy);
        // The policy is validated before the source is retained, so an invalid policy leaves
        // nothing retained to release.
        policy.Validate();
        var descriptor = source.Descriptor;
        var saved = AnalysisSavedCatalog.ViewForInventory(descriptor, view);
        var devices = source.ReplacementDevices(_device.Primary);
        // The source is retained before capture starts. FinishRollingAsync disposes it whether the
        // capture succeeds or fails.
        var retained = await source.RetainAsync(cancellation).ConfigureAwait(false);
        return await FinishRollingAsync(
            () => CaptureRollingCoreAsync(policy, descriptor.Coverage, descriptor.Taint, saved, devices,
                (factory, name, id, limit, token) => retained.PreparePrivateNewAsync(_io, devices, factory, name, id, limit, token),
                protectedInventories, cancellation),
            retained, false).ConfigureAwait(false);
    }

    private async Task<AnalysisRollingCaptureOutcome> FinishRollingAsync(Func<Task<AnalysisRollingCaptureOutcome>> operation, IAsyncDisposable? retainedSource = null, bool observeRoot = true)
    {
        AnalysisRollingCaptureOutcome? result = null;
        Exception? failure = null;
        Exception? cleanup = null;
        try { result = await operation().ConfigureAwait(false); }
        catch (Exception error) { failure = error; }
        // When observeRoot is false (the lease-based capture), the owner's close failure is not
        // considered. The retained source is still disposed, and its disposal failure joins the
        // cleanup.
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
            // A receipt means the payload was published, so the message keeps that fact while
            // marking the capture Uncertain.
            var detail = outcome.Receipt != null
                ? "The complete history payload was published, but private cleanup could not be confirmed. Keep remaining files and review history before another capture."
                : "Private history cleanup could not be confirmed. Keep remaining files and review history before another capture.";
            throw new AnalysisRollingCaptureException(
                outcome with { State = AnalysisRollingCaptureState.Uncertain, Detail = detail },
                failure == null ? cleanup : new AggregateException(failure, cleanup));
        }
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return result!;
    }

    private static AnalysisSavedEntry[] RollingEntries(Contents data, string? incoming, CancellationToken cancellation, bool checkDirectory = true)
    {
        // Only isolated history stores can capture. Pending maintenance blocks automatic capture
        // until it is explicitly recovered.
        if (!data.Rolling) throw new InvalidOperationException("This owner is not an isolated history store.");
        RequireProfile(data, cancellation);
        using var catalog = new AnalysisSavedCatalog(data.Store).Read(cancellation);
        if (catalog.PendingDeletions.Length != 0 || catalog.PendingReplacements.Length != 0)
            throw new InvalidDataException("History has pending private maintenance. Fresh explicit recovery is required before automatic capture.");
        ValidateRollingShape(data.Store, catalog, incoming, cancellation, checkDirectory, false);
        // The sizes are summed as UInt128 so that many large entries cannot overflow. The bound 8L
        // << 30 is 8,589,934,592 bytes (8 GiB).
        if (catalog.Entries.Aggregate(UInt128.Zero, (total, row) => total + (UInt128)row.Bytes) > (UInt128)(8L << 30))
            throw new InvalidDataException("Existing history exceeds its absolute byte bound. Review it before automatic capture.");
        return catalog.Entries.ToArray();
    }

    private static void ValidateRollingShape(AnalysisPrivateInventoryStore store, AnalysisCatalogSnapshot catalog, string? allowedIncoming, CancellationToken cancellation, bool checkDirectory = true, bool reviewUnindexed = false)
    {
        // History stores accept only entries named after their own inventory identity, with no
        // pending replacements. They allow at most 4096 unindexed names. An unindexed name is
        // allowed only if it is the permitted incoming name, or, in review mode, a well-formed
        // history name.
        if (catalog.Entries.Concat(catalog.PendingDeletions.Select(pending => pending.Entry)).Any(entry => entry.Name != RollingName(entry.InventoryId))
            || catalog.PendingReplacements.Length != 0
            || catalog.UnindexedNames.Length > 4096
            || catalog.UnindexedNames.Any(unindexed => unindexed != allowedIncoming && (!reviewUnindexed || !TryRollingName(unindexed, out _))))
            throw new InvalidDataException("The history store contains non-history or unresolved inventory data. Existing files were preserved.");
        // With checkDirectory false, only the catalog is checked and the directory listing is not
        // read.
        if (!checkDirectory) return;
        var allowed = new HashSet<string>(catalog.Entries.Select(entry => entry.Name).Concat(catalog.PendingDeletions.Select(pending => pending.Entry.Name)), StringComparer.Ordinal);
        if (allowedIncoming != null) allowed.Add(allowedIncoming);
        if (reviewUnindexed) allowed.UnionWith(catalog.UnindexedNames);
        using var directory = store.BorrowDirectory();
        // Any non-metadata file that is not a catalog entry, a pending deletion, the allowed
        // incoming name or, in review mode, an unindexed name stops the operation. Nothing is
        // removed.
        if (directory.Entries(cancellation).Any(name => !AnalysisPrivateNames.IsMetadata(name) && !allowed.Contains(name)))
            throw new InvalidDataException("The history directory contains unrelated private files. Automatic capture was stopped without removing them.");
    }

    private static bool IsOnlyWriteLimit(Exception failure)
    {
        if (failure is AnalysisInventoryWriteLimitException) return true;
        // An aggregate counts only if it has at least one inner exception and every inner
        // exception is itself only a write limit. Without the count check, an empty aggregate
        // would pass because All is true on an empty sequence.
        return failure is AggregateException aggregate && aggregate.InnerExceptions.Count != 0 && aggregate.InnerExceptions.All(IsOnlyWriteLimit);
    }

    private static bool PublicationUncertain(Exception failure)
    {
        if (failure is AnalysisPublicationUncertainException) return true;
        // A single uncertain publication anywhere in the aggregate tree makes the whole failure
        // uncertain.
        return failure is AggregateException aggregate && aggregate.InnerExceptions.Any(PublicationUncertain);
    }

    private static void RequireUnindexed(Contents data, AnalysisCatalogSnapshot catalog, string name, CancellationToken cancellation)
    {
        if (!data.Rolling) throw new InvalidOperationException("An isolated history owner is required.");
        ValidateRollingShape(data.Store, catalog, null, cancellation, true, true);
        // The name must still be listed as unindexed, using ordinal comparison.
        if (!catalog.UnindexedNames.Contains(name, StringComparer.Ordinal))
            throw new InvalidDataException("That copy is no longer unindexed. Refresh history before reviewing it.");
    }

    internal Task<IReadOnlyDictionary<Guid, ImmutableArray<(string, string)>>> ReadRecordedLocationsAsync(IReadOnlyCollection<AnalysisSavedEntry> entries, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // At most 8192 entries are read per call.
        if (entries.Count > 8192) throw new ArgumentOutOfRangeException(nameof(entries));
        return _owned.RunAsync<IReadOnlyDictionary<Guid, ImmutableArray<(string, string)>>>((data, token) =>
        {
            RequireProfile(data, token);
            var locations = new Dictionary<Guid, ImmutableArray<(string, string)>>();
            foreach (var entry in entries)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    using var read = AnalysisPrivateInventoryStore.BeginDatasetRead(data.Store.BorrowDirectory(), entry.Name, token);
                    // A file whose length differs from its catalog entry is skipped.
                    if (read.Stream.Length != entry.Bytes) continue;
                    var manifest = AnalysisInventoryFormat.ReadManifestOnly(read.Stream, LocationManifestBytes, token);
                    // Locations are recorded only when the manifest's identity matches the entry.
                    // Entries that cannot be read, or that fail these checks, are simply missing
                    // from the result.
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
