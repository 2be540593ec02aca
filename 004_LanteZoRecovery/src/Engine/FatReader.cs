/*
 * Reads a FAT volume's layout from its boot sector, decodes the first allocation table into memory
 * once, and walks the folders from the root down. Read lists the root, which is a fixed area on
 * FAT12/16 and a cluster chain on FAT32. List turns each 32-byte entry into an item, sends folders
 * to Folder, which recurses back into List, and sends files to File. Every folder list that is
 * read records its first cluster in _listed, and SearchFreeSpace checks that set, so Read has to
 * run first or the search shows lists the tree already holds. Deleted items take clusters in
 * sequence from their first cluster, each checked against the decoded table.
 */
using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Recovery;

/// <summary>
/// Reads a FAT12, FAT16 or FAT32 volume: its folders by their cluster chains, and the deleted
/// entries in them (first byte 0xE5) with their long names. Deletion clears a file's chain, so its
/// clusters are taken in order from its first one and each is told by whether the FAT marks it free.
/// The free-space search reads every free cluster for the start of a deleted folder's list that no
/// folder the scan reached points to.
/// </summary>
internal sealed class FatReader : VolumeReader
{
    /// <summary>
    /// Entry is the size of one directory entry. MaxListingClusters caps how many consecutive free
    /// clusters one deleted folder list may span, so a long run of free space is not read without
    /// end.
    /// </summary>
    private const int Entry = 32, MaxListingClusters = 4096;
    private readonly string _kind;
    private readonly int _bytesPerSector, _cluster, _rootEntries;
    private readonly long _fatOffset, _rootOffset, _dataOffset, _clusters;
    private readonly uint _rootCluster;
    private readonly string? _bootLabel;
    /// <summary>
    /// One value per cluster index, where 0 means free; indexes 0 and 1 are reserved, so data
    /// clusters start at 2.
    /// </summary>
    private readonly uint[] _fat;
    /// <summary>First clusters of the folder lists the scan has read, so the free-space search leaves them out.</summary>
    private readonly HashSet<long> _listed = [];

    /// <summary>
    /// Derives the geometry in order: reserved sectors, then the FAT copies, then the fixed root
    /// area, then the data area. For example, 512-byte sectors, 32 reserved sectors, 2 FATs of 100
    /// sectors and 512 root entries put the FAT 16384 bytes into the slot. The root then starts at
    /// 16384 + 102400 = 118784, and the data area starts 16384 bytes later, at 135168.
    /// </summary>
    public FatReader(IBlockSource source, VolumeSlot slot, byte[] boot) : base(source, slot)
    {
        var fat = FileSystemProbe.Fat(boot) ?? throw new InvalidDataException("The FAT boot sector is invalid.");
        _kind = fat.Kind;
        _clusters = fat.Clusters;
        _bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
        _cluster = boot[13] * _bytesPerSector;
        int reserved = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(14));
        int fats = boot[16];
        _rootEntries = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(17));
        // The 16-bit FAT size is zero on FAT32, which keeps a 32-bit size at offset 36 instead.
        long fatSize = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(22));
        if (fatSize == 0) fatSize = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(36));
        _fatOffset = slot.Offset + (long)reserved * _bytesPerSector;
        _rootOffset = _fatOffset + fats * fatSize * _bytesPerSector;
        // The root area is rounded up to whole sectors: 100 entries take 3200 bytes, which rounds
        // to 3584 with 512-byte sectors.
        _dataOffset = _rootOffset + ((long)_rootEntries * Entry + _bytesPerSector - 1) / _bytesPerSector * _bytesPerSector;
        _rootCluster = _kind == "FAT32" ? BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(44)) : 0;
        var labelAt = _kind == "FAT32" ? 0x47 : 0x2B;
        var label = Encoding.ASCII.GetString(boot, labelAt, 11).Trim();
        // The label counts only when the extended boot signature 0x29 sits five bytes before it,
        // and a blank or NO NAME label counts as none. A label entry in the root can still replace
        // it in List.
        _bootLabel = boot[labelAt - 5] == 0x29 && label.Length > 0 && label != "NO NAME" ? label : null;
        // Only the first FAT copy is read, capped at 256 MiB so that a huge size field cannot
        // force a vast read.
        _fat = ReadFat(source.ReadBytes(_fatOffset, (int)Math.Min(fatSize * _bytesPerSector, 256L << 20)));
    }

    public override string FileSystem => _kind;
    public override int ClusterSize => _cluster;
    public override long? FreeSpaceSearchBytes => FreeClusters() * _cluster;

    /// <summary>
    /// Counts zero entries over the data clusters, bounded both by the cluster count and by how
    /// much of the table was decoded.
    /// </summary>
    private long FreeClusters()
    {
        long free = 0;
        for (long c = 2; c < _clusters + 2 && c < _fat.Length; c++) if (_fat[c] == 0) free++;
        return free;
    }

    private uint[] ReadFat(byte[] bytes)
    {
        // The entry count is the smaller of two values: the cluster count plus the two reserved
        // entries, and what the bytes can hold at 1.5 bytes per entry on FAT12, 2 on FAT16 and 4
        // on FAT32.
        var count = (int)Math.Min(_clusters + 2, _kind switch { "FAT12" => bytes.Length * 2 / 3, "FAT16" => bytes.Length / 2, _ => bytes.Length / 4 });
        var fat = new uint[count];
        // FAT12 packs two 12-bit entries into three bytes. Entry 4 is the low 12 bits of the word
        // at byte 6, and entry 5, being odd, is the top 12 bits of the word at byte 7. FAT32
        // entries drop their top four bits.
        for (var n = 0; n < count; n++)
            fat[n] = _kind switch
            {
                "FAT12" => (uint)((n & 1) == 0 ? BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(n * 3 / 2)) & 0xFFF : BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(n * 3 / 2)) >> 4),
                "FAT16" => BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(n * 2)),
                _ => BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(n * 4)) & 0x0FFFFFFF,
            };
        return fat;
    }

    /// <summary>
    /// Data clusters are numbered from 2, so cluster c lies at _dataOffset + (c - 2) × cluster
    /// size. Allocated gives null for a cluster past the decoded table, and the callers here treat
    /// that as not known to be free.
    /// </summary>
    private bool Valid(long cluster) => cluster >= 2 && cluster < _clusters + 2;
    private long ClusterOffset(long cluster) => _dataOffset + (cluster - 2) * _cluster;
    private bool? Allocated(long cluster) => cluster < _fat.Length ? _fat[cluster] != 0 : null;
    /// <summary>
    /// Values from 0xFF8, 0xFFF8 or 0x0FFFFFF8 upward, depending on the FAT type, mark the last
    /// cluster of a chain.
    /// </summary>
    private bool EndOfChain(uint next) => next >= _kind switch { "FAT12" => 0xFF8u, "FAT16" => 0xFFF8u, _ => 0x0FFFFFF8u };

    /// <summary>A live chain from <paramref name="first"/>, stopping at its end, a bad link or a loop.</summary>
    private List<long> Chain(long first)
    {
        var chain = new List<long>();
        var seen = new HashSet<long>();
        // The seen set ends the walk when a cluster repeats, so a looping table yields each
        // cluster once. A next value below 2, free or reserved, also ends it.
        for (var cluster = first; Valid(cluster) && seen.Add(cluster) && cluster < _fat.Length; )
        {
            chain.Add(cluster);
            var next = _fat[cluster];
            if (EndOfChain(next) || next < 2) break;
            cluster = next;
        }
        return chain;
    }

    public override RecoveryVolume Read(CancellationToken ct)
    {
        var root = new RecoveryItem { Name = "", IsFolder = true, Record = "root folder" };
        string? label = _bootLabel;
        byte[] listing;
        if (_kind == "FAT32")
        {
            var chain = Chain(_rootCluster);
            // The root's first cluster joins _listed so that neither a folder entry pointing back
            // to it nor the free-space search lists it again.
            _listed.Add(_rootCluster);
            listing = ReadClusters(chain);
        }
        else listing = Source.ReadBytes(_rootOffset, _rootEntries * Entry);
        var volume = NewVolume(root, null);
        var open = 0;
        // label and open go by reference, so a label entry in the root and the count of unended
        // deleted lists found anywhere in the tree both come back here.
        List(root, listing, _kind == "FAT32" ? ClusterOffset(_rootCluster) : _rootOffset, ref label, ref open, 0, ct);
        volume.Label = label;
        volume.FreeBytes = FreeClusters() * _cluster;
        volume.OpenListings = open;
        return volume;
    }

    private byte[] ReadClusters(IReadOnlyList<long> clusters)
    {
        // The result is always the cluster count times the cluster size, with one slot per cluster
        // in the given order.
        var bytes = new byte[clusters.Count * _cluster];
        for (var i = 0; i < clusters.Count; i++) Source.ReadPadded(ClusterOffset(clusters[i]), bytes.AsSpan(i * _cluster, _cluster));
        return bytes;
    }

    /// <summary>Reads a folder's list of entries into <paramref name="folder"/>, descending into its folders.</summary>
    private void List(RecoveryItem folder, byte[] listing, long at, ref string? label, ref int open, int depth, CancellationToken ct)
    {
        // Long-name parts gather until the short entry they precede, are handed to Name with it,
        // and are then reset, so parts never carry over to a later entry.
        var longName = new List<(byte Checksum, string Part)>();
        for (var offset = 0; offset + Entry <= listing.Length; offset += Entry)
        {
            ct.ThrowIfCancellationRequested();
            var entry = listing.AsSpan(offset, Entry);
            // A first byte of zero marks the end of the list; nothing after it is read.
            if (entry[0] == 0) break;
            var attributes = entry[11];
            // Attribute 0x0F marks a long-name part. Its byte 13 holds the checksum of the short
            // name it belongs to.
            if (attributes == 0x0F)
            {
                // Long-name parts come last part first; a deleted one keeps its text but not its order byte.
                longName.Add((entry[13], LongNamePart(entry)));
                continue;
            }
            var parts = longName;
            longName = [];
            // Dot entries and volume-label entries are not items. A live label entry in the
            // top-level list (depth 0) that is not also a folder replaces the boot sector's label.
            if (entry[0] == '.' || (attributes & 0x08) != 0)
            {
                if ((attributes & 0x08) != 0 && entry[0] != 0xE5 && depth == 0 && (attributes & 0x10) == 0)
                    label = Encoding.ASCII.GetString(entry[..11]).TrimEnd();
                continue;
            }
            var deleted = entry[0] == 0xE5;
            var (name, uncertain) = Name(entry, parts, deleted);
            // Name gives null for a deleted entry with nothing left of its name, so that entry is
            // skipped.
            if (name is null) continue;
            // The low 16 bits of the first cluster sit at byte 26, and FAT32 adds the high 16 bits
            // from byte 20: high 0x0001 and low 0x0002 give cluster 0x10002.
            var first = BinaryPrimitives.ReadUInt16LittleEndian(entry[26..]) |
                (_kind == "FAT32" ? (long)BinaryPrimitives.ReadUInt16LittleEndian(entry[20..]) << 16 : 0);
            var isFolder = (attributes & 0x10) != 0;
            // Items under a deleted folder count as deleted even when their own entries were never
            // marked.
            var item = new RecoveryItem
            {
                Name = name,
                IsFolder = isFolder,
                Deleted = deleted || folder.Deleted,
                NameUncertain = uncertain,
                Size = isFolder ? -1 : BinaryPrimitives.ReadUInt32LittleEndian(entry[28..]),
                Created = DosTime(BinaryPrimitives.ReadUInt16LittleEndian(entry[16..]), BinaryPrimitives.ReadUInt16LittleEndian(entry[14..]), entry[13]),
                Modified = DosTime(BinaryPrimitives.ReadUInt16LittleEndian(entry[24..]), BinaryPrimitives.ReadUInt16LittleEndian(entry[22..])),
                Record = $"directory entry at 0x{at + offset:X}",
                Parent = folder,
            };
            folder.Children.Add(item);
            if (isFolder) Folder(item, first, ref label, ref open, depth, ct);
            else File(item, first);
        }
    }

    private void File(RecoveryItem item, long first)
    {
        // The cluster count is the size rounded up: 10000 bytes with 4096-byte clusters take 3
        // clusters, and a zero-size file takes none.
        var clusters = (item.Size + _cluster - 1) / _cluster;
        string evidence;
        if (!item.Deleted)
        {
            // A live file follows its chain, trimmed to the clusters its size needs, and each
            // cluster is passed on alone because a chain need not be contiguous.
            foreach (var cluster in Chain(first).Take((int)Math.Min(clusters, int.MaxValue))) AddClusters(item, cluster, 1, ClusterOffset, Allocated, _clusters, 2);
            Assess(item, "Its directory entry is in use: the file is not deleted.");
            return;
        }
        // A deleted file with data but an out-of-range first cluster has nothing to recover. A
        // zero-size one goes on with no clusters.
        if (item.Size > 0 && !Valid(first))
        {
            Assess(item, $"Its directory entry is marked deleted and names no valid first cluster ({first}).");
            return;
        }
        // A live chain from the first cluster means the entry's clusters went to another file.
        AddClusters(item, first, clusters, ClusterOffset, Allocated, _clusters, 2);
        // With more than one cluster, the run is a guess: the clusters are assumed to follow the
        // first one in order.
        item.RunGuessed = clusters > 1;
        evidence = $"Its directory entry is marked deleted (first byte 0xE5); it started at cluster {first}" +
            (clusters > 1 ? ", and deletion cleared the FAT chain that said which clusters followed." : ".");
        Assess(item, evidence);
    }

    private void Folder(RecoveryItem item, long first, ref string? label, ref int open, int depth, CancellationToken ct)
    {
        // A depth over 64, a first cluster out of range or one already listed ends the descent,
        // which stops loops where a folder points back to an ancestor.
        if (depth > 64 || !Valid(first) || !_listed.Add(first))
        {
            Assess(item, item.Deleted ? "The deleted folder's entry names no list of contents that could still be read." : "The folder's list was reached before; it is not read twice.");
            return;
        }
        if (!item.Deleted)
        {
            Assess(item, "Its directory entry is in use: the folder is not deleted.");
            var chain = Chain(first);
            List(item, ReadClusters(chain), ClusterOffset(first), ref label, ref open, depth + 1, ct);
            return;
        }
        // A deleted folder's list starts at its first cluster; if the FAT gives that cluster to
        // something else, what stands there is other data.
        if (Allocated(first) != false || !IsListingStart(Source.ReadBytes(ClusterOffset(first), Math.Min(_cluster, 64))))
        {
            Assess(item, $"The deleted folder's list of contents started at cluster {first}, which holds other data now.");
            // The first cluster is still recorded as claimed, so the item shows where its list
            // stood.
            AddExtent(item, ClusterOffset(first), _cluster, ExtentState.Claimed);
            return;
        }
        // open counts lists that ran out of free clusters before their end marker, and the total
        // becomes the volume's OpenListings.
        var (listing, ended) = ReadDeletedListing(first);
        if (!ended)
        {
            item.OpenListing = true;
            open++;
        }
        AddExtent(item, ClusterOffset(first), listing.Length, ExtentState.Free);
        item.RunGuessed = listing.Length > _cluster;
        Assess(item, $"The deleted folder's list of contents is still at cluster {first}, in free space" +
            (ended ? "." : "; it may go on past the clusters that could be read in order."));
        // Entries of the recovered list become deleted items too, since their folder is deleted.
        List(item, listing, ClusterOffset(first), ref label, ref open, depth + 1, ct);
    }

    /// <summary>Reads free clusters in order from <paramref name="first"/> until the list's end marker; false when none was met.</summary>
    private (byte[] Listing, bool Ended) ReadDeletedListing(long first)
    {
        var clusters = new List<long>();
        // The loop stops at the first cluster that is out of range, not known to be free, or past
        // MaxListingClusters. For example, free clusters 40 and 41 followed by allocated 42 give a
        // two-cluster listing, with Ended false unless 40 or 41 held an end marker.
        for (var cluster = first; Valid(cluster) && Allocated(cluster) == false && clusters.Count < MaxListingClusters; cluster++)
        {
            clusters.Add(cluster);
            var bytes = Source.ReadBytes(ClusterOffset(cluster), _cluster);
            // Only the first byte of each 32-byte slot is checked. A zero there ends the list, and
            // the cluster holding it is the last one returned.
            for (var at = 0; at < bytes.Length; at += Entry)
                if (bytes[at] == 0) return (ReadClusters(clusters), true);
            // A cluster with no end marker joins _listed so the free-space search does not take it
            // for a list start; the cluster that holds the marker is not added here.
            _listed.Add(cluster);
        }
        return (ReadClusters(clusters), false);
    }

    /// <summary>A folder's list starts with its "." and ".." entries, both marked as folders.</summary>
    private static bool IsListingStart(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 64 && bytes[..11].SequenceEqual(".          "u8) && (bytes[11] & 0x10) != 0 &&
        bytes.Slice(32, 11).SequenceEqual("..         "u8) && (bytes[43] & 0x10) != 0;

    /// <summary>
    /// Runs over every free data cluster after Read has filled _listed and reads 64 bytes of each
    /// to test for a . and .. pair. Each hit becomes a nameless deleted folder under a pseudo
    /// folder, and its list is read the way Folder reads a deleted folder's list.
    /// </summary>
    public override RecoveryItem? SearchFreeSpace(RecoveryVolume volume, Action<long, long>? progress, CancellationToken ct)
    {
        var total = FreeSpaceSearchBytes ?? 0;
        long swept = 0;
        var found = new RecoveryItem { Name = "Lost records", IsFolder = true, Pseudo = true, Parent = volume.Root, Record = "found in free space",
            Reasons = "Folders' lists of contents found in free space, which no folder the scan reached points to." };
        string? label = null;
        var open = 0;
        var head = new byte[64];
        for (long cluster = 2; cluster < _clusters + 2 && cluster < _fat.Length; cluster++)
        {
            if (_fat[cluster] != 0) continue;
            ct.ThrowIfCancellationRequested();
            // Progress is reported every 256 free clusters, which with 4096-byte clusters is every
            // 1 MiB swept.
            if ((swept += _cluster) % (_cluster * 256L) == 0) progress?.Invoke(swept, total);
            // Clusters already read as part of some list count toward progress but are not
            // searched.
            if (_listed.Contains(cluster)) continue;
            Source.ReadPadded(ClusterOffset(cluster), head);
            if (!IsListingStart(head)) continue;
            // The folder's times come from its own . entry, the first 32 bytes of the list.
            var folder = new RecoveryItem
            {
                Name = $"Folder at cluster {cluster}",
                IsFolder = true,
                Deleted = true,
                NameUncertain = true,
                Parent = found,
                Record = $"list of contents at 0x{ClusterOffset(cluster):X}",
                Created = DosTime(BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(16)), BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(14))),
                Modified = DosTime(BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(24)), BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(22))),
            };
            found.Children.Add(folder);
            // Added before ReadDeletedListing so that neither this start nor the later clusters
            // that call adds are found again as the loop goes on.
            _listed.Add(cluster);
            var (listing, ended) = ReadDeletedListing(cluster);
            if (!ended) folder.OpenListing = true;
            AddExtent(folder, ClusterOffset(cluster), listing.Length, ExtentState.Free);
            Assess(folder, $"Found in free space at cluster {cluster}: a folder's list of contents that no folder the scan reached points to. Its name is lost.");
            // Depth 1 keeps label entries in found lists from setting a label, and the local label
            // and open values are discarded.
            List(folder, listing, ClusterOffset(cluster), ref label, ref open, 1, ct);
        }
        progress?.Invoke(total, total);
        return found;
    }

    /// <summary>The entry's name: its long name when the parts before it belong to it, else its 8.3 name.</summary>
    private static (string? Name, bool Uncertain) Name(ReadOnlySpan<byte> entry, List<(byte Checksum, string Part)> parts, bool deleted)
    {
        // The short name is copied so that its first byte can be changed; a first byte of 0x05
        // stands for a real 0xE5 character.
        var shortName = entry[..11].ToArray();
        if (entry[0] == 0x05) shortName[0] = 0xE5;
        if (parts.Count > 0)
        {
            // For a deleted entry, every first byte from 0x20 to 0x7E is tried, and any value that
            // reproduces the parts' checksum accepts the long name.
            var checksum = parts[0].Checksum;
            // A deleted entry lost its first byte; the long name's checksum says which it was.
            var matches = parts.All(p => p.Checksum == checksum) &&
                (!deleted ? Checksum(shortName) == checksum : Enumerable.Range(0x20, 0x5F).Any(c => { shortName[0] = (byte)c; return Checksum(shortName) == checksum; }));
            if (matches)
            {
                // Parts were gathered last part first, so reversing them gives the name in order.
                var name = string.Concat(Enumerable.Reverse(parts).Select(p => p.Part));
                if (name.Length > 0) return (name, false);
            }
        }
        var baseName = Encoding.Latin1.GetString(shortName, 1, 7).TrimEnd();
        var extension = Encoding.Latin1.GetString(shortName, 8, 3).TrimEnd();
        // A deleted entry's lost first character is shown as an underscore, and the name is marked
        // uncertain.
        var firstChar = deleted ? "_" : Encoding.Latin1.GetString(shortName, 0, 1);
        // Byte 12 marks a short name written in lower case: 0x08 its base, 0x10 its extension.
        if ((entry[12] & 0x08) != 0) (firstChar, baseName) = (firstChar.ToLowerInvariant(), baseName.ToLowerInvariant());
        if ((entry[12] & 0x10) != 0) extension = extension.ToLowerInvariant();
        var full = firstChar + baseName + (extension.Length > 0 ? "." + extension : "");
        // A deleted name that is nothing but underscores carries no information, so it is dropped.
        if (full.Trim('_').Length == 0 && deleted) return (null, true);
        return (full, deleted);
    }

    /// <summary>
    /// Rotates the running sum right by one bit and adds each of the 11 short-name bytes, which is
    /// how the FAT long-name checksum is defined.
    /// </summary>
    private static byte Checksum(byte[] shortName)
    {
        byte sum = 0;
        foreach (var b in shortName) sum = (byte)((((sum & 1) << 7) | (sum >> 1)) + b);
        return sum;
    }

    /// <summary>
    /// Each part holds up to 13 UTF-16 characters spread over three fields at bytes 1, 14 and 28. A
    /// 0 terminator or 0xFFFF padding ends the text early.
    /// </summary>
    private static string LongNamePart(ReadOnlySpan<byte> entry)
    {
        var text = new StringBuilder(13);
        foreach (var (start, count) in new[] { (1, 5), (14, 6), (28, 2) })
            for (var i = 0; i < count; i++)
            {
                var c = BinaryPrimitives.ReadUInt16LittleEndian(entry[(start + i * 2)..]);
                if (c is 0 or 0xFFFF) return text.ToString();
                text.Append((char)c);
            }
        return text.ToString();
    }
}
