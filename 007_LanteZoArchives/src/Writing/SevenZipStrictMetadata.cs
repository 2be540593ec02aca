/*
 * Parses a 7z header from a byte span into raw stream and file records, and rejects anything that
 * a strict rewrite could not reproduce exactly. Header drives the parse: it may call Streams for
 * the packed extents, folders and per-member CRCs, and then calls Files, which maps each member
 * onto the folders in order. Folder reads and checks one coder graph. Names, Times, Digests and
 * Index decode sub-records from the same reader passed by ref, so each call advances a shared read
 * position and the calls must follow the format's order. Records charge the write budget as they
 * are read, and failures are sorted into invalid, unsupported and resource-limit exceptions.
 */
using System.Text;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static class SevenZipStrictMetadata
{
    internal const int MaximumCoders = 32;
    internal const int MaximumPackedStreams = 400_000;

    /// <summary>
    /// Little-endian UTF-16 without a byte-order mark; throwOnInvalidBytes makes malformed names
    /// raise DecoderFallbackException, which Names turns into an invalid-archive error.
    /// </summary>
    private static readonly UnicodeEncoding Utf16 = new(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);

    internal static (SevenZipRawStreams Streams, SevenZipRawFiles Files, bool EmptyBlock) Header(
        ReadOnlySpan<byte> bytes, ArchiveWriteBudget budget, CancellationToken ct)
    {
        var reader = new SevenZipStrictHeaderReader(bytes);
        reader.Require(1);
        var tag = reader.Tag();
        // Tag 0x04 introduces a streams record; the flag is returned as it stands, and the next
        // tag is read only after Streams has consumed that record.
        var emptyBlock = tag == 0x04;
        var streams = emptyBlock ? Streams(ref reader, budget, ct) : SevenZipRawStreams.Empty;
        if (emptyBlock)
        {
            tag = reader.Tag();
        }
        if (tag is 0x02 or 0x03)
        {
            throw Unsupported("7z archive properties or external metadata require a preservation implementation.");
        }
        if (tag != 0x05)
        {
            throw Invalid("The 7z header is missing its complete file records.");
        }
        // Files receives SevenZipRawStreams.Empty when no streams record was read, and checks the
        // member counts against its folders.
        var files = Files(ref reader, streams, budget, ct);
        reader.Require(0);
        reader.End();
        return (streams, files, emptyBlock);
    }

    /// <summary>
    /// Reads the packed-stream extents, then the folders with their unpacked sizes and CRCs, then
    /// the optional substream record, in that fixed order; a zero tag first yields an empty result.
    /// </summary>
    internal static SevenZipRawStreams Streams(ref SevenZipStrictHeaderReader reader, ArchiveWriteBudget budget,
        CancellationToken ct)
    {
        var tag = reader.Tag();
        if (tag == 0x00)
        {
            return SevenZipRawStreams.Empty;
        }
        if (tag != 0x06)
        {
            throw Invalid("The 7z streams are missing their packed extents.");
        }
        var packStart = reader.Size();
        var packCount = reader.Count(MaximumPackedStreams);
        // Metadata is charged at 64 bytes per declared pack stream before the size array is
        // allocated; checked makes an overflowing product throw OverflowException.
        budget.AddMetadata(0, checked(64L * packCount));
        reader.Require(9);
        var sizes = new long[packCount];
        for (var i = 0; i < packCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            sizes[i] = reader.Size();
        }
        // Each pack CRC stays null unless a 0x0A digest record follows; any tag other than the
        // closing zero is refused, so a repeated record cannot slip through.
        var packedCrc = new uint?[packCount];
        tag = reader.Tag();
        if (tag == 0x0A)
        {
            packedCrc = Digests(ref reader, packCount);
            tag = reader.Tag();
        }
        if (tag != 0x00)
        {
            throw Unsupported("Unknown or repeated 7z packed-stream properties cannot be preserved.");
        }
        var packs = new SevenZipRawPack[packCount];
        var offset = packStart;
        // Positions accumulate in declaration order from packStart and are shifted by 32; for
        // example, packStart 0 with sizes 10 and 20 gives positions 32 and 42.
        for (var i = 0; i < packCount; i++)
        {
            // The subtraction form tests offset plus size against the cap without overflowing
            // long.
            if (offset > 85_899_345_888 || sizes[i] > 85_899_345_888 - offset)
            {
                throw Limit();
            }
            packs[i] = new(32 + offset, sizes[i], packedCrc[i]);
            offset += sizes[i];
        }

        reader.Require(7);
        reader.Require(11);
        var folderCount = reader.Count(100_000);
        budget.AddMetadata(0, checked(folderCount * 256L));
        if (reader.Byte() != 0)
        {
            throw Unsupported("External 7z folder descriptions cannot be preserved.");
        }
        var folders = new SevenZipRawFolder[folderCount];
        var usedPacks = 0;
        // Folders claim pack streams consecutively: each is given its first pack index
        // (usedPacks), the running total may never pass packCount and must equal it at the end, so
        // each pack stream belongs to exactly one folder.
        for (var i = 0; i < folderCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            folders[i] = Folder(ref reader, budget, usedPacks);
            // Compared as packCount minus usedPacks so that the addition cannot overflow.
            if (folders[i].PackedInputs.Count > packCount - usedPacks)
            {
                throw Invalid("The 7z folders consume more packed streams than declared.");
            }
            usedPacks += folders[i].PackedInputs.Count;
        }
        if (usedPacks != packCount)
        {
            throw Invalid("The 7z packed streams are not all owned by folders.");
        }

        reader.Require(12);
        for (var i = 0; i < folderCount; i++)
        {
            // One unpacked size is read per coder output; ValidateCoder allows only one output per
            // coder, so this equals the coder count.
            var outputs = folders[i].Coders.Sum(coder => coder.Outputs);
            var unpacked = new long[outputs];
            for (var output = 0; output < outputs; output++)
            {
                unpacked[output] = reader.Size();
            }
            // Folder leaves UnpackedSizes empty and Crc32 null; both are filled in here through
            // record copies.
            folders[i] = folders[i] with { UnpackedSizes = unpacked };
        }
        tag = reader.Tag();
        if (tag == 0x0A)
        {
            var crc = Digests(ref reader, folderCount);
            for (var i = 0; i < folderCount; i++)
            {
                folders[i] = folders[i] with { Crc32 = crc[i] };
            }
            tag = reader.Tag();
        }
        if (tag != 0x00)
        {
            throw Unsupported("Unknown or repeated 7z unpack properties cannot be preserved.");
        }

        tag = reader.Tag();
        var substreams = tag == 0x08;
        var hasLayoutProperty = false;
        var hasSizeProperty = false;
        var hasDigestProperty = false;
        // memberCrc starts as each folder's own CRC and may be completed below from the substream
        // digests.
        var memberCrc = folders.Select(folder => folder.Crc32).ToArray();
        if (substreams)
        {
            tag = reader.Tag();
            if (tag == 0x0D)
            {
                hasLayoutProperty = true;
                for (var i = 0; i < folderCount; i++)
                {
                    // Each folder must hold exactly one substream, which is what lets Files pair
                    // one non-empty member with one folder.
                    if (reader.Number() != 1)
                    {
                        throw Unsupported("Solid or unused 7z compression folders need a separately qualified write profile.");
                    }
                }
                tag = reader.Tag();
            }
            if (tag == 0x09)
            {
                hasSizeProperty = true;
                tag = reader.Tag();
            }
            if (tag == 0x0A)
            {
                hasDigestProperty = true;
                // Substream digests are listed only for folders without a folder-level CRC, so
                // their count is those folders and the values go to them in folder order; for
                // example, CRCs [x, null, null] read two digests into slots 1 and 2.
                var digests = Digests(ref reader, folders.Count(folder => folder.Crc32 == null));
                var digestIndex = 0;
                for (var i = 0; i < folders.Length; i++)
                {
                    if (folders[i].Crc32 == null)
                    {
                        memberCrc[i] = digests[digestIndex++];
                    }
                }
                tag = reader.Tag();
            }
            if (tag != 0x00)
            {
                throw Unsupported("Unknown or repeated 7z substream properties cannot be preserved.");
            }
            tag = reader.Tag();
        }
        if (tag != 0x00)
        {
            throw Unsupported("Unknown or repeated 7z stream records cannot be preserved.");
        }
        return new(packs, folders, memberCrc, substreams, hasLayoutProperty, hasSizeProperty, hasDigestProperty);
    }

    /// <summary>
    /// Reads one folder's coders, bindings and packed inputs, then checks that the graph is acyclic
    /// and fully connected by walking from the single unbound output.
    /// </summary>
    private static SevenZipRawFolder Folder(ref SevenZipStrictHeaderReader reader, ArchiveWriteBudget budget, int firstPack)
    {
        var coderCount = reader.Count(MaximumCoders);
        if (coderCount == 0)
        {
            throw Invalid("A 7z compression folder has no coders.");
        }
        budget.AddMetadata(0, checked(coderCount * 512L));
        var coders = new SevenZipCoder[coderCount];
        var totalInputs = 0;
        var totalOutputs = 0;
        for (var i = 0; i < coderCount; i++)
        {
            var flags = reader.Byte();
            // The low nibble gives the method id's byte length, bit 0x10 adds explicit stream
            // counts, and bit 0x20 adds a property blob; the two top bits are refused.
            var methodSize = flags & 0x0F;
            if ((flags & 0xC0) != 0)
            {
                throw Unsupported("Alternative or reserved 7z coder flags cannot be preserved.");
            }
            if (methodSize is < 1 or > 8)
            {
                throw Unsupported("This 7z coder identifier width is not understood.");
            }
            var method = reader.Bytes(methodSize).ToArray();
            var inputs = (flags & 0x10) == 0 ? 1 : reader.Count(128);
            var outputs = (flags & 0x10) == 0 ? 1 : reader.Count(MaximumCoders);
            if (inputs == 0 || outputs == 0)
            {
                throw Invalid("A 7z coder has a zero stream count.");
            }
            var properties = (flags & 0x20) == 0 ? 0 : reader.Count(64);
            coders[i] = new(method, reader.Bytes(properties).ToArray(), inputs, outputs);
            ValidateCoder(coders[i]);
            totalInputs += inputs;
            totalOutputs += outputs;
        }
        // Every output except the folder's final one feeds a binding, and the inputs left over are
        // packed streams; for example, one coder with 1 input and 1 output gives 0 bindings and 1
        // packed input, while a four-input coder plus three single coders give 7 inputs, 4
        // outputs, 3 bindings and 4 packed inputs.
        var bindings = totalOutputs - 1;
        var packed = totalInputs - bindings;
        if (packed is < 1 or > 128)
        {
            throw Invalid("The 7z compression graph has invalid stream counts.");
        }
        var bindingList = new SevenZipBinding[bindings];
        var usedInputs = new bool[totalInputs];
        var usedOutputs = new bool[totalOutputs];
        for (var i = 0; i < bindings; i++)
        {
            var input = Index(ref reader, totalInputs);
            var output = Index(ref reader, totalOutputs);
            // Each input and each output may appear in at most one binding.
            if (usedInputs[input] || usedOutputs[output])
            {
                throw Invalid("The 7z compression graph repeats a binding.");
            }
            usedInputs[input] = usedOutputs[output] = true;
            bindingList[i] = new(input, output);
        }
        var packedInputs = new int[packed];
        if (packed == 1)
        {
            // Because totalInputs minus one distinct inputs are bound, exactly one input is
            // unbound, and it becomes the packed input without an explicit index.
            packedInputs[0] = Array.FindIndex(usedInputs, value => !value);
        }
        else
        {
            var packedUsed = new bool[totalInputs];
            for (var i = 0; i < packed; i++)
            {
                var input = Index(ref reader, totalInputs);
                // Explicit packed indices must be unbound and distinct.
                if (usedInputs[input] || packedUsed[input])
                {
                    throw Invalid("The 7z compression graph repeats or binds a packed input.");
                }
                packedUsed[input] = true;
                packedInputs[i] = input;
            }
        }
        // The unbound output becomes the root; since every coder has one output, output indices
        // coincide with coder indices, so root and binding.Output are used directly as coders.
        var root = Array.FindIndex(usedOutputs, value => !value);
        // State 0 is unvisited, 1 is on the current path and 2 is finished; any coder not at 2
        // after the walk cannot be reached from the root.
        var state = new byte[coderCount];
        Visit(root);
        if (state.Any(value => value != 2))
        {
            throw Invalid("The 7z compression graph has disconnected coders.");
        }

        void Visit(int coder)
        {
            if (state[coder] == 1)
            {
                throw Invalid("The 7z compression graph contains a cycle.");
            }
            if (state[coder] == 2)
            {
                return;
            }
            state[coder] = 1;
            // Inputs are numbered consecutively across coders, so a coder's first input index is
            // the sum of the earlier coders' input counts.
            var firstInput = 0;
            for (var i = 0; i < coder; i++)
            {
                firstInput += coders[i].Inputs;
            }
            for (var input = firstInput; input < firstInput + coders[coder].Inputs; input++)
            {
                // A bound input recurses into the coder that feeds it, and an unbound input must
                // be one of the packed inputs; reaching a coder still at state 1 means a cycle.
                var binding = bindingList.FirstOrDefault(value => value.Input == input);
                if (binding != null)
                {
                    Visit(binding.Output);
                }
                else if (!packedInputs.Contains(input))
                {
                    throw Invalid("A 7z coder input has no source.");
                }
            }
            state[coder] = 2;
        }

        // Unpacked sizes and CRC start empty and null for Streams to fill, and firstPack records
        // where this folder's packed streams begin.
        return new(coders, bindingList, packedInputs, [], root, null, firstPack);
    }

    /// <summary>
    /// Reads file-property records until a zero type, then builds one member per entry, pairing
    /// non-empty members with folders in order.
    /// </summary>
    private static SevenZipRawFiles Files(ref SevenZipStrictHeaderReader reader, SevenZipRawStreams streams,
        ArchiveWriteBudget budget, CancellationToken ct)
    {
        var memberCount = reader.Count(100_000);
        budget.AddMetadata(0, checked(memberCount * 256L));
        var empty = new bool[memberCount];
        bool[]? emptyFile = null;
        string[]? names = null;
        var ctimes = new ulong?[memberCount];
        var atimes = new ulong?[memberCount];
        var mtimes = new ulong?[memberCount];
        var attributes = new uint?[memberCount];
        // seen holds one bit per property type (1 << type) to reject repeats, and it is returned
        // with the members; type 0x0E maps to bit 0x4000.
        uint seen = 0;
        long padding = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var type = reader.Tag();
            if (type == 0)
            {
                break;
            }
            // Only types 0x0E through 0x19 are allowed, minus 0x16 to 0x18; the largest shift, 25,
            // fits in the 32-bit mask.
            if (type is > 0x19 or < 0x0E or (>= 0x16 and <= 0x18))
            {
                throw Unsupported("A 7z file property needs a preservation implementation.");
            }
            var flag = 1u << type;
            if ((seen & flag) != 0)
            {
                throw Invalid("The 7z file information repeats a property.");
            }
            seen |= flag;
            var size = reader.Size();
            if (size > reader.Remaining)
            {
                throw Invalid("A 7z file property exceeds its containing header.");
            }
            // Each property body becomes its own reader, so a case cannot read past its declared
            // size.
            var property = new SevenZipStrictHeaderReader(reader.Bytes((int)size));
            switch (type)
            {
                case 0x0E:
                    // empty stays all false unless this record is present.
                    empty = property.Bits(memberCount, false);
                    break;
                case 0x0F:
                    // The empty-file and anti vectors have one bit per empty-stream member, so the
                    // empty-stream record must come first to fix their length.
                    if ((seen & 0x4000) == 0)
                    {
                        throw Invalid("The 7z empty-file vector precedes empty-stream information.");
                    }
                    emptyFile = property.Bits(empty.Count(value => value), false);
                    break;
                case 0x10:
                    if ((seen & 0x4000) == 0)
                    {
                        throw Invalid("The 7z anti-item vector precedes empty-stream information.");
                    }
                    var flags = property.Bits(empty.Count(value => value), false);
                    if (flags.Any(value => value))
                    {
                        throw Unsupported("7z anti-items cannot be preserved by this profile.");
                    }
                    break;
                case 0x11:
                    if (property.Byte() != 0)
                    {
                        throw Unsupported("External 7z names cannot be preserved.");
                    }
                    // Names takes the sub-reader by ref and leaves it just after the last
                    // terminator.
                    names = Names(ref property, memberCount, budget);
                    break;
                case 0x12:
                    Times(ref property, ctimes);
                    break;
                case 0x13:
                    Times(ref property, atimes);
                    break;
                case 0x14:
                    Times(ref property, mtimes);
                    break;
                case 0x15:
                    var defined = property.Bits(memberCount, true);
                    if (property.Byte() != 0)
                    {
                        throw Unsupported("External 7z attributes cannot be preserved.");
                    }
                    for (var i = 0; i < memberCount; i++)
                    {
                        if (defined[i])
                        {
                            attributes[i] = property.UInt32();
                        }
                    }
                    break;
                case 0x19:
                    // padding keeps the declared size of this property, and every byte inside it
                    // must be zero.
                    padding = size;
                    while (property.Remaining != 0)
                    {
                        if (property.Byte() != 0)
                        {
                            throw Unsupported("Nonzero 7z padding requires a preservation implementation.");
                        }
                    }
                    break;
                default:
                    throw Unsupported("This 7z file property is not understood.");
            }
            property.End();
        }
        if (names == null && memberCount != 0)
        {
            throw Unsupported("A nameless 7z file catalog cannot be rewritten by this profile.");
        }
        // Each non-empty member needs its own folder, one to one, which matches the
        // single-substream rule in Streams.
        if (memberCount - empty.Count(value => value) != streams.Folders.Count)
        {
            throw Invalid("The 7z member streams and compression folders disagree.");
        }
        var members = new SevenZipRawMember[memberCount];
        var ordinals = new Dictionary<(string Name, ArchiveMemberType Type), int>();
        var folder = 0;
        var fileIndex = 0;
        for (var i = 0; i < memberCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            budget.AddMember();
            // fileIndex counts the empty-stream members seen so far and indexes emptyFile, and
            // empty-stream members not flagged there become directories; for example, empty
            // [F,T,T] with emptyFile [T,F] gives a file in folder 0, an empty file and a
            // directory.
            var isFile = !empty[i] || emptyFile != null && emptyFile[fileIndex];
            if (empty[i])
            {
                fileIndex++;
            }
            var type = isFile ? ArchiveMemberType.RegularFile : ArchiveMemberType.Directory;
            // names is non-null here, because a member list without a name record was rejected
            // above.
            var name = names![i];
            try
            {
                ArchiveWritePolicy.ValidateName(name, type);
            }
            catch (ArchiveWriteException exception)
            {
                // Any name-policy failure is rethrown as an unsupported profile, keeping the
                // original exception as the inner one.
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedProfile, "The 7z member name is not supported for writing.", exception);
            }
            if (isFile && name.EndsWith('/'))
            {
                throw Invalid("A 7z regular file has a directory name.");
            }
            ValidateAttributes(attributes[i], type);
            int? folderIndex = empty[i] ? null : folder++;
            var length = folderIndex.HasValue ? streams.Folders[folderIndex.Value].Length : 0;
            if (length > 8_589_934_592)
            {
                throw Limit();
            }
            budget.AddLogicalBytes(length);
            var key = (name, type);
            // The ordinal counts earlier members with the same name and kind, so the first is 0
            // and duplicates get 1, 2 and so on.
            var ordinal = ordinals.GetValueOrDefault(key);
            ordinals[key] = ordinal + 1;
            members[i] = new(name, type, ordinal, folderIndex, length, folderIndex.HasValue ? streams.MemberCrc32[folderIndex.Value] : null,
                attributes[i], ctimes[i], atimes[i], mtimes[i]);
        }
        return new(members, seen, padding);
    }

    /// <summary>
    /// Decodes count zero-terminated UTF-16LE names in sequence from the property body.
    /// </summary>
    private static string[] Names(ref SevenZipStrictHeaderReader property, int count, ArchiveWriteBudget budget)
    {
        var names = new string[count];
        for (var i = 0; i < count; i++)
        {
            var remaining = property.Bytes(property.Remaining);
            var end = 0;
            // Scans code-unit pairs at even offsets for two zero bytes, and end becomes the name's
            // byte length; for example, bytes 61 00 00 00 stop at end 2, giving the one-character
            // name "a".
            while (end + 1 < remaining.Length && (remaining[end] != 0 || remaining[end + 1] != 0))
            {
                end += 2;
            }
            if (end + 1 >= remaining.Length)
            {
                throw Invalid("A 7z name is unterminated or has an odd UTF-16 extent.");
            }
            // Names longer than 32,000 characters hit the resource limit before they are decoded.
            if (end / 2 > 32_000)
            {
                throw Limit();
            }
            budget.AddNameChars(end / 2);
            budget.AddMetadata(0, checked(end * 2L + 256));
            try
            {
                names[i] = Utf16.GetString(remaining[..end]);
            }
            catch (DecoderFallbackException exception)
            {
                throw new ArchiveWriteException(ArchiveWriteReason.InvalidArchive, "The 7z name contains invalid UTF-16.", exception);
            }
            // Reassigning the ref reader to the bytes after the terminator also advances the
            // caller's reader.
            property = new(remaining[(end + 2)..]);
        }
        return names;
    }

    /// <summary>
    /// Fills the array with one 64-bit value for each member marked defined, in order, and leaves
    /// the others null; external timestamps are refused.
    /// </summary>
    private static void Times(ref SevenZipStrictHeaderReader reader, ulong?[] times)
    {
        var defined = reader.Bits(times.Length, true);
        if (reader.Byte() != 0)
        {
            throw Unsupported("External 7z timestamps cannot be preserved.");
        }
        for (var i = 0; i < times.Length; i++)
        {
            if (defined[i])
            {
                times[i] = reader.UInt64();
            }
        }
    }

    /// <summary>
    /// Returns one 32-bit value for each entry marked defined, in order, and null for the rest.
    /// </summary>
    private static uint?[] Digests(ref SevenZipStrictHeaderReader reader, int count)
    {
        var defined = reader.Bits(count, true);
        var values = new uint?[count];
        for (var i = 0; i < count; i++)
        {
            if (defined[i])
            {
                values[i] = reader.UInt32();
            }
        }
        return values;
    }

    private static int Index(ref SevenZipStrictHeaderReader reader, int count)
    {
        var value = reader.Number();
        // Rejecting values at or above count keeps the int cast in range.
        if (value >= (ulong)count)
        {
            throw Invalid("The 7z graph stream index is out of range.");
        }
        return (int)value;
    }

    /// <summary>
    /// Folds the method id bytes big-endian; for example, bytes 03 01 01 give 0x030101, and the
    /// eight-byte maximum set in Folder fits in a ulong.
    /// </summary>
    internal static ulong Method(SevenZipCoder coder)
    {
        ulong value = 0;
        foreach (var element in coder.MethodId)
        {
            value = (value << 8) | element;
        }
        return value;
    }

    private static void ValidateCoder(SevenZipCoder coder)
    {
        var method = Method(coder);
        var properties = coder.Properties.Length;
        // Every coder must have exactly one output; method 0x0303011B needs exactly four inputs
        // and all other methods one.
        if (coder.Outputs != 1 || coder.Inputs != (method == 0x0303011B ? 4 : 1))
        {
            throw Unsupported("This 7z coder stream shape is not supported.");
        }
        // Each accepted method has a fixed property length or range, and any unlisted method is
        // refused.
        var allowed = method switch
        {
            0 or 0x020302 or 0x020304 or 0x040108 or 0x040202 or 0x0303011B => properties == 0,
            3 or 0x21 => properties == 1,
            0x0A or 0x0B => properties == 0 || properties == 4,
            0x06F10701 => properties is >= 1 and <= 34,
            0x030101 or 0x030401 or 0x04F71101 => properties == 5,
            0x03030103 or 0x03030205 or 0x03030401 or 0x03030501 or 0x03030701 or 0x03030805 => properties == 0,
            _ => false
        };
        if (!allowed)
        {
            throw Unsupported("The 7z coder or its property width needs a separately qualified implementation.");
        }
    }

    private static void ValidateAttributes(uint? attributes, ArchiveMemberType type)
    {
        if (attributes is not { } value)
        {
            return;
        }
        // The 0x10 bit must be set exactly when the member is a directory.
        if (((value & 0x10) != 0) != (type == ArchiveMemberType.Directory))
        {
            throw Invalid("The 7z directory attribute and member kind disagree.");
        }
        if ((value & 0x400) != 0)
        {
            throw Unsupported("7z reparse-point entries require a link preservation implementation.");
        }
        // When bit 0x8000 is set, the upper 16 bits carry a mode whose file-type field must be
        // zero or match the member kind: 0x4000 for directories and 0x8000 for files.
        if ((value & 0x8000) != 0)
        {
            var mode = (value >> 16) & 0xF000;
            if (mode != 0 && mode != (type == ArchiveMemberType.Directory ? 0x4000 : 0x8000))
            {
                throw Unsupported("7z links or special native modes cannot be preserved by this profile.");
            }
        }
    }
    /// <summary>
    /// These helpers only build the exceptions; callers throw them, as in throw Invalid(...).
    /// </summary>
    private static ArchiveWriteException Invalid(string message) => new(ArchiveWriteReason.InvalidArchive, message);
    private static ArchiveWriteException Unsupported(string message) => new(ArchiveWriteReason.UnsupportedProfile, message);
    private static ArchiveWriteException Limit() => new(ArchiveWriteReason.ResourceLimit, "The 7z catalog exceeds the strict write profile's resource limits.");
}
