/*
 * Catalogs a single-disk ZIP for rewriting, and accepts only the layouts and fields a writer can
 * reproduce exactly. Read first hashes the whole file to get its revision. It then scans back from
 * the end to find the end record, follows the ZIP64 records when any field is saturated, and loads
 * the central directory in one piece. Each entry is parsed and checked against its local header
 * and extra fields, and its data is decoded through Section and Content to confirm the length and
 * CRC-32 while taking its SHA-256. Manifest turns the finished catalog into a write manifest
 * without reading the source again.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>
/// Reads a single-disk ZIP strictly for rewriting: the end record (ZIP64 where its fields say so)
/// ends the file, the central directory lies right before it, each entry is stored or deflated
/// and not encrypted, its name is ASCII or marked UTF-8, its extra fields are ones the writer
/// keeps (ZIP64, extended time, NTFS times, Unix owner), its local header agrees with the central
/// one, and its content decodes to the recorded length and CRC-32. Each member gets the SHA-256
/// of its content and its exact metadata.
/// </summary>
internal static class StrictZipCatalog
{
    private const uint LocalSignature = 0x04034B50, CentralSignature = 0x02014B50, EndSignature = 0x06054B50;
    private const uint Zip64EndSignature = 0x06064B50, Zip64LocatorSignature = 0x07064B50;
    /// <summary>
    /// Throws on invalid bytes instead of substituting them, and writes no byte order mark.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    internal static ZipWriteCatalog Read(Stream source, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        ct.ThrowIfCancellationRequested();
        if (!source.CanRead || !source.CanSeek) throw Invalid("The ZIP source must be readable from its start.");
        long length = source.Length;
        // The whole-file digest, taken before any record is parsed, becomes the catalog's
        // revision.
        string revision = StrictSevenZipFraming.WholeHash(source, length, ct);

        // The end record and its comment end the file exactly.
        int tail = (int)Math.Min(length, 22 + ushort.MaxValue);
        // The tail is the last 65,557 bytes, or the whole file if it is smaller: that is the
        // 22-byte end record plus the longest possible comment.
        var end = new byte[tail];
        source.Position = length - tail;
        source.ReadExactly(end);
        int at = -1;
        // The scan runs from the last place an end record could start back toward the start of the
        // tail. A signature is accepted only when its comment length makes the record end exactly
        // at the end of the file; for example, a 5-byte comment means the record starts 27 bytes
        // before the end.
        for (int i = tail - 22; i >= 0; i--)
            if (BinaryPrimitives.ReadUInt32LittleEndian(end.AsSpan(i)) == EndSignature
                && i + 22 + BinaryPrimitives.ReadUInt16LittleEndian(end.AsSpan(i + 20)) == tail)
            {
                at = i;
                break;
            }
        if (at < 0) throw Invalid("The file has no ZIP end record at its end.");
        // endOffset is the record's absolute position: the file length, minus the tail length,
        // plus the record's offset within the tail.
        long endOffset = length - tail + at;
        var record = end.AsSpan(at, 22);
        ushort disk = BinaryPrimitives.ReadUInt16LittleEndian(record[4..]);
        ushort centralDisk = BinaryPrimitives.ReadUInt16LittleEndian(record[6..]);
        long entriesHere = BinaryPrimitives.ReadUInt16LittleEndian(record[8..]);
        long entries = BinaryPrimitives.ReadUInt16LittleEndian(record[10..]);
        long centralSize = BinaryPrimitives.ReadUInt32LittleEndian(record[12..]);
        long centralOffset = BinaryPrimitives.ReadUInt32LittleEndian(record[16..]);
        var comment = end.AsSpan(at + 22).ToArray();
        long centralEnd = endOffset;
        // Any field that holds its all-ones value means the real values live in the ZIP64 end
        // record.
        if (entries == 0xFFFF || entriesHere == 0xFFFF || centralSize == 0xFFFFFFFF || centralOffset == 0xFFFFFFFF)
        {
            // There must be room for a 20-byte locator and a 56-byte ZIP64 end record immediately
            // before the end record.
            if (endOffset < 20 + 56) throw Invalid("The ZIP64 end records are missing.");
            var locator = Bytes(source, endOffset - 20, 20);
            if (BinaryPrimitives.ReadUInt32LittleEndian(locator) != Zip64LocatorSignature
                || BinaryPrimitives.ReadUInt32LittleEndian(locator.AsSpan(4)) != 0
                || BinaryPrimitives.ReadUInt32LittleEndian(locator.AsSpan(16)) != 1)
                throw Invalid("The ZIP64 end locator is damaged or names another disk.");
            long zip64Offset = checked((long)BinaryPrimitives.ReadUInt64LittleEndian(locator.AsSpan(8)));
            // The ZIP64 end record must sit directly before the locator, so it cannot carry
            // extensible data between itself and the locator.
            if (zip64Offset != endOffset - 20 - 56) throw Unsupported("The ZIP64 end record carries data the rewrite cannot keep.");
            var zip64 = Bytes(source, zip64Offset, 56);
            if (BinaryPrimitives.ReadUInt32LittleEndian(zip64) != Zip64EndSignature
                || BinaryPrimitives.ReadUInt64LittleEndian(zip64.AsSpan(4)) != 44)
                throw Invalid("The ZIP64 end record is damaged.");
            // checked narrows the 32-bit disk numbers to ushort and throws on larger values. The
            // 64-bit counts and offsets likewise throw if they do not fit in a long.
            disk = checked((ushort)BinaryPrimitives.ReadUInt32LittleEndian(zip64.AsSpan(16)));
            centralDisk = checked((ushort)BinaryPrimitives.ReadUInt32LittleEndian(zip64.AsSpan(20)));
            entriesHere = checked((long)BinaryPrimitives.ReadUInt64LittleEndian(zip64.AsSpan(24)));
            entries = checked((long)BinaryPrimitives.ReadUInt64LittleEndian(zip64.AsSpan(32)));
            centralSize = checked((long)BinaryPrimitives.ReadUInt64LittleEndian(zip64.AsSpan(40)));
            centralOffset = checked((long)BinaryPrimitives.ReadUInt64LittleEndian(zip64.AsSpan(48)));
            // With ZIP64, the central directory must end where the ZIP64 end record begins, not at
            // the classic end record.
            centralEnd = zip64Offset;
        }
        // Every entry must be on this one disk, so the count on this disk must equal the total
        // count.
        if (disk != 0 || centralDisk != 0 || entriesHere != entries)
            throw Unsupported("A ZIP split over several disks cannot be rewritten.");
        if (entries > ArchiveWritePolicy.MaxMembers) throw new ArchiveWriteException(ArchiveWriteReason.BudgetExceeded, "The ZIP has too many members.");
        // The directory must fill the gap up to centralEnd exactly, leaving no bytes between it
        // and the end records.
        if (centralOffset < 0 || centralSize < 0 || centralOffset + centralSize != centralEnd)
            throw Invalid("The ZIP central directory does not end where its end record begins.");

        // checked makes a directory larger than int.MaxValue bytes throw instead of being
        // truncated.
        var central = Bytes(source, centralOffset, checked((int)centralSize));
        var members = new List<ZipWriteMember>((int)entries);
        // Counts earlier entries that share both a name and a kind, so duplicates are told apart
        // by their occurrence: the first "a.txt" gets 0 and the second gets 1.
        var occurrences = new Dictionary<(string, ArchiveMemberType), int>();
        int position = 0;
        for (long index = 0; index < entries; index++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = central.AsSpan(position);
            // 46 bytes is the fixed part of a central entry; the name, the extra field and the
            // comment follow it.
            if (entry.Length < 46 || BinaryPrimitives.ReadUInt32LittleEndian(entry) != CentralSignature)
                throw Invalid("A ZIP central directory entry is damaged.");
            ushort madeBy = BinaryPrimitives.ReadUInt16LittleEndian(entry[4..]);
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(entry[8..]);
            ushort method = BinaryPrimitives.ReadUInt16LittleEndian(entry[10..]);
            ushort dosTime = BinaryPrimitives.ReadUInt16LittleEndian(entry[12..]);
            ushort dosDate = BinaryPrimitives.ReadUInt16LittleEndian(entry[14..]);
            uint crc = BinaryPrimitives.ReadUInt32LittleEndian(entry[16..]);
            long compressed = BinaryPrimitives.ReadUInt32LittleEndian(entry[20..]);
            long uncompressed = BinaryPrimitives.ReadUInt32LittleEndian(entry[24..]);
            int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(entry[28..]);
            int extraLength = BinaryPrimitives.ReadUInt16LittleEndian(entry[30..]);
            int commentLength = BinaryPrimitives.ReadUInt16LittleEndian(entry[32..]);
            ushort startDisk = BinaryPrimitives.ReadUInt16LittleEndian(entry[34..]);
            ushort internalAttributes = BinaryPrimitives.ReadUInt16LittleEndian(entry[36..]);
            uint externalAttributes = BinaryPrimitives.ReadUInt32LittleEndian(entry[38..]);
            long localOffset = BinaryPrimitives.ReadUInt32LittleEndian(entry[42..]);
            // size is the length of the whole entry. position advances by it, and the check after
            // the loop requires the last entry to end exactly at the end of the directory.
            int size = 46 + nameLength + extraLength + commentLength;
            if (entry.Length < size) throw Invalid("A ZIP central directory entry runs past the directory.");
            var nameBytes = entry.Slice(46, nameLength).ToArray();
            var centralExtra = entry.Slice(46 + nameLength, extraLength);
            var entryComment = entry.Slice(46 + nameLength + extraLength, commentLength);
            position += size;

            // Bit 0 marks encryption and bit 6 marks strong encryption; either one refuses the
            // entry.
            if ((flags & 0x0001) != 0 || (flags & 0x0040) != 0)
                throw Unsupported("An encrypted ZIP member cannot be rewritten.");
            // Only bits 1, 2, 3 and 11 may be set: the deflate option bits, the data-descriptor
            // bit and the UTF-8 name bit.
            if ((flags & ~0x080E) != 0) throw Unsupported("A ZIP member uses general-purpose flags the rewrite cannot keep.");
            if (method is not (0 or 8)) throw Unsupported("A ZIP member uses a compression method other than stored or deflate.");
            // A start disk of 0 or of the all-ones value is accepted; any other disk number is
            // refused.
            if (startDisk != 0 && startDisk != 0xFFFF) throw Unsupported("A ZIP split over several disks cannot be rewritten.");
            string name = Name(nameBytes, flags);
            // A trailing slash makes an entry a folder; every other entry is a file.
            var type = name.EndsWith('/') ? ArchiveMemberType.Directory : ArchiveMemberType.File;

            // Central extras: ZIP64 values stand in for the fields that hold all ones, in order.
            var centralFields = Extras(centralExtra, central: true);
            if (centralFields.Zip64 is { } values)
            {
                // Values are taken in a fixed order (uncompressed size, compressed size, local
                // offset) and only for fields that hold all ones. For example, if only the offset
                // is saturated, the ZIP64 field must hold exactly one value, and that value
                // becomes the offset.
                int next = 0;
                if (uncompressed == 0xFFFFFFFF) uncompressed = Take(values, ref next);
                if (compressed == 0xFFFFFFFF) compressed = Take(values, ref next);
                if (localOffset == 0xFFFFFFFF) localOffset = Take(values, ref next);
                // Leftover values mean the ZIP64 field does not match its entry, so the entry is
                // refused.
                if (next != values.Length) throw Invalid("A ZIP64 extra field holds values its entry does not use.");
            }

            // The local header must name the same entry, stored the same way.
            var local = Bytes(source, localOffset, 30);
            // The local header must repeat the central entry's flags and method exactly.
            if (BinaryPrimitives.ReadUInt32LittleEndian(local) != LocalSignature
                || BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(6)) != flags
                || BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(8)) != method)
                throw Invalid("A ZIP local header disagrees with its central entry.");
            int localNameLength = BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(26));
            int localExtraLength = BinaryPrimitives.ReadUInt16LittleEndian(local.AsSpan(28));
            var localTail = Bytes(source, localOffset + 30, localNameLength + localExtraLength);
            if (!localTail.AsSpan(0, localNameLength).SequenceEqual(nameBytes))
                throw Invalid("A ZIP local header names another member.");
            var localFields = Extras(localTail.AsSpan(localNameLength), central: false);
            // Without a data descriptor (bit 3), the local CRC and sizes must equal the central
            // ones. With a data descriptor they are not compared here.
            if ((flags & 0x0008) == 0)
            {
                long localCompressed = BinaryPrimitives.ReadUInt32LittleEndian(local.AsSpan(18));
                long localUncompressed = BinaryPrimitives.ReadUInt32LittleEndian(local.AsSpan(22));
                // The local ZIP64 sizes are used only when both local size fields are saturated,
                // taking the uncompressed size first and the compressed size second.
                if (localFields.Zip64 is { Length: >= 2 } sizes && localUncompressed == 0xFFFFFFFF && localCompressed == 0xFFFFFFFF)
                    (localUncompressed, localCompressed) = (checked((long)sizes[0]), checked((long)sizes[1]));
                if (BinaryPrimitives.ReadUInt32LittleEndian(local.AsSpan(14)) != crc
                    || localCompressed != compressed || localUncompressed != uncompressed)
                    throw Invalid("A ZIP local header disagrees with its central entry.");
            }
            // The time flags need to agree only when both headers carry an extended-time field; an
            // entry where one side lacks it is accepted.
            if (centralFields.TimeFlags != localFields.TimeFlags && centralFields.TimeFlags != 0 && localFields.TimeFlags != 0)
                throw Invalid("A ZIP member's time fields disagree between its headers.");
            // The data starts right after the local header's 30 fixed bytes, its name and its
            // extra field.
            long dataOffset = localOffset + 30 + localNameLength + localExtraLength;
            // A member's data may not reach into the central directory.
            if (dataOffset + compressed > centralOffset) throw Invalid("A ZIP member's data runs into the central directory.");
            if (type == ArchiveMemberType.Directory && uncompressed != 0)
                throw Unsupported("A ZIP folder entry carries content.");

            // The local extended-time values are preferred when present, because the central field
            // keeps only the modification time. Access time, creation time and owner come from the
            // local header alone.
            var metadata = new ArchiveZipMetadata(madeBy, internalAttributes, externalAttributes, dosTime, dosDate,
                localFields.TimeFlags != 0 ? localFields.TimeFlags : centralFields.TimeFlags,
                localFields.TimeFlags != 0 ? localFields.Modified : centralFields.Modified,
                localFields.Accessed, localFields.Created,
                localFields.Ntfs ?? centralFields.Ntfs, localFields.Owner,
                Name(entryComment.ToArray(), flags));
            // The external attributes must fit the entry's kind, as
            // ArchiveZipMetadata.AttributesFit judges it.
            if (!ArchiveZipMetadata.AttributesFit(externalAttributes, type))
                throw Unsupported("A ZIP member's attributes disagree with its kind.");
            // Content decodes the whole member at this point, so a damaged member makes the
            // catalog fail.
            var sha256 = Content(source, dataOffset, compressed, uncompressed, method, crc, ct);
            int occurrence = occurrences.GetValueOrDefault((name, type));
            occurrences[(name, type)] = occurrence + 1;
            // The name is validated only after the member's data has been decoded.
            ArchiveWritePolicy.ValidateName(name, type);
            members.Add(new ZipWriteMember(name, type, occurrence, uncompressed, sha256, metadata.Encode(), method, flags, crc,
                compressed, dataOffset));
        }
        // Any bytes left in the directory after the last counted entry are refused.
        if (position != central.Length) throw Invalid("The ZIP central directory holds bytes past its entries.");
        return new ZipWriteCatalog(revision, length, comment, members.AsReadOnly());
    }

    /// <summary>The manifest of a cataloged ZIP: each member with its exact metadata, and the archive comment.</summary>
    internal static ArchiveWriteManifest Manifest(ArchiveWriteProfile profile, ZipWriteCatalog zip, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(zip);
        ArchiveZipFeatures.Level(profile);
        var members = new List<ArchiveManifestMember>(zip.Members.Count);
        // Only cataloged values are copied; the source is not read again.
        foreach (var member in zip.Members)
        {
            ct.ThrowIfCancellationRequested();
            members.Add(new ArchiveManifestMember(member.Name, member.Type, member.Occurrence, member.Length, member.Sha256,
                member.Metadata));
        }
        return new ArchiveWriteManifest(profile, members, ArchiveZipFeatures.Create(zip.Comment));
    }

    /// <summary>A name (or comment) as ASCII, or as UTF-8 when the entry is marked so.</summary>
    private static string Name(byte[] bytes, ushort flags)
    {
        // Bit 11 marks the text as UTF-8; without it, only 7-bit ASCII is accepted.
        if ((flags & 0x0800) != 0)
        {
            try { return StrictUtf8.GetString(bytes); }
            catch (DecoderFallbackException) { throw Unsupported("A ZIP name marked UTF-8 is not valid UTF-8."); }
        }
        foreach (var b in bytes)
            if (b >= 0x80) throw Unsupported("A ZIP name uses a legacy code page the rewrite cannot keep exactly.");
        return Encoding.ASCII.GetString(bytes);
    }

    /// <summary>
    /// next advances only when a value is taken, so Read can tell afterwards whether every value
    /// was used.
    /// </summary>
    private static long Take(ulong[] values, ref int next) =>
        next < values.Length ? checked((long)values[next++]) : throw Invalid("A ZIP64 extra field lacks a value its entry needs.");

    /// <summary>
    /// Zip64 holds the raw 64-bit values in field order. The three times are the extended-time
    /// values, and they stay zero when absent.
    /// </summary>
    private sealed record Fields(ulong[]? Zip64, byte TimeFlags, int Modified, int Accessed, int Created,
        ArchiveZipNtfsTimes? Ntfs, ArchiveZipOwner? Owner);

    /// <summary>
    /// The extra fields the writer keeps: ZIP64 (0x0001), extended time (0x5455), NTFS times
    /// (0x000A, attribute 1) and Unix owner (0x7875, version 1). Any other field is refused.
    /// </summary>
    private static Fields Extras(ReadOnlySpan<byte> extra, bool central)
    {
        ulong[]? zip64 = null;
        byte timeFlags = 0;
        int modified = 0, accessed = 0, created = 0;
        ArchiveZipNtfsTimes? ntfs = null;
        ArchiveZipOwner? owner = null;
        // Each field id may appear only once within one extra block.
        var seen = new HashSet<ushort>();
        while (!extra.IsEmpty)
        {
            if (extra.Length < 4) throw Invalid("A ZIP extra field is truncated.");
            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(extra);
            int size = BinaryPrimitives.ReadUInt16LittleEndian(extra[2..]);
            if (extra.Length < 4 + size) throw Invalid("A ZIP extra field is truncated.");
            var body = extra.Slice(4, size);
            extra = extra[(4 + size)..];
            if (!seen.Add(id)) throw Unsupported("A ZIP extra field repeats.");
            switch (id)
            {
                case 0x0001:
                    // A ZIP64 field holds whole 8-byte values and at most three of them, so only
                    // sizes 0, 8, 16 and 24 pass.
                    if (size % 8 != 0 || size > 24) throw Invalid("A ZIP64 extra field is damaged.");
                    zip64 = new ulong[size / 8];
                    for (int i = 0; i < zip64.Length; i++) zip64[i] = BinaryPrimitives.ReadUInt64LittleEndian(body[(8 * i)..]);
                    break;
                case 0x5455:
                    if (size < 1) throw Invalid("A ZIP extended-time field is damaged.");
                    timeFlags = body[0];
                    if ((timeFlags & ~7) != 0) throw Unsupported("A ZIP extended-time field carries unknown flags.");
                    // In the central directory only the modification time is stored, whatever
                    // flags are set; locally there is one 4-byte time per set flag. For example,
                    // flags 3 need size 9 locally but only 5 centrally.
                    int expected = central ? ((timeFlags & 1) != 0 ? 1 : 0) : System.Numerics.BitOperations.PopCount(timeFlags);
                    if (size != 1 + 4 * expected) throw Unsupported("A ZIP extended-time field has a length the writer would not keep.");
                    int at = 1;
                    if ((timeFlags & 1) != 0) { modified = BinaryPrimitives.ReadInt32LittleEndian(body[at..]); at += 4; }
                    if (!central && (timeFlags & 2) != 0) { accessed = BinaryPrimitives.ReadInt32LittleEndian(body[at..]); at += 4; }
                    if (!central && (timeFlags & 4) != 0) created = BinaryPrimitives.ReadInt32LittleEndian(body[at..]);
                    break;
                case 0x000A:
                    // Only the NTFS layout with a zero reserved word and one attribute (tag 1,
                    // size 24) holding three 8-byte times is accepted.
                    if (size != 32 || BinaryPrimitives.ReadUInt32LittleEndian(body) != 0
                        || BinaryPrimitives.ReadUInt16LittleEndian(body[4..]) != 1 || BinaryPrimitives.ReadUInt16LittleEndian(body[6..]) != 24)
                        throw Unsupported("A ZIP NTFS field carries data the writer would not keep.");
                    ntfs = new ArchiveZipNtfsTimes(BinaryPrimitives.ReadUInt64LittleEndian(body[8..]),
                        BinaryPrimitives.ReadUInt64LittleEndian(body[16..]), BinaryPrimitives.ReadUInt64LittleEndian(body[24..]));
                    break;
                case 0x7875:
                    // The central copy of the owner field must be empty; its data is read only
                    // from the local header.
                    if (central)
                    {
                        if (size != 0) throw Unsupported("A ZIP Unix owner field in the central directory carries data.");
                        break;
                    }
                    // The field is version 1, followed by the UID size, the UID, the GID size and
                    // the GID, and those sizes must add up to the field's length exactly.
                    if (size < 3 || body[0] != 1) throw Unsupported("A ZIP Unix owner field has an unknown version.");
                    byte uidSize = body[1];
                    if (size < 3 + uidSize) throw Invalid("A ZIP Unix owner field is truncated.");
                    byte gidSize = body[2 + uidSize];
                    if (size != 3 + uidSize + gidSize) throw Invalid("A ZIP Unix owner field is damaged.");
                    ulong uid = 0, gid = 0;
                    // The IDs are read little-endian and only their first 8 bytes count. The
                    // declared sizes are stored in ArchiveZipOwner next to the values.
                    for (int i = 0; i < uidSize && i < 8; i++) uid |= (ulong)body[2 + i] << (8 * i);
                    for (int i = 0; i < gidSize && i < 8; i++) gid |= (ulong)body[3 + uidSize + i] << (8 * i);
                    owner = new ArchiveZipOwner(uidSize, uid, gidSize, gid);
                    break;
                default:
                    // Any field outside this set makes the member unsupported.
                    throw Unsupported($"A ZIP member carries extra field 0x{id:X4}, which the rewrite cannot keep.");
            }
        }
        return new Fields(zip64, timeFlags, modified, accessed, created, ntfs, owner);
    }

    /// <summary>Decodes one member's data and returns its SHA-256; its length and CRC-32 must be the recorded ones.</summary>
    private static string Content(Stream source, long offset, long compressed, long uncompressed, ushort method, uint crc,
        CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var checksum = new ArchiveCrc32();
        long produced = 0;
        var buffer = new byte[65536];
        // Stored members are read from the section directly, and deflated ones through a
        // DeflateStream that leaves it open, so section.Remaining can still be checked after
        // inflating.
        using (var section = new Section(source, offset, compressed))
        using (Stream content = method == 8 ? new DeflateStream(section, CompressionMode.Decompress, leaveOpen: true) : section)
        {
            int read;
            while ((read = content.Read(buffer)) != 0)
            {
                ct.ThrowIfCancellationRequested();
                produced += read;
                // This is checked per chunk, so data that inflates past its recorded length stops
                // at the first chunk that crosses it.
                if (produced > uncompressed) throw Invalid("A ZIP member decodes to more than its recorded length.");
                hash.AppendData(buffer, 0, read);
                checksum.Append(buffer.AsSpan(0, read));
            }
            // After inflating, the section must have been read to its end; deflate data that stops
            // with section bytes still unread is refused.
            if (method == 8 && section.Remaining != 0) throw Invalid("A ZIP member's deflate data ends before its recorded size.");
        }
        // Length and CRC-32 are compared only after all the data has been consumed, so a member
        // that comes up short fails here.
        if (produced != uncompressed || checksum.Value != crc) throw Invalid("A ZIP member's content fails its recorded length or CRC-32.");
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    private static byte[] Bytes(Stream source, long offset, int count)
    {
        // The bounds test subtracts count from the length rather than adding it to offset, so no
        // addition can overflow.
        if (offset < 0 || count < 0 || offset > source.Length - count) throw Invalid("A ZIP record lies outside the file.");
        var result = new byte[count];
        source.Position = offset;
        source.ReadExactly(result);
        return result;
    }

    private static ArchiveWriteException Invalid(string message) => new(ArchiveWriteReason.InvalidArchive, message);

    private static ArchiveWriteException Unsupported(string message) => new(ArchiveWriteReason.UnsupportedFeature, message);

    /// <summary>A read-only window of the source, read from its own position each time.</summary>
    internal sealed class Section(Stream source, long offset, long length) : Stream
    {
        private long position;

        /// <summary>
        /// Remaining is what the window has not yet handed out; Content uses it to see whether
        /// deflate consumed every compressed byte.
        /// </summary>
        internal long Remaining => length - position;

        public override int Read(byte[] buffer, int index, int count) => Read(buffer.AsSpan(index, count));

        public override int Read(Span<byte> buffer)
        {
            int want = (int)Math.Min(buffer.Length, length - position);
            if (want <= 0) return 0;
            // The source is repositioned on every read, so the window stays correct even if the
            // source was moved since the last call.
            source.Position = offset + position;
            int read = source.Read(buffer[..want]);
            // A source that ends inside the window throws EndOfStreamException, which neither
            // Content nor Read turns into an ArchiveWriteException.
            if (read <= 0) throw new EndOfStreamException("The ZIP source ended inside a member.");
            position += read;
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
