namespace LanteZo.Core.Archives;

/// <summary>The 7z main coder a version 2 profile selects (slot 4).</summary>
public enum ArchiveSevenZipCodec
{
    Copy,
    Lzma,
    Lzma2,
    Ppmd7,
    Bzip2,
    Deflate,
    Zstandard,
    Ppmd = Ppmd7,
}
