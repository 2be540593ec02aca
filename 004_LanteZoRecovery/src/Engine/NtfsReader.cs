/*
 * Reads an NTFS volume by taking the geometry from the boot sector and then parsing every master
 * file table record in order, following the table's own runs. Read gathers base and extension
 * records and merges extension names and data into their base. It then loads $Bitmap from record 6
 * so that Allocated can answer, and only after that calls Build, because Fill and Units consult
 * the bitmap. Build turns records into items, links each one to its parent by record number and
 * sequence, puts the unlinked ones under a Lost records folder, and finally assesses every item.
 */
using System.Buffers.Binary;
using System.Text;

namespace LanteZo.Recovery;

/// <summary>
/// Reads an NTFS volume's master file table: every record, in use or freed, with its name, parent,
/// times and unnamed data attribute (resident bytes, runs, or compressed units). A freed record's
/// clusters are checked against $Bitmap, so what other files took since is told apart.
/// </summary>
internal sealed class NtfsReader : VolumeReader
{
    /// <summary>
    /// Record 5 is the root folder and record 11 is $Extend; records below 16 are held for the file
    /// system's own metadata.
    /// </summary>
    private const int RootRecord = 5, ExtendRecord = 11, FirstUserRecord = 16;
    private readonly int _bytesPerSector;
    private readonly int _cluster;
    private readonly long _mftCluster;
    private readonly int _recordSize;
    private readonly long _clusters;
    /// <summary>
    /// One bit per cluster, set when the cluster is in use. It stays empty until Read loads it, and
    /// while it is empty Allocated gives null for every cluster.
    /// </summary>
    private byte[] _bitmap = [];

    public NtfsReader(IBlockSource source, VolumeSlot slot, byte[] boot) : base(source, slot)
    {
        _bytesPerSector = BinaryPrimitives.ReadUInt16LittleEndian(boot.AsSpan(11));
        int perCluster = boot[13];
        // Values above 0x80 give the cluster size as a negative power of two.
        _cluster = perCluster > 0x80 ? 1 << (256 - perCluster) : perCluster * _bytesPerSector;
        _mftCluster = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(0x30));
        var recordField = (sbyte)boot[0x40];
        // A positive field counts clusters per record, and a negative one gives the size as a
        // power of two: 0xF6 is -10, which means 1024 bytes.
        _recordSize = recordField > 0 ? recordField * _cluster : 1 << -recordField;
        // The total sector count at 0x28 is turned into clusters: 2,000,000 sectors of 512 bytes
        // with 4096-byte clusters make 250,000 clusters.
        _clusters = BinaryPrimitives.ReadInt64LittleEndian(boot.AsSpan(0x28)) * _bytesPerSector / _cluster;
        // Record size and MFT place are checked before anything is read at them.
        if (_recordSize is < 256 or > 65536 || _mftCluster <= 0 || _mftCluster >= _clusters)
            throw new InvalidDataException("The NTFS boot sector gives an impossible MFT place or record size.");
    }

    public override string FileSystem => "NTFS";
    public override int ClusterSize => _cluster;

    /// <summary>
    /// Cluster numbers count from the partition's start, so offsets add the slot's offset.
    /// </summary>
    private long ClusterOffset(long cluster) => Slot.Offset + cluster * _cluster;

    private bool? Allocated(long cluster)
    {
        // The answer is bit (cluster mod 8) of byte (cluster / 8): cluster 10 is bit 2 of byte 1.
        // Clusters past the loaded bitmap give null.
        var index = cluster >> 3;
        if (index >= _bitmap.Length) return null;
        return (_bitmap[index] & (1 << (int)(cluster & 7))) != 0;
    }

    /// <summary>One parsed record: what the scan keeps of it.</summary>
    private sealed class Record
    {
        public long Number;
        public ushort Sequence;
        public bool InUse, Directory;
        /// <summary>
        /// Zero for a base record; otherwise the number of the base record this extension belongs
        /// to.
        /// </summary>
        public long BaseRecord;
        public string? Name;
        /// <summary>
        /// The namespace of the kept name: -1 until a name is read, and 2 for a DOS 8.3 name that a
        /// later name of another kind may replace.
        /// </summary>
        public int NameSpace = -1;
        public long Parent = -1;
        public ushort ParentSequence;
        public long Created, Modified;
        public DataAttribute? Data;
        public string? VolumeName;
        /// <summary>
        /// Set when the record has an attribute list, so parts of it may sit in extension records.
        /// </summary>
        public bool HasList;
    }

    private sealed class DataAttribute
    {
        public byte[]? Resident;
        /// <summary>
        /// RealSize is the data's length, InitSize how much of it was written and AllocatedSize the
        /// space reserved. For non-resident data, only the piece that starts at VCN 0 sets them.
        /// </summary>
        public long RealSize, InitSize, AllocatedSize;
        public int CompressionUnit;
        public bool Compressed;
        /// <summary>(first VCN, runs) pieces, from the base record and any extension records.</summary>
        public List<(long Vcn, List<(long Lcn, long Count)> Runs)> Pieces = [];
    }

    public override RecoveryVolume Read(CancellationToken ct)
    {
        // Record 0 describes the MFT itself, and its data runs say where all other records lie, so
        // it is read straight from the boot sector's MFT cluster.
        var mftRecord = ReadRecordAt(ClusterOffset(_mftCluster), 0)
            ?? throw new InvalidDataException("The MFT's first record ($MFT) is unreadable.");
        var mftData = mftRecord.Data ?? throw new InvalidDataException("$MFT has no data attribute.");
        var mftRuns = Flatten(mftData);
        var records = new Dictionary<long, Record>();
        var extensions = new List<Record>();
        long number = 0;
        var buffer = new byte[_recordSize];
        // Only as many records as the MFT's data length holds are parsed, even if its runs reach
        // further.
        var total = mftData.RealSize / _recordSize;
        var filled = 0;
        foreach (var (lcn, count) in mftRuns)
        {
            // Where clusters are smaller than records, a record may begin in one run and end in the next.
            for (var at = 0L; at < count * _cluster && number < total; )
            {
                // take is the smaller of what the current record still lacks and what the run
                // still holds. With 512-byte clusters, a 1024-byte record fills over two passes;
                // with 4096-byte clusters, four records come from one cluster.
                var take = (int)Math.Min(_recordSize - filled, count * _cluster - at);
                // A sparse run, with a negative LCN, yields zeroed bytes, which Parse rejects for
                // lacking the FILE signature.
                if (lcn < 0) buffer.AsSpan(filled, take).Clear();
                else Source.ReadPadded(ClusterOffset(lcn) + at, buffer.AsSpan(filled, take));
                at += take;
                if ((filled += take) < _recordSize) continue;
                filled = 0;
                ct.ThrowIfCancellationRequested();
                // The record number rises for every slot, whether it parses or not, so numbers
                // stay tied to positions in the MFT.
                if (Parse(buffer, number++) is not { } record) continue;
                // Extensions wait until every base record is known, because an extension may come
                // before its base in the table.
                if (record.BaseRecord != 0) extensions.Add(record);
                else records[record.Number] = record;
            }
        }
        // Names and data attributes moved to extension records (through an attribute list) join their base record.
        foreach (var extension in extensions)
        {
            if (!records.TryGetValue(extension.BaseRecord, out var owner)) continue;
            // An extension's name replaces the owner's when the owner has no name, or holds only a
            // DOS name and the extension's name is of another kind.
            if (extension.Name is not null && (owner.Name is null || (owner.NameSpace == 2 && extension.NameSpace != 2)))
                (owner.Name, owner.NameSpace, owner.Parent, owner.ParentSequence) = (extension.Name, extension.NameSpace, extension.Parent, extension.ParentSequence);
            if (extension.Data is null) continue;
            // Data pieces are appended in whatever order they come, and Flatten sorts them by
            // first VCN later.
            if (owner.Data is null) owner.Data = extension.Data;
            else owner.Data.Pieces.AddRange(extension.Data.Pieces);
        }
        // Record 6 is $Bitmap, and it has to be loaded before Build, whose Fill checks deleted
        // clusters against it; record 3 is $Volume, which gives the label.
        if (records.TryGetValue(6, out var bitmapRecord) && bitmapRecord.Data is { } bitmapData)
            _bitmap = ReadData(bitmapData, (int)Math.Min(bitmapData.RealSize, int.MaxValue));
        var volume = NewVolume(new RecoveryItem { Name = "", IsFolder = true, Record = "MFT record 5" },
            records.TryGetValue(3, out var volumeRecord) ? volumeRecord.VolumeName : null);
        if (_bitmap.Length == 0) volume.Warnings.Add("$Bitmap is unreadable, so whether a deleted file's clusters were reused is unknown.");
        if (records.Values.Any(r => r.HasList && r.Data is null))
            volume.Warnings.Add("Some records keep their data in extension records that could not be read.");
        // Free space is counted bit by bit over the clusters the bitmap covers, 8 clusters per
        // byte, up to the volume's cluster count.
        volume.FreeBytes = _bitmap.Length == 0 ? null : Enumerable.Range(0, (int)Math.Min(_clusters, (long)_bitmap.Length * 8)).LongCount(c => Allocated(c) == false) * _cluster;
        Build(records, volume, ct);
        return volume;
    }

    private void Build(Dictionary<long, Record> records, RecoveryVolume volume, CancellationToken ct)
    {
        // The root record maps to the volume's root item, so children that name parent 5 attach to
        // it.
        var items = new Dictionary<long, RecoveryItem> { [RootRecord] = volume.Root };
        foreach (var record in records.Values)
        {
            ct.ThrowIfCancellationRequested();
            // Metadata records below 16 and records with no name get no item.
            if (record.Number == RootRecord || record.Number < FirstUserRecord || record.Name is null) continue;
            var item = new RecoveryItem
            {
                Name = record.Name,
                IsFolder = record.Directory,
                Deleted = !record.InUse,
                Size = record.Directory ? -1 : record.Data?.RealSize ?? 0,
                Created = record.Created,
                Modified = record.Modified,
                Record = "MFT record " + record.Number,
            };
            if (!record.Directory) Fill(item, record);
            items[record.Number] = item;
        }
        // Items whose parent cannot be confirmed go here, and this folder joins the tree only if
        // it gets at least one child.
        var orphans = new RecoveryItem { Name = "Lost records", IsFolder = true, Pseudo = true, Record = "records whose folder is gone",
            Reasons = "MFT records whose folder record is gone or was reused; where they stood is unknown." };
        foreach (var record in records.Values)
        {
            if (!items.TryGetValue(record.Number, out var item) || record.Number == RootRecord) continue;
            // Metadata files live in $Extend; they are no user items.
            if (record.Parent == ExtendRecord) { items.Remove(record.Number); continue; }
            // A parent is accepted only if it is a folder whose sequence matches the child's
            // reference. A reference to sequence 4 matches a live parent at 4 or a freed parent
            // now at 5, but not a record reused under any other sequence.
            var parent = items.GetValueOrDefault(record.Parent);
            // A freed folder's sequence number went up by one when it was freed.
            var owner = parent is not null && records.TryGetValue(record.Parent, out var parentRecord) && parentRecord.Directory &&
                (parentRecord.Sequence == record.ParentSequence || (!parentRecord.InUse && parentRecord.Sequence == (ushort)(record.ParentSequence + 1)))
                ? parent : null;
            // Loops walks up from the candidate parent, and if it reaches the item itself,
            // attaching would close a cycle, so the item goes to the lost folder instead.
            if (owner is not null && !Loops(item, owner)) { item.Parent = owner; owner.Children.Add(item); }
            else { item.Parent = orphans; orphans.Children.Add(item); }
        }
        // Assessment runs after all links are made, because Evidence reads the resident bytes and
        // extents that Fill set on the item.
        foreach (var (number, item) in items)
        {
            if (number == RootRecord) continue;
            var record = records[number];
            Assess(item, Evidence(item, record));
        }
        if (orphans.Children.Count > 0)
        {
            orphans.Parent = volume.Root;
            volume.Root.Children.Add(orphans);
            volume.Orphans = orphans;
        }
    }

    private static bool Loops(RecoveryItem item, RecoveryItem parent)
    {
        for (var at = parent; at is not null; at = at.Parent)
            if (ReferenceEquals(at, item)) return true;
        return false;
    }

    /// <summary>
    /// In-use records are reported as such. Freed ones name the record's sequence and, for files,
    /// whether the data is resident, has no runs or lies in extents; three extents read "in 3
    /// extents".
    /// </summary>
    private static string Evidence(RecoveryItem item, Record record)
    {
        var kind = record.Directory ? "folder" : "file";
        if (!item.Deleted) return $"MFT record {record.Number} is in use: the {kind} is not deleted.";
        var where = item.IsFolder ? "" : item.Resident is not null ? " Its data is resident in the record."
            : item.Extents.Count == 0 ? " It has no data runs." : $" Its data lies in {item.Extents.Count} extent{(item.Extents.Count == 1 ? "" : "s")}" +
              (item.Compressed is null ? "." : ", NTFS-compressed.");
        return $"MFT record {record.Number} is marked free (sequence {record.Sequence}); the {kind} was deleted." + where;
    }

    /// <summary>
    /// Resident data is kept as bytes and needs no clusters. Otherwise each run becomes either a
    /// hole or clusters passed with Allocated, so a deleted file's clusters are checked against
    /// $Bitmap.
    /// </summary>
    private void Fill(RecoveryItem item, Record record)
    {
        if (record.Data is not { } data) return;
        if (data.Resident is { } bytes) { item.Resident = bytes; return; }
        item.ValidLength = data.InitSize;
        var runs = Flatten(data);
        foreach (var (lcn, count) in runs)
        {
            if (lcn < 0) AddExtent(item, -1, count * _cluster, ExtentState.Hole);
            else AddClusters(item, lcn, count, ClusterOffset, Allocated, _clusters, 0);
        }
        // Runs kept in an extension record that is gone leave the rest of the file without a place.
        var mapped = runs.Sum(r => r.Count) * _cluster;
        // needed is the real size rounded up to whole clusters, or the allocated size for
        // compressed data. For example, 5000 bytes with 4096-byte clusters need 8192, so runs that
        // map only 4096 add a lost extent of 4096 bytes.
        var needed = (data.Compressed ? data.AllocatedSize : data.RealSize + _cluster - 1) / _cluster * _cluster;
        if (mapped < needed) AddExtent(item, -1, needed - mapped, ExtentState.Lost);
        if (data.Compressed && data.CompressionUnit > 0) item.Compressed = Units(item, runs, data.CompressionUnit);
    }

    /// <summary>Splits a compressed file's runs into compression units of 2^unit clusters.</summary>
    private CompressedLayout Units(RecoveryItem item, List<(long Lcn, long Count)> runs, int unit)
    {
        // The runs are first laid out as one entry per cluster, with -1 for sparse ones, and then
        // cut into units of perUnit clusters, so unit 4 gives 16 clusters per unit. Adjacent
        // clusters within a unit merge into one piece.
        var perUnit = 1L << unit;
        var clusters = new List<long>();
        foreach (var (lcn, count) in runs)
            for (var i = 0L; i < count; i++) clusters.Add(lcn < 0 ? -1 : lcn + i);
        var units = new List<CompressedUnit>();
        for (var first = 0; first < clusters.Count; first += (int)perUnit)
        {
            var pieces = new List<(long Offset, long Length)>();
            var lost = false;
            var real = 0;
            for (var i = first; i < Math.Min(clusters.Count, first + perUnit); i++)
            {
                if (clusters[i] < 0) continue;
                real++;
                var offset = ClusterOffset(clusters[i]);
                // A unit counts as lost when a deleted file's cluster there is not known to be
                // free, or when any of its clusters lies past the end of the source.
                lost |= item.Deleted && Allocated(clusters[i]) != false || offset + _cluster > Source.Length;
                if (pieces.Count > 0 && pieces[^1].Offset + pieces[^1].Length == offset) pieces[^1] = (pieces[^1].Offset, pieces[^1].Length + _cluster);
                else pieces.Add((offset, _cluster));
            }
            // A unit with no real clusters is sparse, a fully backed one is stored as is, and a
            // partly backed one holds compressed data.
            var kind = real == 0 ? CompressedUnitKind.Sparse : real == perUnit ? CompressedUnitKind.Stored : CompressedUnitKind.Compressed;
            units.Add(new CompressedUnit(pieces, kind, lost));
        }
        // The unit size is given in bytes: 16 clusters of 4096 bytes make 65536.
        return new CompressedLayout((int)(perUnit * _cluster), units);
    }

    /// <summary>
    /// Orders the pieces by first VCN, so runs from extension records fall into file order.
    /// </summary>
    private static List<(long Lcn, long Count)> Flatten(DataAttribute data)
    {
        var runs = new List<(long, long)>();
        foreach (var piece in data.Pieces.OrderBy(p => p.Vcn)) runs.AddRange(piece.Runs);
        return runs;
    }

    /// <summary>Reads a non-resident attribute's first <paramref name="length"/> bytes.</summary>
    private byte[] ReadData(DataAttribute data, int length)
    {
        if (data.Resident is { } resident) return resident;
        var bytes = new byte[length];
        var at = 0;
        foreach (var (lcn, count) in Flatten(data))
        {
            // Each run is read only up to length, and sparse runs leave zeros in place.
            var take = (int)Math.Min(count * _cluster, length - at);
            if (take <= 0) break;
            if (lcn >= 0) Source.ReadPadded(ClusterOffset(lcn), bytes.AsSpan(at, take));
            at += take;
        }
        return bytes;
    }

    private Record? ReadRecordAt(long offset, long number)
    {
        var buffer = Source.ReadBytes(offset, _recordSize);
        return Parse(buffer, number);
    }

    /// <summary>Parses one MFT record after undoing its update sequence; null when it is no valid record.</summary>
    private Record? Parse(byte[] buffer, long number)
    {
        var span = buffer.AsSpan();
        if (!span[..4].SequenceEqual("FILE"u8)) return null;
        int usaOffset = BinaryPrimitives.ReadUInt16LittleEndian(span[4..]);
        int usaCount = BinaryPrimitives.ReadUInt16LittleEndian(span[6..]);
        // The update sequence array must fit inside the record and hold at least one sector entry
        // beyond the sequence number itself.
        if (usaOffset + usaCount * 2 > _recordSize || usaCount < 2) return null;
        var usn = BinaryPrimitives.ReadUInt16LittleEndian(span[usaOffset..]);
        for (var i = 1; i < usaCount; i++)
        {
            // The last two bytes of each 512-byte stride must equal the update sequence number,
            // and they are then replaced by the saved bytes from the array. With a 1024-byte
            // record and a count of 3, bytes 510 and 1022 are restored.
            var end = i * 512 - 2;
            if (end + 2 > _recordSize) break;
            // A torn write leaves a sector whose last two bytes do not carry the sequence number.
            if (BinaryPrimitives.ReadUInt16LittleEndian(span[end..]) != usn) return null;
            span.Slice(usaOffset + i * 2, 2).CopyTo(span[end..]);
        }
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(span[0x16..]);
        var record = new Record
        {
            Number = number,
            Sequence = BinaryPrimitives.ReadUInt16LittleEndian(span[0x10..]),
            InUse = (flags & 1) != 0,
            Directory = (flags & 2) != 0,
            BaseRecord = (long)(BinaryPrimitives.ReadUInt64LittleEndian(span[0x20..]) & 0xFFFFFFFFFFFF),
        };
        // Attributes start at the offset held at 0x14 and are walked by their own lengths until
        // the 0xFFFFFFFF end marker. A length under 16, or one that runs past the record, stops
        // the walk.
        int at = BinaryPrimitives.ReadUInt16LittleEndian(span[0x14..]);
        while (at + 16 <= _recordSize)
        {
            var type = BinaryPrimitives.ReadUInt32LittleEndian(span[at..]);
            if (type == 0xFFFFFFFF) break;
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[(at + 4)..]);
            if (length < 16 || at + length > _recordSize) break;
            var attribute = span.Slice(at, length);
            Attribute(record, type, attribute);
            at += length;
        }
        return record;
    }

    /// <summary>
    /// Handles the attributes the scan uses: standard information (0x10) for times, the attribute
    /// list (0x20) as a flag, the file name (0x30) for name and parent, the volume name (0x60), and
    /// the unnamed data attribute (0x80).
    /// </summary>
    private static void Attribute(Record record, uint type, ReadOnlySpan<byte> attribute)
    {
        var nonResident = attribute[8] != 0;
        var nameLength = attribute[9];
        static ReadOnlySpan<byte> Resident(ReadOnlySpan<byte> attribute)
        {
            var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(attribute[0x10..]);
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(attribute[0x14..]);
            // An out-of-bounds value gives an empty span rather than reading past the attribute.
            return offset + length <= attribute.Length ? attribute.Slice(offset, length) : [];
        }
        switch (type)
        {
            case 0x10 when !nonResident:
                var information = Resident(attribute);
                if (information.Length >= 16)
                {
                    // The creation time is the first 8 bytes and the modification time the next 8.
                    record.Created = FileTime(BinaryPrimitives.ReadInt64LittleEndian(information));
                    record.Modified = FileTime(BinaryPrimitives.ReadInt64LittleEndian(information[8..]));
                }
                break;
            case 0x20:
                record.HasList = true;
                break;
            case 0x30 when !nonResident:
                var name = Resident(attribute);
                // The fixed part of a file name is 0x42 bytes, and the length byte at 0x40 counts
                // UTF-16 characters.
                if (name.Length < 0x42) break;
                var space = name[0x41];
                var chars = name[0x40];
                // The DOS 8.3 name is taken only when no other name is there.
                if (record.Name is not null && (space == 2 || record.NameSpace != 2)) break;
                if (0x42 + chars * 2 > name.Length) break;
                // The parent reference packs the record number into 48 bits and its sequence into
                // the top 16.
                var reference = BinaryPrimitives.ReadUInt64LittleEndian(name);
                record.Parent = (long)(reference & 0xFFFFFFFFFFFF);
                record.ParentSequence = (ushort)(reference >> 48);
                record.Name = Encoding.Unicode.GetString(name.Slice(0x42, chars * 2));
                record.NameSpace = space;
                break;
            case 0x60 when !nonResident:
                record.VolumeName = Encoding.Unicode.GetString(Resident(attribute));
                break;
            case 0x80 when nameLength == 0:
                var data = record.Data ??= new DataAttribute();
                if (!nonResident)
                {
                    data.Resident = Resident(attribute).ToArray();
                    data.RealSize = data.InitSize = data.AllocatedSize = data.Resident.Length;
                    break;
                }
                var firstVcn = BinaryPrimitives.ReadInt64LittleEndian(attribute[0x10..]);
                // Sizes and the compression unit appear only in the piece that starts at VCN 0;
                // later pieces only add runs.
                if (firstVcn == 0)
                {
                    data.CompressionUnit = BinaryPrimitives.ReadUInt16LittleEndian(attribute[0x22..]);
                    data.AllocatedSize = BinaryPrimitives.ReadInt64LittleEndian(attribute[0x28..]);
                    data.RealSize = BinaryPrimitives.ReadInt64LittleEndian(attribute[0x30..]);
                    data.InitSize = BinaryPrimitives.ReadInt64LittleEndian(attribute[0x38..]);
                    // A nonzero low byte of the flags at offset 12 marks the data as compressed.
                    data.Compressed = (BinaryPrimitives.ReadUInt16LittleEndian(attribute[12..]) & 0x00FF) != 0;
                }
                // The run list starts at the offset held at 0x20 in the attribute.
                data.Pieces.Add((firstVcn, Runs(attribute[BinaryPrimitives.ReadUInt16LittleEndian(attribute[0x20..])..])));
                break;
        }
    }

    /// <summary>Decodes a run list: each run's length and its start relative to the last, none for a sparse run.</summary>
    private static List<(long Lcn, long Count)> Runs(ReadOnlySpan<byte> list)
    {
        var runs = new List<(long, long)>();
        long lcn = 0;
        var at = 0;
        while (at < list.Length && list[at] != 0)
        {
            // The header byte's low nibble gives the size of the length field and the high nibble
            // the size of the offset field, both little-endian. An offset size of zero marks a
            // sparse run.
            int lengthBytes = list[at] & 15, offsetBytes = list[at] >> 4;
            if (lengthBytes == 0 || lengthBytes > 8 || offsetBytes > 8 || at + 1 + lengthBytes + offsetBytes > list.Length) break;
            long count = 0;
            for (var i = lengthBytes - 1; i >= 0; i--) count = (count << 8) | list[at + 1 + i];
            if (offsetBytes == 0) runs.Add((-1, count));
            else
            {
                // The offset is signed, with its top byte sign-extended. For example, header 0x21
                // with length byte 0x18 and offset bytes 0x00 0xFF gives 24 clusters that start
                // 256 clusters before the previous run.
                long delta = (sbyte)list[at + lengthBytes + offsetBytes];
                for (var i = offsetBytes - 2; i >= 0; i--) delta = (delta << 8) | list[at + 1 + lengthBytes + i];
                lcn += delta;
                runs.Add((lcn, count));
            }
            at += 1 + lengthBytes + offsetBytes;
        }
        return runs;
    }

    /// <summary>
    /// Converts 100-ns ticks since 1601 into DateTime ticks; zero or out-of-range values give 0.
    /// </summary>
    private static long FileTime(long value) =>
        value > 0 && value < DateTime.MaxValue.ToFileTimeUtc() ? DateTime.FromFileTimeUtc(value).Ticks : 0;
}
