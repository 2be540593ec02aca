using LanteZo.Core.Listing;
using LanteZo.Core.Operations;
using LanteZo.Core.Resources;

namespace LanteZo.App.ViewModels;

/// <summary>
/// One tab of a file panel: its listing, where it stands, and the settings the tab keeps of its
/// own (name, lock, column profile).
/// </summary>
public sealed class TabViewModel : IDisposable
{
    private int _sidecarGeneration = -1;
    private bool _hasSidecars;

    public TabViewModel(ListingModel listing)
    {
        Listing = listing;
        // Leaving an archive releases the read view the tab held of it, and with it the archive's password.
        Listing.Changed += (_, _) =>
        {
            foreach (var archive in ArchiveViews.Keys.Where(archive => !Inside(archive)).ToList())
                if (ArchiveViews.Remove(archive, out var view)) view?.Dispose();
        };
    }

    /// <summary>
    /// The archive read views the tab lists through, by archive file; each keeps its archive's password until the tab
    /// leaves the archive or closes, as a terminal tab keeps them. Null stands for an archive the tab needs no view of
    /// (or none could be opened) while it stays inside.
    /// </summary>
    internal Dictionary<Location, IDisposable?> ArchiveViews { get; } = [];

    /// <summary>Whether the tab shows a location inside the archive file.</summary>
    internal bool Inside(Location archive)
    {
        for (var at = Location; at is not null; at = at.Container)
            if (at.Container == archive) return true;
        return false;
    }

    public ListingModel Listing { get; }

    public Location? Location => Listing.Location;

    /// <summary>The local folder the tab shows; null elsewhere.</summary>
    public string? Path => Listing.Path;

    /// <summary>Grows with every navigation, so captured work can tell the tab moved on.</summary>
    public long NavigationGeneration { get; private set; }

    public string? CustomName { get; set; }

    /// <summary>A locked tab opens other folders in a new tab instead of navigating.</summary>
    public bool Locked { get; set; }

    /// <summary>With the lock, returning to the locked folder instead of refusing to leave it.</summary>
    public bool ReturnToRoot { get; set; }

    /// <summary>The index of the column profile the tab shows.</summary>
    public int ColumnProfile { get; set; }

    public int Profile => ColumnProfile;

    /// <summary>Whether the listed folder holds checksum files to verify against.</summary>
    public bool HasSidecars
    {
        get
        {
            // Read once per listing generation: the store changes only with a new generation.
            if (_sidecarGeneration != Listing.Generation)
            {
                _sidecarGeneration = Listing.Generation;
                var store = Listing.Store;
                _hasSidecars = false;
                for (int i = 0; i < store.Count && !_hasSidecars; i++)
                    _hasSidecars = store[i].Kind == EntryKind.File && ChecksumManifests.IsManifestName(store[i].Name);
            }
            return _hasSidecars;
        }
    }

    public string Title => CustomName ?? (Location is { } location
        ? Listing.Provider?.GetDisplayName(location)
          ?? (System.IO.Path.GetFileName(location.Path.TrimEnd('/', '\\')) is { Length: > 0 } name ? name : location.Path)
        : "");

    /// <summary>The locations Back returns to, the last first.</summary>
    public List<Location> BackHistory { get; } = [];

    /// <summary>The locations Back left, which Forward returns to, the last first.</summary>
    public List<Location> ForwardHistory { get; } = [];

    /// <summary>Shows another location, focusing the named entry once it is listed.</summary>
    public void Navigate(Location location, string? focus = null)
    {
        // A new location is remembered for Back; any new navigation discards the forward list.
        if (Location is { } current && !Equals(current, location))
        {
            BackHistory.Add(current);
            ForwardHistory.Clear();
        }
        NavigationGeneration++;
        Listing.Load(location, focus);
    }

    /// <summary>Returns to the previous (or, forward, the next) location; false when there is none.</summary>
    public bool Step(bool forward)
    {
        var go = forward ? ForwardHistory : BackHistory;
        if (go.Count == 0 || Location is not { } current) return false;
        var location = go[^1];
        go.RemoveAt(go.Count - 1);
        (forward ? BackHistory : ForwardHistory).Add(current);
        NavigationGeneration++;
        Listing.Load(location);
        return true;
    }

    public void Dispose()
    {
        Listing.Dispose();
        foreach (var view in ArchiveViews.Values) view?.Dispose();
        ArchiveViews.Clear();
    }
}
