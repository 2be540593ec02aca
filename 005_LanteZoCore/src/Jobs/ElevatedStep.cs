using System.IO;
using System.Text.Json.Serialization;

namespace LanteZo.Core.Jobs;

/// <summary>
/// One privileged action. A step carries NO data bytes and NO tables — only explicit file paths,
/// the NTFS metadata scope (opaque, disclosed identifiers + a closed field set, plus the requesting
/// user as a fact), and flat scalars where the verb needs them.
/// </summary>
/// <param name="Verb">The operation the elevated worker performs.</param>
public sealed record ElevatedStep(ElevatedVerb Verb)
{
    /// <summary>Used by <see cref="ElevatedVerb.CaptureNtfsMetadata"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ElevatedNtfsMetadataScope? NtfsMetadata { get; init; }

    /// <summary>Used by the <c>FileSecurity*</c> verbs to bind the worker to one file + its metadata.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ElevatedFileSecurityScope? FileSecurity { get; init; }

    /// <summary>Used by <see cref="ElevatedVerb.RepairRegistryKey"/> / <see cref="ElevatedVerb.RestoreRegistryKey"/>.</summary>
    public ElevatedRegistryChange? Registry { get; init; }

    /// <summary>A file path (source or target), depending on the verb.</summary>
    public string? Path { get; init; }

    /// <summary>The destination for <see cref="ElevatedVerb.MoveFile"/>.</summary>
    public string? Destination { get; init; }

    /// <summary>The value / display name for verbs that need one (registry name, Local Group name).</summary>
    public string? Name { get; init; }

    /// <summary>Overwrite an existing destination for <see cref="ElevatedVerb.MoveFile"/>.</summary>
    public bool ReplaceExisting { get; init; }

    /// <summary>For <see cref="ElevatedVerb.SetItemAttributes"/>: attributes to set.</summary>
    public FileAttributes SetAttributes { get; init; }

    /// <summary>For <see cref="ElevatedVerb.SetItemAttributes"/>: attributes to clear.</summary>
    public FileAttributes ClearAttributes { get; init; }
}
