namespace LanteZo.Core.Jobs;

/// <summary>What the user chose when acknowledging a storage review.</summary>
public enum StorageReviewChoice
{
    /// <summary>The recorded outcome was read and accepted as it stands.</summary>
    Acknowledged,
}
