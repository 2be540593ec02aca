namespace LanteZo.Core.Archives;

/// <summary>The CAB folder compression a version 2 profile selects (slot 4).</summary>
public enum ArchiveCabMethod
{
    Preserve,
    Stored,
    Mszip,
    Lzx,
}
