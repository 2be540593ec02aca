namespace LanteZo.Recovery;

/// <summary>How one compression unit of an NTFS-compressed file is stored.</summary>
public enum CompressedUnitKind
{
    /// <summary>Every cluster of the unit holds data as it is.</summary>
    Stored,

    /// <summary>The unit's first clusters hold LZNT1 data; the rest of the unit is sparse.</summary>
    Compressed,

    /// <summary>The unit is wholly sparse: zeros.</summary>
    Sparse,
}
