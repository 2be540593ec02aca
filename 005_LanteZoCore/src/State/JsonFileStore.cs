using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace LanteZo.Core.State;

/// <summary>
/// Reads and writes small JSON state files. A save writes a new file beside the old one and then
/// replaces it, keeping the previous copy as "&lt;name&gt;.bak", so a crash never leaves half a file;
/// a load that finds the file damaged or missing falls back to that copy.
/// </summary>
public static class JsonFileStore
{
    /// <summary>The largest state file that is read or written.</summary>
    public const int MaxBytes = 8 * 1024 * 1024;

    private static readonly JsonDocumentOptions Tolerant = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public static string BackupPath(string path) => path + ".bak";

    public static T Load<T>(string path, JsonTypeInfo<T> typeInfo, int currentSchema, Func<T> defaults, out StateLoadStatus status)
        where T : class => Load(path, typeInfo, currentSchema, defaults, out status, out _);

    /// <summary>
    /// The file's value, or <paramref name="defaults"/> when it cannot be used; <paramref name="bytes"/>
    /// is what the file held (null when it is missing or unreadable).
    /// </summary>
    public static T Load<T>(string path, JsonTypeInfo<T> typeInfo, int currentSchema, Func<T> defaults,
        out StateLoadStatus status, out byte[]? bytes) where T : class
    {
        bytes = null;
        try { bytes = Read(path); }
        catch (FileTooLargeException) { status = StateLoadStatus.TooLarge; return defaults(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { status = StateLoadStatus.Unreadable; return defaults(); }

        int? schema = null;
        if (bytes is not null && TryParse(bytes, typeInfo, out var value, out schema))
        {
            if (schema > currentSchema) { status = StateLoadStatus.FutureSchema; return defaults(); }
            status = StateLoadStatus.Loaded;
            return value;
        }
        // The primary is damaged or missing: its last good copy is tried.
        byte[]? backup = null;
        try { backup = Read(BackupPath(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        if (backup is not null && TryParse(backup, typeInfo, out var recovered, out var backupSchema))
        {
            if (bytes is not null && backupSchema != currentSchema)
            {
                status = StateLoadStatus.DamagedMigrationConflict;
                return defaults();
            }
            if (backupSchema > currentSchema) { status = StateLoadStatus.FutureSchema; return defaults(); }
            status = StateLoadStatus.RecoveredFromBackup;
            return recovered;
        }
        status = bytes is null ? StateLoadStatus.Missing : StateLoadStatus.Damaged;
        return defaults();
    }

    private static bool TryParse<T>(byte[] bytes, JsonTypeInfo<T> typeInfo, out T value, out int? schema) where T : class
    {
        value = null!;
        schema = null;
        try
        {
            using var document = JsonDocument.Parse(bytes, Tolerant);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            if (document.RootElement.TryGetProperty("SchemaVersion", out var version) && version.TryGetInt32(out var number))
                schema = number;
            if (document.RootElement.Deserialize(typeInfo) is not { } parsed) return false;
            value = parsed;
            schema ??= (parsed as IVersionedState)?.SchemaVersion;
            return true;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>Writes <paramref name="value"/>; <paramref name="stillCurrent"/>, when given, must hold right before the file is replaced.</summary>
    public static void Save<T>(string path, T value, JsonTypeInfo<T> typeInfo, Func<bool>? stillCurrent = null)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, typeInfo);
        Write(path, bytes, stillCurrent, expectMissing: false);
    }

    /// <summary>
    /// Writes settings bytes merged by the caller. <paramref name="stillCurrent"/> confirms that the
    /// file is still the one the merge read; <paramref name="repairExpectedMissing"/> says the caller
    /// saw the primary missing (its content came from the backup), so a missing primary is expected.
    /// </summary>
    public static void SaveSettingsBytes(string path, byte[] bytes, Func<bool> stillCurrent, bool repairExpectedMissing = false)
    {
        ArgumentNullException.ThrowIfNull(stillCurrent);
        Write(path, bytes, stillCurrent, repairExpectedMissing);
    }

    private static void Write(string path, byte[] bytes, Func<bool>? stillCurrent, bool expectMissing)
    {
        if (bytes.Length > MaxBytes) throw new IOException("The state exceeds the safe size limit.");
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? throw new IOException("The state file has no folder.");
        Directory.CreateDirectory(folder);
        var temporary = Path.Join(folder, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            if (stillCurrent is not null && !stillCurrent())
                throw new IOException("The saved state changed in another session before it could be written.");
            if (File.Exists(path))
                File.Replace(temporary, path, BackupPath(path), ignoreMetadataErrors: true);
            else
            {
                if (!expectMissing && File.Exists(BackupPath(path)) && stillCurrent is not null)
                    throw new IOException("The saved state was removed by another session.");
                File.Move(temporary, path);
            }
        }
        finally
        {
            try { File.Delete(temporary); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private static byte[]? Read(string path)
    {
        FileStream stream;
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        using (stream)
        {
            if (stream.Length > MaxBytes) throw new FileTooLargeException();
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
    }

    private sealed class FileTooLargeException() : IOException("The state file exceeds the safe size limit.");
}
