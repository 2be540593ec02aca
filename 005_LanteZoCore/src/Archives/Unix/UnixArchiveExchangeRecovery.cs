/*
 * Reopens a retained journal and drives the one recorded Unix archive exchange update with a given
 * nonce either to a resolved state or to NeedsReview. Open checks the journal against an expected
 * SHA-256 when one is given. Inspect reports which side of the exchange is published and which
 * cleanup names remain, without writing anything. Resume classifies an exchange that never reached
 * Exchanged, destroys the remaining cleanup targets in recorded order, removes the private folder
 * and records Completed. Every state change goes through Append, so Facts follows the journal.
 * Finish closes the journal only after resolution, and Dispose releases the journal lease.
 */
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

using System.Runtime.InteropServices;

namespace LanteZo.Core.Archives.Unix;

internal sealed class UnixArchiveExchangeRecovery : IDisposable
{
    private readonly UnixArchiveRecoveryJournal journalLease;
    private readonly Guid nonce;

    private JobJournal Journal => journalLease.Journal;

    /// <summary>
    /// Starts as the record retained in the journal. Each later value is a record that Append has
    /// already written.
    /// </summary>
    internal ArchiveExchangeUpdateFacts Facts { get; private set; }

    private UnixArchiveExchangeRecovery(
        UnixArchiveRecoveryJournal journal,
        Guid nonce
    )
    {
        journalLease = journal;
        this.nonce = nonce;
        // Single throws InvalidOperationException when no update has this nonce or when several
        // do. Open wraps that failure.
        Facts = journal.Journal.RetainedArchiveRecovery().ExchangeUpdates
            .Single(f => f.Nonce == nonce);
    }

    internal static UnixArchiveExchangeRecovery Open(
        string journalPath,
        Guid nonce,
        CancellationToken ct,
        string? expectedJournalSha256 = null
    )
    {
        // With an expected hash, the journal is opened against that SHA-256. Without one, the
        // current journal is opened.
        UnixArchiveRecoveryJournal journal = expectedJournalSha256 is null
            ? UnixArchiveRecoveryJournal.OpenCurrent(journalPath, ct)
            : UnixArchiveRecoveryJournal.Open(journalPath, expectedJournalSha256, ct);
        try
        {
            return new UnixArchiveExchangeRecovery(journal, nonce);
        }
        catch (Exception cause) when (cause is InvalidOperationException or ArgumentException)
        {
            journal.Dispose();
            throw new ArchiveWriteException(
                ArchiveWriteReason.NeedsReview,
                "The journal lacks a complete matching Unix exchange record; retain every artifact.",
                cause);
        }
        catch
        {
            journal.Dispose();
            throw;
        }
    }

    // A read-only look: it never changes the retained journal, moves nothing
    // and removes nothing.
    internal sealed record Inspection(
        bool Published,
        IReadOnlyList<string> Present,
        IReadOnlyList<string> Absent,
        string PrivateDirectory,
        bool PrivateDirectoryPresent
    );

    internal Inspection Inspect(CancellationToken ct)
    {
        if (Facts.IsResolved)
        {
            return new Inspection(
                Facts.WasPublished,
                Array.Empty<string>(),
                Array.Empty<string>(),
                Facts.PrivateDirectoryPath,
                PrivateDirectoryPresent: false);
        }
        if (Facts.Phase == ArchiveExchangeUpdatePhase.NeedsReview)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.NeedsReview,
                "This archive update was recorded as needing review; its files are retained.");
        }
        using UnixArchiveDirectory target = UnixArchiveDirectory.Open(
            Path.GetDirectoryName(Facts.ArchivePath)!);
        // Identities are compared as strings. A folder that was replaced under the same path fails
        // here.
        if (target.Identity.ToString() != Facts.PublicParentIdentity)
        {
            throw Review("The archive folder is no longer the recorded folder.");
        }
        string privateName = Path.GetFileName(Facts.PrivateDirectoryPath);
        // A missing private folder is accepted only when every recorded cleanup step has finished.
        // Otherwise, objects that should still exist have vanished.
        if (target.ObserveName(privateName) is null)
        {
            if (Facts.CleanedCount != Facts.CleanupCount)
            {
                throw Review("The private stage folder is missing before its recorded cleanup finished.");
            }
            return new Inspection(
                Facts.WasPublished,
                Array.Empty<string>(),
                Array.Empty<string>(),
                Facts.PrivateDirectoryPath,
                PrivateDirectoryPresent: false);
        }
        using UnixArchiveDirectory privateDirectory = target.OpenPrivateStageDirectory(
            privateName,
            Facts.PrivateDirectoryIdentity);
        bool published = Facts.WasPublished;
        // Before Exchanged, the published flag comes from what the names hold. Original under the
        // archive name with Stage in the private folder means no exchange happened. The swapped
        // pairing counts only in the ExchangeIntent phase.
        if (Facts.Phase < ArchiveExchangeUpdatePhase.Exchanged)
        {
            string? archived = target.ObserveName(
                Path.GetFileName(Facts.ArchivePath))?.ToString();
            string? private_ = privateDirectory.ObserveName(
                Path.GetFileName(Facts.StagePath))?.ToString();
            if (archived == Facts.Original.Identity && private_ == Facts.Stage.Identity)
            {
                published = false;
            }
            else if (
                Facts.Phase == ArchiveExchangeUpdatePhase.ExchangeIntent
                && archived == Facts.Stage.Identity
                && private_ == Facts.Original.Identity
            )
            {
                published = true;
            }
            else
            {
                throw Review("The archive name and the private stage name do not match either recorded side of the exchange.");
            }
        }

        List<string> present = [];
        List<string> absent = [];
        // Indices below Sidecars.Count name sidecars, and the rest name the stage path. For
        // example, with 2 sidecars, CleanupCount 3 and CleanedCount 1, this checks sidecar 1 and
        // then the stage path.
        for (int index = Facts.CleanedCount; index < Facts.CleanupCount; index++)
        {
            ct.ThrowIfCancellationRequested();
            string path = index < Facts.Sidecars.Count
                ? Facts.Sidecars[index].Path
                : Facts.StagePath;
            string leaf = Path.GetFileName(path);
            (privateDirectory.ObserveName(leaf) is null ? absent : present).Add(path);
        }
        return new Inspection(
            published,
            present.AsReadOnly(),
            absent.AsReadOnly(),
            Facts.PrivateDirectoryPath,
            PrivateDirectoryPresent: true);
    }

    internal ArchiveExchangeUpdateFacts Resume(CancellationToken ct)
    {
        if (Facts.IsResolved)
        {
            return Facts;
        }
        if (Facts.Phase == ArchiveExchangeUpdatePhase.NeedsReview)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.NeedsReview,
                "This archive update was recorded as needing review; its files are retained.");
        }

        try
        {
            using UnixArchiveDirectory target = UnixArchiveDirectory.Open(
                Path.GetDirectoryName(Facts.ArchivePath)!);
            if (target.Identity.ToString() != Facts.PublicParentIdentity)
            {
                throw Review("The archive folder is no longer the recorded folder.");
            }
            string privateName = Path.GetFileName(Facts.PrivateDirectoryPath);
            string stageLeaf = Path.GetFileName(Facts.StagePath);
            string archiveLeaf = Path.GetFileName(Facts.ArchivePath);

            // When the folder is gone and cleanup is recorded as finished, Resume records
            // Completed without any file work.
            if (target.ObserveName(privateName) is null)
            {
                if (Facts.CleanedCount != Facts.CleanupCount)
                {
                    throw Review("The private stage folder is missing before its recorded cleanup finished.");
                }
                Append(Facts.Advance(ArchiveExchangeUpdatePhase.Completed));
                return Facts;
            }
            using UnixArchiveDirectory privateDirectory = target.OpenPrivateStageDirectory(
                privateName,
                Facts.PrivateDirectoryIdentity);

            // Classify either records NotPublished or Exchanged, or it throws. The cleanup loop
            // therefore always starts from a classified state.
            if (Facts.Phase < ArchiveExchangeUpdatePhase.Exchanged)
            {
                Classify(target, privateDirectory, archiveLeaf, stageLeaf, ct);
            }

            // Each step records CleanupIntent before the destroy and Cleaned after it. After an
            // interruption the name may already be gone, and the code accepts that absence and
            // just records Cleaned.
            while (Facts.CleanedCount < Facts.CleanupCount)
            {
                ct.ThrowIfCancellationRequested();
                (string path, ArchiveObjectVersion version, string guard) = Facts.CleanupTarget(Facts.CleanedCount);
                string leaf = Path.GetFileName(path);
                // Skips a second intent record when the run resumes from CleanupIntent.
                if (Facts.Phase != ArchiveExchangeUpdatePhase.CleanupIntent)
                {
                    Append(Facts.Advance(ArchiveExchangeUpdatePhase.CleanupIntent));
                }
                if (privateDirectory.ObserveName(leaf) is { } observed)
                {
                    if (observed.ToString() != version.Identity)
                    {
                        throw Review("A recorded private object was replaced; retain it.");
                    }
                    using UnixArchiveFile file = privateDirectory.OpenOwnedForCleanup(
                        leaf,
                        version.Identity,
                        version.Length);
                    // CancellationToken.None means cancellation cannot stop a destroy after its
                    // intent has been recorded.
                    file.DestroyOwned(version, guard, CancellationToken.None);
                }
                Append(Facts.Advance(ArchiveExchangeUpdatePhase.Cleaned));
            }
            privateDirectory.RemoveEmptyPrivateStageDirectory(CancellationToken.None);
            Append(Facts.Advance(ArchiveExchangeUpdatePhase.Completed));
            return Facts;
        }
        catch (Exception cause) when (cause is not OperationCanceledException)
        {
            // Cancellation is left out of this catch, so the last recorded phase stays resumable.
            // Every other failure records NeedsReview, unless the update is already resolved or
            // already marked for review.
            try
            {
                if (!Facts.IsResolved && Facts.Phase != ArchiveExchangeUpdatePhase.NeedsReview)
                {
                    Append(Facts.Advance(ArchiveExchangeUpdatePhase.NeedsReview));
                }
            }
            catch
            {
                // The previous durable phase remains the authority when even
                // that review record cannot be written.
            }
            throw;
        }
    }

    /// <summary>
    /// Decides the state before Exchanged from the objects under the archive name and the stage
    /// name. Original outside with Stage inside records NotPublished. The swapped pairing is
    /// accepted only from ExchangeIntent, and only after the published file's version and promised
    /// metadata digest and the retained original's version all match the record.
    /// </summary>
    private void Classify(
        UnixArchiveDirectory target,
        UnixArchiveDirectory privateDirectory,
        string archiveLeaf,
        string stageLeaf,
        CancellationToken ct
    )
    {
        string? archived = target.ObserveName(archiveLeaf)?.ToString();
        string? private_ = privateDirectory.ObserveName(stageLeaf)?.ToString();
        bool oldOutside = archived == Facts.Original.Identity && private_ == Facts.Stage.Identity;
        bool published = archived == Facts.Stage.Identity && private_ == Facts.Original.Identity;
        if (oldOutside)
        {
            Append(Facts.Advance(ArchiveExchangeUpdatePhase.NotPublished));
            return;
        }
        // Any pairing other than these two, or the swapped pairing outside ExchangeIntent, sends
        // the update to review.
        if (!published || Facts.Phase != ArchiveExchangeUpdatePhase.ExchangeIntent)
        {
            throw Review("The archive name and the private stage name do not match either recorded side of the exchange.");
        }

        using UnixArchiveFile archivedFile = target.OpenSource(archiveLeaf, Facts.Stage.Length);
        if (archivedFile.CaptureVersion(ct) != Facts.Stage)
        {
            throw Review("The published archive differs from the verified stage.");
        }
        // The digest covers the outer metadata together with what ReadOrigin returns. It must
        // equal the digest recorded before the exchange.
        if (
            ArchiveUnixUpdateMetadata.PromisedDigest(
                archivedFile.CaptureOuterMetadata(ct),
                archivedFile.ReadOrigin(ct))
            != Facts.PromisedMetadataSha256
        )
        {
            throw Review("The published archive's owner, permissions, ACL or marks differ from the reviewed original.");
        }
        using UnixArchiveFile oldFile = privateDirectory.OpenOwnedForCleanup(
            stageLeaf,
            Facts.Original.Identity,
            Facts.Original.Length);
        if (oldFile.CaptureVersion(ct) != Facts.Original)
        {
            throw Review("The retained original differs from its reviewed version.");
        }
        // Records the stage as published and the original as retired. It also records the retired
        // file's current outer metadata digest.
        Append(Facts.Advance(
            ArchiveExchangeUpdatePhase.Exchanged,
            published: Facts.Stage,
            retired: Facts.Original,
            retiredMetadata: oldFile.CaptureOuterMetadata(ct).Digest));
    }

    internal void Finish(string summary)
    {
        // Only a resolved exchange closes its journal; otherwise the journal
        // stays retained for review.
        if (!Facts.IsResolved)
        {
            throw new InvalidOperationException(
                "Only a resolved exchange recovery can close its journal.");
        }
        Journal.Finish(JobState.Completed, summary);
    }

    /// <summary>
    /// The journal is written first, so Facts never runs ahead of the journal. If the write throws,
    /// Facts keeps its previous value.
    /// </summary>
    private void Append(ArchiveExchangeUpdateFacts next)
    {
        Journal.ArchiveExchangeUpdate(next);
        Facts = next;
    }

    /// <summary>
    /// Every review error from this class carries the same closing sentence.
    /// </summary>
    private static ArchiveWriteException Review(string message) =>
        new(ArchiveWriteReason.NeedsReview, message + " Every version is retained.");

    public void Dispose() => journalLease.Dispose();
}
