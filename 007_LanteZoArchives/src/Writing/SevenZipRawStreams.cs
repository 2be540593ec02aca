/*
 * Immutable records hold raw 7z metadata: packed streams and folders, each folder with its coders,
 * bindings and unpacked sizes, plus per-member names, sizes, CRCs, attributes and file times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

sealed record SevenZipRawFolder(
    IReadOnlyList<SevenZipCoder> Coders,
    IReadOnlyList<SevenZipBinding> Bindings,
    IReadOnlyList<int> PackedInputs,
    IReadOnlyList<long> UnpackedSizes,
    int FinalOutput,
    uint? Crc32,
    int FirstPack)
{
    /// <summary>
    /// The folder's final unpacked size is the size at index FinalOutput; for example, sizes [100,
    /// 250] with FinalOutput 1 give 250.
    /// </summary>
    internal long Length => UnpackedSizes[FinalOutput];
    /// <summary>
    /// True when any coder's method id equals this constant.
    /// </summary>
    internal bool Encrypted => Coders.Any(coder => SevenZipStrictMetadata.Method(coder) == 0x06F10701ul);
}

sealed record SevenZipRawStreams(
    IReadOnlyList<SevenZipRawPack> Packed,
    IReadOnlyList<SevenZipRawFolder> Folders,
    IReadOnlyList<uint?> MemberCrc32,
    bool SubstreamsPresent,
    bool SubstreamCountsPresent,
    bool SubstreamSizesPresent,
    bool SubstreamCrcPresent)
{
    /// <summary>
    /// One shared instance with empty lists and every substream flag false.
    /// </summary>
    internal static SevenZipRawStreams Empty { get; } = new(Array.Empty<SevenZipRawPack>(), Array.Empty<SevenZipRawFolder>(), Array.Empty<uint?>(), false, false, false, false);
}

sealed record SevenZipRawMember(
    string Name,
    ArchiveMemberType Type,
    int Occurrence,
    int? Folder,
    long Length,
    uint? Crc32,
    uint? Attributes,
    ulong? CreatedFileTime,
    ulong? AccessedFileTime,
    ulong? ModifiedFileTime);

sealed record SevenZipRawFiles(IReadOnlyList<SevenZipRawMember> Members, uint PropertyMask, long DummyBytes);
