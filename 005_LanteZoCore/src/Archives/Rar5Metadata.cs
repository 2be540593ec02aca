/*
 * Holds RAR5 header features, timestamps and owner fields as checked integer values. Each
 * constructor rejects flag bits and value combinations outside its allowed set, through
 * ArchiveRar5Metadata.Invalid or, for oversized owner names, ArchiveWriteBudget.Limit. Only the
 * features record has a byte form: a fixed 10-byte encoding whose decoder checks the layout and
 * then reuses the constructor's checks.
 */
using System.Buffers.Binary;

namespace LanteZo.Core.Archives;

/// <summary>Integer-only RAR5 metadata transport. Timestamp precision and all wire bounds are explicit.</summary>
public sealed record ArchiveRar5Features
{
    public byte MainHeaderFlags { get; }
    public byte EndHeaderFlags { get; }
    public byte EncryptionHeaderFlags { get; }
    public bool HiddenNames { get; }
    public bool? HeaderPasswordCheckPresent { get; }
    public int? HeaderCountPower { get; }

    public ArchiveRar5Features(byte mainHeaderFlags = 0, byte endHeaderFlags = 0,
        byte encryptionHeaderFlags = 0, bool hiddenNames = false, bool? headerPasswordCheckPresent = null,
        int? headerCountPower = null)
    {
        // Each flag byte may only be 0 or 4. Hidden names require both a password-check value and
        // a count power from 0 to 24. Without hidden names, both must be null and the encryption
        // flags must be zero.
        if ((mainHeaderFlags & ~4) != 0 || (endHeaderFlags & ~4) != 0 || (encryptionHeaderFlags & ~4) != 0 ||
            hiddenNames != headerPasswordCheckPresent.HasValue || hiddenNames != headerCountPower.HasValue ||
            headerCountPower is < 0 or > 24 || (!hiddenNames && encryptionHeaderFlags != 0)) throw ArchiveRar5Metadata.Invalid();
        MainHeaderFlags = mainHeaderFlags;
        EndHeaderFlags = endHeaderFlags;
        EncryptionHeaderFlags = encryptionHeaderFlags;
        HiddenNames = hiddenNames;
        HeaderPasswordCheckPresent = headerPasswordCheckPresent;
        HeaderCountPower = headerCountPower;
    }

    /// <summary>
    /// Layout: bytes 0 and 1 are 1 and 0, followed by the three flag bytes, hidden names, password
    /// check, count power and two zero bytes; null values encode as 0.
    /// </summary>
    public byte[] Encode() => [
        1, 0, MainHeaderFlags, EndHeaderFlags, EncryptionHeaderFlags, (byte)(HiddenNames ? 1 : 0),
        (byte)(HeaderPasswordCheckPresent is true ? 1 : 0), (byte)(HeaderCountPower ?? 0), 0, 0];

    public static ArchiveRar5Features Decode(System.ReadOnlySpan<byte> bytes)
    {
        // Decode checks the fixed bytes, the two booleans, and zero power and check bytes when
        // names are not hidden; the flag bytes and the power range are left to the constructor, so
        // Decode(Encode()) round-trips.
        if (bytes.Length != 10 || bytes[0] != 1 || bytes[1] != 0 || bytes[5] > 1 || bytes[6] > 1 ||
            bytes[8] != 0 || bytes[9] != 0 || (bytes[5] == 0 && (bytes[6] != 0 || bytes[7] != 0))) throw ArchiveRar5Metadata.Invalid();
        return new(bytes[2], bytes[3], bytes[4], bytes[5] != 0, bytes[5] is 0 ? null : bytes[6] != 0, bytes[5] is 0 ? null : bytes[7]);
    }
}

public sealed record ArchiveRar5Times
{
    public ulong Flags { get; }

    public ArchiveTimestamp? Modified { get; }
    public ArchiveTimestamp? Created { get; }
    public ArchiveTimestamp? Accessed { get; }

    public ArchiveRar5Times(ulong flags, ArchiveTimestamp? modified = null, ArchiveTimestamp? created = null, ArchiveTimestamp? accessed = null)
    {
        // Only bits 1, 2, 4, 8 and 16 are allowed. Bit 16 needs bit 1, and bits 2, 4 and 8 must
        // match whether modified, created and accessed are given.
        if ((flags & ~0x1FUL) != 0 || ((flags & 16) != 0 && (flags & 1) == 0) || (flags & 2) != 0 != modified.HasValue ||
            (flags & 4) != 0 != created.HasValue || (flags & 8) != 0 != accessed.HasValue) throw ArchiveRar5Metadata.Invalid();
        foreach (ArchiveTimestamp? time in new[] { modified, created, accessed })
        {
            if (time is not { } value) continue;
            // With bit 1, seconds must lie between 0 and uint.MaxValue, and nanoseconds must be
            // zero unless bit 16 is also set; without bit 1, seconds must be at least
            // -11,644,473,600 and the value must pass FitsTicks.
            bool invalid = (flags & 1) != 0
                ? value.Seconds is < 0 or > uint.MaxValue || ((flags & 16) == 0 && value.Nanoseconds != 0)
                : value.Seconds < -11_644_473_600L || !value.FitsTicks;
            if (invalid) throw ArchiveRar5Metadata.Invalid();
        }
        Flags = flags;
        Modified = modified;
        Created = created;
        Accessed = accessed;
    }
}

public sealed class ArchiveRar5Owner
{
    private const long MaximumOwnerBytes = 1024 * 1024 - 256;
    private readonly byte[]? user;
    private readonly byte[]? group;
    public ulong Flags { get; }
    public System.ReadOnlySpan<byte> UserName => user;
    public System.ReadOnlySpan<byte> GroupName => group;
    public ulong? UserId { get; }
    public ulong? GroupId { get; }
    /// <summary>
    /// Counts name bytes only, with 0 for an absent name.
    /// </summary>
    internal int ByteCost => (user?.Length ?? 0) + (group?.Length ?? 0);

    public ArchiveRar5Owner(ulong flags, byte[]? userName = null, byte[]? groupName = null, ulong? userId = null, ulong? groupId = null)
    {
        // Bits 1, 2, 4 and 8 must match the presence of user name, group name, user ID and group
        // ID, and no other bit may be set.
        if ((flags & ~0xFUL) != 0 || (flags & 1) != 0 != (userName != null) || (flags & 2) != 0 != (groupName != null) ||
            (flags & 4) != 0 != userId.HasValue || (flags & 8) != 0 != groupId.HasValue) throw ArchiveRar5Metadata.Invalid();
        // Both names together may take at most 1 MiB less 256 bytes; the sum is taken as a long.
        if ((long)(userName?.Length ?? 0) + (groupName?.Length ?? 0) > MaximumOwnerBytes) throw ArchiveWriteBudget.Limit();
        Flags = flags;
        // Names are copied, so later changes to the caller's arrays do not reach this owner; an
        // absent name reads as an empty span.
        user = userName?.ToArray();
        group = groupName?.ToArray();
        UserId = userId;
        GroupId = groupId;
    }
}
