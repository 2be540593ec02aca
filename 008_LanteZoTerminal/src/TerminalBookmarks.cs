using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core.State;

namespace LanteZo.Terminal;

/// <summary>
/// A hotlist of local folders for changing the current folder. It is saved in the
/// state directory as <c>terminal-bookmarks.json</c> in schema 1. The document is an
/// ordered list of at most <see cref="Limit"/> absolute folders and nothing else.
/// Saving takes the short writer lock. The hotlist starts empty for an elevated
/// process, and a damaged or future document is never saved over.
/// </summary>
internal sealed class TerminalBookmarks
{
    /// <summary>The saved document's schema number.</summary>
    internal const int Schema = 1;

    /// <summary>The most folders the hotlist holds.</summary>
    internal const int Limit = 100;

    /// <summary>No kept folder path is longer than this.</summary>
    internal const int MaxPath = 4096;

    /// <summary>The saved document's file name.</summary>
    internal const string FileName = "terminal-bookmarks.json";

    private readonly string? _path;
    private readonly List<string> _folders = new();

    /// <summary>
    /// A null path or an elevated process leaves the hotlist empty and unsaved for the whole
    /// session, because _path stays null.
    /// </summary>
    internal TerminalBookmarks(string? path)
    {
        // An elevated process does not read a user-owned document
        if (path is null || ProcessAuthority.IsElevatedOrRoot) return;
        // The factory supplies the empty document that is used when nothing usable is loaded.
        var document = JsonFileStore.Load(path, TerminalBookmarksJsonContext.Default.TerminalBookmarksState, Schema, () => new()
        {
        }, out var status);
        // A readable but invalid document is used for this session only and is never
        // saved over.
        if (status is not (StateLoadStatus.Damaged or StateLoadStatus.DamagedMigrationConflict
            or StateLoadStatus.UnsupportedFutureVersion))
            _path = path;
        // Even a damaged document's folders are used, and they pass the same filter and limit as
        // folders added by hand.
        Merge(_folders, document.Folders);
    }

    /// <summary>The folders the hotlist keeps now, in the order they were added.</summary>
    internal IReadOnlyList<string> Folders => _folders;

    /// <summary>Whether the hotlist is saved in this session's state directory</summary>
    internal bool Persists => _path is not null;

    /// <summary>
    /// A remembered folder must be a fully qualified local path of at most
    /// <see cref="MaxPath"/> characters with no unsafe character. Whether the folder
    /// still exists is not checked.
    /// </summary>
    internal static bool MayKeep(string? folder)
        => folder is { Length: > 0 and <= MaxPath } && Path.IsPathFullyQualified(folder)
            && !folder.Any(TerminalFrame.IsUnsafe);

    /// <summary>
    /// Paths are compared ordinally, so "/a" and "/A" are two entries. A null list adds nothing.
    /// </summary>
    private static void Merge(List<string> into, IEnumerable<string>? folders)
    {
        // Unsafe, relative and repeated values are dropped. The rest keep their order,
        // and at most Limit are kept.
        foreach (var folder in folders ?? [])
            if (MayKeep(folder) && !into.Contains(folder, StringComparer.Ordinal) && into.Count < Limit)
                into.Add(folder);
    }

    /// <summary>
    /// Adds the folder at the end of the hotlist, which holds at most
    /// <see cref="Limit"/> folders, and saves it. The session keeps its change if
    /// saving fails. Returns a message, or null.
    /// </summary>
    internal string? Add(string folder)
    {
        if (!MayKeep(folder)) return "Only an ordinary local folder can be bookmarked.";
        if (_folders.Contains(folder, StringComparer.Ordinal))
            return "This folder is already in the hotlist.";
        // This checks only the session's list. The lambda checks again against the saved document,
        // which a concurrent writer may have changed.
        if (_folders.Count >= Limit)
            return $"The hotlist holds at most {Limit} folders; D removes one.";
        return Change(folders =>
        {
            // A concurrent writer may have filled it since the open, or just added this folder
            if (!folders.Contains(folder, StringComparer.Ordinal) && folders.Count < Limit)
                folders.Add(folder);
        });
    }

    /// <summary>Removes the folder and saves the hotlist. Returns a message, or null.</summary>
    internal string? Remove(string folder)
        => Change(folders => { folders.Remove(folder); });

    /// <summary>
    /// The change runs twice: first on the session's list, so it holds even if saving fails, then
    /// on the document reloaded under the lock, so folders saved by other writers are kept. Each
    /// change must therefore be safe to apply to either list.
    /// </summary>
    private string? Change(Action<List<string>> change)
    {
        change(_folders);
        var path = _path;
        // The change is for this session only.
        if (path is null) return null;
        try
        {
            WorkspaceAutosaveSlot.WithShortWriterLock(path, verify =>
            {
                var existing = JsonFileStore.Load(path,
                    TerminalBookmarksJsonContext.Default.TerminalBookmarksState, Schema, () => new(), out var status);
                // Never overwrite an unreadable or future document under the lock either
                if (status is StateLoadStatus.Damaged or StateLoadStatus.DamagedMigrationConflict
                    or StateLoadStatus.UnsupportedFutureVersion)
                    throw new IOException("the saved hotlist is read-only here.");
                // The reloaded folders go through Merge, so the saved document never holds more
                // than Limit entries or a refused path.
                var folders = new List<string>();
                Merge(folders, existing.Folders);
                change(folders);
                verify();
                JsonFileStore.Save(path, new TerminalBookmarksState { Folders = folders },
                    TerminalBookmarksJsonContext.Default.TerminalBookmarksState);
                // The session takes the saved list only after Save returns. Other writers' folders
                // then appear here too, and a failed save leaves the session's own change in
                // place.
                _folders.Clear();
                _folders.AddRange(folders);
            });
            return null;
        }
        // A failed save is reported, and the hotlist used in this session keeps its
        // change.
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        {
            return "The hotlist changed for this session only: " + TerminalText.Evidence(error.Message);
        }
    }
};

/// <summary>terminal-bookmarks.json: the hotlist's folders, in the order shown.</summary>
internal sealed class TerminalBookmarksState : IVersionedState
{
    [JsonPropertyOrder(-2)]
    public int SchemaVersion { get; set; } = TerminalBookmarks.Schema;
    public List<string> Folders { get; set; } = [];
}

[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(TerminalBookmarksState))]
internal sealed partial class TerminalBookmarksJsonContext : JsonSerializerContext;
