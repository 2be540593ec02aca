/*
 * Builds the 7z coder graphs and feature summary that the writer records for new members and
 * encoded headers, and checks preserved ones before they are reused. Payload and Header assemble
 * coder lists and bindings from a write profile. Graph then turns those lists into an
 * ArchiveSevenZipGraph, treating every unbound coder input as a packed stream. Features folds
 * per-member metadata into one ArchiveSevenZipFeatures. ValidateFeatures and ValidateHeader reject
 * summaries and header chains this writer does not produce, and FileTime converts timestamps to
 * FILETIME ticks for the metadata that Captured builds.
 */
#nullable enable

using static System.Buffers.Binary.BinaryPrimitives;

namespace LanteZo.Core.Archives;

internal static class ArchiveSevenZipEncoding
{
    /// <summary>
    /// Coders are appended in decode order, and every coder except BCJ2 has one input, so a coder's
    /// index doubles as its input-stream index when bindings are made. Each binding joins an input
    /// index to the coder whose output feeds it. A zero length returns before any options are read.
    /// </summary>
    internal static ArchiveSevenZipGraph? Payload(
        ArchiveWriteProfile profile,
        long length)
    {
        Validate(profile);
        if (length == 0)
            return null; // Empty payloads carry no coder graph.

        var options = profile.SevenZip!;
        List<ArchiveSevenZipCoder> coders = [];
        List<ArchiveSevenZipBinding> bindings = [];
        if (options.Filter == ArchiveSevenZipFilter.Bcj2)
        {
            // BCJ2 takes four inputs, and a feed of -1 marks a branch with no coder in front of
            // it. Without encryption the list becomes codec 0, codec 1, codec 2 and BCJ2 at 3 with
            // inputs 3 to 6, bound as (3,0), (4,1) and (5,2); input 6 stays unbound, so the fourth
            // branch is stored raw and the packed streams are 0, 1, 2 and 6. With encryption each
            // branch gets an AES coder first, giving AES and codec pairs at 0 to 5, AES at 6 and
            // BCJ2 at 7.
            int[] feeds = Enumerable.Repeat(-1, 4).ToArray();
            for (int branch = 0; branch < 4; ++branch)
            {
                int feed = -1;
                if (profile.Encryption.Mode != ArchiveEncryptionMode.None)
                {
                    feed = coders.Count;
                    coders.Add(Aes(profile));
                }
                if (branch != 3)
                {
                    int codec = coders.Count;
                    coders.Add(Codec(profile));
                    // Binding the codec's input to the AES output makes decryption run before
                    // decompression when decoding.
                    if (feed >= 0)
                        bindings.Add(new(codec, feed));
                    feed = codec;
                }
                feeds[branch] = feed;
            }
            int filter = coders.Count;
            // BCJ2 is added last, so its four inputs are filter to filter + 3 and it becomes the
            // graph's final output.
            coders.Add(new(0x0303011B, [], 4));
            for (int branch = 0; branch < 4; ++branch)
            if (feeds[branch] >= 0)
                bindings.Add(new(filter + branch, feeds[branch]));
        }
        else
        {
            if (profile.Encryption.Mode != ArchiveEncryptionMode.None)
                coders.Add(Aes(profile));
            int codec = coders.Count;
            coders.Add(Codec(profile));
            // codec is 0 only when no AES coder precedes it; otherwise its input is bound to the
            // AES output at index 0.
            if (codec != 0)
                bindings.Add(new(codec, 0));
            if (options.Filter != ArchiveSevenZipFilter.None)
            {
                // Delta stores its distance minus one in a single byte, so a distance of 4 is
                // written as 3; every other filter carries no properties.
                var filter = options.Filter switch
                {
                    ArchiveSevenZipFilter.Delta => (3UL, new byte[] { unchecked((byte)(options.DeltaDistance - 1)) }),
                    ArchiveSevenZipFilter.X86 => (0x03030103UL, Array.Empty<byte>()),
                    ArchiveSevenZipFilter.Arm => (0x03030501UL, Array.Empty<byte>()),
                    ArchiveSevenZipFilter.ArmThumb => (0x03030701UL, Array.Empty<byte>()),
                    ArchiveSevenZipFilter.Arm64 => (0x0AUL, Array.Empty<byte>()),
                    ArchiveSevenZipFilter.Ppc => (0x03030205UL, Array.Empty<byte>()),
                    ArchiveSevenZipFilter.Ia64 => (0x03030401UL, Array.Empty<byte>()),
                    ArchiveSevenZipFilter.Sparc => (0x03030805UL, Array.Empty<byte>()),
                    ArchiveSevenZipFilter.RiscV => (0x0BUL, Array.Empty<byte>()),
                    ArchiveSevenZipFilter.Swap2 => (0x020302UL, Array.Empty<byte>()),
                    ArchiveSevenZipFilter.Swap4 => (0x020304UL, Array.Empty<byte>()),
                    _ => throw ArchiveSevenZipMetadata.Invalid(),
                };
                // The filter is appended after the codec and reads the codec's output, so decoding
                // runs AES, then the codec, then the filter.
                int filterCoder = coders.Count;
                coders.Add(new(filter.Item1, filter.Item2, 1));
                bindings.Add(new(filterCoder, codec));
            }
        }
        return Graph(coders, bindings);
    }

    /// <summary>
    /// AES is added only when names are encrypted as well as data, and LZMA2 only when header
    /// compression asks for it. With neither, null means the header is written without encoding.
    /// </summary>
    internal static ArchiveSevenZipGraph? Header(ArchiveWriteProfile profile)
    {
        Validate(profile);
        List<ArchiveSevenZipCoder> coders = [];
        List<ArchiveSevenZipBinding> bindings = [];
        if (profile.Encryption.Mode == ArchiveEncryptionMode.DataAndNames)
            coders.Add(Aes(profile));
        if (profile.SevenZip!.HeaderCompression == ArchiveSevenZipHeaderCompression.Lzma2)
        {
            int compression = coders.Count;
            // The property byte 0x10 follows the LZMA2 rule used in Codec, 2 * (bits - 12), so it
            // selects a 2^20-byte dictionary.
            coders.Add(new(0x21, [0x10], 1));
            if (compression != 0)
                bindings.Add(new(compression, 0));
        }
        return coders.Count == 0 ? null : Graph(coders, bindings);
    }

    /// <summary>
    /// Accepts only a linear chain of at most two single-input coders fed by one packed stream, and
    /// returns coder indices from the packed side to the final output. For AES coder 0 and LZMA2
    /// coder 1 bound as (1, 0), the walk starts at final output 1, follows the binding to 0, finds
    /// no binding for 0, and reverses to [0, 1].
    /// </summary>
    internal static int[] ValidateHeader(ArchiveSevenZipGraph graph)
    {
        if (graph.Coders.Count > 2 || graph.PackedInputs.Count != 1 || graph.Coders.Any(c => c.Inputs != 1))
            throw HeaderUnsupported();
        List<int> chain = [];
        int current = graph.FinalOutput;
        while (true)
        {
            chain.Add(current);
            // Because every coder here has one input, the coder index serves as its input index
            // when finding the binding that feeds it.
            var binding = graph.Bindings.FirstOrDefault(b => b.Input == current);
            if (binding is null) break;
            current = binding.Output;
        }
        chain.Reverse();
        int[] ordered = [.. chain];
        // The chain must reach every coder, and its first coder must be the one reading the packed
        // stream; a branch or a loose coder fails here.
        if (ordered.Length != graph.Coders.Count || graph.PackedInputs[0] != ordered[0])
            throw HeaderUnsupported();
        for (int index = 0; index < ordered.Length; ++index)
        {
            var coder = graph.Coders[ordered[index]];
            var properties = coder.Properties;
            // AES must come first, with a count power of 19 to 24 and a third property of 16. Any
            // other coder must be last and be Copy, LZMA2 with a property byte of at most 24, or
            // LZMA with a dictionary of at most 2^24 bytes.
            if (coder.Method == 0x06F10701)
            {
                if (index != 0 || properties[0] is < 19 or > 24 || properties[2] != 16)
                    throw HeaderUnsupported();
            }
            else if ((index != ordered.Length - 1 || coder.Method is not (0 or 0x21 or 0x030101))
                || (coder.Method == 0x21 && properties[0] > 24)
                || (coder.Method == 0x030101 && ReadUInt32LittleEndian(properties[1..]) > 1U << 24))
                throw HeaderUnsupported();
        }
        return ordered;
    }

    /// <summary>
    /// Starts from a preserved summary when source is given, or for a new archive from defaults:
    /// minor version 4, no dummy bytes and the header graph from Header. It then ORs in the
    /// property bits each member needs, so a member can only add bits to those already set in
    /// source.
    /// </summary>
    internal static ArchiveSevenZipFeatures Features(
        ArchiveWriteProfile profile,
        IReadOnlyList<ArchiveManifestMember> members,
        ArchiveSevenZipFeatures? source)
    {
        Validate(profile);
        bool stream = source?.MainStreamsPresent == true;
        uint file = source?.FilePropertyMask ?? 0;
        if (members.Count != 0)
            file |= 1U << 17;
        foreach (var member in members)
        {
            var metadata = ArchiveSevenZipMetadata.Decode(member.Metadata);
            stream |= metadata.Graph is not null;
            // Members without a graph hold no stream data: they set bit 14, and files among them
            // also set bit 15.
            if (metadata.Graph is null)
            {
                file |= 1U << 14;
                if (member.Type == ArchiveMemberType.File)
                    file |= 1U << 15;
            }
            if (metadata.Attributes is not null)
                file |= 1U << 21;
            if (metadata.CreatedFileTime is not null)
                file |= 1U << 18;
            if (metadata.AccessedFileTime is not null)
                file |= 1U << 19;
            if (metadata.ModifiedFileTime is not null)
                file |= 1U << 20;
        }
        var header = source is null ? Header(profile) : source.HeaderGraph;
        // Substreams are switched on when main streams are present now but were not in source,
        // which includes every new archive with data. A source that already had main streams keeps
        // its own substream flag.
        bool added = stream && source?.MainStreamsPresent != true;
        return new(
            source?.MinorVersion ?? 4,
            stream,
            file,
            source?.DummyBytes ?? 0,
            added || source?.SubstreamsPresent == true,
            source?.SubstreamCountsPresent == true,
            source?.SubstreamSizesPresent == true,
            source?.SubstreamCrcPresent == true,
            header,
            source is null ? header is not null : source.HeaderSubstreamsPresent,
            source?.HeaderSubstreamCountsPresent == true,
            source?.HeaderSubstreamSizesPresent == true,
            source?.HeaderSubstreamCrcPresent == true);
    }

    /// <summary>
    /// Rejects a summary that does not cover every member. Each member's metadata type must match
    /// its own type, and each metadata field present needs its property bit. A member without a
    /// graph must have length 0 and bit 14, plus bit 15 if it is a file. A member with a graph
    /// needs main streams. A folder CRC needs a member CRC, and a member CRC without a folder CRC
    /// needs substream CRCs. The header graph follows the same CRC rule with the header substream
    /// flag.
    /// </summary>
    internal static void ValidateFeatures(
        IReadOnlyList<ArchiveManifestMember> members,
        ArchiveSevenZipFeatures features)
    {
        uint file = features.FilePropertyMask;
        if (members.Count != 0 && (file & 1U << 17) == 0)
            throw ArchiveSevenZipMetadata.Invalid();
        foreach (var member in members)
        {
            var metadata = ArchiveSevenZipMetadata.Decode(member.Metadata);
            if (metadata.Type != member.Type
                || metadata.Attributes is not null && (file & 1U << 21) == 0
                || metadata.CreatedFileTime is not null && (file & 1U << 18) == 0
                || metadata.AccessedFileTime is not null && (file & 1U << 19) == 0
                || metadata.ModifiedFileTime is not null && (file & 1U << 20) == 0
                || (metadata.Graph is null && ((file & 1U << 14) == 0 || member.Length != 0 || (member.Type == ArchiveMemberType.File && (file & 1U << 15) == 0)))
                || metadata.Graph is { } graph && (!features.MainStreamsPresent
                    || (graph.FolderCrcPresent && !graph.MemberCrcPresent)
                    || (graph.MemberCrcPresent && !graph.FolderCrcPresent && !features.SubstreamCrcPresent)))
                throw ArchiveSevenZipMetadata.Invalid();
        }
        if (features.HeaderGraph is { } header
            && ((header.FolderCrcPresent && !header.MemberCrcPresent)
                || (header.MemberCrcPresent && !header.FolderCrcPresent && !features.HeaderSubstreamCrcPresent)))
            throw ArchiveSevenZipMetadata.Invalid();
    }

    private static ArchiveWriteException HeaderUnsupported() =>
        new(ArchiveWriteReason.UnsupportedFeature,
            "This 7z encoded-header chain, dictionary or legacy AES parameter set needs a separately qualified preservation encoder.");

    /// <summary>
    /// Every coder input that no binding claims becomes a packed stream in index order, each
    /// flagged true. The last coder added is passed as the final output, matching the decode order
    /// that Payload and Header build.
    /// </summary>
    private static ArchiveSevenZipGraph Graph(
        List<ArchiveSevenZipCoder> coders,
        List<ArchiveSevenZipBinding> bindings)
    {
        int inputs = coders.Sum(c => c.Inputs);
        var bound = bindings.Select(b => b.Input).ToHashSet();
        int[] packed = Enumerable.Range(0, inputs).Where(i => !bound.Contains(i)).ToArray();
        return new(coders, bindings, packed, Enumerable.Repeat(true, packed.Length).ToArray(),
            coders.Count - 1, true, true);
    }

    /// <summary>
    /// Properties are the count power followed by 16 and 16; ValidateHeader requires the first to
    /// be 19 to 24 and the third to be 16 for header use.
    /// </summary>
    private static ArchiveSevenZipCoder Aes(ArchiveWriteProfile profile) =>
        new(0x06F10701,
        [unchecked((byte)profile.Encryption.CountPower), 16, 16], 1);

    private static ArchiveSevenZipCoder Codec(ArchiveWriteProfile profile)
    {
        var options = profile.SevenZip!;
        // A compression level of 0 is treated as 2, which selects Zstandard level 3 and the PPMd
        // default of order 6 with 8 MiB.
        int level = profile.CompressionLevel == 0 ? 2 : profile.CompressionLevel;
        byte[] properties = [];
        ulong method = options.Codec switch
        {
            ArchiveSevenZipCodec.Copy => 0,
            ArchiveSevenZipCodec.Lzma => 0x030101,
            ArchiveSevenZipCodec.Lzma2 => 0x21,
            ArchiveSevenZipCodec.Bzip2 => 0x040202,
            ArchiveSevenZipCodec.Deflate => 0x040108,
            ArchiveSevenZipCodec.Zstandard => 0x4F71101,
            ArchiveSevenZipCodec.Ppmd7 => 0x030401,
            _ => throw ArchiveSevenZipMetadata.Invalid(),
        };
        if (options.Codec == ArchiveSevenZipCodec.Lzma)
        {
            properties = new byte[5];
            properties[0] = 0x5D; // lc3 lp0 pb2.
            // The dictionary size follows as a little-endian 32-bit value, and the coder
            // constructor caps it at 2^26.
            WriteUInt32LittleEndian(properties.AsSpan(1), unchecked((uint)profile.DictionaryBytes));
        }
        if (options.Codec == ArchiveSevenZipCodec.Lzma2)
        {
            // Log2 floors, so the byte encodes the largest power of two not above DictionaryBytes:
            // 2^24 gives 2 * (24 - 12) = 24, and 3 MiB gives bits 21 and a byte of 18.
            int bits = System.Numerics.BitOperations.Log2(unchecked((uint)profile.DictionaryBytes));
            properties = [(byte)(2 * (bits - 12))];
        }
        // Only the third byte varies, mapping level 1 to 1, level 2 to 3 and anything higher to 9;
        // the coder constructor requires bytes 0, 1, 3 and 4 to be 1, 5, 0 and 0.
        if (options.Codec == ArchiveSevenZipCodec.Zstandard)
            properties =
                [
                    1,
                    5,
                    (byte)(level switch
                    {
                        1 => 1,
                        2 => 3,
                        _ => 9,
                    }),
                    0,
                    0
                ];
        if (options.Codec == ArchiveSevenZipCodec.Ppmd7)
        {
            // A model order of 0 takes order and memory from the level: 1 gives order 4 with 4
            // MiB, 3 gives order 8 with 16 MiB, and anything else gives order 6 with 8 MiB. An
            // explicit order uses ModelMemoryBytes as given, and the coder constructor rejects
            // orders outside 2 to 64 or memory outside 2048 bytes to 32 MiB.
            var (order, memory) = options.ModelOrder == 0
                ? level switch
                {
                    1 => (4, 4 << 20),
                    3 => (8, 16 << 20),
                    _ => (6, 8 << 20),
                }
                : (options.ModelOrder, options.ModelMemoryBytes);
            properties = new byte[5];
            properties[0] = unchecked((byte)order);
            WriteUInt32LittleEndian(properties.AsSpan(1), unchecked((uint)memory));
        }
        return new(method, properties, 1);
    }

    /// <summary>
    /// The attribute word puts mode, plus 0x4000 for directories or 0x8000 otherwise, in the high
    /// 16 bits. The low word holds 0x8000 plus the directory attribute 0x10 or the archive
    /// attribute 0x20. Only files get a payload graph, and that graph is null when length is 0.
    /// </summary>
    internal static ArchiveSevenZipMetadata Captured(
        ArchiveMemberType type,
        long length,
        int mode,
        ArchiveTimestamp modified,
        ArchiveWriteProfile profile) =>
        new(
            type,
            unchecked((uint)((mode | (type == ArchiveMemberType.Directory ? 0x4000 : 0x8000)) << 16
                | 0x8000 | (type == ArchiveMemberType.Directory ? 0x10 : 0x20))),
            modifiedFileTime: CapturedFileTime(modified),
            graph: type == ArchiveMemberType.File ? Payload(profile, length) : null);

    /// <summary>Truncates an extractor timestamp to the representable FILETIME instant.</summary>
    internal static ulong CapturedFileTime(ArchiveTimestamp time) =>
        FileTime(new(time.Seconds, time.Nanoseconds - time.Nanoseconds % 100));

    /// <summary>
    /// Counts 100 ns ticks from the FILETIME epoch, which lies 11,644,473,600 seconds before the
    /// Unix epoch. For example, Seconds 0 with 150 ns gives 11,644,473,600 * 10,000,000 + 1 =
    /// 116,444,736,000,000,001, because the division drops the 50 ns remainder.
    /// </summary>
    internal static ulong FileTime(ArchiveTimestamp time)
    {
        // The result is unsigned, so times before the FILETIME epoch are rejected here, together
        // with any time for which FitsTicks is false.
        if (time.Seconds < -11_644_473_600L || !time.FitsTicks)
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                "7z cannot represent this timestamp exactly as a 100 ns FILETIME.");
        try
        {
            // The first check keeps the difference non-negative, so only the multiply and add can
            // overflow, and checked turns that overflow into the exception caught below.
            return checked((ulong)(time.Seconds - -11_644_473_600L) * 10_000_000UL + (uint)(time.Nanoseconds / 100));
        }
        catch (OverflowException exception)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                "The timestamp exceeds the unsigned 7z FILETIME range.", exception);
        }
    }

    /// <summary>
    /// Payload, Header and Features call this first, and their later profile.SevenZip! dereferences
    /// rely on it.
    /// </summary>
    private static void Validate(ArchiveWriteProfile profile)
    {
        if (profile.Version != 2 || profile.Format != ArchiveWriteFormat.SevenZip || profile.SevenZip is null)
            throw ArchiveSevenZipMetadata.Invalid();
    }
}
