/*
 * Keeps a JSON state file that several sessions may share, by merging rather than overwriting.
 * Load remembers a baseline model and a SHA-256 revision of the raw bytes. Save computes the leaf
 * paths that differ between that baseline and the live value. Inside a writer lock it rereads the
 * file and applies only those paths onto the disk copy. It refuses the save when another session
 * set one of the same paths to something else. Load must come before Save, and _gate makes the two
 * calls wait for each other within one process.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace LanteZo.Core.State;

/// <summary>
/// Shared, small-file state read-modify-write engine. It serializes access and merges against
/// its load-time revision rather than writing a whole-settings snapshot.
/// </summary>
public sealed class SharedStateFile<T> where T : class, IVersionedState
{
    private readonly string _path;
    private readonly JsonTypeInfo<T> _typeInfo;
    private readonly int _currentSchema;
    private readonly Func<T> _defaults;
    private readonly string _label, _arrayByIdField;
    private readonly object _gate = new();
    /// <summary>
    /// The model from the last load or successful save. Changes are measured against it, and it
    /// serves as the base of each three-way comparison.
    /// </summary>
    private JsonObject? _lastLocal;
    /// <summary>
    /// Hash of the disk bytes matching _lastLocal. It is null when the load produced no bytes or
    /// marked the file unusable.
    /// </summary>
    private string? _revision;
    private StateLoadStatus _status;

    public SharedStateFile(string path, JsonTypeInfo<T> typeInfo, int currentSchema, Func<T> defaults,
        string label, string? arrayByIdField = null)
    {
        _path = path;
        _typeInfo = typeInfo;
        _currentSchema = currentSchema;
        _defaults = defaults;
        _label = label;
        _arrayByIdField = arrayByIdField;
    }

    public T Load(out StateLoadStatus status)
    {
        lock (_gate)
        {
            var value = JsonFileStore.Load(_path, _typeInfo, _currentSchema, _defaults, out status, out var bytes);
            _status = status;
            _lastLocal = Model(value);
            // An unusable file gets no revision, so a later Save never mistakes it for a file
            // another session deleted.
            _revision = status is StateLoadStatus.Unreadable or StateLoadStatus.TooLarge or StateLoadStatus.FutureSchema
                ? null
                : Revision(bytes);
            return value;
        }
    }

    public void Save(T live)
    {
        lock (_gate)
        {
            _ = _lastLocal ?? throw new InvalidOperationException("Load shared state before saving it.");
            // These statuses make the instance read-only. Save refuses to write over content it
            // could not understand.
            if (_status is StateLoadStatus.Unreadable or StateLoadStatus.TooLarge or StateLoadStatus.FutureSchema)
                throw new IOException("The saved " + _label + " is read-only.");

            var mine = Model(live);
            var changed = StateJsonMerge.Changes(_lastLocal, mine);
            // With nothing changed there is nothing to write. The exception is Missing, where a
            // first save still has to create the file.
            if (changed.Count == 0 && _status != StateLoadStatus.Missing) return;

            WorkspaceAutosaveSlot.WithShortWriterLock(_path, verify => SaveClaimed(mine, changed, verify));
        }
    }

    private void SaveClaimed(JsonObject mine, IReadOnlyList<string[]> changed, Action verifyClaim)
    {
        // The file is reread under the writer lock, so the merge sees any write made since Load.
        var saveBytes = ReadPrimary();
        string? revision = Revision(saveBytes);
        // Another session may have created the file since a Missing load. With no local changes,
        // its copy is left as it is.
        if (changed.Count == 0 && saveBytes != null) return;
        // A file that had a revision at load but is now gone was deleted elsewhere. Recreating it
        // would silently undo that.
        if (saveBytes == null && _revision != null)
            throw new IOException("The saved " + _label
                + " was removed by another session. Reopen this profile to review it.");

        // The same hash as at load means nobody wrote since, so the baseline can stand in for the
        // disk copy's model; the raw disk copy is still what is saved.
        bool unchanged = revision == _revision
            && _status is StateLoadStatus.Loaded or StateLoadStatus.RecoveredFromBackup;
        // A primary still as damaged as at load is replaced by the copy recovered from backup.
        var saved = saveBytes == null || unchanged && _status == StateLoadStatus.RecoveredFromBackup
            ? _status == StateLoadStatus.RecoveredFromBackup
                ? (JsonObject)_lastLocal!.DeepClone()
                : Model(_defaults()) // First save of a missing profile establishes its initial defaults.
            : Parse(saveBytes);
        // theirs is the disk content passed through T and back. It has the same shape as mine and
        // the baseline, so comparisons are fair. saved stays the raw parse, so fields T does not
        // know survive in the written file.
        JsonObject theirs = saveBytes == null
            ? (JsonObject)saved.DeepClone()
            : unchanged
                ? (JsonObject)_lastLocal!.DeepClone()
                : Model(JsonSerializer.Deserialize(saved, _typeInfo)
                ?? throw new IOException("The saved " + _label + " is empty."));

        foreach (var path in changed)
        {
            // When configured, the whole record array is merged by record id instead of being
            // replaced as one value.
            if (_arrayByIdField != null && path is { Length: 1 } && path[0] == _arrayByIdField)
            {
                StateJsonMerge.MergeArrayById(saved, _lastLocal!, theirs, mine, _arrayByIdField, _label);
                continue;
            }
            var baselineNode = StateJsonMerge.At(_lastLocal!, path);
            var savedNode = StateJsonMerge.At(theirs, path);
            var mineNode = StateJsonMerge.At(mine, path);
            // Three-way rule: the disk value must equal the baseline or mine. For example,
            // baseline 1, mine 2, disk 3 throws, while disk 1 or 2 ends up as 2.
            if (!JsonNode.DeepEquals(savedNode, baselineNode) &&
                !JsonNode.DeepEquals(savedNode, mineNode))
                throw new IOException("Saved " + _label + " changed in another session at " +
                    string.Join('.', path) + ". Reopen this profile to review the current value.");
            StateJsonMerge.Set(saved, path, mineNode);
        }

        var options = new JsonSerializerOptions { WriteIndented = true };
        var bytes = Encoding.UTF8.GetBytes(saved.ToJsonString(options));
        // This is the same 8 MiB limit that ReadPrimary enforces, so a written file can always be
        // read back.
        if (bytes.Length > 8 * 1024 * 1024)
            throw new IOException("The saved " + _label + " exceeds the safe size limit.");
        // Output identical to the disk copy skips the write but still adopts mine as the new
        // baseline.
        if (saveBytes != null && bytes.AsSpan().SequenceEqual(saveBytes)) // Formatting-only drift is not a content change.
        {
            _revision = revision;
            _lastLocal = mine;
            _status = StateLoadStatus.Loaded;
            return;
        }
        JsonFileStore.SaveSettingsBytes(_path, bytes,
            () => { verifyClaim(); return Revision(ReadPrimary()) == revision; },
            repairExpectedMissing: _status == StateLoadStatus.RecoveredFromBackup && unchanged);
        // The baseline and revision move forward only after the write call returns. A throw leaves
        // them as they were.
        _revision = Revision(bytes);
        _lastLocal = mine;
        _status = StateLoadStatus.Loaded;
    }

    /// <summary>
    /// Parsing is lenient, allowing comments and trailing commas, but the root must be an object. A
    /// trial deserialization rejects a schema newer than this build. JSON syntax errors come out as
    /// IOException.
    /// </summary>
    private JsonObject Parse(byte[] bytes)
    {
        try
        {
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            var root = JsonNode.Parse(bytes, nodeOptions: null, options) as JsonObject
                ?? throw new IOException("The saved " + _label + " is not a JSON object.");
            var probe = JsonSerializer.Deserialize(root, _typeInfo)
                ?? throw new IOException("The saved " + _label + " is empty.");
            if (probe.SchemaVersion > _currentSchema)
                throw new IOException("The saved " + _label + " was written by a newer LanteZo.");
            return root;
        }
        catch (JsonException ex)
        {
            throw new IOException("The saved " + _label + " cannot be merged safely.", ex);
        }
    }

    /// <summary>
    /// Serializes through the same type info used for reading, so every model has a single shape.
    /// </summary>
    private JsonObject Model(T value)
        => JsonSerializer.SerializeToNode(value, _typeInfo)
            as JsonObject ?? throw new IOException("The shared state cannot be serialized as an object.");

    /// <summary>
    /// Returns null when the file is absent. It rejects directories and reparse points on Windows,
    /// and anything other than a regular non-link file elsewhere.
    /// </summary>
    private byte[]? ReadPrimary()
    {
        FileStream stream;
        if (OperatingSystem.IsWindows())
        {
            try { if ((File.GetAttributes(_path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException("The saved state is not an ordinary file."); }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
        else
        {
            var meta = LanteZo.Core.FileSystem.UnixFiles.Stat(_path, false);
            if (meta == null) return null;
            if (meta is not { IsRegular: true, IsLink: false }) throw new IOException("The saved state is not an ordinary file.");
        }
        stream = OperatingSystem.IsWindows()
            ? new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.Read)
            : new FileStream(LanteZo.Core.FileSystem.UnixFiles.OpenRegularFileForRead(_path, followFinalSymlink: false), FileAccess.Read);
        using (stream)
        {
            if (stream.Length > 8L * 1024 * 1024)
                throw new IOException("The saved state exceeds the safe size limit.");
            // The size is checked before allocating, which keeps the cast within int range.
            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            // A byte left over after reading Length bytes means the file grew during the read.
            if (stream.ReadByte() != -1) throw new IOException("The saved state changed during its read.");
            return bytes;
        }
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the raw bytes, or null for no file. It detects any change,
    /// formatting included.
    /// </summary>
    private static string? Revision(byte[]? bytes) => bytes == null
        ? null
        : Convert.ToHexString(SHA256.HashData(bytes));
}
