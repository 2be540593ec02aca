namespace LanteZo.Core.HiddenData;

public sealed record HiddenItem(string Name, HiddenKind Kind, long Size)
{
    /// <summary>Native descriptor flag bits; platform-specific semantics.</summary>
    public byte NativeFlags { get; init; }

    /// <summary>Capability-level metadata role classification (surface only).</summary>
    public HiddenMetadataRole Role { get; init; }

    /// <summary>
    /// Prefix before the first dot, e.g. "user.comment" gives "user"; null for a leading dot, no
    /// dot, non-Attribute kinds, or on macOS.
    /// </summary>
    public string? Namespace =>
        Kind == HiddenKind.Attribute && Name.IndexOf('.') is > 0 and var i && !OperatingSystem.IsMacOS()
            ? Name[..i] : null;

    public string KindText => Kind switch
    {
        HiddenKind.Stream => "Stream",
        HiddenKind.NtfsAttribute => "Extended attribute",
        HiddenKind.ResourceFork => "Resource fork",
        _ => "Extended attribute",
    };
}

public interface IHiddenData
{
    bool IsSupported { get; }
    IReadOnlyList<HiddenItem> List(string path);
    byte[] Read(string path, HiddenItem item, int max);
    Stream Open(string path, HiddenItem item);
    void Delete(string path, HiddenItem item);

    // Bounded inventory extension (additive).
    bool SupportsEaValueQuery => false;
    /// <summary>
    /// Implementations that do not override this report Unsupported.
    /// </summary>
    HiddenInventory ReadInventory(string path, HiddenInventoryRequest request, CancellationToken ct)
        => HiddenInventory.Unavailable(path, HiddenInventoryState.Unsupported,
            "A bounded inventory adapter is unavailable.");
}

/// <summary>A mutation was attempted but post-mutation observation could not prove rollback.
/// Callers MAY distinguish this from an ordinary failure, but must NOT assume the stream was restored.</summary>
public sealed class HiddenDataMutationUncertainException : IOException
{
    /// <summary>
    /// Derives from IOException, so a catch for IOException also catches this; catch it first to
    /// tell them apart.
    /// </summary>
    public HiddenDataMutationUncertainException(string message) : base(message) { }
}

public sealed class NoHiddenData : IHiddenData
{
    public bool IsSupported => false;
    public IReadOnlyList<HiddenItem> List(string path) => [];
    /// <summary>
    /// No item can exist here, so every access by item throws FileNotFoundException.
    /// </summary>
    public byte[] Read(string path, HiddenItem item, int max) =>
        throw new FileNotFoundException(item.Name);
    public Stream Open(string path, HiddenItem item) => throw new FileNotFoundException(item.Name);
    public void Delete(string path, HiddenItem item) => throw new FileNotFoundException(item.Name);
}
