/*
 * Recovers the folder tree of an exFAT volume, live and deleted entries alike. The constructor
 * reads the volume layout from the boot sector and loads the FAT into memory. Read must run first,
 * because it fills _bitmap from the root folder's bitmap entry, and Allocated reports unknown
 * until then. List walks each folder's entry sets, turns them into RecoveryItems, maps their
 * clusters through Clusters and Chain, and recurses into subfolders; _listed ensures that each
 * first cluster is listed at most once.
 */
using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Recovery;

/// <summary>
/// Reads an exFAT volume: its folders' entry sets (file, stream extension and name entries), in use
/// or with their in-use bits cleared by deletion. A contiguous file's place is exact; a fragmented
/// one's chain is taken from the FAT when it is still whole there, else guessed in order. Each
/// cluster is told by the allocation bitmap.
/// </summary>
internal sealed class ExFatReader : VolumeReader
{
    /// <summary>
    /// Entry is the size of one directory entry; MaxListingClusters caps how many clusters of one
    /// folder listing are read.
    /// </summary>
    private const int Entry = 32, MaxListingClusters = 65536;
    private readonly int _cluster;
    private readonly long _fatOffset, _heapOffset, _clusters;
    private readonly uint _rootCluster;
    private readonly uint[] _fat;
    private byte[] _bitmap = [];
    /// <summary>
    /// First clusters of folders already listed, so folders that point back into one another are
    /// not listed again.
    /// </summary>
    private readonly HashSet<long> _listed = [];

    public ExFatReader(IBlockSource source, VolumeSlot slot, byte[] boot) : base(source, slot)
    {
        // Sizes are stored as shifts: a sector shift of 9 and a cluster shift of 3 give 512-byte
        // sectors and 4096-byte clusters.
        var sectorShift = boot[0x6C];
        var sector = 1L << sectorShift;
        _cluster = 1 << (sectorShift + boot[0x6D]);
        _fatOffset = slot.Offset + BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(0x50)) * sector;
        var fatLength = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(0x54)) * sector;
        _heapOffset = slot.Offset + BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(0x58)) * sector;
        _clusters = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(0x5C));
        _rootCluster = BinaryPrimitives.ReadUInt32LittleEndian(boot.AsSpan(0x60));
        // The read is the smallest of the FAT length, four bytes for each cluster plus the two
        // reserved entries, and 512 MiB.
        var bytes = source.ReadBytes(_fatOffset, (int)Math.Min(Math.Min(fatLength, (_clusters + 2) * 4), 512L << 20));
        _fat = new uint[bytes.Length / 4];
        for (var i = 0; i < _fat.Length; i++) _fat[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(i * 4));
    }

    public override string FileSystem => "exFAT";
    public override int ClusterSize => _cluster;

    /// <summary>
    /// Cluster numbers start at 2, so the valid ones run from 2 to _clusters + 1.
    /// </summary>
    private bool Valid(long cluster) => cluster >= 2 && cluster < _clusters + 2;
    /// <summary>
    /// Cluster 2 is the first in the heap: with 4096-byte clusters, cluster 5 lies 12288 bytes past
    /// the heap offset.
    /// </summary>
    private long ClusterOffset(long cluster) => _heapOffset + (cluster - 2) * _cluster;

    private bool? Allocated(long cluster)
    {
        // Bit 0 of the bitmap stands for cluster 2; null means the bitmap is missing or too short
        // to tell.
        var bit = cluster - 2;
        if (bit < 0 || bit >> 3 >= _bitmap.Length) return null;
        return (_bitmap[bit >> 3] & (1 << (int)(bit & 7))) != 0;
    }

    private List<long> Chain(long first, long limit)
    {
        var chain = new List<long>();
        var seen = new HashSet<long>();
        // The walk stops at an invalid cluster, at a cluster seen before, which means a loop, or
        // at the limit.
        for (var cluster = first; Valid(cluster) && seen.Add(cluster) && chain.Count < limit; )
        {
            chain.Add(cluster);
            // A cluster beyond the loaded FAT is kept, and the chain ends with it.
            if (cluster >= _fat.Length) break;
            var next = _fat[cluster];
            // Values of 0xFFFFFFF7 and above, and values below 2, end the chain.
            if (next >= 0xFFFFFFF7 || next < 2) break;
            cluster = next;
        }
        return chain;
    }

    /// <summary>The clusters of a stream: in order when it has no FAT chain, else by the chain.</summary>
    private (List<long> Clusters, bool Guessed) Clusters(long first, long length, bool noChain, bool deleted)
    {
        // The number of clusters the length fills, at least one: 5000 bytes in 4096-byte clusters
        // take 2.
        var count = Math.Max(1, (length + _cluster - 1) / _cluster);
        if (noChain || !Valid(first))
            return (Valid(first) ? Enumerable.Range(0, (int)Math.Min(count, int.MaxValue)).Select(i => first + i).ToList() : [], false);
        var chain = Chain(first, count);
        // A live entry keeps its chain even when it is short; only a deleted entry gets the
        // in-order guess.
        if (chain.Count == count || !deleted) return (chain, false);
        // The chain no longer reaches as far as the file did: what follows the first cluster is a guess.
        return (Enumerable.Range(0, (int)Math.Min(count, int.MaxValue)).Select(i => first + i).ToList(), true);
    }

    private byte[] ReadClusters(IReadOnlyList<long> clusters)
    {
        // The clusters are read into one buffer in list order, each from its own offset.
        var bytes = new byte[clusters.Count * _cluster];
        for (var i = 0; i < clusters.Count; i++) Source.ReadPadded(ClusterOffset(clusters[i]), bytes.AsSpan(i * _cluster, _cluster));
        return bytes;
    }

    public override RecoveryVolume Read(CancellationToken ct)
    {
        // The root listing is read first because it holds the bitmap entry that Allocated depends
        // on.
        var rootChain = Chain(_rootCluster, MaxListingClusters);
        _listed.Add(_rootCluster);
        var listing = ReadClusters(rootChain);
        string? label = null;
        // Scanning stops at the first entry whose type byte is zero.
        for (var at = 0; at + Entry <= listing.Length && listing[at] != 0; at += Entry)
        {
            var entry = listing.AsSpan(at, Entry);
            // Only the first bitmap entry that yields data is used.
            if (entry[0] == 0x81 && _bitmap.Length == 0)
            {
                var first = BinaryPrimitives.ReadUInt32LittleEndian(entry[20..]);
                var length = BinaryPrimitives.ReadInt64LittleEndian(entry[24..]);
                _bitmap = ReadClusters(Chain(first, (length + _cluster - 1) / _cluster));
                // Clusters are read whole, so the result is trimmed to the length the entry
                // records.
                if (_bitmap.Length > length) _bitmap = _bitmap[..(int)length];
            }
            else if (entry[0] == 0x83)
                label = Encoding.Unicode.GetString(entry.Slice(2, Math.Min(11, (int)entry[1]) * 2));
        }
        var root = new RecoveryItem { Name = "", IsFolder = true, Record = "root folder" };
        var volume = NewVolume(root, label);
        if (_bitmap.Length == 0) volume.Warnings.Add("The allocation bitmap is unreadable, so whether a deleted file's clusters were reused is unknown.");
        else
        {
            long free = 0;
            // Only clusters the bitmap marks free are counted; clusters of unknown state are not.
            for (long c = 2; c < _clusters + 2; c++) if (Allocated(c) == false) free++;
            volume.FreeBytes = free * _cluster;
        }
        // The root's own cluster offset is passed along only to build the record text of each
        // entry set.
        List(root, listing, ClusterOffset(_rootCluster), 0, ct);
        return volume;
    }

    private void List(RecoveryItem folder, byte[] listing, long at, int depth, CancellationToken ct)
    {
        for (var offset = 0; offset + Entry <= listing.Length; offset += Entry)
        {
            ct.ThrowIfCancellationRequested();
            var type = listing[offset];
            if (type == 0) break;
            // A file entry (0x85, or 0x05 once deleted) opens a set: a stream extension and its name entries.
            if ((type & 0x7F) != 0x05) continue;
            // The in-use bit 0x80 is clear on a deleted entry: 0x85 is live and 0x05 is deleted.
            var deleted = (type & 0x80) == 0;
            var file = listing.AsSpan(offset, Entry);
            int secondaries = file[1];
            // A set needs a stream extension and at least one name entry, and the whole set must
            // lie inside the listing.
            if (secondaries < 2 || offset + (secondaries + 1) * Entry > listing.Length) continue;
            var stream = listing.AsSpan(offset + Entry, Entry);
            // The stream extension must be deleted exactly when the file entry is, so a set that
            // mixes deleted and live entries is skipped.
            if ((stream[0] & 0x7F) != 0x40 || ((stream[0] & 0x80) == 0) != deleted) continue;
            int nameLength = stream[3];
            var name = new StringBuilder(nameLength);
            for (var i = 2; i <= secondaries && name.Length < nameLength; i++)
            {
                var part = listing.AsSpan(offset + i * Entry, Entry);
                if ((part[0] & 0x7F) != 0x41) break;
                // Each name entry holds up to 15 UTF-16 characters, so a 20-character name takes
                // 15 from one entry and 5 from the next.
                name.Append(Encoding.Unicode.GetString(part.Slice(2, Math.Min(15, nameLength - name.Length) * 2)));
            }
            if (name.Length == 0) continue;
            var attributes = BinaryPrimitives.ReadUInt16LittleEndian(file[4..]);
            var isFolder = (attributes & 0x10) != 0;
            var flags = stream[1];
            var first = BinaryPrimitives.ReadUInt32LittleEndian(stream[20..]);
            var length = BinaryPrimitives.ReadInt64LittleEndian(stream[24..]);
            // An item under a deleted folder counts as deleted even when its own entry set is in
            // use.
            var item = new RecoveryItem
            {
                Name = name.ToString(),
                IsFolder = isFolder,
                Deleted = deleted || folder.Deleted,
                Size = isFolder ? -1 : length,
                ValidLength = isFolder ? long.MaxValue : BinaryPrimitives.ReadInt64LittleEndian(stream[8..]),
                Created = Stamp(BinaryPrimitives.ReadUInt32LittleEndian(file[8..]), file[20], file[22]),
                Modified = Stamp(BinaryPrimitives.ReadUInt32LittleEndian(file[12..]), file[21], file[23]),
                Record = $"entry set at 0x{at + offset:X}",
                Parent = folder,
            };
            folder.Children.Add(item);
            var noChain = (flags & 2) != 0;
            // A file gets clusters only when flag value 1 is set and its length is not zero; flag
            // value 2 marks data recorded as one contiguous run with no FAT chain.
            var (clusters, guessed) = (flags & 1) == 0 || length == 0 ? ([], false) : Clusters(first, length, noChain, item.Deleted);
            // Clusters are added one at a time, so the recorded run follows them even when they
            // are not adjacent.
            foreach (var cluster in clusters) AddClusters(item, cluster, 1, ClusterOffset, Allocated, _clusters, 2);
            item.RunGuessed = guessed;
            var how = noChain ? "in one contiguous run, which the entry records" : guessed ? "by a FAT chain that no longer reaches its end, so the rest is taken in order" : "by its FAT chain";
            var evidence = !item.Deleted ? $"Its entry set is in use: the {(isFolder ? "folder" : "file")} is not deleted."
                : $"Its entry set is marked not in use (type 0x{type:X2}); its content started at cluster {first}, {how}.";
            if (isFolder)
            {
                Assess(item, evidence);
                // A subfolder is listed only below depth 64 and only if its first cluster has not
                // been listed yet. A deleted subfolder is listed only when the bitmap shows all
                // its clusters free, so data written there later is not read as entries.
                if (clusters.Count > 0 && depth < 64 && _listed.Add(first) &&
                    (!item.Deleted || clusters.All(c => Allocated(c) == false)))
                    List(item, ReadClusters(clusters.Take(MaxListingClusters).ToList()), ClusterOffset(first), depth + 1, ct);
                else if (item.Deleted && clusters.Count > 0)
                    item.Reasons += " Its list of contents holds other data now.";
            }
            else Assess(item, evidence);
            // Skips the secondary entries already consumed; the loop step then moves past the file
            // entry itself.
            offset += secondaries * Entry;
        }
    }

    /// <summary>An exFAT timestamp with its 10 ms part and UTC offset (bit 7 set: valid, in 15-minute steps).</summary>
    private static long Stamp(uint stamp, byte tenMs, byte offset)
    {
        // Bit 7 marks the offset as valid, and the low seven bits are a signed count of 15-minute
        // steps: 0xA0 gives 32 steps, or 480 minutes, and 0xFC gives -4 steps, or -60 minutes.
        int? minutes = (offset & 0x80) != 0 ? ((sbyte)(offset << 1) >> 1) * 15 : null;
        // The high 16 bits hold the date and the low 16 bits the time.
        return DosTime((ushort)(stamp >> 16), (ushort)stamp, tenMs, minutes);
    }
}
