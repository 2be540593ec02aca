/*
 * Bundles counts, byte totals, sample names and flags about an archive rewrite into one immutable
 * value.
 */
namespace LanteZo.Core.Archives;

/// <summary>
/// Equality compares all eighteen values, and the two sample lists compare by reference.
/// </summary>
internal sealed record ArchiveCabReviewFacts(
    int RawFolders,
    int ReencodedFolders,
    long ReencodedBytes,
    int RemovedFolders,
    long NewFolderBytes,
    ushort NewFolderType,
    long LzxEncodedBytes,
    bool ReencodesBlocksWithoutChecksum,
    int BlocksWithoutChecksum,
    int Blocks,
    TimeSpan ExtraCpu,
    int OmittedDirectories,
    IReadOnlyList<string> OmittedDirectorySamples,
    int AdjustedTimes,
    int VanishedDirectories,
    IReadOnlyList<string> VanishedDirectorySamples,
    int ReencodedNames,
    bool RemovesSignature)
{
    /// <summary>
    /// Because it is const, it stays out of record equality.
    /// </summary>
    internal const int CpuNoticeSeconds = 60;
}
