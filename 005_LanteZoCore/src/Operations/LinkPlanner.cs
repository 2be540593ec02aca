using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Operations;

/// <summary>One link a plan would create: for which item, at which path, pointing where as stored, and why it
/// cannot be created, if so.</summary>
public sealed record LinkPreview(ItemRef Item, string LinkPath, string TargetText, string? Problem);

/// <summary>The links a review would create, or the problem that keeps any from being planned.</summary>
public sealed record LinkPlan(IReadOnlyList<LinkPreview> Previews, string? Problem);

/// <summary>Plans links to the selected items in a destination folder, without creating any.</summary>
public static class LinkPlanner
{
    /// <summary>What a link of this kind is called.</summary>
    public static string KindName(LinkKind kind) => kind switch
    {
        LinkKind.HardLink => "hard link",
        LinkKind.JunctionPoint => "junction",
        _ => "symbolic link",
    };

    /// <summary>Plans one link per item in <paramref name="destination"/>, named <paramref name="name"/> for a
    /// single item and after each item otherwise. A row that cannot be created carries its problem; creation is
    /// all or nothing.</summary>
    public static LinkPlan Plan(IReadOnlyList<ItemRef> items, Location destination, IFileSystemOperations files, string? name,
        LinkOptions options, CancellationToken ct)
    {
        if (!destination.IsFileSystem)
            return new LinkPlan([], "Links are created only in folders on this computer.");
        if (files.TryGetInfo(destination.Path) is not { IsDirectory: true })
            return new LinkPlan([], "The destination folder cannot be read.");
        string? destinationVolume = Volume(files, destination.Path);
        var rows = new List<LinkPreview>(items.Count);
        var names = new HashSet<string>(PathUtil.SafetyComparer);
        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            var linkName = items.Count == 1 && !string.IsNullOrEmpty(name) ? name : item.Name;
            var linkPath = Path.Join(destination.Path, linkName);
            var target = item.FileSystemPath;
            var stored = target is null ? item.Name
                : options.Relative && options.Kind == LinkKind.Symbolic ? Path.GetRelativePath(destination.Path, target) : target;
            string? problem = PathUtil.ValidateNewName(linkName);
            if (problem is null && target is null) problem = "Only items on this computer can be linked to.";
            if (problem is null && !names.Add(linkName)) problem = "Two links would have the same name.";
            if (problem is null && options.Kind == LinkKind.HardLink && item.Kind == EntryKind.Directory)
                problem = "Hard links are made only to files.";
            if (problem is null && options.Kind == LinkKind.JunctionPoint && item.Kind != EntryKind.Directory)
                problem = "Junctions are made only to folders.";
            if (problem is null && options.Kind == LinkKind.JunctionPoint && !OperatingSystem.IsWindows())
                problem = "Junctions exist only on Windows.";
            if (problem is null && options.Kind == LinkKind.HardLink && !string.Equals(Volume(files, target!), destinationVolume, StringComparison.OrdinalIgnoreCase))
                problem = "A hard link must be on the same volume as its file.";
            if (problem is null && files.TryGetInfo(linkPath) is not null)
                problem = "An item named \"" + linkName + "\" is already there.";
            rows.Add(new LinkPreview(item, linkPath, stored, problem));
        }
        return new LinkPlan(rows, null);
    }

    private static string? Volume(IFileSystemOperations files, string path)
    {
        try { return files.GetVolumeRoot(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
