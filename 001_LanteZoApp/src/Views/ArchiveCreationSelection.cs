/*
 * Lists the formats offered when creating an archive, each pairing a write format with a display
 * name, a primary extension and optional alias extensions. Each entry derives its default write
 * profile and, for single-file compressors, the label of the matching TAR entry. The save dialog's
 * result bundles the chosen path, format entry, profile and a `CompressionLevel`.
 */
using System.IO.Compression;
using LanteZo.Core.Archives;

namespace LanteZo.App.Views;

/// <summary>UI model: friendly name + default profile for a write format.</summary>
internal sealed record ArchiveCreationFormat(
    ArchiveWriteFormat Format, string Name, string Extension, params string[] Aliases)
{
    /// <summary>Single-file compressor format (not a multi-file archive).</summary>
    internal bool IsStandalone => ArchiveStandalone.IsStandalone(Format);

    /// <summary>Matching TAR label for a single-file compressor; otherwise the format's own name.</summary>
    internal string TarAlternative =>
        Format switch
        {
            ArchiveWriteFormat.Gzip => "TAR + gzip",
            ArchiveWriteFormat.Bzip2 => "TAR + bzip2",
            ArchiveWriteFormat.Zstd => "TAR + Zstandard",
            _ => Name
        };

    /// <summary>
    /// ZIP yields null rather than a profile; 7z, RAR5 and CAB use their factory methods, and every
    /// other format gets a new profile on each read.
    /// </summary>
    internal ArchiveWriteProfile DefaultProfile => Format switch
    {
        ArchiveWriteFormat.Zip => null,
        ArchiveWriteFormat.SevenZip => ArchiveWriteProfile.ForSevenZip(),
        ArchiveWriteFormat.Rar5 => ArchiveWriteProfile.ForRar5(),
        ArchiveWriteFormat.Cab => ArchiveWriteProfile.ForCab(),
        _ => new ArchiveWriteProfile(Format)
    };

    /// <summary>
    /// List controls that show items via `ToString` display the friendly name.
    /// </summary>
    public override string ToString() => Name;

    /// <summary>
    /// Built once; the `TarAlternative` strings match the TAR entries' names exactly, e.g. Gzip
    /// maps to "TAR + gzip".
    /// </summary>
    internal static IReadOnlyList<ArchiveCreationFormat> All { get; } =
    [
        new(ArchiveWriteFormat.Zip, "ZIP", ".zip"),
        new(ArchiveWriteFormat.Tar, "TAR", ".tar"),
        new(ArchiveWriteFormat.TarGz, "TAR + gzip", ".tar.gz", ".tgz"),
        new(ArchiveWriteFormat.TarBzip2, "TAR + bzip2", ".tar.bz2", ".tbz2", ".tbz"),
        new(ArchiveWriteFormat.TarZstd, "TAR + Zstandard", ".tar.zst", ".tzst"),
        new(ArchiveWriteFormat.SevenZip, "7z", ".7z"),
        new(ArchiveWriteFormat.Rar5, "RAR5", ".rar"),
        new(ArchiveWriteFormat.Cab, "CAB", ".cab"),
        new(ArchiveWriteFormat.Gzip, "gzip (compress one file)", ".gz"),
        new(ArchiveWriteFormat.Bzip2, "bzip2 (compress one file)", ".bz2"),
        new(ArchiveWriteFormat.Zstd, "Zstandard (compress one file)", ".zst")
    ];
}

/// <summary>Result of the save dialog — path, chosen format and write options.</summary>
internal sealed record ArchiveCreationSelection(
    string Path, ArchiveCreationFormat Format, ArchiveWriteProfile Profile, CompressionLevel LegacyLevel);
