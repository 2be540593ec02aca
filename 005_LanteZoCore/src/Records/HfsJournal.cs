using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using LanteZo.Core.Inspect;
namespace LanteZo.Core.Records;
/// <summary>
/// Reads an HFS+ or HFSX volume's journal: the journal info block that says where in the volume the
/// journal is (or that it is on another device, or to be made anew at the next mount), and the journal
/// header at its start (where the transactions still waiting to be written in place begin and end,
/// its sequence number, and its checksum).
/// </summary>
/// <remarks>
/// <para>An HFS+ volume inside an HFS wrapper is found through the wrapper first. If the journal is on
/// another device, its header is on that device and is not read here; if the info block says to make
/// the journal anew at the next mount, its header is not read either.</para>
/// <para>Byte offsets read from the journal header are checked to fit in the journal before they are
/// reported as a range to replay.</para>
/// </remarks>
public static class HfsJournal
{
    // The journal's header block (uint32 magic first, then endian, both written in the machine's own
    // byte order - the reader tries both).
    private const uint JournalMagic = 0x4A4E4C78;
    private const uint OldJournalMagic = 0x4A48_4452;
    private const uint EndianMagic = 0x1234_5678;
    // The journal info block's flags.
    private const uint InFileSystem = 0x0000_0001;
    private const uint OnOtherDevice = 0x0000_0002;
    private const uint NeedsInit = 0x0000_0004;
    // The checksummed prefix of the journal header (with its checksum field counted as zero).
    private const int Checksummed = 44;

    /// <summary>Describes the journal, reading blocks through a delegate: offset, length; a short or
    /// empty result ends reading.</summary>
    public static HfsJournalSummary Read(Func<long, int, byte[]> read)
    {
        HfsJournalSummary summary = new();
        try
        {
            // Only read failures become a problem here. Any other exception propagates, and
            // problems added before a failure stay in the summary.
            Walk(read, summary);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            summary.Problems.Add("The volume could not be read: " + ex.Message);
        }
        return summary;
    }

    /// <summary><see cref="Read"/>, as an inspection section.</summary>
    public static InspectionSection Describe(Func<long, int, byte[]> read) => Section(Read(read));

    /// <summary>The journal checksum: a byte-wise mix (<c>crc = crc &lt;&lt; 8 ^ (crc + byte)</c>),
    /// complemented.</summary>
    internal static uint Checksum(ReadOnlySpan<byte> bytes)
    {
        // Arithmetic wraps, and the shift drops the high bits, so any length works. Empty input
        // gives ~0 = 0xFFFFFFFF. The single byte 0x01 gives crc 1, then 0xFFFFFFFE.
        uint crc = 0;
        foreach (byte b in bytes)
            crc = (crc << 8) ^ (crc + b);
        return ~crc;
    }

    private static void Walk(Func<long, int, byte[]> read, HfsJournalSummary s)
    {
        byte[] volume = read(1024, 512);
        if (volume.Length < 512)
        {
            s.Problems.Add(Truncated("volume header", volume.Length, 512));
            return;
        }
        if (BinaryPrimitives.ReadUInt16BigEndian(volume) == 0x4244)
        {
            // A wrapper: its block size, and where the HFS+ volume begins inside it.
            if (BinaryPrimitives.ReadUInt16BigEndian(volume.AsSpan(124)) != 0x482B)
            {
                s.Problems.Add("This is an HFS (Mac OS Standard) volume, which keeps no journal.");
                return;
            }
            uint allocation = BinaryPrimitives.ReadUInt32BigEndian(volume.AsSpan(20));
            if (allocation == 0 || allocation % 512 != 0)
            {
                s.Problems.Add($"The HFS wrapper's allocation block size ({allocation:N0} bytes) is not a multiple of 512: the wrapper is damaged.");
                return;
            }
            // The HFS+ volume starts at the wrapper's first allocation-block sector × 512 plus its
            // start block × the wrapper's block size. For example, sector 3, block 10, 4,096-byte
            // blocks: 1,536 + 40,960 = 42,496. Its own header is then 1,024 bytes further in.
            s.VolumeOffset = BinaryPrimitives.ReadUInt16BigEndian(volume.AsSpan(28)) * 512L
                             + (long)BinaryPrimitives.ReadUInt16BigEndian(volume.AsSpan(126)) * allocation;
            volume = read(s.VolumeOffset + 1024, 512);
            if (volume.Length < 512)
            {
                s.Problems.Add(Truncated("volume header (inside its HFS wrapper)", volume.Length, 512));
                return;
            }
        }

        ushort signature = BinaryPrimitives.ReadUInt16BigEndian(volume);
        // After a wrapper, this is the embedded volume's header, not the wrapper's.
        if (signature is not (0x482B or 0x4858))
        {
            s.Problems.Add($"The volume header's signature is 0x{signature:X4}, not HFS+'s (“H+”) or HFSX's (“HX”).");
            return;
        }
        s.Kind = signature == 0x482B ? "HFS+" : "HFSX";
        s.Version = BinaryPrimitives.ReadUInt16BigEndian(volume.AsSpan(2));
        s.Attributes = BinaryPrimitives.ReadUInt32BigEndian(volume.AsSpan(4));
        s.LastMountedVersion = BinaryPrimitives.ReadUInt32BigEndian(volume.AsSpan(8));
        s.InfoBlock = BinaryPrimitives.ReadUInt32BigEndian(volume.AsSpan(12));
        s.BlockSize = BinaryPrimitives.ReadUInt32BigEndian(volume.AsSpan(40));
        s.TotalBlocks = BinaryPrimitives.ReadUInt32BigEndian(volume.AsSpan(Checksummed));
        // Zero is caught by the lower bound before x & (x - 1) could wrap. The 2^30 cap keeps the
        // products computed later within range.
        if (s.BlockSize is < 512 or > 1 << 30 || (s.BlockSize & (s.BlockSize - 1)) != 0)
        {
            s.Problems.Add($"The allocation block size ({s.BlockSize:N0} bytes) is not a power of two from 512 bytes: the volume header is damaged.");
            return;
        }
        // A volume without the journaling attribute is not a problem; the summary just holds no
        // journal fields.
        if (!s.Journaled)
            return;    // no journal to be had
        // A total of zero blocks rejects every info block.
        if (s.InfoBlock == 0 || s.InfoBlock >= s.TotalBlocks)
        {
            s.Problems.Add(s.InfoBlock == 0
                               ? "The volume is marked journaled, but its header names no journal info block."
                               : $"The journal info block (allocation block {s.InfoBlock:N0}) lies past the volume's {s.TotalBlocks:N0} blocks.");
            return;
        }

        // The cast to long comes before the multiply. For example, block 2,000,000 × 4,096 bytes =
        // 8,192,000,000, which would wrap in uint arithmetic.
        byte[] info = read(s.VolumeOffset + s.InfoBlock * (long)s.BlockSize, 512);
        // 89 = 52 + 37: the external device's 37-byte UUID starts at offset 52.
        if (info.Length < 89)    // flags through device signature
        {
            s.Problems.Add(Truncated("journal info block", info.Length, 89));
            return;
        }
        uint flags = BinaryPrimitives.ReadUInt32BigEndian(info);
        s.InfoFlags = flags;
        ulong offset = BinaryPrimitives.ReadUInt64BigEndian(info.AsSpan(36));
        ulong size = BinaryPrimitives.ReadUInt64BigEndian(info.AsSpan(Checksummed));
        // Another device takes precedence, even when the in-file-system bit is also set. The
        // offset is then ignored, and the size is kept only when it is positive and fits a long.
        if ((flags & OnOtherDevice) != 0)
        {
            // The UUID is cut at its first zero byte. A non-printable one becomes null, and the
            // Journal line then names no UUID.
            s.ExternalUuid = Ascii(info.AsSpan(52, 37));
            if (size is > 0 and <= long.MaxValue)
                s.JournalSize = (long)size;
            return;    // this volume holds no journal
        }
        if ((flags & InFileSystem) == 0)
        {
            s.Problems.Add($"The journal info block says the journal is neither in this file system nor on another device (flags 0x{flags:X8}).");
            return;
        }
        // Widen before multiplying. The block size is at most 2^30 and the block count below 2^32,
        // so the product stays below 2^62 and the casts to long below cannot go negative.
        ulong volumeSize = (ulong)s.TotalBlocks * s.BlockSize;
        // The offset test comes first so that volumeSize - offset cannot wrap below zero, and the
        // size is compared with that difference rather than adding offset + size, which could
        // overflow a ulong.
        if (offset >= volumeSize || size == 0 || size > volumeSize - offset)
        {
            s.Problems.Add($"The journal info block puts a journal of {size:N0} bytes at byte {offset:N0}, which does not fit in the volume's {volumeSize:N0} bytes.");
            return;
        }
        s.JournalOffset = (long)offset;
        s.JournalSize = (long)size;
        // This return comes after the offset and size are stored, so the section still says where
        // the journal is.
        if ((flags & NeedsInit) != 0)
            return;    // the journal is to be made anew at the next mount

        // The journal's header block at its start.
        byte[] raw = read(s.VolumeOffset + (long)offset, 512);
        // 48 bytes reach the last field read, the uint32 at offset 44. The read may return fewer
        // than the 512 asked for.
        if (raw.Length < 48)
        {
            s.Problems.Add(Truncated("journal header", raw.Length, 48));
            return;
        }
        bool big;
        // Neither magic reads the same in both byte orders, so at most one branch matches and the
        // order of the tests doesn't matter.
        if (BinaryPrimitives.ReadUInt32LittleEndian(raw) is OldJournalMagic or JournalMagic)
            big = false;
        else if (BinaryPrimitives.ReadUInt32BigEndian(raw) is OldJournalMagic or JournalMagic)
            big = true;
        else
        {
            s.Problems.Add("The journal header's magic number (bytes " + Convert.ToHexString(raw, 0, 4)
                                                    + ") is “JNLx” in neither byte order: it is not a journal header, or it is damaged.");
            return;
        }

        // Copy the prefix rather than clear it in place, because the stored checksum is read from
        // raw at offset 36 just below; clearing raw itself would report every stored checksum as
        // zero.
        byte[] prefix = raw.AsSpan(0, Checksummed).ToArray();
        prefix.AsSpan(36, 4).Clear();    // the checksum field's own bytes count as zero
        HfsJournalHeader header = new(big,
                                      U32(raw, 0, big), U32(raw, 4, big),
                                      I64(raw, 8, big), I64(raw, 16, big), I64(raw, 24, big),
                                      (int)U32(raw, 32, big), U32(raw, 36, big),
                                      Checksum(prefix),
                                      (int)U32(raw, 40, big), U32(raw, 44, big));
        s.Header = header;
        // A wrong endian field is reported, but the header is kept, since its magic already fixed
        // the byte order.
        if (header.Endian != EndianMagic)
            s.Problems.Add($"The journal header's endian field is 0x{header.Endian:X8}, not 0x12345678 in the byte order its magic number gives.");
        if (header.HeaderSize is < 512 or > 65536 || (header.HeaderSize & (header.HeaderSize - 1)) != 0)
            s.Problems.Add($"The journal header's block size ({header.HeaderSize:N0} bytes) is not a sector size: the header is damaged.");
        if (header.BlockListHeaderSize <= 0 || header.BlockListHeaderSize > header.Size)
            s.Problems.Add($"The journal header's block list header size ({header.BlockListHeaderSize:N0} bytes) does not fit in the journal: the header is damaged.");
        if (header.Size != s.JournalSize)
            s.Problems.Add($"The journal header gives the journal {header.Size:N0} bytes; the journal info block {s.JournalSize:N0}.");
        // Start and end are only reported as a range to replay when they lie inside the journal.
        if (!header.InRange)
            s.Problems.Add($"The journal header's start (byte {header.Start:N0}) or end (byte {header.End:N0}) lies outside the journal past its header block: the header is damaged.");

        uint U32(byte[] data, int at, bool big) => big
            ? BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at))
            : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
        long I64(byte[] data, int at, bool big) => big
            ? BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(at))
            : BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(at));
    }

    /// <summary>The journal's section, from what can be read of it.</summary>
    public static InspectionSection Section(HfsJournalSummary s)
    {
        List<(string Name, string Value)> fields = [];
        if (s.Kind is not null)
        {
            fields.Add(("Volume", $"{s.Kind} version {s.Version} · allocation blocks of {RecordText.Bytes(s.BlockSize)} · last mounted by {MountedBy(s.LastMountedVersion)}"));
            if (s.VolumeOffset > 0)
                fields.Add(("Wrapper", $"an HFS volume, with this HFS+ volume in it from byte {s.VolumeOffset:N0}"));
            fields.Add(("Attributes", AttributeText(s.Attributes)));
            fields.Add(("Journaled", s.Journaled ? "yes (volume attribute bit 13)" : "no (volume attribute bit 13 is clear)"));
        }
        if (s.InfoFlags is { } flags)
            fields.Add(("Journal info block", $"allocation block {s.InfoBlock:N0} (byte {s.VolumeOffset + s.InfoBlock * (long)s.BlockSize:N0}) · flags 0x{flags:X8}: {FlagText(flags)}"));
        // The pattern variables take new names because one declared in an if condition stays in
        // scope for the rest of the block.
        if (s.InfoFlags is { } f2 && (f2 & OnOtherDevice) != 0)
            fields.Add(("Journal", "on another device" + (s.ExternalUuid is { Length: > 0 } uuid ? $" (journal UUID {uuid})" : "")
                                   + (s.JournalSize is { } length ? $", {RecordText.Bytes(length)}" : "") + ": its header is there, not on this volume"));
        else if (s.JournalOffset is { } offset && s.JournalSize is { } size)
            fields.Add(("Journal", $"byte {s.VolumeOffset + offset:N0} of the volume, {RecordText.Bytes(size)}"
                                   + (s.InfoFlags is { } flags2 && (flags2 & NeedsInit) != 0 ? " · made anew at the next mount, so its header is not read" : "")));
        if (s.Header is { } header)
        {
            string byteOrder = header.BigEndian ? "big-endian (written by a PowerPC Mac)" : "little-endian (written by an Intel or Apple silicon Mac)";
            fields.Add(("Header", $"{byteOrder} · magic “{(header.OldStyle ? "JHDR" : "JNLx")}” · header block of {header.HeaderSize:N0} bytes · block list headers of {header.BlockListHeaderSize:N0} bytes"));
            if (header.InRange)
                fields.Add(("To replay", header.HasTransactions
                                             ? $"{RecordText.Bytes(header.Waiting)} of transactions, from byte {header.Start:N0} to byte {header.End:N0} of the journal"
                                               + (header.End < header.Start ? " (around its end)" : "")
                                               + ": not yet marked as written in place, so a mount after a crash would replay them"
                                             : $"nothing: the journal is empty (its start and end are both byte {header.Start:N0})"));
            fields.Add(("Sequence number", header.Sequence.ToString("N0", CultureInfo.CurrentCulture)));
            // Old-style headers have no checksum to compare against.
            fields.Add(("Checksum", header.OldStyle
                                        ? $"0x{header.Checksum:X8}, not checked (an old-style header)"
                                        : header.ChecksumMatches
                                            ? $"0x{header.Checksum:X8}, correct"
                                            : $"0x{header.Checksum:X8}, wrong: the header's bytes give 0x{header.ComputedChecksum:X8} (it was changed or damaged)"));
        }

        List<string> notes = [];
        foreach (string problem in s.Problems)
            notes.AddRange(RecordText.Wrap(problem, 110, marker: "⚠ "));
        // This note is given only when a header was read, since it explains a replay range.
        if (s.Header is not null)
            notes.AddRange(RecordText.Wrap("The journal keeps each change to the file system's own structures (its catalog, extents, attributes, and allocation bitmap) until the change is written in place; a mount after a crash replays what it still holds. While the volume is mounted, transactions waiting in it are normal.", 110));

        return new InspectionSection("Journal (HFS+)", fields) { Lines = notes };
    }

    /// <summary>
    /// Zero bytes means the read started at or past the end; some bytes means it ended part way.
    /// </summary>
    private static string Truncated(string what, int got, int needed) => got == 0
        ? $"The {what} could not be read: the volume ends before it."
        : $"Only {got:N0} of the {what}'s {needed:N0} bytes could be read: the volume ends inside it.";

    /// <summary>The big-endian 4-char version code that last mounted the volume (a few are named).</summary>
    private static string MountedBy(uint version)
    {
        Span<byte> four = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(four, version);
        // A zero byte inside the code makes it shorter than 4 characters, so it is shown in hex
        // instead.
        string? code = Ascii(four);
        string name = code is { Length: 4 }
            ? $"“{code}”"
            : $"0x{version:X8}";
        string? meaning = version switch
        {
            0x31302E30 => "Mac OS X or macOS, not journaled",    // “10.0”
            0x4846534A => "Mac OS X or macOS, journaled",        // “HFSJ”
            0x46534B21 => "a journal replay that failed",        // “FSK!”
            0x6673636B => "fsck_hfs",                            // “fsck”
            0x382E3130 => "Mac OS 8.1 to 9.2.2",                 // “8.10”
            _ => null
        };
        return meaning is null ? name : $"{name} ({meaning})";
    }

    /// <summary><c>"0x00002080: locked by hardware, journaled"</c>, names in bit order, unknown bits
    /// last.</summary>
    private static string AttributeText(uint attributes)
    {
        List<string> names = AttributeNames.Where(a => (attributes & a.Bit) != 0).Select(a => a.Name).ToList();
        // The mask of every named bit. Anything outside it is listed as other bits, after the
        // named ones.
        uint known = AttributeNames.Aggregate(0u, (all, a) => all | a.Bit);
        if ((attributes & ~known) != 0)
            names.Add($"other bits 0x{attributes & ~known:X}");
        return $"0x{attributes:X8}: {(names.Count > 0 ? string.Join(", ", names) : "none")}";
    }

    private static string FlagText(uint flags)
    {
        List<string> names = [];
        if ((flags & InFileSystem) != 0) names.Add("the journal is in this file system");
        if ((flags & OnOtherDevice) != 0) names.Add("the journal is on another device");
        if ((flags & NeedsInit) != 0) names.Add("it is to be made anew at the next mount");
        if ((flags & ~(InFileSystem | OnOtherDevice | NeedsInit)) != 0)
            names.Add($"other bits 0x{flags & ~(InFileSystem | OnOtherDevice | NeedsInit):X}");
        return names.Count > 0 ? string.Join(", ", names) : "none";
    }

    /// <summary>The bytes up to the first zero as printable ASCII, or null when they are not.</summary>
    private static string? Ascii(ReadOnlySpan<byte> bytes)
    {
        int end = bytes.IndexOf((byte)0);
        ReadOnlySpan<byte> value = (end < 0 ? bytes : bytes[..end]);
        foreach (byte b in value)
            if (b is < 0x20 or >= 0x7F) return null;
        return Encoding.ASCII.GetString(value);
    }

    private static readonly (uint Bit, string Name)[] AttributeNames =
    [
        (0x00000080, "locked by hardware"),
        (0x00000100, "unmounted cleanly"),
        (0x00000200, "bad blocks spared"),
        (0x00000400, "needs no cache (a RAM or ROM disk)"),
        (0x00000800, "boot volume inconsistent"),
        (0x00001000, "catalog node IDs reused"),
        (0x00002000, "journaled"),
        (0x00004000, "inconsistent (damage found while it was mounted)"),
        (0x00008000, "locked by software"),
        (0x40000000, "content protection"),
        (0x80000000, "unused catalog nodes zeroed"),
    ];
}

/// <summary>
/// A volume's journal: what the volume header, the journal info block, and the journal header carried.
/// </summary>
public sealed class HfsJournalSummary
{
    /// <summary>"HFS+" or "HFSX", when the volume header was found and read.</summary>
    public string? Kind { get; internal set; }
    /// <summary>The volume header's version.</summary>
    public int Version { get; internal set; }
    public uint Attributes { get; internal set; }
    /// <summary>The last mounting implementation's code in the volume header.</summary>
    public uint LastMountedVersion { get; internal set; }
    public uint BlockSize { get; internal set; }
    public uint TotalBlocks { get; internal set; }
    /// <summary>The byte offset of the HFS+ volume inside an HFS wrapper, or 0 when there is none.</summary>
    public long VolumeOffset { get; internal set; }
    /// <summary>Attribute bit 13: the journaling attribute.</summary>
    public bool Journaled => (Attributes & 0x0000_2000) != 0;
    /// <summary>The allocation block of the journal info block.</summary>
    public uint InfoBlock { get; internal set; }
    /// <summary>The journal info block's flags.</summary>
    public uint? InfoFlags { get; internal set; }
    /// <summary>Where the journal is, when the journal info block named a spot in this file system.</summary>
    public long? JournalOffset { get; internal set; }
    /// <summary>The journal's size in bytes, from the journal info block.</summary>
    public long? JournalSize { get; internal set; }
    /// <summary>The journal's 37-byte UUID when the journal is on another device: printable ASCII, or null when it is not.</summary>
    public string? ExternalUuid { get; internal set; }
    /// <summary>The journal header, when it was there to be read.</summary>
    public HfsJournalHeader? Header { get; internal set; }
    /// <summary>
    /// Problems are kept in the order found. Walk stops after the first one that leaves nothing
    /// more to read, except the header checks, which are all collected.
    /// </summary>
    public List<string> Problems { get; } = [];
}
