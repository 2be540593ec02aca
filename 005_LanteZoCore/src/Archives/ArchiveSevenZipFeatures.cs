/*
 * Holds the 7z-level facts needed to rebuild an archive's structure: the minor version, which
 * stream and substream sections exist, the file-property bitmask, the dummy padding length, and an
 * optional encoded-header graph with its own substream flags. The constructor rejects inconsistent
 * combinations. Encode writes every field in a fixed order, and Decode reads them back in that
 * order and passes them through the constructor, so decoded data meets the same rules.
 */
#nullable enable


namespace LanteZo.Core.Archives;

/// <summary>Reversible 7z feature summary covering the writer's emitted v0.4 subset.</summary>
public sealed class ArchiveSevenZipFeatures
{
    public byte MinorVersion { get; }
    public bool MainStreamsPresent { get; }
    public uint FilePropertyMask { get; }
    public long DummyBytes { get; }
    public bool SubstreamsPresent { get; }
    public bool SubstreamCountsPresent { get; }
    public bool SubstreamSizesPresent { get; }
    public bool SubstreamCrcPresent { get; }
    public ArchiveSevenZipGraph? HeaderGraph { get; }
    public bool HeaderSubstreamsPresent { get; }
    public bool HeaderSubstreamCountsPresent { get; }
    public bool HeaderSubstreamSizesPresent { get; }
    public bool HeaderSubstreamCrcPresent { get; }
    /// <summary>
    /// Names count as hidden only when the header graph reports encryption, and this is false when
    /// there is no header graph.
    /// </summary>
    public bool HiddenNames => HeaderGraph?.Encrypted == true;

    public ArchiveSevenZipFeatures(
        byte minorVersion,
        bool mainStreamsPresent,
        uint filePropertyMask,
        long dummyBytes,
        bool substreamsPresent,
        bool substreamCountsPresent,
        bool substreamSizesPresent,
        bool substreamCrcPresent,
        ArchiveSevenZipGraph? headerGraph = null,
        bool headerSubstreamsPresent = false,
        bool headerSubstreamCountsPresent = false,
        bool headerSubstreamSizesPresent = false,
        bool headerSubstreamCrcPresent = false)
    {
        // The mask may hold only bits 14 to 21 (0xFF << 14) and bit 25. Dummy bytes must be 0 to
        // 2^27 and need bit 25, and bits 15 and 16 need bit 14. Each flag needs its parent:
        // counts, sizes and CRCs need substreams, substreams need main streams, and the header
        // flags need a header graph.
        if (minorVersion > 4
            || (filePropertyMask & ~(0xFFU << 14 | 1U << 25)) != 0
            || dummyBytes < 0
            || dummyBytes > 1L << 27
            || ((filePropertyMask & 1U << 25) == 0 && dummyBytes != 0)
            || ((filePropertyMask & (3U << 15)) != 0 && (filePropertyMask & 1U << 14) == 0)
            || (!mainStreamsPresent && (substreamsPresent || substreamCountsPresent || substreamSizesPresent
                || substreamCrcPresent))
            || (!substreamsPresent && (substreamCountsPresent || substreamSizesPresent || substreamCrcPresent))
            || (headerGraph is null && (headerSubstreamsPresent || headerSubstreamCountsPresent
                || headerSubstreamSizesPresent || headerSubstreamCrcPresent))
            || (!headerSubstreamsPresent && (headerSubstreamCountsPresent || headerSubstreamSizesPresent
                || headerSubstreamCrcPresent)))
            throw ArchiveSevenZipMetadata.Invalid();
        MinorVersion = minorVersion;
        MainStreamsPresent = mainStreamsPresent;
        FilePropertyMask = filePropertyMask;
        DummyBytes = dummyBytes;
        SubstreamsPresent = substreamsPresent;
        SubstreamCountsPresent = substreamCountsPresent;
        SubstreamSizesPresent = substreamSizesPresent;
        SubstreamCrcPresent = substreamCrcPresent;
        HeaderGraph = headerGraph;
        HeaderSubstreamsPresent = headerSubstreamsPresent;
        HeaderSubstreamCountsPresent = headerSubstreamCountsPresent;
        HeaderSubstreamSizesPresent = headerSubstreamSizesPresent;
        HeaderSubstreamCrcPresent = headerSubstreamCrcPresent;
    }

    public byte[] Encode()
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream);
        // The leading ushort 1 is the layout version that Decode insists on; BinaryWriter stores
        // integers little-endian and bools as one byte.
        writer.Write((ushort)1);
        writer.Write(MinorVersion);
        writer.Write(MainStreamsPresent);
        writer.Write(FilePropertyMask);
        writer.Write(DummyBytes);
        writer.Write(SubstreamsPresent);
        writer.Write(SubstreamCountsPresent);
        writer.Write(SubstreamSizesPresent);
        writer.Write(SubstreamCrcPresent);
        // The graph follows its presence flag inline, so Decode must read it before the header
        // substream flags.
        writer.Write(HeaderGraph is not null);
        HeaderGraph?.Write(writer);
        writer.Write(HeaderSubstreamsPresent);
        writer.Write(HeaderSubstreamCountsPresent);
        writer.Write(HeaderSubstreamSizesPresent);
        writer.Write(HeaderSubstreamCrcPresent);
        writer.Flush();
        return stream.ToArray();
    }

    public static ArchiveSevenZipFeatures Decode(ReadOnlySpan<byte> data)
    {
        // Fields are read in exactly the order Encode writes them, so reordering either side
        // breaks round trips.
        SevenZipMetadataPacket reader = new(data);
        if (reader.Short() != 1)
            throw ArchiveSevenZipMetadata.Invalid();
        byte minor = reader.Byte();
        bool streams = reader.Flag();
        uint file = reader.UInt();
        long dummy = reader.Long();
        bool sub = reader.Flag(), subCounts = reader.Flag(), subSizes = reader.Flag(), subCrc = reader.Flag();
        ArchiveSevenZipGraph? headerGraph = reader.Flag() ? ArchiveSevenZipGraph.Read(ref reader) : null;
        bool headerSub = reader.Flag(), headerCounts = reader.Flag(), headerSizes = reader.Flag(),
            headerCrc = reader.Flag();
        // End is called after the last field and before the constructor repeats the consistency
        // checks.
        reader.End();
        return new(minor, streams, file, dummy, sub, subCounts, subSizes, subCrc, headerGraph,
            headerSub, headerCounts, headerSizes, headerCrc);
    }
}
