using System.Buffers.Binary;

namespace LanteZo.Core.Records;

/// <summary>One entry of an NTFS view index ($O, which names files by object id, and $R, which lists files' reparse points).</summary>
/// <param name="Record">The MFT record the entry leads to; the low 48 bits of its file reference.</param>
/// <param name="Sequence">The sequence number of its file reference: its high 16 bits.</param>
/// <param name="InSlack">Carved out of a deleted entry rather than read from one listed as live.</param>
public sealed record ViewIndexEntry(long Record, ushort Sequence, bool InSlack)
{
    /// <summary>Its $O key: the object id of the file. Empty in an $R entry.</summary>
    public Guid ObjectId { get; init; }

    /// <summary>The birth volume id its $O data holds. Empty in an $R entry.</summary>
    public Guid BirthVolume { get; init; }

    /// <summary>The birth object id its $O data holds. Empty in an $R entry.</summary>
    public Guid BirthObject { get; init; }

    /// <summary>The domain id its $O data holds. Empty in an $R entry.</summary>
    public Guid Domain { get; init; }

    /// <summary>Its $R key's first number: the reparse point's tag. 0 in an $O entry.</summary>
    public uint Tag { get; init; }
}

/// <summary>Reads an NTFS view index ($O of $Extend\$ObjId, $R of $Extend\$Reparse): the B-tree its root and index
/// blocks hold entries in.</summary>
public sealed class NtfsViewIndex
{
    private readonly ViewIndexKind kind;
    private readonly Func<ViewIndexEntry, bool>? keep;

    private const int EntryHeader = 16;                  // Its data offset and length, its length, key length, and flags.
    private const int MaxProblems = 20;                  // What goes wrong to the same few times over, say once each.
    private const int MaxKept = 4096;                    // Matched entries beyond which none are kept.
    private const int ObjectIdKey = 16;                  // An object id: a GUID.
    private const int ObjectIdData = 56;                 // A file reference, then three ids.
    private const int ObjectIdEntry = EntryHeader + ObjectIdKey + ObjectIdData;
    private const int ReparseKey = 4 + 8;                // A reparse tag, then the reference of the file it is on.
    private const int ReparseEntry = 32;                 // Header and key, rounded up to 8.

    private readonly List<ViewIndexEntry> live = [];     // What the live entries say.
    private readonly HashSet<ViewIndexEntry> liveSet = [];   // The same, so each is kept once.
    private readonly List<ViewIndexEntry> carvedEntries = [];    // What was carved from deleted entries and slack.
    private readonly HashSet<ViewIndexEntry> carvedSet = [];     // The same, so each is kept once.
    private bool keptAll = true;                         // Whether the list is complete – Wanted makes it not, and says so.

    public NtfsViewIndex(ViewIndexKind kind, Func<ViewIndexEntry, bool>? keep = null)
    {
        this.kind = kind;
        this.keep = keep;
        Problems = [];
    }

    /// <summary>Which collection it is.</summary>
    public ViewIndexKind Kind => kind;

    /// <summary>Its index blocks' size, from its root: 0 until that has been read or if it says nonsense.</summary>
    public int BlockSize { get; private set; }

    /// <summary>How many live entries were found in nodes in use.</summary>
    public int Live { get; private set; }

    /// <summary>How many index blocks were read.</summary>
    public int Blocks { get; private set; }

    /// <summary>How many of them the index's own allocation map marks as in use.</summary>
    public int BlocksInUse { get; private set; }

    /// <summary>What could not be said or was inconsistent, one line each.</summary>
    public List<string> Problems { get; }

    /// <summary>What its entries say, live ones first and then carved ones not also found live, each in the order found.</summary>
    public IReadOnlyList<ViewIndexEntry> Entries
    {
        get
        {
            List<ViewIndexEntry> all = [.. live];
            // A carved entry equals a live one only when InSlack matches too, so it is compared
            // with InSlack cleared; a deleted copy of a live entry is then dropped, while one
            // differing in any field is still listed.
            all.AddRange(carvedEntries.Where(e => !liveSet.Contains(e with { InSlack = false })));
            return new ByList<ViewIndexEntry>(all);
        }
    }

    /// <summary>Reads its root ($INDEX_ROOT's value).</summary>
    public void ReadRoot(ReadOnlySpan<byte> value)
    {
        // 32 bytes is the root's 16-byte header and a 16-byte node header; ReparseEntry happens to
        // be the same number.
        if (value.Length < ReparseEntry)
        {
            Problem($"Its root ($INDEX_ROOT) is {value.Length} bytes, shorter than the {ReparseEntry} its header needs.");
            return;
        }

        uint indexes = BinaryPrimitives.ReadUInt32LittleEndian(value);                      // What its entries index (zero, for a view index).
        uint order = BinaryPrimitives.ReadUInt32LittleEndian(value[4..]);                   // The rule their keys are compared by.
        uint blockBytes = BinaryPrimitives.ReadUInt32LittleEndian(value[8..]);              // Bytes per index block.

        if (indexes != 0)
        {
            Problem($"Its root says it indexes {NtfsAttributeTypes.Name(indexes)}; a view index indexes no attribute (0).");
        }

        if (order != 0x13)
        {
            Problem($"Its root names collation rule 0x{order:X}, not the 0x13 (keys compared as 32-bit numbers) that $O and $R use.");
        }

        // Only a power of two from 512 to 65536 is taken.
        if (blockBytes is >= 512 and <= 65536 && (blockBytes & (blockBytes - 1)) == 0)
        {
            BlockSize = (int)blockBytes;
        }
        else
        {
            Problem($"Its root names index blocks of {blockBytes:N0} bytes, which is not a valid size; its blocks cannot be read.");
        }

        // The root's entries are read even when its block size was refused.
        ReadNode(value, 16, "its root", inUse: true);                                       // The node header follows the root's 16-byte header.
    }

    /// <summary>Reads one index block; "number" is its number, for reporting.</summary>
    public void ReadBlock(byte[] block, int number, bool inUse)
    {
        Blocks++;
        if (inUse)
        {
            BlocksInUse++;
        }

        // A block not in use that is not an index block is skipped without a problem line.
        if (block.Length < 64 || !block.AsSpan(0, 4).SequenceEqual("INDX"u8))
        {
            if (inUse)
            {
                Problem($"Block {number:N0} is in use but is not an index block (it does not start with INDX).");
            }
            return;
        }

        // The check values are undone in place before the entries are read, since they sit in the
        // sectors' last two bytes; they are undone even when they do not match.
        if (!NtfsIndexFixups.Apply(block) && inUse)
        {
            Problem($"Block {number:N0}: its update sequence does not check out (a torn write, or damage); its entries were read anyway.");
        }

        ReadNode(block, 24, $"block {number:N0}", inUse);                                   // An index block's node header is at 24.
    }

    private void ReadNode(ReadOnlySpan<byte> data, int header, string where, bool inUse)
    {
        if (header + EntryHeader > data.Length)
        {
            Problem($"In {where}, the node header runs past its end.");
            return;
        }

        uint first = BinaryPrimitives.ReadUInt32LittleEndian(data[header..]);               // Offset from there to where the entries start.
        uint end = BinaryPrimitives.ReadUInt32LittleEndian(data[(header + 4)..]);           // Offset from there to where they end.
        uint space = BinaryPrimitives.ReadUInt32LittleEndian(data[(header + 8)..]);         // The space from there to the node's end.

        // Entries cannot start inside the 16-byte node header or past the data.
        if (first < EntryHeader || first > data.Length - header)
        {
            if (inUse)
            {
                Problem($"In {where}, the entries start {first:N0} bytes into the node, outside it; nothing there was read.");
            }
            return;
        }

        int at = header + (int)first;                                                       // Where the live entries start, in data's coordinates.
        int limit = end <= data.Length - header ? header + (int)end : data.Length;          // Where they end, and where scanning for deleted ones begins.
        if (end > data.Length - header && inUse)
        {
            Problem($"In {where}, the node says {end:N0} bytes are used, more than it has; it was read to its end.");
        }

        // The space field counts from the node header, like first and end; it never ends scanning
        // before the used part, and running past the data clamps it to the data's end.
        int slackEnd = space <= data.Length - header ? Math.Max(limit, header + (int)space) : data.Length;     // Where scanning for deleted entries stops: at the node's end.

        int offset = at;
        string? trouble = null;
        while (true)
        {
            if (offset + EntryHeader > limit)
            {
                trouble = "its entries end without the last-entry mark";
                break;
            }

            ushort length = BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 8)..]);  // Bytes of the entry, from its header.
            ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(data[(offset + 12)..]);  // Bit 1: the last entry of the node, which holds no key.
            // Each length is at least 16 and stays within limit, so offset always advances and the
            // loop ends; a length not a multiple of 8 cannot be a real entry.
            if (length < EntryHeader || length % 8 != 0 || offset + length > limit)
            {
                trouble = $"the entry at offset {offset:N0} has a length of {length:N0} bytes, which does not fit; the entries after it were not read";
                break;        // The entries' own chain is broken; what remains is carving's job.
            }

            if ((flags & 2) != 0)
            {
                break;        // The last entry: nothing follows it in the chain.
            }

            // Entries of a block not in use are reported as carved, even though their chain still
            // reads.
            ViewIndexEntry? entry = Parse(data.Slice(offset, length), inSlack: !inUse, strict: true);
            if (entry is not null)
            {
                if (!inUse)
                {
                    Carved(entry);            // An entry of a node no longer in use.
                }
                else
                {
                    Live++;
                    // Live counts every entry read from a node in use, including those the filter
                    // or the limit leaves out, as well as repeats.
                    if (Wanted(entry) && liveSet.Add(entry))
                    {
                        live.Add(entry);
                    }
                }
            }
            else if (inUse)
            {
                Problem($"In {where}, the entry at offset {offset:N0} does not read as {(kind == ViewIndexKind.Objects ? "an $O" : "an $R")} entry (its key or data is not the size it must be); it was skipped.");
            }

            offset += length;
        }

        if (trouble is not null && inUse)
        {
            Problem($"In {where}, {trouble}.");
        }

        int step = kind == ViewIndexKind.Objects ? ObjectIdKey + ObjectIdData : ReparseKey;  // What a deleted entry's key and data take at least.
        // The start is rounded up to 8: a chain that stopped at offset 0x53 has scanning begin at
        // 0x58.
        for (int slackAt = ((Math.Max(offset, at) + 7) & ~7); slackAt + step <= slackEnd; slackAt += 8)     // Entries are 8-aligned; scanning starts where the chain stopped.
        {
            ViewIndexEntry? entry = Parse(data[slackAt..slackEnd], inSlack: true, strict: false);
            if (entry is not null)
            {
                if (Plausible(entry))
                {
                    Carved(entry);
                }

                // The non-strict parse accepted only exact layouts, so this length is 88 or 96 for
                // $O and 32 or 40 for $R, and the skip always moves forward past the whole entry.
                slackAt += BinaryPrimitives.ReadUInt16LittleEndian(data[(slackAt + 8)..]) - 8;   // The outer loop adds the last 8.
                continue;
            }

            ViewIndexEntry? bare = Bare(data[..slackEnd], slackAt, header);
            if (bare is not null)
            {
                Carved(bare);
                // The unit is 72 bytes for $O, which is already 8-aligned, and 16 bytes for $R,
                // whose 12-byte key rounds up to 16.
                slackAt += ((step + 7) & ~7) - 8;         // What is left of this entry's unit is not a header.
            }
        }
    }

    /// <summary>Recognises a key (and, in $O, its data) left without its header right after a node's last-entry stub.</summary>
    private ViewIndexEntry? Bare(ReadOnlySpan<byte> data, int offset, int header)
    {
        bool plausibleFields = false;
        // Flags 2 mark the last entry; flags 3 add the child bit, whose 8-byte reference makes the
        // stub 24 bytes.
        foreach (int fields in (ReadOnlySpan<int>)new[] { 16, 24 })                          // A last-entry stub, without and with its child's reference.
        {
            // The stub must lie wholly after the node header.
            if (offset - fields < header)
            {
                continue;
            }

            ReadOnlySpan<byte> field = data.Slice(offset - fields, fields);                  // The stub: its length at 8, key length at 10, flags at 12.
            // Either stub shape is enough.
            plausibleFields |= BinaryPrimitives.ReadUInt16LittleEndian(field[8..]) == fields
                && BinaryPrimitives.ReadUInt16LittleEndian(field[10..]) == 0
                && BinaryPrimitives.ReadUInt16LittleEndian(field[12..]) == (fields == EntryHeader ? 2 : 3);
        }

        if (!plausibleFields)
        {
            return null;
        }

        // The loop only calls this while at least step bytes are left, which is 72 for $O and 12
        // for $R, so these slices stay within data.
        ReadOnlySpan<byte> rest = data[offset..];
        ViewIndexEntry entry = kind == ViewIndexKind.Objects
            ? ObjectIdOf(rest[..ObjectIdKey], rest.Slice(ObjectIdKey, ObjectIdData), inSlack: true)
            : ReparseOf(rest[..ReparseKey], inSlack: true);

        if (!Plausible(entry) || (entry.Tag & 0x4FFF0000) != 0)
        {
            return null;          // A reparse tag keeps its reserved bits clear.
        }

        return entry;
    }

    private static ViewIndexEntry ObjectIdOf(ReadOnlySpan<byte> key, ReadOnlySpan<byte> data, bool inSlack)
    {
        // The reference 0x0005000000000123, for example, gives record 0x123 and sequence 5.
        ulong first = BinaryPrimitives.ReadUInt64LittleEndian(data);                        // A file reference: its record's number with its sequence above.
        return new ViewIndexEntry((long)(first & 0xFFFFFFFFFFFFUL), (ushort)(first >> 48), inSlack)
        {
            ObjectId = new Guid(key),
            BirthVolume = new Guid(data.Slice(8, 16)),
            BirthObject = new Guid(data.Slice(24, 16)),
            Domain = new Guid(data.Slice(40, 16)),
        };
    }

    private static ViewIndexEntry ReparseOf(ReadOnlySpan<byte> key, bool inSlack)
    {
        ulong reference = BinaryPrimitives.ReadUInt64LittleEndian(key[4..]);                // The tag is the first 4 bytes; the reference follows.
        return new ViewIndexEntry((long)(reference & 0xFFFFFFFFFFFFUL), (ushort)(reference >> 48), inSlack)
        {
            Tag = BinaryPrimitives.ReadUInt32LittleEndian(key),
        };
    }

    /// <summary>
    /// An entry with neither a tag nor an object id is not taken, nor one naming a record at or
    /// above 2^40.
    /// </summary>
    private static bool Plausible(ViewIndexEntry entry) =>
        entry.Record >= 16 && entry.Record < (1L << 40)         // Records below 16 are the filesystem's own.
        && (entry.Tag != 0 || entry.ObjectId != Guid.Empty);

    private void Carved(ViewIndexEntry entry)
    {
        if (Wanted(entry) && carvedSet.Add(entry))      // The same deleted entry may turn up in more than one place.
        {
            carvedEntries.Add(entry);
        }
    }

    private bool Wanted(ViewIndexEntry entry)
    {
        // The filter is asked first, so entries it drops neither count toward MaxKept nor raise
        // the limit's problem.
        if (keep is not null && !keep(entry))
        {
            return false;
        }

        // The limit counts live and carved entries together; the problem line is added only the
        // first time it is reached.
        if (live.Count + carvedEntries.Count < MaxKept)
        {
            return true;
        }

        if (keptAll)
        {
            Problem($"More than {MaxKept:N0} entries matched; the rest are not listed.");
        }
        keptAll = false;

        return false;
    }

    /// <summary>Reads one entry; strict reads exactly all of it, which a live entry's length says it has.</summary>
    private ViewIndexEntry? Parse(ReadOnlySpan<byte> entry, bool inSlack, bool strict)
    {
        if (entry.Length < EntryHeader)
        {
            return null;
        }

        int dataStart = BinaryPrimitives.ReadUInt16LittleEndian(entry);                     // Where its data is, from its start.
        int dataLength = BinaryPrimitives.ReadUInt16LittleEndian(entry[2..]);               // How long its data is.
        int length = BinaryPrimitives.ReadUInt16LittleEndian(entry[8..]);                   // How long the entry is.
        int keyLength = BinaryPrimitives.ReadUInt16LittleEndian(entry[10..]);               // How long its key is.
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(entry[12..]);                // Bit 0: a child node's key – an 8-byte reference to it at the end.

        if (!strict)
        {
            if ((flags & ~1) != 0 || length > entry.Length)
            {
                return null;        // Flags other than the child bit, or a length past what is left, are no entry.
            }
        }

        // A strict entry was sliced to its own length; a non-strict one runs on to the scan's end,
        // so its header's length is used instead.
        int end = strict ? entry.Length : length;                                           // The part of the entry holding its key and data.
        int payload = (flags & 1) != 0 ? end - 8 : end;                                     // A child node's 8-byte reference is not part of its key.

        if (kind == ViewIndexKind.Objects)
        {
            // Data starting before 32 would overlap the 16-byte header and 16-byte key.
            if (keyLength != ObjectIdKey || dataLength != ObjectIdData || dataStart < ReparseEntry || dataStart + ObjectIdData > payload)
            {
                return null;
            }

            // A deleted entry is only taken for one if it has exactly the layout a live one has.
            if (!strict && (dataStart != ReparseEntry || length != ((flags & 1) != 0 ? 96 : ObjectIdEntry)))
            {
                return null;
            }

            return ObjectIdOf(entry[16..32], entry.Slice(dataStart, ObjectIdData), inSlack);
        }

        // 28 is the 16-byte header plus the 12-byte key.
        if (keyLength != ReparseKey || 28 > payload)
        {
            return null;
        }

        // An $R entry holds no data and is 32 bytes long, or 40 with a child's reference.
        if (!strict && (dataLength != 0 || length != ((flags & 1) != 0 ? 40 : ReparseEntry)))
        {
            return null;
        }

        return ReparseOf(entry[16..28], inSlack);
    }

    private void Problem(string text)
    {
        // At most 20 problems are kept, and then one closing line; later ones are dropped.
        if (Problems.Count < MaxProblems)
        {
            Problems.Add(text);
        }
        else if (Problems.Count == MaxProblems)
        {
            Problems.Add("More problems were found; they are not listed.");
        }
    }
}
