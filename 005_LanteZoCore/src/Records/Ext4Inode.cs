using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace LanteZo.Core.Records;

/// <summary>
/// Reads one ext4 inode and the checksums the format can prove it by:
/// the metadata checksum ext4 writes into it,
/// and the one in the block group descriptor that says where its inode table is.
/// </summary>
/// <remarks>
/// An inode is the file: where its <i>name</i> is to be found in the directory
/// records, the inode holds the file's kind and permissions, who owns it, when it was
/// changed, and how long it is.
/// The numbering starts at 1.
/// On a volume made <i>without</i> the <c>metadata_csum</c> feature
/// — or made by GNU Hurd, which reuses those fields of the inode — there is
/// no checksum to check, and the result says so.
/// </remarks>
public sealed class Ext4Inode
{
    /// <summary>
    /// The size of an inode on a revision-0 volume, and of the part of every inode that comes before its extra fields.
    /// </summary>
    private const int OldInodeSize = 128;

    public uint Number { get; private init; }

    public uint Group { get; private init; }

    public ulong InodeTable { get; private init; }

    public uint Index { get; private init; }

    public uint InodesPerGroup { get; private init; }

    public long Offset { get; private init; }

    public int BlockSize { get; private init; }

    public int InodeSize { get; private init; }

    public int DescriptorSize { get; private init; }

    /// <summary>The 128 bytes, or however many this volume's inodes are.</summary>
    public byte[] Raw { get; private init; } = Array.Empty<byte>();

    public ushort Mode { get; private init; }

    public ushort Links { get; private init; }

    public uint Uid { get; private init; }

    public uint Gid { get; private init; }

    public ulong Size { get; private init; }

    /// <summary>
    /// Counted in 512-byte units.
    /// </summary>
    public ulong Blocks { get; private init; }

    public uint Flags { get; private init; }

    public uint Generation { get; private init; }

    public uint DeletionTime { get; private init; }

    public ushort ExtraSize { get; private init; }

    /// <summary>
    /// A moment in ext4: 32 bits' worth of seconds plus, in an inode big enough to have an
    /// extra word for the time, extra bits for an epoch and nanoseconds.
    /// </summary>
    public readonly record struct Timestamp(long Seconds, uint Nanoseconds) : IComparable<Timestamp>
    {
        public int CompareTo(Timestamp other) => (Seconds, Nanoseconds).CompareTo((other.Seconds, other.Nanoseconds));
    }

    /// <summary>When the file was last accessed.</summary>
    public Timestamp Accessed { get; private init; }

    /// <summary>When the inode itself — its permissions, its links, its size — was changed.</summary>
    public Timestamp Changed { get; private init; }

    /// <summary>When the file's <i>contents</i> were last changed.</summary>
    public Timestamp Modified { get; private init; }

    /// <summary>When the inode was created — only an inode bigger than the classic 128 bytes keeps this.</summary>
    public Timestamp? Born { get; private init; }

    /// <summary>
    /// Whether the timestamps keep their sub-second part in the space this inode has for them.
    /// False on an inode too small to have any, where the seconds run out in 2038 and nothing more precise is kept.
    /// </summary>
    public bool KeepsNanoseconds { get; private init; }

    /// <summary>
    /// The file's version number.
    /// Null on a volume the GNU Hurd made, which keeps other data in this field.
    /// </summary>
    public ulong? Version { get; private init; }

    /// <summary>Whether the inode is big enough to have had an upper 32 bits of the version.</summary>
    public bool VersionHasHigh { get; private init; }

    /// <summary>The checksum stored in the inode.</summary>
    public uint StoredChecksum { get; private init; }

    /// <summary>
    /// The CRC-32C of the inode, or null when
    /// this volume does not checksum its inodes (no <c>metadata_csum</c>,
    /// or GNU Hurd, which keeps other data in those fields)
    /// or its superblock names an algorithm other than crc32c.
    /// The checksum as the kernel would store it:
    /// 32 bits on an inode with room for them, only the low 16 on one without.
    /// </summary>
    public uint? ComputedChecksum { get; private init; }

    /// <summary>Whether the inode has the upper half of its checksum to show.</summary>
    public bool ChecksumHasHigh { get; private init; }

    /// <summary>Why the inode's checksum was not computed; null when it was.</summary>
    public string? NoChecksum { get; private init; }

    /// <summary>Whether those two are equal; null when there is no checksum to compute.</summary>
    public bool? ChecksumMatches
        => ComputedChecksum is { } computed ? computed == StoredChecksum : null;

    /// <summary>
    /// Whether the seed ext4 starts the checksum with came from the superblock
    /// (the <c>-O metadata_csum_seed</c> feature) rather than from the UUID.
    /// </summary>
    public bool SeedInSuperblock { get; private init; }

    /// <summary>
    /// Whether the superblock's own checksum matches it.
    /// Null on a volume without metadata_csum, or whose superblock names an algorithm other than crc32c.
    /// </summary>
    public bool? SuperblockChecksumMatches { get; private init; }

    /// <summary>
    /// Whether the checksum of the block group descriptor that says where this inode's table is matches it.
    /// Null on a volume without metadata_csum, or whose superblock names an algorithm other than crc32c.
    /// </summary>
    public bool? DescriptorChecksumMatches { get; private init; }

    /// <summary>What was found wrong with the inode or its group without stopping it being read.</summary>
    public IReadOnlyList<string> Notes { get; private init; } = Array.Empty<string>();

    /// <summary>Reads one inode off a volume, or says why there is none.</summary>
    /// <param name="read">Any number of bytes of the volume, by where they are.</param>
    /// <param name="number">An inode's number, from 1.</param>
    /// <param name="problem">Why no inode was read, when none was.</param>
    public static Ext4Inode? Read(Func<long, int, byte[]> read, ulong number, out string? problem)
    {
        string? failure = null;
        byte[]? cpy(long offset, int count, string what)
        {
            // A shorter result than asked for means the volume ended. A longer one is cut to
            // count, so callers always get exactly count bytes.
            try { var copy = read(offset, count); if (copy.Length >= count) return copy.Length == count ? copy : copy[..count]; failure = $"The volume ends before {what} (byte {offset:N0})."; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failure = $"The volume could not be read at byte {offset:N0} ({what}): {ex.Message}"; }
            return null;
        }
        problem = null;

        // The superblock is always at byte 1024 and 1024 bytes long, whatever the block size.
        var sb = cpy(1024, 1024, "its superblock");
        if (sb is null)
            return Fail(failure, out problem);
        if (U16(sb, 56) is not 0xEF53)
            return Fail("It is not an ext2, ext3, or ext4 volume: its superblock has no 0xEF53 signature.", out problem);
        var revision = U32(sb, 76);
        var incompat = U32(sb, 96);
        var ro = U32(sb, 100);
        var logBlockSize = U32(sb, 24);
        if (logBlockSize > 6)
            return Fail($"Its superblock's block size (2^(10 + {logBlockSize:N0}) bytes) is not one of ext4's, 1 to 64 KiB.", out problem);
        var blockSize = 1024 << (int)logBlockSize;
        var inodeSize = revision == 0 ? OldInodeSize : U16(sb, 88);
        if (inodeSize < OldInodeSize || inodeSize > blockSize || !BitOperations.IsPow2(inodeSize))
            return Fail($"Its superblock's inode size ({inodeSize:N0} bytes) is not a power of two from 128 to the block size ({blockSize:N0} bytes).", out problem);
        var bits64 = (incompat & 0x80) != 0;
        // Only a 64-bit volume reads the descriptor size at 254; otherwise descriptors are 32
        // bytes, whatever that field holds.
        var descriptorSize = bits64 ? U16(sb, 254) : 32;
        if (bits64 && (descriptorSize < 64 || descriptorSize > 1024 || !BitOperations.IsPow2(descriptorSize)))
            return Fail($"Its superblock's group descriptor size ({descriptorSize:N0} bytes) is not a power of two from 64 to 1,024, as a 64-bit volume needs.", out problem);
        var blocksPerGroup = U32(sb, 32);
        var inodesPerGroup = U32(sb, 40);
        var inodes = U32(sb, 0);
        var firstDataBlock = U32(sb, 20);
        var bigalloc = (ro & 0x200) != 0;
        // One bitmap block has 8 × blockSize bits, one per block. Under bigalloc the bitmap counts
        // clusters instead, so this bound is not applied.
        if (blocksPerGroup == 0 || (!bigalloc && blocksPerGroup > 8 * blockSize))
            return Fail($"Its superblock's blocks per group ({blocksPerGroup:N0}) is not from 1 to {8 * blockSize:N0}.", out problem);
        // A group holds at least one block's worth of inodes, and no more than one inode bitmap
        // block can track.
        if (inodesPerGroup < blockSize / inodeSize || inodesPerGroup > 8 * blockSize)
            return Fail($"Its superblock's inodes per group ({inodesPerGroup:N0}) is not from {blockSize / inodeSize:N0} to {8 * blockSize:N0}.", out problem);
        var blocksTotalLarge = (ulong)U32(sb, 4) | (bits64 ? (ulong)U32(sb, 336) << 32 : 0);
        // The upper bound keeps every block number times the block size inside a long, so later
        // byte offsets cannot overflow.
        if (blocksTotalLarge <= firstDataBlock || blocksTotalLarge > long.MaxValue / (ulong)blockSize)
            return Fail($"Its superblock's block count ({blocksTotalLarge:N0}) is not a volume's: it must be past the first data block ({firstDataBlock:N0}) and fit a device.", out problem);
        // This is a ceiling division. For example, 32,769 blocks, a first data block of 1 and
        // 8,192 blocks per group give (32,768 + 8,191) / 8,192 = 4 groups, the last one partial.
        var blockGroups = (blocksTotalLarge - firstDataBlock + blocksPerGroup - 1) / blocksPerGroup;

        if (number == 0)
            return Fail("There is no inode 0: ext4 numbers inodes from 1.", out problem);
        if (number > inodes)
            return Fail($"Inode {number:N0} is not on this volume, which has {inodes:N0} inodes.", out problem);
        // Numbering starts at 1, so with 8,192 inodes per group, inode 8,193 is group 1, index 0.
        var group = (number - 1) / inodesPerGroup;
        var index = (uint)((number - 1) % inodesPerGroup);
        if (group >= blockGroups)
            return Fail($"Inode {number:N0} would be in block group {group:N0}, but the volume has {blockGroups:N0}.", out problem);

        // The group descriptors follow the block the superblock is in, a block of them at a time;
        // under meta_bg, from the first meta block group on, each block of them sits instead at the
        // start of the first group it describes, after that group's superblock copy, if it has one.
        var superblockBlock = blockSize == 1024 ? 1UL : 0UL;
        // With 4 KiB blocks and 64-byte descriptors, a block holds 64 descriptors, so group 130's
        // descriptor is in descriptor block 2, slot 2.
        var descriptorsPer = (ulong)blockSize / (ulong)descriptorSize;
        var descriptorBlock = group / descriptorsPer;
        ulong table;
        // Without meta_bg (incompat 0x10), or before s_first_meta_bg at byte 260, descriptor
        // blocks follow straight after the superblock's block. With 1 KiB blocks the superblock is
        // block 1; otherwise it is inside block 0.
        if ((incompat & 0x10) == 0 || descriptorBlock < U32(sb, 260))
            table = superblockBlock + descriptorBlock + 1;
        else
        {
            var begin = descriptorBlock * descriptorsPer;
            table = (ulong)((long)begin * blocksPerGroup + firstDataBlock + (HasSuperblock(sb, begin) ? 1 : 0)
                + (blockSize == 1024 && descriptorBlock == 0 && firstDataBlock == 0 ? 1 : 0));
        }
        if (table >= blocksTotalLarge)
            return Fail($"Block group {group:N0}'s descriptor would be at block {table:N0}, past the end of the volume ({blocksTotalLarge:N0} blocks).", out problem);
        var d = cpy((long)table * blockSize + (long)(group % descriptorsPer) * descriptorSize, descriptorSize, $"block group {group:N0}'s descriptor");
        if (d is null)
            return Fail(failure, out problem);
        var inodeTable = (ulong)U32(d, 8) | (bits64 ? (ulong)U32(d, 40) << 32 : 0);
        // For example, 8,192 inodes of 256 bytes in 4 KiB blocks take 512 blocks.
        var tableBlocks = (ulong)(((long)inodesPerGroup * inodeSize + blockSize - 1L) / blockSize);
        // The end of the table is tested as a subtraction so it cannot overflow; the first test
        // already keeps inodeTable below the block count.
        if (inodeTable <= superblockBlock || inodeTable >= blocksTotalLarge || tableBlocks > blocksTotalLarge - inodeTable)
            return Fail($"Block group {group:N0}'s inode table (block {inodeTable:N0}, {tableBlocks:N0} blocks long) is not inside the volume's blocks {superblockBlock + 1UL:N0} to {blocksTotalLarge - 1UL:N0}.", out problem);
        var notes = new List<string>();
        // Bit 1 of bg_flags is INODE_UNINIT. It is only noted here, and the inode is still read.
        if ((U16(d, 18) & 1) != 0)
            notes.Add($"Block group {group:N0} is marked as not having its inode table set up (INODE_UNINIT), so none of its inodes should be in use.");

        // For example, table block 1,058, 4 KiB blocks, index 5 and 256-byte inodes put the inode
        // at byte 1,058 × 4,096 + 1,280.
        var offset = (long)inodeTable * blockSize + index * inodeSize;
        var raw = cpy(offset, inodeSize, $"inode {number:N0}");
        if (raw is null)
            return Fail(failure, out problem);

        var extra = 0;
        var extraSize = inodeSize > OldInodeSize ? U16(raw, OldInodeSize) : (ushort)0;
        // A bad i_extra_isize leaves extra at 0. The times, creation time, version high half and
        // checksum high half then fall back to their 128-byte forms, while Raw still holds the
        // whole inode.
        if (OldInodeSize + extraSize > inodeSize || (extraSize & 3) != 0)
            notes.Add($"Its i_extra_isize ({extraSize:N0}) is {(OldInodeSize + extraSize > inodeSize ? $"past the end of its {inodeSize:N0} bytes" : "not a multiple of 4")}: the kernel refuses such an inode, and its fields after byte 128 were not read.");
        else extra = extraSize;

        // The checksum seed: the superblock's own under metadata_csum_seed, otherwise the
        // crc32c of the volume's UUID. The inode's checksum is computed over the inode with
        // its checksum fields zeroed, the descriptor's over the descriptor with its own zeroed.
        var hurd = U32(sb, 72) is 1;
        var seedIn = (incompat & 0x2000) != 0;
        // The order decides which reason is reported when several hold: no metadata_csum first,
        // then an unknown algorithm byte at 373, then the Hurd creator.
        var algorithm = (ro & 0x400) == 0 ? "none: this volume does not checksum its inodes (it was made without metadata_csum)"
            : sb[373] is not 1 ? $"not checked: the superblock names checksum algorithm {sb[373]}, and ext4 knows only crc32c (1)"
            : hurd ? "none: the GNU Hurd made this volume, and its inodes keep other data where the checksum would be"
            : null;
        // A seed exists only under metadata_csum with algorithm 1. Under metadata_csum_seed it is
        // s_checksum_seed at byte 624; otherwise it is the crc32c of the 16-byte UUID at byte 104,
        // started from 0xFFFFFFFF and not inverted.
        var seed = (ro & 0x400) is 0 || sb[373] is not 1 ? (uint?)null : seedIn ? U32(sb, 624) : Crc32C(0xFFFFFFFF, sb.AsSpan(104, 16));
        // This is true when i_extra_isize is at least 4, which puts i_checksum_hi at bytes 130 and
        // 131 inside the inode.
        var extended = Fits(130, 2, extra);
        var computed = seed is { } s && !hurd ? (uint?)InodeChecksum(s, (uint)number, raw, extended) : null;
        // Computed even without a seed, but it is only compared when seed is set.
        var descriptorSum = DescriptorChecksum(seed ?? 0, (uint)group, d);
        var size = (ulong)U32(raw, 4) | (ulong)U32(raw, 108) << 32;
        var flags = U32(raw, 32);
        var blocks = (ulong)U32(raw, 28);
        if (!hurd && (ro & 0x8) != 0)
        {
            // huge_file: i_blocks has 16 more bits, and counts filesystem blocks rather than 512-byte sectors where inode flag 0x40000 is set.
            blocks |= (ulong)U16(raw, 116) << 32;
            // A block is 2^(10 + logBlockSize) bytes, so shifting by logBlockSize + 1 turns blocks
            // into 512-byte units. With 4 KiB blocks (log 2) that is a factor of 8, which leaves
            // Blocks in one unit either way.
            if ((flags & 0x40000) != 0) blocks <<= (int)logBlockSize + 1;
        }
        // Uid and Gid each join a low half at 2 or 24 with a high half at 120 or 122. The
        // superblock checksum covers bytes 0 to 1019, starts from 0xFFFFFFFF rather than the seed,
        // and is compared with the word at 1020. Without extended, the stored checksum keeps only
        // 16 bits, so the computed one is masked to match.
        return new Ext4Inode
        {
            Number = (uint)number,
            Group = (uint)group,
            InodeTable = inodeTable,
            Index = index,
            InodesPerGroup = inodesPerGroup,
            Offset = offset,
            BlockSize = blockSize,
            InodeSize = inodeSize,
            DescriptorSize = descriptorSize,
            Raw = raw,
            Mode = U16(raw, 0),
            Uid = U16(raw, 2) | (uint)U16(raw, 120) << 16,
            Size = size,
            Accessed = Time(raw, 8, 140, extra),
            Changed = Time(raw, 12, 132, extra),
            Modified = Time(raw, 16, 136, extra),
            DeletionTime = U32(raw, 20),
            Gid = U16(raw, 24) | (uint)U16(raw, 122) << 16,
            Links = U16(raw, 26),
            Blocks = blocks,
            Flags = flags,
            Generation = U32(raw, 100),
            ExtraSize = extraSize,
            Born = Fits(144, 4, extra) ? Time(raw, 144, 148, extra) : null,
            KeepsNanoseconds = Fits(140, 4, extra),
            Version = hurd ? null : U32(raw, 36) | (Fits(152, 4, extra) ? (ulong)U32(raw, 152) << 32 : 0),
            VersionHasHigh = !hurd && Fits(152, 4, extra),
            StoredChecksum = (uint)(U16(raw, 124) | (extended ? U16(raw, 130) << 16 : 0)),
            ComputedChecksum = seed is null || computed is null ? null : extended ? computed : computed & 0xFFFF,
            ChecksumHasHigh = extended,
            NoChecksum = algorithm,
            SeedInSuperblock = seedIn,
            SuperblockChecksumMatches = seed is not null ? Crc32C(0xFFFFFFFF, sb.AsSpan(0, 1020)) == U32(sb, 1020) : null,
            DescriptorChecksumMatches = seed is not null ? descriptorSum == U16(d, 30) : null,
            Notes = notes,
        };
    }

    /// <summary>Ext4's inode checksum: crc32c from <paramref name="seed"/>, over the inode's number, its generation, and the inode with its own checksum fields zeroed.</summary>
    internal static uint InodeChecksum(uint seed, uint number, ReadOnlySpan<byte> raw, bool high)
    {
        Span<byte> gen = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(gen, number);
        // The buffer holds the inode number, and bytes 100 to 103 are the generation, so the crc
        // runs over the number, then the generation, then the inode itself; feeding them in
        // another order changes every result.
        var sum = Crc32C(Crc32C(seed, gen), raw.Slice(100, 4));
        // Bytes 124 and 125 are i_checksum_lo, so the inode is fed around them, with two zero
        // bytes standing in their place.
        sum = Crc32C(sum, raw[..124]);
        sum = Crc32C(sum, [0, 0]);          // i_checksum_lo, zeroed
        sum = Crc32C(sum, raw.Slice(126, 2));
        // A 128-byte inode ends here. A larger one goes on with i_extra_isize at 128, then
        // i_checksum_hi at 130, zeroed only when high says the inode has room for it, then
        // everything after that.
        if (raw.Length > OldInodeSize)
        {
            sum = Crc32C(sum, raw.Slice(OldInodeSize, 2));
            if (high) sum = Crc32C(sum, [0, 0]);
            sum = Crc32C(sum, raw[(high ? 132 : 130)..]);
        }
        return sum;
    }

    /// <summary>A block group descriptor's own checksum: the low 16 bits of its crc32c, which is all the descriptor keeps.</summary>
    private static ushort DescriptorChecksum(uint seed, uint group, ReadOnlySpan<byte> descriptor)
    {
        Span<byte> gen = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(gen, group);
        // bg_checksum is bytes 30 and 31. The crc covers the group number, the descriptor before
        // those bytes, two zeros, and every byte after them up to the descriptor size.
        var sum = Crc32C(Crc32C(Crc32C(seed, gen), descriptor[..30]), [0, 0]);   // bg_checksum, zeroed
        return (ushort)Crc32C(sum, descriptor[32..]);
    }

    /// <summary>ext4's CRC-32C: without the final inversion, as <see cref="System.Numerics.BitOperations.Crc32C(uint, byte)"/> computes it.</summary>
    internal static uint Crc32C(uint crc, ReadOnlySpan<byte> data)
    {
        while (data.Length >= 8)
        {
            // Crc32C takes the lowest byte of a ulong first, so feeding eight bytes as one
            // little-endian ulong gives the same result as feeding them one at a time.
            crc = BitOperations.Crc32C(crc, BinaryPrimitives.ReadUInt64LittleEndian(data));
            data = data[8..];
        }
        foreach (var b in data) crc = BitOperations.Crc32C(crc, b);
        return crc;
    }

    /// <summary>Whether a field lies within the inode's first 128 bytes and the extra space it has after them.</summary>
    private static bool Fits(int field, int size, int extra) => field + size <= OldInodeSize + extra;

    /// <summary>
    /// A timestamp: signed seconds in its first 32 bits, and where the inode is big enough for them,
    /// ext4's extra word of 2 epoch bits — which keep the seconds out of 2038 — and 30 bits of
    /// nanoseconds.
    /// </summary>
    private static Timestamp Time(byte[] raw, int field, int extraField, int extra)
    {
        // The cast makes the seconds signed, so a field from 0x80000000 up is negative when there
        // is no extra word.
        var seconds = (int)U32(raw, field);
        if (!Fits(extraField, 4, extra))
            return new Timestamp(seconds, 0);
        var more = U32(raw, extraField);
        // The low 2 bits of the extra word add multiples of 2^32 seconds, and the other 30 bits
        // are nanoseconds. A seconds field of 0x80000000 reads as -2,147,483,648, and epoch bits
        // of 1 lift it to 2,147,483,648.
        return new Timestamp(seconds + ((long)(more & 3) << 32), more >> 2);
    }

    /// <summary>Whether a particular block group has a copy of the superblock, under sparse_super.</summary>
    private static bool HasSuperblock(byte[] sb, ulong group)
    {
        if (group == 0) return true;
        if ((U32(sb, 92) & 0x200) != 0)   // sparse_super2: just two, named in the superblock
            return group == U32(sb, 588) || group == U32(sb, 592);
        // Without sparse_super (read-only compatible bit 1), every group keeps a copy. With it,
        // group 1 and the odd powers of 3, 5 and 7 do.
        if (group == 1 || (U32(sb, 100) & 1) == 0) return true;
        return group % 2 == 1 && (IsPowerOf(group, 3) || IsPowerOf(group, 5) || IsPowerOf(group, 7));
    }

    /// <summary>
    /// This counts 1 as a power of any root and returns false for 0.
    /// </summary>
    private static bool IsPowerOf(ulong value, ulong root)
    {
        while (value > 1 && value % root == 0)
            value /= root;
        return value == 1;
    }

    private static ushort U16(byte[] b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(at));
    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(at));

    private static Ext4Inode? Fail(string? reason, out string? problem)
    {
        problem = reason;
        return null;
    }
}
