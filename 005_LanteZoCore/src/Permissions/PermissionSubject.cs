using System;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Permissions;

/// <summary>Object kind as Core sees it before privileged probing.</summary>
public enum PermissionObjectKind
{
    /// <summary>
    /// RegularFile is value zero, so an unset or default kind reads as a regular file.
    /// </summary>
    RegularFile,
    Directory,
    SymbolicLink,
    Socket,
    FIFO,
    CharacterSpecial,
    BlockSpecial,
    AppleDataFork,
    VendorSpecific,
    ArchiveMember,
    /// <summary>
    /// Values follow declaration order, so adding a kind anywhere but the end renumbers every
    /// member after it.
    /// </summary>
    BundleResource,
    Unknown,
    Unsupported,
    Volume,
    VolumeRoot,
    AttributeDirectory,
    WindowsItem,
    File = RegularFile,
    Regular = RegularFile,
    Folder = Directory,
    Symlink = SymbolicLink,
}

/// <summary>The object whose permissions are viewed or changed, with what was observed at load.</summary>
public sealed record PermissionSubject(
    Location OriginalLocation,
    string RawLocator,
    string DisplayPath,
    PermissionAuthority Authority,
    PermissionObjectKind Kind,
    PermissionLinkPolicy LinkPolicy,
    PermissionIdentity? ExpectedIdentity = null,
    long? OriginalOrdinal = null,
    FileIdentity? ExpectedObject = null,
    long? ListedSize = null,
    long? ListedModifiedUtcTicks = null)
{
    /// <summary>Most recent listing time proving the mount persisted this session.</summary>
    internal DateTimeOffset? LastMountObservation { get; init; }
}
