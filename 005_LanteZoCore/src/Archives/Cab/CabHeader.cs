using System.Buffers.Binary;
using System.IO;

namespace LanteZo.Core.Archives.Cab;

/// <summary>What a cabinet says for itself (MS Cabinet File Format, § CFHEADER).</summary>
/// <remarks>
/// Numbers are <c>ushort</c>/<c>uint</c> little-endian. <see cref="CbCFHeader"/>,
/// <see cref="CbCFFolder"/> and <see cref="CbCFData"/> say how many reserve bytes each header,
/// folder record and data block carries; their presence is recorded in flag bit 2.
/// </remarks>
internal sealed record CabHeader(
    /// <summary>Reserved by the format.</summary>
    uint Reserved1,
    /// <summary>The declared cabinet size (<c>cbCabinet</c>).</summary>
    uint CbCabinet,
    /// <summary>Reserved by the format.</summary>
    uint Reserved2,
    /// <summary>Offset of the file table from the cabinet's start (<c>coffFiles</c>).</summary>
    uint CoffFiles,
    /// <summary>Reserved by the format.</summary>
    uint Reserved3,
    /// <summary>3.</summary>
    byte VersionMinor,
    /// <summary>1.</summary>
    byte VersionMajor,
    /// <summary>FLAGS: bit 0 predecessor names follow, bit 1 successor names, bit 2
    /// reserve fields present.</summary>
    ushort Flags,
    /// <summary>The set identifier (<c>setID</c>).</summary>
    ushort SetId,
    /// <summary>The cabinet's ordinal in its set (<c>iCabinet</c>).</summary>
    ushort ICabinet,
    /// <summary>cFiles as declared in the header.</summary>
    ushort DeclaredFileCount,
    /// <summary>The size of the CFHEADER reserve (<c>cbCFHeader</c>).</summary>
    ushort CbCFHeader,
    /// <summary>The size of each CFFOLDER reserve (<c>cbCFFolder</c>).</summary>
    byte CbCFFolder,
    /// <summary>The size of each CFDATA reserve (<c>cbCFData</c>).</summary>
    byte CbCFData,
    /// <summary>The CFHEADER reserve itself, empty without flag bit 2.</summary>
    ReadOnlyMemory<byte> HeaderReserve,
    /// <summary>The name of the cabinet before this one in the set, in flag bit 0.</summary>
    ReadOnlyMemory<byte>? CabinetPrev,
    /// <summary>The disk label of the cabinet before this one, in flag bit 0.</summary>
    ReadOnlyMemory<byte>? DiskPrev,
    /// <summary>The name of the cabinet after this one, in flag bit 1.</summary>
    ReadOnlyMemory<byte>? CabinetNext,
    /// <summary>The disk label of the next cabinet, in flag bit 1.</summary>
    ReadOnlyMemory<byte>? DiskNext,
    /// <summary>Offset from the cabinet's start where the header (fixed part plus everything above) ends.</summary>
    long HeaderEnd,
    /// <summary>The <c>cFolders</c> CFFOLDER records this cabinet declares, in declaration order.</summary>
    IReadOnlyList<CabFolderEntry> Folders,
    /// <summary>The CFFILE records that could be read, in stored order.</summary>
    IReadOnlyList<CabFileEntry> Files,
    /// <summary>Why the file table could not be read all the way through, <c>null</c> when
    /// it was read in full.</summary>
    string? FileTableDamage,
    /// <summary>How many bytes the folder records and the file records read occupy together.</summary>
    long TableBytes)
{
    /// <summary>How many table entries pass between cancellation checks.</summary>
    internal const int CancelEveryEntries = 1024;

    /// <summary>Offset from the cabinet's start where the folder table ends.</summary>
    internal long FolderTableEnd => HeaderEnd + Folders.Count * (8 + CbCFFolder);

    /// <summary>Offset from the cabinet's start where the file table, as read, ends.</summary>
    internal long FileTableEnd => CoffFiles + TableBytes - (FolderTableEnd - HeaderEnd);

    /// <summary>True when the bytes start with the cabinet signature and carry version 1.3.</summary>
    internal static bool LooksLikeCabinet(ReadOnlySpan<byte> head) =>
        head.Length >= 26 && head[..4].SequenceEqual("MSCF"u8) && head[24] == 3 && head[25] == 1;

    /// <summary>
    /// Reads the cabinet at <paramref name="start"/> (the signature) — its header and then
    /// its folder and file tables — never going past <paramref name="limit"/>.
    /// </summary>
    internal static CabHeader Read(ICabSource source, long start, long limit, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (start < 0 || limit < start || limit > source.Length) throw Outside();
        ct.ThrowIfCancellationRequested();

        Span<byte> head = stackalloc byte[36];
        var read = (int)Math.Min((long)head.Length, limit - start);
        if (read != 0) source.ReadExactly(start, head[..read]);
        // Tested before the cabinet signature so that this format gets its own message.
        if (read >= 4 && head[..4].SequenceEqual("ISc("u8))
            throw new InvalidDataException("This is an InstallShield cabinet, a different format from Microsoft's cabinet (CAB). LanteZo does not read it.");
        // With fewer than 4 bytes the signature is not tested, and the short-header check below
        // reports it.
        if (read >= 4 && !head[..4].SequenceEqual("MSCF"u8))
            throw new InvalidDataException(CabTexts.NotCabinet("it does not start with the cabinet signature"));
        // Reached only after the signature checks, so a short file with a wrong signature is
        // reported as not a cabinet.
        if (read != head.Length) throw ShortHeader();
        if (head[24] != 3 || head[25] != 1) throw new InvalidDataException(CabTexts.BadVersion(head[25], head[24]));

        var folderCount = U16(head[26..28]);
        var declaredFileCount = U16(head[28..30]);
        var flags = U16(head[30..32]);
        var declaredSize = U32(head[8..12]);
        var coffFiles = U32(head[16..20]);

        // position is absolute in the source, while headerEnd, coffFiles and firstData are
        // relative to start.
        var position = start + head.Length;
        ushort headerReserveLength = 0;
        byte folderReserveLength = 0, dataReserveLength = 0;
        byte[] reserve = [];
        // The reserve sizes (cbCFHeader as ushort, then cbCFFolder and cbCFData as bytes) are
        // present only under flag bit 2.
        if ((flags & 0x0004) != 0)
        {
            Span<byte> sizes = stackalloc byte[4];
            if (limit - position < sizes.Length) throw ShortHeader();
            source.ReadExactly(position, sizes);
            position += sizes.Length;
            headerReserveLength = U16(sizes[..2]);
            folderReserveLength = sizes[2];
            dataReserveLength = sizes[3];
            // The header reserve must fit before limit.
            if (headerReserveLength > limit - position) throw Outside();
            reserve = ReadBytes(source, position, headerReserveLength, ct);
            position += headerReserveLength;
        }
        byte[]? cabinetPrev = null, diskPrev = null, cabinetNext = null, diskNext = null;
        // The previous-cabinet pair comes before the next-cabinet pair. Each ReadLink moves
        // position past its terminator.
        if ((flags & 0x0001) != 0)
        {
            cabinetPrev = ReadLink(source, ref position, limit);
            diskPrev = ReadLink(source, ref position, limit);
        }
        if ((flags & 0x0002) != 0)
        {
            cabinetNext = ReadLink(source, ref position, limit);
            diskNext = ReadLink(source, ref position, limit);
        }
        var headerEnd = position - start;

        // The folder table comes straight after the header; the file table must lie after it.
        var folderRecord = 8 + folderReserveLength;
        // At most (8 + 255) × 65535 bytes, which fits in an int. For example, a 4-byte folder
        // reserve and 3 folders give 36.
        var folderTableBytes = folderRecord * folderCount;
        // All sums are in long. coffFiles must lie at or after the folder table and no further
        // than limit, which also keeps cursor within the bound below.
        if (folderTableBytes > limit - position || coffFiles < headerEnd + folderTableBytes || coffFiles > limit - start)
            throw Outside();
        var records = ReadBytes(source, position, folderTableBytes, ct);
        var folders = new CabFolderEntry[folderCount];
        // Upper bound for the file table, as an absolute position. It starts at limit and drops to
        // the first data block of any compressed folder that begins at or after coffFiles, so file
        // entries are never read from compressed data.
        var folderTableEnd = limit;
        for (var i = 0; i < folders.Length; i++)
        {
            // Also checked at i = 0, so cancellation is seen before the first entry.
            if (i % CancelEveryEntries == 0) ct.ThrowIfCancellationRequested();
            // Each record is folderRecord bytes long. Its reserve, after the first 8 bytes, is a
            // slice of records rather than a copy.
            var record = records.AsMemory(i * folderRecord, folderRecord);
            var firstData = U32(record.Span[..4]);
            var compression = U16(record.Span[4..6]);
            var entryDataCount = U16(record.Span[6..8]);
            folders[i] = new(firstData, compression, entryDataCount, record[8..]);
            // The file table ends where the earliest data of a compressed folder begins.
            if (compression != 0 && firstData >= coffFiles && firstData < folderTableEnd - start)
                folderTableEnd = start + firstData;
        }

        var tableEnd = start + coffFiles;
        var cursor = tableEnd;
        // Each file entry takes at least 18 bytes (16 fixed plus a one-byte name and its
        // terminator), so a huge declared count cannot force a large list. With 100 bytes left and
        // 50 declared, the capacity is 5. The bound is never below cursor, so this is not
        // negative.
        var files = new List<CabFileEntry>((int)Math.Min(declaredFileCount, (folderTableEnd - cursor) / 18));
        string? damage = null;
        if (declaredFileCount != 0)
        {
            var page = new CabReadBuffer(source);
            for (var i = 0; i < declaredFileCount; i++)
            {
                if (i % CancelEveryEntries == 0) ct.ThrowIfCancellationRequested();
                // An entry needs its 16 fixed bytes plus at least one name byte. A break keeps the
                // entries already read and records the reason instead of throwing.
                if (folderTableEnd - cursor <= 16) { damage = "an entry lies outside the file"; break; }
                var entry = page.At(cursor, 16, folderTableEnd);
                var uncompressedSize = U32(entry[..4]);
                var folderOffset = U32(entry[4..8]);
                var folderIndex = U16(entry[8..10]);
                var fileDate = U16(entry[10..12]);
                var fileTime = U16(entry[12..14]);
                var attributes = U16(entry[14..16]);
                var nameAbsolute = cursor + 16;
                // At most 255 name bytes plus the terminator. This is at least 1, because of the
                // check above.
                var maximum = (int)Math.Min(256, folderTableEnd - nameAbsolute);
                var name = page.At(nameAbsolute, maximum, folderTableEnd);
                var length = name.IndexOf((byte)0);
                // No terminator in a full 256-byte window means the name is too long. In a shorter
                // window it means the name runs into the bound.
                if (length < 0) { damage = maximum == 256 ? "a file name is longer than 255 bytes" : "an entry lies outside the file"; break; }
                if (length == 0) { damage = "a file name is empty"; break; }
                files.Add(new(uncompressedSize, folderOffset, folderIndex, fileDate, fileTime, attributes, name[..length].ToArray()));
                // Skips the terminator: a 7-byte name at cursor 100 puts the next entry at 124.
                cursor = nameAbsolute + length + 1;
            }
        }
        // TableBytes counts the folder table plus the file-table bytes actually consumed.
        // FileTableEnd subtracts the folder part back out.
        return new(
            Reserved1: U32(head[4..8]),
            CbCabinet: declaredSize,
            Reserved2: U32(head[12..16]),
            CoffFiles: coffFiles,
            Reserved3: U32(head[20..24]),
            VersionMinor: head[24],
            VersionMajor: head[25],
            Flags: flags,
            SetId: U16(head[32..34]),
            ICabinet: U16(head[34..36]),
            DeclaredFileCount: declaredFileCount,
            CbCFHeader: headerReserveLength,
            CbCFFolder: folderReserveLength,
            CbCFData: dataReserveLength,
            HeaderReserve: reserve,
            CabinetPrev: cabinetPrev is null ? null : new ReadOnlyMemory<byte>(cabinetPrev),
            DiskPrev: diskPrev is null ? null : new ReadOnlyMemory<byte>(diskPrev),
            CabinetNext: cabinetNext is null ? null : new ReadOnlyMemory<byte>(cabinetNext),
            DiskNext: diskNext is null ? null : new ReadOnlyMemory<byte>(diskNext),
            HeaderEnd: headerEnd,
            Folders: folders,
            Files: files,
            FileTableDamage: damage,
            TableBytes: folderTableBytes + (cursor - tableEnd));
    }

    /// <summary>One zero-terminated name of at most 255 bytes.</summary>
    private static byte[] ReadLink(ICabSource source, ref long position, long limit)
    {
        // 255 name bytes plus the terminator.
        Span<byte> probe = stackalloc byte[256];
        // When position equals limit nothing is read, and the empty probe has no terminator, so
        // this throws.
        var available = (int)Math.Min((long)probe.Length, limit - position);
        if (available != 0) source.ReadExactly(position, probe[..available]);
        var length = probe[..available].IndexOf((byte)0);
        if (length < 0) throw new InvalidDataException(CabTexts.NotCabinet("a neighbouring cabinet's name in its header has no end"));
        position += length + 1;
        return probe[..length].ToArray();
    }

    private static byte[] ReadBytes(ICabSource source, long position, int count, CancellationToken ct)
    {
        // A zero count reads nothing and returns an empty array.
        if (count == 0) return [];
        var buffer = new byte[count];
        // Chunked, so a cancel arrives mid-table.
        for (var done = 0; done < count; )
        {
            ct.ThrowIfCancellationRequested();
            var length = Math.Min(65524, count - done);
            source.ReadExactly(position + done, buffer.AsSpan(done, length));
            done += length;
        }
        return buffer;
    }

    private static InvalidDataException ShortHeader() => new(CabTexts.NotCabinet("its header is cut short"));

    private static InvalidDataException Outside() => new(CabTexts.NotCabinet("its header points outside the file"));

    private static ushort U16(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadUInt16LittleEndian(bytes);

    private static uint U32(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadUInt32LittleEndian(bytes);
}
