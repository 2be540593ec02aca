/*
 * Turns archive write failures into user-facing text and builds exceptions that carry that text in
 * Exception.Data under UserMessageKey. HardLinked, NameTaken and DestinationDenied attach the
 * text, and DestinationDenied also sets NothingCreatedKey. Attached reads the text back.
 * WordingPhase drops the phase when NothingPublishedKey is set, so ForUser does not describe a
 * save that never ran. ForUser checks the phase first, then disk-full and drive-error codes found
 * in the exception chain, and only then the failure reason.
 */
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>Maps retained write diagnostics at the application boundary without exposing Windows API text.</summary>
public static partial class ArchiveWriteMessages
{
    /// <summary>
    /// The Exception.Data key under which builders store the text meant for the user. Attached
    /// reads it back with as string, so a missing key or a non-string value yields null.
    /// </summary>
    internal const string UserMessageKey = "LanteZo.ArchiveUserMessage";
    /// <summary>Marks a destination failure whose creation attempt left nothing behind.</summary>
    internal const string NothingCreatedKey = "LanteZo.ArchiveNothingCreated";
    /// <summary>Marks that publication was never reached.</summary>
    internal const string NothingPublishedKey = "LanteZo.ArchiveNothingPublished";
    /// <summary>
    /// OutOfSpace and DriveError both state that no archive was changed. For that reason, both
    /// ForUser overloads return them only after the save phases have been ruled out.
    /// </summary>
    internal const string OutOfSpace = "The drive ran out of space before the archive was saved, so no archive was changed. Free up space or choose another destination, then try again.";
    internal const string DriveError = "The drive reported an error before the archive was saved, so no archive was changed. Check the drive, then try again.";
    internal const string DriveErrorDuringSave = "The drive reported an error while the archive was being saved. Check the drive, and review the archive before continuing.";
    /// <summary>
    /// Returned for any non-publication failure during Saving and for NeedsReview, because in those
    /// cases the code cannot tell which file ended up at the archive path.
    /// </summary>
    private const string Ambiguous = "LanteZo could not confirm which version is now at the archive path. Both available versions were kept. Review these files before continuing.";

    /// <summary>The retained diagnostic that was created for the user, if any.</summary>
    public static string? Attached(Exception error) =>
        error.Data[UserMessageKey] as string;

    /// <summary>
    /// Logs a Committed warning: the archive was saved, but sparse holes were stored as data. The
    /// archive path serves as both the issue path and the local target.
    /// </summary>
    internal static void ReportSparseInputs(Job job, string archivePath)
    {
        job.AddIssue(new JobIssue(IssueSeverity.Warning, archivePath,
                "The archive stores the logical bytes of sparse files without their hole layout. Extracting them may use more disk space than the originals.",
                StepOutcome.Committed)
            {
                TargetPath = archivePath,
                TargetIsLocal = true,
                CommittedEffect = "Archive saved."
            });
    }

    /// <summary>
    /// Joins the nonzero reasons with "and". For example, skipped 1, excluded 2 and existing false
    /// gives "Nothing was added; 1 incoming entry skipped and 2 unsupported source items excluded.
    /// No archive was created; the originals were kept." Invariant N0 formatting writes 1234 as
    /// 1,234.
    /// </summary>
    internal static string NothingAdded(bool cabinet, bool existing, int skipped, int excluded)
    {
        var format = cabinet ? "cabinet" : "archive";
        var reasons = new List<string>(2);
        if (skipped != 0) reasons.Add(SkippedEntries(skipped));
        if (excluded != 0) reasons.Add(FormattableString.Invariant($"{excluded:N0} unsupported source {(excluded == 1 ? "item" : "items")} excluded"));
        // With no reasons the clause is empty, leaving just "Nothing was added."
        var why = reasons.Count == 0 ? "" : "; " + string.Join(" and ", reasons);
        return existing
            ? $"Nothing was added{why}. The {format} and originals were kept."
            : $"Nothing was added{why}. No {format} was created; the originals were kept.";
    }

    internal static string SkippedEntries(int skipped) =>
        FormattableString.Invariant($"{skipped:N0} incoming {(skipped == 1 ? "entry" : "entries")} skipped");

    public static string ForUser(
        ArchiveWriteException error,
        ArchiveWriteFormat? format = null,
        ArchiveJobPhase? phase = null)
    {
        ArgumentNullException.ThrowIfNull(error);
        // Phase checks come before every code or reason check. Once saving has started, no message
        // claiming that nothing changed may be shown, whatever the cause.
        if (phase == ArchiveJobPhase.FinishingSafely)
            return "The archive was saved, but a follow-up step did not finish. Review the operation details before continuing.";
        // During Saving, only a PublicationUnavailable error keeps its own message, as from
        // NameTaken or DestinationDenied, whose text says the file was kept. Every other reason
        // falls back to the ambiguity notice.
        if (phase == ArchiveJobPhase.Saving)
            return error.Reason == ArchiveWriteReason.PublicationUnavailable
                ? error.Message
                : Ambiguous;
        // Disk-full and drive errors are checked before the reason, so one nested in any reason's
        // exception chain still gets the storage wording.
        if (IsOutOfSpace(error)) return OutOfSpace;
        if (IsDriveError(error)) return DriveError;
        return error.Reason switch
        {
            ArchiveWriteReason.SourceChanged =>
                "The archive changed while this update was being prepared. Your changes were not saved. Refresh and review the update again.",
            ArchiveWriteReason.InvalidArchive =>
                "The archive is damaged or inconsistent. LanteZo did not save an update.",
            ArchiveWriteReason.UnsupportedFeature =>
                "This " + Name(format) + " contains metadata LanteZo cannot preserve when saving. It is read-only here. You can still extract supported files with F5.",
            ArchiveWriteReason.BudgetExceeded =>
                "This archive needs more memory or expanded data than LanteZo currently allows for writing. It remains read-only.",
            ArchiveWriteReason.VerificationFailed or
                ArchiveWriteReason.WorkerUnavailable or
                ArchiveWriteReason.ProtocolViolation =>
                "LanteZo stopped processing this archive safely. No replacement was published.",
            ArchiveWriteReason.NeedsReview =>
                Ambiguous,
            _ => error.Message
        };
    }

    internal static ArchiveWriteException HardLinked(string path)
    {
        // The exception message keeps the full path, while the user text built below shows only
        // the file name.
        var exception = new ArchiveWriteException(
            ArchiveWriteReason.UnsupportedFeature,
            "A retained archive binding requires a single-link regular object: " + path);
        exception.Data[UserMessageKey] = HardLinkedText(path);
        return exception;
    }

    internal static string HardLinkedText(string path) =>
        "“" + Path.GetFileName(path) + "” has another hard link (a second name for the same file), which LanteZo does not archive or update. Nothing was changed.";

    /// <summary>Both names exist; the newcomer was never written or committed.</summary>
    internal static ArchiveWriteException NameTaken(
        string leaf,
        Exception? inner = null)
    {
        var exception = new ArchiveWriteException(
            ArchiveWriteReason.PublicationUnavailable,
            "Another file named “" + leaf + "” appeared while the archive was being prepared. That file was kept and the new archive was not saved. Choose another name, then try again.", inner);
        // The message is already written for the user, so the same text is stored as the user
        // message.
        exception.Data[UserMessageKey] = exception.Message;
        return exception;
    }

    /// <summary>Downgrades a save-phase label when the operation proves it never ran.</summary>
    internal static ArchiveJobPhase? WordingPhase(ArchiveJobPhase? phase, Exception error) =>
        error.Data[NothingPublishedKey] is true ? null : phase;

    internal static ArchiveWriteException DestinationDenied(
        string folder,
        Exception? inner = null,
        bool readOnly = false)
    {
        // Trimming first makes a folder such as C:\Backups\ yield Backups. A root such as C:\
        // still yields an empty leaf, so the full folder path is shown instead.
        var leaf = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        var exception = new ArchiveWriteException(
            ArchiveWriteReason.PublicationUnavailable,
            "The destination folder refused a new file: " + folder, inner);
        exception.Data[UserMessageKey] = readOnly
            ? "“" + (leaf.Length == 0 ? folder : leaf) + "” is on a drive that is read-only now. Nothing was changed. Choose another folder, or check the drive and make it writable first."
            : "LanteZo is not allowed to create files in “" + (leaf.Length == 0 ? folder : leaf) + "”. Nothing was changed. Choose another folder, or change this folder's permissions first.";
        // Marks that the refused creation left nothing behind.
        exception.Data[NothingCreatedKey] = true;
        return exception;
    }

    /// <summary>
    /// A null result means this overload has no storage wording to offer. That is always the case
    /// in the save phases, so the caller must supply its own text there.
    /// </summary>
    internal static string? ForUser(IOException error, ArchiveJobPhase? phase)
    {
        if (phase is ArchiveJobPhase.Saving or ArchiveJobPhase.FinishingSafely)
            return null;
        if (IsOutOfSpace(error))
            return OutOfSpace;
        if (IsDriveError(error))
            return DriveError;
        return null;
    }

    internal static bool IsOutOfSpace(Exception error)
    {
        // Follows InnerException at most eight levels deep. Each AggregateException child is
        // searched by a recursive call that starts its own eight-level limit.
        for (var depth = 0; error is not null && depth < 8;
            error = error.InnerException, depth++)
        {
            if (error is IOException io && IsOutOfSpaceCode(io.HResult)) return true;
            if (error is AggregateException aggregate && aggregate.InnerExceptions.Any(IsOutOfSpace)) return true;
        }
        return false;
    }

    /// <summary>
    /// On Windows the codes are compared as HRESULTs. Elsewhere the check compares against 28
    /// (ENOSPC) and an EDQUOT value that differs between macOS and other Unix systems.
    /// </summary>
    private static bool IsOutOfSpaceCode(int code) =>
        OperatingSystem.IsWindows()
            // ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL and ERROR_DISK_QUOTA_EXCEEDED.
            ? code is unchecked((int)0x80070027)
                or unchecked((int)0x80070070)
                or unchecked((int)0x8007050F)
            : code == 28
                || code == (OperatingSystem.IsMacOS() ? 69 : 122); // EDQUOT

    /// <summary>
    /// Always false on Windows, so a Windows drive failure falls through to the reason-based
    /// wording.
    /// </summary>
    internal static bool IsDriveError(Exception error)
    {
        if (OperatingSystem.IsWindows())
            return false;
        for (var depth = 0; error is not null && depth < 8;
            error = error.InnerException, depth++)
        {
            if (error is IOException &&
                error.HResult == 5) // EIO
                return true;
            if (error is AggregateException aggregate &&
                aggregate.InnerExceptions.Any(IsDriveError))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Supplies the format word used in the unsupported-feature text, with null giving the generic
    /// "archive".
    /// </summary>
    private static string Name(ArchiveWriteFormat? format) => format switch
    {
        ArchiveWriteFormat.Zip => "ZIP",
        ArchiveWriteFormat.Tar or ArchiveWriteFormat.TarGzip or
            ArchiveWriteFormat.TarBzip2 or ArchiveWriteFormat.TarZstd => "TAR",
        ArchiveWriteFormat.Gzip or ArchiveWriteFormat.Bzip2 or
            ArchiveWriteFormat.Zstd => "compressed file",
        ArchiveWriteFormat.SevenZip => "7z archive",
        ArchiveWriteFormat.Rar5 => "RAR archive",
        ArchiveWriteFormat.Cab => "cabinet",
        null => "archive",
        _ => throw new ArgumentOutOfRangeException(nameof(format))
    };
}
