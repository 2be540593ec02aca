using System.Collections.Immutable;

namespace LanteZo.Core.FileSystem;

/// <summary>
/// One parsed reparse buffer: its tag, the vendor GUID of a third-party tag, how far it could be
/// read, the raw data, and the meaning of the tags LanteZo knows.
/// </summary>
public sealed record ReparsePayload(uint Tag, Guid? Vendor, ReparsePayloadState State, ImmutableArray<byte> Data)
{
    /// <summary>The stored target of a symbolic link or mount point.</summary>
    public StoredLinkTarget? Link { get; init; }
    /// <summary>The backing of a WOF-compressed file.</summary>
    public WofBacking? Wof { get; init; }
    /// <summary>The app an execution alias starts.</summary>
    public AppExecutionAlias? Alias { get; init; }
    /// <summary>The target of a WSL symbolic link.</summary>
    public string? WslTarget { get; init; }
}

/// <summary>How far a reparse buffer could be read.</summary>
public enum ReparsePayloadState
{
    Unsupported,
    Known,
    Malformed,
}

/// <summary>The WOF provider (1 WIM, 2 file) and, for a file-backed one, its compression algorithm.</summary>
public sealed record WofBacking(uint Provider, uint? Algorithm);

/// <summary>The four strings of an app execution alias (version 3).</summary>
public sealed record AppExecutionAlias(string PackageFamilyName, string AppUserModelId, string TargetPath, string AppType);

/// <summary>What a cloud provider's placeholder state says of an item.</summary>
public enum CloudState
{
    Unknown,
    NotCloud,
    Placeholder,
    PartiallyLocal,
    FullyLocal,
    Pinned,
}

/// <summary>Tells which files are containers (archives and images) and where their contents are listed.</summary>
public interface IContainerDetector
{
    bool IsContainer(string fileName);
    Resources.Location? GetContainerLocation(string filePath);
}
