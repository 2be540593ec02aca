namespace LanteZo.Core.Jobs;

/// <summary>Where the count of a storage scope stands.</summary>
public enum StorageCountState
{
    None,
    Counting,
    Counted,
    Failed,
}
