namespace LanteZo.Core.Listing;

/// <summary>What a listing is ordered by.</summary>
public enum SortField
{
    Name,
    Default = Name,
    Extension,
    Ext = Extension,
    Size,
    Modified,
    Time = Modified,
    Date = Modified,
    Created,
    /// <summary>Kind first (folders, then files by extension).</summary>
    Type,
    Attributes,
    /// <summary>The provider's own order.</summary>
    Unsorted,
    None = Unsorted,
    Native = Unsorted,
    /// <summary>A metadata column, named by <see cref="SortSpec.MetadataId"/>.</summary>
    Custom,
}
