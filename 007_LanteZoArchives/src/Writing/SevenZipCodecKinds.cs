namespace LanteZo.Archives.Writing;

/// <summary>
/// The 7z main coder the encoder runs. Profiles name theirs with ArchiveSevenZipCodec, which
/// ArchiveWriterProfileAdapter maps here; None marks content stored without any coder, as a raw
/// header is.
/// </summary>
internal enum SevenZipCodec
{
    None,
    Copy,
    Lzma,
    Lzma2,
    Ppmd7,
    Bzip2,
    Deflate,
    Zstandard,
}

/// <summary>The 7z pre-filter the encoder runs before its main coder.</summary>
internal enum SevenZipFilter
{
    None,
    X86,
    Bcj2,
    Ppc,
    Ia64,
    Arm,
    ArmThumb,
    Arm64,
    Sparc,
    RiscV,
    Delta,
    Swap2,
    Swap4,
}

/// <summary>How the 7z writer stores its header: as is, or packed with LZMA2.</summary>
internal enum SevenZipHeaderMode
{
    Raw,
    Lzma2,
}
