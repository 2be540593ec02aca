namespace LanteZo.Core.Archives.Cab;

/// <summary>
/// One CFFOLDER entry as read from a cabinet: where its first data block starts, how many blocks
/// it has, its compression word and its per-folder reserve bytes.
/// </summary>
internal readonly record struct CabFolderEntry(
    uint CoffCabStart,
    ushort CCFData,
    ushort TypeCompress,
    ReadOnlyMemory<byte> Reserve);
