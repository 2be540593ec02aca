/*
 * Writes a rebuilt ZIP to a hidden temporary file beside the archive and publishes it, either as a
 * new archive or as a replacement of a baseline archive that was opened earlier. For an update,
 * the expected call order is CreateStage, CaptureOpenedSource, CaptureVerifiedStage, Prepare and
 * then Publish; a new archive skips the source capture. Each phase records file identities,
 * SHA-256 digests and origin marks into shared fields, and later phases compare against them
 * before and after the original is swapped. A mismatch found after replacement rolls the original
 * back. RecordFailure, CleanupUnpublishedStage and Dispose handle failed runs and release pinned
 * handles.
 */
using System.Security.Cryptography;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives;

/// <summary>
/// Owns the two pinned handles obtained during capture and releases them only in Dispose; the
/// temporary and backup files are managed by Publish and CleanupUnpublishedStage, not by Dispose.
/// </summary>
internal sealed class LegacyZipPublicationTransaction : IDisposable
{
    /// <summary>
    /// One MiB, used both as the stage FileStream buffer and as the read chunk in DigestOpened, so
    /// each cancellation checkpoint covers at most this many bytes.
    /// </summary>
    private const int BufferSize = 1024 * 1024;
    private readonly Job Job;
    private readonly IFileSystemOperations Fs;
    private readonly JobJournal Journal;
    private readonly ArchivePlan plan;
    private readonly string archive;
    private readonly string folder;
    /// <summary>
    /// True when the plan carries a Baseline; it selects replacement with backup and verification
    /// instead of a plain move of the stage onto a free name.
    /// </summary>
    private readonly bool updating;
    /// <summary>
    /// A random 32-hex-digit name in the archive's own folder, so the later replace or move stays
    /// within one directory and cannot collide with an earlier run.
    /// </summary>
    private readonly string temp;
    /// <summary>
    /// Journal step id returned by Intent; later calls for ReplacementRecovery and Done must use it
    /// to close the same entry.
    /// </summary>
    private readonly int step;
    /// <summary>
    /// Optional replacement routine; when supplied, ReplaceOriginal calls it instead of
    /// File.Replace, and the in-place publisher is never used.
    /// </summary>
    private readonly Action<string, string, string>? replaceFile;
    private readonly ILegacyZipInPlacePublisher? inPlacePublisher;
    /// <summary>
    /// Handles pinned by the in-place publisher on the opened source and on the stage; both are
    /// required before TryPublishInPlace will attempt anything.
    /// </summary>
    private SafeFileHandle? originalPin;
    private SafeFileHandle? stagePin;
    /// <summary>
    /// Digest and identity of the source as read through its open handle; the post-publication
    /// checks compare the retained backup against them.
    /// </summary>
    private byte[]? openedSourceDigest;
    private string? openedSourceIdentity;
    /// <summary>
    /// Digest, length and identity of the verified stage, which describe the exact file that is
    /// expected at the archive name after publication.
    /// </summary>
    private byte[]? intendedPublishedDigest;
    private long intendedPublishedLength;
    private string? createdStageIdentity;
    private string? intendedPublishedIdentity;
    /// <summary>
    /// Evidence captured from the backup after replacement; rollback and backup cleanup refuse to
    /// act unless this evidence is complete and matches the source.
    /// </summary>
    private string? replacedOriginalIdentity;
    private byte[]? replacedOriginalDigest;
    private long replacedOriginalLength;
    private string? replacedOriginalMark;
    private bool originalMarkReadable;
    private bool published;
    private bool stageCreated;
    /// <summary>
    /// Once set, the journal step is not marked Done and RecordFailure and CleanupUnpublishedStage
    /// leave files alone so they can be inspected.
    /// </summary>
    private bool recoveryRequired;
    private string? backup;
    private bool prepared;
    private bool attempted;
    private string? failureMessage;
    /// <summary>
    /// Origin mark read from the archive in Prepare; requiredOrigin is the mark the published file
    /// must carry afterwards.
    /// </summary>
    private string? mark;
    private string? requiredOrigin;
    private readonly ArchiveMoveSources? move;

    public bool Published => published;

    /// <summary>
    /// Uppercase hex of the stage digest, as Convert.ToHexString produces it; reading it before
    /// CaptureVerifiedStage has run throws.
    /// </summary>
    internal string PreparedSha256
    {
        get
        {
            byte[] digest = intendedPublishedDigest ?? throw new InvalidOperationException("No prepared archive digest.");
            return Convert.ToHexString(digest);
        }
    }

    internal string? RequiredOrigin => requiredOrigin;

    public LegacyZipPublicationTransaction(
        Job job, IFileSystemOperations fs, JobJournal journal, ArchivePlan plan,
        string archive, string folder, ArchiveMoveSources? move = null,
        Action<string, string, string>? replaceFile = null)
    {
        // A plan with a Profile is refused here, before any journal entry or temporary name is
        // created.
        if (plan.Profile is not null)
            throw new ArchiveWriteException(
                ArchiveWriteReason.PublicationUnavailable,
                "A new archive profile cannot use the legacy ZIP publication protocol.");
        Job = job;
        Fs = fs;
        Journal = journal;
        this.plan = plan;
        this.archive = archive;
        this.folder = folder;
        this.move = move;
        this.replaceFile = replaceFile;
        // The file system doubles as the in-place publisher only when it implements that interface
        // and no replacement delegate was supplied.
        if (replaceFile is null)
            inPlacePublisher = fs as ILegacyZipInPlacePublisher;
        updating = plan.Baseline is not null;
        temp = Path.Combine(folder, ".lantezo-zip-" + Guid.NewGuid().ToString("N") + ".tmp");
        // The intent is journaled before the stage exists, so an interrupted run still leaves a
        // record naming the temporary path.
        step = Journal.Intent("zip-update", archive, null, temp);
    }

    public FileStream CreateStage()
    {
        // CreateNew fails if the random name already exists, and FileShare.None keeps other
        // openers out while the stage is written.
        FileStream stage = new(temp, FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None, BufferSize);
        // Set before the identity and EFS checks so that, if either throws,
        // CleanupUnpublishedStage still knows a file may need removing.
        stageCreated = true;
        try
        {
            // The identity comes from the open handle, so later checks by path can tell whether
            // the name still refers to this file.
            createdStageIdentity = Fs.GetOpenedFileIdentity(stage.SafeFileHandle);
            RequireClearStage(stage.SafeFileHandle);
            return stage;
        }
        catch { stage.Dispose(); throw; }
    }

    public void RequireClearStage(SafeFileHandle stage)
    {
        // Only updates check for EFS on the stage; a new archive is not checked here.
        if (updating)
            ArchiveOuterEfs.RequireClear(stage,
            "The rebuilt ZIP is EFS-protected, so LanteZo cannot publish the update.");
    }

    public Stream OpenStageRead()
    {
        // A new archive is read through an ordinary shared stream; an update reads through
        // ArchiveMutationReadStream and also confirms the name still refers to the stage created
        // earlier.
        if (!updating) return new FileStream(temp, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        ArchiveMutationReadStream stage = new(temp,
            "The rebuilt ZIP is EFS-protected, so LanteZo cannot publish the update.");
        try
        {
            RequireCreatedStage(Fs.GetOpenedFileIdentity(stage.Handle));
            return stage;
        }
        catch
        {
            stage.Dispose();
            throw;
        }
    }

    private void RequireCreatedStage(string identity)
    {
        // Passes when no creation identity was recorded; otherwise the ordinal comparison must
        // match exactly or the publication stops with the original untouched.
        if (createdStageIdentity is not null &&
            !string.Equals(identity, createdStageIdentity, StringComparison.Ordinal))
            throw new IOException("Another file now has the rebuilt ZIP's temporary name; the original archive was kept.");
    }

    private void RequireClearPath(string path, string refusal)
    {
        // Attribute-based EFS checks run only on Windows; elsewhere this method does nothing.
        if (OperatingSystem.IsWindows())
            ArchiveOuterEfs.RequireClear(File.GetAttributes(path), refusal);
    }

    public void CaptureOpenedSource(ArchiveMutationReadStream source)
    {
        // Valid only once, only for updates, and only before Prepare; a second call or a call for
        // a new archive throws.
        if (!updating || openedSourceDigest is not null || prepared)
            throw new InvalidOperationException("Invalid ZIP source capture phase.");
        openedSourceIdentity = Fs.GetOpenedFileIdentity(source.Handle);
        // DigestOpened rewinds the stream to zero afterwards, so the caller can go on reading the
        // source from its start.
        openedSourceDigest = DigestOpened(source);
        // The ordinal comparison requires the baseline hex to use the same uppercase form that
        // Convert.ToHexString returns.
        string expected = plan.Baseline!.Sha256Hex;
        if (!string.Equals(Convert.ToHexString(openedSourceDigest),
            expected, StringComparison.Ordinal))
            throw new IOException(
                "The archive changed after it was opened, so this change was not applied. Open it again and repeat the change.");
        // Null when no in-place publisher exists, which later makes TryPublishInPlace decline.
        originalPin = inPlacePublisher?.PinLegacyZipForPublication(source.Handle);
    }

    public void CaptureVerifiedStage(Stream stage)
    {
        // A new archive with no move attached records nothing, leaving PreparedSha256 unavailable.
        if (!updating && move is null)
            return;

        intendedPublishedLength = stage.Length;
        intendedPublishedDigest = DigestOpened(stage);
        // The identity taken from the creation handle is preferred; the path lookup is only a
        // fallback when CreateStage did not record one.
        intendedPublishedIdentity = createdStageIdentity ?? Fs.GetFileIdentity(temp);
        // Only a mutation stream, as returned by OpenStageRead for updates, exposes a handle that
        // can be pinned.
        if (stage is ArchiveMutationReadStream mutation)
            stagePin = inPlacePublisher?.PinLegacyZipForPublication(mutation.Handle);
    }

    public void Prepare()
    {
        // Reads as prepared, or an update whose source digest was never captured; either makes the
        // call out of order.
        if (prepared || updating && openedSourceDigest is null)
            throw new InvalidOperationException("Invalid ZIP publication preparation phase.");
        if (updating)
        {
            // The baseline is checked against the archive path again here because the rebuild may
            // have taken long enough for the file to change.
            if (!plan.Baseline!.MatchesForMutation(archive, Job.Checkpoint,
                "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection."))
                throw new IOException("The archive changed while it was being rebuilt; the original was kept.");
        }
        mark = updating ? Fs.ReadOriginMark(archive) : null;
        if (updating)
        {
            RequireCreatedStage(Fs.GetFileIdentity(temp));
            RequireClearPath(temp,
                "The rebuilt ZIP is EFS-protected, so LanteZo cannot publish the update.");
        }
        // A move may derive the required origin from the archive's mark; if there is no move or it
        // returns null, the archive's own mark is kept. Example: mark null and no move gives a
        // null requiredOrigin and no mark is written.
        requiredOrigin = move?.RequiredOrigin(mark) ?? mark;
        if (requiredOrigin is not null)
        {
            // The mark is written to the stage and read back; either failure stops before
            // publication, so the original archive is not touched.
            if (!Fs.WriteOriginMark(temp, requiredOrigin) ||
                !string.Equals(Fs.ReadOriginMark(temp), requiredOrigin, StringComparison.Ordinal))
                throw new IOException("The rebuilt archive could not keep its downloaded-from-the-internet mark; the original was kept.");
        }
        prepared = true;
    }

    public void Publish(Action onCommitted)
    {
        // A transaction publishes at most once, and only after Prepare succeeded.
        if (!prepared || attempted) throw new InvalidOperationException("Invalid ZIP publication phase.");
        attempted = true;
        if (updating)
        {
            // Reread the exact outer bytes once more before replacing the original.
            if (OperatingSystem.IsWindows())
            {
                using Stream stage = OpenStageRead();
                if (!DigestOpened(stage)
                    .SequenceEqual(intendedPublishedDigest!))
                    throw new IOException(
                        "The rebuilt ZIP changed after verification; the original archive was kept.");
            }
            backup = Path.Combine(folder, ".lantezo-zip-" + Guid.NewGuid().ToString("N") + ".bak");
            // The backup path is journaled before replacement so a crash mid-replace still records
            // where the original may be.
            Journal.ReplacementRecovery(step, backup);
            RequireCreatedStage(Fs.GetFileIdentity(temp));
            RequireClearPath(temp,
                "The rebuilt ZIP is EFS-protected, so LanteZo cannot publish the update.");
            RequireClearPath(archive,
                "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection.");
            // Compares the identity of the file now at the archive name with the one hashed in
            // CaptureOpenedSource, so a swapped file is not replaced.
            if (OperatingSystem.IsWindows() && openedSourceIdentity is not null &&
                Fs.GetFileIdentity(archive) != openedSourceIdentity)
                throw new IOException(
                    "A different file now has the archive name. The ZIP update was stopped before replacement.");
            // The in-place route journals and calls onCommitted itself, so a true result ends
            // Publish here.
            if (TryPublishInPlace(backup, onCommitted))
                return;
            ReplaceOriginal(backup);
        }
        else File.Move(temp, archive, false);
        // Set before verification; the rollback path clears it again so CleanupUnpublishedStage
        // does not treat a reverted update as published.
        published = true;

        if (updating)
        {
            // Verify, and if necessary restore, the actual outer archive object.
            Exception? validationFailure = null;
            string? publishedIdentity = null;
            bool hadEfsBackup = false;
            try
            {
                // Every exception thrown during these checks is caught below and treated as a
                // validation failure that triggers rollback.
                publishedIdentity = Fs.GetFileIdentity(archive);
                if (intendedPublishedIdentity is not null &&
                    !string.Equals(publishedIdentity, intendedPublishedIdentity, StringComparison.Ordinal))
                    throw new IOException("The published archive pathname changed immediately after replacement.");
                RequireClearPath(archive,
                    "Windows reported EFS protection on the published ZIP during verification.");
                replacedOriginalIdentity = Fs.GetFileIdentity(backup!);
                if (OperatingSystem.IsWindows() && openedSourceIdentity is not null &&
                    replacedOriginalIdentity != openedSourceIdentity)
                    throw new IOException(
                        "The retained ZIP is a different file from the archive reviewed for update.");
                using (ArchiveMutationReadStream original = new(backup!,
                    "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection."))
                {
                    if (OperatingSystem.IsWindows() &&
                        replacedOriginalIdentity is not null &&
                        Fs.GetOpenedFileIdentity(original.Handle) != replacedOriginalIdentity)
                        throw new IOException(
                            "The retained ZIP's name changed before its bytes were verified.");
                    replacedOriginalLength = original.Length;
                    replacedOriginalDigest = DigestOpened(original, false);
                }
                replacedOriginalMark = Fs.ReadOriginMark(backup!);
                originalMarkReadable = true;
                // An encrypted backup means the original became EFS-encrypted; this is recorded as
                // a failure so the original is put back with its encryption.
                hadEfsBackup = OperatingSystem.IsWindows() &&
                    File.GetAttributes(backup!).HasFlag(FileAttributes.Encrypted);
                if (hadEfsBackup)
                {
                    validationFailure = new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                        "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection.");
                }
                else if (!openedSourceDigest!.SequenceEqual(replacedOriginalDigest))
                {
                    validationFailure = new IOException("The archive source changed during the update.");
                }
                else if (!string.Equals(replacedOriginalMark, mark, StringComparison.Ordinal))
                {
                    validationFailure = new IOException("The original archive's download mark changed during the update.");
                }
                else if (requiredOrigin is not null &&
                    !string.Equals(Fs.ReadOriginMark(archive), requiredOrigin, StringComparison.Ordinal))
                {
                    validationFailure = new IOException("The replacement archive lost its downloaded-from-the-internet mark.");
                }
                // Repeated after the mark checks so that EFS protection appearing during them is
                // still detected before the full reread.
                RequireClearPath(archive,
                    "Windows reported EFS protection on the published ZIP during verification.");
                // The full reread of the published bytes runs only on Windows and only when no
                // failure has been found yet.
                if (OperatingSystem.IsWindows() && validationFailure is null)
                {
                    using ArchiveMutationReadStream published = new(archive,
                        "Windows reported EFS protection on the published ZIP during verification.");
                    if (intendedPublishedIdentity is not null &&
                        Fs.GetOpenedFileIdentity(published.Handle) != intendedPublishedIdentity)
                        throw new IOException(
                            "The published archive pathname changed before the output was verified.");
                    if (!DigestOpened(published, false)
                        .SequenceEqual(intendedPublishedDigest!))
                        validationFailure = new IOException("The published ZIP differs from the verified rebuild.");
                }
            }
            catch (Exception ex) { validationFailure = ex; }
            if (validationFailure is not null)
            {
                Exception? rollbackFailure = null;
                bool restoredBackupRemains = false;
                try
                {
                    // A failure that is an ArchiveWriteException carrying the published-ZIP EFS
                    // message blocks restoration, because restoring would remove that file; it is
                    // reported as a rollback failure.
                    if (validationFailure is ArchiveWriteException &&
                        validationFailure.Message ==
                            "Windows reported EFS protection on the published ZIP during verification.")
                        throw new IOException(
                            "Automatic restoration would remove a ZIP observed with EFS protection.");
                    if (OperatingSystem.IsWindows())
                        restoredBackupRemains = RollbackWindowsZip(
                            publishedIdentity!, hadEfsBackup);
                    else RollbackPortableZip(publishedIdentity!);
                    // Cleared only after a successful rollback, so the guidance built below still
                    // names the backup when restoration failed.
                    backup = null;
                }
                catch (Exception recovery)
                {
                    rollbackFailure = recovery;
                }
                if (rollbackFailure is not null)
                {
                    // Joins both failure messages with the three paths so the recorded issue tells
                    // the user which files to inspect.
                    string guidance = $"{validationFailure.Message} " +
                        rollbackFailure.Message +
                        $" Inspect the archive at {archive}, the possible backup at {backup}, and the temporary ZIP at {temp}.";
                    RetainForRecovery(archive, guidance);
                    throw new IOException(
                        "The archive changed and restoration could not be verified.",
                        new AggregateException(validationFailure, rollbackFailure));
                }
                // When the restorer kept the rebuild, the temp file is left for review; otherwise
                // stageCreated is cleared so cleanup does not try to delete a file that is gone.
                if (restoredBackupRemains)
                    RetainForRecovery(temp, "LanteZo restored the original archive. The rebuilt ZIP was kept for review at " + temp + ".");
                else stageCreated = false;
                published = false;
                // An encrypted original is reported as PublicationUnavailable; every other
                // validation failure becomes an IOException stating that the original was
                // restored.
                if (hadEfsBackup)
                    throw new ArchiveWriteException(ArchiveWriteReason.PublicationUnavailable,
                        "The original archive became EFS-encrypted during the update. LanteZo restored the encrypted original.",
                        validationFailure);
                throw new IOException(
                    "The archive source or download mark changed; the original was restored.",
                    validationFailure);
            }
        }
        // With a Windows restorer, the backup is cleaned up before the journal is closed, so a
        // cleanup problem can still set recoveryRequired and hold back Done.
        bool removedBackup = backup is not null && Fs is ILegacyZipBackupRestorer;
        if (removedBackup)
            CleanupWindowsZipBackup((ILegacyZipBackupRestorer)Fs, backup!);
        // Skipped when a cleanup or review issue already required recovery, leaving the journal
        // step open.
        if (!recoveryRequired)
            Journal.Done(step, StepOutcome.Committed);
        onCommitted();
        // The portable cleanup runs only after onCommitted, and its failures only add warnings
        // because the publication already stands.
        if (backup is not null && !removedBackup)
            CleanupPortableBackup(backup);
    }

    private bool TryPublishInPlace(string backup, Action onCommitted)
    {
        // Declines when any needed pin or identity is missing, and Publish then falls back to
        // ReplaceOriginal.
        if (inPlacePublisher is null || originalPin is null || stagePin is null ||
            openedSourceIdentity is null || intendedPublishedIdentity is null)
            return false;
        // The original is described with the baseline length and hash and the rebuild with the
        // captured stage values, so the publisher can match both files exactly.
        LegacyZipRollbackFile original = new(new ArchiveObjectVersion(openedSourceIdentity,
            plan.Baseline!.Length, plan.Baseline.Sha256Hex), mark, false);
        LegacyZipRollbackFile rebuilt = new(new ArchiveObjectVersion(intendedPublishedIdentity,
            intendedPublishedLength, PreparedSha256), requiredOrigin, false);
        LegacyZipInPlaceResult result = inPlacePublisher.TryPublishLegacyZipInPlace(
            archive, temp, backup, original, originalPin, rebuilt, stagePin, Job.Checkpoint);
        // A null result also means not attempted, so the ordinary replacement path runs.
        if (result is null) return false;
        Exception? failure = result.Failure;
        if (failure is not null)
        {
            if (result.ReviewReason is not null)
                RetainForRecovery(archive,
                    $"{result.ReviewReason} Inspect {archive}, the possible snapshot at {backup} and the rebuilt ZIP at {temp}.");
            // Rethrows the publisher's exception with its original stack trace, after recording a
            // recovery issue when a review reason came with it.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }
        if (!result.Published)
            throw new InvalidOperationException("The ZIP publication returned no outcome.");
        published = true;
        // A published result that still carries a review reason leaves the journal step open and
        // records a security warning instead of closing it.
        if (result.ReviewReason is not null)
        {
            recoveryRequired = true;
            Journal.RequireRecovery();
            Issue(IssueSeverity.Warning, archive,
                $"The ZIP update was published. {result.ReviewReason} Inspect the ZIP recovery paths at {backup} and {temp}.",
                StepOutcome.Committed, "security");
        }
        else Journal.Done(step, StepOutcome.Committed);
        onCommitted();
        return true;
    }

    private bool RollbackWindowsZip(string publishedIdentity, bool encryptedBackup)
    {
        // Restoration is refused unless the published file is the verified stage, the backup is
        // the reviewed source, and the backup's digest and mark were read.
        if (Fs is not ILegacyZipBackupRestorer native || intendedPublishedIdentity is null ||
            publishedIdentity != intendedPublishedIdentity || openedSourceIdentity is null ||
            replacedOriginalIdentity != openedSourceIdentity || replacedOriginalDigest is null ||
            !originalMarkReadable)
            throw new IOException(
                "The exact Windows ZIP publication and original backup could not both be verified.");
        LegacyZipRollbackFile original = new(new ArchiveObjectVersion(openedSourceIdentity,
            replacedOriginalLength, Convert.ToHexString(replacedOriginalDigest)),
            replacedOriginalMark, encryptedBackup);
        LegacyZipRollbackFile published = new(new ArchiveObjectVersion(intendedPublishedIdentity,
            intendedPublishedLength, PreparedSha256), requiredOrigin, false);
        // The restorer receives both descriptions; the result reports whether the original went
        // back and whether the rebuild was kept on disk.
        LegacyZipRollbackResult result = native.RollbackLegacyZip(
            archive, backup!, temp, published, original);
        if (!result.Restored)
            throw new IOException(result.Reason ??
                "Windows could not return the reviewed original ZIP to its name.");
        return result.RebuildRetained;
    }

    private void RollbackPortableZip(string publishedIdentity)
    {
        // The file at the archive name must still be the one observed after publication, and that
        // must be the verified stage, before it is overwritten.
        if ((publishedIdentity is not null && !string.Equals(Fs.GetFileIdentity(archive), publishedIdentity, StringComparison.Ordinal)) ||
            (intendedPublishedIdentity is not null && !string.Equals(publishedIdentity, intendedPublishedIdentity, StringComparison.Ordinal)))
            throw new IOException("The published archive pathname changed before restoration.");
        string? currentPublishedMark = Fs.ReadOriginMark(archive);
        // A missing mark passes; a mark that differs from the required origin stops the rollback.
        if (currentPublishedMark is not null &&
            !string.Equals(currentPublishedMark, requiredOrigin, StringComparison.Ordinal))
            throw new IOException("The published archive's download mark changed before restoration.");
        if (!DigestClearFile(archive,
                "Windows reported EFS protection on the published ZIP during verification.")
            .SequenceEqual(intendedPublishedDigest!))
            throw new IOException("The published archive pathname changed before restoration.");
        if (replacedOriginalDigest is null || !originalMarkReadable)
            throw new IOException(
                "The original archive backup could not be verified before restoration.");
        if (replacedOriginalIdentity is not null &&
            !string.Equals(Fs.GetFileIdentity(backup!), replacedOriginalIdentity, StringComparison.Ordinal))
            throw new IOException("The original archive backup pathname changed before restoration.");
        // The overwrite is followed by a full digest and mark check of the restored file, so a
        // move that changed content or mark is reported instead of accepted.
        File.Move(backup!, archive, true);
        if (!DigestClearFile(archive,
                "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection.")
            .SequenceEqual(replacedOriginalDigest) ||
            !string.Equals(Fs.ReadOriginMark(archive), replacedOriginalMark, StringComparison.Ordinal))
            throw new IOException("The archive's bytes or protection could not be verified after restoration.");
    }

    private void CleanupWindowsZipBackup(ILegacyZipBackupRestorer native, string backup)
    {
        string? guidance;
        // Any missing or mismatched evidence skips the restorer and goes straight to recorded
        // guidance, so the backup is kept rather than deleted.
        if (openedSourceIdentity is null || replacedOriginalIdentity != openedSourceIdentity ||
            intendedPublishedIdentity is null || replacedOriginalDigest is null ||
            !originalMarkReadable)
            guidance = "The published ZIP and the original backup could not both be bound to reviewed files.";
        else
        {
            LegacyZipRollbackFile original = new(new ArchiveObjectVersion(openedSourceIdentity,
                replacedOriginalLength, Convert.ToHexString(replacedOriginalDigest)),
                replacedOriginalMark, false);
            LegacyZipRollbackFile published = new(new ArchiveObjectVersion(intendedPublishedIdentity,
                intendedPublishedLength, PreparedSha256), requiredOrigin, false);
            guidance = native.CleanupLegacyZipBackup(
                archive, backup, published, original);
        }
        // Null guidance means the restorer confirmed cleanup; anything else leaves the journal
        // open and records a warning naming the backup.
        if (guidance is not null)
        {
            recoveryRequired = true;
            Journal.RequireRecovery();
            Issue(IssueSeverity.Warning, backup, "The rebuilt ZIP was published. LanteZo could not confirm cleanup of the original backup. Review " +
                backup + ". " + guidance, StepOutcome.Committed, "security");
        }
    }

    private void CleanupPortableBackup(string backup)
    {
        // Tracks which name currently holds the backup, so the warning names the held path if the
        // failure happens after the rename.
        string? cleanupPath = backup;
        try
        {
            // The backup's identity, bytes and mark are all checked against the values captured
            // after replacement before it is moved.
            if (replacedOriginalIdentity is not null && !string.Equals(
                Fs.GetFileIdentity(backup), replacedOriginalIdentity, StringComparison.Ordinal))
                throw new IOException("The original archive backup pathname changed before cleanup.");
            if (replacedOriginalDigest is null ||
                !DigestClearFile(backup,
                    "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection.")
                    .SequenceEqual(replacedOriginalDigest) ||
                !originalMarkReadable ||
                !string.Equals(Fs.ReadOriginMark(backup), replacedOriginalMark,
                    StringComparison.Ordinal))
                throw new IOException(
                    "The original archive backup bytes or download mark changed before cleanup.");
            RequireClearPath(backup,
                "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection.");
            // Moving to a fresh random name and checking identity, bytes and mark again means the
            // file deleted is the one verified under a name no other step uses.
            string heldPath = backup + ".held-" + Guid.NewGuid().ToString("N") + ".bak";
            File.Move(backup, heldPath);
            cleanupPath = heldPath;
            if (replacedOriginalIdentity is not null && !string.Equals(
                Fs.GetFileIdentity(heldPath), replacedOriginalIdentity, StringComparison.Ordinal))
                throw new IOException("The original archive backup pathname changed during cleanup.");
            if (!DigestClearFile(heldPath,
                    "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection.")
                    .SequenceEqual(replacedOriginalDigest) ||
                !string.Equals(Fs.ReadOriginMark(heldPath), replacedOriginalMark,
                    StringComparison.Ordinal))
                throw new IOException(
                    "The original archive backup bytes or download mark changed during cleanup.");
            RequireClearPath(heldPath,
                "LanteZo cannot update an EFS-encrypted archive because its temporary update files do not preserve EFS protection.");
            File.Delete(heldPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are turned into a warning; the committed publication is
            // not undone.
            Issue(IssueSeverity.Warning, cleanupPath,
                $"The original archive backup was kept at {cleanupPath}: {error.Message}",
                StepOutcome.Committed, null);
        }
    }

    private void ReplaceOriginal(string recoveryPath)
    {
        try
        {
            // File.Replace is called with ignoreMetadataErrors set to true, so metadata failures
            // alone do not stop the swap.
            if (replaceFile is not null) replaceFile(temp, archive, recoveryPath);
            else File.Replace(temp, archive, recoveryPath, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // When the replacement clearly did not start, the error is rethrown as-is and the
            // original stays at its name.
            if (!ReplacementMayBePartial(error, recoveryPath)) throw;
            string? expectedIdentity = openedSourceIdentity;
            // Restoration is tried only when the source identity is known and the file system
            // offers the restorer.
            bool restored = expectedIdentity is not null &&
                Fs is ILegacyZipBackupRestorer native &&
                native.TryRestoreLegacyZipBackup(recoveryPath, archive, expectedIdentity);
            string guidance = restored
                ? $"The ZIP replacement failed. LanteZo returned the original file to {archive}. The rebuilt ZIP remains for review at {temp}."
                : $"The ZIP replacement failed after it may have moved the original. Inspect {archive}, the possible original backup at {recoveryPath}, and the rebuilt ZIP at {temp}.";
            // Either outcome records a recovery issue and throws, since the archive name may not
            // hold the reviewed original.
            RetainForRecovery(archive, guidance);
            throw new IOException(guidance, error);
        }
    }

    private bool ReplacementMayBePartial(Exception error, string recoveryPath)
    {
        // This specific HResult is treated as a partial replacement without further checks.
        if (error.HResult == unchecked((int)0x80070499)) return true;
        // A backup that exists, or cannot be probed, means the original may already have moved;
        // only a FileNotFoundException lets the checks continue.
        try { File.GetAttributes(recoveryPath); return true; }
        catch (FileNotFoundException) { }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }

        try
        {
            // A directory, reparse point or encrypted file at the archive name, or a different
            // identity, also counts as partial; so does any IO or access error, including a
            // missing archive.
            FileAttributes attributes = File.GetAttributes(archive);
            return (attributes & (FileAttributes.Directory |
                FileAttributes.ReparsePoint | FileAttributes.Encrypted)) != 0 ||
                (openedSourceIdentity is not null &&
                Fs.GetFileIdentity(archive) != openedSourceIdentity);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    private void RetainForRecovery(string path, string guidance)
    {
        // Marks the transaction for recovery, which stops journal completion and later cleanup
        // from touching files, and records an Error with an Uncertain outcome.
        recoveryRequired = true; Journal.RequireRecovery();
        Issue(IssueSeverity.Error, path, guidance, StepOutcome.Uncertain, "security");
    }

    public void RecordFailure(Exception error)
    {
        // Ignored once recovery is required, so an earlier and more specific issue is kept.
        if (recoveryRequired) return;
        // An EFS refusal on the stage keeps the temporary ZIP for review instead of storing the
        // message for a failed journal entry.
        if (error is ArchiveWriteException && error.Message ==
            "The rebuilt ZIP is EFS-protected, so LanteZo cannot publish the update.")
        {
            RetainForRecovery(temp, error.Message + " The temporary ZIP was kept for review at " + temp + ".");
            return;
        }
        failureMessage = error.Message;
    }

    public void CleanupUnpublishedStage()
    {
        // Returns without doing anything after a publication or once recovery is required; the
        // finally block still runs for the other early returns.
        if (published || recoveryRequired) return;
        try
        {
            if (!stageCreated) return;
            // For updates with a restorer, the restorer removes the stage by identity, and the
            // digest is passed only if CaptureVerifiedStage recorded one.
            if (updating && Fs is ILegacyZipBackupRestorer native)
            {
                string? guidance = "The original temporary ZIP identity is unavailable.";
                if (createdStageIdentity is not null)
                    guidance = native.CleanupLegacyZipStage(temp,
                        createdStageIdentity,
                        intendedPublishedDigest is null
                            ? null
                            : new ArchiveObjectVersion(createdStageIdentity,
                                intendedPublishedLength, PreparedSha256),
                        requiredOrigin);
                // Null guidance means the stage was removed; otherwise it is kept and recorded for
                // recovery.
                if (guidance is not null)
                    RetainForRecovery(temp,
                        "LanteZo could not confirm cleanup of the temporary ZIP at " + temp + ". " + guidance);
                return;
            }
            if (!File.Exists(temp)) return;
            // The portable path confirms the name still refers to the created stage before
            // deleting anything.
            RequireCreatedStage(Fs.GetFileIdentity(temp));
            if (updating)
            {
                RequireClearPath(temp,
                    "The rebuilt ZIP is EFS-protected, so LanteZo cannot publish the update.");
                if (createdStageIdentity is not null)
                {
                    // A null result means the file system offers no bound deletion, and the code
                    // falls through to File.Delete.
                    BoundDeletion deletion = Fs.DeleteClearOwnedFile(temp, createdStageIdentity);
                    if (deletion is not null)
                    {
                        if (!deletion.Deleted)
                            throw new IOException(deletion.Reason ?? "The temporary file could not be safely removed.");
                        return;
                    }
                }
            }
            File.Delete(temp);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A stage that could not be removed only produces a warning with a Failed outcome.
            Issue(IssueSeverity.Warning, temp,
                "The temporary ZIP was kept at " + temp + ": " + error.Message,
                StepOutcome.Failed, null);
        }
        finally
        {
            // The journal entry is closed as Failed only if RecordFailure stored a message and no
            // step in this call required recovery.
            if (!recoveryRequired && failureMessage is not null)
                Journal.Done(step, StepOutcome.Failed, failureMessage);
        }
    }

    private void Issue(IssueSeverity severity, string? path, string message,
        StepOutcome outcome, string? cause = null)
        => Job.AddIssue(new JobIssue(severity, path, message, outcome) { Cause = cause });

    /// <summary>
    /// Hashes a file by path through the EFS-refusing stream, without cancellation checkpoints, for
    /// rollback and cleanup checks.
    /// </summary>
    private byte[] DigestClearFile(string path, string efsRefusal)
    {
        using ArchiveMutationReadStream stream = new(path, efsRefusal);
        return DigestOpened(stream, checkCancellation: false);
    }

    /// <summary>
    /// Rewinds to zero before reading and again in finally, so callers always get the stream back
    /// at its start. Example: a 2.5 MiB stream is read in chunks of 1, 1, 0.5 and 0 MiB, giving
    /// four checkpoints when checkCancellation is true; verification after publication passes false
    /// so it is not stopped partway.
    /// </summary>
    private byte[] DigestOpened(Stream stream, bool checkCancellation = true)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[BufferSize];
        try
        {
            stream.Position = 0;
            while (true)
            {
                if (checkCancellation) Job.Checkpoint();
                int count = stream.Read(buffer, 0, buffer.Length);
                if (count == 0) break;
                hash.AppendData(buffer, 0, count);
            }
            return hash.GetHashAndReset();
        }
        finally
        {
            stream.Position = 0;
        }
    }

    public void Dispose()
    {
        // Only the pinned handles are released; the temporary and backup files are left to Publish
        // and CleanupUnpublishedStage.
        stagePin?.Dispose();
        originalPin?.Dispose();
    }
}
