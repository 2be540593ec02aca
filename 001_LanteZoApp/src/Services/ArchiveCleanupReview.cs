/*
 * Builds the confirmation reviews for four kinds of interrupted archive jobs: content cleanup,
 * creation cleanup, discarding an unsaved change, and Unix exchange recovery. Each class has a
 * static CanOffer that matches one kind returned by ArchiveRetainedRecoveryPolicy.Classify. Each
 * constructor takes a lease or recovery object and snapshots which pending files are present or
 * absent, disposing what it took if that snapshot throws. The caller reads that snapshot and the
 * description, calls Execute to remove files, calls Finish to close tracking with a fixed approval
 * reason, and calls Report to render the recorded outcome of each file. Dispose releases the
 * underlying object.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using LanteZo.Core.Archives;
using LanteZo.Core.Jobs;

using LanteZo.Core.Archives.Unix;

namespace LanteZo.App.Services;

/// <summary>Retained-file cleanup review captured from the opened archive
/// catalog.</summary>
internal sealed class ArchiveCleanupReview : IArchiveRetainedCleanupReview
{
    /// <summary>
    /// Owned by this review from construction on; it is disposed directly only if construction
    /// fails, and otherwise through recovery.
    /// </summary>
    private readonly IArchiveContentCleanupRecoveryLease lease;
    private readonly ArchiveContentCleanupRecovery recovery;
    /// <summary>
    /// Index of the first catalog artifact not yet reconciled; the constructor scans from here and
    /// Report labels lower indices as previously reconciled.
    /// </summary>
    private readonly int previouslyReviewed;
    /// <summary>
    /// Journal paths of linked content restorations, kept only so Report can list them.
    /// </summary>
    private readonly string[] linkedRestorations;

    public string ArchivePath { get { return lease.Catalog.ArchivePath; } }
    public IReadOnlyList<string> FilesToRemove { get; }
    public IReadOnlyList<string> ObservedAbsent { get; }
    public bool RemovesBackup
    {
        get
        {
            // The last catalog artifact is the one treated as the backup, so this is true only
            // when that path was seen present and is queued for removal.
            IReadOnlyList<LanteZo.Core.Archives.ArchiveContentCleanupArtifact> files = lease.Catalog.Artifacts;
            return FilesToRemove.Contains(files[files.Count - 1].Path, System.StringComparer.Ordinal);
        }
    }

    public string TargetDescription
    {
        get
        {
            switch (lease.Candidate.TargetState)
            {
                case ArchiveContentRecoveryTarget.Prior:
                    return "The current archive matches the version from before this operation.";
                case ArchiveContentRecoveryTarget.Updated:
                    return "The current archive matches the prepared update.";
                case ArchiveContentRecoveryTarget.OriginalCopy:
                    return "The current archive matches the retained original bytes.";
                default:
                    // Any target state not handled above cannot be described to the user, so the
                    // review refuses to show text for it.
                    throw new System.InvalidOperationException("Unknown archive review state.");
            }
        }
    }

    internal static bool CanOffer(InterruptedJob job)
    {
        return ArchiveRetainedRecoveryPolicy.Classify(job) == ArchiveRetainedRecoveryKind.Cleanup;
    }

    internal ArchiveCleanupReview(IArchiveContentCleanupRecoveryLease lease)
    {
        this.lease = lease;
        try
        {
            // If anything from here on throws, the catch disposes the lease, because the caller
            // never receives an object it could dispose.
            recovery = new ArchiveContentCleanupRecovery(lease);
            linkedRestorations = lease.Journal.RetainedArchiveRecovery().ContentRestorations
                .Select(delegate(ArchiveContentRestorationFacts f) { return f.RestoreJournalPath; }).ToArray();
            // Prefers the count already recorded by an earlier recovery run, and otherwise falls
            // back to the catalog's deleted count. Example: with no recorded facts, DeletedCount 1
            // and 4 artifacts, only indices 1 to 3 are checked.
            previouslyReviewed = recovery.Facts?.ReviewedCount ?? lease.Catalog.DeletedCount;
            List<string> present = new List<string>();
            List<string> absent = new List<string>();
            for (int i = previouslyReviewed; i < lease.Catalog.Artifacts.Count; i++)
                (lease.HasArtifact(i) ? present : absent).Add(lease.Catalog.Artifacts[i].Path);
            FilesToRemove = present.AsReadOnly();
            ObservedAbsent = absent.AsReadOnly();
        }
        catch { lease.Dispose(); throw; }
    }

    internal ArchiveContentRecoveryFacts Execute(CancellationToken ct)
    {
        return recovery.ResumeCleanup(ct);
    }

    /// <summary>
    /// The interface method discards the facts that the internal overload returns.
    /// </summary>
    void IArchiveRetainedCleanupReview.Execute(CancellationToken ct)
    {
        Execute(ct);
    }

    public void Finish()
    {
        recovery.Finish(
            "User approved keeping the freshly reviewed archive and reconciling its exact retained-file catalog.");
    }

    public string Report(string outcome)
    {
        ArchiveContentRecoveryFacts? facts = recovery.Facts;
        // The archive path and all file paths are written through JsonSerializer, so they appear
        // quoted and escaped and stay unambiguous when they contain spaces or control characters.
        var text = new StringBuilder("Archive retained-file cleanup review\n\n");
        text.AppendLine(outcome)
            .AppendLine()
            .AppendLine("Archive: " + JsonSerializer.Serialize(ArchivePath))
            .AppendLine("At review: " + TargetDescription)
            .AppendLine("Reviewed archive SHA-256: " + lease.Candidate.Target.Sha256)
            .AppendLine("Previously reconciled files: " + previouslyReviewed)
            .AppendLine("Files present at review: " + FilesToRemove.Count)
            .AppendLine("Files observed absent at review: " + ObservedAbsent.Count)
            .AppendLine();
        foreach (string path in linkedRestorations)
            text.AppendLine("Related restoration record (not inspected): " + JsonSerializer.Serialize(path));
        for (int i = 0; i < lease.Catalog.Artifacts.Count; i++)
        {
            // Bit i of the recorded masks stands for artifact i; for example, artifact 2 uses bit
            // 4.
            uint bit = 1U << i;
            // Recorded deletion wins over recorded absence, which wins over the
            // previously-reviewed range. If no facts exist yet, unreviewed artifacts show as
            // unresolved.
            string state = facts != null && (facts.DeletedMask & bit) != 0U
                ? "Recorded deletion"
                : facts != null && (facts.AbsentMask & bit) != 0U
                    ? "Recorded absence"
                    : i < previouslyReviewed ? "Previously reconciled" : "Unresolved; fresh review required";
            text.AppendLine(state + ": " + JsonSerializer.Serialize(lease.Catalog.Artifacts[i].Path));
        }
        // Comparing to true keeps a null facts value on the open-tracking message.
        text.AppendLine().AppendLine(facts?.IsResolved == true
            ? "All retained-file outcomes are recorded."
            : "Recovery tracking remains open.");
        return text.ToString();
    }

    public void Dispose()
    {
        recovery.Dispose();
    }
}

/// <summary>Cleanup review of the retained files of a verified archive
/// creation.</summary>
internal sealed class ArchiveCreationCleanupReview : IArchiveRetainedCleanupReview
{
    /// <summary>
    /// Disposed here only when building the cleanup fails; after that, the cleanup object owns its
    /// release.
    /// </summary>
    private readonly IArchiveCreationCleanupLease lease;
    private readonly ArchiveCreationCleanup cleanup;

    public string ArchivePath { get; }
    public IReadOnlyList<string> FilesToRemove { get; }
    public IReadOnlyList<string> ObservedAbsent { get; }
    /// <summary>
    /// A creation has no prior archive version, so no backup is ever removed.
    /// </summary>
    public bool RemovesBackup { get { return false; } }
    public string TargetDescription
    {
        get { return "The journal records a verified creation. The current archive and private files are checked again before cleanup."; }
    }

    internal static bool CanOffer(InterruptedJob job)
    {
        return ArchiveRetainedRecoveryPolicy.Classify(job) == ArchiveRetainedRecoveryKind.Creation;
    }

    internal ArchiveCreationCleanupReview(IArchiveCreationCleanupLease lease, string archivePath)
    {
        this.lease = lease;
        ArchivePath = archivePath;
        try
        {
            cleanup = new ArchiveCreationCleanup(lease);
            List<string> present = new List<string>();
            List<string> absent = new List<string>();
            // Starts after the artifacts the cleanup facts already count as reviewed, so a resumed
            // review lists only outstanding sidecars.
            for (int i = cleanup.Facts.ReviewedCount; i < cleanup.Facts.Artifacts.Count; i++)
                (lease.HasArtifact(i) ? present : absent).Add(cleanup.Facts.Artifacts[i].Path);
            string? lockedFolder = lease.FolderToRemove;
            if (lockedFolder != null)
                present.Add(lockedFolder + Path.DirectorySeparatorChar);
            FilesToRemove = present.AsReadOnly();
            ObservedAbsent = absent.AsReadOnly();
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    public void Execute(CancellationToken ct)
    {
        cleanup.Execute(ct);
    }

    public void Finish()
    {
        cleanup.Finish("User approved keeping the verified created archive and reconciling its exact retained-sidecar catalog.");
    }

    public string Report(string outcome)
    {
        ArchiveCreationCleanupFacts facts = cleanup.Facts;
        var text = new StringBuilder("Archive creation retained-file cleanup review\n\n");
        text.AppendLine(outcome)
            .AppendLine()
            .AppendLine("Archive: " + JsonSerializer.Serialize(ArchivePath))
            .AppendLine("Reviewed archive SHA-256: " + facts.Target.Sha256);
        for (int i = 0; i < facts.Artifacts.Count; i++)
        {
            uint bit = 1U << i;
            // Same bit-per-artifact encoding as the content review. Because creation has no
            // previously-reconciled range, anything without a recorded bit is unresolved.
            string state = (facts.DeletedMask & bit) != 0U ? "Recorded deletion"
                : (facts.AbsentMask & bit) != 0U ? "Recorded absence" : "Unresolved; fresh review required";
            text.AppendLine(state + ": " + JsonSerializer.Serialize(facts.Artifacts[i].Path));
        }
        text.AppendLine(facts.IsResolved
            ? "All retained-file outcomes are recorded."
            : "Recovery tracking remains open.");
        return text.ToString();
    }

    public void Dispose()
    {
        cleanup.Dispose();
    }
}

/// <summary>Review of the unfinished files left by an archive change or
/// creation that was never saved. Files the discard observes as present are
/// offered for removal; the rest are listed as absent.</summary>
internal sealed class ArchiveDiscardReview : IArchiveRetainedCleanupReview
{
    private readonly ArchiveTransactionDiscard discard;
    /// <summary>
    /// True when the prepared transaction had no original archive, meaning it was creating a new
    /// archive instead of changing one.
    /// </summary>
    private readonly bool creation;

    public string ArchivePath { get; }
    public IReadOnlyList<string> FilesToRemove { get; }
    public IReadOnlyList<string> ObservedAbsent { get; }
    public bool RemovesBackup { get { return false; } }
    public string TargetDescription
    {
        get
        {
            if (!creation)
                return "This archive change was never saved, so the archive was not changed by it. Only LanteZo's own unfinished files for it will be removed.";
            return "This new archive was never saved. Only LanteZo's own unfinished files for it will be removed.";
        }
    }

    public string Title { get { return "Review unfinished archive files"; } }
    /// <summary>
    /// These overrides replace the interface defaults so the dialog speaks of unfinished files, not
    /// of keeping and cleaning a retained archive.
    /// </summary>
    public string ArchiveHeading { get { return creation ? "Not created: " : "Keep this archive unchanged: "; } }
    public string KeepSummary { get { return creation ? "No archive was created" : "Keep current archive unchanged"; } }
    public string ActionLabel { get { return "Remove unfinished files"; } }
    public string CompletedText { get { return "Removed the unfinished files of an archive change that was never saved."; } }
    internal static bool CanOffer(InterruptedJob job)
    {
        return ArchiveRetainedRecoveryPolicy.Classify(job) == ArchiveRetainedRecoveryKind.Discard;
    }

    internal ArchiveDiscardReview(IArchiveDiscardLease lease)
    {
        // Until discard exists, a failure must release the lease itself.
        try { ArchivePath = lease.Preparation.ArchivePath; creation = lease.Preparation.Original == null; discard = new ArchiveTransactionDiscard(lease); }
        catch { lease.Dispose(); throw; }
        try
        {
            (IReadOnlyList<string> present, IReadOnlyList<string> absent) observed = discard.Observe();
            FilesToRemove = observed.present;
            ObservedAbsent = observed.absent;
        }
        catch
        {
            discard.Dispose();
            throw;
        }
    }

    public void Execute(CancellationToken ct) => discard.Execute(ct);

    public void Finish()
    {
        discard.Finish("User approved removing the unfinished files of an archive change that was never saved.");
    }

    public string Report(string outcome)
    {
        ArchiveDiscardFacts facts = discard.Facts;
        var text = new StringBuilder("Unfinished archive change cleanup review\n\n");
        text.AppendLine(outcome)
            .AppendLine()
            .AppendLine((creation ? "Archive not created: " : "Archive kept unchanged: ") + JsonSerializer.Serialize(ArchivePath));
        for (int i = 0; i < facts.Artifacts.Count; i++)
        {
            uint bit = 1U << i;
            string state = (facts.DeletedMask & bit) != 0U ? "Recorded removal"
                : (facts.AbsentMask & bit) != 0U ? "Recorded absence" : "Unresolved; fresh review required";
            text.AppendLine(state + ": " + JsonSerializer.Serialize(facts.Artifacts[i].Path));
        }
        // Reserved names that never made it into the artifact list are reported separately, since
        // they have no mask bit.
        foreach (string reserved in facts.Unrecorded)
            text.AppendLine("Reserved name, never recorded (must be absent): " + JsonSerializer.Serialize(reserved));
        text.AppendLine(facts.IsResolved
            ? "All unfinished-file outcomes are recorded."
            : "Recovery tracking remains open.");
        return text.ToString();
    }

    public void Dispose()
    {
        discard.Dispose();
    }
}

/// <summary>Explicit Unix replacement recovery review. Native recovery
/// verifies the recorded versions before removing the update's private
/// files.</summary>
internal sealed class ArchiveExchangeCleanupReview : IArchiveRetainedCleanupReview
{
    private readonly UnixArchiveExchangeRecovery recovery;
    /// <summary>
    /// Taken once in the constructor; every property that describes the review reads this snapshot,
    /// not the current disk state.
    /// </summary>
    private readonly UnixArchiveExchangeRecovery.Inspection inspection;
    /// <summary>
    /// Stays null until Execute returns; Report prefers it over the recovery's starting facts.
    /// </summary>
    private ArchiveExchangeUpdateFacts? outcome;

    public string ArchivePath { get { return recovery.Facts.ArchivePath; } }
    public IReadOnlyList<string> FilesToRemove { get; }
    public IReadOnlyList<string> ObservedAbsent { get { return inspection.Absent; } }
    public bool RemovesBackup
    {
        get
        {
            // Once the update is published, the stage path holds the retained previous version, so
            // its presence means that version will be removed.
            return inspection.Published &&
                inspection.Present.Contains(recovery.Facts.StagePath, System.StringComparer.Ordinal);
        }
    }

    public string TargetDescription
    {
        get
        {
            if (!inspection.Published)
            {
                return inspection.Present.Contains(recovery.Facts.StagePath, System.StringComparer.Ordinal)
                    ? "The original archive remains public. Native recovery will verify it before removing the unpublished update."
                    : "The original archive remains public. Its unpublished stage is already absent; only remaining private files need cleanup.";
            }
            return RemovesBackup
                ? "The recorded update is public. Native recovery will verify both versions before removing the retained previous one."
                : "The prepared update is public. Its retained previous version is already absent; only remaining private files need cleanup.";
        }
    }

    internal static bool CanOffer(InterruptedJob job)
    {
        return ArchiveRetainedRecoveryPolicy.Classify(job) == ArchiveRetainedRecoveryKind.Exchange;
    }

    internal ArchiveExchangeCleanupReview(UnixArchiveExchangeRecovery recovery, System.Threading.CancellationToken ct)
    {
        this.recovery = recovery;
        try
        {
            inspection = recovery.Inspect(ct);
            // When the private directory still exists, it is appended last with a trailing
            // separator so that it reads as a folder.
            FilesToRemove = inspection.PrivateDirectoryPresent
                ? inspection.Present.Append(inspection.PrivateDirectory + Path.DirectorySeparatorChar).ToArray()
                : inspection.Present.ToArray();
        }
        catch
        {
            recovery.Dispose();
            throw;
        }
    }

    public void Execute(System.Threading.CancellationToken ct)
    {
        outcome = recovery.Resume(ct);
    }

    public void Finish()
    {
        recovery.Finish("User approved keeping the reviewed archive and removing this update's exact private files.");
    }

    public string Report(string result)
    {
        // Before Execute has run, the report falls back to the facts that were recorded when
        // recovery was opened.
        ArchiveExchangeUpdateFacts facts = outcome ?? recovery.Facts;
        var text = new StringBuilder("Archive update cleanup review (Unix)\n\n");
        text.AppendLine(result).AppendLine().AppendLine("Archive: " + JsonSerializer.Serialize(ArchivePath));
        text.AppendLine("At review: " + TargetDescription);
        text.AppendLine("Recorded state: " + facts.Phase + (facts.WasPublished ? " (update published)" : " (update not published)"));
        text.AppendLine("Published archive SHA-256: " + (facts.Published?.Sha256 ?? "none"));
        text.AppendLine("Previous archive SHA-256: " + facts.Original.Sha256);
        text.AppendLine("Private folder: " + JsonSerializer.Serialize(facts.PrivateDirectoryPath));
        // Cleanup indices below the sidecar count name sidecars, and the next index names the
        // stage path. Entries below CleanedCount are removed. Example: 2 sidecars, CleanupCount 3,
        // CleanedCount 1 gives sidecar 0 removed, while sidecar 1 and the stage are retained.
        for (int i = 0; i < facts.CleanupCount; i++)
        {
            string path = i < facts.Sidecars.Count ? facts.Sidecars[i].Path : facts.StagePath;
            text.AppendLine((i < facts.CleanedCount ? "Removed exactly: " : "Retained: ") + JsonSerializer.Serialize(path));
        }
        text.AppendLine().AppendLine(facts.IsResolved ? "All private files of this update are removed." : "Recovery tracking remains open.");
        return text.ToString();
    }

    public void Dispose()
    {
        recovery.Dispose();
    }
}
