/*
 * Holds and serializes per-member ZIP metadata that LanteZo keeps beyond ZIP's native records,
 * plus a small features blob and a compression-level mapping for one ZIP write profile. The
 * ArchiveZipMetadata and ArchiveZipOwner constructors reject values the layout cannot carry, so
 * ForCaptured and Decode both yield objects that Encode can write. Encode and Decode walk the same
 * little-endian field order: a schema byte, ZIP header fields, a time-flag byte and the timestamps
 * it selects, optional NTFS times, optional owner ids, then a length-prefixed UTF-8 comment.
 * Unsupported builds the ArchiveWriteException that most of these checks throw.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace LanteZo.Core.Archives;

/// <summary>Portable ownership preserved by the ZIP Unix override.</summary>
public sealed record ArchiveZipOwner
{
    /// <summary>
    /// Number of bytes, 1 to 8, used to store Uid; Encode writes exactly this many bytes.
    /// </summary>
    public byte UidSize { get; }

    public ulong Uid { get; }

    public byte GidSize { get; }

    public ulong Gid { get; }

    public ArchiveZipOwner(byte uidSize, ulong uid, byte gidSize, ulong gid)
    {
        // Rejects sizes outside 1 to 8 and ids wider than their size allows; for example uidSize 2
        // with uid 70000 fails because 70000 >> 16 is 1. A size of 8 skips the shift test, since
        // in C# a ulong shifted by 64 is shifted by 0.
        if (uidSize is < 1 or > 8 || gidSize is < 1 or > 8 ||
            uidSize < 8 && (uid >> (8 * uidSize)) != 0 ||
            gidSize < 8 && (gid >> (8 * gidSize)) != 0)
        {
            throw ArchiveZipMetadata.Unsupported();
        }

        UidSize = uidSize;
        Uid = uid;
        GidSize = gidSize;
        Gid = gid;
    }
}

/// <summary>NTFS timestamps, as 100-nanosecond intervals since 1601 UTC.</summary>
public sealed record ArchiveZipNtfsTimes(
    ulong Modified,
    ulong Accessed,
    ulong Created);

/// <summary>Versioned LanteZo facts that ZIP's native extra records cannot say.</summary>
public sealed class ArchiveZipMetadata
{
    /// <summary>Version of this LanteZo ZIP payload.</summary>
    public const byte Schema = 1;

    /// <summary>
    /// Host codes allowed in the high byte of VersionMadeBy; the constructor rejects any other.
    /// </summary>
    public const byte DosHost = 0;
    public const byte UnixHost = 3;
    public const byte NtfsHost = 10;
    public const byte MacHost = 19;

    /// <summary>
    /// The high byte is the host code and the low byte the ZIP specification version, which must be
    /// below 64.
    /// </summary>
    public ushort VersionMadeBy { get; }

    public ushort InternalAttributes { get; }

    public uint ExternalAttributes { get; }

    public ushort DosTime { get; }

    public ushort DosDate { get; }

    /// <summary>
    /// Bit 1 marks Modified as present, bit 2 Accessed and bit 4 Created; no other bits are
    /// allowed.
    /// </summary>
    public byte TimeFlags { get; }

    /// <summary>
    /// Must be zero when its TimeFlags bit is clear, so Encode can omit it without loss; the same
    /// rule holds for Accessed and Created.
    /// </summary>
    public int Modified { get; }

    public int Accessed { get; }

    public int Created { get; }

    public ArchiveZipNtfsTimes? Ntfs { get; }

    public ArchiveZipOwner? Owner { get; }

    /// <summary>
    /// Must encode to at most 65535 UTF-8 bytes, because Encode writes its length as a ushort.
    /// </summary>
    public string Comment { get; }

    public ArchiveZipMetadata(
        ushort versionMadeBy,
        ushort internalAttributes,
        uint externalAttributes,
        ushort dosTime,
        ushort dosDate,
        byte timeFlags,
        int modified,
        int accessed,
        int created,
        ArchiveZipNtfsTimes? ntfs,
        ArchiveZipOwner? owner,
        string comment)
    {
        ArgumentNullException.ThrowIfNull(comment);
        // Checks the invariants Encode and Decode rely on: a known host, a spec version below 64,
        // only the three time bits, zero for each absent time, and a comment that fits the 16-bit
        // length prefix.
        if ((versionMadeBy >> 8) is not (DosHost or UnixHost or NtfsHost or MacHost) ||
            (versionMadeBy & 0xFF) >= 64 ||
            (timeFlags & ~0b111) != 0 ||
            ((timeFlags & 1) == 0 && modified != 0) ||
            ((timeFlags & 2) == 0 && accessed != 0) ||
            ((timeFlags & 4) == 0 && created != 0) ||
            ArchiveWritePolicy.Utf8.GetByteCount(comment) > ushort.MaxValue)
        {
            throw Unsupported();
        }

        VersionMadeBy = versionMadeBy;
        InternalAttributes = internalAttributes;
        ExternalAttributes = externalAttributes;
        DosTime = dosTime;
        DosDate = dosDate;
        TimeFlags = timeFlags;
        Modified = modified;
        Accessed = accessed;
        Created = created;
        Ntfs = ntfs;
        Owner = owner;
        Comment = comment;
    }

    /// <summary>
    /// The upper 16 bits hold a Unix mode whose file-type nibble (mask 0xF000) must be absent or
    /// match: 0x4000 for a directory, 0x8000 otherwise. A non-directory must also lack the DOS
    /// directory bit 0x10, and any value with bit 0x400 fails. For example 0x41ED0010 fits a
    /// directory but not a file.
    /// </summary>
    public static bool AttributesFit(uint externalAttributes, ArchiveMemberType type)
    {
        var permissions = (externalAttributes >> 16) & 0xF000;
        if ((externalAttributes & 0x400) != 0)
        {
            return false;
        }

        return type == ArchiveMemberType.Directory
            ? permissions is 0 or 0x4000
            : permissions is 0 or 0x8000 && (externalAttributes & 0x10) == 0;
    }

    public byte[] Encode()
    {
        var comment = ArchiveWritePolicy.Utf8.GetBytes(Comment);
        // Fourteen fixed bytes, four per set time flag, two presence bytes with their payloads,
        // and a two-byte comment length; with only Modified set, no NTFS, no owner and an empty
        // comment this is 14 + 4 + 1 + 1 + 2 = 22.
        var size = 14 +
                   4 * BitOperations.PopCount((uint)TimeFlags) +
                   1 + (Ntfs is null ? 0 : 24) + 1 +
                   (Owner is null ? 0 : 2 + Owner.UidSize + Owner.GidSize) +
                   2 + comment.Length;
        var output = new byte[size];
        var at = 0;
        // These helpers write at the shared cursor and advance it, so the order of calls below
        // defines the layout.
        void U16(ushort value)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(at), value);
            at += 2;
        }
        void I32(int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(at), value);
            at += 4;
        }
        void U64(ulong value)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(output.AsSpan(at), value);
            at += 8;
        }
        // Writes a size byte, then the id's low size bytes, least significant first.
        void Id(byte size, ulong value)
        {
            output[at++] = size;
            for (var i = 0; i < size; i++)
            {
                output[at++] = (byte)(value >> (8 * i));
            }
        }

        // This field order must stay identical to the reads in Decode.
        output[at++] = Schema;
        U16(VersionMadeBy);
        U16(InternalAttributes);
        BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(at), ExternalAttributes);
        at += 4;
        U16(DosTime);
        U16(DosDate);
        output[at++] = TimeFlags;
        // Only timestamps whose flag is set take space, matching the PopCount term in size.
        if ((TimeFlags & 1) != 0)
        {
            I32(Modified);
        }
        if ((TimeFlags & 2) != 0)
        {
            I32(Accessed);
        }
        if ((TimeFlags & 4) != 0)
        {
            I32(Created);
        }
        output[at++] = Ntfs is null ? (byte)0 : (byte)1;
        if (Ntfs is { } ntfs)
        {
            U64(ntfs.Modified);
            U64(ntfs.Accessed);
            U64(ntfs.Created);
        }
        output[at++] = Owner is null ? (byte)0 : (byte)1;
        if (Owner is { } owner)
        {
            Id(owner.UidSize, owner.Uid);
            Id(owner.GidSize, owner.Gid);
        }
        U16((ushort)comment.Length);
        comment.CopyTo(output, at);
        at += comment.Length;
        // A cursor that stops short of size means the size formula and the writes disagree, so
        // that buffer is rejected instead of being returned with trailing zeros.
        return at == size ? output : throw Unsupported();
    }

    /// <summary>Reads trusted private bytes only.</summary>
    public static ArchiveZipMetadata Decode(ReadOnlySpan<byte> encoded)
    {
        // Caps the input at 1 MiB before copying it.
        if (encoded.Length > 1_048_576)
        {
            throw Unsupported();
        }

        // Copied to an array because local functions cannot capture a span.
        var data = encoded.ToArray();
        var at = 0;
        byte Byte()
        {
            return at >= data.Length ? throw Unsupported() : data[at++];
        }
        bool Flag()
        {
            var value = Byte();
            // Presence flags accept only 0 or 1; any other byte is rejected.
            return value <= 1 ? value == 1 : throw Unsupported();
        }
        ushort U16()
        {
            // Comparing against Length - 2 keeps the bound test from overflowing; for inputs
            // shorter than 2 the right side goes negative and the read still fails.
            if (at > data.Length - 2)
            {
                throw Unsupported();
            }

            var value = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at));
            at += 2;
            return value;
        }
        uint U32()
        {
            if (at > data.Length - 4)
            {
                throw Unsupported();
            }

            var value = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at));
            at += 4;
            return value;
        }
        // Reinterprets the bits, so stored values above int.MaxValue come back negative.
        int I32() => (int)U32();
        ulong U64()
        {
            if (at > data.Length - 8)
            {
                throw Unsupported();
            }

            var value = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(at));
            at += 8;
            return value;
        }
        ulong Id(byte size)
        {
            if (size is < 1 or > 8 || at > data.Length - size)
            {
                throw Unsupported();
            }

            var value = 0UL;
            for (var i = 0; i < size; i++)
            {
                value |= (ulong)data[at + i] << (8 * i);
            }

            at += size;
            return value;
        }

        if (Byte() != Schema)
        {
            throw Unsupported();
        }

        var versionMadeBy = U16();
        var internalAttributes = U16();
        var externalAttributes = U32();
        var dosTime = U16();
        var dosDate = U16();
        var timeFlags = Byte();
        var modified = (timeFlags & 1) != 0 ? I32() : 0;
        var accessed = (timeFlags & 2) != 0 ? I32() : 0;
        var created = (timeFlags & 4) != 0 ? I32() : 0;
        // The three U64 calls run in argument order, giving Modified, Accessed and Created as
        // Encode wrote them.
        ArchiveZipNtfsTimes? ntfs = Flag()
            ? new ArchiveZipNtfsTimes(U64(), U64(), U64())
            : null;
        ArchiveZipOwner? owner = null;
        if (Flag())
        {
            // Id rejects sizes outside 1 to 8 before reading, and the ArchiveZipOwner constructor
            // then rejects ids too wide for their size.
            var uidSize = Byte();
            var uid = Id(uidSize);
            var gidSize = Byte();
            owner = new ArchiveZipOwner(uidSize, uid, gidSize, Id(gidSize));
        }
        var commentLength = U16();
        // Tests the declared comment length against the bytes left, so GetString never reads past
        // the end.
        if (commentLength > data.Length - at)
        {
            throw Unsupported();
        }

        string comment;
        try
        {
            // A DecoderFallbackException on malformed bytes is reported as the usual unsupported
            // error.
            comment = ArchiveWritePolicy.Utf8.GetString(data, at, commentLength);
        }
        catch (DecoderFallbackException)
        {
            throw Unsupported();
        }
        at += commentLength;
        // Trailing bytes after the comment are rejected, and the constructor then reapplies its
        // own checks, such as zero for absent times.
        return at == data.Length
            ? new(
                versionMadeBy,
                internalAttributes,
                externalAttributes,
                dosTime,
                dosDate,
                timeFlags,
                modified,
                accessed,
                created,
                ntfs,
                owner,
                comment)
            : throw Unsupported();
    }

    /// <summary>
    /// Builds metadata for a captured member: Unix host, version 63, only the modified time, and no
    /// NTFS times, owner or comment. The DOS fields get wall-clock time shifted by the offset,
    /// while Modified keeps the unshifted seconds.
    /// </summary>
    public static ArchiveZipMetadata ForCaptured(
        ArchiveMemberType type,
        int mode,
        ArchiveTimestamp modified,
        int localOffsetMinutes)
    {
        // Only the nine permission bits, 0 to 0x1FF, are accepted, so no file-type or special bits
        // reach the attributes.
        if ((mode & ~0x1FF) != 0 || !ArchiveLocalClock.Valid(localOffsetMinutes))
        {
            throw ArchiveManifestMember.Invalid();
        }

        // Computed in long so a large offset cannot overflow before the range test.
        var localSeconds = modified.Seconds + localOffsetMinutes * 60L;
        if (modified.Seconds is < int.MinValue or > int.MaxValue)
        {
            throw new ArchiveWriteException(
                ArchiveWriteReason.UnsupportedFeature,
                "ZIP cannot record this modification time exactly: its extended timestamp covers December 1901 to January 2038.");
        }

        var (dosTime, dosDate) = DosDateTime(localSeconds);
        var directory = type == ArchiveMemberType.Directory;
        // Example: mode 0x1ED for a directory gives ((0x1ED | 0x4000) << 16) | 0x10 = 0x41ED0010,
        // which AttributesFit accepts for a directory.
        var externalAttributes = (uint)(((mode | (directory ? 0x4000 : 0x8000)) << 16) |
                                        (directory ? 0x10 : 0));
        // (3 << 8) | 63 is UnixHost with version 63, and flag 1 records only Modified.
        return new(
            (ushort)((3 << 8) | 63),
            0,
            externalAttributes,
            dosTime,
            dosDate,
            1,
            (int)modified.Seconds,
            0,
            0,
            null,
            null,
            "");
    }

    public static (ushort DosTime, ushort DosDate) DosDateTime(long localSeconds)
    {
        // Clamps to 315,532,800 (1980-01-01 00:00:00) through 4,354,819,198 (2107-12-31 23:59:58),
        // the span the DOS fields can hold, so out-of-range times are pinned instead of rejected.
        var value = DateTime.UnixEpoch.AddSeconds(
            Math.Clamp(localSeconds, 315_532_800, 4_354_819_198));
        // Time packs the hour into bits 11-15, the minute into 5-10 and half the seconds into 0-4,
        // so odd seconds round down; the date packs years since 1980 into bits 9-15, the month
        // into 5-8 and the day into 0-4. For 1980-01-01 the date is (0 << 9) | (1 << 5) | 1 = 33.
        return ((ushort)((value.Hour << 11) | (value.Minute << 5) | (value.Second / 2)),
                (ushort)((value.Year - 1980 << 9) | (value.Month << 5) | value.Day));
    }

    internal static ArchiveWriteException Unsupported() =>
        new(
            ArchiveWriteReason.UnsupportedFeature,
            "The ZIP member's metadata is outside what this profile can preserve.");
}

/// <summary>Trusted private features for one exact LanteZo ZIP write profile.</summary>
public static class ArchiveZipFeatures
{
    public const byte Schema = 1;

    /// <summary>
    /// Lays out the schema byte followed by the raw comment bytes, capped at 65535 so the blob
    /// stays within Validate's limit.
    /// </summary>
    public static byte[] Create(ReadOnlySpan<byte> comment)
    {
        if (comment.Length > ushort.MaxValue)
        {
            throw ArchiveZipMetadata.Unsupported();
        }

        var output = new byte[1 + comment.Length];
        output[0] = Schema;
        comment.CopyTo(output.AsSpan(1));
        return output;
    }

    /// <summary>
    /// Returns a slice of the given span after validation, so the result shares the caller's
    /// memory.
    /// </summary>
    public static ReadOnlySpan<byte> Comment(ReadOnlySpan<byte> features)
    {
        Validate(features);
        return features[1..];
    }

    public static void Validate(ReadOnlySpan<byte> features)
    {
        // Requires the schema byte plus at most 65535 comment bytes; an empty blob fails.
        if (features.Length is < 1 or > 1 + ushort.MaxValue || features[0] != Schema)
        {
            throw ArchiveZipMetadata.Unsupported();
        }
    }

    public static System.IO.Compression.CompressionLevel? Level(
        ArchiveWriteProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.Format != ArchiveWriteFormat.Zip || profile.Version != 1)
        {
            throw ArchiveZipMetadata.Unsupported();
        }

        // Level 1 maps to Fastest and 3 to null; any other value, including 0 and 2, maps to
        // Optimal.
        return profile.CompressionLevel switch
        {
            1 => System.IO.Compression.CompressionLevel.Fastest,
            3 => null,
            _ => System.IO.Compression.CompressionLevel.Optimal
        };
    }
}
