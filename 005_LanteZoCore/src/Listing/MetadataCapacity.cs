namespace LanteZo.Core.Listing;

/// <summary>Why a metadata ordering stopped short of covering every row.</summary>
[Flags]
public enum MetadataCapacity
{
    None = 0,
    Rows = 1,
    Characters = 2,
    /// <summary>The listings' shared memory budget refused more.</summary>
    SharedMemory = 4,
    /// <summary>Some values were of a kind that cannot be ordered.</summary>
    UnsupportedPayload = 8,
}

/// <summary>The sort key of one row of a store for the metadata column <paramref name="id"/>, or null when it has none.</summary>
public delegate IComparable? MetadataKeyProvider(EntryStore store, int index, string id);
