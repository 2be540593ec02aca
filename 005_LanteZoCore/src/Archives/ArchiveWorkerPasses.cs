/*
 * Returns fixed numeric values for each supported archive write format, with one independent
 * switch per method and no shared state, so the methods can be called in any order. Every method
 * rejects a format it does not list through the same invalid-request exception.
 */
using System.Buffers;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace LanteZo.Core.Archives;

internal static class ArchiveWorkerPasses
{
    /// <summary>
    /// Seven-zip returns 5. Every other listed format returns 4, including cabinet, which has its
    /// own arm but gives the same value.
    /// </summary>
    internal static long AssessmentSource(ArchiveWriteFormat format) =>
        format switch
        {
            ArchiveWriteFormat.SevenZip => 5,
            ArchiveWriteFormat.Cab => 4,
            ArchiveWriteFormat.Zip or ArchiveWriteFormat.Tar or
                ArchiveWriteFormat.TarGzip or ArchiveWriteFormat.TarBzip2 or
                ArchiveWriteFormat.TarZstd or ArchiveWriteFormat.Gzip or
                ArchiveWriteFormat.Bzip2 or ArchiveWriteFormat.Zstd or
                ArchiveWriteFormat.Rar5 => 4,
            _ => throw Unsupported()
        };

    /// <summary>
    /// Tar is the only format below 4 and seven-zip the only one above 5. Cabinet returns 5, and
    /// the remaining listed formats return 4.
    /// </summary>
    internal static long TransformSource(ArchiveWriteFormat format) =>
        format switch
        {
            ArchiveWriteFormat.Tar => 3,
            ArchiveWriteFormat.SevenZip => 6,
            ArchiveWriteFormat.Cab => 5,
            ArchiveWriteFormat.Zip or ArchiveWriteFormat.TarGzip or
                ArchiveWriteFormat.TarBzip2 or ArchiveWriteFormat.TarZstd or
                ArchiveWriteFormat.Gzip or ArchiveWriteFormat.Bzip2 or
                ArchiveWriteFormat.Zstd or ArchiveWriteFormat.Rar5 => 4,
            _ => throw Unsupported()
        };

    /// <summary>
    /// Only seven-zip depends on the filter. Bcj2 gives 4, and any other filter, including null,
    /// gives 1, so a seven-zip caller must pass its filter to get the Bcj2 value. RAR5 returns 2.
    /// </summary>
    internal static long TransformInput(
        ArchiveWriteFormat format,
        ArchiveSevenZipFilter? sevenZipFilter) =>
        format switch
        {
            ArchiveWriteFormat.Cab => 1,
            ArchiveWriteFormat.Rar5 => 2,
            ArchiveWriteFormat.SevenZip =>
                sevenZipFilter == ArchiveSevenZipFilter.Bcj2 ? 4 : 1,
            ArchiveWriteFormat.Zip or ArchiveWriteFormat.Tar or
                ArchiveWriteFormat.TarGzip or ArchiveWriteFormat.TarBzip2 or
                ArchiveWriteFormat.TarZstd or ArchiveWriteFormat.Gzip or
                ArchiveWriteFormat.Bzip2 or ArchiveWriteFormat.Zstd => 1,
            _ => throw Unsupported()
        };

    /// <summary>
    /// Shared by all three switches, so an unlisted format, such as an undefined enum value, fails
    /// as an invalid request rather than with a switch expression error.
    /// </summary>
    private static ArchiveWriteException Unsupported() => new(
        ArchiveWriteReason.InvalidRequest,
        "This archive format is not supported.");
}
