namespace LanteZo.Core.Archives.Cab;

/// <summary>
/// One CFFILE entry as read from a cabinet. The field widths are those of the format; the name
/// stays raw bytes without its terminator.
/// </summary>
internal sealed record CabFileEntry(
    uint CbFile,
    uint UoffFolderStart,
    ushort IFolder,
    ushort Date,
    ushort Time,
    ushort Attribs,
    ReadOnlyMemory<byte> NameBytes);
