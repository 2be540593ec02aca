using LanteZo.Core.Resources;
using LanteZo.Core.Search;

namespace LanteZo.Terminal;

/// <summary>
/// Lets a search read inside archives through the session's own providers: an archive file is
/// an archive here exactly when its provider gives it a child location that another provider
/// lists, or when it is a local file that reads as an archive, opened as Enter opens it. Members are listed level by level, below <c>within</c> when given; a level that fails
/// to list ends the walk with the error, as a folder that cannot be read would.
/// </summary>
internal sealed class ProviderArchiveMembers(ProviderRegistry providers) : ISearchArchiveMembers
{
    public IEnumerable<(ItemRef Item, string Path)>? Members(ItemRef archive, Location? within, bool recursive, CancellationToken ct)
    {
        if (!providers.TryGet(archive.Parent.Scheme, out var host) || (host.GetChildLocation(archive) ?? LocalRoot(archive)) is not { } root
            || root.Scheme == archive.Parent.Scheme || !providers.IsRegistered(root.Scheme))
            return null;
        return Walk(within ?? root, recursive, ct);
    }

    private static Location? LocalRoot(ItemRef archive) =>
        archive.FileSystemPath is { } file && Archives.ArchiveRegistry.IsArchive(file)
            ? new Location(LocalTerminalSession.StartsAsZip(file) ? "zip" : "arc", "", Location.FileSystem(file)) : null;

    private IEnumerable<(ItemRef Item, string Path)> Walk(Location start, bool recursive, CancellationToken ct)
    {
        var pending = new Queue<Location>([start]);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var folder = pending.Dequeue();
            var provider = providers.For(folder);
            var sink = new Collector();
            provider.EnumerateAsync(folder, sink, ct).GetAwaiter().GetResult();
            var shown = provider.GetDisplayPath(folder).TrimEnd('/');
            foreach (var entry in sink.Entries)
            {
                if (entry.Kind == EntryKind.Parent) continue;
                yield return (provider.GetItemRef(folder, entry), shown + "/" + entry.Name);
                if (recursive && entry.IsContainer && provider.GetChildLocation(folder, entry) is { } child)
                    pending.Enqueue(child);
            }
        }
    }

    private sealed class Collector : IEnumerationSink
    {
        internal readonly List<EntryData> Entries = [];

        public void AddBatch(ReadOnlySpan<EntryData> entries) => Entries.AddRange(entries);

        public void ReportIssue(string message) => throw new IOException(message);
    }
}
