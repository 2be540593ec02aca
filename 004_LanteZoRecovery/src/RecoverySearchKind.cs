namespace LanteZo.Recovery;

/// <summary>Which deeper search a recovery location offers beyond its scan.</summary>
public enum RecoverySearchKind
{
    /// <summary>Nothing more to search here.</summary>
    None,

    /// <summary>A FAT volume's free clusters, read for deleted folders' lists of contents.</summary>
    FreeSpace,

    /// <summary>A disk's space in no partition, read for the starts of lost partitions.</summary>
    DiskGaps,
    LostPartitions = DiskGaps,
}
