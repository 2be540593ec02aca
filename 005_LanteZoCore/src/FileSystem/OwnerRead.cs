namespace LanteZo.Core.FileSystem;

/// <summary>The owner or group read from one item, or why it could not be read.</summary>
public sealed record OwnerRead(OwnerReadStatus Status, Principal? Principal = null, string? Message = null)
{
    /// <summary>The explanation shown beside the value.</summary>
    public string? Reason => Message;
}

public enum OwnerReadStatus
{
    Ok,
    Present,
    Gone,
    Denied,
    Unsupported,
    Unavailable,
    Unreadable,
    Apart,
}

/// <summary>Reads the ownership of file-system items and names the principals it finds.</summary>
public interface IOwnership
{
    bool IsSupported { get; }
    OwnerRead ReadOwner(string path);
    OwnerRead ReadGroup(string path);
    PrincipalName LookUp(Principal principal);
}

/// <summary>The native calls behind <see cref="UnixOwnership"/>, replaceable in tests.</summary>
internal interface IUnixOwnershipNative
{
    UnixOwnershipStat Stat(string path, bool mac);
    int GetMaterializationPolicy();
    int SetMaterializationPolicy(int policy);
    PrincipalName LookUp(Principal principal);
}
