/*
 * Defines, checks and serialises the per-member metadata for RAR 5 archives. The constructor
 * unpacks bit fields from the header flags, attributes and compression word and rejects any
 * combination it does not support, so every instance that exists has passed those checks. Decode
 * reads a versioned little-endian packet through the private Packet cursor and then runs the same
 * constructor checks. Encode writes the fields in the same order Decode reads them.
 */
using System.Buffers.Binary;

namespace LanteZo.Core.Archives;

/// <summary>
/// The versioned metadata packet for RAR 5 members.
/// </summary>
public sealed class ArchiveRar5Metadata
{
    /// <summary>
    /// NewMetadata uses this as the lowest Unix second it accepts when a modification time falls
    /// outside the basic unsigned 32-bit range.
    /// </summary>
    internal const long FileTimeEpochSeconds = -11644473600L;
    /// <summary>
    /// Checks every field together before storing any of them, so a rejected combination throws
    /// Invalid and never produces a partial object. Optional parts (times, owner, BLAKE2sp,
    /// encryption) need bit 0 of headerFlags, and only bits 0 to 2 may be set.
    /// </summary>
    public ArchiveRar5Metadata(ArchiveMemberType type, ulong headerFlags,
        uint attributes, int host, ulong compression,
        uint? basicModifiedSeconds = null, bool hasCrc32 = true,
        bool hasBlake2sp = false, ArchiveRar5Times? times = null,
        ArchiveRar5Owner? owner = null, int? encryptionFlags = null,
        int? countPower = null, int filterFeatures = 0)
    {
        // Bits 0-5 hold the algorithm, bit 6 must be clear, bits 7-9 are the solid field and bits
        // 10-14 the dictionary field. For example, 0x180 gives algorithm 0, solid 3 and dictionary
        // 0, which is accepted. Algorithm 0 allows nothing above bit 14 and a dictionary field up
        // to 15. Algorithm 1 allows bits up to 20 and a dictionary field up to 23.
        int algorithm = (int)(compression & (uint)0x3F);
        int solid = (int)((compression >> 7) & 7);
        int dictionary = (int)((compression >> 10) & 31);
        // Directories and members with a zero solid field are always
        // filter-free. Never store malformed filter controls.
        if (!Enum.IsDefined(type) || (headerFlags & ~0x07UL) != 0 ||
            host is not (0 or 1) || (host == 1 &&
                ((attributes >> 12) & 15) is not
                (0 or 4 or 8)) ||
            (host == 1 && (attributes & 0xF000) != 0 &&
                (attributes & 0xF000) !=
                    (type == ArchiveMemberType.Directory
                        ? 0x4000 : 0x8000)) ||
            algorithm > 1 || solid > 5 || (compression & 0x40) != 0 ||
            (algorithm == 0 &&
                ((compression & ~0x7FFFUL) != 0 || dictionary > 15)) ||
            (algorithm == 1 &&
                ((compression & ~0x1FFFFFUL) != 0 || dictionary > 23)) ||
            filterFeatures is < 0 or > 15 ||
            ((type == ArchiveMemberType.Directory || solid == 0) &&
                filterFeatures != 0) ||
            encryptionFlags.HasValue != countPower.HasValue ||
            (encryptionFlags is < 0 or > 3) ||
            (countPower is < 0 or > 24) ||
            (type == ArchiveMemberType.Directory &&
                encryptionFlags.HasValue) ||
            ((times is not null || owner is not null || hasBlake2sp ||
                encryptionFlags.HasValue) && (headerFlags & 1) == 0))
            throw Invalid();
        // Assignment happens only after every check passes, so all properties are fixed at
        // construction.
        Type = type; HeaderFlags = headerFlags; Attributes = attributes;
        Host = host; Compression = compression;
        BasicModifiedSeconds = basicModifiedSeconds; HasCrc32 = hasCrc32;
        HasBlake2sp = hasBlake2sp;
        Times = times; Owner = owner; EncryptionFlags = encryptionFlags;
        CountPower = countPower;
        FilterFeatures = filterFeatures;
    }

    public ArchiveMemberType Type { get; }
    public ulong HeaderFlags { get; }
    public uint Attributes { get; }
    public int Host { get; }
    public ulong Compression { get; }
    public int FilterFeatures { get; }
    /// <summary>The retained basic Unix date when it fits the historical RAR timestamp.</summary>
    public uint? BasicModifiedSeconds { get; }
    public bool HasCrc32 { get; }
    public bool HasBlake2sp { get; }
    public ArchiveRar5Times? Times { get; }
    public ArchiveRar5Owner? Owner { get; }
    public int? EncryptionFlags { get; }
    public int? CountPower { get; }

    /// <summary>
    /// Decode ends by calling the public constructor, so decoded data must pass the same rules as
    /// metadata built in code.
    /// </summary>
    public static ArchiveRar5Metadata Decode(ReadOnlySpan<byte> data)
    {
        // Input over 1 MiB is treated as a budget limit, not as malformed input.
        if (data.Length > 1 << 20) throw ArchiveWriteBudget.Limit();
        var packet = new Packet(data);
        // Only packet version 1 is understood.
        if (packet.Short() != 1) throw Invalid();
        var type = (ArchiveMemberType)packet.Int(); ulong flags = packet.ULong();
        uint attributes = packet.UInt(); int host = packet.Int();
        ulong compression = packet.ULong(); int filters = packet.Int();
        // Each optional value is preceded by a presence byte that must be exactly 0 or 1.
        uint? reviewedBasicModified = packet.Flag() ?
            packet.UInt() : (uint?)null; bool crc = packet.Flag();
        bool blake = packet.Flag();
        // A times block is a 64-bit flags word followed by three optional timestamps in the order
        // modified, created, accessed.
        ArchiveRar5Times? shareTimes = packet.Flag() ? new(packet.ULong(),
            packet.Time(), packet.Time(), packet.Time()) : null;
        ArchiveRar5Owner? owner = null;
        if (packet.Flag())
        {
            ulong ownerFlags = packet.ULong();
            // Only owner bits 0 to 3 are defined. Each set bit pulls in one field, in the order
            // user name, group name, user id, group id.
            if ((ownerFlags & ~15UL) != 0) throw Invalid();
            byte[]? user = (ownerFlags & 1) != 0 ? packet.Blob() : null;
            byte[]? group = (ownerFlags & 2) != 0 ? packet.Blob() : null;
            ulong? uid = (ownerFlags & 4) != 0 ? packet.ULong() : null;
            ulong? gid = (ownerFlags & 8) != 0 ? packet.ULong() : null;
            owner = new(ownerFlags, user, group, uid, gid);
        }
        int? encryptionFlags = null, countPower = null;
        // Encryption flags and count power are read as a pair, which matches the constructor's
        // rule that both are present or both are absent.
        if (packet.Flag()) { encryptionFlags = packet.Int(); countPower = packet.Int(); }
        // Trailing bytes make the packet invalid, so each valid encoding has exactly one reading.
        packet.End();
        return new(type, flags, attributes, host, compression, reviewedBasicModified,
            crc, blake, shareTimes, owner, encryptionFlags, countPower, filters);
    }

    /// <summary>The packet Decode reads, field for field.</summary>
    public byte[] Encode()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write((ushort)1);
            writer.Write((int)Type); writer.Write(HeaderFlags);
            writer.Write(Attributes); writer.Write(Host);
            writer.Write(Compression); writer.Write(FilterFeatures);
            writer.Write(BasicModifiedSeconds.HasValue);
            if (BasicModifiedSeconds is { } basic) writer.Write(basic);
            writer.Write(HasCrc32);
            writer.Write(HasBlake2sp);
            writer.Write(Times is not null);
            if (Times is { } times)
            {
                writer.Write(times.Flags);
                // Each timestamp is written as a presence byte and, when present, its seconds and
                // nanoseconds. This mirrors Packet.Time.
                foreach (var time in new[] { times.Modified, times.Created, times.Accessed })
                {
                    writer.Write(time.HasValue);
                    if (time is { } value) { writer.Write(value.Seconds); writer.Write(value.Nanoseconds); }
                }
            }
            writer.Write(Owner is not null);
            if (Owner is { } owner)
            {
                writer.Write(owner.Flags);
                // Names are written as an Int32 length and then the raw bytes, which is the layout
                // Packet.Blob reads.
                if ((owner.Flags & 1) != 0) { writer.Write(owner.UserName.Length); writer.Write(owner.UserName); }
                if ((owner.Flags & 2) != 0) { writer.Write(owner.GroupName.Length); writer.Write(owner.GroupName); }
                if (owner.UserId is { } uid) writer.Write(uid);
                if (owner.GroupId is { } gid) writer.Write(gid);
            }
            writer.Write(EncryptionFlags.HasValue);
            // The constructor rejects EncryptionFlags without CountPower, so the null-forgiving
            // access cannot fail on a constructed instance.
            if (EncryptionFlags is { } encryption) { writer.Write(encryption); writer.Write(CountPower!.Value); }
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Every structural or range failure in this class uses this same exception. Only size limits
    /// use ArchiveWriteBudget.Limit.
    /// </summary>
    internal static ArchiveWriteException Invalid() => new(
        ArchiveWriteReason.UnsupportedFeature,
        "The RAR member metadata is incomplete, invalid or unsupported.");

    /// <summary>
    /// This is a forward-only cursor over the input. Each read consumes its bytes from remaining,
    /// so the order of calls must match Encode exactly.
    /// </summary>
    private ref struct Packet(ReadOnlySpan<byte> data)
    {
        private ReadOnlySpan<byte> remaining = data;
        private ReadOnlySpan<byte> Take(int count)
        {
            // A negative or overlong count throws Invalid rather than letting slicing throw, which
            // also covers negative blob lengths.
            if (count < 0 || count > remaining.Length) throw Invalid();
            var value = remaining[..count]; remaining = remaining[count..];
            return value;
        }
        internal ushort Short() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        internal int Int() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        internal uint UInt() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        internal ulong ULong() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        internal bool Flag() => Take(1)[0] switch { 0 => false, 1 => true, _ => throw Invalid() };
        /// <summary>
        /// A presence byte comes first. When it is set, the timestamp is an Int64 of seconds
        /// followed by an Int32.
        /// </summary>
        internal ArchiveTimestamp? Time() => !Flag() ? null : new(BinaryPrimitives.ReadInt64LittleEndian(Take(8)), Int());
        /// <summary>
        /// A blob length above 1 MiB minus 256 bytes is reported as a budget limit before any bytes
        /// are copied.
        /// </summary>
        internal byte[] Blob() { int length = Int(); if (length > (1 << 20) - 256) throw ArchiveWriteBudget.Limit(); return Take(length).ToArray(); }
        internal void End() { if (!remaining.IsEmpty) throw Invalid(); }
    }
}
