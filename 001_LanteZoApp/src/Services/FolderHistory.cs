using System.Text.Json.Serialization;
using LanteZo.Core.Resources;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

/// <summary>A folder the panels showed, and when they last did.</summary>
public sealed class FolderVisit
{
    public required Location Location { get; set; }

    public DateTime LastUsedUtc { get; set; }
}

/// <summary>The saved folder history and bookmarks of a profile.</summary>
public sealed class FolderHistoryState : IVersionedState
{
    public const int CurrentSchema = 1;

    public int SchemaVersion { get; set; } = CurrentSchema;

    public List<FolderVisit> Folders { get; set; } = new();

    public List<BookmarkEntry> Bookmarks { get; set; } = new();
}

/// <summary>
/// The folders the panels visited, newest last used first when asked, and the bookmarks. Both
/// are kept in the profile's history file; a read-only profile keeps them for this session only.
/// </summary>
internal sealed class FolderHistory
{
    /// <summary>At most this many folders are remembered; the least recently used go first.</summary>
    internal const int FolderLimit = 200;

    private readonly SharedStateFile<FolderHistoryState>? _file;
    private readonly FolderHistoryState _state;

    internal FolderHistory(string? path, bool readOnly)
    {
        if (path is null)
        {
            _state = new FolderHistoryState();
            IsReadOnly = true;
            return;
        }
        _file = new SharedStateFile<FolderHistoryState>(path, AppStateJsonContext.Default.FolderHistoryState,
            FolderHistoryState.CurrentSchema, () => new FolderHistoryState(), "folder history");
        _state = _file.Load(out var status);
        // A file this build cannot read back whole is never overwritten.
        IsReadOnly = readOnly || status is StateLoadStatus.Unreadable or StateLoadStatus.TooLarge
            or StateLoadStatus.FutureSchema or StateLoadStatus.DamagedMigrationConflict;
    }

    internal bool IsReadOnly { get; }

    internal IReadOnlyList<FolderVisit> Folders => _state.Folders;

    internal List<BookmarkEntry> Bookmarks => _state.Bookmarks;

    /// <summary>Records that a panel showed a folder now.</summary>
    internal void Visit(Location location)
    {
        var folders = _state.Folders;
        int index = folders.FindIndex(entry => Equals(entry.Location, location));
        if (index >= 0) folders[index].LastUsedUtc = DateTime.UtcNow;
        else folders.Add(new FolderVisit { Location = location, LastUsedUtc = DateTime.UtcNow });
        if (folders.Count > FolderLimit)
        {
            folders.Sort((a, b) => b.LastUsedUtc.CompareTo(a.LastUsedUtc));
            folders.RemoveRange(FolderLimit, folders.Count - FolderLimit);
        }
    }

    /// <summary>Writes the history and bookmarks, unless the store is read-only.</summary>
    internal void Save()
    {
        if (IsReadOnly || _file is null) return;
        _file.Save(_state);
    }
}

[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(FolderHistoryState))]
[JsonSerializable(typeof(ToolSettingsState))]
internal sealed partial class AppStateJsonContext : JsonSerializerContext;
