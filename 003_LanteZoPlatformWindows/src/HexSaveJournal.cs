using System.Globalization;
using System.Text.Json;
using LanteZo.Core.Content;
using LanteZo.Core.FileSystem;

namespace LanteZo.Platform.Windows;

/// <summary>An in-place save that stopped after its journal was written; the journal stays for recovery.</summary>
public sealed class HexSaveInterruptedException(string message, string journalPath, Exception? inner = null) : IOException(message, inner)
{
    public string JournalPath { get; } = journalPath;
}

/// <summary>
/// A kept journal: the target it names, the ranges with their original and replacement bytes,
/// whether the save checked the originals before writing, and how many ranges it flushed.
/// </summary>
public sealed record HexRecoveryRecord(string JournalPath, string TargetPath, HexSaveJournal.FileIdentity Identity, long Length,
    IReadOnlyList<HexPatchRange> Ranges, bool OriginalsChecked, int WrittenRanges)
{
    /// <summary>True when the journal names this path, length and object.</summary>
    public bool Matches(string path, long length, HexSaveJournal.FileIdentity? identity) =>
        string.Equals(Path.GetFullPath(path), TargetPath, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
        && length == Length && identity == Identity;
}

/// <summary>What the target holds now in each journaled range; a blocker forbids both finishing and rolling back.</summary>
public sealed record HexRecoveryInspection(int OriginalRanges, int ReplacedRanges, int MixedRanges, string? Blocker);

/// <summary>
/// Saves staged bytes into the file itself behind a private journal. The journal is written and
/// flushed before any byte changes and is retired only once every replacement is read back, so an
/// interrupted save can be finished or rolled back later, range by range.
/// </summary>
public static class HexSaveJournal
{
    private const string Extension = ".journal";

    /// <summary>The object a journal belongs to: its volume and file id (device and inode on Unix).</summary>
    public readonly record struct FileIdentity(string Volume, string Object);

    /// <summary>The identity of the object the hex file holds, read from its handle.</summary>
    public static FileIdentity Identify(ProtectedHexFile file)
    {
        if (OperatingSystem.IsWindows())
        {
            var identity = ProtectedHexFile.Identity(file.Handle);
            return new(identity.VolumeSerial.ToString("X16", CultureInfo.InvariantCulture), identity.FileId);
        }
        var stat = UnixFiles.StatHandle(file.Handle) ?? throw new IOException("The identity of the held file could not be read.");
        return new(stat.Device.ToString(CultureInfo.InvariantCulture), stat.Inode.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Writes the staged ranges into the held file. <paramref name="step"/> runs before each range
    /// is written (tests stop a save there). Returns the outcome for the status line.
    /// </summary>
    public static string Save(ProtectedHexFile file, HexPatchOverlay overlay, string journalDirectory, Action<int>? step)
    {
        var snapshot = overlay.FreezeForPersistence();
        var saved = false;
        try
        {
            if (snapshot.Ranges.Count == 0) return "No bytes are staged; the file is unchanged.";
            if (!file.CanWrite) throw new IOException("The file is held for reading only; it cannot be saved in place.");
            if (file.GetRevision() is null || file.Length != snapshot.Length)
                throw new IOException("The file changed since the editor opened it; nothing was written.");
            var record = new HexRecoveryRecord(NewJournalPath(journalDirectory), file.LocalPath, Identify(file), snapshot.Length,
                snapshot.Ranges, false, 0);
            Write(record);
            try
            {
                // The originals are checked with the journal in place; a mismatch has written nothing,
                // so the journal is retired at once.
                if (Count(file, record).Original != record.Ranges.Count)
                {
                    File.Delete(record.JournalPath);
                    throw new IOException("The file no longer holds the reviewed original bytes; nothing was written.");
                }
                record = record with { OriginalsChecked = true };
                Write(record);
                for (var i = 0; i < record.Ranges.Count; i++)
                {
                    step?.Invoke(i);
                    file.WriteDurably(record.Ranges[i].Offset, record.Ranges[i].Replacement);
                    record = record with { WrittenRanges = i + 1 };
                    Write(record);
                }
                if (Count(file, record).Replaced != record.Ranges.Count)
                    throw new IOException("The saved bytes did not read back as written.");
                File.Delete(record.JournalPath);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException && File.Exists(record.JournalPath))
            {
                throw new HexSaveInterruptedException("The save stopped after its journal was written: " + e.Message, record.JournalPath, e);
            }
            saved = true;
            var bytes = record.Ranges.Sum(range => range.Replacement.Length);
            return $"Saved {bytes.ToString("N0", CultureInfo.CurrentCulture)} changed bytes in {record.Ranges.Count.ToString("N0", CultureInfo.CurrentCulture)} ranges; the journal was retired.";
        }
        finally { overlay.FinishSave(saved); }
    }

    /// <summary>The kept journals of a recovery folder, oldest first; none when the folder is missing.</summary>
    public static IReadOnlyList<string> Pending(string journalDirectory) =>
        Directory.Exists(journalDirectory)
            ? Directory.GetFiles(journalDirectory, "*" + Extension).Order(StringComparer.Ordinal).ToArray()
            : [];

    /// <summary>Reads a journal; a malformed one throws InvalidDataException.</summary>
    public static HexRecoveryRecord Read(string journalPath)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(journalPath));
            var root = document.RootElement;
            if (root.GetProperty("version").GetInt32() != 1) throw new InvalidDataException("The journal's version is not supported.");
            var length = root.GetProperty("length").GetInt64();
            var ranges = new List<HexPatchRange>();
            long end = 0;
            foreach (var range in root.GetProperty("ranges").EnumerateArray())
            {
                var offset = range.GetProperty("offset").GetInt64();
                var original = Convert.FromHexString(range.GetProperty("original").GetString()!);
                var replacement = Convert.FromHexString(range.GetProperty("replacement").GetString()!);
                if (offset < end || original.Length == 0 || original.Length != replacement.Length || offset + original.Length > length)
                    throw new InvalidDataException("The journal's ranges are not valid.");
                ranges.Add(new HexPatchRange(offset, original, replacement));
                end = offset + original.Length;
            }
            var written = root.GetProperty("written").GetInt32();
            var target = root.GetProperty("target").GetString()!;
            if (written < 0 || written > ranges.Count || ranges.Count == 0 || !Path.IsPathFullyQualified(target))
                throw new InvalidDataException("The journal's state is not valid.");
            return new HexRecoveryRecord(Path.GetFullPath(journalPath), target,
                new FileIdentity(root.GetProperty("volume").GetString()!, root.GetProperty("object").GetString()!), length,
                ranges, root.GetProperty("checked").GetBoolean(), written);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or FormatException or InvalidOperationException)
        {
            throw new InvalidDataException("The journal " + journalPath + " cannot be read: " + e.Message, e);
        }
    }

    /// <summary>Compares the target with the journal without changing either; the target is opened when no file is given.</summary>
    public static HexRecoveryInspection Inspect(HexRecoveryRecord record, ProtectedHexFile? file = null)
    {
        string? problem = null;
        var held = file ?? Open(record, out problem);
        if (held is null) return new(0, 0, 0, problem);
        try
        {
            if (Blocker(record, held) is { } blocker) return new(0, 0, 0, blocker);
            var (original, replaced, mixed, foreign) = Count(held, record);
            return new(original, replaced, mixed, foreign > 0
                ? Count(foreign, "range") + " now hold bytes that are neither the original nor the replacement; recovery never guesses them."
                : null);
        }
        finally { if (file is null) held.Dispose(); }
    }

    /// <summary>
    /// Rewrites every journaled range with its original bytes (rollback) or its replacement bytes
    /// (finish), reads them back and retires the journal. The journal and the target are checked
    /// again first; finishing needs a save that checked its originals.
    /// </summary>
    public static void Recover(HexRecoveryRecord record, bool rollback, ProtectedHexFile? file = null, Action<int>? step = null)
    {
        var current = Read(record.JournalPath);
        if (current.WrittenRanges != record.WrittenRanges || current.OriginalsChecked != record.OriginalsChecked
            || !current.Matches(record.TargetPath, record.Length, record.Identity) || current.Ranges.Count != record.Ranges.Count)
            throw new IOException("The journal changed since it was inspected. Inspect it again.");
        if (!rollback && !record.OriginalsChecked)
            throw new InvalidOperationException("This save stopped before it checked the original bytes; roll it back first.");
        string? problem = null;
        var held = file ?? Open(record, out problem) ?? throw new IOException(problem);
        try
        {
            if (Blocker(record, held) is { } blocker) throw new IOException(blocker);
            if (Count(held, record).Foreign > 0) throw new IOException("The file was changed outside the save; recovery never guesses its bytes.");
            for (var i = 0; i < record.Ranges.Count; i++)
            {
                step?.Invoke(i);
                var range = record.Ranges[i];
                held.WriteDurably(range.Offset, rollback ? range.Original : range.Replacement);
            }
            var after = Count(held, record);
            if ((rollback ? after.Original : after.Replaced) != record.Ranges.Count)
                throw new IOException("The recovered bytes did not read back as written; the journal is kept.");
            File.Delete(record.JournalPath);
        }
        finally { if (file is null) held.Dispose(); }
    }

    private static ProtectedHexFile? Open(HexRecoveryRecord record, out string? problem)
    {
        problem = null;
        try { return new ProtectedHexFile(record.TargetPath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            problem = "The journal's target cannot be opened: " + e.Message;
            return null;
        }
    }

    private static string? Blocker(HexRecoveryRecord record, ProtectedHexFile file)
    {
        if (!record.Matches(file.LocalPath, file.Length, Identify(file)))
            return "The target is not the file this journal was written for (its path, length or identity differs).";
        return file.CanWrite ? null : "The target cannot be opened for writing.";
    }

    private static (int Original, int Replaced, int Mixed, int Foreign) Count(ProtectedHexFile file, HexRecoveryRecord record)
    {
        int original = 0, replaced = 0, mixed = 0, foreign = 0;
        foreach (var range in record.Ranges)
        {
            var now = new byte[range.Original.Length];
            if (file.Read(range.Offset, now) != now.Length) { foreign++; continue; }
            bool anyOriginal = false, anyReplaced = false, other = false;
            for (var i = 0; i < now.Length; i++)
            {
                if (now[i] == range.Original[i]) anyOriginal = true;
                else if (now[i] == range.Replacement[i]) anyReplaced = true;
                else other = true;
            }
            if (other) foreign++;
            else if (anyOriginal && anyReplaced) mixed++;
            else if (anyReplaced) replaced++;
            else original++;
        }
        return (original, replaced, mixed, foreign);
    }

    private static string Count(int count, string noun) =>
        count.ToString("N0", CultureInfo.CurrentCulture) + " " + noun + (count == 1 ? "" : "s");

    private static string NewJournalPath(string directory)
    {
        // The folder is private to the account: it holds the bytes of every file saved in place.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory);
        else Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return Path.Join(Path.GetFullPath(directory),
            "hex-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") + Extension);
    }

    // Each state is written beside the journal, flushed, then renamed over it, so a reader sees
    // either the old state or the new one.
    private static void Write(HexRecoveryRecord record)
    {
        var temporary = record.JournalPath + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            using (var json = new Utf8JsonWriter(stream))
            {
                json.WriteStartObject();
                json.WriteNumber("version", 1);
                json.WriteString("target", record.TargetPath);
                json.WriteString("volume", record.Identity.Volume);
                json.WriteString("object", record.Identity.Object);
                json.WriteNumber("length", record.Length);
                json.WriteBoolean("checked", record.OriginalsChecked);
                json.WriteNumber("written", record.WrittenRanges);
                json.WriteStartArray("ranges");
                foreach (var range in record.Ranges)
                {
                    json.WriteStartObject();
                    json.WriteNumber("offset", range.Offset);
                    json.WriteString("original", Convert.ToHexString(range.Original));
                    json.WriteString("replacement", Convert.ToHexString(range.Replacement));
                    json.WriteEndObject();
                }
                json.WriteEndArray();
                json.WriteEndObject();
            }
            stream.Flush(true);
        }
        File.Move(temporary, record.JournalPath, true);
    }
}
