namespace LanteZo.Core.Archives;

/// <summary>The RAR5 compression method a new profile uses.</summary>
public enum ArchiveRar5Compression
{
    Store,
    Fastest,
    Fast,
    Normal,
    Good,
    Best,
}
