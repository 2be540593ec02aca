/*
 * Collects what an import found, including tab sets, bookmarks, preference flags and notes, so it
 * can be reviewed before it is applied. Each Add method enforces its own limits and records a note
 * instead of throwing when it skips something. A workspace with only one panel and an unknown side
 * is stored unfinished; Arrange later adds a Computer panel and orders the panels once the user
 * picks a side.
 */
using LanteZo.Core.Resources;
using LanteZo.Core.State;

namespace LanteZo.App.Services;

internal sealed record ImportedWorkspace(WorkspaceState State, ImportedPanelOrder Order = ImportedPanelOrder.Known)
{
    internal WorkspaceState Arrange(string name, bool? firstOnRight = null)
    {
        var panels = State.Panels.ToList();
        // Only a lone panel of unknown side gets a Computer companion, and only once a side has
        // been chosen.
        if (Order == ImportedPanelOrder.SingleSideUnknown && firstOnRight is not null) panels.Add(SettingsImport.ComputerPanel());
        // Example: a single panel P with firstOnRight true becomes [P, Computer], then [Computer,
        // P].
        if (Order != ImportedPanelOrder.Known && firstOnRight == true) panels.Reverse();
        return new()
        {
            Name = name,
            Panels = panels,
            ActivePanelId = State.ActivePanelId,
            Layout = State.Layout
        };
    }
}

/// <summary>Everything a bounded import can safely offer for review. It never refers to OS or app rendering.</summary>
internal sealed class ImportReview
{
    internal List<ImportedWorkspace> Workspaces { get; } = [];
    internal List<BookmarkEntry> Bookmarks { get; } = [];
    internal Dictionary<ImportedPreference, bool> Preferences { get; } = [];
    internal List<string> Notes { get; } = [];
    internal bool HasItems => Workspaces.Count + Bookmarks.Count + Preferences.Count > 0;

    internal void Note(string message)
    {
        // At most 40 distinct notes are kept. The 41st distinct message is replaced by one
        // overflow note, and after that the count is 41, so later messages are dropped.
        if (Notes.Count < 40 && !Notes.Contains(message)) Notes.Add(message);
        else if (Notes.Count == 40 && !Notes.Contains(message)) Notes.Add("Additional import notes were omitted.");
    }

    internal void AddBookmark(string? path, string? name, IReadOnlyList<string>? groups = null, int? slot = null)
    {
        if (string.IsNullOrEmpty(path)) return;
        var location = SettingsImport.Folder(path);
        if (location is null)
        {
            Note("Some bookmarks used a command, plugin, or a folder path unsupported on this computer and were skipped.");
            return;
        }
        name = string.IsNullOrWhiteSpace(name) ? SettingsImport.FolderName(location) : name.Trim();
        // Each group adds its length plus 3 for the " / " separator. For example, "Docs" in group
        // "Work" counts 4+7=11 and becomes "Work / Docs".
        if (name.Length + (groups?.Sum(group => group.Length + 3) ?? 0) > 1024 || Bookmarks.Count >= 2000)
        {
            Note("Bookmark import is limited to 2,000 bookmarks and 1,024 characters per name.");
            return;
        }
        if (groups is { Count: > 0 }) name = string.Join(" / ", groups) + " / " + name;
        Bookmarks.Add(new() { Name = name, Location = location, Slot = slot });
    }

    internal void AddWorkspace(string name, PanelState? left, PanelState? right, bool activeRight, bool rows = false, ImportedPanelOrder order = ImportedPanelOrder.Known)
    {
        if (left is null && right is null) return;
        if (Workspaces.Count >= 64) { Note("Only the first 64 tab sets are available in one import."); return; }
        // The active panel follows the requested side and falls back to whichever panel exists. It
        // is chosen before any empty side is filled, so a filled-in Computer panel is never
        // active.
        var activePanel = (activeRight ? right : left) ?? left ?? right;
        if ((left?.Tabs.Count ?? 0) + (right?.Tabs.Count ?? 0) > 512) { Note("A tab set exceeded LanteZo’s limit of 512 tabs and was skipped."); return; }
        // Unless the side is unknown, a missing panel is replaced with Computer so the workspace
        // always has two panels.
        if (order != ImportedPanelOrder.SingleSideUnknown && (left is null || right is null))
        { left ??= SettingsImport.ComputerPanel(); right ??= SettingsImport.ComputerPanel(); Note("A panel with no importable folders opens at Computer."); }
        var panels = new[] { left, right }.OfType<PanelState>().ToList();
        // activePanel cannot be null here, because the first check ensured at least one panel
        // exists.
        var state = new WorkspaceState { Name = name, Panels = panels, ActivePanelId = activePanel!.Id, Layout = rows ? "Rows" : "Columns" };
        Workspaces.Add(new(state, order));
    }

    /// <summary>
    /// A null value means the source did not set it and is ignored. Setting the same key again
    /// overwrites the earlier value.
    /// </summary>
    internal void Preference(ImportedPreference key, bool? value) { if (value is not null) Preferences[key] = value.Value; }
}
