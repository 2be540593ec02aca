namespace LanteZo.Recovery;

/// <summary>How a volume was found on its device.</summary>
public enum VolumeOrigin
{
    /// <summary>The partition table lists it (or the whole device is the volume): it is not lost.</summary>
    None,
    PartitionTable = None,

    /// <summary>Only the backup GPT lists it; the table at the disk's start is damaged or erased.</summary>
    BackupTable,
    Backup = BackupTable,

    /// <summary>No table lists it: a search found its boot sector (or that sector's backup).</summary>
    Search,
    Unverified = Search,
}
