/*
 * Describes what an import selects and saves, and snapshots a tab before a storage measurement.
 * The snapshot keeps the tab's location, navigation generation and mark revision, so
 * UnmarkCompleted clears marks only when none of these changed in the meantime.
 */
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using LanteZo.App.Services;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using LanteZo.Recovery;

namespace LanteZo.App.ViewModels;

internal sealed record ImportSelection(
    IReadOnlyList<WorkspaceState> Workspaces,
    IReadOnlyList<BookmarkEntry> Bookmarks,
    IReadOnlyDictionary<ImportedPreference, bool> Preferences);

internal sealed class ImportSaveResult
{
    internal List<string> Workspaces { get; } = new();
    internal int Bookmarks { get; set; }
    internal int Preferences { get; set; }
    internal int DuplicateBookmarks { get; set; }
    internal int UnnumberedBookmarks { get; set; }
    internal List<string> Errors { get; } = new();
}

internal sealed record ImportBookmarkMerge(
    List<BookmarkEntry> Additions,
    int Duplicates,
    int Unnumbered);
internal sealed record StorageSelectionOrigin(
    TabViewModel Tab,
    Location Location,
    long Navigation,
    long Marks)
{
    /// <summary>
    /// Throws if the tab has no location, so every snapshot holds one.
    /// </summary>
    internal static StorageSelectionOrigin Capture(TabViewModel tab) =>
        new(tab, tab.Location ?? throw new InvalidOperationException("The selected listing is unavailable."),
            tab.NavigationGeneration, tab.Listing.MarkRevision);

    internal bool SameNavigation =>
        !Tab.Listing.IsDisposed && Tab.Location == Location && Tab.NavigationGeneration == Navigation;

    internal void UnmarkCompleted(Job job)
    {
        if (job.Kind != JobKind.StorageMeasurement || !SameNavigation ||
            Tab.Listing.MarkRevision != Marks ||
            job.StorageResult?.Roots is not { IsDefaultOrEmpty: false } roots) return;
        // Keeps only fully measured roots with a valid source index; with 3 sources, complete
        // roots 0 and 2 and a stray 5 unmark items 0 and 2.
        var sources = roots
            .Where(root => root.Completeness == StorageCompleteness.Complete
                && root.SourceIndex >= 0 && root.SourceIndex < job.Request.Sources.Count)
            .Select(root => root.SourceIndex).Distinct();
        // The listing may be disposed after the checks; that case is ignored.
        try { Tab.Listing.MarkItems(job.Request.Sources, sources, false); }
        catch (ObjectDisposedException) { }
    }
}
