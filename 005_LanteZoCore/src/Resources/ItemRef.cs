using System.Text.Json.Serialization;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Resources;

/// <summary>
/// A serialisable reference to a resource: the containing location, the item's name
/// (within that container) and its kind. Enough to open it, to show it in a listing
/// of its parent, and to move it. See <see cref="Location"/> for why this carries no
/// provider reference.
/// </summary>
public sealed class ItemRef : IEquatable<ItemRef>
{
    /// <summary>
    /// The defaults are -1 for size and 0 for modification time. A time of 0 never keeps a reparse
    /// tag.
    /// </summary>
    public ItemRef(Location parent, string name, EntryKind kind, long size = -1, long modified = 0)
    {
        ArgumentNullException.ThrowIfNull(parent);
        ArgumentNullException.ThrowIfNull(name);
        Parent = parent;
        Name = name;
        Kind = kind;
        Size = size;
        Modified = modified;
    }

    public Location Parent { get; }

    public string Name { get; }

    public EntryKind Kind { get; }

    public long Size { get; }

    public long Modified { get; }

    public EntryFlags Flags { get; init; }

    /// <summary>
    /// Properties marked JsonIgnore come back as their defaults after a serialisation round trip.
    /// </summary>
    [JsonIgnore]
    internal FileIdentity? SupplementarySourceIdentity { get; init; }

    /// <summary>
    /// The platform's reparse tag, as listed. It is kept only while the item's kind,
    /// attributes, size and modification time still match that listing.
    /// </summary>
    [JsonIgnore]
    public uint NativeReparseTag { get; init; }

    [JsonIgnore]
    public uint NativeAttributes { get; init; }

    /// <summary>
    /// The tag is returned only while kind, attributes, size and time all equal the listing, the
    /// attributes still include ReparsePoint and the parent is a file-system folder. In every other
    /// case this returns 0.
    /// </summary>
    internal uint RetainReparseTag(EntryKind kind, uint attributes, long size, long modified) =>
        NativeReparseTag != 0 && Parent.IsFileSystem &&
        Kind == kind && NativeAttributes == attributes && (attributes & (uint)FileAttributes.ReparsePoint) != 0 &&
        Size == size && Modified == modified && modified > 0 ? NativeReparseTag : 0;

    /// <summary>
    /// The item's position among listed entries, which tells apart entries whose
    /// names are the same.
    /// </summary>
    public int Ordinal { get; init; }

    /// <summary>
    /// These are written only when they are non-null. RelativeFolder, by contrast, is written even
    /// when it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArchiveRevision { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArchiveMutationProblem { get; init; }

    [JsonIgnore]
    public string? ArchiveSourceToken { get; init; }

    [JsonIgnore]
    public string? ArchiveSourceIdentity { get; init; }

    [JsonIgnore]
    public string? RecoverySourceToken { get; init; }

    [JsonIgnore]
    public string? RecoverySourceIdentity { get; init; }

    [JsonIgnore]
    public string? RecoveryEvidence { get; init; }

    [JsonIgnore]
    public IDisplayDetails? RecoveryDetails { get; init; }

    [JsonIgnore]
    public string? ProviderSourceIdentity { get; init; }

    public string? RelativeFolder { get; init; }

    public bool IsContainer => Kind is EntryKind.Directory or EntryKind.Drive or EntryKind.Share or EntryKind.RegistryKey;

    /// <summary>
    /// Where this item lives on a local file system, or null when its parent is not
    /// a file-system location.
    /// </summary>
    public string? FileSystemPath => Parent.IsFileSystem ? Path.Join(Parent.Path, Name) : null;

    /// <summary>
    /// Each cast yields null when the entry's Tag does not implement that interface, and the
    /// property is then left null.
    /// </summary>
    public static ItemRef FromEntry(Location parent, in EntryData e, string? relativeFolder = null) => new(parent, e.Name, e.Kind, e.Size, e.Modified)
    {
        RelativeFolder = relativeFolder,
        Flags = e.Flags,
        NativeReparseTag = e.NativeReparseTag,
        NativeAttributes = e.Attributes,
        ArchiveRevision = (e.Tag as IArchiveMemberRevision)?.ArchiveRevision,
        ArchiveMutationProblem = (e.Tag as IArchiveMemberRevision)?.ArchiveMutationProblem,
        ArchiveSourceToken = (e.Tag as IArchiveSourceEvidence)?.ArchiveSourceToken,
        ArchiveSourceIdentity = (e.Tag as IArchiveSourceEvidence)?.ArchiveSourceIdentity,
        // The carrier a provider attributed to this entry, so the identity that
        // travelled with it is the one that round-trips — not a scheme default.
        ProviderSourceIdentity = (e.Tag as IProviderSourceIdentity)?.SourceIdentity
    };

    /// <summary>
    /// An item at <paramref name="fullPath"/>, split into its containing folder and
    /// final component. Used where an item's full path is already known — a picked
    /// folder, or a path reported back by an operation.
    /// </summary>
    public static ItemRef ForFileSystemPath(string fullPath, EntryKind kind)
    {
        // Trimming first makes "/home/u/docs/" give parent "/home/u" and name "docs" instead of an
        // empty name. For a root such as "/", GetDirectoryName returns null, so the parent is "/"
        // and the name is empty.
        var trimmed = Path.TrimEndingDirectorySeparator(fullPath);
        return new ItemRef(
            Location.FileSystem(Path.GetDirectoryName(trimmed) ?? trimmed),
            Path.GetFileName(trimmed), kind);
    }

    /// <summary>
    /// Size, times, flags and the evidence properties take no part in equality. Names compare
    /// ordinally, so "A" and "a" are different items.
    /// </summary>
    public bool Equals(ItemRef? other) =>
        other is not null && Kind == other.Kind && Ordinal == other.Ordinal &&
        string.Equals(Name, other.Name, StringComparison.Ordinal) && Parent.Equals(other.Parent);

    public override bool Equals(object? obj) => Equals(obj as ItemRef);

    /// <summary>
    /// The same item as listed then: equal, and with the same listed size and modification time,
    /// so an entry that was replaced or rewritten under the same name is another entry.
    /// </summary>
    public bool SameEntry(ItemRef? other) =>
        Equals(other) && Size == other!.Size && Modified == other.Modified;

    /// <summary>
    /// This must hash the same fields that Equals compares.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Parent, Name, Kind, Ordinal);

    public override string ToString() => $"{Parent} :: {Name}";
}
