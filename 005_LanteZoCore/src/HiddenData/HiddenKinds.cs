namespace LanteZo.Core.HiddenData;

/// <summary>What kind of hidden data an item is.</summary>
public enum HiddenKind
{
    /// <summary>A Unix extended attribute.</summary>
    Attribute,
    /// <summary>An NTFS named data stream.</summary>
    Stream,
    AlternateStream = Stream,
    /// <summary>An NTFS extended attribute ($EA).</summary>
    NtfsAttribute,
    /// <summary>A macOS resource fork.</summary>
    ResourceFork,
}

/// <summary>How far one category of hidden data could be listed.</summary>
public enum HiddenInventoryState
{
    NotInspected,
    Complete,
    Partial,
    Changed,
    Unsupported,
    NotSupported = Unsupported,
    Unavailable,
    Denied,
    AccessDenied = Denied,
    Failed,
}

/// <summary>The presentation role of one hidden item; it decides whether a generic deletion is offered.</summary>
public enum HiddenMetadataRole
{
    Ordinary,
    None = Ordinary,
    DownloadMark,
    MarkOfTheWeb = DownloadMark,
    Provenance,
    StorageBacking,
    StoragePolicy,
    SecurityMetadata,
    Security = SecurityMetadata,
    EncryptionMetadata,
    RequiredMetadata,
    Unqualified,
}

/// <summary>One category of a bounded inventory: its state, the items counted and the scope it covers.</summary>
public sealed record HiddenCategoryInventory(HiddenKind Kind, HiddenInventoryState State, int Count, string Scope, string? Reason = null);

/// <summary>What a bounded inventory may read: compression backing on macOS, and value-bearing queries.</summary>
public sealed record HiddenInventoryRequest(bool ShowCompressionBacking, bool QueryValues);

/// <summary>Reads one hidden value as clear output, bound to the reviewed file.</summary>
public interface IHiddenValueOutput
{
    bool SupportsValueReports { get; }
    void RequireClearSource(string path);
    Stream OpenClearValue(string path, HiddenItem item, FileSystem.OutputEfsObservation observation, FileSystem.FileIdentity? reviewed);
}

/// <summary>Deletes one hidden value of the reviewed file only.</summary>
public interface IHiddenValueDeletion
{
    void DeleteReviewedValue(string path, HiddenItem item, FileSystem.FileIdentity reviewed, CancellationToken ct);
}
