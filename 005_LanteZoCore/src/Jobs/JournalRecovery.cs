using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>The interrupted jobs one look at the journal folder found, and what it could not read.</summary>
public sealed record InterruptedJobScan(IReadOnlyList<InterruptedJob> Jobs, int DirectoriesUnavailable, int Undecodable);

/// <summary>
/// Reads what interrupted jobs left in the journal folder: a job journal without its end record, or one
/// whose end says recovery is needed, is an interrupted job; its open intents, created artifacts and
/// archive transactions are what recovery has to look at.
/// </summary>
public static partial class JournalRecovery
{
    /// <summary>Journals larger than this are reported as undecodable rather than read.</summary>
    internal const long MaxJournalBytes = 64L << 20;

    /// <summary>Record lists kept per interrupted job; more are marked as cut.</summary>
    internal const int ReceiptLimit = 10_000;

    /// <summary>The size and SHA-256 of a file as it was read while staged.</summary>
    public sealed record StagedFileReview(string Sha256, long Length);

    /// <summary>Every interrupted job in the journal folder, oldest first.</summary>
    public static IReadOnlyList<InterruptedJob> Scan(string journals) => ScanAll(journals).Jobs;

    /// <summary>Every interrupted job in the journal folder, with counts of what could not be read.</summary>
    public static InterruptedJobScan ScanAll(string journals)
    {
        var jobs = new List<InterruptedJob>();
        int unavailable = 0, undecodable = 0;
        IEnumerable<string> files;
        try
        {
            files = Directory.Exists(journals)
                ? Directory.EnumerateFiles(journals, "job-*.fcj").Where(f => !StorageJournalPolicy.IsCandidate(f)).Order(StringComparer.Ordinal).ToArray()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new InterruptedJobScan([], 1, 0);
        }
        foreach (var file in files)
        {
            try
            {
                if (new FileInfo(file).Length > MaxJournalBytes) { undecodable++; continue; }
                if (Read(file, JobJournal.ReadAll(file)) is { } job) jobs.Add(job);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unavailable++;
            }
            catch (Exception ex) when (ex is InvalidDataException or FormatException or System.Text.Json.JsonException)
            {
                undecodable++;
            }
        }
        return new InterruptedJobScan(jobs, unavailable, undecodable);
    }

    /// <summary>The interrupted job one journal tells of, or null when it ended cleanly.</summary>
    internal static InterruptedJob? Read(string path, IReadOnlyList<JournalRecord> records)
    {
        var begin = records.FirstOrDefault(r => r.Type == "begin");
        if (begin is null) throw new InvalidDataException("The journal has no begin record.");
        var end = records.LastOrDefault(r => r.Type == "end");
        // A job whose continuation succeeded is finished.
        if (records.Any(r => r.Type == "end" && r.Get("continued") is not null)) return null;
        // An end that says false is a cleanup's: it removed the partial copies the ended run left for recovery.
        bool recovery = end?.Node["recovery"] is System.Text.Json.Nodes.JsonValue flag && flag.TryGetValue<bool>(out var needed)
            ? needed : records.Any(r => r.Type is "recovery" or "preparation-review");
        var intents = new Dictionary<int, PendingIntent>();
        var artifacts = new List<CopyArtifactReceipt>();
        var anonymous = new List<CopyAnonymousReceipt>();
        var directories = new List<CopyDirectoryReceipt>();
        var analysisCopies = new List<ReviewedAnalysisCopyReceipt>();
        var staging = new List<string>();
        var cleanups = new List<CopyCleanupPending>();
        var cleaned = new HashSet<string>(StringComparer.Ordinal);
        int completed = 0;
        string? child = null;
        foreach (var record in records)
        {
            switch (record.Type)
            {
                case "intent":
                    intents[record.Step] = new PendingIntent(record.Step, record.Get("op") ?? "", record.Get("src") ?? "",
                        record.Get("dst") ?? "", record.Get("tmp") ?? "");
                    if (record.Get("tmp") is { } tmp && staging.Count < ReceiptLimit) staging.Add(tmp);
                    if (record.Get("op") == "analysis-copy-new")
                        analysisCopies.Add(new ReviewedAnalysisCopyReceipt(record.Step, record.Get("src") ?? "", record.Get("dst") ?? "", null));
                    break;
                case "done":
                    // A finished step's staging object was published or removed; only open steps leave one.
                    if (intents.Remove(record.Step, out var closed) && closed.Staged.Length > 0) staging.Remove(closed.Staged);
                    completed++;
                    if (Enum.TryParse<StepOutcome>(record.Get("outcome"), out var outcome))
                        for (int i = 0; i < analysisCopies.Count; i++)
                            if (analysisCopies[i].Step == record.Step) analysisCopies[i] = analysisCopies[i] with { Outcome = outcome };
                    break;
                case "copy-artifact":
                    artifacts.Add(new CopyArtifactReceipt(record.Get("src") ?? "", record.Get("dst") ?? "", record.Get("path") ?? "",
                        record.Get("identity") ?? "", record.Get("birth"),
                        record.Node["length"] is System.Text.Json.Nodes.JsonValue length && length.TryGetValue<long>(out var l) ? l : null));
                    break;
                case "copy-anonymous":
                    anonymous.Add(new CopyAnonymousReceipt(record.Get("src") ?? "", record.Get("dst") ?? "", record.Get("identity") ?? ""));
                    break;
                case "copy-directory":
                    directories.Add(new CopyDirectoryReceipt(record.Get("path") ?? "", record.Get("identity") ?? ""));
                    break;
                case "copy-cleanup-pending":
                    cleanups.Add(new CopyCleanupPending(record.Get("path") ?? "", record.Get("quarantine") ?? "",
                        record.Get("identity") ?? "", record.Get("birth") ?? ""));
                    break;
                case "continuation":
                    child = record.Get("child") ?? "";
                    break;
                case "continuation-released":
                    child = null;
                    break;
                case "copy-cleanup-done":
                    cleanups.RemoveAll(c => c.Artifact == record.Get("path"));
                    cleaned.Add(record.Get("path") ?? "");
                    break;
            }
        }
        var archive = JobJournal.Recovery(records);
        bool archiveOpen = archive.Transactions.Any(t => !t.IsResolved);
        artifacts.RemoveAll(a => cleaned.Contains(a.Artifact));
        if (end is not null && !recovery && intents.Count == 0 && !archiveOpen && cleanups.Count == 0) return null;
        var sources = begin.Node["sources"] is System.Text.Json.Nodes.JsonArray array
            ? array.Select(n => n?.GetValue<string>() ?? "").ToArray()
            : [];
        int count = begin.Node["count"] is System.Text.Json.Nodes.JsonValue c && c.TryGetValue<int>(out var n) ? n : sources.Length;
        var created = DateTime.TryParse(begin.Get("time"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var time) ? time : File.GetCreationTimeUtc(path);
        var kind = begin.Get("kind") ?? "";
        string? transferProblem = null;
        return new InterruptedJob(path, kind, begin.Get("title") ?? kind, created, sources, begin.Get("dest") ?? "",
            intents.Values.OrderBy(i => i.Step).ToArray(), staging, completed, count)
        {
            JournalId = begin.Get("id"),
            ContinuationReserved = child is not null,
            ContinuationChildId = child is { Length: > 0 } ? child : null,
            ContinuationParentId = begin.Get("parent"),
            NewName = begin.Get("name"),
            CopyArtifacts = artifacts.Take(ReceiptLimit).ToArray(),
            CopyArtifactsCut = artifacts.Count > ReceiptLimit,
            AnonymousCopies = anonymous.Take(ReceiptLimit).ToArray(),
            AnonymousCopiesCut = anonymous.Count > ReceiptLimit,
            CopyDirectories = directories.Take(ReceiptLimit).ToArray(),
            CopyDirectoriesCut = directories.Count > ReceiptLimit,
            CopyCleanupPending = cleanups.Take(ReceiptLimit).ToArray(),
            CopyCleanupPendingCut = cleanups.Count > ReceiptLimit,
            ArchiveTransactions = archive,
            ReviewedCopyReceipts = analysisCopies,
            TransferIntent = begin.Node["transfer"] is System.Text.Json.Nodes.JsonObject transfer
                ? RecoverableTransferIntent.Read(transfer, out transferProblem) : null,
            TransferIntentProblem = transferProblem ?? begin.Get("transferProblem"),
        };
    }

    /// <summary>Reads a staged file to its end, at most <paramref name="limit"/> bytes, and records its size and
    /// SHA-256; null when it is larger or cannot be read.</summary>
    internal static StagedFileReview? ReviewStagedFile(string path, ResourceProvider provider, Action? check, long limit)
    {
        try
        {
            using var stream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.Open, Access = FileAccess.Read, Share = FileShare.Read, Options = FileOptions.SequentialScan,
            });
            if (stream.Length > limit) return null;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1 << 20];
            long total = 0;
            int read;
            while ((read = stream.Read(buffer)) > 0)
            {
                check?.Invoke();
                total += read;
                if (total > limit) return null;
                hash.AppendData(buffer, 0, read);
            }
            return new StagedFileReview(Convert.ToHexString(hash.GetHashAndReset()), total);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private const long Ext4SuperMagic = 0xEF53;

    /// <summary>Whether the open directory <paramref name="held"/> lies on a local ext4 file system (Linux only),
    /// the one whose rename and fsync order the journals rely on.</summary>
    internal static bool IsLocalExt4(string path, SafeFileHandle held)
    {
        if (!OperatingSystem.IsLinux() || held.IsInvalid || held.IsClosed) return false;
        var buffer = new byte[256];
        bool added = false;
        try
        {
            held.DangerousAddRef(ref added);
            if (FStatFs((int)held.DangerousGetHandle(), buffer) != 0) return false;
        }
        finally
        {
            if (added) held.DangerousRelease();
        }
        // f_type is the first field of struct statfs: a word the size of a pointer.
        long type = IntPtr.Size == 8 ? BitConverter.ToInt64(buffer, 0) : BitConverter.ToInt32(buffer, 0);
        return type == Ext4SuperMagic;
    }

    [LibraryImport("libc", EntryPoint = "fstatfs", SetLastError = true)]
    private static partial int FStatFs(int fd, [Out] byte[] buffer);
}
