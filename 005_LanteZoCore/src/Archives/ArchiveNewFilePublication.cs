/*
 * Publishes a verified, privately staged new archive file under its final name as a journaled
 * transaction, then records and optionally runs cleanup of its sidecars. Publish checks the
 * transaction facts. It rechecks the retained inputs, the sidecars and the origin evidence, then
 * writes a creation-metadata sidecar. It then moves the journal through ReadyToPublish,
 * Publishing, Reconciling and Cleaning, ending at Committed or CleanupUnavailable when cleanup
 * allows. Every phase change goes through the local Commit, so the local facts follow only what
 * the journal accepted. LiveLease gives ArchiveCreationCleanup per-index access to the stage's
 * sidecar files, and its indexes line up with the catalog's artifacts.
 */
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

internal static class ArchiveNewFilePublication
{
    /// <summary>
    /// Runs Publish on the thread pool; if ct is already cancelled, Task.Run returns a cancelled
    /// task without calling Publish. Cleanup runs only when the caller passes true.
    /// </summary>
    internal static Task<ArchiveNewFilePublicationResult> PublishAsync<T>(
        JobJournal journal,
        ArchivePreparedContainer<T> prepared,
        IReadOnlyDictionary<int, ArchiveRetainedBinding> captured,
        Func<ArchiveArtifactReservation, T> create,
        CancellationToken ct,
        bool cleanup = false)
        where T : class, IArchiveRetainedStage
        => Task.Run(() => Publish(journal, prepared, captured, create, ct, cleanup), ct);

    private static ArchiveNewFilePublicationResult Publish<T>(
        JobJournal journal,
        ArchivePreparedContainer<T> prepared,
        IReadOnlyDictionary<int, ArchiveRetainedBinding> captured,
        Func<ArchiveArtifactReservation, T> create,
        CancellationToken ct,
        bool cleanup)
        where T : class, IArchiveRetainedStage
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(prepared);
        ArgumentNullException.ThrowIfNull(captured);
        ArgumentNullException.ThrowIfNull(create);
        ct.ThrowIfCancellationRequested();
        var facts = prepared.Facts;
        // Only a new-file creation qualifies: no original, record version 5, Verifying phase, a
        // verified stage version equal to the prepared stage's, creation metadata present, and a
        // stage that supports create publication. Any miss throws before the journal is touched.
        if (facts.Original is not null
            || facts.RecordVersion is not 5
            || facts.Phase is not ArchiveTransactionPhase.Verifying
            || facts.VerifiedStage is null
            || facts.VerifiedStage != prepared.Verified.Stage.Version
            || prepared.CreationMetadata is null
            || prepared.Stage is not IArchiveCreatePublicationStage publication)
        {
            throw Unsupported();
        }
        journal.RequireCurrentArchiveTransaction(facts);
        // Snapshots the bindings into a new dictionary so that every later check sees the same set
        // of entries.
        var inputs = captured.ToDictionary();
        // Only the file name is kept, because the publication stage claims the name inside its own
        // reviewed destination.
        string target = Path.GetFileName(facts.ArchivePath);
        ArchiveSealedSidecar<T>? applicationMetadataSidecar = null;
        // Marks the point after which the new name may exist; the catch block uses it to choose
        // recovery over preparation review.
        bool rename = false;
        try
        {
            // The first round of checks runs before anything is written.
            EnsureRetainedTargetsMatchReview(inputs, prepared.Verified, reopen: false, ct);
            EnsureRetainedSidecarsMatch(prepared, null, ct);
            EnsureOriginEvidenceMatches(prepared, inputs, ct);
            ArchiveCreatePublicationReview destination = publication.ReviewCreate(prepared.Verified.Stage, target, ct);
            var metadata = new ArchiveCreationMetadata(facts, destination);
            applicationMetadataSidecar = ArchiveJournaledSidecar.WriteCreationMetadata(
                journal,
                facts,
                prepared.CreationMetadata,
                create,
                metadata,
                ct);
            // Writing the metadata sidecar journals a new sidecar, so the returned facts replace
            // the local copy.
            facts = applicationMetadataSidecar.Facts;
            publication.Review(prepared.Verified.Stage, ct);

            // The checks repeat around the ReadyToPublish commit; the round after it uses reopen
            // to also re-read input file metadata and directories.
            EnsureRetainedTargetsMatchReview(inputs, prepared.Verified, reopen: false, ct);
            EnsureRetainedSidecarsMatch(prepared, applicationMetadataSidecar, ct);
            Commit(facts.AdvanceCreationPublication(ArchiveTransactionPhase.ReadyToPublish, metadata.Sha256));
            publication.Review(prepared.Verified.Stage, ct);
            EnsureRetainedTargetsMatchReview(inputs, prepared.Verified, reopen: true, ct);
            EnsureRetainedSidecarsMatch(prepared, applicationMetadataSidecar, ct);

            // Cancellation is last honoured here; rename is set before ClaimNewName, so a failure
            // inside the claim is still handled as a possible rename.
            ct.ThrowIfCancellationRequested();
            Commit(facts.AdvanceCreationPublication(ArchiveTransactionPhase.Publishing));
            ct.ThrowIfCancellationRequested();
            rename = true;
            publication.ClaimNewName(target, destination, ct);

            // Once the name is claimed, reconciliation uses CancellationToken.None and is not
            // abandoned on cancellation.
            ArchiveFileObservation published = publication.ReviewPublished(target, destination, CancellationToken.None);
            Commit(facts.AdvanceCreationPublication(ArchiveTransactionPhase.Reconciling, null, published.Version));
            EnsureRetainedTargetsMatchReview(inputs, prepared.Verified, reopen: false, CancellationToken.None);
            EnsureRetainedSidecarsMatch(prepared, applicationMetadataSidecar, CancellationToken.None);
            // Re-read after the checks, so the cleanup catalog holds the latest observation of the
            // published file.
            published = publication.ReviewPublished(target, destination, CancellationToken.None);

            Commit(facts.AdvanceCreationPublication(ArchiveTransactionPhase.Cleaning));
            // The map includes the new metadata sidecar; ToDictionary throws on a duplicate
            // identity, and the lookup below throws if the journal lists an identity not present
            // here.
            var sealedSidecars = prepared.Sidecars
                .Concat([applicationMetadataSidecar])
                .ToArray();
            var byId = sealedSidecars.ToDictionary(
                static sidecar => sidecar.Observation.Version.Identity,
                StringComparer.Ordinal);
            // Ordered like facts.Sidecars, so index i here matches facts.Sidecars[i] and catalog
            // artifact i.
            var sidecars = facts.Sidecars.Select(sidecar => byId[sidecar.Identity]).ToArray();
            var catalog = ArchiveCreationCleanupFacts.Begin(
                facts,
                published,
                sidecars
                    .Select((sidecar, index) => ArchiveContentCleanupArtifact.Capture(
                        facts.Sidecars[index].Path,
                        facts.Sidecars[index].Role == ArchiveSidecarRole.OriginEvidence
                            ? ArchiveArtifactKind.OriginEvidence
                            : ArchiveArtifactKind.Metadata,
                        sidecar.Observation))
                    .ToArray(),
                destination.DestinationParentIdentity);
            // The catalog is journaled before any deletion.
            journal.ArchiveCreationCleanup(catalog);
            // Cleanup runs only if requested and every sidecar file supports owned cleanup, which
            // the lease's casts depend on.
            if (cleanup && sidecars.All(static sidecar =>
                sidecar.File is IArchiveContentUpdateStage or IArchiveOwnedCleanupFile))
            {
                using var cleanupRun = new ArchiveCreationCleanup(
                    new LiveLease<T>(journal, catalog, prepared.Stage, published, sidecars));
                try
                {
                    catalog = cleanupRun.Execute(ct);
                }
                catch (Exception exception)
                    when (exception is OperationCanceledException or IOException
                        or UnauthorizedAccessException or NotSupportedException
                        or System.ComponentModel.Win32Exception)
                {
                    // For the listed exceptions, the partial progress in cleanupRun.Facts is kept;
                    // other exceptions reach the outer catch.
                    catalog = cleanupRun.Facts;
                }
            }
            // Resolved leads to Committed. Unreviewed artifacts lead to CleanupUnavailable with
            // their paths. Otherwise the phase stays Cleaning. Example: three artifacts,
            // ReviewedCount 1, not resolved, so CleanupUnavailable lists the last two paths.
            if (catalog.IsResolved || catalog.ReviewedCount < catalog.Artifacts.Count)
            {
                Commit(facts.AdvanceCreationPublication(
                    catalog.IsResolved
                        ? ArchiveTransactionPhase.Committed
                        : ArchiveTransactionPhase.CleanupUnavailable,
                    null,
                    null,
                    catalog.Artifacts.Skip(catalog.ReviewedCount).Select(static artifact => artifact.Path).ToArray()));
            }
            return new ArchiveNewFilePublicationResult(published, facts, catalog);
        }
        catch
        {
            // Once the rename may have happened, the journal needs recovery; before that, only a
            // preparation review.
            if (rename)
            {
                journal.RequireRecovery();
            }
            else
            {
                journal.RequirePreparationReview();
            }
            try
            {
                // Recording the review is best effort; any exception here is discarded so that the
                // original exception is the one rethrown.
                facts = journal.RecordArchiveCreationReview(facts.Nonce, recoveryNeeded: rename);
            }
            catch
            {
            }
            throw;
        }
        finally
        {
            // Disposes the metadata sidecar on both success and failure.
            applicationMetadataSidecar?.Dispose();
        }

        // Writes the journal first, so facts changes only if the journal write succeeded.
        void Commit(ArchiveTransactionFacts next)
        {
            journal.ArchiveTransaction(next);
            facts = next;
        }
    }

    /// <summary>
    /// Equal counts plus every captured key found in the reviewed inputs means both sides hold the
    /// same sources. A null binding or a mismatch throws. Reopen additionally re-reviews each
    /// input's metadata and every reviewed directory.
    /// </summary>
    private static void EnsureRetainedTargetsMatchReview(
        IReadOnlyDictionary<int, ArchiveRetainedBinding> captured,
        ArchiveVerifiedNativeStage reviewed,
        bool reopen,
        CancellationToken cancellation)
    {
        if (captured.Count != reviewed.Inputs.Count)
        {
            throw Unsupported();
        }
        foreach ((var source, var input) in captured)
        {
            cancellation.ThrowIfCancellationRequested();
            if (input is null
                || !reviewed.Inputs.TryGetValue(source, out var expected)
                || !input.Reviewed.Matches(expected))
            {
                throw Unsupported();
            }
            if (reopen)
            {
                input.File.ReviewMetadata(expected, cancellation);
            }
        }
        if (reopen)
        {
            foreach (var observed in reviewed.Directories.Values)
            {
                observed.Review(cancellation);
            }
        }
    }

    /// <summary>
    /// Each prepared sidecar is reviewed against its recorded observation; the metadata sidecar is
    /// included only once it has been written.
    /// </summary>
    private static void EnsureRetainedSidecarsMatch<T>(
        ArchivePreparedContainer<T> prepared,
        ArchiveSealedSidecar<T>? metadata,
        CancellationToken cancellation)
        where T : class, IArchiveRetainedStage
    {
        foreach (var sidecar in prepared.Sidecars)
        {
            sidecar.File.Review(sidecar.Observation, cancellation);
        }
        if (metadata is not null)
        {
            metadata.File.Review(metadata.Observation, cancellation);
        }
    }

    /// <summary>
    /// Single throws unless exactly one sidecar carries the origin-evidence identity. The digest is
    /// recomputed from that file, its recorded length and hash, the scope, and the inputs and
    /// directories sorted by key. It must equal the verified stage's origin digest.
    /// </summary>
    private static void EnsureOriginEvidenceMatches<T>(
        ArchivePreparedContainer<T> prepared,
        IReadOnlyDictionary<int, ArchiveRetainedBinding> captured,
        CancellationToken cancellation)
        where T : class, IArchiveRetainedStage
    {
        var sidecar = prepared.Sidecars.Single(s =>
            s.Observation.Version.Identity == prepared.Facts.OriginEvidenceIdentity);
        var version = sidecar.Observation.Version;
        var observed = ArchiveCreationOrigin.Review(
            sidecar.File.OpenReadView(sidecar.Observation, cancellation),
            new ArchiveOriginEvidenceInfo(version.Length, version.Sha256),
            new ArchiveOriginEvidenceScope(
                prepared.Facts.Nonce,
                prepared.Facts.Profile,
                ArchiveOriginOperation.CreateFromFile,
                checked(captured.Count + prepared.Verified.Directories.Count)),
            [.. captured.OrderBy(static pair => pair.Key).Select(pair => pair.Value.Reviewed)],
            prepared.Verified.Stage.Origin.Format,
            cancellation,
            [.. prepared.Verified.Directories.OrderBy(pair => pair.Key)
                .Select(pair => pair.Value.Reviewed)]);
        if (observed.Digest != prepared.Verified.Stage.Origin.Digest)
        {
            throw Unsupported();
        }
    }

    /// <summary>
    /// Every qualification or match failure in this class surfaces as this PublicationUnavailable
    /// exception.
    /// </summary>
    private static ArchiveWriteException Unsupported() => new(
        ArchiveWriteReason.PublicationUnavailable,
        "This transaction does not qualify for private new-file publication with its " +
        "required provenance; retain its evidence without replacement.");

    /// <summary>The live same-process lease around what the reviewed stage really owns.</summary>
    private sealed class LiveLease<T> : IArchiveCreationCleanupLease, IDisposable
        where T : class, IArchiveRetainedStage
    {
        private readonly JobJournal journal;

        /// <summary>
        /// Per-index flags, aligned with files and catalog.Artifacts, that HasArtifact and
        /// RequireArtifactAbsent read.
        /// </summary>
        private readonly bool[] removed;

        /// <summary>
        /// Holds the catalog given at construction; the lease never replaces it.
        /// </summary>
        private ArchiveCreationCleanupFacts catalog;

        private T target;

        private ArchiveFileObservation published;

        private IReadOnlyList<ArchiveSealedSidecar<T>> files;

        public LiveLease(
            JobJournal journal,
            ArchiveCreationCleanupFacts catalog,
            T target,
            ArchiveFileObservation published,
            IReadOnlyList<ArchiveSealedSidecar<T>> files)
        {
            this.journal = journal;
            this.catalog = catalog;
            this.target = target;
            this.published = published;
            this.files = files;
            removed = new bool[files.Count];
        }

        public JobJournal Journal => journal;
        public ArchiveCreationCleanupFacts Catalog => catalog;

        public void ReviewTarget(CancellationToken ct) => target.Review(published, ct);
        public bool HasArtifact(int index) => !removed[index];
        /// <summary>
        /// Dispatches on the file's capability; the cast succeeds because Publish builds a lease
        /// only when every file has one of the two interfaces.
        /// </summary>
        public void ReviewArtifact(int index, CancellationToken ct)
        {
            if (files[index].File is IArchiveContentUpdateStage content)
            {
                content.ReviewOwnedCleanup(catalog.Artifacts[index], published.ParentIdentity, ct);
            }
            else
            {
                ((IArchiveOwnedCleanupFile)files[index].File).ReviewOwnedCleanup(
                    catalog.Artifacts[index],
                    published.ParentIdentity,
                    ct);
            }
        }

        public void DeleteArtifact(int index, CancellationToken ct)
        {
            if (files[index].File is IArchiveContentUpdateStage content)
            {
                content.DeleteOwnedCleanup(catalog.Artifacts[index], published.ParentIdentity, ct);
            }
            else
            {
                ((IArchiveOwnedCleanupFile)files[index].File).DestroyOwnedCleanup(
                    catalog.Artifacts[index],
                    published.ParentIdentity,
                    ct);
            }
            // Set only after the delete returns, so a throwing delete leaves the artifact counted
            // as present.
            removed[index] = true;
        }
        public void RequireArtifactAbsent(int index)
        {
            if (!removed[index])
            {
                throw Unsupported();
            }
        }
        /// <summary>
        /// Only a private creation stage has a stage folder to remove; other targets are left as
        /// they are.
        /// </summary>
        public void FinishArtifacts(CancellationToken ct)
        {
            if (target is IArchivePrivateCreationStage privateTarget)
            {
                privateTarget.RemovePrivateStageFolder(ct);
            }
        }
        public void Dispose()
        {
        }
    }
}
