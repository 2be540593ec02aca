/*
 * Holds one archive job's native handles. The target directory and, for an amendment, the
 * admission-checked original are opened in the constructor; a private stage directory is created
 * on the first Reserve and tied to that nonce. Publish either publishes a new file or runs
 * UnixArchiveExchangeUpdate, then pins the published name to a fresh handle that ReviewPublication
 * reads. When an exchange ends journaled as NotPublished, Publish cleans the stage unless
 * artifacts are retained, then rethrows. CleanupPublication and DiscardUnpublished settle the
 * stage afterwards, and Dispose releases the handles in a fixed order.
 */
using System.Runtime.Versioning;
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives.Unix;

/// <summary>
/// One archive job's native authority resources for the host.  This is the
/// <c>IArchiveJobNativeScope</c> body of the Unix composition: the target
/// directory and, for an amendment, its retained original, opened before any
/// work and held for the job's life.
/// </summary>
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("macos")]
internal sealed class UnixArchiveJobScope : IArchiveJobNativeScope<UnixArchiveFile>
{
    readonly UnixArchiveDirectory target;
    readonly UnixArchiveFile? original;
    readonly CancellationToken ct;
    readonly bool retainArtifacts;
    /// <summary>
    /// Null until the first Reserve. privateNonce records the nonce that created it.
    /// </summary>
    UnixArchiveDirectory? privateDirectory;
    Guid privateNonce;
    /// <summary>
    /// Set only when an exchange publication succeeds. Cleanup and Dispose both depend on whether
    /// it is null.
    /// </summary>
    UnixArchiveExchangeUpdateResult<UnixArchiveFile>? update;
    readonly string leaf;

    /// <summary>The published object, reopened under the archive name as an
    /// independent handle after publication.</summary>
    UnixArchiveFile? publicationTarget;
    ArchiveFileObservation? publishedObservation;
    /// <summary>
    /// Appended to ReviewPublication's error when pinning failed.
    /// </summary>
    string? publicationPinFailure;
    /// <summary>
    /// Set once an artifact is created in the private directory. It prevents Dispose from removing
    /// that directory as empty.
    /// </summary>
    bool createdInPrivateDirectory;

    /// <summary>
    /// Null for a new archive. Otherwise it binds the original to the observation taken when it was
    /// opened.
    /// </summary>
    public ArchiveRetainedBinding? Original { get; }

    internal UnixArchiveJobScope(ArchivePlan plan, CancellationToken ct,
        bool retainArtifacts)
    {
        this.ct = ct;
        this.retainArtifacts = retainArtifacts;
        ct.ThrowIfCancellationRequested();
        leaf = Path.GetFileName(plan.ArchivePath);
        // A path with no directory part throws ArgumentException before anything is opened.
        target = UnixArchiveDirectory.Open(
            Path.GetDirectoryName(plan.ArchivePath) ?? throw new ArgumentException(
            "A target directory is required."));
        try
        {
            if (plan.Baseline is not null)
            {
                original = target.OpenSource(Path.GetFileName(plan.ArchivePath),
                    85_899_345_920L);
                original.RequireUpdateAdmissible(ct);
                Original = new(original, ((IArchiveRetainedFile)original).Observe(ct));
            }
        }
        catch
        {
            try { original?.Dispose(); }
            finally { target.Dispose(); }
            throw;
        }
    }
    public IArchiveSelectionTree OpenInputTree(string path) => UnixArchiveSelectionTree.Open(path);
    public ArchiveArtifactReservation Reserve(Guid nonce, ArchiveArtifactKind kind, long maximum)
    {
        // Example: Reserve(A) creates the directory, a second Reserve(A) reuses it, and Reserve(B)
        // then throws InvalidRequest.
        if (privateDirectory is null)
        {
            privateDirectory = target.CreatePrivateStageDirectory(nonce, ct);
            privateNonce = nonce;
        }
        else if (privateNonce != nonce)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "One archive scope prepares one transaction.");
        }

        return privateDirectory.ReserveArtifact(nonce, (UnixArchiveArtifactKind)kind,
            maximum);
    }

    public UnixArchiveFile Create(ArchiveArtifactReservation reservation)
    {
        // A reservation whose parent is not the private directory, including any reservation made
        // before Reserve, is created directly in the target.
        if (privateDirectory is null
            || reservation.ParentIdentity != privateDirectory.Identity.ToString())
        {
            return target.CreateArtifact(reservation);
        }
        createdInPrivateDirectory = true;
        return privateDirectory.CreateArtifact(reservation);
    }

    /// <summary>
    /// Publishes a new archive or exchanges an amended original.  Every
    /// success pins the published name to a handle for review and cleanup.
    /// </summary>
    public ArchiveJobPublication Publish(JobJournal journal,
        ArchivePreparedContainer<UnixArchiveFile> prepared,
        IReadOnlyDictionary<int, ArchiveRetainedBinding> inputs,
        CancellationToken token)
    {
        // Publication requires a stage directory created by an earlier Reserve.
        if (privateDirectory is null)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.InvalidRequest,
                "The transaction has no private stage folder.");
        }
        if (original is null)
        {
            // The new-file path waits synchronously, passes Create as the artifact factory, and
            // asks for cleanup only when artifacts are not retained.
            ArchiveNewFilePublicationResult published = ArchiveNewFilePublication
                .PublishAsync(journal, prepared, inputs, Create, token,
                    !retainArtifacts).GetAwaiter().GetResult();
            PinPublication(published.Published);
            return new(published.Published, published.Facts.UnresolvedArtifacts) { CleanupNeedsReview = !published.Cleanup.IsResolved };
        }

        try
        {
            update = UnixArchiveExchangeUpdate.Publish(journal, prepared,
                target, privateDirectory, original, inputs, token);
        }
        catch (Exception publishError) when (NotPublished(journal, prepared))
        {
            // The name still has its original binding.  Cleanup failures here
            // do not replace the publication failure already in hand.  The
            // retain option keeps the private stage on disk instead of
            // clearing it.
            publishError.Data["LanteZo.ArchiveNothingPublished"] = true;
            if (retainArtifacts) throw;
            // Cleanup runs with CancellationToken.None and swallows its listed failures, so the
            // publication error in hand is the one rethrown.
            try
            {
                using UnixArchiveExchangeUpdateResult<UnixArchiveFile> abandoned = UnixArchiveExchangeUpdate.NotPublished(journal,
                    prepared, privateDirectory);
                abandoned.Cleanup(journal, CancellationToken.None);
            }
            catch (Exception error) when (error is ArchiveWriteException or IOException
                or UnauthorizedAccessException or InvalidOperationException)
            {
            }
            throw;
        }
        PinPublication(update.Published);
        return new(update.Published, update.RetainedArtifacts);
    }

    /// <summary>
    /// Never throws for a missing or replaced name. It records a failure message that
    /// ReviewPublication reports later.
    /// </summary>
    void PinPublication(ArchiveFileObservation published)
    {
        publishedObservation = published;
        try
        {
            publicationTarget = target.OpenSource(leaf, published.Version.Length);
            // A different object under the name means the pin is released rather than kept.
            if (((IArchiveRetainedFile)publicationTarget).ObjectIdentity != published
                .Version.Identity)
            {
                publicationTarget.Dispose();
                publicationTarget = null;
                publicationPinFailure = "Another object now has the archive name.";
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            publicationPinFailure = error.Message;
        }
    }

    public void ReviewPublication(ArchiveJobPublication published,
        bool verifyBytes, CancellationToken token)
    {
        // Requires a pinned handle and the same observation that was pinned.
        if (publicationTarget is null || published.Published != publishedObservation)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.NeedsReview,
                "The published archive no longer has its live native move reader. "
                + publicationPinFailure);
        }
        IArchiveRetainedFile retained = publicationTarget;
        if (verifyBytes)
        {
            retained.Review(published.Published, token);
            return;
        }
        // Without byte verification, opening and closing a read view against the observation is
        // the whole check.
        using (retained.OpenReadView(published.Published, token)) { }
    }

    /// <summary>
    /// Settles a transaction that cannot finish its own publication or
    /// cleanup: discards the private stage folder when the journal allows it,
    /// or names the folder for explicit review.
    /// </summary>
    public (bool NeedsRecovery, string? DeferredStage, string? Error) DiscardUnpublished(
        JobJournal journal, CancellationToken token)
    {
        ArchiveTransactionFacts? facts = journal.DiscardableArchiveTransaction();
        // With no discardable transaction, the journal's recovery state is reported along with any
        // stage path.
        if (facts is null)
        {
            return (journal.NeedsRecovery, privateDirectory?.DisplayPath, null);
        }

        // Retaining artifacts or having no stage directory leaves recovery pending. The path falls
        // back to the journal's stage path.
        if (retainArtifacts || privateDirectory is null)
        {
            return (true, privateDirectory?.DisplayPath ?? facts.StagePath, null);
        }
        try
        {
            using var discard = new ArchiveTransactionDiscard(
                UnixArchiveDiscard.Live(journal, facts, privateDirectory));
            discard.Execute(token);
            return (journal.NeedsRecovery, null, null);
        }
        catch (Exception error) when (error is ArchiveWriteException or IOException
            or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // A failed discard reports recovery, the stage path and the error text instead of
            // throwing.
            return (true, privateDirectory.DisplayPath, error.Message);
        }
    }

    static bool NotPublished(JobJournal journal,
        ArchivePreparedContainer<UnixArchiveFile> prepared)
    {
        try
        {
            return journal.CurrentArchiveExchangeUpdate(prepared.Facts.Nonce).Phase
                == ArchiveExchangeUpdatePhase.NotPublished;
        }
        catch (InvalidOperationException)
        {
            // A journal with no current exchange entry throws here. Returning false keeps the
            // filter in Publish from matching.
            return false;
        }
    }

    public ArchiveJobPublication CleanupPublication(JobJournal journal,
        ArchiveJobPublication published, CancellationToken token)
    {
        // Skipped when artifacts are retained, on the new-file path where update is null, or when
        // already cancelled. The publication is then returned unchanged.
        if (retainArtifacts || update is null || token.IsCancellationRequested)
            return published;
        try
        {
            update.Cleanup(journal, token);
        }
        catch (Exception error) when (error is OperationCanceledException or ArchiveWriteException
            or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Content cleanup failures are journal facts.  They do not change
            // the replaced archive or its retained artifacts.
        }
        return new(published.Published, update.RetainedArtifacts)
        {
            CleanupNeedsReview = !update.Facts.IsResolved
        };
    }

    /// <summary>
    /// Nested finally blocks attempt each release even if an earlier one throws. The target is
    /// always released last.
    /// </summary>
    public void Dispose()
    {
        try { publicationTarget?.Dispose(); update?.Dispose(); }
        finally
        {
            try { original?.Dispose(); }
            finally
            {
                // The stage directory is removed only when nothing was created in it and no
                // exchange result exists. Its removal failures are ignored.
                if (privateDirectory is not null && !createdInPrivateDirectory && update is null)
                {
                    try { privateDirectory.RemoveEmptyPrivateStageDirectory(CancellationToken.None); }
                    catch (Exception error) when (error is ArchiveWriteException or IOException
                        or UnauthorizedAccessException or ObjectDisposedException) { }
                }
                try { privateDirectory?.Dispose(); }
                finally { target.Dispose(); }
            }
        }
    }
}
