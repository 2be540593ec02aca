namespace LanteZo.Recovery;

/// <summary>What holds one extent of an item on its volume now.</summary>
public enum ExtentState
{
    /// <summary>Still allocated to the item itself (a live item's extent).</summary>
    Live,

    /// <summary>Unallocated now, so the item's old bytes are still there unless something wrote and freed it.</summary>
    Free,
    FreeSpace = Free,

    /// <summary>Allocated to other data now.</summary>
    Claimed,

    /// <summary>The image could not be read there.</summary>
    Unreadable,

    /// <summary>A sparse range: zeros by design, nothing on the volume.</summary>
    Hole,

    /// <summary>No place on the volume is known for it.</summary>
    Lost,
}
