namespace LanteZo.Core.Jobs;

/// <summary>Whether a storage job saw all there was to see.</summary>
public enum StorageCompleteness
{
    /// <summary>Not known to be complete: more may lie beyond what was seen.</summary>
    UnknownRemainder,
    Complete,
    Incomplete,
    Unavailable,
}
