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
}
