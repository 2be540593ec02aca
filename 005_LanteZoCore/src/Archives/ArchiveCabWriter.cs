namespace LanteZo.Core.Archives;

/// <summary>The fixed CFHEADER fields of one output cabinet.</summary>
internal sealed record CabOutputHeader(
    ushort Flags,
    ushort SetId,
    ushort ICabinet,
    ushort CbCFHeader,
    byte CbCFFolder,
    byte CbCFData,
    string HeaderReserveSha256);

/// <summary>One emitted folder's per-folder facts: compression type, reserve
/// source folder value and planned block count.</summary>
internal sealed record CabOutputFolderEntry(ushort TypeCompress, int ReserveSourceFolder, int PlannedBlocks);
