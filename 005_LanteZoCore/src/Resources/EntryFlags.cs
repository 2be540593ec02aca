namespace LanteZo.Core.Resources;

/// <summary>Facts about a listed entry beyond its kind.</summary>
[Flags]
public enum EntryFlags : long
{
    None = 0,
    Hidden = 1L << 0,
    ReadOnly = 1L << 1,
    System = 1L << 2,
    /// <summary>A symbolic link (or another name-surrogate reparse point).</summary>
    Link = 1L << 3,
    Symlink = Link,
    SymbolicLink = Link,
    IsLink = Link,
    /// <summary>A reparse point of any kind.</summary>
    ReparsePoint = 1L << 4,
    Reparse = ReparsePoint,
    /// <summary>An archive file that can be opened as a folder.</summary>
    Archive = 1L << 5,
    Offline = 1L << 6,
    Cloud = 1L << 7,
    Encrypted = 1L << 8,
    Compressed = 1L << 9,
    /// <summary>An entry that no real item stands behind on this level (a result or an analysis row).</summary>
    Virtual = 1L << 10,
    /// <summary>The item could not be read when it was listed.</summary>
    Unavailable = 1L << 11,
    /// <summary>An alternate data stream or another named part of a file.</summary>
    Alternate = 1L << 12,
    Partition = 1L << 13,
    /// <summary>A row LanteZo protects from changes (a recorded observation).</summary>
    Protected = 1L << 14,
    /// <summary>The entry's time is known only to the minute.</summary>
    TimeToMinute = 1L << 15,
    /// <summary>The entry's time is known only to the day.</summary>
    TimeToDay = 1L << 16,
    /// <summary>A container whose listing failed to open.</summary>
    ContainerOpenError = 1L << 17,
    /// <summary>A link whose target is missing.</summary>
    Broken = 1L << 18,
    /// <summary>A device, pipe, socket or another non-regular file.</summary>
    SpecialFile = 1L << 19,
    /// <summary>The entry has no bytes of its own to read as a file's content.</summary>
    NotContent = SpecialFile,
    /// <summary>A member recorded as removed that the archive still lists.</summary>
    Ghost = 1L << 20,
    ProviderUnavailable = 1L << 21,
    ProviderReadOnly = 1L << 22,
    Missing = 1L << 23,
    Locked = 1L << 24,
    Package = 1L << 25,
    /// <summary>A row LanteZo adds itself, not an item of the location.</summary>
    LanteZoPseudoEntry = 1L << 26,
    /// <summary>The entry's name cannot stand as a local name as it is (a server or archive spelling LanteZo does not act on).</summary>
    UnsupportedName = 1L << 27,
}
