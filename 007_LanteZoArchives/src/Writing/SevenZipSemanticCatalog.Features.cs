using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static partial class SevenZipSemanticCatalog
{
    /// <summary>
    /// The archive-wide facts a rewrite keeps: the format minor version, which optional header
    /// records are present, the file property mask and dummy bytes, and the encoded header's coder
    /// graph with its own optional records.
    /// </summary>
    private static ArchiveSevenZipFeatures Features(SevenZipPhysicalCatalog physical)
    {
        var streams = physical.Streams;
        var header = physical.EncodedHeader;
        return new ArchiveSevenZipFeatures(physical.MinorVersion, physical.MainStreamsPresent,
            physical.Files.PropertyMask, physical.Files.DummyBytes,
            streams.SubstreamsPresent, streams.SubstreamCountsPresent, streams.SubstreamSizesPresent, streams.SubstreamCrcPresent,
            header is null ? null : Graph(header.Folders[0], header, header.MemberCrc32.Count != 0 && header.MemberCrc32[0] is not null),
            header?.SubstreamsPresent ?? false, header?.SubstreamCountsPresent ?? false,
            header?.SubstreamSizesPresent ?? false, header?.SubstreamCrcPresent ?? false);
    }

    /// <summary>One member's kind, attributes, times and, for a member with content, the coder graph of its folder.</summary>
    private static ArchiveSevenZipMetadata Metadata(SevenZipLogicalMember member, SevenZipPhysicalCatalog physical)
    {
        var raw = member.Physical;
        var graph = raw.Folder is int folder
            ? Graph(physical.Streams.Folders[folder], physical.Streams, raw.Crc32 is not null)
            : null;
        return new ArchiveSevenZipMetadata(raw.Type, raw.Attributes, raw.CreatedFileTime, raw.AccessedFileTime,
            raw.ModifiedFileTime, graph);
    }

    /// <summary>A folder's coders (with public AES properties), bindings, packed inputs and which CRCs it carries.</summary>
    private static ArchiveSevenZipGraph Graph(SevenZipRawFolder folder, SevenZipRawStreams streams, bool memberCrcPresent) =>
        new(folder.Coders.Select(PublicCoder).ToArray(),
            folder.Bindings.Select(static binding => new ArchiveSevenZipBinding(binding.Input, binding.Output)).ToArray(),
            folder.PackedInputs,
            folder.PackedInputs.Select((_, index) => streams.Packed[folder.FirstPack + index].Crc32 is not null).ToArray(),
            folder.FinalOutput, folder.Crc32 is not null, memberCrcPresent);
}
