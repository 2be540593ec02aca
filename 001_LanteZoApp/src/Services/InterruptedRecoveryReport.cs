/*
 * Builds the plain-text review shown for an interrupted job. It reads only the recorded journal
 * facts on InterruptedJob, plus current-path observations for local copy artifacts and folders.
 * ArchiveSummary condenses the archive transaction facts into one sentence. The remote-upload
 * helpers decide whether a remote upload may be pending, and which names and warning text to show
 * for it. Format writes the header, the warnings and every recorded path into one StringBuilder
 * through local helpers that share a row counter and a size check. Paths and identities are
 * written JSON-quoted so unusual characters stay unambiguous.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.App.Services;

/// <summary>Formats a retained interrupted-operation recovery journal for human review.</summary>
internal static class InterruptedRecoveryReport
{
    /// <summary>
    /// Caps how many path rows Known writes into one report. Rows past the cap are still counted,
    /// so the closing summary can say how many were left out.
    /// </summary>
    private const int DetailLimit = 10000;
    /// <summary>
    /// Appended by Format whenever HasUnreviewedRemoteUpload is true. RemoteUploadReviewWarning
    /// extends it with backup and stage-name details.
    /// </summary>
    internal const string RemoteUploadWarning = "An interrupted upload may have left a hidden temporary file on the remote server. This local recovery review cannot inspect or delete server files. Inspect the remote destination and its temporary files before marking this recovery reviewed.";
    /// <summary>
    /// Printed verbatim by Format when the job carries legacy ZIP recovery facts.
    /// </summary>
    internal const string LegacyZipReviewWarning = "A ZIP update needs manual review. Inspect the recorded archive, backup and temporary ZIP paths before changing or removing any files.";

    /// <summary>
    /// Picks exactly one sentence by testing conditions in a fixed order, and the first match wins.
    /// The order of precedence is: a journal problem, exchange updates in outcome recovery,
    /// exchange updates still in flight, other unresolved exchanges, a discard review that can be
    /// offered, restorations, unconfirmed content updates or transactions, committed but unresolved
    /// ones, and finally the fallback sentence.
    /// </summary>
    internal static string ArchiveSummary(InterruptedJob job)
    {
        var facts = job.ArchiveTransactions;
        // A recorded problem overrides every other fact, because the remaining records cannot be
        // relied on to choose a more specific message.
        if (facts.Problem != null)
            return "Archive recovery records are incomplete or unsupported. Keep the current archive and retained files; Review report lists the recorded locations.";
        // Exchange updates marked resolved are ignored from here on; all three exchange checks
        // below look only at this filtered array.
        var unresolvedExchanges = facts.ExchangeUpdates.Where(static transaction => !transaction.IsResolved).ToArray();
        if (unresolvedExchanges.Any(static transaction => transaction.Phase == ArchiveExchangeUpdatePhase.OutcomeRecovery))
            return "LanteZo could not confirm which version of the archive is current. Both available versions were kept; open Review report for their locations.";
        // Reached only when no exchange is in OutcomeRecovery, so this covers updates stopped in
        // Prepared, Executing or Executed.
        if (unresolvedExchanges.Any(static transaction => transaction.Phase is ArchiveExchangeUpdatePhase.Prepared or ArchiveExchangeUpdatePhase.Executing or ArchiveExchangeUpdatePhase.Executed))
            return "An archive update was interrupted before its outcome was recorded. Review checks which version is current, keeps it and removes only that update's private files.";
        // Any unresolved exchanges that remain are in some other phase. The message depends on
        // whether at least one of them records WasPublished.
        if (unresolvedExchanges.Length > 0)
            return unresolvedExchanges.Any(static transaction => transaction.WasPublished)
                ? "The archive was updated. The previous version and this update's private files are still kept; review removes them exactly."
                : "The archive was not changed. This update's unpublished private files are still kept; review removes them exactly.";
        // Discard messages are considered only after every exchange case has been ruled out. A
        // Prepared discard gets the wording that says file removal itself needs review.
        if (ArchiveDiscardReview.CanOffer(job))
            return facts.Discards.Any(static transaction => transaction.Phase == ArchiveDiscardPhase.Prepared)
                ? "An archive change stopped before it was saved, and removing its unfinished files needs review. The archive was not changed by it; review checks the files again."
                : "An archive change stopped before it was saved, so the archive was not changed by it. LanteZo's unfinished files for it are still kept; review removes them exactly.";
        // Restorations count as unresolved when no content resolution is recorded for their nonce.
        // The Resolved flag on the restoration itself is not consulted.
        var unresolvedRestorations = facts.ContentRestorations.Where(t => !facts.IsContentResolved(t.Nonce)).ToArray();
        // Any unresolved restoration past Prepared wins over the Prepared-only message on the next
        // check.
        if (unresolvedRestorations.Any(static transaction => transaction.Phase != ArchiveContentRestorationPhase.Prepared))
            return "An archive restoration was interrupted. Keep the current archive and retained versions; open Review report for the linked restore job and recorded locations.";
        if (unresolvedRestorations.Length > 0)
            return "A retained archive version was recorded as restored. Temporary files still need review; open Review report for the linked restore job and retained versions.";
        // Unconfirmed means either of two cases. One is an unresolved content update that never
        // reached Committed. The other is an unresolved transaction, not Activated, that has no
        // committed content update with the same nonce.
        if (facts.ContentUpdates.Any(t => !facts.IsContentResolved(t.Nonce) && t.Phase != ArchiveContentUpdatePhase.Committed) ||
            facts.Transactions.Any(t => !t.IsResolved && !facts.IsContentResolved(t.Nonce) && t.Phase != ArchiveTransactionPhase.Activated && !facts.ContentUpdates.Any(c => c.Nonce == t.Nonce && c.Phase == ArchiveContentUpdatePhase.Committed)))
            return "The archive update's final outcome has not been confirmed. Keep the current archive and retained files; open Review report for recorded locations.";
        // Reached only when nothing above matched. Any unresolved content update left here has
        // already been shown to be Committed, and transactions only qualify when Activated.
        if (facts.ContentUpdates.Any(t => !facts.IsContentResolved(t.Nonce)) || facts.Transactions.Any(t => !facts.IsContentResolved(t.Nonce) && t.Phase == ArchiveTransactionPhase.Activated))
            return "An archive update was recorded as committed, with retained files still needing review. Keep those files and open Review report.";
        return "No unresolved archive transaction was recorded. Open Review report before closing this recovery record; the files have not been inspected.";
    }

    /// <summary>
    /// Answers true as soon as any open intent is an upload-type operation. Failing that, only Copy
    /// and Move jobs whose recorded destination deserializes to an sftp or ftp location qualify. A
    /// destination that deserializes to null gives false.
    /// </summary>
    internal static bool HasUnreviewedRemoteUpload(InterruptedJob job)
    {
        if (job.OpenIntents.Any(intent => intent.Operation is "upload" or "upload-move" or "remote-replace-backup")) return true;
        if (job.Kind is not ("Copy" or "Move")) return false;
        var destination = Location.Deserialize(job.Destination);
        return destination?.Scheme is "sftp" or "ftp";
    }

    /// <summary>Returns the transfer provider's hidden same-directory stage-name prefix,
    /// if the retained journal identifies a canonical journal name.</summary>
    internal static string? ExpectedRemoteStagePrefix(InterruptedJob job)
    {
        // Without a possible remote upload there is no stage name to predict, so null is returned
        // before the journal name is parsed.
        if (!HasUnreviewedRemoteUpload(job)) return null;
        // Only the journal file name without extension is checked. The directory and the extension
        // play no part.
        var stem = Path.GetFileNameWithoutExtension(job.JournalPath);
        // The stem must match the template exactly: "job-", then 14 ASCII digits, a hyphen at
        // index 18, then 8 hex digits. Any mismatch returns null rather than guessing a prefix.
        if (stem.Length != "job-00000000000000-00000000".Length
            || !stem.StartsWith("job-", StringComparison.Ordinal)
            || stem[18] != '-'
            || !stem.AsSpan(4, 14).ToArray().All(char.IsAsciiDigit)
            || !stem.AsSpan(19).ToArray().All(char.IsAsciiHexDigit)) return null;
        // The prefix is the literal ".fc-", the hex suffix from index 19 on, and a trailing
        // hyphen. For example, "job-12345678901234-abcdef01" yields ".fc-abcdef01-".
        return ".fc-" + stem[19..] + "-";
    }

    /// <summary>
    /// Starts from the base warning and adds up to two sentences. The backup sentence is added when
    /// any open intent is remote-replace-backup. The prefix sentence is added only when
    /// ExpectedRemoteStagePrefix found a canonical journal name.
    /// </summary>
    internal static string RemoteUploadReviewWarning(InterruptedJob job)
    {
        var warning = RemoteUploadWarning;
        if (job.OpenIntents.Any(i => i.Operation == "remote-replace-backup"))
            warning += " A hidden name may hold the previous destination version, while another may hold the incoming copy. Inspect the recorded backup and stage paths; do not delete either until their contents and the public destination are reconciled.";
        var expectedPrefix = ExpectedRemoteStagePrefix(job);
        return warning + (expectedPrefix == null ? "" : " Candidate temporary names begin " + expectedPrefix + "; verify the server item before changing it.");
    }

    internal static IReadOnlyList<string> RemoteUploadTargets(InterruptedJob job)
    {
        // For remote-replace-backup intents the source Path is listed; for upload and upload-move
        // the Target is listed. Blank entries are dropped, duplicates are removed ordinally, and
        // at most four are kept, in intent order.
        var targets = job.OpenIntents
            .Where(i => i.Operation is "upload" or "upload-move" or "remote-replace-backup")
            .Select(i => i.Operation == "remote-replace-backup" ? i.Path : i.Target)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => path!)
            .Distinct(StringComparer.Ordinal)
            .Take(4)
            .ToArray();
        // When no upload intent names a path, the job's own destination path is returned instead.
        // If that cannot be deserialized either, an empty list is returned.
        if (targets.Length > 0) return targets;
        var destination = Location.Deserialize(job.Destination);
        return destination == null ? Array.Empty<string>() : new[] { destination.Path };
    }

    /// <summary>
    /// Writes the whole report into one string. The optional lists describe what a cleanup deleted
    /// or kept and any rename outcomes. When allSources is given, it replaces job.Sources as the
    /// recorded source roots. The stagedLimit flag and copies.LimitReached only add the
    /// incompleteness note at the end.
    /// </summary>
    internal static string Format(InterruptedJob job, string action,
        IReadOnlyList<string> reviewedStaged, IReadOnlyList<string> unreviewedStaged, CopyReview copies, bool stagedLimit,
        IReadOnlyList<string>? deleted = null,
        IReadOnlyList<string>? kept = null,
        IReadOnlyList<string>? renameEffects = null,
        IReadOnlyList<string>? allSources = null)
    {
        // Numbers use invariant grouping, so 12345 prints as "12,345" whatever the user's culture.
        string Count(long number) => number.ToString("N0", CultureInfo.InvariantCulture);
        var sourceRoots = allSources ?? job.Sources;
        var text = new StringBuilder();
        // detailRows counts rows actually written, while known counts every row offered to Known;
        // the difference is reported at the end.
        int detailRows = 0;
        long known = 0;
        Line("LanteZo interrupted-operation review");
        // The title is JSON-quoted like the paths, so quotes or control characters inside it
        // cannot break the line.
        Line("Title: " + JsonSerializer.Serialize(job.Title));
        Line("Kind: " + job.Kind);
        Line("Action: " + action);
        // The "O" round-trip format keeps the full UTC timestamp with its offset marker.
        Line("Captured (UTC): " + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        Line("Journal: " + JsonSerializer.Serialize(job.JournalPath));
        if (job.ContinuationParentId != null)
            Line("Continuation predecessor ID: " +
                JsonSerializer.Serialize(job.ContinuationParentId));
        // A reserved continuation prints even without a recorded child ID, using "uncertain" in
        // its place.
        if (job.ContinuationReserved)
            Line("Continuation child ID: " +
                JsonSerializer.Serialize(job.ContinuationChildId ?? "uncertain") +
                "; this predecessor cannot authorize another transfer or cleanup until lineage is explicitly reviewed.");
        if (job.JournalDamaged)
            Line("Journal evidence is damaged or uncertain. No transfer or cleanup is authorized from this report.");
        Line("Destination: " + (job.Destination == null ? "not recorded" : JsonSerializer.Serialize(job.Destination)));
        Line("Completed journal steps: " + Count(job.CompletedSteps) + "; open intents: " + Count(job.OpenIntents.Count));
        // For reviewed analysis copies, each receipt becomes a detail row. Open intents whose step
        // has a receipt are skipped later, so each such step appears only once.
        if (job.IsReviewedAnalysisCopy)
        {
            Line("Inspect the recorded destination to confirm publication. Copy approval ended with the original process. A new copy requires a fresh analysis review.");
            foreach (var receipt in job.ReviewedCopyReceipts)
            {
                // Any outcome other than the four named ones is reported as unconfirmed
                // publication.
                var outcome = receipt.Outcome switch
                {
                    StepOutcome.Committed => "Copy committed",
                    StepOutcome.Skipped => "Copy skipped",
                    StepOutcome.Failed => "Copy failed",
                    StepOutcome.Canceled => "Canceled before publication",
                    _ => "Publication unconfirmed",
                };
                Known(outcome, receipt.Source, receipt.Destination);
            }
        }
        // Reviewed local copies list each named artifact, unnamed copy, created folder and pending
        // quarantine. Each "Cut" flag adds a line saying the journal holds more entries than were
        // listed.
        if (job.IsReviewedLocalCopy)
        {
            Line("Review the recorded copy identities and any named artifacts. Start a fresh copy from the panels to review the current items.");
            foreach (var artifact in job.CopyArtifacts)
            {
                Known("Created copy artifact " + artifact.Identity, artifact.Artifact, artifact.Destination);
                // Artifacts with a recorded length also print their birth stamp; those without one
                // are treated as legacy receipts.
                if (artifact.ExpectedLength is { } expectedLength)
                    Line($"Recorded source length: {expectedLength} bytes; Linux birth stamp: {artifact.BirthStamp}.");
                else
                    Line("Legacy direct-copy receipt: automatic ownership cleanup is unavailable.");
                // The current path is observed at report time. Only an observed match with the
                // recorded object gets the "observed" wording; any other result is reported as
                // different or unverifiable.
                var presence = CopyArtifactObservation.Observe(artifact) switch
                {
                    CopyArtifactPresence.RecordedExists => "the recorded object was observed; this is not cleanup authority.",
                    CopyArtifactPresence.DifferentObject => "a different object occupies the recorded path; retain it.",
                    _ => "the path or identity could not be verified; retain any object there.",
                };
                Line("Current path: " + presence);
                Known("Reviewed source", artifact.Source);
            }
            if (job.CopyArtifactsCut) Line("Additional named copy artifacts are recorded in the journal; this report is incomplete.");
            foreach (var anonymous in job.AnonymousCopies)
            {
                Known("Unnamed copy closed with its job " + anonymous.Identity, anonymous.Destination);
                Known("Reviewed source", anonymous.Source);
            }
            if (job.AnonymousCopiesCut) Line("Additional unnamed copies are recorded in the journal; this report is incomplete.");
            foreach (var directory in job.CopyDirectories)
            {
                Known("Created destination folder " + directory.Identity, directory.Path);
                // Folders use the same three-way wording as artifacts. Any result other than the
                // two named ones reads as unverifiable.
                var presence = CopyDirectoryObservation.Observe(directory) switch
                {
                    CopyDirectoryPresence.RecordedExists => "the recorded folder was observed; this is not removal authority.",
                    CopyDirectoryPresence.DifferentObject => "a different folder occupies the recorded path; retain it.",
                    _ => "the path or identity could not be verified; retain any folder there.",
                };
                Line("Current folder: " + presence);
            }
            if (job.CopyDirectoriesCut) Line("Additional created destination folders are recorded in the journal.");
            foreach (var pending in job.CopyCleanupPending)
                Known("Interrupted cleanup quarantine " + pending.Identity,
                    pending.Quarantine, pending.Artifact);
            if (job.CopyCleanupPendingCut) Line("Additional cleanup quarantine paths are recorded in the journal.");
            if (job.CopyReceiptsInvalid) Line("A journal record is damaged or has an unsupported copy receipt. No artifact cleanup is authorized from this report.");
        }
        // A negative SourceCount means the declared total is unknown. Completeness is claimed only
        // when the declared count equals the number of roots retained here.
        Line("Recorded source roots: " + Count(sourceRoots.Count) + " retained in this report of " +
             (job.SourceCount >= 0 ? Count(job.SourceCount) + " declared" : "an unknown declared total") + "; " +
             (job.SourceCount == sourceRoots.Count ? "all declared roots are represented" : "additional roots may be unavailable"));
        // The JSON keeps control, separator and other unusual path characters
        // unambiguous; no lossy ASCII transliteration is presented as the path.
        Line("Quoted paths use JSON escaping. Decoding the quoted value recovers its exact characters.");
        Line("This is a review-time snapshot. Files may change afterward. Closing tracking does not delete or repair files.");
        // The warning is tested again here, so jobs without open upload intents can still get it
        // through an ftp or sftp destination.
        if (HasUnreviewedRemoteUpload(job))
            Line("Remote upload still requires review: " + RemoteUploadReviewWarning(job));
        if (job.HasLegacyZipRecovery) Line(LegacyZipReviewWarning);
        // The archive heading and per-transaction detail appear only when records exist. The
        // content update, cleanup, recovery and restoration loops below run regardless and print
        // nothing when their collections are empty.
        if (job.ArchiveTransactions.HasRecords)
        {
            Line("");
            Line("Archive recovery facts (read-only)");
            Line(ArchiveSummary(job));
            Line("These are recorded paths and object versions. Their current existence, bytes, identities and security metadata have not been inspected.");
            Line("Generic cleanup and transfer retry are unavailable for archive artifacts. Keep every needed version until the archive outcome is reconciled.");
            if (job.ArchiveTransactions.Problem is { } archiveProblem)
                Line("Journal review warning: " + JsonSerializer.Serialize(archiveProblem));
            foreach (var transaction in job.ArchiveTransactions.Transactions)
            {
                // Each transaction prints its header line, then its recorded paths through Known.
                // Identities, limits and object versions go through Line and Version, so they are
                // not counted against DetailLimit.
                Line($"Transaction {transaction.Nonce:N}, facts v{transaction.RecordVersion}, sequence {transaction.Sequence}, profile {transaction.Profile.Format} v{transaction.Profile.Version}, recorded phase {transaction.Phase}");
                Known("Archive path (not inspected)", transaction.ArchivePath);
                Known("Rebuilt archive stage (not inspected)", transaction.StagePath);
                if (transaction.RetainedPath is { } retainedPath)
                    Known("Reserved retained-original path (not inspected)", retainedPath);
                if (transaction.ManifestPath is { } manifestPath)
                    Known("Verification manifest (not inspected)", manifestPath);
                if (transaction.OriginEvidencePath is { } evidencePath)
                    Known("Captured provenance evidence (not inspected)", evidencePath);
                foreach (var artifact in transaction.UnresolvedArtifacts)
                    Known("Recorded retained artifact (not inspected)", artifact);
                Line("Recorded parent identity: " + JsonSerializer.Serialize(transaction.ParentIdentity));
                Line(transaction.StageIdentity == null
                    ? "Stage creation identity was not recorded; its reserved path is evidence for review only."
                    : "Recorded stage identity: " + JsonSerializer.Serialize(transaction.StageIdentity));
                // The stage byte limit is printed only for records at version 3 or later.
                if (transaction.RecordVersion >= 3)
                    Line("Reserved stage byte limit: " + transaction.StageMaximumLength.ToString(CultureInfo.InvariantCulture));
                if (transaction.OriginEvidenceIdentity != null)
                    Line("Recorded provenance-evidence identity: " + JsonSerializer.Serialize(transaction.OriginEvidenceIdentity));
                if (transaction.OriginEvidenceSources is { } evidenceSources)
                    Line("Declared captured origin sources: " + evidenceSources.ToString(CultureInfo.InvariantCulture));
                Version(text, "Original object", transaction.Original);
                Version(text, "Verified stage object", transaction.VerifiedStage);
                Version(text, "Finalized stage object", transaction.FinalizedStage);
                Version(text, "Manifest object", transaction.Manifest);
                Version(text, "Finalized provenance evidence", transaction.OriginEvidence);
                // Each sidecar prints its path, byte limit, creation identity and sealed version,
                // in the same pattern as the stage above.
                foreach (var sidecar in transaction.Sidecars)
                {
                    Known("Reserved sidecar " + sidecar.Role + " (not inspected)", sidecar.Path);
                    Line("Sidecar byte limit: " + sidecar.MaximumLength.ToString(CultureInfo.InvariantCulture));
                    Line(sidecar.Identity == null
                        ? "Sidecar creation identity was not recorded; its reserved path is evidence for review only."
                        : "Recorded sidecar identity: " + JsonSerializer.Serialize(sidecar.Identity));
                    Version(text, "Sealed sidecar " + sidecar.Role, sidecar.Version);
                }
                Version(text, "Observed publication object", transaction.Published);
                Version(text, "Observed retired object", transaction.Retired);
                if (transaction.SecuritySnapshotSha256 != null)
                    Line("Security/provenance snapshot SHA-256: " + transaction.SecuritySnapshotSha256);
            }
        }
        foreach (var update in job.ArchiveTransactions.ContentUpdates)
        {
            Line($"Same-object archive update {update.Nonce:N}, facts v{1}, sequence {update.Sequence}, recorded phase {update.Phase}");
            Known("Retained original-byte snapshot (not inspected)", update.SnapshotPath);
            Line("This recipe updates the existing file's data. Its snapshot is a separate file; no recorded path grants restore or deletion authority.");
            Line("Snapshot byte limit: " + update.SnapshotMaximumLength.ToString(CultureInfo.InvariantCulture));
            if (update.SnapshotIdentity != null)
                Line("Recorded snapshot identity: " + JsonSerializer.Serialize(update.SnapshotIdentity));
            if (update.Snapshot is { } snapshot)
                Line("Retained original SHA-256: " + snapshot.Sha256);
            if (update.NativeTransactionId is { } transaction)
                Line("Recorded native transaction: " + transaction.ToString("D"));
            if (update.Published is { } committed)
                Line("Recorded committed object: " + JsonSerializer.Serialize(committed.Identity) + ", SHA-256 " + committed.Sha256);
        }
        foreach (var cleanup in job.ArchiveTransactions.ContentCleanups)
        {
            // The header shows DeletedCount against the total artifact count, for example
            // "confirmed deletions 2 of 3".
            Line($"Private archive artifact cleanup {cleanup.Nonce:N}, sequence {cleanup.Sequence}, recorded phase {cleanup.Phase}, confirmed deletions {cleanup.DeletedCount} of {cleanup.Artifacts.Count}");
            for (var artifactIndex = 0; artifactIndex < cleanup.Artifacts.Count; artifactIndex++)
            {
                var artifact = cleanup.Artifacts[artifactIndex];
                // Artifacts are labelled by position. With DeletedCount 2, indexes 0 and 1 read as
                // deleted and index 2 as remaining.
                Known(artifactIndex < cleanup.DeletedCount ? "Recorded deleted artifact (not inspected)" : "Recorded remaining artifact (not inspected)", artifact.Path);
                Line("Recorded artifact identity: " + JsonSerializer.Serialize(artifact.Version.Identity) + ", SHA-256 " + artifact.Version.Sha256);
                Line("Sealed artifact metadata SHA-256: " + artifact.MetadataSha256);
            }
        }
        foreach (var recovery in job.ArchiveTransactions.ContentRecoveries)
        {
            Line($"Archive recovery {recovery.Nonce:N}, sequence {recovery.Sequence}, recorded phase {recovery.Phase}, verified target {recovery.TargetState}");
            Line("Reviewed archive identity: " + JsonSerializer.Serialize(recovery.Target.Identity) + ", SHA-256 " + recovery.Target.Sha256);
            // These confirmations describe the original deletion plan. They are
            // evidence only until and unless recovery independently re-verifies a
            // target as absent; they never authorize restoration or new deletion.
            if (job.ArchiveTransactions.ContentCleanups.SingleOrDefault(c => c.Nonce == recovery.Nonce) is { } sourceCleanup)
            for (var index = recovery.InitialCount; index < recovery.ReviewedCount; index++)
                Known(((int)recovery.AbsentMask & (1 << index)) != 0
                        ? "Artifact recorded absent during recovery (not inspected)"
                        : "Artifact recorded deleted during recovery (not inspected)",
                    sourceCleanup.Artifacts[index].Path);
        }
        foreach (var restoration in job.ArchiveTransactions.ContentRestorations)
        {
            Line($"Archive restoration {restoration.Nonce:N}, facts v{1}, sequence {restoration.Sequence}, attempt {restoration.Attempt}, recorded phase {restoration.Phase}");
            Known("Linked fresh restore journal (not inspected)", restoration.RestoreJournalPath);
            Line("Fresh restore transaction: " + restoration.RestoreNonce.ToString("N") + ", native transaction: " + restoration.NativeTransactionId.ToString("D"));
            Line($"Archive before restoration: identity {JsonSerializer.Serialize(restoration.Before.Identity)}, SHA-256 {restoration.Before.Sha256}");
            Line($"Expected restored archive: identity {JsonSerializer.Serialize(restoration.Restored.Identity)}, SHA-256 {restoration.Restored.Sha256}");
            Line("Restored origin evidence SHA-256: " + restoration.RestoredOriginSha256);
            Line("The fresh restore job has its own rollback snapshot of the version being replaced. A restore intent alone does not confirm publication; no recorded path grants replay authority.");
        }
        // A blank line separates the header and archive facts from the path detail rows that
        // follow.
        Line("");
        if (deleted != null) foreach (var path in deleted) Known("Deleted by cleanup", path);
        if (kept != null) foreach (var path in kept) Known("Kept after cleanup", path);
        if (renameEffects != null) foreach (var effect in renameEffects) Known("Rename review outcome", effect);
        // A reviewed staged path is reported as deleted only if the deleted list holds it under
        // PathUtil.SafetyComparer. With no deleted list, every one reads as kept.
        foreach (var path in reviewedStaged)
            Known(deleted?.Contains(path, PathUtil.SafetyComparer) == true ? "Reviewed staged file deleted by cleanup" : "Reviewed staged file kept at this snapshot", path);
        foreach (var path in unreviewedStaged) Known("Staged file not completely reviewed; kept", path);
        // Incomplete copies use the same deleted-list test and also show their source as the arrow
        // target.
        foreach (var copy in copies.Incomplete) Known(deleted?.Contains(copy.Path, PathUtil.SafetyComparer) == true ? "Incomplete copy deleted by cleanup" : "Incomplete copy kept", copy.Path, copy.Source);
        foreach (var path in copies.Differing) Known("Differing copy kept; compare with its source", path);
        // Open-intent detail rows describe the original operation. An approved
        // reviewed copy has receipts instead.
        foreach (var intent in job.OpenIntents)
        {
            // Skipped only for reviewed analysis copies whose receipts already cover this step.
            // Every other open intent is listed with its optional staged, temporary and recovery
            // paths.
            if (job.IsReviewedAnalysisCopy &&
                job.ReviewedCopyReceipts.Any(receipt => receipt.Step == intent.Step)) continue;
            Known("Open step " + Count(intent.Step) + " (" + intent.Operation + ") source", intent.Path, intent.Target);
            if (intent.Staged is { } staged) Known("  staged path", staged);
            if (intent.Via is { } via) Known("  temporary rename path", via);
            if (intent.RecoveryPath is { } recoveryPath) Known("  retained replaced destination; inspect and restore manually if present", recoveryPath);
        }
        foreach (var directory in job.StagingDirectories) Known("Staging directory", directory);
        foreach (var source in sourceRoots) Known("Recorded source", source);
        foreach (var mapping in job.FillDirectories) Known("Direct-copy mapping", mapping.Source, mapping.Destination);
        Line("");
        // The omitted count is known minus written. For example, 10,250 offered rows gives 10,000
        // retained and 250 omitted.
        Line($"Known detail rows: {Count(known)}; retained here: {Count(detailRows)}; omitted by this report's limit: {Count(known - detailRows)}.");
        // Printed only when the declared count exceeds what was retained; the else branch handles
        // an unknown total.
        if (job.SourceCount > sourceRoots.Count) Line(Count(job.SourceCount - sourceRoots.Count) + " source roots are not retained in this report; their paths may no longer be available after tracking closes.");
        else if (job.SourceCount < 0) Line("The complete source-root count could not be reconstructed from the journal.");
        // Any one of the three limit flags adds the single incompleteness note; the note carries
        // no count.
        if (stagedLimit || copies.LimitReached || job.FillDirectoriesCut)
            Line("Further files or directories may exist beyond the recovery review limits. Their count and paths are unknown; no completeness claim is made.");
        // The local functions below are declared after this return. They share text, known and
        // detailRows with the body above.
        return text.ToString();

        void Line(string value = "")
        {
            text.AppendLine(value);
            // The size is checked after appending, so the throw aborts the whole report. No
            // partial text is returned to the caller.
            if (text.Length > 4_194_304)
                throw new InvalidDataException("The recovery report exceeds the retained-detail budget. The journal remains open; use Hide for now and inspect the journal directly.");
        }

        // Every call raises known. Only the first DetailLimit calls write a line, with the target,
        // when given, shown after an arrow.
        void Known(string label, string path, string? target = null)
        {
            known++;
            if (detailRows >= DetailLimit) return;
            Line(label + ": " + JsonSerializer.Serialize(path) + (target == null ? "" : " → " + JsonSerializer.Serialize(target)));
            detailRows++;
        }

        // A null version prints nothing. Each written line goes through Line, so it counts toward
        // the size check but not toward detailRows.
        void Version(StringBuilder builder, string label, ArchiveObjectVersion? version)
        {
            if (version == null) return;
            Line(label + ": identity " + JsonSerializer.Serialize(version.Identity) + ", length " + version.Length.ToString(CultureInfo.InvariantCulture) + ", SHA-256 " + version.Sha256);
        }
    }
}
