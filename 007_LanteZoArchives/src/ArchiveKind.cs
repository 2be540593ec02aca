namespace LanteZo.Archives;

/// <summary>The archive formats the read-only archive provider opens, as their bytes show them.</summary>
internal enum ArchiveKind
{
    Unknown,
    Zip,
    Tar,
    TarGzip,
    TarBzip2,
    TarXz,
    TarZstd,
    Gzip,
    Bzip2,
    Xz,
    Zstd,
    SevenZip,
    Rar,
    Cab,
    Iso,
}
