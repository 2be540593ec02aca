namespace LanteZo.Core.Resources;

/// <summary>What a provider can do at a location.</summary>
[Flags]
public enum LocationCapabilities
{
    None = 0,
    List = 1 << 0,
    Enumerate = List,
    Read = 1 << 1,
    /// <summary>Items at the location can be changed or replaced.</summary>
    Write = 1 << 2,
    /// <summary>New items can be written into the location.</summary>
    WriteChild = 1 << 3,
    CreateFolder = 1 << 4,
    CreateDirectories = CreateFolder,
    CreateEntry = 1 << 5,
    Delete = 1 << 6,
    Rename = 1 << 7,
    Recycle = 1 << 8,
    /// <summary>Names are checked against the location's own rules before anything is written.</summary>
    NamingSafe = 1 << 9,
}
