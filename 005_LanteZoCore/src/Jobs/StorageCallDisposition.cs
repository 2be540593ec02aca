namespace LanteZo.Core.Jobs;

/// <summary>Whether the native call of a journaled storage intent was made.</summary>
public enum StorageCallDisposition
{
    NotAttempted,
    Attempted,
}
