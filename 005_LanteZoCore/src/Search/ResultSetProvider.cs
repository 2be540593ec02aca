using LanteZo.Core.Resources;

namespace LanteZo.Core.Search;

/// <summary>
/// Shows result sets as panel listings ("results" locations, one per set). A row stands for an item
/// that lives elsewhere: its tag is a <see cref="ResultTag"/>, and its reference is the original.
/// Working sets are result sets kept under an id starting with "working-set-".
/// </summary>
public sealed class ResultSetProvider : ResourceProvider
{
    public const string ResultScheme = "results";
    private const string WorkingSetPrefix = "working-set-";

    private readonly object _gate = new();
    private readonly Dictionary<string, ResultSet> _sets = new(StringComparer.Ordinal);

    public override string Scheme => ResultScheme;

    public override bool ItemsShareListingParent => false;

    public static Location LocationOf(ResultSet set) => new(ResultScheme, set.Id);

    public static bool IsResultSet(Location? location) => location is { Scheme: ResultScheme, Container: null };

    public static bool IsWorkingSet(Location? location) =>
        IsResultSet(location) && location!.Path.StartsWith(WorkingSetPrefix, StringComparison.Ordinal);

    /// <summary>Makes the set listable; a set with the same id is replaced.</summary>
    public void Adopt(ResultSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        lock (_gate) _sets[set.Id] = set;
    }

    public bool Forget(ResultSet set)
    {
        lock (_gate) return _sets.TryGetValue(set.Id, out var current) && current == set && _sets.Remove(set.Id);
    }

    public ResultSet? Get(Location location)
    {
        if (!IsResultSet(location)) return null;
        lock (_gate) return _sets.GetValueOrDefault(location.Path);
    }

    public override Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        var set = Get(location) ?? throw new DirectoryNotFoundException("These results are no longer open.");
        var entries = new List<EntryData>();
        foreach (var (item, path) in set.Snapshot())
        {
            ct.ThrowIfCancellationRequested();
            var found = new EntryData(item.Name, item.Kind, item.Size, item.Modified)
            {
                Flags = item.Flags,
                NativeReparseTag = item.NativeReparseTag,
                Attributes = item.NativeAttributes,
                Tag = new ResultTag(item, path),
            };
            entries.Add(item.FileSystemPath is { } local ? AsNow(local, found) : found);
        }
        sink.AddBatch(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(entries));
        return Task.CompletedTask;
    }

    public override string GetDisplayPath(Location location) =>
        Get(location) is { } set ? $"{set.Title}: {set.Description}" : "Closed results";

    public override string GetDisplayName(Location location) => Get(location)?.Title ?? "Results";

    public override Location? GetParent(Location location) => null;

    /// <summary>A folder row opens the folder where it lives.</summary>
    public override Location? GetChildLocation(Location parent, in EntryData entry) =>
        entry.Tag is ResultTag { Item: var item } && item.IsContainer
            ? item.FileSystemPath is { } path ? Location.FileSystem(path) : item.Parent.WithPath(item.Parent.Path.TrimEnd('/') + "/" + item.Name)
            : null;

    /// <summary>A row read again since it was found stands for its item as listed now, so a copy of it is not refused as changed.</summary>
    public override ItemRef GetItemRef(Location listing, in EntryData entry) =>
        entry.Tag is not ResultTag tag ? base.GetItemRef(listing, entry)
        : tag.Item.Size == entry.Size && tag.Item.Modified == entry.Modified ? tag.Item
        : ItemRef.FromEntry(tag.Item.Parent, entry, tag.Item.RelativeFolder);

    /// <summary>
    /// A local reference as its item is now: its size and time read again (the row tells "[changed]"
    /// against the tag's found ones), or marked missing once it is gone.
    /// </summary>
    private static EntryData AsNow(string path, in EntryData found)
    {
        try
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists && info.LinkTarget is null) return found with { Flags = found.Flags | EntryFlags.Missing };
            return LocalFileSystemProvider.ToEntry(info) with { Tag = found.Tag };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return found; }
    }

    /// <summary>References can be listed and removed; the items they name change only through their own folders.</summary>
    public override LocationCapabilities GetCapabilities(Location location) => LocationCapabilities.List | LocationCapabilities.Read;

    public override string ExplainUnavailable(Location location, LocationCapabilities capability) =>
        "Results hold references only: open the item's own folder to change it.";

    public override IContentSource? OpenContent(ItemRef item) =>
        item.FileSystemPath is { } path && item.Kind == EntryKind.File ? new FileContentSource(path) : null;
}
