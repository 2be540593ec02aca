using System;
using System.IO;
using System.Text.Json.Serialization;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Requested attribute and timestamp changes for a single filesystem item.
/// </summary>
public sealed record AttributeChangeSet(
    FileAttributes Set,
    FileAttributes Clear,
    DateTime? ModifiedUtc,
    DateTime? CreatedUtc,
    bool Recursive,
    UnixFileMode ModeSet = UnixFileMode.None,
    UnixFileMode ModeClear = UnixFileMode.None)
{
    /// <summary>
    /// A permission change is requested when either mode set is not None.
    /// </summary>
    public bool ChangesPermissions =>
        ModeSet != UnixFileMode.None || ModeClear != UnixFileMode.None;

    /// <summary>
    /// Setting or clearing ReadOnly also counts here; JsonIgnore keeps this derived flag out of the
    /// JSON.
    /// </summary>
    [JsonIgnore]
    internal bool AffectsUnixPermissions =>
        ChangesPermissions || ((Set | Clear) & FileAttributes.ReadOnly) != 0;

    /// <summary>The attribute flags the item had when the change was reviewed; a drift refuses the change.</summary>
    public FileAttributes Expected { get; init; }

    /// <summary>The flags the item is to have: the reviewed ones with <see cref="Clear"/> taken off and <see cref="Set"/> put on.</summary>
    [JsonIgnore]
    public FileAttributes Desired => (Expected & ~Clear) | Set;

    /// <summary>The reviewed mode of the item on Unix, checked before and after the change; null elsewhere.</summary>
    public UnixModeExpectation? Unix { get; init; }

    /// <summary>Whether the change sets the item's times.</summary>
    [JsonIgnore]
    public bool RestoreTimestamps => ModifiedUtc is not null || CreatedUtc is not null;

    [JsonIgnore]
    public long? LastWriteUnixSeconds => ModifiedUtc is { } modified ? UnixEpoch.ToUnixSeconds(modified) : null;

    /// <summary>The access time to set; the modification time when none was given.</summary>
    public long? LastAccessUnixSeconds { get => _lastAccess ?? LastWriteUnixSeconds; init => _lastAccess = value; }
    private readonly long? _lastAccess;

    /// <summary>The creation time to set; the reviewed modification time when none was given.</summary>
    [JsonIgnore]
    public long? CreationUnixSeconds => CreatedUtc is { } created ? UnixEpoch.ToUnixSeconds(created) : LastWriteUnixSeconds;
}

/// <summary>The Unix mode an item was reviewed with.</summary>
public sealed record UnixModeExpectation(UnixFileMode Mode)
{
    /// <summary>Throws when the item's mode is no longer the reviewed one.</summary>
    public void AssertCurrent(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        if (File.GetUnixFileMode(path) != Mode)
            throw new IOException("Its permissions changed after the review; nothing more was changed.");
    }
}
