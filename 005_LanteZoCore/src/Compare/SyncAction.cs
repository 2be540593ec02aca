namespace LanteZo.Core.Compare;

/// <summary>What a synchronization does with one compared entry on the destination side.</summary>
public enum SyncAction
{
    /// <summary>Nothing: the entry stays as it is.</summary>
    Leave,
    Keep = Leave,
    /// <summary>The source entry is copied where the destination has none.</summary>
    Copy,
    /// <summary>The destination entry is replaced because it is older than the source's.</summary>
    ReplaceOlder,
    Update = ReplaceOlder,
    /// <summary>The destination entry is replaced although it is not older.</summary>
    Replace,
    /// <summary>The destination entry, which the source lacks, is removed (mirror only).</summary>
    Remove,
    RemoveTarget = Remove,
}

/// <summary>How a synchronization treats the destination.</summary>
public enum SyncMode
{
    /// <summary>Copy what is new and newer; keep what only the destination has.</summary>
    Update,
    /// <summary>Make the destination equal the source: also replace and remove.</summary>
    Mirror,
}

/// <summary>What a comparison checks beyond names.</summary>
[Flags]
public enum CompareCriteria
{
    None = 0,
    Size = 1,
    /// <summary>Modification times, within the volumes' precision.</summary>
    Time = 2,
    Content = 4,
}
