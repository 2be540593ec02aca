using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static partial class Rar5SemanticCatalog
{
    /// <summary>
    /// The metadata a rewrite must reproduce for one read member: its header flags, attributes,
    /// host, compression word, which checksums it carries, its time and owner records, its
    /// encryption flags (0x01 password check, 0x02 checksums under MAC) and the filters its data
    /// used. The basic modification time is kept only when it fits RAR's 32-bit Unix field.
    /// </summary>
    internal static ArchiveRar5Metadata Metadata(Rar5PhysicalMember physical, int filters)
    {
        uint? basic = physical.BasicModified is { } modified && modified.Seconds is >= 0 and <= uint.MaxValue
            ? (uint)modified.Seconds : null;
        var times = physical.Times is { } t ? new ArchiveRar5Times(t.Flags, t.Modified, t.Created, t.Accessed) : null;
        var owner = physical.Owner is { } o ? new ArchiveRar5Owner(o.Flags, o.UserName, o.GroupName, o.UserId, o.GroupId) : null;
        int? encryptionFlags = physical.Encryption is { } e ? (e.Check.Length != 0 ? 1 : 0) | (e.UseMac ? 2 : 0) : null;
        return new ArchiveRar5Metadata(physical.Type, physical.HeaderFlags, physical.Attributes, physical.Host,
            physical.Compression, basic, physical.Crc32 is not null, physical.Blake2sp is not null, times, owner,
            encryptionFlags, physical.Encryption?.CountPower, filters);
    }
}
