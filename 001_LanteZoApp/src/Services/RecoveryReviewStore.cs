/*
 * Keeps recovery reports on disk per user after a command returns, one JSON file for each journal
 * path, in a "reviewed" folder under the journal directory. Save writes to a temporary file and
 * moves it into place, then prunes so only the KeepRecords newest files remain, and the one just
 * written always stays. Load reads back those newest files, newest first, and silently skips any
 * that are oversized, unreadable or incomplete. Storage-transform reports are refused on save and
 * skipped on load. Both sides do nothing useful when the process runs elevated or as root.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

/// <summary>Per-user recovery reports retained after the command returns.</summary>
internal static class RecoveryReviewStore
{
    internal const int KeepRecords = 200;
    internal const int MaxReportCharacters = 4 * 1024 * 1024;
    private const long MaxStoredBytes = 12L * 1024 * 1024;
    private const string StorageTransformKind = "StorageTransform";
    internal static string DirectoryOf(string journalDirectory) => Path.Combine(journalDirectory, "reviewed");

    internal static IReadOnlyList<RecoveryReviewRecord> Load(string journalDirectory)
    {
        // Reports are never read while elevated, matching Save, which refuses to write them then.
        if (ProcessAuthority.IsElevatedOrRoot) return [];
        var directory = DirectoryOf(journalDirectory);
        if (!Directory.Exists(directory)) return [];
        var newest = Newest(directory);
        var results = new List<RecoveryReviewRecord>();
        foreach (var file in newest)
        {
            try
            {
                // The byte cap is checked before opening, so an oversized file is never parsed.
                if (file.Length > MaxStoredBytes) continue;
                using var stream = file.OpenRead();
                var record = JsonSerializer.Deserialize<RecoveryReviewRecord>(stream);
                // Storage-transform records and any record carrying a storage acknowledgment are
                // dropped here, the same two cases Save rejects.
                if (record is null || string.IsNullOrWhiteSpace(record.Title) || record.Kind == StorageTransformKind) continue;
                if (record.StorageAcknowledgment is not null) continue;
                if (record.Report is null || record.Report.Length > MaxReportCharacters || record.JournalPath is null || record.Action is null) continue;
                results.Add(record);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        }
        return results;
    }

    internal static void Save(string journalDirectory, RecoveryReviewRecord record)
    {
        if (ProcessAuthority.IsElevatedOrRoot) throw new IOException("LanteZo does not keep recovery reports while running " + ProcessAuthority.RunningAs + ".");
        if (record.Kind == StorageTransformKind || record.StorageAcknowledgment is not null)
            throw new InvalidOperationException("Storage review reports must use the exact-snapshot Core acknowledgment path.");
        ArgumentException.ThrowIfNullOrWhiteSpace(record.JournalPath);
        // This character limit is checked before anything touches disk; MaxStoredBytes is checked
        // again later against the serialized size.
        if (record.Report.Length > MaxReportCharacters) throw new InvalidDataException("The recovery report exceeds the retained-detail budget; its journal remains open.");
        var directory = DirectoryOf(journalDirectory); Directory.CreateDirectory(directory);
        var path = Path.GetFullPath(record.JournalPath);
        // The file name comes from the SHA-256 of the full journal path, so saving again for the
        // same journal replaces its earlier report instead of adding another file.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
        var destination = Path.Combine(directory, "review-" + hash + ".json");
        var temporary = Path.Combine(directory, ".review-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.SequentialScan))
            {
                JsonSerializer.Serialize(stream, record);
                // The data is flushed to disk before the size check and before the move, so the
                // destination never receives a partly written report.
                stream.Flush(true);
                if (stream.Length > MaxStoredBytes) throw new InvalidDataException("The recovery report is too large to retain; its journal remains open.");
            }
            // Overwrite is allowed because the hash-based name is meant to be replaced.
            File.Move(temporary, destination, true);
            Prune(directory, destination);
        }
        finally { try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    private static void Prune(string directory, string newestRecord)
    {
        // The new record is passed as preserved so pruning can never delete the report that was
        // just saved, even if its timestamp ties with or trails older files.
        var retained = Newest(directory, newestRecord).Select(f => f.FullName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles("review-*.json")) if (!retained.Contains(file.FullName)) { try { file.Delete(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    private static IReadOnlyList<FileInfo> Newest(string directory, string? preserve = null)
    {
        // A preserved file sorts as newest of all, because MaxValue beats every real write time.
        static DateTime Timestamp(FileInfo file, string? preserved)
            => string.Equals(file.FullName, preserved, StringComparison.OrdinalIgnoreCase)
                ? DateTime.MaxValue
                : file.LastWriteTimeUtc;
        // This is a min-heap of at most KeepRecords files; the root is always the oldest retained,
        // so each newer file evicts it. Ties do not replace, so with equal timestamps the first
        // files found stay.
        var newest = new PriorityQueue<FileInfo, DateTime>();
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles("review-*.json"))
        {
            DateTime timestamp = Timestamp(file, preserve);
            if (newest.Count < KeepRecords) newest.Enqueue(file, timestamp);
            else if (newest.TryPeek(out var oldest, out var oldestTimestamp) && timestamp > oldestTimestamp)
            { newest.Dequeue(); newest.Enqueue(file, timestamp); }
        }
        // UnorderedItems has no defined order, so the result is sorted newest first here.
        return newest.UnorderedItems
            .OrderByDescending(item => item.Priority)
            .Select(item => item.Element)
            .ToArray();
    }
}
