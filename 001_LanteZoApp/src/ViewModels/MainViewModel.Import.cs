using LanteZo.App.Services;
using LanteZo.Core.State;

namespace LanteZo.App.ViewModels;

// What an import of another file manager's settings asks of the model: the saved workspaces'
// names, names for the imported ones, and how imported bookmarks join the present ones.
public sealed partial class MainViewModel
{
    private const int WorkspaceNameLimit = 128;

    /// <summary>True when nothing an import selects could be saved, as for a read-only profile.</summary>
    internal bool ImportReadOnly => Services.SettingsReadOnly;

    /// <summary>The names of the saved workspaces: the workspace files of the profile, in name order.</summary>
    internal IReadOnlyList<string> NamedWorkspaces()
    {
        string folder = Services.Paths.WorkspacesDirectory;
        try
        {
            if (!Directory.Exists(folder)) return [];
            return Directory.EnumerateFiles(folder, "*.json")
                .Select(Path.GetFileNameWithoutExtension)
                .OfType<string>()
                .Order(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Why a workspace cannot have this name, or null when it can. The name is the file name of
    /// the workspace, so it must be one on every system the profile may move to.
    /// </summary>
    internal static string? WorkspaceNameProblem(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Enter a name for the workspace.";
        if (name.Length > WorkspaceNameLimit) return $"Use at most {WorkspaceNameLimit} characters for a workspace name.";
        if (name != name.Trim() || name.EndsWith('.')) return "A workspace name cannot start or end with a space, or end with a period.";
        if (name.IndexOfAny(['<', '>', ':', '"', '/', '\\', '|', '?', '*']) >= 0 || name.Any(char.IsControl))
            return "A workspace name cannot contain < > : \" / \\ | ? * or control characters.";
        string stem = name.Split('.')[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL" || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsAsciiDigit(stem[3])))
            return "This name is reserved by Windows. Choose another workspace name.";
        return null;
    }

    /// <summary>
    /// A name for each imported workspace, in order: its own name when that is valid and free,
    /// otherwise "&lt;source&gt; workspace" numbered past every saved name and every earlier
    /// suggestion.
    /// </summary>
    internal IReadOnlyList<string> SuggestedImportNames(IReadOnlyList<ImportedWorkspace> workspaces, string sourceName)
    {
        var used = NamedWorkspaces().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>(workspaces.Count);
        foreach (var workspace in workspaces)
        {
            string own = workspace.State.Name.Trim();
            string name = own;
            if (WorkspaceNameProblem(own) is not null || used.Contains(own))
            {
                string stem = sourceName + " workspace";
                name = stem;
                for (int number = 2; used.Contains(name) || WorkspaceNameProblem(name) is not null; number++)
                    name = $"{stem} {number}";
            }
            used.Add(name);
            names.Add(name);
        }
        return names;
    }

    /// <summary>
    /// Which imported bookmarks would be added to the present ones. A bookmark of a location that
    /// is already bookmarked, or repeated earlier in the source, is a duplicate and is left out. A
    /// bookmark whose number is already taken is added without one.
    /// </summary>
    internal static ImportBookmarkMerge MergeImportedBookmarks(IEnumerable<BookmarkEntry> present, IEnumerable<BookmarkEntry> imported)
    {
        var locations = new HashSet<LanteZo.Core.Resources.Location>();
        var slots = new HashSet<int>();
        foreach (var bookmark in present)
        {
            locations.Add(bookmark.Location);
            if (bookmark.Slot is { } slot) slots.Add(slot);
        }
        var additions = new List<BookmarkEntry>();
        int duplicates = 0, unnumbered = 0;
        foreach (var bookmark in imported)
        {
            if (!locations.Add(bookmark.Location))
            {
                duplicates++;
                continue;
            }
            int? number = bookmark.Slot;
            if (number is { } slot && !slots.Add(slot))
            {
                number = null;
                unnumbered++;
            }
            additions.Add(new BookmarkEntry { Name = bookmark.Name, Location = bookmark.Location, Slot = number });
        }
        return new ImportBookmarkMerge(additions, duplicates, unnumbered);
    }
}
