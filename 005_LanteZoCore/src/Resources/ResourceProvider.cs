using LanteZo.Core.Compare;

namespace LanteZo.Core.Resources;

/// <summary>
/// Lists and opens the locations of one scheme ("fs", "arc", "sftp" ...). A provider is looked up
/// by a location's <see cref="Location.Scheme"/> in a <see cref="ProviderRegistry"/>; locations
/// never hold their provider.
/// </summary>
public abstract class ResourceProvider
{
    /// <summary>The scheme of the locations this provider serves.</summary>
    public abstract string Scheme { get; }

    /// <summary>
    /// True when every listed item lives in the listed location itself. False for listings whose
    /// rows stand for items elsewhere (results, analysis rows).
    /// </summary>
    public virtual bool ItemsShareListingParent => true;

    /// <summary>The name rules of this provider's folders, or null when names are not checked.</summary>
    public virtual IFolderNameFacts? NameFacts => null;

    /// <summary>Streams the entries of <paramref name="location"/> into <paramref name="sink"/>.</summary>
    public abstract Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct);

    /// <summary>Readies a location before a panel goes there; the result may hold a lease until disposed.</summary>
    public virtual Task<PreparedLocation> PrepareNavigationAsync(Location location, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(new PreparedLocation(location));
    }

    /// <summary>The location's path as the user reads it.</summary>
    public virtual string GetDisplayPath(Location location) =>
        location.Container is { } container ? container.Path.TrimEnd('/', '\\') + "/" + location.Path.TrimStart('/') : location.Path;

    /// <summary>The location's short name (its last path component).</summary>
    public virtual string GetDisplayName(Location location)
    {
        var path = location.Path.TrimEnd('/', '\\');
        var name = path.Length == 0 ? "" : path[(path.LastIndexOfAny(['/', '\\']) + 1)..];
        return name.Length > 0 ? name : GetDisplayPath(location);
    }

    /// <summary>The name the location has as an entry of its parent's listing, or null at the top.</summary>
    public virtual string? GetNameInParent(Location location)
    {
        var path = location.Path.TrimEnd('/', '\\');
        var name = path.Length == 0 ? "" : path[(path.LastIndexOfAny(['/', '\\']) + 1)..];
        return name.Length > 0 ? name : null;
    }

    /// <summary>The location one level up, or null at the top.</summary>
    public virtual Location? GetParent(Location location)
    {
        var path = location.Path.TrimEnd('/');
        if (path.Length == 0) return null;
        var slash = path.LastIndexOf('/');
        return location.WithPath(slash <= 0 ? (slash == 0 ? "/" : "") : path[..slash]);
    }

    /// <summary>The location that <paramref name="entry"/> opens, or null when it is no container.</summary>
    public virtual Location? GetChildLocation(Location parent, in EntryData entry)
    {
        if (!entry.IsContainer) return null;
        return parent.WithPath(parent.Path.Length == 0 ? entry.Name : parent.Path.TrimEnd('/') + "/" + entry.Name);
    }

    /// <summary>The location a container item opens, or null when the item is no container.</summary>
    public virtual Location? GetChildLocation(ItemRef item)
    {
        if (!item.IsContainer) return null;
        if (item.FileSystemPath is { } path) return Location.FileSystem(path);
        return item.Parent.WithPath(item.Parent.Path.Length == 0 ? item.Name : item.Parent.Path.TrimEnd('/') + "/" + item.Name);
    }

    /// <summary>A reference to a listed entry that outlives the listing.</summary>
    public virtual ItemRef GetItemRef(Location listing, in EntryData entry) => ItemRef.FromEntry(listing, entry);

    public virtual LocationCapabilities GetCapabilities(Location location) => LocationCapabilities.List | LocationCapabilities.Read;

    /// <summary>Why <paramref name="capability"/> is not offered at the location.</summary>
    public virtual string ExplainUnavailable(Location location, LocationCapabilities capability) =>
        $"{GetDisplayPath(location)} does not support {Describe(capability)}.";

    /// <summary>Opens an item's bytes, or null when the provider has no content for it.</summary>
    public virtual IContentSource? OpenContent(ItemRef item) => null;

    /// <summary>The I/O queue that the location's calls share (one per device).</summary>
    public virtual string GetDeviceKey(Location location) => Scheme + ":" + (location.Session ?? "");

    /// <summary>Keeps what the location is read from open while the lease is held; null when nothing is held.</summary>
    public virtual IDisposable? RetainRead(Location location) => null;

    private static string Describe(LocationCapabilities capability) => capability switch
    {
        LocationCapabilities.List => "listing",
        LocationCapabilities.Read => "reading",
        LocationCapabilities.Write => "changes",
        LocationCapabilities.WriteChild => "new items",
        LocationCapabilities.CreateFolder => "new folders",
        LocationCapabilities.CreateEntry => "new files",
        LocationCapabilities.Delete => "deleting",
        LocationCapabilities.Rename => "renaming",
        LocationCapabilities.Recycle => "the recycle bin",
        _ => capability.ToString(),
    };
}
