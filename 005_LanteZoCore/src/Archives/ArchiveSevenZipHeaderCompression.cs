namespace LanteZo.Core.Archives;

/// <summary>How the 7z header is stored (slot 9).</summary>
public enum ArchiveSevenZipHeaderCompression
{
    Lzma2,
    None,
    Raw = None,
}
